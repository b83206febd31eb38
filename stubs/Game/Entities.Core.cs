// Stand-in for 7 Days to Die: an entity's identity, owner, class, motion, life and unload state, bag, locking and activation commands.
using System;
using System.Collections.Generic;
using UnityEngine;

public partial class Entity
{
    public int belongsPlayerId = -1;
    public int entityClass;
    public World world;
    public bool isEntityRemote;
    public Vector3 motion;
    public Vector3 rotation;
    public float radius = 0.3f;
    public bool onGround;
    public FastTags<TagGroup.Global> EntityTags;
    private Bag entityBag;

    // Set by the world when the entity is removed; the entity is gone from the world from then on.
    internal bool markedForUnload;

    // The last bag change, counted so that a save or sync can tell the bag moved on.
    internal int bagChangeCount;

    private EntityActivationCommand[] activationCommands;

    public Entity()
    {
        bag = new Bag();
    }

    // The entity's bag; every change to its slots is reported to OnBagModified.
    public Bag bag
    {
        get => entityBag;
        set
        {
            if (entityBag != null)
            {
                entityBag.OnBackpackItemsChangedInternal -= OnBagModified;
            }
            entityBag = value;
            if (entityBag != null)
            {
                entityBag.OnBackpackItemsChangedInternal += OnBagModified;
            }
        }
    }

    public EntityClass EntityClass => EntityClass.list[entityClass];

    public Vector3 GetPosition()
    {
        return position;
    }

    public float GetDistanceSq(Entity _other)
    {
        return (_other.position - position).sqrMagnitude;
    }

    // The entity's name in the player's language, from its class.
    public string LocalizedEntityName => EntityClass != null ? Localization.Get(EntityClass.entityClassName) : string.Empty;

    public virtual bool IsDead()
    {
        return false;
    }

    public bool IsMarkedForUnload()
    {
        return markedForUnload;
    }

    // The loot list that fills this entity's bag, from its class.
    public string GetLootList()
    {
        EntityClass ec = EntityClass;
        return ec != null ? ec.lootListAlive : null;
    }

    public void OnBagModified()
    {
        bagChangeCount++;
    }

    // The server grants a lock to any player unless the entity is dead or unloading.
    public bool CanLockOnServer(int _lockingPlayerID, ILockContext _context)
    {
        return !IsDead() && !markedForUnload;
    }

    // A granted lock opens the entity's bag: a bag lock in the player's bag storage window (until the entity dies or
    // unloads; closing it lets go of the lock), any other in the looting window.
    public void OnLockedLocal(bool _success, ILockContext _context)
    {
        LocalPlayerUI ui = LocalPlayerUI.GetUIForPrimaryPlayer();
        if (_success && ui != null && _context is EntityLockContext lockContext && lockContext.Bag != null)
        {
            XUiC_BagStorageWindowGroup.Open(ui.xui, this, lockContext.Bag, LootContainer.GetLootContainer(GetLootList(), false), LocalizedEntityName,
                OnBagModified, () => LockManager.Instance.UnlockRequestLocal(), () => !IsDead() && !markedForUnload, lockContext.FirstTimeTouched);
        }
        else if (_success && ui != null)
        {
            ui.windowManager.Open("looting", true);
        }
    }

    public virtual void InitLocalActivationCommands(Action<EntityActivationCommand> _addCallback)
    {
    }

    // The commands the focusing player sees on this entity, built once by InitLocalActivationCommands; the array is the entity's own.
    public EntityActivationCommand[] GetActivationCommands()
    {
        if (activationCommands == null)
        {
            var list = new List<EntityActivationCommand>();
            InitLocalActivationCommands(list.Add);
            activationCommands = list.ToArray();
        }
        return activationCommands;
    }

    // Enables the commands for the focusing player; true when any of them is enabled.
    public bool UpdateActivationCommands(EntityPlayerLocal _playerFocusing)
    {
        EntityActivationCommand[] commands = GetActivationCommands();
        bool any = false;
        for (int i = 0; i < commands.Length; i++)
        {
            commands[i].enabled = _playerFocusing != null && !IsDead();
            any |= commands[i].enabled;
        }
        return any;
    }

    public virtual void OnEntityActivated(EntityActivationCommand _command, EntityPlayerLocal _playerFocusing)
    {
    }

    // What a lock request on an entity carries: the command that asked for it and the bag it opens.
    public partial class EntityLockContext : ILockContext
    {
        public readonly string Command;
        public readonly Bag Bag;
        public bool FirstTimeTouched;

        public EntityLockContext(string _command, Bag _bag)
        {
            Command = _command;
            Bag = _bag;
            FirstTimeTouched = _bag != null && !_bag.Touched;
        }
    }
}

// One command of an entity's activation menu.
public partial struct EntityActivationCommand
{
    public string commandId;
    public string icon;
    public bool enabled;
    public string text;
    public string activateSound;

    public EntityActivationCommand(string _commandId, string _icon, string _text, string _activateSound)
    {
        commandId = _commandId;
        icon = _icon;
        enabled = true;
        text = _text;
        activateSound = _activateSound;
    }
}

public enum EnumRemoveEntityReason
{
    Default,
    Killed,
    Despawned,
    Unloaded,
}

// Which kinds of entity a search takes.
[Flags]
public enum EntityFlags
{
    None = 0,
    Player = 1,
    Zombie = 2,
    Animal = 4,
    Bandit = 8,
    Other = 16,
}

// What an entity is saved as while it is not loaded: its id, class, owner, place, orders and stats.
public partial class EntityCreationData
{
    public int id = -1;
    public int entityClass;
    public int belongsPlayerId = -1;
    public Vector3 pos;
    public Vector3 rot;
    public int orderState;
    public EntityStats stats;

    public EntityCreationData(Entity _entity)
    {
        id = _entity.entityId;
        entityClass = _entity.entityClass;
        belongsPlayerId = _entity.belongsPlayerId;
        pos = _entity.position;
        rot = _entity.rotation;
        if (_entity is EntityAlive alive)
        {
            stats = alive.Stats;
        }
    }
}
