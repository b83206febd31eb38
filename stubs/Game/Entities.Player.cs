// Stand-in for 7 Days to Die: players (inventory, level progression, owned entities, party, quests, threat, waypoints), the saved player data and the persistent player list.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class EntityPlayer
{
    public Party Party;
    public CharacterControllerAbstract m_characterController = new CharacterControllerAbstract();
    public QuestJournal QuestJournal = new QuestJournal();
    public bool bCanClimbLadders = true;
    public float distanceWalked;

    // Crouching halves how far enemies notice the player.
    public bool IsCrouching;

    // A player's bag is the 45-slot backpack.
    public EntityPlayer()
    {
        bag = new Bag(45);
        Progression = new Progression(this);
        entityFlags = EntityFlags.Player;
    }

    // How strongly the given entity can notice this player.
    public float DetectUsScale(EntityAlive _entity)
    {
        return IsCrouching ? 0.5f : 1f;
    }
}

public partial class EntityPlayerLocal
{
    public ThreatLevel ThreatLevel = new ThreatLevel();
    public WaypointCollection Waypoints = new WaypointCollection();
}

public partial class EntityAlive
{
    private readonly List<OwnedEntityData> ownedEntities = new List<OwnedEntityData>();

    // The owned entities of one entity class.
    public List<OwnedEntityData> GetOwnedEntities(int _classId)
    {
        return ownedEntities.FindAll(o => o.ClassId == _classId);
    }

    public bool HasOwnedEntity(int _entityId)
    {
        return ownedEntities.Exists(o => o.Id == _entityId);
    }

    public void AddOwnedEntity(Entity _entity)
    {
        if (!HasOwnedEntity(_entity.entityId))
        {
            ownedEntities.Add(new OwnedEntityData(_entity));
        }
    }

    public void RemoveOwnedEntity(int _entityId)
    {
        ownedEntities.RemoveAll(o => o.Id == _entityId);
    }

    // Fires a game event on this entity: the triggered effects of the held item run with MinEventContext.
    public void FireEvent(MinEventTypes _eventType, bool _useInventory = true)
    {
        MinEventContext.Self = this;
        if (_useInventory && inventory != null)
        {
            ItemValue held = inventory.holdingItemItemValue;
            MinEventContext.ItemValue = held;
            held?.ItemClass?.Effects?.FireEvent(_eventType, MinEventContext);
        }
    }
}

// An entity a player owns (a drone, a turret), kept while it is loaded or not.
public partial class OwnedEntityData
{
    public readonly int Id;
    public readonly int ClassId;
    public Vector3 LastKnownPosition;
    public bool hasLastKnownPosition;

    public OwnedEntityData(Entity _entity)
    {
        Id = _entity.entityId;
        ClassId = _entity.entityClass;
        LastKnownPosition = _entity.position;
        hasLastKnownPosition = true;
    }
}

public partial class CharacterControllerAbstract
{
    private float radius = 0.3f;
    private float height = 1.8f;

    public float GetRadius()
    {
        return radius;
    }

    public float GetHeight()
    {
        return height;
    }
}

// A party of players.
public partial class Party
{
    public readonly List<EntityPlayer> MemberList = new List<EntityPlayer>();

    public bool ContainsMember(EntityPlayer _player)
    {
        return MemberList.Contains(_player);
    }
}

// How much danger the local player is in: a number from 0 to 1 and its band.
public partial class ThreatLevel
{
    public float Numeric;

    public ThreatLevelType Category => Numeric >= 0.75f ? ThreatLevelType.Danger : (Numeric >= 0.25f ? ThreatLevelType.Spooked : ThreatLevelType.Calm);
}

public enum ThreatLevelType
{
    Calm,
    Spooked,
    Danger,
}

// The local player's map waypoints, among them one per owned drone.
public partial class WaypointCollection
{
    public readonly Dictionary<int, Vector3> droneWaypoints = new Dictionary<int, Vector3>();

    // A drone that follows has no waypoint of its own; one that stays keeps its position marked.
    public void UpdateEntityDroneWayPoint(EntityAlive _drone, bool _isFollowing, bool _remove)
    {
        if (_remove || _isFollowing)
        {
            droneWaypoints.Remove(_drone.entityId);
        }
        else
        {
            droneWaypoints[_drone.entityId] = _drone.position;
        }
    }
}

// A player's level and experience, and their skill and perk levels.
public partial class Progression
{
    public static int MaxLevel = 300;

    public int Level = 1;
    public int ExpToNextLevel;
    public int ExpDeficit;

    private readonly EntityAlive parent;
    private readonly Dictionary<string, ProgressionValue> values = new Dictionary<string, ProgressionValue>(StringComparer.OrdinalIgnoreCase);

    public Progression(EntityAlive _parent)
    {
        parent = _parent;
        ExpToNextLevel = GetExpForNextLevel();
    }

    // Each level needs a tenth more experience than the one before.
    private int GetExpForNextLevel()
    {
        return (int)Math.Min(int.MaxValue, 10000.0 * Math.Pow(1.1, Level - 1));
    }

    // Experience pays off a deficit first, then fills levels.
    public void AddLevelExp(int _exp, string _cvarXPName = "_xpOther", XPTypes _xpType = XPTypes.Other, bool _useBonus = true, bool _notifyUI = true, int _instigatorId = -1, string _questName = null)
    {
        int exp = _exp;
        int paid = Math.Min(ExpDeficit, exp);
        ExpDeficit -= paid;
        exp -= paid;
        while (exp > 0 && Level < MaxLevel)
        {
            if (exp < ExpToNextLevel)
            {
                ExpToNextLevel -= exp;
                exp = 0;
            }
            else
            {
                exp -= ExpToNextLevel;
                Level++;
                ExpToNextLevel = GetExpForNextLevel();
            }
        }
        if (parent != null && !string.IsNullOrEmpty(_cvarXPName))
        {
            parent.Buffs.SetCustomVar(_cvarXPName, parent.Buffs.GetCustomVar(_cvarXPName) + _exp);
        }
    }

    // Every skill and perk starts at level 0 for a player, with its class once progression.xml is read.
    public ProgressionValue GetProgressionValue(string _name)
    {
        if (!values.TryGetValue(_name, out ProgressionValue pv))
        {
            pv = new ProgressionValue { Name = _name, Level = 0 };
            values[_name] = pv;
        }
        if (pv.ProgressionClass == null && ProgressionClasses.TryGetValue(_name, out ProgressionClass pc))
        {
            pv.ProgressionClass = pc;
        }
        return pv;
    }

    public enum XPTypes
    {
        Other,
        Debug,
    }
}

// A player's data as saved and last sent by their client.
public partial class PlayerDataFile
{
    public ItemStack[] inventory = ItemStack.CreateArray(0);
    public Bag bag = new Bag();
    public bool bModifiedSinceLastSave;
}

// A player's platform identity.
public abstract partial class PlatformUserIdentifierAbs
{
    public abstract string CombinedString { get; }

    public override bool Equals(object _obj)
    {
        return _obj is PlatformUserIdentifierAbs other && other.CombinedString == CombinedString;
    }

    public override int GetHashCode()
    {
        return CombinedString.GetHashCode();
    }
}

// What the server keeps of every player that ever joined: identity, entity and land claims.
public partial class PersistentPlayerData
{
    public PlatformUserIdentifierAbs PrimaryId;
    public int EntityId = -1;
    public readonly List<Vector3i> LPBlocks = new List<Vector3i>();
    public readonly HashSet<PlatformUserIdentifierAbs> ACL = new HashSet<PlatformUserIdentifierAbs>();
}

public partial class PersistentPlayerList
{
    public readonly Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData> Players = new Dictionary<PlatformUserIdentifierAbs, PersistentPlayerData>();

    public PersistentPlayerData GetPlayerDataFromEntityID(int _entityId)
    {
        foreach (PersistentPlayerData ppd in Players.Values)
        {
            if (ppd.EntityId == _entityId)
            {
                return ppd;
            }
        }
        return null;
    }

    public EntityPlayer GetEntityPlayerFromUserId(PlatformUserIdentifierAbs _userId)
    {
        if (_userId == null || !Players.TryGetValue(_userId, out PersistentPlayerData ppd))
        {
            return null;
        }
        return GameManager.Instance.World.GetEntity(ppd.EntityId) as EntityPlayer;
    }
}
