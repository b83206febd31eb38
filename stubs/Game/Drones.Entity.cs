// Stand-in for 7 Days to Die: the drone entity (EntityDrone): its states and orders, owner, weapons, storage, healing, repair, shutdown, interaction, pickup and data sync.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

// The parts of a drone that a data sync carries.
[Flags]
public enum UpdateFlags
{
    InitialState = 1,
    Orders = 2,
    Bag = 8,
    ItemValue = 128,
    Health = 0x4000,
    State = 0x8000,
    FullUpdate = Orders | Bag | ItemValue | Health | State
}

public partial class EntityDrone
{
    // The mods name the follow state both Follow and Following (value 2), and the follow order, the one
    // with no stay or wander order, both Follow and None (value 0).
    public enum State
    {
        Idle, Sentry, Follow, Heal, Attack, Shutdown, None, FollowOwner, Stay, AttackTarget, Attacking,
        AttackExit, Combat, Healing, MedicalAftercare, Repair, Repairing, RepairDocked, RecallDocking, Loot, Item,
        Interact, Task, Teleport, Disabled, Dismantling, MovingToPosition, DirectPath, NoClip, Stuck, Random, Seek,
        Return, Sleeper, ParentedToPlayer, Following = Follow
    }

    public enum Orders
    {
        Follow, Stay, Wander, None = Follow
    }

    public enum AttackMode
    {
        Defensive, Aggressive
    }

    // Storage mods carry this tag; each one adds a row of slots to the drone's bag.
    public static readonly FastTags<TagGroup.Global> StorageModifierTags = FastTags<TagGroup.Global>.Parse("droneStorage");

    // The mod that gives a drone its heal beam.
    private const string MedicModItemName = "modRoboticDroneMedicMod";

    private const int BaseStorageSlots = 8;
    private const int StorageSlotsPerMod = 8;

    public State state = State.Idle;
    public State transitionState = State.Idle;
    public Orders OrderState = Orders.Follow;
    private AttackMode attackMode = AttackMode.Defensive;
    public PlatformUserIdentifierAbs OwnerID;
    public Vector3 SentryPos;
    public float FollowDistance = 3f;
    public float currentSpeedFlying = 6f;
    public float creationTime;
    public float WakeupAnimTime;
    public bool isShutdownPending;
    public bool isQuietMode;
    public bool isOwnerSyncPending;
    public bool isBeingPickedUp;
    private bool isInteracting;
    public bool DebugEnemiesInRange;
    private bool noClip;
    public EAIManager aiManager;
    public DroneSensors sensors = new DroneSensors();
    public List<int> registeredPartyMembers = new List<int>();
    public DroneWeapons.HealBeamWeapon healWeapon;
    public DroneWeapons.Weapon activeWeapon;
    public Transform head;
    public Transform ModelTransform;
    public BoxCollider interactionCollider;
    public Transform focusBoxNode;
    public NavObject NavObject;
    private readonly List<Vector3> currentPath = new List<Vector3>();

    private readonly List<DroneWeapons.Weapon> weapons = new List<DroneWeapons.Weapon>();
    private float teleportCooldownUntil;
    private EntityAlive ownerEntity;
    private bool aiTasksAdded;

    // How long after a teleport the drone may not teleport or attack again.
    private const float TeleportCooldown = 5f;

    public EntityDrone()
    {
        // The drone's model: weapons, beams and the owner's UI find the drone through its transform.
        if (gameObject == null)
        {
            new GameObject("EntityDrone").Attach(this);
        }
        aiManager = new EAIManager(this);
        creationTime = Time.time;
    }

    // The owner entity, looked up again when the drone changes hands.
    public EntityAlive Owner
    {
        get
        {
            if ((ownerEntity == null || ownerEntity.entityId != belongsPlayerId) && world != null)
            {
                ownerEntity = world.GetEntity(belongsPlayerId) as EntityAlive;
            }
            return ownerEntity;
        }
        set => ownerEntity = value;
    }

    public bool IsWeaponAttached => weapons.Count > 0;

    public bool IsHealingAllies => healWeapon != null && state == State.Heal;

    // The drone fights only when it is up, has a weapon and is not shut down or being handled.
    public bool CanAttack => !IsDead() && !isShutdownPending && state != State.Shutdown && state != State.Disabled && !isInteracting && (IsWeaponAttached || healWeapon != null);

    public bool CanInterruptFollow => state != State.Teleport && !IsOnTeleportCooldown();

    public int StorageCapacity => bag.SlotCount;

    public State GetState()
    {
        return state;
    }

    // The drone enters the state; the transition state (how it gets about, such as MovingToPosition) starts as the state itself.
    public void SetState(State _state, bool _sync = true)
    {
        state = _state;
        transitionState = _state;
        if (_sync)
        {
            SendSyncData((ushort)UpdateFlags.State);
        }
    }

    public bool onInterruptState()
    {
        return state == State.Shutdown || state == State.Disabled || state == State.Teleport || isInteracting;
    }

    public void setOrders(Orders _orders)
    {
        OrderState = _orders;
        switch (_orders)
        {
            case Orders.Stay:
                SentryPos = position;
                SetState(State.Sentry, false);
                break;
            case Orders.Follow:
                SetState(State.Follow, false);
                break;
            case Orders.Wander:
                // Wandering about its owner, the drone keeps the state it is in.
                break;
            default:
                SetState(State.Idle, false);
                break;
        }
        SendSyncData((ushort)(UpdateFlags.Orders | UpdateFlags.State));
    }

    public void SetAttacKMode(AttackMode _mode)
    {
        attackMode = _mode;
    }

    public bool belongsToPlayerId(int id)
    {
        return belongsPlayerId == id;
    }

    public bool IsOwner(PlatformUserIdentifierAbs _userId)
    {
        return OwnerID != null && OwnerID.Equals(_userId);
    }

    public bool IsOwnerSneaking()
    {
        return Owner is EntityPlayer player && player.IsCrouching;
    }

    public bool IsOnTeleportCooldown()
    {
        return Time.time < teleportCooldownUntil;
    }

    public bool IsAttachedToVehicle(EntityAlive _owner)
    {
        return _owner != null && _owner.AttachedToEntity != null;
    }

    public void setNoClip(bool _noClip)
    {
        noClip = _noClip;
    }

    public void clearCurrentPath()
    {
        currentPath.Clear();
    }

    public void OnPathInterupted()
    {
        clearCurrentPath();
        motion = Vector3.zero;
    }

    // Turns the drone to face along the direction.
    public void RotateTo(Vector3 _direction)
    {
        if (_direction.sqrMagnitude < 1e-6f)
        {
            return;
        }
        float yaw = Mathf.Atan2(_direction.x, _direction.z) * Mathf.Rad2Deg;
        float pitch = -(float)Math.Asin(Mathf.Clamp(_direction.normalized.y, -1f, 1f)) * Mathf.Rad2Deg;
        rotation = new Vector3(pitch, yaw, 0f);
    }

    public void SetPosition(Vector3 _pos, bool _bUpdatePhysics = true)
    {
        position = _pos;
        if (_bUpdatePhysics)
        {
            motion = Vector3.zero;
        }
    }

    public void SetEntityName(string _name)
    {
        EntityName = _name;
    }

    // Teleports the drone next to its owner and starts the teleport cooldown.
    private void TeleportToOwner()
    {
        EntityAlive ownerAlive = Owner;
        if (ownerAlive == null)
        {
            return;
        }
        SetPosition(ownerAlive.position + new Vector3(0f, 2f, 0f));
        teleportCooldownUntil = Time.time + TeleportCooldown;
    }

    // Slots around the owner, one for each of the owner's active drones, on a ring at the follow distance.
    public static Vector3[] GetGroupPositions(EntityAlive _owner, float _distance, bool _behindOnly, float _height)
    {
        if (_owner == null)
        {
            return new Vector3[0];
        }
        int count = 0;
        foreach (EntityDrone drone in DroneManager.Instance.dronesActive)
        {
            if (drone.belongsPlayerId == _owner.entityId)
            {
                count++;
            }
        }
        count = Math.Max(1, count);
        float arc = _behindOnly ? Mathf.PI : 2f * Mathf.PI;
        float yaw = _owner.rotation.y * Mathf.Deg2Rad;
        var result = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            float angle = yaw + Mathf.PI - arc * 0.5f + arc * (i + 0.5f) / count;
            result[i] = _owner.position + new Vector3(Mathf.Sin(angle) * _distance, _height, Mathf.Cos(angle) * _distance);
        }
        return result;
    }

    // True when a solid block lies on the line between the points (or within the radius of it).
    public static bool IsPositionBlocked(Vector3 _from, Vector3 _to, int _layerMask, bool _hitTriggers, float _radius)
    {
        World world = GameManager.Instance != null ? GameManager.Instance.World : null;
        if (world == null)
        {
            return false;
        }
        Vector3 delta = _to - _from;
        int steps = Math.Max(1, Mathf.CeilToInt(delta.magnitude / 0.25f));
        for (int i = 0; i <= steps; i++)
        {
            Vector3 p = _from + delta * (i / (float)steps);
            if (!world.GetBlock(World.worldToBlockPos(p)).isair)
            {
                return true;
            }
            if (_radius > 0f)
            {
                foreach (Vector3 offset in new[] { new Vector3(1f, 0f, 0f), new Vector3(-1f, 0f, 0f), new Vector3(0f, 1f, 0f), new Vector3(0f, -1f, 0f), new Vector3(0f, 0f, 1f), new Vector3(0f, 0f, -1f) })
                {
                    if (!world.GetBlock(World.worldToBlockPos(p + offset * _radius)).isair)
                    {
                        return true;
                    }
                }
            }
        }
        return false;
    }

    // Weapons

    public List<DroneWeapons.Weapon> GetInstalledWeapons()
    {
        return weapons;
    }

    public DroneWeapons.Weapon GetInstalledWeapon(string _itemName)
    {
        foreach (DroneWeapons.Weapon weapon in weapons)
        {
            if (weapon != null && string.Equals(weapon.ItemName, _itemName, StringComparison.OrdinalIgnoreCase))
            {
                return weapon;
            }
        }
        return null;
    }

    public void SetActiveWeapon(DroneWeapons.Weapon _weapon)
    {
        activeWeapon = _weapon;
    }

    // Rebuilds the weapons and the storage from the mods installed in the drone's item.
    public void LoadMods()
    {
        weapons.Clear();
        healWeapon = null;
        activeWeapon = null;
        int storageMods = 0;
        ItemValue[] mods = OriginalItemValue != null ? OriginalItemValue.Modifications : new ItemValue[0];
        foreach (ItemValue mod in mods)
        {
            if (mod == null || mod.IsEmpty() || mod.ItemClass == null)
            {
                continue;
            }
            if (mod.ItemClass.HasAnyTags(StorageModifierTags))
            {
                storageMods++;
            }
            else if (mod.ItemClass.GetItemName() == MedicModItemName)
            {
                healWeapon = new DroneWeapons.HealBeamWeapon(this);
                healWeapon.Equip(mod);
            }
        }
        int slots = BaseStorageSlots + storageMods * StorageSlotsPerMod;
        if (bag.SlotCount != slots)
        {
            // Stacks keep their slots; stacks beyond a smaller bag move into its empty slots, as far as they fit.
            ItemStack[] old = bag.GetSlots();
            ItemStack[] resized = ItemStack.CreateArray(slots);
            Array.Copy(old, resized, Math.Min(old.Length, slots));
            var bagResized = new Bag(0);
            bagResized.SetSlots(resized);
            for (int i = slots; i < old.Length; i++)
            {
                if (old[i] != null && !old[i].IsEmpty())
                {
                    bagResized.AddItem(old[i]);
                }
            }
            bag.SetSlots(bagResized.GetSlots());
        }
    }

    public int GetStoredItemCount()
    {
        int used = 0;
        foreach (ItemStack stack in bag.GetSlots())
        {
            if (stack != null && !stack.IsEmpty())
            {
                used++;
            }
        }
        return used;
    }

    // Targets

    // The nearest living enemy within the drone's weapon range of the point; a defensive drone only takes enemies that go for its owner or itself.
    public EntityAlive GetNearestEnemyInRange(Vector3 _center)
    {
        if (world == null)
        {
            return null;
        }
        float range = activeWeapon != null ? activeWeapon.Range : weapons.Count > 0 ? weapons[0].Range : 10f;
        var found = new List<Entity>();
        world.GetEntitiesAround(EntityFlags.Zombie | EntityFlags.Animal | EntityFlags.Bandit, _center, range, found);
        EntityAlive best = null;
        float bestDistance = float.MaxValue;
        foreach (Entity e in found)
        {
            if (e is EntityAlive alive && alive != this && !alive.IsDead())
            {
                if (attackMode == AttackMode.Defensive && alive.GetAttackTarget() != Owner && alive.GetAttackTarget() != this)
                {
                    continue;
                }
                float d = (alive.position - _center).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = alive;
                }
            }
        }
        return best;
    }

    // The owner or a registered party member within range who needs healing, nearest first.
    public EntityAlive GetNearestHealTargetInRange(float _range)
    {
        if (world == null || healWeapon == null)
        {
            return null;
        }
        EntityAlive best = null;
        float bestDistance = _range * _range;
        foreach (EntityPlayer player in world.GetPlayers())
        {
            if (player.entityId != belongsPlayerId && !registeredPartyMembers.Contains(player.entityId))
            {
                continue;
            }
            float d = (player.position - position).sqrMagnitude;
            if (d <= bestDistance && TargetCanBeHealed(player))
            {
                bestDistance = d;
                best = player;
            }
        }
        return best;
    }

    public bool TargetCanBeHealed(EntityAlive _target)
    {
        return healWeapon != null && healWeapon.targetNeedsHealing(_target) && healWeapon.hasHealingItem();
    }

    public bool IsTargetInNeedOfMedical(EntityAlive _target)
    {
        return healWeapon != null && _target != null && !_target.IsDead() && _target.Health < _target.GetMaxHealth() - healWeapon.HealDamageThreshold;
    }

    // A heal asked for by the owner: heal the owner if the drone can.
    public void HealRequest()
    {
        EntityAlive ownerAlive = Owner;
        if (ownerAlive != null && TargetCanBeHealed(ownerAlive))
        {
            healTarget(ownerAlive);
        }
    }

    private void healTarget(EntityAlive target)
    {
        healTargetServer(target, true);
    }

    // Turns to the target and fires the heal beam at it; the drone is in the heal state while it heals.
    public void healTargetServer(EntityAlive _target, bool _sync)
    {
        if (healWeapon == null || _target == null)
        {
            return;
        }
        SetAttackTarget(_target, 1200);
        SetActiveWeapon(healWeapon);
        SetState(State.Heal, _sync);
        RotateTo(_target.position - position);
        if (healWeapon.canFire())
        {
            healWeapon.Fire(_target);
        }
    }

    // Repair and shutdown

    public int GetRepairAmountNeeded()
    {
        return Math.Max(0, GetMaxHealth() - Health);
    }

    public void performRepair()
    {
        Health = GetMaxHealth();
        setShutdown(false);
        bPlayerStatsChanged = true;
    }

    public void setShutdown(bool _shutdown)
    {
        isShutdownPending = _shutdown;
        if (!_shutdown && state == State.Shutdown)
        {
            onGround = false;
            SetState(State.Idle, false);
        }
    }

    public void performShutdown()
    {
        isShutdownPending = false;
        onGround = true;
        clearCurrentPath();
        motion = Vector3.zero;
        SetAttackTarget(null, 0);
        SetState(State.Shutdown, true);
    }

    // Update

    // The AI tasks of the drone's entity class, in priority order.
    private static readonly string[] aiTaskNames = { "DroneItemModHealWeapon", "DroneItemModGunWeapon" };

    public override void OnAddedToWorld()
    {
        base.OnAddedToWorld();
        DroneManager.Instance.AddTrackedDrone(this);
        LoadMods();
        EnsureInteractionCollider();
        if (!aiTasksAdded)
        {
            aiTasksAdded = true;
            aiManager.AddTasks(aiTaskNames);
        }
    }

    public override void OnEntityUnload()
    {
        base.OnEntityUnload();
        DroneManager.Instance.RemoveTrackedDrone(this);
        interactionCollider?.gameObject.SetActive(false);
        if (NavObject != null)
        {
            NavObjectManager.Instance.UnRegisterNavObject(NavObject);
            NavObject = null;
        }
    }

    public override void OnUpdateEntity()
    {
        base.OnUpdateEntity();
        if (WakeupAnimTime > 0f)
        {
            WakeupAnimTime = Math.Max(0f, WakeupAnimTime - Time.deltaTime);
        }
        updateDroneSystems();
        if (onInterruptState())
        {
            return;
        }
        aiManager.Update();
        switch (state)
        {
            case State.Follow:
            case State.ParentedToPlayer:
                followState();
                break;
            case State.Idle:
            case State.Sentry:
                idleState();
                break;
        }
    }

    private void updateDroneSystems()
    {
        if (Health <= 1 && !isShutdownPending && state != State.Shutdown)
        {
            isShutdownPending = true;
        }
        if (isShutdownPending)
        {
            performShutdown();
        }
        foreach (DroneWeapons.Weapon weapon in weapons)
        {
            weapon?.Update();
        }
        healWeapon?.Update();
        HandleNavObject();
    }

    // Follows the owner: flies toward it while farther than the follow distance, teleports to it when far behind.
    private void followState()
    {
        EntityAlive owner = Owner;
        if (owner == null)
        {
            return;
        }
        FollowMode();
        Vector3 toOwner = owner.position - position;
        float distance = toOwner.magnitude;
        if (distance > 50f && !IsOnTeleportCooldown())
        {
            TeleportToOwner();
            return;
        }
        if (distance > FollowDistance)
        {
            float step = Math.Min(distance - FollowDistance, currentSpeedFlying * Time.deltaTime);
            motion = toOwner.normalized * step;
            if (!noClip && IsPositionBlocked(position, position + motion, 0, false, 0f))
            {
                OnPathInterupted();
                return;
            }
            SetPosition(position + motion, false);
            RotateTo(toOwner);
        }
        else
        {
            motion = Vector3.zero;
        }
    }

    private void FollowMode()
    {
        if (OrderState != Orders.Follow)
        {
            OrderState = Orders.Follow;
        }
    }

    // Stays put; a sentry drone goes back to its sentry position, and a drone ordered to follow follows again once its owner is farther than its follow distance.
    private void idleState()
    {
        motion = Vector3.zero;
        if (state == State.Idle && OrderState == Orders.Follow && Owner != null && (Owner.position - position).magnitude > FollowDistance)
        {
            SetState(State.Follow, false);
            return;
        }
        if (state == State.Sentry && (SentryPos - position).sqrMagnitude > 0.01f)
        {
            SetPosition(SentryPos, false);
        }
    }

    // The local player's drone has a map marker; other players' drones have none.
    private void HandleNavObject()
    {
        bool local = world != null && world.IsLocalPlayer(belongsPlayerId);
        if (!local)
        {
            if (NavObject != null)
            {
                NavObjectManager.Instance.UnRegisterNavObject(NavObject);
                NavObject = null;
            }
            return;
        }
        if (NavObject == null && EntityClass != null && !string.IsNullOrEmpty(EntityClass.NavObject))
        {
            NavObject = NavObjectManager.Instance.RegisterNavObject(EntityClass.NavObject, this, "", false);
        }
    }

    // Interaction

    public void startInteraction()
    {
        isInteracting = true;
        motion = Vector3.zero;
    }

    public void stopInteraction()
    {
        isInteracting = false;
    }

    public void StopUIInteraction()
    {
        stopInteraction();
    }

    public void startDialog(Entity _entityFocusing)
    {
        startInteraction();
        RotateTo(_entityFocusing.position - position);
    }

    // Opens the drone's bag to the player through a lock on the drone.
    public void OpenStorageFromDialog(Entity _entityFocusing)
    {
        startInteraction();
        if (_entityFocusing is EntityPlayerLocal)
        {
            LockManager.Instance.LockRequestLocal(this, new EntityLockContext("storage", bag), 0);
        }
    }

    // Pickup

    // The drone item as it goes back to a player: the installed mods stay, the bag goes with it.
    public ItemValue GetUpdatedItemValue()
    {
        ItemValue item = OriginalItemValue != null ? OriginalItemValue.Clone() : new ItemValue();
        item.SetMetadata("DroneBag", ItemStack.Clone(bag.GetSlots()));
        item.SetMetadata("DroneName", EntityName ?? string.Empty);
        item.SetMetadata("DroneHealth", Health);
        return item;
    }

    public void pickup(Entity _entityFocusing)
    {
        if (isBeingPickedUp || _entityFocusing == null)
        {
            return;
        }
        isBeingPickedUp = true;
        if (ConnectionManager.Instance.IsServer)
        {
            OnCollectServer(_entityFocusing.entityId);
        }
        else
        {
            OnCollectLocal(_entityFocusing.entityId);
        }
    }

    // The server gives the drone item to the player and removes the drone.
    private void OnCollectServer(int _playerId)
    {
        OnCollectLocal(_playerId);
        if (world != null)
        {
            world.RemoveEntity(entityId, EnumRemoveEntityReason.Despawned);
        }
    }

    // The drone item goes into the player's backpack, or drops at the drone when it does not fit.
    private void OnCollectLocal(int _playerId)
    {
        EntityPlayer player = world != null ? world.GetEntity(_playerId) as EntityPlayer : null;
        var stack = new ItemStack(GetUpdatedItemValue(), 1);
        if (player != null)
        {
            player.RemoveOwnedEntity(entityId);
            if (player.bag.AddItem(stack))
            {
                return;
            }
        }
        GameManager.Instance.ItemDropServer(stack, position, Vector3.zero, _playerId);
    }

    // Who may deploy another drone: the local player, and any player, while under the drone limit.
    private const int MaxDronesPerPlayer = 1;

    public static bool IsValidForLocalPlayer()
    {
        World world = GameManager.Instance.World;
        return world != null && isValidForEntity(world.GetPrimaryPlayerId());
    }

    private static bool isValidForEntity(int entityId)
    {
        int count = 0;
        foreach (EntityDrone drone in DroneManager.Instance.dronesActive)
        {
            if (drone.belongsPlayerId == entityId)
            {
                count++;
            }
        }
        return entityId != -1 && count < MaxDronesPerPlayer;
    }

    // Saving and sync

    public void Write(BinaryWriter _bw, bool _bNetworkWrite)
    {
        _bw.Write(entityId);
        _bw.Write(belongsPlayerId);
        _bw.Write((int)state);
        _bw.Write((int)OrderState);
        _bw.Write(Health);
        _bw.Write(position.x);
        _bw.Write(position.y);
        _bw.Write(position.z);
        _bw.Write(EntityName ?? string.Empty);
        (OriginalItemValue ?? new ItemValue()).Write(_bw);
        ItemStack[] slots = bag.GetSlots();
        _bw.Write(slots.Length);
        foreach (ItemStack stack in slots)
        {
            (stack.itemValue ?? new ItemValue()).Write(_bw);
            _bw.Write(stack.count);
        }
    }

    // Sends the drone's data to the other side: from the server to every client, from a client to the server.
    public void SendSyncData(ushort syncFlags)
    {
        ConnectionManager cm = ConnectionManager.Instance;
        if (cm == null || world == null)
        {
            return;
        }
        int senderId = cm.IsServer ? -1 : world.GetPrimaryPlayerId();
        NetPackageDroneDataSync package = NetPackageManager.GetPackage<NetPackageDroneDataSync>().Setup(this, senderId, syncFlags);
        if (cm.IsServer)
        {
            cm.SendPackage(package);
        }
        else
        {
            cm.SendToServer(package);
        }
    }

    // The drone data that one side sends the other: which parts (syncFlags), and their values.
    public partial class NetPackageDroneDataSync : NetPackage
    {
        public int vehicleId;
        public int senderId;
        public ushort syncFlags;
        public int state;
        public int orders;
        public int health;
        public ItemValue itemValue = new ItemValue();
        public ItemStack[] slots = new ItemStack[0];

        public NetPackageDroneDataSync Setup(EntityDrone _drone, int _senderId, ushort _syncFlags)
        {
            vehicleId = _drone.entityId;
            senderId = _senderId;
            syncFlags = _syncFlags;
            state = (int)_drone.state;
            orders = (int)_drone.OrderState;
            health = _drone.Health;
            itemValue = _drone.OriginalItemValue != null ? _drone.OriginalItemValue.Clone() : new ItemValue();
            slots = ItemStack.Clone(_drone.bag.GetSlots());
            return this;
        }

        public override void read(PooledBinaryReader _reader)
        {
            vehicleId = _reader.ReadInt32();
            senderId = _reader.ReadInt32();
            syncFlags = _reader.ReadUInt16();
            state = _reader.ReadInt32();
            orders = _reader.ReadInt32();
            health = _reader.ReadInt32();
            itemValue = new ItemValue();
            itemValue.Read(_reader);
            slots = new ItemStack[_reader.ReadInt32()];
            for (int i = 0; i < slots.Length; i++)
            {
                var iv = new ItemValue();
                iv.Read(_reader);
                slots[i] = new ItemStack(iv, _reader.ReadInt32());
            }
        }

        public override void write(PooledBinaryWriter _writer)
        {
            base.write(_writer);
            _writer.Write(vehicleId);
            _writer.Write(senderId);
            _writer.Write(syncFlags);
            _writer.Write(state);
            _writer.Write(orders);
            _writer.Write(health);
            ItemValue.Write(itemValue, _writer);
            _writer.Write(slots.Length);
            foreach (ItemStack stack in slots)
            {
                ItemValue.Write(stack.itemValue, _writer);
                _writer.Write(stack.count);
            }
        }

        // Applies the flagged parts to the drone; the server passes them on to the other clients.
        public override void ProcessPackage(World _world, GameManager _callbacks)
        {
            EntityDrone drone = _world != null ? _world.GetEntity(vehicleId) as EntityDrone : null;
            if (drone == null)
            {
                return;
            }
            UpdateFlags flags = (UpdateFlags)syncFlags;
            if ((flags & (UpdateFlags.State | UpdateFlags.InitialState)) != 0)
            {
                drone.state = (State)state;
                drone.transitionState = drone.state;
            }
            if ((flags & (UpdateFlags.Orders | UpdateFlags.InitialState)) != 0)
            {
                drone.OrderState = (Orders)orders;
            }
            if ((flags & (UpdateFlags.Health | UpdateFlags.InitialState)) != 0)
            {
                drone.Health = health;
            }
            if ((flags & (UpdateFlags.ItemValue | UpdateFlags.InitialState)) != 0)
            {
                drone.OriginalItemValue = itemValue.Clone();
            }
            if ((flags & (UpdateFlags.Bag | UpdateFlags.InitialState)) != 0)
            {
                drone.bag.SetSlots(ItemStack.Clone(slots));
            }
            ConnectionManager cm = ConnectionManager.Instance;
            if (cm != null && cm.IsServer && Sender != null)
            {
                cm.SendPackage(NetPackageManager.GetPackage<NetPackageDroneDataSync>().Setup(drone, senderId, syncFlags), false, -1, Sender.entityId);
            }
        }

        public override int GetLength()
        {
            return 26 + slots.Length * 8;
        }
    }
}

// What a drone's sensors picked up around it.
public partial class DroneSensors
{
    public readonly List<Entity> entitiesInRange = new List<Entity>();
}
