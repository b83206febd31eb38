// Stand-in for 7 Days to Die: the bag storage window, an item grid of 10 columns by 8 rows with one item stack controller for each slot of the bag it shows (up to the grid's cells), and what the mods append to it.
using System;

public partial class XUiC_ItemStackGrid
{
    // The grid gets or loses slot controllers until it has one for each of the shown bag's or container's slots that its cells hold.
    public void EnsureSlotControllers(int _slotCount)
    {
        if (grid != null)
        {
            _slotCount = Math.Min(_slotCount, grid.Columns * grid.Rows);
        }
        XUiC_ItemStack[] slots = GetItemStackControllers();
        for (int i = slots.Length; i < _slotCount; i++)
        {
            AddChild(new XUiC_ItemStack { StackLocation = XUiC_ItemStack.StackLocationTypes.LootContainer });
        }
        for (int i = slots.Length - 1; i >= _slotCount; i--)
        {
            Children.Remove(slots[i]);
        }
    }
}

public partial class XUiC_BagStorageWindowGroup
{
    // The name of the group's window, for the mods' XUi appends.
    public const string WindowName = "windowBagStorage";

    // The group's window: the bag container with its item grid, and what the loaded mods append to the window.
    private static XUiC_BagContainer CreateContainerWindow(XUi _xui)
    {
        var window = new XUiC_BagContainer { xui = _xui };
        window.ViewComponent.ID = WindowName;
        window.grid = new XUiV_Grid("queue") { Controller = window, Columns = 10, Rows = 8 };
        _xui.AppendModWindowChildren(WindowName, window);
        return window;
    }
}
