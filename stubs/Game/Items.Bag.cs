// Stand-in for 7 Days to Die: bags (an entity's slots of item stacks), the inventory interface, the held toolbelt inventory and packed slot-lock flags.
using System;
using System.Collections.Generic;

public partial interface IInventory
{
    bool AddItem(ItemStack _itemStack);

    (bool anyMoved, bool allMoved) TryStackItem(int _startIndex, ItemStack _itemStack);
}

public partial class PackedBoolArray
{
    private bool[] values;

    public PackedBoolArray(int _length = 0)
    {
        values = new bool[_length];
    }

    public int Length
    {
        get => values.Length;
        set => Array.Resize(ref values, value);
    }

    public bool this[int _index]
    {
        get => values[_index];
        set => values[_index] = value;
    }
}

// Slot operations shared by bags and inventories.
internal static class ItemSlots
{
    // Adds as much of the stack as fits onto stacks of the same item from _startIndex on; the stack keeps what is left.
    public static (bool anyMoved, bool allMoved) TryStack(ItemStack[] _slots, int _startIndex, ItemStack _itemStack)
    {
        int before = _itemStack.count;
        int max = Math.Max(1, _itemStack.itemValue.ItemClass?.Stacknumber ?? 1);
        for (int i = Math.Max(0, _startIndex); i < _slots.Length && _itemStack.count > 0; i++)
        {
            ItemStack s = _slots[i];
            if (!s.IsEmpty() && s.itemValue.type == _itemStack.itemValue.type && s.count < max)
            {
                int moved = Math.Min(max - s.count, _itemStack.count);
                s.count += moved;
                _itemStack.count -= moved;
            }
        }
        return (_itemStack.count < before, _itemStack.count == 0);
    }

    // Stacks first, then fills empty slots; true when all of it was placed.
    public static bool Add(ItemStack[] _slots, ItemStack _itemStack)
    {
        if (_itemStack == null || _itemStack.IsEmpty())
        {
            return true;
        }
        if (TryStack(_slots, 0, _itemStack).allMoved)
        {
            return true;
        }
        int max = Math.Max(1, _itemStack.itemValue.ItemClass?.Stacknumber ?? 1);
        for (int i = 0; i < _slots.Length && _itemStack.count > 0; i++)
        {
            if (_slots[i] == null || _slots[i].IsEmpty())
            {
                int moved = Math.Min(max, _itemStack.count);
                _slots[i] = new ItemStack(_itemStack.itemValue.Clone(), moved);
                _itemStack.count -= moved;
            }
        }
        return _itemStack.count == 0;
    }

    public static int Count(ItemStack[] _slots, ItemValue _itemValue, int _seed, int _meta)
    {
        int count = 0;
        foreach (ItemStack s in _slots)
        {
            if (s != null && !s.IsEmpty() && s.itemValue.type == _itemValue.type && (_seed < 0 || s.itemValue.Seed == _seed))
            {
                count += s.count;
            }
        }
        return count;
    }

    // Removes up to _count of the item, adding what was removed to _removedItems; returns how many were removed.
    public static int Dec(ItemStack[] _slots, ItemValue _itemValue, int _count, IList<ItemStack> _removedItems)
    {
        int removed = 0;
        for (int i = 0; i < _slots.Length && removed < _count; i++)
        {
            ItemStack s = _slots[i];
            if (s != null && !s.IsEmpty() && s.itemValue.type == _itemValue.type)
            {
                int take = Math.Min(s.count, _count - removed);
                _removedItems?.Add(new ItemStack(s.itemValue.Clone(), take));
                s.count -= take;
                removed += take;
                if (s.count <= 0)
                {
                    _slots[i] = ItemStack.Empty.Clone();
                }
            }
        }
        return removed;
    }
}

public partial class Bag : IInventory
{
    private ItemStack[] items;
    public PackedBoolArray LockedSlots;
    public bool Touched;

    public event Action OnBackpackItemsChangedInternal;

    public Bag(int _slotCount = 0)
    {
        items = ItemStack.CreateArray(_slotCount);
    }

    public int SlotCount => items.Length;

    public ItemStack[] GetSlots()
    {
        return items;
    }

    public void SetSlots(ItemStack[] _slots)
    {
        items = _slots;
        onChanged();
    }

    public void SetSlot(int _idx, ItemStack _stack, bool _notifyListeners = true)
    {
        items[_idx] = _stack == null || ReferenceEquals(_stack, ItemStack.Empty) ? ItemStack.Empty.Clone() : _stack;
        if (_notifyListeners)
        {
            onChanged();
        }
    }

    public bool IsEmpty()
    {
        foreach (ItemStack s in items)
        {
            if (s != null && !s.IsEmpty())
            {
                return false;
            }
        }
        return true;
    }

    public bool AddItem(ItemStack _itemStack)
    {
        bool all = ItemSlots.Add(items, _itemStack);
        onChanged();
        return all;
    }

    public (bool anyMoved, bool allMoved) TryStackItem(int _startIndex, ItemStack _itemStack)
    {
        var result = ItemSlots.TryStack(items, _startIndex, _itemStack);
        if (result.anyMoved)
        {
            onChanged();
        }
        return result;
    }

    public int GetItemCount(ItemValue _itemValue, int _seed = -1, int _meta = -1, bool _countDegraded = true)
    {
        return ItemSlots.Count(items, _itemValue, _seed, _meta);
    }

    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems = false, IList<ItemStack> _removedItems = null)
    {
        int removed = ItemSlots.Dec(items, _itemValue, _count, _removedItems);
        if (removed > 0)
        {
            onChanged();
        }
        return removed;
    }

    public Bag Clone()
    {
        var bag = new Bag(0) { items = ItemStack.Clone(items), Touched = Touched };
        if (LockedSlots != null)
        {
            bag.LockedSlots = new PackedBoolArray(LockedSlots.Length);
            for (int i = 0; i < LockedSlots.Length; i++)
            {
                bag.LockedSlots[i] = LockedSlots[i];
            }
        }
        return bag;
    }

    private void onChanged()
    {
        Touched = true;
        OnBackpackItemsChangedInternal?.Invoke();
    }
}

// The slots an entity holds in its hands (the toolbelt); one of them is the held item.
public partial class Inventory : IInventory
{
    protected EntityAlive entity;
    protected ItemStack[] slots;
    protected ItemInventoryData[] slotData;
    public int holdingItemIdx;

    public event Action OnToolbeltItemsChangedInternal;

    public Inventory(EntityAlive _entity, int _slotCount)
    {
        entity = _entity;
        slots = ItemStack.CreateArray(_slotCount);
        slotData = new ItemInventoryData[_slotCount];
    }

    public int Length => slots.Length;

    public ItemStack[] GetSlots()
    {
        return slots;
    }

    public ItemStack GetItem(int _idx)
    {
        return slots[_idx];
    }

    public void SetItem(int _idx, ItemStack _stack)
    {
        slots[_idx] = _stack == null ? ItemStack.Empty.Clone() : _stack.Clone();
        slotData[_idx] = null;
        CallOnToolbeltChangedInternal();
    }

    public void SetSlots(ItemStack[] _slots, bool _allowSettingDummySlot = true)
    {
        slots = _slots;
        slotData = new ItemInventoryData[_slots.Length];
        if (holdingItemIdx >= _slots.Length)
        {
            holdingItemIdx = 0;
        }
        CallOnToolbeltChangedInternal();
    }

    public ItemStack holdingItemStack => holdingItemIdx < slots.Length ? slots[holdingItemIdx] : ItemStack.Empty;

    public ItemValue holdingItemItemValue => holdingItemStack.itemValue;

    public ItemClass holdingItem => holdingItemItemValue.ItemClass;

    // The held item as its holder holds it; rebuilt when the slot's item changes.
    public ItemInventoryData holdingItemData
    {
        get
        {
            if (holdingItemIdx >= slots.Length)
            {
                return null;
            }
            ItemInventoryData data = slotData[holdingItemIdx];
            if (data == null || data.itemStack != slots[holdingItemIdx])
            {
                data = new ItemInventoryData(holdingItem, slots[holdingItemIdx], GameManager.Instance, entity, holdingItemIdx);
                slotData[holdingItemIdx] = data;
            }
            return data;
        }
    }

    public void SetHoldingItemIdx(int _idx)
    {
        // Only the index is stored in this stub; the game's method also switches the held item and
        // its model when the index changes.
        holdingItemIdx = _idx;
    }

    public void ForceHoldingItemUpdate()
    {
        if (holdingItemIdx < slotData.Length)
        {
            slotData[holdingItemIdx] = null;
        }
    }

    public void DecHoldingItem(int _count)
    {
        ItemStack s = holdingItemStack;
        s.count -= _count;
        if (s.count <= 0)
        {
            slots[holdingItemIdx] = ItemStack.Empty.Clone();
            slotData[holdingItemIdx] = null;
        }
        CallOnToolbeltChangedInternal();
    }

    public bool AddItem(ItemStack _itemStack)
    {
        bool all = ItemSlots.Add(slots, _itemStack);
        CallOnToolbeltChangedInternal();
        return all;
    }

    public (bool anyMoved, bool allMoved) TryStackItem(int _startIndex, ItemStack _itemStack)
    {
        var result = ItemSlots.TryStack(slots, _startIndex, _itemStack);
        if (result.anyMoved)
        {
            CallOnToolbeltChangedInternal();
        }
        return result;
    }

    // The number of slots.
    public int GetItemCount()
    {
        return slots.Length;
    }

    public int GetItemCount(ItemValue _itemValue, bool _bConsiderTexture = false, int _seed = -1, int _meta = -1, bool _ignoreModdedItems = true)
    {
        return ItemSlots.Count(slots, _itemValue, _seed, _meta);
    }

    public int DecItem(ItemValue _itemValue, int _count, bool _ignoreModdedItems = false, IList<ItemStack> _removedItems = null)
    {
        int removed = ItemSlots.Dec(slots, _itemValue, _count, _removedItems);
        if (removed > 0)
        {
            CallOnToolbeltChangedInternal();
        }
        return removed;
    }

    public void CallOnToolbeltChangedInternal()
    {
        OnToolbeltItemsChangedInternal?.Invoke();
    }
}

public static partial class StackSortUtil
{
    // Sorting and moving skip the first slots (below _ignoreSlotsBelow) and the slots the player locked.
    public static bool IsIgnoredSlot(int _ignoreSlotsBelow, PackedBoolArray _lockedSlots, int _index)
    {
        return _index < _ignoreSlotsBelow || (_lockedSlots != null && _index < _lockedSlots.Length && _lockedSlots[_index]);
    }
}
