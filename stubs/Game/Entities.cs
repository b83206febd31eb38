// Stand-in for 7 Days to Die: entities, the local player, and the player's inventory UI.
using System.Collections.Generic;

public partial class Entity : UnityEngine.MonoBehaviour
{
    public int entityId;
}

public partial class EntityAlive : Entity
{
}

public partial class EntityPlayer : EntityAlive
{
}

public partial class EntityPlayerLocal : EntityPlayer
{
    public readonly LocalPlayerUI PlayerUI;

    public EntityPlayerLocal()
    {
        PlayerUI = new LocalPlayerUI(this);
    }
}

public partial class LocalPlayerUI
{
    public readonly XUi xui = new XUi();
    public readonly EntityPlayerLocal entityPlayer;

    public LocalPlayerUI(EntityPlayerLocal _player)
    {
        entityPlayer = _player;
        xui.playerUI = this;
    }

    public static LocalPlayerUI GetUIForPlayer(EntityPlayerLocal _player)
    {
        return _player.PlayerUI;
    }
}

public partial class XUi
{
    public readonly XUiM_PlayerInventory PlayerInventory = new XUiM_PlayerInventory();
}

public partial class XUiM_PlayerInventory
{
    public readonly ItemStack[] Backpack = ItemStack.CreateArray(45);

    // Stacks onto equal items first, then fills empty slots; false when it does not all fit.
    public bool AddItem(ItemStack _stack)
    {
        int left = _stack.count;
        int max = _stack.itemValue.ItemClass?.Stacknumber ?? 1;
        foreach (ItemStack s in Backpack)
        {
            if (left > 0 && !s.IsEmpty() && s.itemValue.type == _stack.itemValue.type && s.count < max)
            {
                int n = System.Math.Min(max - s.count, left);
                s.count += n;
                left -= n;
            }
        }
        for (int i = 0; i < Backpack.Length && left > 0; i++)
        {
            if (Backpack[i].IsEmpty())
            {
                int n = System.Math.Min(max, left);
                Backpack[i] = new ItemStack(_stack.itemValue.Clone(), n);
                left -= n;
            }
        }
        _stack.count = left;
        return left == 0;
    }
}
