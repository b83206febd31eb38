// Stand-in for 7 Days to Die: the slots of a bag container window, one item stack controller for each slot of the bag it shows.
public partial class XUiC_BagContainer
{
    // The grid gets or loses slot controllers until it has one for each of the bag's slots.
    public void EnsureSlotControllers(int _slotCount)
    {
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
