// Stand-in for 7 Days to Die: using the held item on another entity (ItemActionUseOther): on release its effects run with the holder as Self and the target as Other, and one of the held stack is used up.
public partial class ItemActionUseOther
{
    public override void ExecuteAction(ItemActionData _actionData, bool _bReleased)
    {
        if (!_bReleased || !(_actionData is FeedInventoryData data) || data.TargetEntity == null || data.invData?.holdingEntity == null)
        {
            return;
        }
        EntityAlive holder = data.invData.holdingEntity;
        ItemStack held = data.invData.itemStack;
        if (held == null || held.IsEmpty())
        {
            return;
        }
        MinEventParams p = holder.MinEventContext;
        p.Self = holder;
        p.Other = data.TargetEntity;
        p.ItemValue = held.itemValue;
        held.itemValue.ItemClass?.Effects?.FireEvent(MinEventTypes.onSelfSecondaryActionEnd, p);
        held.count--;
        if (held.count <= 0 && holder.inventory != null)
        {
            holder.inventory.SetItem(data.invData.slotIdx, ItemStack.Empty.Clone());
        }
    }
}
