// Stand-in for 7 Days to Die: the XUi item grids (bag, loot container, backpack), their item stack slots and standard controls.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Shows item stacks in grids of slot controllers, found depth first among a grid's children, and
/// keeps the slots and their sources in step. SetStacks keeps the given array and gives each slot a
/// copy of its stack, with an empty stack for every slot past the array's end. When a slot's
/// ItemStack is set, the slot raises SlotChangedEvent, and the grid writes a copy back. A bag grid
/// writes into its Bag, and a loot grid writes into the array it was given. Each grid unhooks its
/// handlers before hooking them again, so repeated setup does not double them. In the other
/// direction, a bag change redraws the bag grid, and lock flags pass between the Bag, the standard
/// controls and each slot's UserLockedSlot. The bag storage window group checks isValid on each
/// Update and closes when the check fails. It calls onClose once, because it clears the callback
/// before invoking it.
/// </summary>
public delegate void XUiEvent_SlotChangedEventHandler(int _slotNumber, ItemStack _stack);

public partial class XUiC_ItemStackGrid : XUiController
{
    public ItemStack[] items;
    public XUiV_Grid grid;

    // The item stack slots of the grid, in the grid's order.
    public virtual XUiC_ItemStack[] GetItemStackControllers()
    {
        var found = new List<XUiC_ItemStack>();
        CollectItemStacks(this, found);
        return found.ToArray();
    }

    private static void CollectItemStacks(XUiController _controller, List<XUiC_ItemStack> _found)
    {
        foreach (XUiController child in _controller.Children)
        {
            if (child is XUiC_ItemStack stack)
            {
                _found.Add(stack);
            }
            else
            {
                CollectItemStacks(child, _found);
            }
        }
    }

    public void ClearHoveredItems()
    {
        foreach (XUiC_ItemStack stack in GetItemStackControllers())
        {
            stack.Hovered = false;
        }
    }

    // Shows the stacks in the slots, one stack a slot; slots past the stacks show empty.
    public virtual void SetStacks(ItemStack[] _stackList)
    {
        items = _stackList;
        XUiC_ItemStack[] controllers = GetItemStackControllers();
        for (int i = 0; i < controllers.Length; i++)
        {
            controllers[i].SlotNumber = i;
            controllers[i].setItemStack(_stackList != null && i < _stackList.Length ? _stackList[i] : ItemStack.Empty.Clone());
        }
    }
}

public partial class XUiC_BagContainer : XUiC_ItemStackGrid
{
    public Bag Bag;
    public XUiC_ContainerStandardControls standardControls;
    public XUiV_Window window;
    public int windowWidth;
    public bool UserLockMode;
    public Action onBagModified;

    public void SetBag(Bag _bag)
    {
        if (Bag != null)
        {
            Bag.OnBackpackItemsChangedInternal -= OnBagItemChangedInternal;
        }
        Bag = _bag;
        if (_bag != null)
        {
            _bag.OnBackpackItemsChangedInternal += OnBagItemChangedInternal;
        }
        ItemStack[] slots = _bag != null ? _bag.GetSlots() : new ItemStack[0];
        SetStacks(slots);
        foreach (XUiC_ItemStack stack in GetItemStackControllers())
        {
            stack.SlotChangedEvent -= HandleBagSlotChangedEvent;
            stack.SlotChangedEvent += HandleBagSlotChangedEvent;
        }
        if (standardControls != null)
        {
            standardControls.LockedSlots = _bag != null ? _bag.LockedSlots : null;
        }
        ApplyLockedSlotStates(_bag != null ? _bag.LockedSlots : null);
        IsDirty = true;
    }

    // A slot of the grid changed: the bag takes the new stack and tells its listeners.
    public void HandleBagSlotChangedEvent(int _slotNumber, ItemStack _stack)
    {
        if (Bag == null || _slotNumber < 0 || _slotNumber >= Bag.SlotCount)
        {
            return;
        }
        Bag.Touched = true;
        Bag.SetSlot(_slotNumber, _stack.Clone());
    }

    // The bag changed on its own side: the grid shows its stacks again.
    public void OnBagItemChangedInternal()
    {
        if (Bag != null)
        {
            SetStacks(Bag.GetSlots());
        }
        onBagModified?.Invoke();
    }

    public void ApplyLockedSlotStates(PackedBoolArray _lockedSlots)
    {
        foreach (XUiC_ItemStack stack in GetItemStackControllers())
        {
            int slot = stack.SlotNumber;
            stack.UserLockedSlot = _lockedSlots != null && slot >= 0 && slot < _lockedSlots.Length && _lockedSlots[slot];
        }
    }

    // The controls take the lock flags that the slots show.
    public void UpdateLockedSlots(XUiC_ContainerStandardControls _csc)
    {
        if (_csc == null || Bag == null)
        {
            return;
        }
        PackedBoolArray locks = _csc.LockedSlots ?? new PackedBoolArray(Bag.SlotCount);
        if (locks.Length != Bag.SlotCount)
        {
            locks.Length = Bag.SlotCount;
        }
        foreach (XUiC_ItemStack stack in GetItemStackControllers())
        {
            if (stack.SlotNumber >= 0 && stack.SlotNumber < locks.Length)
            {
                locks[stack.SlotNumber] = stack.UserLockedSlot;
            }
        }
        _csc.LockedSlots = locks;
        Bag.LockedSlots = locks;
    }

    // Puts the stack into the bag; true when all of it went in.
    public bool AddItem(ItemStack _itemStack)
    {
        if (Bag == null || _itemStack == null || _itemStack.IsEmpty())
        {
            return false;
        }
        Bag.Touched = true;
        return Bag.AddItem(_itemStack);
    }

    public override bool GetBindingValueInternal(ref string _value, string _bindingName)
    {
        if (_bindingName == "container_slots")
        {
            _value = (Bag != null ? Bag.SlotCount : 0).ToString();
            return true;
        }
        return base.GetBindingValueInternal(ref _value, _bindingName);
    }

    public override void Update(float _dt)
    {
        base.Update(_dt);
        if (IsDirty)
        {
            RefreshBindings();
        }
    }

    public override void OnClose()
    {
        base.OnClose();
        if (Bag != null && standardControls != null)
        {
            UpdateLockedSlots(standardControls);
        }
        if (Bag != null)
        {
            Bag.OnBackpackItemsChangedInternal -= OnBagItemChangedInternal;
        }
    }
}

public partial class XUiC_LootContainer : XUiC_ItemStackGrid
{
    public ITileEntityLootable localTileEntity;

    public void SetSlots(ITileEntityLootable _te, ItemStack[] _stackList)
    {
        localTileEntity = _te;
        SetStacks(_stackList);
        foreach (XUiC_ItemStack stack in GetItemStackControllers())
        {
            stack.SlotChangedEvent -= HandleLootSlotChangedEvent;
            stack.SlotChangedEvent += HandleLootSlotChangedEvent;
        }
    }

    // A slot of the grid changed: the container takes the new stack.
    public void HandleLootSlotChangedEvent(int _slotNumber, ItemStack _stack)
    {
        ItemStack[] slots = items;
        if (slots == null || _slotNumber < 0 || _slotNumber >= slots.Length)
        {
            return;
        }
        slots[_slotNumber] = _stack.Clone();
    }

    // The container changed on its own side: the grid shows its stacks again.
    private void OnTileEntityChanged(TileEntity _te)
    {
        if (items != null)
        {
            SetStacks(items);
        }
    }

    public override void OnClose()
    {
        base.OnClose();
        foreach (XUiC_ItemStack stack in GetItemStackControllers())
        {
            stack.SlotChangedEvent -= HandleLootSlotChangedEvent;
        }
    }
}

public partial class XUiC_Backpack : XUiC_ItemStackGrid
{
    // Shows the player's backpack stacks in the slots.
    private void RefreshBackpackSlots()
    {
        if (xui != null && xui.PlayerInventory != null)
        {
            SetStacks(xui.PlayerInventory.GetBackpackItemStacks());
        }
    }
}

public partial class XUiC_BackpackWindow : XUiController
{
    public XUiC_ContainerStandardControls standardControls;

    public void ApplyLockedSlotStates(PackedBoolArray _lockedSlots)
    {
        XUiC_Backpack backpack = GetChildByType<XUiC_Backpack>();
        if (backpack == null)
        {
            return;
        }
        foreach (XUiC_ItemStack stack in backpack.GetItemStackControllers())
        {
            int slot = stack.SlotNumber;
            stack.UserLockedSlot = _lockedSlots != null && slot >= 0 && slot < _lockedSlots.Length && _lockedSlots[slot];
        }
    }
}

public partial class XUiC_BagStorageWindowGroup : XUiController
{
    public const string ID = "bagStorage";

    public Entity Entity;
    public Bag Bag;
    public XUiC_BagContainer containerWindow;
    public string Title = string.Empty;

    private Action onClose;
    private Func<bool> isValid;

    // Shows the bag of the entity in the player's bag storage window; the window closes itself once the
    // check fails, and tells the caller when it closed.
    public static void Open(XUi _xui, Entity _entity, Bag _bag, LootContainer _lootContainer, string _title, Action _onBagModified, Action _onClose, Func<bool> _isValid, bool _firstTimeTouched)
    {
        XUiC_BagStorageWindowGroup group = _xui.GetOrAddWindowGroup<XUiC_BagStorageWindowGroup>(ID);
        if (group.containerWindow == null)
        {
            group.containerWindow = CreateContainerWindow(_xui);
            group.AddChild(group.containerWindow);
        }
        if (_bag.SlotCount == 0 && _lootContainer != null)
        {
            _bag.SetSlots(ItemStack.CreateArray(_lootContainer.size.x * _lootContainer.size.y));
        }
        group.Entity = _entity;
        group.Bag = _bag;
        group.Title = _title ?? string.Empty;
        group.onClose = _onClose;
        group.isValid = _isValid;
        group.containerWindow.onBagModified = _onBagModified;
        group.containerWindow.EnsureSlotControllers(_bag.SlotCount);
        group.containerWindow.SetBag(_bag);
        if (_xui.playerUI != null)
        {
            _xui.playerUI.windowManager.Open(ID, true);
        }
        else
        {
            group.OnOpen();
        }
    }

    public override void Update(float _dt)
    {
        base.Update(_dt);
        if (isValid != null && !isValid())
        {
            if (xui.playerUI != null)
            {
                xui.playerUI.windowManager.Close(ID);
            }
            else
            {
                OnClose();
            }
        }
    }

    public override void OnClose()
    {
        base.OnClose();
        Action closed = onClose;
        onClose = null;
        isValid = null;
        closed?.Invoke();
    }
}

public partial class XUiC_ItemStack : XUiController
{
    public enum StackLocationTypes
    {
        Backpack,
        ToolBelt,
        LootContainer,
        Equipment,
        Creative,
        Vehicle,
        Workstation,
        Merge,
        DewCollector,
        Cosmetics,
        Part
    }

    public enum StackLockTypes
    {
        None,
        Assemble,
        Quest,
        Tool,
        Hidden,
        SwapOnly
    }

    public ItemStack itemStack = ItemStack.Empty.Clone();
    public int SlotNumber = -1;
    public bool UserLockedSlot;
    public bool Hovered;
    public bool StackLocked;
    public XUiC_ItemInfoWindow InfoWindow;
    public StackLocationTypes StackLocation;
    public StackLockTypes stackLockType;

    public event XUiEvent_SlotChangedEventHandler SlotChangedEvent;

    // Setting the stack tells the grid that the slot changed.
    public ItemStack ItemStack
    {
        get => itemStack;
        set
        {
            setItemStack(value);
            SlotChangedEvent?.Invoke(SlotNumber, itemStack);
        }
    }

    public string ItemNameText => itemStack.IsEmpty() ? string.Empty : itemStack.itemValue.ItemClass?.GetLocalizedItemName() ?? string.Empty;

    public void setItemStack(ItemStack _stack)
    {
        itemStack = _stack != null ? _stack.Clone() : ItemStack.Empty.Clone();
        IsDirty = true;
    }

    public void updateBackgroundTexture()
    {
        IsDirty = true;
    }

    public void UnlockStack()
    {
        StackLocked = false;
        stackLockType = StackLockTypes.None;
    }

    public bool CanSwap(ItemStack _stack)
    {
        return !StackLocked && stackLockType == StackLockTypes.None;
    }

    public bool CanMoveTo(StackLocationTypes _location, int _slot)
    {
        return !StackLocked && stackLockType != StackLockTypes.SwapOnly && stackLockType != StackLockTypes.Hidden;
    }

    // The held stack and this slot's stack change places.
    public void SwapItem()
    {
        XUiC_DragAndDropWindow drag = xui.DragAndDropWindow;
        ItemStack held = drag.CurrentStack;
        if (!CanSwap(held))
        {
            return;
        }
        drag.CurrentStack = itemStack.Clone();
        ItemStack = held;
    }

    public void HandleStackSwap()
    {
        SwapItem();
    }
}

public partial class XUiC_ContainerStandardControls : XUiController
{
    public PackedBoolArray LockedSlots;
    public Action<bool, bool> MoveAllDone;

    // Moves every unlocked stack of the grid's bag into the player's inventory.
    public void MoveAll()
    {
        XUiC_BagContainer container = Parent as XUiC_BagContainer ?? GetParentByType<XUiC_BagContainer>();
        if (container == null || container.Bag == null || xui == null)
        {
            return;
        }
        ItemStack[] slots = container.Bag.GetSlots();
        bool allMoved = true;
        bool changed = false;
        for (int i = 0; i < slots.Length; i++)
        {
            if (slots[i].IsEmpty() || (LockedSlots != null && i < LockedSlots.Length && LockedSlots[i]))
            {
                continue;
            }
            int before = slots[i].count;
            ItemStack moving = slots[i].Clone();
            xui.PlayerInventory.AddItem(moving);
            changed |= moving.count != before;
            allMoved &= moving.count == 0;
            slots[i] = moving.count > 0 ? moving : ItemStack.Empty.Clone();
        }
        if (changed)
        {
            container.Bag.Touched = true;
            container.Bag.SetSlots(slots);
        }
        MoveAllDone?.Invoke(allMoved, changed);
    }
}

public partial class XUiC_ItemInfoWindow : XUiController
{
    public ItemStack itemStack = ItemStack.Empty.Clone();

    public override bool GetBindingValueInternal(ref string value, string bindingName)
    {
        if (bindingName == "itemname")
        {
            value = itemStack.IsEmpty() ? string.Empty : itemStack.itemValue.ItemClass?.GetLocalizedItemName() ?? string.Empty;
            return true;
        }
        return base.GetBindingValueInternal(ref value, bindingName);
    }
}

public partial class XUiM_LootContainer
{
    // Moves the grid's stacks into the inventory, except locked slots and stacks that may only be swapped.
    public static bool StashItems(XUiC_ItemStackGrid _srcGrid, IInventory _dstInventory)
    {
        bool allMoved = true;
        foreach (XUiC_ItemStack stack in _srcGrid.GetItemStackControllers())
        {
            if (stack.ItemStack.IsEmpty() || stack.UserLockedSlot || !stack.CanMoveTo(XUiC_ItemStack.StackLocationTypes.Backpack, -1))
            {
                continue;
            }
            ItemStack moving = stack.ItemStack.Clone();
            _dstInventory.AddItem(moving);
            allMoved &= moving.count == 0;
            stack.ItemStack = moving.count > 0 ? moving : ItemStack.Empty.Clone();
        }
        return allMoved;
    }
}
