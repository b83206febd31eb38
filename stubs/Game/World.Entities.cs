// Stand-in for 7 Days to Die: the world's entities (spawn, remove, tick, load and unload callbacks, searches by id, kind, box and radius) and the AI director that hears sounds.
using System;
using System.Collections.Generic;
using UnityEngine;

// A dictionary that keeps its values in a list as well, in the order they were added.
public partial class DictionaryList<TKey, TValue>
{
    public readonly Dictionary<TKey, TValue> dict = new Dictionary<TKey, TValue>();
    public readonly List<TValue> list = new List<TValue>();

    public int Count => list.Count;

    public void Add(TKey _key, TValue _value)
    {
        if (dict.TryGetValue(_key, out TValue old))
        {
            list.Remove(old);
        }
        dict[_key] = _value;
        list.Add(_value);
    }

    public bool Remove(TKey _key)
    {
        if (!dict.Remove(_key, out TValue old))
        {
            return false;
        }
        list.Remove(old);
        return true;
    }
}

public delegate void OnEntityLoadedDelegate(Entity _entity);

public delegate void OnEntityUnloadedDelegate(Entity _entity, EnumRemoveEntityReason _reason);

public partial class Entity
{
    // Which kinds of search find this entity.
    public EntityFlags entityFlags = EntityFlags.Other;

    public virtual void OnAddedToWorld()
    {
    }

    public virtual void OnEntityUnload()
    {
    }

    public virtual void OnUpdateEntity()
    {
    }
}

public partial class World
{
    public readonly DictionaryList<int, Entity> Entities = new DictionaryList<int, Entity>();
    public readonly List<EntityPlayer> Players = new List<EntityPlayer>();
    public AIDirector aiDirector = new AIDirector();
    // The game manager that runs this world.
    public GameManager gameManager => GameManager.Instance;

    public event OnEntityLoadedDelegate EntityLoadedDelegates;

    public event OnEntityUnloadedDelegate EntityUnloadedDelegates;

    // Adds the entity to the world, in place of any entity with its id; players join the player list.
    public void SpawnEntityInWorld(Entity _entity)
    {
        _entity.world = this;
        _entity.markedForUnload = false;
        if (GetEntity(_entity.entityId) is EntityPlayer replaced)
        {
            Players.Remove(replaced);
        }
        Entities.Add(_entity.entityId, _entity);
        if (_entity is EntityPlayer player && !Players.Contains(player))
        {
            Players.Add(player);
        }
        // Every entity in the world has its game object, as the entity factory makes it.
        if (_entity.gameObject == null)
        {
            new GameObject(_entity.GetType().Name).Attach(_entity);
        }
        _entity.SyncTransformToPosition();
        _entity.OnAddedToWorld();
        EntityLoadedDelegates?.Invoke(_entity);
    }

    public Entity GetEntity(int _entityId)
    {
        return Entities.dict.TryGetValue(_entityId, out Entity e) ? e : null;
    }

    public List<EntityPlayer> GetPlayers()
    {
        return Players;
    }

    public int GetPrimaryPlayerId()
    {
        return primaryPlayer != null ? primaryPlayer.entityId : -1;
    }

    public bool IsLocalPlayer(int _entityId)
    {
        return primaryPlayer != null && primaryPlayer.entityId == _entityId;
    }

    public Entity RemoveEntity(int _entityId, EnumRemoveEntityReason _reason)
    {
        Entity entity = GetEntity(_entityId);
        if (entity == null)
        {
            return null;
        }
        entity.markedForUnload = true;
        Entities.Remove(_entityId);
        if (entity is EntityPlayer player)
        {
            Players.Remove(player);
        }
        entity.OnEntityUnload();
        if (_reason == EnumRemoveEntityReason.Unloaded && entity is EntityDrone drone)
        {
            DroneManager.Instance.AddUnloadedDrone(drone);
        }
        EntityUnloadedDelegates?.Invoke(entity, _reason);
        return entity;
    }

    // Every entity ticks once, in the order they joined.
    public void TickEntities()
    {
        foreach (Entity entity in new List<Entity>(Entities.list))
        {
            if (!entity.IsMarkedForUnload())
            {
                entity.OnUpdateEntity();
                entity.SyncTransformToPosition();
            }
        }
    }

    // The entities of the given type (or a subtype) whose position is inside the box.
    public List<Entity> GetEntitiesInBounds(Type _type, Bounds _bb, List<Entity> _list)
    {
        foreach (Entity e in Entities.list)
        {
            if (_type.IsInstanceOfType(e) && _bb.Contains(e.position))
            {
                _list.Add(e);
            }
        }
        return _list;
    }

    // The living entities inside the box, but the one excluded.
    public List<EntityAlive> GetLivingEntitiesInBounds(EntityAlive _excludeEntity, Bounds _bb)
    {
        var result = new List<EntityAlive>();
        foreach (Entity e in Entities.list)
        {
            if (e is EntityAlive alive && alive != _excludeEntity && !alive.IsDead() && _bb.Contains(e.position))
            {
                result.Add(alive);
            }
        }
        return result;
    }

    // The entities of the given kinds within the radius of a point.
    public void GetEntitiesAround(EntityFlags _mask, Vector3 _pos, float _radius, List<Entity> _list)
    {
        float r2 = _radius * _radius;
        foreach (Entity e in Entities.list)
        {
            if ((e.entityFlags & _mask) != 0 && (e.position - _pos).sqrMagnitude <= r2)
            {
                _list.Add(e);
            }
        }
    }
}

// Hears the sounds the world plays, so that enemies can come and look.
public partial class AIDirector
{
    public readonly List<(int entityId, Vector3 position, string soundGroup, float volumeScale)> heardSounds = new List<(int, Vector3, string, float)>();

    public void OnSoundPlayedAtPosition(int _entityThatCausedSound, Vector3 _position, string _soundGroupName, float _volumeScale)
    {
        heardSounds.Add((_entityThatCausedSound, _position, _soundGroupName, _volumeScale));
    }
}
