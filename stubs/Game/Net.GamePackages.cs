// Stand-in for 7 Days to Die: the game's own network packages that DTIO sends or patches (bag, turret sync and spawn, skill level, particle effect).
using System;
using System.IO;
using UnityEngine;

// A client's change to an entity's bag, for the server to take.
public partial class NetPackageBag : NetPackage
{
    public int entityId;
    public ItemStack[] items;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;

    public NetPackageBag Setup(int _entityId, Bag _bag)
    {
        entityId = _entityId;
        items = ItemStack.Clone(_bag.GetSlots());
        return this;
    }

    public override void read(PooledBinaryReader _reader)
    {
        entityId = _reader.ReadInt32();
        items = NetPackageStreams.ReadStacks(_reader);
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(entityId);
        NetPackageStreams.WriteStacks(_writer, items);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        Entity entity = _world != null ? _world.GetEntity(entityId) : null;
        if (entity == null || entity.bag == null)
        {
            return;
        }
        entity.bag.SetSlots(items);
        entity.bag.Touched = true;
    }

    public override int GetLength()
    {
        return 8 + (items != null ? items.Length * 16 : 0);
    }
}

// The server's state of a turret (target, on/off, its item), for the clients to show.
public partial class NetPackageTurretSync : NetPackage
{
    public int entityId;
    public int targetEntityId;
    public bool isOn;
    public ItemValue originalItemValue;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;

    public NetPackageTurretSync Setup(int _entityId, int _targetEntityId, bool _isOn, ItemValue _originalItemValue)
    {
        entityId = _entityId;
        targetEntityId = _targetEntityId;
        isOn = _isOn;
        originalItemValue = _originalItemValue != null ? _originalItemValue.Clone() : ItemValue.None.Clone();
        return this;
    }

    public override void read(PooledBinaryReader _reader)
    {
        entityId = _reader.ReadInt32();
        targetEntityId = _reader.ReadInt32();
        isOn = _reader.ReadBoolean();
        originalItemValue = new ItemValue();
        originalItemValue.Read(_reader);
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(entityId);
        _writer.Write(targetEntityId);
        _writer.Write(isOn);
        originalItemValue.Write(_writer);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        EntityTurret turret = _world != null ? _world.GetEntity(entityId) as EntityTurret : null;
        if (turret == null)
        {
            return;
        }
        turret.TargetEntityId = targetEntityId;
        turret.IsOn = isOn;
        turret.OriginalItemValue = originalItemValue;
    }

    public override int GetLength()
    {
        return 16;
    }
}

// A client placed a turret or drone item; the server spawns its entity.
public partial class NetPackageTurretSpawn : NetPackage
{
    public int entityType;
    public Vector3 pos;
    public Vector3 rot;
    public ItemValue itemValue;
    public int entityThatPlaced;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;

    public NetPackageTurretSpawn Setup(int _entityType, Vector3 _pos, Vector3 _rot, ItemValue _itemValue, int _entityThatPlaced)
    {
        entityType = _entityType;
        pos = _pos;
        rot = _rot;
        itemValue = _itemValue != null ? _itemValue.Clone() : ItemValue.None.Clone();
        entityThatPlaced = _entityThatPlaced;
        return this;
    }

    public override void read(PooledBinaryReader _reader)
    {
        entityType = _reader.ReadInt32();
        pos = NetPackageStreams.ReadVector3(_reader);
        rot = NetPackageStreams.ReadVector3(_reader);
        itemValue = new ItemValue();
        itemValue.Read(_reader);
        entityThatPlaced = _reader.ReadInt32();
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(entityType);
        NetPackageStreams.WriteVector3(_writer, pos);
        NetPackageStreams.WriteVector3(_writer, rot);
        itemValue.Write(_writer);
        _writer.Write(entityThatPlaced);
    }

    // A drone item (drone tag) becomes a drone, any other a turret, owned by the player who placed it.
    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        if (_world == null)
        {
            return;
        }
        bool drone = itemValue.ItemClass != null && itemValue.ItemClass.HasAnyTags(EntityClass.droneTag);
        // The entity here is a bare GameObject with only the entity component added and no model
        // loaded, unlike entities the game creates through its entity factory.
        var go = new GameObject(EntityClass.list[entityType]?.entityClassName ?? (drone ? "drone" : "turret"));
        Entity entity;
        if (drone)
        {
            EntityDrone spawned = go.AddComponent<EntityDrone>();
            spawned.OriginalItemValue = itemValue.Clone();
            // The drone belongs to the placing player's platform identity (the host's own for the local player).
            spawned.OwnerID = _world.GetEntity(entityThatPlaced) is EntityPlayerLocal ? Platform.PlatformManager.InternalLocalUserIdentifier : GameManager.Instance.GetPersistentPlayerList().GetPlayerDataFromEntityID(entityThatPlaced)?.PrimaryId;
            entity = spawned;
        }
        else
        {
            EntityTurret spawned = go.AddComponent<EntityTurret>();
            spawned.OriginalItemValue = itemValue.Clone();
            entity = spawned;
        }
        entity.entityId = EntityFactory.nextEntityID++;
        entity.entityClass = entityType;
        entity.position = pos;
        entity.rotation = rot;
        entity.belongsPlayerId = entityThatPlaced;
        _world.SpawnEntityInWorld(entity);
        // The player who placed it owns it.
        (_world.GetEntity(entityThatPlaced) as EntityPlayer)?.AddOwnedEntity(entity);
    }

    public override int GetLength()
    {
        return 40;
    }
}

// A client changed a skill level; the server sets it on the player.
public partial class NetPackageEntitySetSkillLevelServer : NetPackage
{
    public int entityId;
    public string skill;
    public int level;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToServer;

    public NetPackageEntitySetSkillLevelServer Setup(int _entityId, string _skill, int _level)
    {
        entityId = _entityId;
        skill = _skill;
        level = _level;
        return this;
    }

    public override void read(PooledBinaryReader _reader)
    {
        entityId = _reader.ReadInt32();
        skill = _reader.ReadString();
        level = _reader.ReadInt32();
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        _writer.Write(entityId);
        _writer.Write(skill ?? string.Empty);
        _writer.Write(level);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        EntityAlive alive = _world != null ? _world.GetEntity(entityId) as EntityAlive : null;
        if (alive == null || alive.Progression == null)
        {
            return;
        }
        alive.Progression.GetProgressionValue(skill).Level = level;
    }

    public override int GetLength()
    {
        return 12 + (skill != null ? skill.Length * 2 : 0);
    }
}

// A particle effect that the server started, for the clients to show on an entity.
public partial class NetPackageParticleEffect : NetPackage
{
    public ParticleEffect pe;
    public int entityThatCausedIt;
    public bool forceCreation;
    public bool worldSpace;

    public override NetPackageDirection PackageDirection => NetPackageDirection.ToClient;

    public NetPackageParticleEffect Setup(ParticleEffect _pe, int _entityThatCausedIt, bool _forceCreation = false, bool _worldSpace = false)
    {
        pe = _pe;
        entityThatCausedIt = _entityThatCausedIt;
        forceCreation = _forceCreation;
        worldSpace = _worldSpace;
        return this;
    }

    public override void read(PooledBinaryReader _reader)
    {
        pe = new ParticleEffect();
        pe.Read(_reader);
        entityThatCausedIt = _reader.ReadInt32();
        forceCreation = _reader.ReadBoolean();
        worldSpace = _reader.ReadBoolean();
    }

    public override void write(PooledBinaryWriter _writer)
    {
        base.write(_writer);
        pe.Write(_writer);
        _writer.Write(entityThatCausedIt);
        _writer.Write(forceCreation);
        _writer.Write(worldSpace);
    }

    public override void ProcessPackage(World _world, GameManager _callbacks)
    {
        _callbacks.SpawnParticleEffectClient(pe, entityThatCausedIt);
    }

    public override int GetLength()
    {
        return 64;
    }
}

// How the game packages put stacks and vectors on the wire.
internal static partial class NetPackageStreams
{
    public static void WriteStacks(BinaryWriter _writer, ItemStack[] _stacks)
    {
        _writer.Write(_stacks != null ? _stacks.Length : 0);
        if (_stacks == null)
        {
            return;
        }
        foreach (ItemStack stack in _stacks)
        {
            ItemStack s = stack ?? ItemStack.Empty;
            (s.itemValue ?? ItemValue.None).Write(_writer);
            _writer.Write(s.count);
        }
    }

    public static ItemStack[] ReadStacks(BinaryReader _reader)
    {
        var stacks = new ItemStack[_reader.ReadInt32()];
        for (int i = 0; i < stacks.Length; i++)
        {
            var value = new ItemValue();
            value.Read(_reader);
            stacks[i] = new ItemStack(value, _reader.ReadInt32());
        }
        return stacks;
    }

    public static void WriteVector3(BinaryWriter _writer, Vector3 _v)
    {
        _writer.Write(_v.x);
        _writer.Write(_v.y);
        _writer.Write(_v.z);
    }

    public static Vector3 ReadVector3(BinaryReader _reader)
    {
        return new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    }
}
