/*
 * Runs the emergency repair and discard actions for a player's own damaged junk drones, and keeps
 * a client-side cache of each drone's emergency status and the owner's repair-kit count. Clients
 * call RequestStatusRefresh and RequestAction, which either run the server logic directly when
 * this process is the server or send one of three custom net packages. On the server,
 * BuildServerStatus reports both loaded drones and drones held in DroneManager's unloaded list,
 * and ApplyActionOnServer checks ownership before it repairs or discards. Status replies flow back
 * through ApplyStatusResponse into static dictionaries, and Reset clears all cached state when the
 * world or game shuts down.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneEmergencyRecoveryRuntime
    {
        /// <summary>
        /// Number of repair kits one emergency repair uses up. The same value is checked before any
        /// kits are removed and is reported in the accepted result.
        /// </summary>
        public const int RepairKitCost = 5;
        /// <summary>
        /// First-choice slots in NetPackageManager's mapping table for the three packages. If a
        /// slot is out of range or already taken, EnsurePackageRegistered falls back to the highest
        /// free slot.
        /// </summary>
        public const int PreferredStatusRequestPackageId = 32069;
        public const int PreferredStatusResultPackageId = 32070;
        public const int PreferredActionPackageId = 32071;

        /// <summary>
        /// Keys that EnsurePackageRegistered adds to NetPackageManager.knownPackageTypes for each
        /// package class.
        /// </summary>
        private const string StatusRequestTypeName =
            "NetPackageDTIODroneEmergencyStatusRequest";
        private const string StatusResultTypeName =
            "NetPackageDTIODroneEmergencyStatusResult";
        private const string ActionTypeName =
            "NetPackageDTIODroneEmergencyActionRequest";
        /// <summary>
        /// Minimum gap in unscaled seconds between two status requests from the same player.
        /// </summary>
        private const float StatusRequestCooldownSeconds = 0.75f;
        /// <summary>
        /// Maximum number of operation results kept for replay. Once the queue holds more than
        /// this, the oldest entries are evicted first.
        /// </summary>
        private const int CompletedCapacity = 128;

        /// <summary>
        /// Client-side cache keyed by drone entity id. ApplyStatusResponse replaces entries per
        /// owner and prunes drones the latest reply no longer lists.
        /// </summary>
        private static readonly Dictionary<int, DTIODroneEmergencyStatus> StatusByDrone =
            new Dictionary<int, DTIODroneEmergencyStatus>();
        /// <summary>
        /// Last repair-kit count each owner received from the server, clamped to zero or more.
        /// </summary>
        private static readonly Dictionary<int, int> RepairKitsByOwner =
            new Dictionary<int, int>();
        /// <summary>
        /// Unscaled time before which a player's next status request is ignored.
        /// </summary>
        private static readonly Dictionary<int, float> NextStatusRequestAt =
            new Dictionary<int, float>();
        /// <summary>
        /// Results of finished operations keyed by OperationId, so a repeated request returns the
        /// first outcome instead of running again. CompletedOrder records insertion order for
        /// eviction.
        /// </summary>
        private static readonly Dictionary<Guid, DTIOOperationPanelResult> CompletedResults =
            new Dictionary<Guid, DTIOOperationPanelResult>();
        private static readonly Queue<Guid> CompletedOrder = new Queue<Guid>();

        /// <summary>
        /// One-way flags. Reset does not clear them, so registration and package mapping persist
        /// across world shutdowns.
        /// </summary>
        private static bool registered;
        private static bool statusRequestRegistered;
        private static bool statusResultRegistered;
        private static bool actionRegistered;

        /// <summary>
        /// Idempotent setup that maps the packages and hooks both shutdown events to Reset. A
        /// second call returns immediately, which prevents the handlers from being added twice.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }
            registered = true;
            EnsurePackagesRegistered();
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        /// <summary>
        /// Asks for fresh emergency status for the player's drones. It does nothing on a dedicated
        /// server or while the per-player cooldown is running. For example, a call at t=10.0 sets
        /// the next allowed time to 10.75, so a call at 10.5 is dropped. The cooldown is stored
        /// before the connection is checked, so a failed send still uses up the window.
        /// </summary>
        public static void RequestStatusRefresh(EntityPlayerLocal player)
        {
            if (player == null || GameManager.IsDedicatedServer)
            {
                return;
            }
            float now = Time.unscaledTime;
            float nextAt;
            if (NextStatusRequestAt.TryGetValue(player.entityId, out nextAt) && now < nextAt)
            {
                return;
            }
            NextStatusRequestAt[player.entityId] = now + StatusRequestCooldownSeconds;
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // With no connection manager, or when this process is the server, the server-side
            // status is built and applied in place, and no package is sent.
            if (connection == null || connection.IsServer)
            {
                List<DTIODroneEmergencyStatus> statuses = new List<DTIODroneEmergencyStatus>();
                int kits = BuildServerStatus(player, statuses);
                ApplyStatusResponse(player.entityId, kits, statuses);
                return;
            }
            // A client only sends once the request package has a mapping id. Otherwise the refresh
            // is silently skipped until a later call succeeds in registering it.
            if (!EnsurePackagesRegistered() || !statusRequestRegistered)
            {
                return;
            }
            connection.SendToServer(NetPackageManager
                .GetPackage<NetPackageDTIODroneEmergencyStatusRequest>()
                .Setup(player.entityId));
        }

        /// <summary>
        /// Returns true only for a cached entry whose Known flag is set, so entries marked as
        /// unknown count as missing.
        /// </summary>
        public static bool TryGetStatus(int entityId, out DTIODroneEmergencyStatus status)
        {
            return StatusByDrone.TryGetValue(entityId, out status) && status.Known;
        }

        /// <summary>
        /// Prefers the count from the last status reply. If no reply has arrived for that owner, it
        /// counts kits on the owner's entity directly if it is present in the local world as a
        /// player, and returns 0 otherwise.
        /// </summary>
        public static int GetKnownRepairKitCount(int ownerEntityId)
        {
            int count;
            if (RepairKitsByOwner.TryGetValue(ownerEntityId, out count))
            {
                return Math.Max(0, count);
            }
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayer owner = world != null
                ? world.GetEntity(ownerEntityId) as EntityPlayer
                : null;
            return CountRepairKits(owner);
        }

        /// <summary>
        /// Local validation: the intent must be valid, be one of the two emergency commands, and
        /// target an entity the player owns. The server repeats these checks. A true return means
        /// the action was run or sent, not that it was accepted. On a host the result is published
        /// at once; a client gets its result through the server's reply.
        /// </summary>
        public static bool RequestAction(
            EntityPlayerLocal player,
            DTIOOperationPanelIntent intent)
        {
            if (player == null || intent == null || !intent.IsValid ||
                !IsEmergencyCommand(intent.CommandType) ||
                !player.HasOwnedEntity(intent.TargetEntityId))
            {
                return false;
            }
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connection == null || connection.IsServer)
            {
                DTIOTacticalPanelCommandRuntime.PublishResult(ApplyActionOnServer(
                    player.entityId,
                    intent,
                    "host",
                    null));
                return true;
            }
            if (!EnsurePackagesRegistered() || !actionRegistered)
            {
                return false;
            }
            connection.SendToServer(NetPackageManager
                .GetPackage<NetPackageDTIODroneEmergencyActionRequest>()
                .Setup(intent));
            return true;
        }

        /// <summary>
        /// Fills output with one status per owned junk drone and returns the player's repair-kit
        /// count. The list is cleared first, so with a missing player or world the caller receives
        /// an empty list and 0. Entries with a negative id, or drones owned by someone else, are
        /// skipped.
        /// </summary>
        internal static int BuildServerStatus(
            EntityPlayer player,
            List<DTIODroneEmergencyStatus> output)
        {
            output.Clear();
            if (player == null || GameManager.Instance == null ||
                GameManager.Instance.World == null)
            {
                return 0;
            }
            World world = GameManager.Instance.World;
            DroneManager manager = DroneManager.Instance;
            List<OwnedEntityData> owned =
                player.GetOwnedEntities(EntityClass.junkDroneClass);
            for (int index = 0; index < owned.Count; index++)
            {
                OwnedEntityData ownedData = owned[index];
                if (ownedData == null || ownedData.Id < 0)
                {
                    continue;
                }
                // A loaded drone is reported with Loaded true, its live health and damage state
                // from IsDamaged, and its current authority revision.
                EntityDrone active = world.GetEntity(ownedData.Id) as EntityDrone;
                if (active != null && active.belongsToPlayerId(player.entityId))
                {
                    output.Add(new DTIODroneEmergencyStatus(
                        player.entityId,
                        ownedData.Id,
                        true,
                        IsDamaged(active),
                        true,
                        active.Health,
                        active.GetMaxHealth(),
                        DTIOOperationPanelAuthorityRuntime.GetRevision(active)));
                    continue;
                }
                // A drone that is not loaded is looked up in DroneManager's unloaded list. Its
                // health is rounded from the stored stat, so a stored 1.2 becomes 1 and is flagged
                // damaged. Missing stats give 0/0 and not damaged, and the revision is always 0.
                EntityCreationData unloaded;
                if (!TryFindUnloaded(manager, ownedData.Id, out unloaded) ||
                    unloaded.belongsPlayerId != player.entityId)
                {
                    continue;
                }
                int health = unloaded.stats != null
                    ? Mathf.RoundToInt(unloaded.stats.Health.Value)
                    : 0;
                int maximum = unloaded.stats != null
                    ? Mathf.RoundToInt(unloaded.stats.Health.Max)
                    : 0;
                output.Add(new DTIODroneEmergencyStatus(
                    player.entityId,
                    ownedData.Id,
                    true,
                    health > 0 && health <= 1,
                    false,
                    health,
                    maximum,
                    0));
            }
            return CountRepairKits(player);
        }

        /// <summary>
        /// Merges one owner's status reply into the client caches. Each received drone overwrites
        /// its entry. Cached drones of the same owner that are missing from the reply are removed,
        /// so an empty or null list clears all of that owner's drones. Entries belonging to other
        /// owners are left alone.
        /// </summary>
        internal static void ApplyStatusResponse(
            int ownerEntityId,
            int repairKits,
            IList<DTIODroneEmergencyStatus> statuses)
        {
            RepairKitsByOwner[ownerEntityId] = Math.Max(0, repairKits);
            List<int> received = new List<int>();
            for (int index = 0; statuses != null && index < statuses.Count; index++)
            {
                DTIODroneEmergencyStatus status = statuses[index];
                StatusByDrone[status.EntityId] = status;
                received.Add(status.EntityId);
            }
            // Stale keys are collected first and removed afterwards, because removing from a
            // Dictionary while enumerating it throws.
            List<int> stale = new List<int>();
            foreach (KeyValuePair<int, DTIODroneEmergencyStatus> pair in StatusByDrone)
            {
                if (pair.Value.OwnerEntityId == ownerEntityId &&
                    !received.Contains(pair.Key))
                {
                    stale.Add(pair.Key);
                }
            }
            for (int index = 0; index < stale.Count; index++)
            {
                StatusByDrone.Remove(stale[index]);
            }
        }

        /// <summary>
        /// Server-side entry point for both emergency commands, used by the host path and by the
        /// action package. It replays a cached result for a known OperationId and otherwise checks
        /// the request in order: command shape, then sender ownership and liveness, then dispatches
        /// to repair or discard. Every outcome is cached (unless the id is empty) and logged.
        /// </summary>
        internal static DTIOOperationPanelResult ApplyActionOnServer(
            int senderEntityId,
            DTIOOperationPanelIntent intent,
            string source,
            ClientInfo senderClient)
        {
            // A repeated OperationId returns the stored result without touching inventory or the
            // drone again, so a resent request cannot spend kits twice.
            DTIOOperationPanelResult completed;
            if (intent != null &&
                CompletedResults.TryGetValue(intent.OperationId, out completed))
            {
                return completed;
            }
            World world = GameManager.Instance != null
                ? GameManager.Instance.World
                : null;
            EntityPlayer player = world != null
                ? world.GetEntity(senderEntityId) as EntityPlayer
                : null;
            // Rejections before any work carry a stamp with revision 0 and the current UTC ticks.
            DTIOOperationPanelAuthorityStamp zeroStamp =
                new DTIOOperationPanelAuthorityStamp(
                    DTIOOperationPanelAuthorityStamp.CurrentSchemaVersion,
                    true,
                    0L,
                    0L,
                    DateTime.UtcNow.Ticks);
            DTIOOperationPanelResult result;
            if (intent == null || !intent.IsValid ||
                !IsEmergencyCommand(intent.CommandType))
            {
                result = CreateResult(
                    intent,
                    DTIOOperationPanelResultCode.Rejected,
                    "dtioTacticalCommandRejected",
                    zeroStamp);
            }
            else if (player == null || player.IsDead() ||
                     intent.OwnerEntityId != senderEntityId ||
                     !player.HasOwnedEntity(intent.TargetEntityId))
            {
                result = CreateResult(
                    intent,
                    DTIOOperationPanelResultCode.NotOwner,
                    "dtioTacticalCommandNotOwner",
                    zeroStamp);
            }
            else if (intent.CommandType ==
                     DTIOOperationPanelCommandType.EmergencyRepairDrone)
            {
                result = ApplyEmergencyRepair(player, intent, senderClient);
            }
            else
            {
                result = ApplyDiscard(player, intent);
            }
            // Results with an empty OperationId are not cached, so they can never be replayed.
            // With a capacity of 128, storing the 129th result evicts the oldest.
            if (intent != null && intent.OperationId != Guid.Empty)
            {
                CompletedResults[intent.OperationId] = result;
                CompletedOrder.Enqueue(intent.OperationId);
                while (CompletedOrder.Count > CompletedCapacity)
                {
                    CompletedResults.Remove(CompletedOrder.Dequeue());
                }
            }
            DTIOLog.OperationPanel(
                "emergency-recovery",
                "source=" + (source ?? string.Empty) +
                " target=" + (intent != null
                    ? intent.TargetEntityId.ToString(CultureInfo.InvariantCulture)
                    : "-") +
                " command=" + (intent != null
                    ? intent.CommandType.ToString()
                    : "invalid") +
                " result=" + result.ResultCode +
                " reason=" + result.LocalizedReasonKey);
            return result;
        }

        /// <summary>
        /// Performs one repair as a rollback-guarded transaction. It loads the client's inventory
        /// on a dedicated server, checks for kits and damage, recalls an unloaded drone if needed,
        /// removes exactly RepairKitCost kits, repairs and relocates the drone, then writes the
        /// inventory back. Any exception after the snapshots restores inventory and health.
        /// </summary>
        private static DTIOOperationPanelResult ApplyEmergencyRepair(
            EntityPlayer player,
            DTIOOperationPanelIntent intent,
            ClientInfo senderClient)
        {
            // A non-null senderClient means a remote client. The server's player inventory is
            // first overwritten from that client's latest player data so kit counts match what the
            // client holds; if that data is missing the repair fails.
            if (senderClient != null &&
                !LoadDedicatedInventoryAuthority(senderClient, player))
            {
                return CreateResult(
                    intent,
                    DTIOOperationPanelResultCode.ServerError,
                    "dtioTacticalInventoryAuthorityUnavailable",
                    DefaultStamp());
            }
            ItemValue kit = ItemClass.GetItem("resourceRepairKit");
            if (kit == null || kit.IsEmpty() || CountRepairKits(player) < RepairKitCost)
            {
                return CreateResult(
                    intent,
                    DTIOOperationPanelResultCode.ResourceUnavailable,
                    "dtioTacticalEmergencyRepairKitMissing",
                    DefaultStamp());
            }
            World world = GameManager.Instance.World;
            EntityDrone drone = world.GetEntity(intent.TargetEntityId) as EntityDrone;
            DroneManager manager = DroneManager.Instance;
            // A loaded drone owned by someone else is treated as not loaded, so the unloaded list
            // is checked next and its owner test applies.
            if (drone != null && !drone.belongsToPlayerId(player.entityId))
            {
                drone = null;
            }
            // If no damaged owned drone is loaded, the target must be a damaged owned entry in the
            // unloaded list. It is recalled into the world and then fetched again, because the
            // recall creates the loaded entity.
            if (!IsDamaged(drone))
            {
                EntityCreationData unloaded;
                if (!TryFindUnloaded(manager, intent.TargetEntityId, out unloaded) ||
                    unloaded.belongsPlayerId != player.entityId || !IsDamaged(unloaded))
                {
                    return CreateResult(
                        intent,
                        DTIOOperationPanelResultCode.Rejected,
                        "dtioTacticalEmergencyRepairNotNeeded",
                        DefaultStamp());
                }
                if (!DTIODroneRecallRuntime.ApplyRecallOnServer(
                    intent.TargetEntityId,
                    player.entityId,
                    "emergency-repair-recall"))
                {
                    return CreateResult(
                        intent,
                        DTIOOperationPanelResultCode.ServerError,
                        "dtioTacticalEmergencyRecoveryFailed",
                        DefaultStamp());
                }
                drone = world.GetEntity(intent.TargetEntityId) as EntityDrone;
            }
            // Checks again after a possible recall, since the recalled drone may not be present or
            // may no longer read as damaged.
            if (!IsDamaged(drone))
            {
                return CreateResult(
                    intent,
                    DTIOOperationPanelResultCode.InvalidTarget,
                    "dtioTacticalEmergencyRecoveryFailed",
                    DefaultStamp());
            }
            // Snapshots are cloned so later kit removal cannot change them, which lets both
            // rollback paths restore the exact pre-repair state.
            ItemStack[] inventorySnapshot = ItemStack.Clone(player.inventory.GetSlots());
            ItemStack[] backpackSnapshot = ItemStack.Clone(player.bag.GetSlots());
            int healthSnapshot = drone.Health;
            try
            {
                // Kits are taken from the toolbelt first and the remainder from the backpack. For
                // example, 3 in the toolbelt and 4 in the bag gives removed 3, then bag DecItem
                // for 2, for 5 in total. Any other total restores both containers and fails.
                int removed = player.inventory.DecItem(kit, RepairKitCost);
                if (removed < RepairKitCost)
                {
                    removed += player.bag.DecItem(kit, RepairKitCost - removed);
                }
                if (removed != RepairKitCost)
                {
                    RestoreInventory(player, inventorySnapshot, backpackSnapshot);
                    return CreateResult(
                        intent,
                        DTIOOperationPanelResultCode.ServerError,
                        "dtioTacticalRepairTransactionFailed",
                        DefaultStamp());
                }
                // The drone is repaired, given new orders, woken, and moved to the player's anchor
                // before saving, so the saved state and waypoints reflect the recovered drone.
                drone.performRepair();
                drone.setOrders((EntityDrone.Orders)0);
                DTIODroneBehaviorCoordinator.TryWakeForPlayerCommand(
                    drone,
                    (EntityDrone.State)2,
                    true,
                    "emergency-repair");
                DTIODroneRecallRuntime.MoveDroneToPlayerAnchor(
                    drone,
                    player,
                    "emergency-repair");
                drone.SendSyncData((ushort)49152);
                player.bPlayerStatsChanged = true;
                DroneManager.Instance.TriggerSave();
                DroneManager.Instance.UpdateWaypointsForPlayer(player.entityId);
                // For a remote client, the reduced inventory is copied back into the client's
                // player data and marked modified, so the kit cost persists in that record.
                if (senderClient != null)
                {
                    CommitDedicatedInventoryAuthority(senderClient, player, intent.OperationId);
                }
                // The drone's authority revision is advanced after the repair and returned in the
                // stamp, so the client can tell this state from older status data.
                long authorityRevision = DTIOOperationPanelAuthorityRuntime.Advance(drone);
                drone.bPlayerStatsChanged = true;
                drone.SendSyncData((ushort)128);
                return new DTIOOperationPanelResult(
                    intent.OperationId,
                    intent.BatchId,
                    intent.TargetEntityId,
                    DTIOOperationPanelResultCode.Accepted,
                    "dtioTacticalEmergencyRepairApplied",
                    new DTIOOperationPanelAuthorityStamp(
                        DTIOOperationPanelAuthorityStamp.CurrentSchemaVersion,
                        true,
                        authorityRevision,
                        0L,
                        DateTime.UtcNow.Ticks),
                    "resourceRepairKit",
                    RepairKitCost,
                    string.Empty,
                    0,
                    0,
                    -1,
                    -1,
                    0,
                    0,
                    string.Empty);
            }
            catch (Exception exception)
            {
                RestoreInventory(player, inventorySnapshot, backpackSnapshot);
                drone.Health = healthSnapshot;
                DTIODroneBehaviorCoordinator.EnforceDamageShutdown(
                    drone,
                    "emergency-repair-rollback");
                DTIOLog.Error(
                    "emergency repair rollback target=" +
                    intent.TargetEntityId +
                    " error=" +
                    exception);
                return CreateResult(
                    intent,
                    DTIOOperationPanelResultCode.ServerError,
                    "dtioTacticalRepairTransactionFailed",
                    DefaultStamp());
            }
        }

        /// <summary>
        /// Discards a damaged owned drone, loaded or unloaded, after which the player no longer
        /// owns it. A loaded drone that is not damaged, or an unloaded entry that is missing, owned
        /// by another player, or not damaged, is rejected with the same not-needed reason.
        /// </summary>
        private static DTIOOperationPanelResult ApplyDiscard(
            EntityPlayer player,
            DTIOOperationPanelIntent intent)
        {
            World world = GameManager.Instance.World;
            DroneManager manager = DroneManager.Instance;
            EntityDrone loaded = world.GetEntity(intent.TargetEntityId) as EntityDrone;
            if (loaded != null && loaded.belongsToPlayerId(player.entityId))
            {
                if (!IsDamaged(loaded))
                {
                    return CreateResult(
                        intent,
                        DTIOOperationPanelResultCode.Rejected,
                        "dtioTacticalEmergencyRepairNotNeeded",
                        DefaultStamp());
                }
                // After the manager and owner lists drop the drone, any entity still in the world
                // is detached from its owner and removed as unloaded, so nothing is left loaded
                // without an owner.
                manager.RemoveActiveDrone(intent.TargetEntityId);
                if (player.HasOwnedEntity(intent.TargetEntityId))
                {
                    player.RemoveOwnedEntity(intent.TargetEntityId);
                }
                EntityDrone stillLoaded = world.GetEntity(intent.TargetEntityId) as EntityDrone;
                if (stillLoaded != null)
                {
                    manager.dronesActive.Remove(stillLoaded);
                    stillLoaded.belongsPlayerId = -1;
                    stillLoaded.Owner = null;
                    stillLoaded.OwnerID = null;
                    world.RemoveEntity(
                        intent.TargetEntityId,
                        EnumRemoveEntityReason.Unloaded);
                }
                manager.TriggerSave();
                manager.UpdateWaypointsForPlayer(player.entityId);
                return CreateResult(
                    intent,
                    DTIOOperationPanelResultCode.Accepted,
                    "dtioTacticalEmergencyDroneDiscarded",
                    DefaultStamp());
            }
            // For a drone that is not loaded, the index from the lookup lets the exact entry be
            // removed from dronesUnloaded before ownership is dropped and the manager saves.
            int unloadedIndex;
            EntityCreationData creation;
            if (!TryFindUnloadedWithIndex(
                manager,
                intent.TargetEntityId,
                out unloadedIndex,
                out creation) ||
                creation.belongsPlayerId != player.entityId || !IsDamaged(creation))
            {
                return CreateResult(
                    intent,
                    DTIOOperationPanelResultCode.Rejected,
                    "dtioTacticalEmergencyRepairNotNeeded",
                    DefaultStamp());
            }
            manager.dronesUnloaded.RemoveAt(unloadedIndex);
            player.RemoveOwnedEntity(intent.TargetEntityId);
            manager.TriggerSave();
            manager.UpdateWaypointsForPlayer(player.entityId);
            return CreateResult(
                intent,
                DTIOOperationPanelResultCode.Accepted,
                "dtioTacticalEmergencyDroneDiscarded",
                DefaultStamp());
        }

        /// <summary>
        /// A loaded drone counts as damaged at health 1 or below, when a shutdown is pending, or in
        /// one specific state value. A null drone is never damaged, which the repair path relies on
        /// to fall back to the unloaded lookup.
        /// </summary>
        private static bool IsDamaged(EntityDrone drone)
        {
            return drone != null && (drone.Health <= 1 || drone.isShutdownPending ||
                drone.GetState() == (EntityDrone.State)5);
        }

        /// <summary>
        /// Stored drone data counts as damaged only for health above 0 and at most 1, so a stored
        /// value of exactly 0 is not repairable or discardable here.
        /// </summary>
        private static bool IsDamaged(EntityCreationData data)
        {
            return data != null && data.stats != null && data.stats.Health != null &&
                data.stats.Health.Value > 0f && data.stats.Health.Value <= 1f;
        }

        /// <summary>
        /// Total of resourceRepairKit items in toolbelt plus backpack. It returns 0 if either
        /// container or the item definition is missing.
        /// </summary>
        private static int CountRepairKits(EntityPlayer player)
        {
            if (player == null || player.inventory == null || player.bag == null)
            {
                return 0;
            }
            ItemValue kit = ItemClass.GetItem("resourceRepairKit");
            if (kit == null || kit.IsEmpty())
            {
                return 0;
            }
            return player.inventory.GetItemCount(kit) + player.bag.GetItemCount(kit);
        }

        private static bool TryFindUnloaded(
            DroneManager manager,
            int entityId,
            out EntityCreationData data)
        {
            int ignored;
            return TryFindUnloadedWithIndex(manager, entityId, out ignored, out data);
        }

        /// <summary>
        /// Linear scan of the manager's unloaded list that returns the first entry with a matching
        /// id. On a miss, or with no manager, index is -1 and data is null.
        /// </summary>
        private static bool TryFindUnloadedWithIndex(
            DroneManager manager,
            int entityId,
            out int index,
            out EntityCreationData data)
        {
            index = -1;
            data = null;
            if (manager == null)
            {
                return false;
            }
            for (int cursor = 0; cursor < manager.dronesUnloaded.Count; cursor++)
            {
                if (manager.dronesUnloaded[cursor].id == entityId)
                {
                    index = cursor;
                    data = manager.dronesUnloaded[cursor];
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Writes clones of the snapshots back, so the live containers never share arrays with the
        /// saved copies and the snapshots stay reusable.
        /// </summary>
        private static void RestoreInventory(
            EntityPlayer player,
            ItemStack[] inventory,
            ItemStack[] backpack)
        {
            if (player == null)
            {
                return;
            }
            if (player.inventory != null && inventory != null)
            {
                player.inventory.SetSlots(ItemStack.Clone(inventory));
            }
            if (player.bag != null && backpack != null)
            {
                player.bag.SetSlots(ItemStack.Clone(backpack));
            }
        }

        /// <summary>
        /// Copies the client's last reported toolbelt and backpack into the server's player entity.
        /// It returns false when any source or target container is missing, and the repair then
        /// stops before any kits are touched.
        /// </summary>
        private static bool LoadDedicatedInventoryAuthority(
            ClientInfo senderClient,
            EntityPlayer player)
        {
            PlayerDataFile playerData = senderClient != null
                ? senderClient.latestPlayerData
                : null;
            if (playerData == null || player == null || player.inventory == null ||
                player.bag == null || playerData.inventory == null ||
                playerData.bag == null)
            {
                return false;
            }
            player.inventory.SetSlots(ItemStack.Clone(playerData.inventory));
            player.bag.SetSlots(ItemStack.Clone(playerData.bag.GetSlots()));
            return true;
        }

        /// <summary>
        /// Reverse of LoadDedicatedInventoryAuthority, called only after a successful repair. The
        /// updated toolbelt and a clone of the bag replace the client's stored player data, which
        /// is flagged as modified since the last save.
        /// </summary>
        private static void CommitDedicatedInventoryAuthority(
            ClientInfo senderClient,
            EntityPlayer player,
            Guid operationId)
        {
            PlayerDataFile playerData = senderClient != null
                ? senderClient.latestPlayerData
                : null;
            if (playerData == null || player == null || player.inventory == null ||
                player.bag == null)
            {
                return;
            }
            playerData.inventory = ItemStack.Clone(player.inventory.GetSlots());
            playerData.bag = player.bag.Clone();
            playerData.bModifiedSinceLastSave = true;
        }

        /// <summary>
        /// Only these two command types are handled here; anything else is rejected by both
        /// RequestAction and ApplyActionOnServer.
        /// </summary>
        private static bool IsEmergencyCommand(DTIOOperationPanelCommandType command)
        {
            return command == DTIOOperationPanelCommandType.EmergencyRepairDrone ||
                command == DTIOOperationPanelCommandType.DiscardDamagedDrone;
        }

        /// <summary>
        /// Stamp for results that do not change the drone's revision: current schema, revision 0,
        /// and the current UTC ticks.
        /// </summary>
        private static DTIOOperationPanelAuthorityStamp DefaultStamp()
        {
            return new DTIOOperationPanelAuthorityStamp(
                DTIOOperationPanelAuthorityStamp.CurrentSchemaVersion,
                true,
                0L,
                0L,
                DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Builds a result with no item cost or extra data. A null intent yields an empty operation
        /// and batch id and target -1.
        /// </summary>
        private static DTIOOperationPanelResult CreateResult(
            DTIOOperationPanelIntent intent,
            DTIOOperationPanelResultCode code,
            string reasonKey,
            DTIOOperationPanelAuthorityStamp stamp)
        {
            return new DTIOOperationPanelResult(
                intent != null ? intent.OperationId : Guid.Empty,
                intent != null ? intent.BatchId : Guid.Empty,
                intent != null ? intent.TargetEntityId : -1,
                code,
                reasonKey,
                stamp,
                "",
                0,
                "",
                0,
                0,
                0,
                -1,
                0,
                0,
                "");
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Reset();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Reset();
        }

        /// <summary>
        /// Drops all cached status, kit counts, cooldowns, and replay results. Without it, results
        /// and statuses from one world would carry over into the next.
        /// </summary>
        private static void Reset()
        {
            StatusByDrone.Clear();
            RepairKitsByOwner.Clear();
            NextStatusRequestAt.Clear();
            CompletedResults.Clear();
            CompletedOrder.Clear();
        }

        /// <summary>
        /// Each of the three checks runs on every call, because their results are stored before
        /// being combined. The method returns true only when all three packages have a mapping id.
        /// </summary>
        private static bool EnsurePackagesRegistered()
        {
            bool statusRequest = EnsurePackageRegistered(
                typeof(NetPackageDTIODroneEmergencyStatusRequest),
                StatusRequestTypeName,
                PreferredStatusRequestPackageId,
                ref statusRequestRegistered);
            bool statusResult = EnsurePackageRegistered(
                typeof(NetPackageDTIODroneEmergencyStatusResult),
                StatusResultTypeName,
                PreferredStatusResultPackageId,
                ref statusResultRegistered);
            bool action = EnsurePackageRegistered(
                typeof(NetPackageDTIODroneEmergencyActionRequest),
                ActionTypeName,
                PreferredActionPackageId,
                ref actionRegistered);
            return statusRequest && statusResult && action;
        }

        /// <summary>
        /// Makes sure one package type is known by name and has a mapping id. The name is added on
        /// every call if absent. A set flag short-circuits, and missing mapping tables mean it is
        /// too early to register.
        /// </summary>
        private static bool EnsurePackageRegistered(
            Type packageType,
            string typeName,
            int preferredId,
            ref bool registeredFlag)
        {
            try
            {
                if (!NetPackageManager.knownPackageTypes.ContainsKey(typeName))
                {
                    NetPackageManager.knownPackageTypes.Add(typeName, packageType);
                }
                if (registeredFlag)
                {
                    return true;
                }
                if (NetPackageManager.PackageMappings == null ||
                    NetPackageManager.packageClassToPackageId == null)
                {
                    return false;
                }
                // If the type already has an id, for example because it was mapped elsewhere, the
                // flag is set and no new slot is taken. A KeyNotFoundException from this lookup is
                // ignored and treated as not yet mapped.
                if (NetPackageManager.GetPackageId(packageType) >= 0)
                {
                    registeredFlag = true;
                    return true;
                }
            }
            catch (KeyNotFoundException)
            {
            }
            catch (Exception exception)
            {
                DTIOLog.Error(
                    "emergency package check failed type=" +
                    typeName +
                    " error=" +
                    exception.Message);
            }
            // Chooses the preferred slot when it lies inside the table and is empty; otherwise it
            // scans from the end for the highest empty slot. For example, with a preferred id past
            // the table length, a table of 100 entries is scanned from index 99 downwards.
            try
            {
                Type[] mappings = NetPackageManager.PackageMappings;
                int mappingId = preferredId >= 0 &&
                    preferredId < mappings.Length &&
                    mappings[preferredId] == null
                        ? preferredId
                        : -1;
                if (mappingId < 0)
                {
                    for (int cursor = mappings.Length - 1; cursor >= 0; cursor--)
                    {
                        if (mappings[cursor] == null)
                        {
                            mappingId = cursor;
                            break;
                        }
                    }
                }
                if (mappingId < 0)
                {
                    return false;
                }
                NetPackageManager.AddPackageMapping(mappingId, packageType);
                // The flag is set only if the type reads back with a valid id after adding the
                // mapping.
                registeredFlag = NetPackageManager.GetPackageId(packageType) >= 0;
                return registeredFlag;
            }
            catch (Exception exception)
            {
                DTIOLog.Error(
                    "emergency package registration failed type=" +
                    typeName +
                    " error=" +
                    exception.Message);
                return false;
            }
        }
    }

    /// <summary>
    /// Client-to-server request for the sender's emergency status. The server answers only to the
    /// connection that sent it.
    /// </summary>
    [Preserve]
    public class NetPackageDTIODroneEmergencyStatusRequest : NetPackage
    {
        /// <summary>
        /// Written and sent, but ProcessPackage builds the reply from Sender.entityId, so this
        /// value does not choose whose drones are reported.
        /// </summary>
        private int claimedPlayerEntityId;

        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.ToServer; }
        }

        public NetPackageDTIODroneEmergencyStatusRequest Setup(int playerEntityId)
        {
            claimedPlayerEntityId = playerEntityId;
            return this;
        }

        public override void read(PooledBinaryReader reader)
        {
            claimedPlayerEntityId = reader.ReadInt32();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite(claimedPlayerEntityId);
        }

        /// <summary>
        /// Runs only on the server with a known sender. It builds status for the sender's player
        /// entity (an empty list and 0 kits if that entity is not a player) and sends the result
        /// package back to the sender.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            ConnectionManager connection =
                SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connection == null || !connection.IsServer || Sender == null)
            {
                return;
            }
            EntityPlayer player = world != null
                ? world.GetEntity(Sender.entityId) as EntityPlayer
                : null;
            List<DTIODroneEmergencyStatus> statuses =
                new List<DTIODroneEmergencyStatus>();
            int repairKits = DTIODroneEmergencyRecoveryRuntime
                .BuildServerStatus(player, statuses);
            connection.SendPackage(
                NetPackageManager
                    .GetPackage<NetPackageDTIODroneEmergencyStatusResult>()
                    .Setup(Sender.entityId, repairKits, statuses),
                false,
                Sender.entityId,
                -1,
                -1,
                null,
                192,
                false);
        }

        /// <summary>
        /// Four bytes, matching the single Int32 the package carries.
        /// </summary>
        public override int GetLength()
        {
            return 4;
        }
    }

    /// <summary>
    /// Server-to-client reply that carries one owner's kit count and drone statuses. Processing it
    /// on the client replaces that owner's cached entries.
    /// </summary>
    [Preserve]
    public class NetPackageDTIODroneEmergencyStatusResult : NetPackage
    {
        private readonly List<DTIODroneEmergencyStatus> statuses =
            new List<DTIODroneEmergencyStatus>();
        private int ownerEntityId;
        private int repairKitCount;

        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.ToClient; }
        }

        /// <summary>
        /// Copies the values into the package's own list, so later changes to the caller's list do
        /// not affect what is sent. A negative kit count is clamped to 0.
        /// </summary>
        public NetPackageDTIODroneEmergencyStatusResult Setup(
            int ownerId,
            int repairKits,
            IList<DTIODroneEmergencyStatus> values)
        {
            ownerEntityId = ownerId;
            repairKitCount = Math.Max(0, repairKits);
            statuses.Clear();
            for (int index = 0; values != null && index < values.Count; index++)
            {
                statuses.Add(values[index]);
            }
            return this;
        }

        /// <summary>
        /// Fields are read in the same order write emits them. C# evaluates constructor arguments
        /// left to right, so each status reads entity id, three flags, health, max health, then
        /// revision. The owner id is not sent per entry and is applied to every status. The count
        /// is clamped to 0–256.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            ownerEntityId = reader.ReadInt32();
            repairKitCount = reader.ReadInt32();
            statuses.Clear();
            int count = Mathf.Clamp(reader.ReadInt32(), 0, 256);
            for (int index = 0; index < count; index++)
            {
                statuses.Add(new DTIODroneEmergencyStatus(
                    ownerEntityId,
                    reader.ReadInt32(),
                    reader.ReadBoolean(),
                    reader.ReadBoolean(),
                    reader.ReadBoolean(),
                    reader.ReadInt32(),
                    reader.ReadInt32(),
                    reader.ReadInt64()));
            }
        }

        /// <summary>
        /// Writes owner id, kit count, entry count, then each entry's seven fields. This order must
        /// stay in step with read.
        /// </summary>
        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite(ownerEntityId);
            writer.ReadWrite(repairKitCount);
            writer.ReadWrite(statuses.Count);
            for (int index = 0; index < statuses.Count; index++)
            {
                DTIODroneEmergencyStatus status = statuses[index];
                writer.ReadWrite(status.EntityId);
                writer.ReadWrite(status.Known);
                writer.ReadWrite(status.Damaged);
                writer.ReadWrite(status.Loaded);
                writer.ReadWrite(status.Health);
                writer.ReadWrite(status.MaxHealth);
                writer.ReadWrite(status.AuthorityRevision);
            }
        }

        /// <summary>
        /// Hands the decoded reply to the runtime, which updates the kit count and replaces or
        /// prunes this owner's cached drone statuses.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            DTIODroneEmergencyRecoveryRuntime.ApplyStatusResponse(
                ownerEntityId,
                repairKitCount,
                statuses);
        }

        public override int GetLength()
        {
            return 0;
        }
    }
}
