// Stand-in for 7 Days to Die: what lootable storages, doors and lock features of a composite tile entity offer, and who is using a tile entity.
using System;
using System.Collections.Generic;

public partial class TileEntity
{
    private bool userAccessing;

    public bool IsUserAccessing()
    {
        return userAccessing;
    }

    public void SetUserAccessing(bool _bUserAccessing)
    {
        userAccessing = _bUserAccessing;
    }
}

public partial class TileEntityComposite
{
    // The player who placed the block.
    public PlatformUserIdentifierAbs Owner;
}

public partial interface ITileEntityLootable : ILockTarget
{
    bool bTouched { get; set; }

    bool bPlayerStorage { get; }

    string lootListName { get; }

    ItemStack[] items { get; set; }

    bool IsEmpty();

    bool IsUserAccessing();

    void SetModified();

    void UpdateSlot(int _idx, ItemStack _item);
}

public partial interface ILockable
{
    bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier);
}

public abstract partial class TEFeatureAbs
{
    // The feature's properties under the block's CompositeFeatures class of the feature's type name.
    protected DynamicProperties FeatureProperties
    {
        get
        {
            Block block = Parent.blockValue.Block;
            if (block != null && block.Properties.Classes.TryGetValue("CompositeFeatures", out DynamicProperties features)
                && features.Classes.TryGetValue(GetType().Name, out DynamicProperties props))
            {
                return props;
            }
            return new DynamicProperties();
        }
    }

    public virtual bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        return false;
    }

    // The server's answer to a lock request on this feature.
    public virtual void OnLockedServer(bool _success, int _lockingPlayerID)
    {
    }
}

public partial class TEFeatureStorage : IInventory
{
    public bool bTouched;
    public bool isJammed;
    public bool isQuestLoot;

    bool ITileEntityLootable.bTouched
    {
        get => bTouched;
        set => bTouched = value;
    }

    ItemStack[] ITileEntityLootable.items
    {
        get => items;
        set => items = value;
    }

    // A storage that players fill themselves (no loot list) is player storage.
    public bool bPlayerStorage => lootListName.Length == 0;

    public string lootListName => FeatureProperties.GetString("LootList");

    public bool IsUserAccessing()
    {
        return Parent.IsUserAccessing();
    }

    public void SetModified()
    {
        Parent.SetModified();
    }

    public void UpdateSlot(int _idx, ItemStack _item)
    {
        items[_idx] = _item.Clone();
        SetModified();
    }

    public bool AddItem(ItemStack _itemStack)
    {
        bool all = ItemSlots.Add(items, _itemStack);
        SetModified();
        return all;
    }

    public (bool anyMoved, bool allMoved) TryStackItem(int _startIndex, ItemStack _itemStack)
    {
        var result = ItemSlots.TryStack(items, _startIndex, _itemStack);
        if (result.anyMoved)
        {
            SetModified();
        }
        return result;
    }

    // Opening the storage asks for its lock; the rest happens when the lock is answered.
    public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        if (_player == null || isJammed)
        {
            return false;
        }
        LockManager.Instance.LockRequestLocal(this, null, 0);
        return true;
    }

    public bool CanLockOnServer(int _lockingPlayerID, ILockContext _context)
    {
        return !isJammed && !IsUserAccessing();
    }

    // A granted lock fills a container opened for the first time.
    public override void OnLockedServer(bool _success, int _lockingPlayerID)
    {
        if (_success && GameManager.Instance?.lootManager != null)
        {
            GameManager.Instance.lootManager.LootContainerOpened(this, _lockingPlayerID, Parent.blockValue.Block?.Tags ?? default(FastTags<TagGroup.Global>));
        }
    }

    // A granted lock opens the storage in the local player's looting window; closing the window lets go of the lock.
    public void OnLockedLocal(bool _success, ILockContext _context)
    {
        if (_success)
        {
            SetUserAccessing(true);
            LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
            if (ui != null)
            {
                XUiC_LootWindowGroup.Open(ui.xui, this, () => LockManager.Instance.UnlockRequestLocal());
            }
        }
    }

    private void SetUserAccessing(bool _value)
    {
        Parent.SetUserAccessing(_value);
    }
}

public partial class TEFeatureDoor
{
    public Vector3i ToWorldPos()
    {
        return Parent.ToWorldPos();
    }

    public ILockable lockFeature => Parent.GetFeature<ILockable>();

    public ILockPickable lockpickFeature => Parent.GetFeature<ILockPickable>();

    // A door opens unless it is locked; a locked door needs its key (an allowed user).
    public bool CanOpen(out bool _needsKey)
    {
        _needsKey = lockFeature != null && lockFeature.IsLocked();
        return true;
    }

    // Sets bit 0 of the door block's meta in the world and here.
    public void SetOpen(bool _open, bool _playSound = true)
    {
        BlockValue bv = Parent.blockValue;
        bv.meta = (byte)(_open ? bv.meta | 1 : bv.meta & ~1);
        Parent.blockValue = bv;
        GameManager.Instance.World.SetBlockRPC(Parent.ToWorldPos(), bv);
    }
}

// A lock on a composite block: locked or not, its owner and the users the owner allowed.
public partial class TEFeatureLockable : TEFeatureAbs, ILockable
{
    private bool locked;
    public readonly List<PlatformUserIdentifierAbs> allowedUsers = new List<PlatformUserIdentifierAbs>();

    public TEFeatureLockable(TileEntityComposite _parent, DynamicProperties _props) : base(_parent)
    {
        locked = _props?.GetString("Locked") == "true";
    }

    public bool IsLocked()
    {
        return locked;
    }

    public void SetLocked(bool _isLocked)
    {
        locked = _isLocked;
        Parent.SetModified();
    }

    public bool IsUserAllowed(PlatformUserIdentifierAbs _userIdentifier)
    {
        return _userIdentifier != null && (_userIdentifier.Equals(Parent.Owner) || allowedUsers.Contains(_userIdentifier));
    }
}

// A lock that can be picked: it needs picking while the composite's lock is locked.
public partial class TEFeatureLockPickable : TEFeatureAbs, ILockPickable
{
    public TEFeatureLockPickable(TileEntityComposite _parent, DynamicProperties _props) : base(_parent)
    {
    }

    public bool NeedsLockpicking()
    {
        return Parent.GetFeature<ILockable>()?.IsLocked() ?? false;
    }
}
