// Stand-in for 7 Days to Die: using the held item (an action pressed or released) and its per-tick holding update; reading a skill book or chip (ItemActionGainSkill).
public partial class ItemClass
{
    // The player pressed or released the use button of one of the item's actions.
    public void ExecuteAction(int _actionIdx, ItemInventoryData _data, bool _bReleased, PlayerActionsLocal _playerActions)
    {
        ItemAction action = _actionIdx < Actions.Length ? Actions[_actionIdx] : null;
        if (action != null && _data != null && _actionIdx < _data.actionData.Count)
        {
            action.ExecuteAction(_data.actionData[_actionIdx], _bReleased);
        }
    }

    // Each tick, every action of the held item gets its holding update.
    public void OnHoldingUpdate(ItemInventoryData _data)
    {
        for (int i = 0; i < Actions.Length && i < _data.actionData.Count; i++)
        {
            if (Actions[i] != null && _data.actionData[i] != null)
            {
                Actions[i].OnHoldingUpdate(_data.actionData[i]);
            }
        }
    }
}

public partial class ItemActionGainSkill
{
    public override ItemActionData CreateModifierData(ItemInventoryData _invData, int _indexInEntityOfAction)
    {
        return new MyInventoryData(_invData, _indexInEntityOfAction);
    }

    // Pressing starts reading; the holding update finishes it once the use animation has played.
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (_bReleased || !(_actionData is MyInventoryData data) || data.bReadingStarted)
        {
            return;
        }
        data.bReadingStarted = true;
        data.lastUseTime = UnityEngine.Time.time;
    }
}

public partial class EntityAlive
{
    // The held item's holding update, run from the entity's tick.
    private void UpdateHoldingItem()
    {
        ItemClass held = inventory != null ? inventory.holdingItem : null;
        if (held != null)
        {
            held.OnHoldingUpdate(inventory.holdingItemData);
        }
    }
}
