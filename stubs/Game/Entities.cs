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
    public readonly XUiM_PlayerInventory PlayerInventory;
}

// The inventory model of the UI's local player: it reads and writes that player's own bag.
public partial class XUiM_PlayerInventory
{
    private readonly XUi xui;

    public XUiM_PlayerInventory(XUi _xui)
    {
        xui = _xui;
    }

    private Bag bag => xui.playerUI.entityPlayer.bag;

    public ItemStack[] Backpack => bag.GetSlots();

    // Stacks onto equal items first, then fills empty slots; false when it does not all fit.
    public bool AddItem(ItemStack _stack)
    {
        return bag.AddItem(_stack);
    }
}
