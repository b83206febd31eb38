// Stand-in for 7 Days to Die: the looting window, an item grid of the opened container's size with one item stack controller for each of its slots, and what the mods append to it.
using System;

public partial class XUiC_LootWindowGroup : XUiController
{
    public const string ID = "looting";

    // The name of the group's window, for the mods' XUi appends.
    public const string WindowName = "windowLooting";

    public XUiC_LootContainer lootContainer;

    private Action onClose;

    // Shows the container's slots in the player's looting window, bound to the container; tells the caller when the window closed.
    public static void Open(XUi _xui, ITileEntityLootable _te, Action _onClose)
    {
        XUiC_LootWindowGroup group = _xui.GetOrAddWindowGroup<XUiC_LootWindowGroup>(ID);
        if (group.lootContainer == null)
        {
            var window = new XUiController { xui = _xui };
            window.ViewComponent.ID = WindowName;
            group.lootContainer = new XUiC_LootContainer { xui = _xui };
            group.lootContainer.ViewComponent = new XUiV_Grid("queue") { Controller = group.lootContainer };
            window.AddChild(group.lootContainer);
            _xui.AppendModWindowChildren(WindowName, window);
            group.AddChild(window);
        }
        LootContainer lootList = LootContainer.GetLootContainer(_te.lootListName, false);
        var grid = (XUiV_Grid)group.lootContainer.ViewComponent;
        grid.Columns = lootList != null ? lootList.size.x : _te.items.Length;
        grid.Rows = lootList != null ? lootList.size.y : 1;
        group.onClose = _onClose;
        group.lootContainer.EnsureSlotControllers(_te.items.Length);
        group.lootContainer.SetSlots(_te, _te.items);
        _xui.playerUI.windowManager.Open(ID, true);
    }

    public override void OnClose()
    {
        base.OnClose();
        Action closed = onClose;
        onClose = null;
        closed?.Invoke();
    }
}
