// Stand-in for 7 Days to Die: the lock manager's instance and server-side lock check, and the lock features of a storage.
public partial class LockManager
{
    public static readonly LockManager Instance = new LockManager();

    // Locked when another entity than the one given holds the container's lock.
    public bool IsLockedServer(ITileEntityLootable _te, int _entityIdThatOpenedIt)
    {
        return locks.TryGetValue(_te.ToWorldPos(), out int owner) && owner != _entityIdThatOpenedIt;
    }
}

public partial interface ILockable
{
    bool IsLocked();
}

public partial interface ILockPickable
{
    bool NeedsLockpicking();
}

// A storage's lock and lockpick features are the composite's features of those kinds.
public partial class TEFeatureStorage : ITileEntityLootable
{
    public ILockable lockFeature => Parent.GetFeature<ILockable>();

    public ILockPickable lockpickFeature => Parent.GetFeature<ILockPickable>();

    public Vector3i ToWorldPos()
    {
        return Parent.ToWorldPos();
    }
}
