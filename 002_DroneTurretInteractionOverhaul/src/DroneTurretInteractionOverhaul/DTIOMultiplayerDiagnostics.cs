/*
 * Writes multiplayer diagnostic log lines about drones while the static Enabled switch is on.
 * Register hooks a per-frame handler that logs a state snapshot of each live drone at most every
 * four seconds. Harmony patches log before and after bag slot changes, sync sends, received sync
 * packages, pickup, collection, deployment and mod loading. The Describe methods build the text
 * these paths share; each returns an empty string while Enabled is false, and Log prefixes every
 * message with the side the process runs as. The received-sync patch also refuses some packages on
 * the server, whether or not logging is on.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOMultiplayerDiagnostics
    {
        /// <summary>
        /// Read on every call rather than cached, so it must be true before Register runs; turning
        /// it on later makes the patches log but never adds the update and shutdown handlers.
        /// </summary>
        public static bool Enabled = false;
        private const float SnapshotInterval = 4f;
        /// <summary>
        /// Unity Time.time at which each drone entity id may be snapshotted again; entries for
        /// drones that have gone stay until a world or game shutdown clears the whole map.
        /// </summary>
        private static readonly Dictionary<int, float> NextSnapshotAt = new Dictionary<int, float>();
        private static bool registered;

        public static void Register()
        {
            // The registered flag keeps repeated calls from adding the three handlers more than
            // once.
            if (!Enabled || registered) { return; }
            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            Log("bootstrap", "registered side=" + Side());
        }

        public static void Log(string surface, string message)
        {
            if (!Enabled) { return; }
            // A null message becomes empty so the side prefix is still written; the surface tag is
            // passed through unchanged.
            DTIOLog.Multiplayer(surface, "side=" + Side() + " " + (message ?? string.Empty));
        }

        public static EntityDrone ResolveOwnedDroneBag(XUiC_BagContainer controller)
        {
            // Returning null while disabled makes both bag-slot patches do nothing, since they
            // stop on a null drone.
            if (!Enabled) { return null; }
            if (controller == null || controller.WindowGroup == null) { return null; }
            XUiController current = controller.WindowGroup.Controller;
            XUiC_BagStorageWindowGroup group = current as XUiC_BagStorageWindowGroup;
            // The window group's controller may be a parent rather than the bag storage group
            // itself, so its children are searched for one.
            if (group == null && current != null) { group = current.GetChildByType<XUiC_BagStorageWindowGroup>(); }
            var drone = group != null ? group.Entity as EntityDrone : null;
            // The drone is returned only when its bag, the group's bag and the container's bag are
            // the same instance, so a bag window for any other storage yields null.
            return drone != null && drone.bag != null && group.Bag == drone.bag && controller.Bag == drone.bag ? drone : null;
        }

        public static string DescribeDrone(EntityDrone drone)
        {
            if (!Enabled) { return string.Empty; }
            if (drone == null) { return "drone=NULL"; }
            var owner = drone.Owner;
            DTIODroneBatteryRuntime.DroneBatteryStatus battery;
            DTIODroneBatteryRuntime.TryGetBatteryStatus(drone, out battery);
            ItemValue weaponMod;
            bool hasWeapon = DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out weaponMod);
            var labels = new List<string>();
            // Stays -1 when no weapon mod is installed, which tells that case apart from a real
            // count of zero.
            int ammo = -1;
            if (hasWeapon)
            {
                DTIODroneGunRuntime.ReadAmmoItems(weaponMod, labels);
                ammo = DTIODroneGunRuntime.CountDroneAmmo(drone, labels);
            }
            var weapons = drone.GetInstalledWeapons();
            EntityAlive healTarget = null; bool healWeaponReady = false; bool healEligible = false;
            // The heal fields are read inside a catch-all, so a failing game call leaves them at
            // null or false instead of breaking the snapshot; 15 is the range handed to
            // GetNearestHealTargetInRange.
            try { if (drone.healWeapon != null) { healTarget = drone.GetNearestHealTargetInRange(15f); healWeaponReady = drone.healWeapon.canFire(); healEligible = healTarget != null && drone.TargetCanBeHealed(healTarget) && drone.IsTargetInNeedOfMedical(healTarget); } } catch { }
            // One line of key=value pairs: missing references print -1 or NULL, floats use
            // invariant culture so the decimal separator does not change with locale, and the
            // nested bag and original-item descriptions sit in braces.
            return "drone=" + drone.entityId + " belongs=" + drone.belongsPlayerId + " ownerEntity=" + (owner != null ? owner.entityId : -1) + " ownerPlatform=" + (drone.OwnerID != null ? drone.OwnerID.ToString() : "NULL") + " ownerPending=" + drone.isOwnerSyncPending + " remote=" + drone.isEntityRemote + " state=" + drone.GetState() + " order=" + drone.OrderState + " onGround=" + drone.onGround + " pos=" + Vector(drone.position) + " rot=" + Vector(drone.rotation) + " motion=" + Vector(drone.motion) + " bag={" + DescribeBag(drone.bag) + "} batteryCount=" + battery.BatteryCount + " batteryRemaining=" + battery.Remaining.ToString("0.###", CultureInfo.InvariantCulture) + " batteryCapacity=" + battery.Capacity.ToString("0.###", CultureInfo.InvariantCulture) + " weaponMod=" + (hasWeapon ? DescribeItemValue(weaponMod) : "none") + " installedWeapons=" + (weapons != null ? weapons.Count : -1) + " ammo=" + ammo + " healMod=" + (drone.healWeapon != null) + " healCanFire=" + healWeaponReady + " healTarget=" + (healTarget != null ? healTarget.entityId : -1) + " healEligible=" + healEligible + " activeWeapon=" + (drone.activeWeapon != null ? drone.activeWeapon.ItemName : "none") + " original={" + DescribeItemValue(drone.OriginalItemValue) + "}";
        }

        public static string DescribeBag(Bag bag)
        {
            if (!Enabled) { return string.Empty; }
            if (bag == null) { return "NULL"; }
            ItemStack[] slots = bag.GetSlots();
            if (slots == null) { return "slots=NULL"; }
            int used = 0, total = 0; var sample = new List<string>();
            // Used and total cover every non-empty slot, but the sample keeps only the first eight
            // by index; with ten filled slots, slots 8 and 9 count toward used yet are not listed.
            for (int i = 0; i < slots.Length; i++) { var stack = slots[i]; if (stack == null || stack.IsEmpty()) { continue; } used++; total += stack.count; if (sample.Count < 8) { sample.Add(i + ":" + DescribeStack(stack)); } }
            // A null LockedSlots array counts as zero locked slots.
            var locked = bag.LockedSlots; int lockedCount = 0; if (locked != null) { for (int i = 0; i < locked.Length; i++) { if (locked[i]) { lockedCount++; } } }
            // RuntimeHelpers.GetHashCode gives an identity hash that ignores any GetHashCode
            // override, so before and after lines can be matched to the same Bag instance.
            return "identity=" + System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(bag) + " slots=" + slots.Length + " used=" + used + " total=" + total + " locked=" + lockedCount + " sample=[" + string.Join(";", sample.ToArray()) + "]";
        }

        public static string DescribeStack(ItemStack stack)
        {
            if (!Enabled) { return string.Empty; }
            // For example, a stack of twelve prints the item description followed by x12; a null
            // or empty stack prints empty.
            return stack != null && !stack.IsEmpty() ? DescribeItemValue(stack.itemValue) + "x" + stack.count : "empty";
        }

        public static string DescribeItemValue(ItemValue value)
        {
            if (!Enabled) { return string.Empty; }
            if (value == null) { return "NULL"; }
            try
            {
                var mods = new List<string>();
                // Only modifications with a positive type are listed, by name.
                if (value.Modifications != null) { for (int i = 0; i < value.Modifications.Length; i++) { var mod = value.Modifications[i]; if (mod != null && mod.type > 0) { mods.Add(DTIODroneGunRuntime.SafeItemName(mod)); } } }
                // Only the metadata keys are printed, joined by |, not their values.
                string metadata = value.Metadata != null ? string.Join("|", new List<string>(value.Metadata.Keys).ToArray()) : string.Empty;
                // Any exception while reading the item is caught and turned into a short line with
                // the type and error message, so describing an item never throws into the patched
                // game method.
                return DTIODroneGunRuntime.SafeItemName(value) + "#" + value.type + " q=" + value.Quality + " use=" + value.UseTimes.ToString("0.###", CultureInfo.InvariantCulture) + " mods=[" + string.Join("|", mods.ToArray()) + "] meta=[" + metadata + "]";
            }
            catch (Exception ex) { return "invalid-item type=" + value.type + " error=" + ex.Message; }
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // Also gated by DTIOEnvironment.RuntimeEnabled, and skipped while no world is loaded.
            if (!DTIOEnvironment.RuntimeEnabled || GameManager.Instance == null || GameManager.Instance.World == null) { return; }
            World world = GameManager.Instance.World; if (world.Entities == null || world.Entities.list == null) { return; }
            float now = UnityEngine.Time.time;
            for (int i = 0; i < world.Entities.list.Count; i++)
            {
                var drone = world.Entities.list[i] as EntityDrone;
                // Dead or unloading drones are skipped and keep whatever due time they already
                // have.
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload()) { continue; }
                float due;
                // A drone first seen at time 10 is logged and becomes due at 14; at 12 it is
                // skipped, and at 14 it logs again because now < due is then false.
                if (NextSnapshotAt.TryGetValue(drone.entityId, out due) && now < due) { continue; }
                NextSnapshotAt[drone.entityId] = now + SnapshotInterval;
                Log("drone-snapshot", DescribeDrone(drone));
            }
        }

        /// <summary>
        /// Clearing on shutdown keeps due times from the previous world from holding back snapshots
        /// for entity ids that are reused.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) { NextSnapshotAt.Clear(); }
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data) { NextSnapshotAt.Clear(); }

        private static string Side()
        {
            var connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // The dedicated-server check comes first, so the connection manager is consulted only
            // to tell a listen host from a remote client.
            if (GameManager.IsDedicatedServer) { return "dedicated-server"; }
            return connection != null && connection.IsServer ? "host-server" : "remote-client";
        }

        /// <summary>
        /// Two decimals in invariant culture, for example (1.50,-2.00,3.25).
        /// </summary>
        private static string Vector(UnityEngine.Vector3 value) { return "(" + value.x.ToString("0.00", CultureInfo.InvariantCulture) + "," + value.y.ToString("0.00", CultureInfo.InvariantCulture) + "," + value.z.ToString("0.00", CultureInfo.InvariantCulture) + ")"; }
    }

    [HarmonyPatch(typeof(XUiC_BagContainer), "HandleBagSlotChangedEvent")]
    public static class Patch_DTIOMpDiagnostics_BagSlotChanged
    {
        /// <summary>
        /// Harmony passes __state from this prefix to the postfix, so the postfix can print the bag
        /// as it was before the slot change.
        /// </summary>
        static void Prefix(XUiC_BagContainer __instance, int _slotNumber, ItemStack _stack, out string __state)
        {
            __state = string.Empty;
            EntityDrone drone = DTIOMultiplayerDiagnostics.ResolveOwnedDroneBag(__instance);
            if (drone == null) { return; }
            // Player id prints as -1 when the UI chain to the local player is missing.
            EntityPlayerLocal player = __instance.xui != null && __instance.xui.playerUI != null ? __instance.xui.playerUI.entityPlayer : null;
            __state = DTIOMultiplayerDiagnostics.DescribeBag(drone.bag);
            DTIOMultiplayerDiagnostics.Log("bag-slot", "phase=prefix player=" + (player != null ? player.entityId : -1) + " drone=" + drone.entityId + " slot=" + _slotNumber + " incoming={" + DTIOMultiplayerDiagnostics.DescribeStack(_stack) + "} before={" + __state + "}");
        }

        static void Postfix(XUiC_BagContainer __instance, int _slotNumber, string __state)
        {
            EntityDrone drone = DTIOMultiplayerDiagnostics.ResolveOwnedDroneBag(__instance);
            // The drone is resolved again after the change, and its bag is printed next to the
            // prefix snapshot.
            if (drone != null) { DTIOMultiplayerDiagnostics.Log("bag-slot", "phase=postfix drone=" + drone.entityId + " slot=" + _slotNumber + " before={" + __state + "} after={" + DTIOMultiplayerDiagnostics.DescribeBag(drone.bag) + "}"); }
        }
    }

    [HarmonyPatch(typeof(EntityDrone), "SendSyncData", new Type[] { typeof(ushort) })]
    public static class Patch_DTIOMpDiagnostics_DroneSendSync
    {
        static void Prefix(EntityDrone __instance, ushort syncFlags)
        {
            // Only sends with bit 8 or bit 128 set are logged; flags 136 pass, while flags 4
            // return at once.
            if ((syncFlags & 8) == 0 && (syncFlags & 128) == 0) { return; }
            DTIOMultiplayerDiagnostics.Log("drone-sync-send", "flags=" + syncFlags + " " + DTIOMultiplayerDiagnostics.DescribeDrone(__instance));
        }
    }

    [HarmonyPatch(typeof(EntityDrone.NetPackageDroneDataSync), "ProcessPackage")]
    public static class Patch_DTIOMpDiagnostics_DroneSyncPackage
    {
        static bool Prefix(EntityDrone.NetPackageDroneDataSync __instance, World _world, out string __state)
        {
            // The drone is looked up by the package's vehicleId; if it is not found, the before
            // state reads missing-drone.
            EntityDrone drone = _world != null ? _world.GetEntity(__instance.vehicleId) as EntityDrone : null;
            __state = drone != null ? DTIOMultiplayerDiagnostics.DescribeBag(drone.bag) : "missing-drone";
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // The authority check runs only on the server and only for packages with bit 8 set;
            // all others go straight to logging and the original method.
            if (connection != null && connection.IsServer && (__instance.syncFlags & 8) != 0)
            {
                int sender = __instance.Sender != null ? __instance.Sender.entityId : -1; int lockOwner = -1;
                // Looks up this drone's lock entry and, when it is found, the entity id that holds
                // it goes into lockOwner.
                bool hasLock = drone != null && LockManager.Instance != null && LockManager.Instance.singleLocks.TryGetByValue(new LockEntry(drone, 0), out lockOwner);
                // All four conditions must hold; a real sender 171 that claims 171 while entity
                // 200 holds the lock is refused.
                bool authorized = sender >= 0 && __instance.senderId == sender && hasLock && lockOwner == sender;
                DTIOMultiplayerDiagnostics.Log("bag-authority", "drone=" + __instance.vehicleId + " flags=" + __instance.syncFlags + " claimedSender=" + __instance.senderId + " actualSender=" + sender + " lockOwner=" + lockOwner + " hasLock=" + hasLock + " authorized=" + authorized);
                // Returning false skips the game's ProcessPackage, so the package is dropped; the
                // refusal does not depend on Enabled, because only the logging checks it.
                if (!authorized) { DTIOMultiplayerDiagnostics.Log("drone-sync-package", "phase=rejected sender=" + __instance.senderId + " actualSender=" + sender + " drone=" + __instance.vehicleId + " flags=" + __instance.syncFlags + " before={" + __state + "}"); return false; }
            }
            DTIOMultiplayerDiagnostics.Log("drone-sync-package", "phase=prefix sender=" + __instance.senderId + " drone=" + __instance.vehicleId + " flags=" + __instance.syncFlags + " before={" + __state + "}");
            return true;
        }

        /// <summary>
        /// Harmony still runs postfixes after a prefix has returned false, so a refused package
        /// also gets a postfix line.
        /// </summary>
        static void Postfix(EntityDrone.NetPackageDroneDataSync __instance, World _world, string __state)
        {
            EntityDrone drone = _world != null ? _world.GetEntity(__instance.vehicleId) as EntityDrone : null;
            DTIOMultiplayerDiagnostics.Log("drone-sync-package", "phase=postfix sender=" + __instance.senderId + " drone=" + __instance.vehicleId + " flags=" + __instance.syncFlags + " before={" + __state + "} after={" + (drone != null ? DTIOMultiplayerDiagnostics.DescribeBag(drone.bag) : "missing-drone") + "}");
        }
    }

    [HarmonyPatch(typeof(EntityDrone), "pickup")]
    public static class Patch_DTIOMpDiagnostics_DronePickup
    {
        /// <summary>
        /// The prefix records whether the bag was empty and the postfix records isBeingPickedUp,
        /// each with a full drone snapshot.
        /// </summary>
        static void Prefix(EntityDrone __instance, Entity _entityFocusing) { DTIOMultiplayerDiagnostics.Log("drone-transfer", "phase=pickup-prefix focusing=" + (_entityFocusing != null ? _entityFocusing.entityId : -1) + " bagEmpty=" + (__instance.bag != null && __instance.bag.IsEmpty()) + " " + DTIOMultiplayerDiagnostics.DescribeDrone(__instance)); }
        static void Postfix(EntityDrone __instance, Entity _entityFocusing) { DTIOMultiplayerDiagnostics.Log("drone-transfer", "phase=pickup-postfix focusing=" + (_entityFocusing != null ? _entityFocusing.entityId : -1) + " beingPickedUp=" + __instance.isBeingPickedUp + " " + DTIOMultiplayerDiagnostics.DescribeDrone(__instance)); }
    }

    [HarmonyPatch(typeof(EntityDrone), "OnCollectServer")]
    public static class Patch_DTIOMpDiagnostics_DroneCollectServer
    {
        /// <summary>
        /// Logs the item value the drone would be collected as, alongside a full drone snapshot.
        /// </summary>
        static void Prefix(EntityDrone __instance, int _playerId) { DTIOMultiplayerDiagnostics.Log("drone-transfer", "phase=collect-server player=" + _playerId + " item={" + DTIOMultiplayerDiagnostics.DescribeItemValue(__instance.GetUpdatedItemValue()) + "} " + DTIOMultiplayerDiagnostics.DescribeDrone(__instance)); }
    }

    [HarmonyPatch(typeof(EntityDrone), "OnCollectLocal")]
    public static class Patch_DTIOMpDiagnostics_DroneCollectLocal
    {
        /// <summary>
        /// The local collect path logs only the collecting player and the updated item value.
        /// </summary>
        static void Prefix(EntityDrone __instance, int _playerId) { DTIOMultiplayerDiagnostics.Log("drone-transfer", "phase=collect-local player=" + _playerId + " item={" + DTIOMultiplayerDiagnostics.DescribeItemValue(__instance.GetUpdatedItemValue()) + "}"); }
    }

    [HarmonyPatch(typeof(ItemActionSpawnTurret), "ExecuteAction")]
    public static class Patch_DTIOMpDiagnostics_DroneDeployAction
    {
        static void Prefix(ItemActionData _actionData, bool _bReleased)
        {
            var action = _actionData as ItemActionSpawnTurret.ItemActionDataSpawnTurret;
            // Spawn-turret actions for items without the drone tag are ignored, so turret
            // placement is not logged.
            if (action == null || action.invData == null || action.invData.item == null || !action.invData.item.HasAnyTags(EntityClass.droneTag)) { return; }
            DTIOMultiplayerDiagnostics.Log("drone-deploy", "phase=action-prefix released=" + _bReleased + " player=" + (action.invData.holdingEntity != null ? action.invData.holdingEntity.entityId : -1) + " placing=" + action.Placing + " valid=" + action.ValidPosition + " pos=" + action.Position + " item={" + DTIOMultiplayerDiagnostics.DescribeItemValue(action.invData.itemValue) + "}");
        }

        static void Postfix(ItemActionData _actionData, bool _bReleased)
        {
            var action = _actionData as ItemActionSpawnTurret.ItemActionDataSpawnTurret;
            if (action == null || action.invData == null || action.invData.item == null || !action.invData.item.HasAnyTags(EntityClass.droneTag)) { return; }
            DTIOMultiplayerDiagnostics.Log("drone-deploy", "phase=action-postfix released=" + _bReleased + " player=" + (action.invData.holdingEntity != null ? action.invData.holdingEntity.entityId : -1) + " placing=" + action.Placing + " valid=" + action.ValidPosition);
        }
    }

    [HarmonyPatch(typeof(NetPackageTurretSpawn), "ProcessPackage")]
    public static class Patch_DTIOMpDiagnostics_DroneSpawnPackage
    {
        static void Prefix(NetPackageTurretSpawn __instance)
        {
            ItemClass item = __instance.itemValue != null ? __instance.itemValue.ItemClass : null;
            // Only drone-tagged items are logged; pos uses the default ToString of the position
            // type.
            if (item != null && item.HasAnyTags(EntityClass.droneTag)) { DTIOMultiplayerDiagnostics.Log("drone-deploy", "phase=spawn-package-prefix player=" + __instance.entityThatPlaced + " entityType=" + __instance.entityType + " pos=" + __instance.pos + " item={" + DTIOMultiplayerDiagnostics.DescribeItemValue(__instance.itemValue) + "}"); }
        }

        static void Postfix(NetPackageTurretSpawn __instance, World _world)
        {
            ItemClass item = __instance.itemValue != null ? __instance.itemValue.ItemClass : null;
            if (item == null || !item.HasAnyTags(EntityClass.droneTag)) { return; }
            EntityDrone nearest = null; float bestDistance = float.MaxValue;
            if (_world != null && _world.Entities != null && _world.Entities.list != null)
            {
                // Picks, by squared distance, the drone owned by the placing player that lies
                // closest to the spawn position; with no such drone, nearest stays null and the
                // distance stays float.MaxValue.
                for (int i = 0; i < _world.Entities.list.Count; i++) { var drone = _world.Entities.list[i] as EntityDrone; if (drone == null || drone.belongsPlayerId != __instance.entityThatPlaced) { continue; } float distance = (drone.position - __instance.pos).sqrMagnitude; if (distance < bestDistance) { bestDistance = distance; nearest = drone; } }
            }
            // A null nearest drone is described as drone=NULL rather than skipped.
            DTIOMultiplayerDiagnostics.Log("drone-deploy", "phase=spawn-package-postfix player=" + __instance.entityThatPlaced + " nearestDistanceSq=" + bestDistance.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture) + " " + DTIOMultiplayerDiagnostics.DescribeDrone(nearest));
        }
    }

    [HarmonyPatch(typeof(EntityDrone), "LoadMods")]
    public static class Patch_DTIOMpDiagnostics_DroneLoadMods
    {
        /// <summary>
        /// Runs after the game loads the drone's mods, so the snapshot shows the resulting weapon,
        /// heal and ammo state.
        /// </summary>
        static void Postfix(EntityDrone __instance) { DTIOMultiplayerDiagnostics.Log("weapon-loadmods", DTIOMultiplayerDiagnostics.DescribeDrone(__instance)); }
    }
}
