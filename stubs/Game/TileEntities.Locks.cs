// Stand-in for 7 Days to Die: lock targets (entities and storages), each player's single lock, and lock requests from the local player.
using System;
using System.Collections.Generic;

// What a lock request carries (the command that asked, the bag it opens).
public partial interface ILockContext
{
}

public partial interface ILockTarget
{
    bool CanLockOnServer(int _lockingPlayerID, ILockContext _context);

    void OnLockedLocal(bool _success, ILockContext _context);
}

public partial class Entity : ILockTarget
{
}

// One locked thing: a target and the part of it (0 for the whole).
public partial struct LockEntry : IEquatable<LockEntry>
{
    public readonly ILockTarget Target;
    public readonly ushort SubId;

    public LockEntry(ILockTarget _target, ushort _subId)
    {
        Target = _target;
        SubId = _subId;
    }

    public bool Equals(LockEntry _other)
    {
        return ReferenceEquals(Target, _other.Target) && SubId == _other.SubId;
    }

    public override bool Equals(object _obj)
    {
        return _obj is LockEntry other && Equals(other);
    }

    public override int GetHashCode()
    {
        return (Target == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Target)) ^ SubId;
    }
}

// A one-to-one map that looks up both ways.
public partial class BiDictionary<TKey, TValue>
{
    private readonly Dictionary<TKey, TValue> forward = new Dictionary<TKey, TValue>();
    private readonly Dictionary<TValue, TKey> backward = new Dictionary<TValue, TKey>();

    public void Add(TKey _key, TValue _value)
    {
        RemoveByKey(_key);
        RemoveByValue(_value);
        forward[_key] = _value;
        backward[_value] = _key;
    }

    public bool TryGetByKey(TKey _key, out TValue _value)
    {
        return forward.TryGetValue(_key, out _value);
    }

    public bool TryGetByValue(TValue _value, out TKey _key)
    {
        return backward.TryGetValue(_value, out _key);
    }

    public bool RemoveByKey(TKey _key)
    {
        if (forward.TryGetValue(_key, out TValue value))
        {
            forward.Remove(_key);
            backward.Remove(value);
            return true;
        }
        return false;
    }

    public bool RemoveByValue(TValue _value)
    {
        if (backward.TryGetValue(_value, out TKey key))
        {
            backward.Remove(_value);
            forward.Remove(key);
            return true;
        }
        return false;
    }
}

public partial class LockManager
{
    // Each player holds at most one lock: player entity id <-> locked entry.
    public readonly BiDictionary<int, LockEntry> singleLocks = new BiDictionary<int, LockEntry>();

    private static int localPlayerId => GameManager.Instance?.World?.GetPrimaryPlayer()?.entityId ?? -1;

    // The local player asks for the target's lock; the server side grants it when nobody else holds it and the target agrees, then the target hears the answer.
    public void LockRequestLocal(ILockTarget _target, ILockContext _context, ushort _subId)
    {
        int playerId = localPlayerId;
        var entry = new LockEntry(_target, _subId);
        bool success = !(singleLocks.TryGetByValue(entry, out int holder) && holder != playerId)
            && _target.CanLockOnServer(playerId, _context);
        if (success)
        {
            singleLocks.Add(playerId, entry);
            if (_target is ITileEntityLootable lootable)
            {
                locks[lootable.ToWorldPos()] = playerId;
            }
        }
        (_target as TEFeatureAbs)?.OnLockedServer(success, playerId);
        _target.OnLockedLocal(success, _context);
    }

    // The local player lets go of the lock it holds; a storage it held is no longer in use.
    public void UnlockRequestLocal()
    {
        if (singleLocks.TryGetByKey(localPlayerId, out LockEntry entry) && entry.Target is ITileEntityLootable lootable)
        {
            locks.Remove(lootable.ToWorldPos());
            (lootable as TEFeatureStorage)?.Parent.SetUserAccessing(false);
        }
        singleLocks.RemoveByKey(localPlayerId);
    }

    public bool IsLockedByLocalPlayer(ILockTarget _target, ushort _subId)
    {
        return singleLocks.TryGetByKey(localPlayerId, out LockEntry entry) && entry.Equals(new LockEntry(_target, _subId));
    }

    // Locked when any player holds the target's lock.
    public bool IsLockedServer(ILockTarget _target, ushort _subId)
    {
        return singleLocks.TryGetByValue(new LockEntry(_target, _subId), out int _);
    }
}
