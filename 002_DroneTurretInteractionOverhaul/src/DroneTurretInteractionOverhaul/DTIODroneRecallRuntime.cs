/*
 * Lets a player bring an owned junk drone back beside them, whether the drone is a live entity or
 * only an unloaded record held by the server's drone manager. Clients build a roster of their
 * owned drones, caching names and identities while drones are loaded so that unloaded entries
 * still show them. A recall request runs directly on a server or host. A remote client instead
 * sends a to-server net package, which the server handles with the connection's sender id. The
 * server checks ownership, then either teleports the active entity or respawns the unloaded record
 * at a point in front of the player, and restores the record if spawning fails. The package type
 * is registered with NetPackageManager on demand, taking a fixed id if that slot is free and
 * otherwise the highest free slot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Immutable snapshot of a drone's emergency state. The constructor clamps health, max health
    /// and authority revision to zero or above, so a health of -5 is stored as 0.
    /// </summary>
    public struct DTIODroneEmergencyStatus
    {
        public readonly int OwnerEntityId;
        public readonly int EntityId;
        public readonly bool Known;
        public readonly bool Damaged;
        public readonly bool Loaded;
        public readonly int Health;
        public readonly int MaxHealth;
        public readonly long AuthorityRevision;

        public DTIODroneEmergencyStatus(
            int ownerEntityId,
            int entityId,
            bool known,
            bool damaged,
            bool loaded,
            int health,
            int maxHealth,
            long authorityRevision)
        {
            OwnerEntityId = ownerEntityId;
            EntityId = entityId;
            Known = known;
            Damaged = damaged;
            Loaded = loaded;
            Health = Math.Max(0, health);
            MaxHealth = Math.Max(0, maxHealth);
            AuthorityRevision = Math.Max(0L, authorityRevision);
        }
    }

    /// <summary>
    /// All state here is static and shared across calls: two caches keyed by drone entity id, and a
    /// flag recording that the net package is mapped.
    /// </summary>
    public static class DTIODroneRecallRuntime
    {
        /// <summary>
        /// Used as the manual package id only when it falls inside the mappings array and that slot
        /// is empty.
        /// </summary>
        public const int PreferredPackageId = 32061;
        /// <summary>
        /// Key under which the package type is added to knownPackageTypes.
        /// </summary>
        private const string PackageTypeName = "NetPackageDTIODroneRecall";

        /// <summary>
        /// Last display name seen for each drone while it was loaded. CollectOwnedDrones reads it
        /// for drones that are no longer loaded.
        /// </summary>
        private static readonly Dictionary<int, string> KnownNames =
            new Dictionary<int, string>();
        /// <summary>
        /// Last identity profile seen for each loaded drone, read the same way for unloaded roster
        /// entries.
        /// </summary>
        private static readonly Dictionary<int, DTIODroneIdentityProfile> KnownIdentities =
            new Dictionary<int, DTIODroneIdentityProfile>();
        /// <summary>
        /// Once true, EnsureNetPackageRegistered returns right away. Nothing in this class sets it
        /// back to false.
        /// </summary>
        private static bool registeredNetPackage;

        /// <summary>
        /// The registration result is discarded here, but RequestRecall tries registration again
        /// before every client send.
        /// </summary>
        public static void Register()
        {
            EnsureNetPackageRegistered();
        }

        /// <summary>
        /// Replaces the contents of output with one entry per owned drone and returns the count.
        /// With no player or world it returns 0 and leaves the list empty.
        /// </summary>
        public static int CollectOwnedDrones(
            EntityPlayerLocal player,
            List<DTIODroneRosterEntry> output)
        {
            output.Clear();
            if (player == null
                || GameManager.Instance == null
                || GameManager.Instance.World == null)
            {
                return 0;
            }

            World world = GameManager.Instance.World;
            List<OwnedEntityData> owned =
                player.GetOwnedEntities(EntityClass.junkDroneClass);
            for (int i = 0; i < owned.Count; i++)
            {
                OwnedEntityData entry = owned[i];
                // Skips null entries and negative ids, so the result can hold fewer entries than
                // the owned list.
                if (entry == null || entry.Id < 0)
                    continue;

                EntityDrone loaded = world.GetEntity(entry.Id) as EntityDrone;
                // A loaded entity that is dead, unloading or owned by another player is treated as
                // unloaded. It then gets a cached or default name and a stored position.
                if (loaded != null
                    && (loaded.IsDead()
                        || loaded.IsMarkedForUnload()
                        || !loaded.belongsToPlayerId(player.entityId)))
                {
                    loaded = null;
                }

                string name;
                DTIODroneIdentityProfile identity;
                Vector3 position;
                if (loaded != null)
                {
                    name = DTIODroneRenameRuntime.GetDisplayName(loaded);
                    identity = DTIODroneRenameRuntime.GetIdentity(loaded);
                    position = loaded.position;
                    // Caches are refreshed every time a drone is seen loaded, so they hold the
                    // latest rename or identity.
                    KnownNames[entry.Id] = name;
                    KnownIdentities[entry.Id] = identity;
                }
                else
                {
                    name = ResolveUnloadedName(entry.Id);
                    identity = ResolveUnloadedIdentity(entry.Id);
                    // With no stored last known position, the player's own position is used so the
                    // entry still has a location.
                    position = entry.hasLastKnownPosition
                        ? entry.LastKnownPosition
                        : player.position;
                }

                output.Add(new DTIODroneRosterEntry
                {
                    EntityId = entry.Id,
                    Drone = loaded,
                    Position = position,
                    DisplayName = name,
                    AvatarId = identity.AvatarId,
                    AvatarColorRgb = identity.AvatarColorRgb,
                    NameColorRgb = identity.NameColorRgb,
                    IdentityRevision = identity.Revision
                });
            }

            // Sorting by entity id gives a stable order that does not depend on the order of the
            // owned-entity list.
            output.Sort(CompareRosterEntries);
            return output.Count;
        }

        /// <summary>
        /// After clearing, unloaded drones show default names and identities until each is seen
        /// loaded again.
        /// </summary>
        public static void ResetIdentityCache()
        {
            KnownNames.Clear();
            KnownIdentities.Clear();
        }

        /// <summary>
        /// Takes one of three routes: reject invalid input, apply directly when this process is the
        /// server, or send a package to the server. Each route logs what happened.
        /// </summary>
        public static void RequestRecall(
            EntityPlayerLocal player,
            int droneEntityId,
            string source)
        {
            if (player == null || droneEntityId < 0)
            {
                DTIOLog.Evidence(
                    "recall rejected phase=request reason=invalid-player-or-id " +
                    "drone=" + droneEntityId);
                return;
            }

            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connection == null)
            {
                DTIOLog.Evidence(
                    "recall rejected phase=request reason=no-connection " +
                    "player=" + player.entityId + " drone=" + droneEntityId);
                return;
            }

            // A host applies the recall itself, with "-local-server" appended to the source. The
            // true or false result is not passed back to the caller.
            if (connection.IsServer)
            {
                ApplyRecallOnServer(
                    droneEntityId,
                    player.entityId,
                    source + "-local-server");
                return;
            }

            // Registration returns false while the package mappings are not yet available, so it
            // is retried on each client request.
            if (!EnsureNetPackageRegistered())
            {
                DTIOLog.Evidence(
                    "recall rejected phase=request reason=package-unavailable " +
                    "player=" + player.entityId + " drone=" + droneEntityId);
                return;
            }

            // The payload includes the player's id, but the server handles the request using the
            // connection's sender instead.
            NetPackageDTIODroneRecall package =
                NetPackageManager.GetPackage<NetPackageDTIODroneRecall>()
                    .Setup(player.entityId, droneEntityId, source);
            connection.SendToServer(package, false);
            DTIOLog.Evidence(
                "recall requested phase=client player=" + player.entityId +
                " drone=" + droneEntityId + " source=" + source);
        }

        /// <summary>
        /// Returns true only after a drone has been moved or respawned. Every rejection is logged
        /// with a reason and returns false. The owner checks use senderEntityId; for network
        /// requests, ProcessPackage passes the connection's sender id.
        /// </summary>
        internal static bool ApplyRecallOnServer(
            int droneEntityId,
            int senderEntityId,
            string source)
        {
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            DroneManager manager = DroneManager.Instance;
            if (connection == null
                || !connection.IsServer
                || world == null
                || manager == null)
            {
                LogRecallRejected(senderEntityId, droneEntityId, source, "not-server-or-world-unavailable");
                return false;
            }

            EntityPlayer owner = world.GetEntity(senderEntityId) as EntityPlayer;
            // The owner must be a living player whose owned-entity list contains this drone id.
            if (owner == null || owner.IsDead() || !owner.HasOwnedEntity(droneEntityId))
            {
                LogRecallRejected(senderEntityId, droneEntityId, source, "owner-validation-failed");
                return false;
            }

            EntityDrone active = world.GetEntity(droneEntityId) as EntityDrone;
            // Active path: the entity is live and not unloading, so it is teleported rather than
            // respawned.
            if (active != null && !active.IsDead() && !active.IsMarkedForUnload())
            {
                if (!active.belongsToPlayerId(senderEntityId))
                {
                    LogRecallRejected(senderEntityId, droneEntityId, source, "active-owner-mismatch");
                    return false;
                }

                // The drone is teleported first. A drone in damage shutdown is only moved and kept
                // shut down; any other drone is switched to follow the player.
                Vector3 position = MoveDroneToPlayerAnchor(active, owner, "explicit-recall-active");
                if (DTIODroneBehaviorCoordinator.IsDamageShutdown(active))
                {
                    DTIODroneBehaviorCoordinator.EnforceDamageShutdown(
                        active,
                        "recall-active-damaged");
                }
                else
                {
                    TrySetFollowCommand(active, "recall-active");
                }
                // Saves the manager and refreshes the owner's waypoints after the move.
                manager.TriggerSave();
                manager.UpdateWaypointsForPlayer(senderEntityId);
                DTIOLog.Evidence(
                    "recall completed phase=server mode=active player=" + senderEntityId +
                    " drone=" + droneEntityId +
                    " destination=" + FormatVector(position) +
                    " active=" + manager.dronesActive.Count +
                    " unloaded=" + manager.dronesUnloaded.Count +
                    " source=" + source);
                return true;
            }

            int index = -1;
            int matches = 0;
            // Every matching record is counted instead of stopping at the first. One drone with
            // two records is rejected with reason "unloaded-match-count-2", and a missing drone
            // with "unloaded-match-count-0".
            for (int i = 0; i < manager.dronesUnloaded.Count; i++)
            {
                if (manager.dronesUnloaded[i].id != droneEntityId)
                    continue;
                index = i;
                matches++;
            }
            if (matches != 1)
            {
                LogRecallRejected(
                    senderEntityId,
                    droneEntityId,
                    source,
                    "unloaded-match-count-" + matches);
                return false;
            }

            EntityCreationData data = manager.dronesUnloaded[index];
            if (data.belongsPlayerId != senderEntityId)
            {
                LogRecallRejected(senderEntityId, droneEntityId, source, "unloaded-owner-mismatch");
                return false;
            }

            // These counts feed the conservation check in the completion log.
            int beforeActive = manager.dronesActive.Count;
            int beforeUnloaded = manager.dronesUnloaded.Count;
            // Original values are kept so the record can be restored if spawning fails.
            Vector3 previousPosition = data.pos;
            int previousOwner = data.belongsPlayerId;
            int previousOrders = data.orderState;
            Vector3 recallPosition = BuildRecallPosition(owner);
            // The record is changed in place before spawning: moved to the recall point, given to
            // the sender, and set to Wander. It is also taken out of the unloaded list first.
            data.pos = recallPosition;
            data.belongsPlayerId = senderEntityId;
            data.orderState = (int)EntityDrone.Orders.Wander;
            manager.dronesUnloaded.RemoveAt(index);

            EntityDrone spawned = null;
            try
            {
                // An exception from spawning is logged and then handled the same way as a null
                // result.
                spawned = manager.CreateDroneEntity(data, world);
            }
            catch (Exception ex)
            {
                DTIOLog.Error(
                    "recall spawn exception player=" + senderEntityId +
                    " drone=" + droneEntityId +
                    " error=" + ex);
            }

            if (spawned == null)
            {
                // Rollback: a drone that spawning left in the active list is taken out again. It
                // is removed from the world only if the world's entity is that same object. The
                // record's fields are then restored and it is put back at its old index. The index
                // is clamped, so index 3 in a list of 2 becomes 2.
                EntityDrone registered = manager.GetActiveDronesWithId(droneEntityId);
                if (registered != null)
                {
                    manager.dronesActive.Remove(registered);
                    if (world.GetEntity(droneEntityId) == registered)
                        world.RemoveEntity(droneEntityId, EnumRemoveEntityReason.Unloaded);
                }
                data.pos = previousPosition;
                data.belongsPlayerId = previousOwner;
                data.orderState = previousOrders;
                manager.dronesUnloaded.Insert(
                    Mathf.Clamp(index, 0, manager.dronesUnloaded.Count),
                    data);
                manager.TriggerSave();
                LogRecallRejected(senderEntityId, droneEntityId, source, "spawn-failed-rolled-back");
                return false;
            }

            // A respawned drone in damage shutdown gets its previous orders back instead of
            // Wander. The shutdown is then enforced and a full state sync is sent.
            if (DTIODroneBehaviorCoordinator.IsDamageShutdown(spawned))
            {
                spawned.setOrders((EntityDrone.Orders)previousOrders);
                DTIODroneBehaviorCoordinator.EnforceDamageShutdown(
                    spawned,
                    "recall-unloaded-damaged");
                spawned.SendSyncData((ushort)(UpdateFlags.InitialState | UpdateFlags.FullUpdate));
            }
            else
            {
                TrySetFollowCommand(spawned, "recall-unloaded");
            }
            // Collision settings are restored here; on the active path, MoveDroneToPlayerAnchor
            // does this.
            DTIODroneCollisionTuner.RestoreDrone(spawned, "explicit-recall-unloaded");
            manager.TriggerSave();
            manager.UpdateWaypointsForPlayer(senderEntityId);
            // conserved is True when the active and unloaded lists hold the same total as before,
            // meaning the record moved from one list to the other.
            DTIOLog.Evidence(
                "recall completed phase=server mode=unloaded player=" + senderEntityId +
                " drone=" + droneEntityId +
                " destination=" + FormatVector(recallPosition) +
                " before=" + beforeActive + "+" + beforeUnloaded +
                " after=" + manager.dronesActive.Count + "+" +
                manager.dronesUnloaded.Count +
                " conserved=" + ((beforeActive + beforeUnloaded) ==
                    (manager.dronesActive.Count + manager.dronesUnloaded.Count)) +
                " source=" + source);
            return true;
        }

        /// <summary>
        /// Sets Wander orders and syncs only if the coordinator accepts the change to
        /// ParentedToPlayer under PlayerCommand. Otherwise it returns false without touching the
        /// drone.
        /// </summary>
        private static bool TrySetFollowCommand(EntityDrone drone, string source)
        {
            if (!DTIODroneBehaviorCoordinator.TryTransitionState(
                    drone,
                    DTIODroneBehaviorOwner.PlayerCommand,
                    EntityDrone.State.ParentedToPlayer,
                    true,
                    source))
            {
                return false;
            }
            drone.setOrders(EntityDrone.Orders.Wander);
            drone.SendSyncData((ushort)(UpdateFlags.InitialState | UpdateFlags.FullUpdate));
            return true;
        }

        /// <summary>
        /// Clears the drone's path and motion, turns off no-clip, places it at the recall point,
        /// and turns it toward the player's chest. Returns the position used.
        /// </summary>
        public static Vector3 MoveDroneToPlayerAnchor(
            EntityDrone drone,
            EntityPlayer player,
            string reason)
        {
            Vector3 position = BuildRecallPosition(player);
            drone.clearCurrentPath();
            drone.motion = Vector3.zero;
            drone.setNoClip(false);
            drone.SetPosition(position, true);
            // The model transform is kept in origin-shifted space, so Origin.position is
            // subtracted from the world position.
            if (drone.ModelTransform != null)
                drone.ModelTransform.position = position - Origin.position;
            drone.RotateTo((player.getChestPosition() - position).normalized);

            DTIODroneCollisionTuner.RestoreDrone(drone, reason);

            return position;
        }

        /// <summary>
        /// Flattens the look vector onto the ground plane. If it was close to vertical (squared
        /// length under 0.001), the transform's forward is used instead. right = (z, 0, -x) is
        /// forward turned 90 degrees clockwise seen from above; forward (0,0,1) gives right
        /// (1,0,0). Forward, side and height offsets are then added to the player's position.
        /// </summary>
        public static Vector3 BuildRecallPosition(EntityPlayer player)
        {
            Vector3 forward = player.GetLookVector();
            forward.y = 0f;
            if (forward.sqrMagnitude < 0.001f)
            {
                forward = player.transform != null
                    ? player.transform.forward
                    : Vector3.forward;
                forward.y = 0f;
            }
            forward.Normalize();
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            return player.position +
                forward * DTIODroneQuickRadialRuntime.RecallForwardOffset +
                right * DTIODroneQuickRadialRuntime.RecallSideOffset +
                Vector3.up * DTIODroneQuickRadialRuntime.RecallHeightOffset;
        }

        /// <summary>
        /// The type is always added to knownPackageTypes, even when the cached flag is already set.
        /// A missing key means the type is not mapped yet. Other lookup errors are logged and also
        /// lead to manual mapping. It returns false while either mapping table is null.
        /// </summary>
        public static bool EnsureNetPackageRegistered()
        {
            Type packageType = typeof(NetPackageDTIODroneRecall);
            EnsureKnownPackageType(packageType);
            if (registeredNetPackage)
                return true;

            try
            {
                if (NetPackageManager.PackageMappings == null
                    || NetPackageManager.packageClassToPackageId == null)
                {
                    return false;
                }
                if (NetPackageManager.GetPackageId(packageType) >= 0)
                {
                    registeredNetPackage = true;
                    return true;
                }
            }
            catch (KeyNotFoundException)
            {
                // Not mapped yet; fall through to the manual mapping below.
            }
            catch (Exception ex)
            {
                DTIOLog.Error("recall package id check failed error=" + ex.Message);
            }

            return TryManualAddPackageMapping(packageType);
        }

        /// <summary>
        /// Adds the type only when the name is absent, so repeated calls do nothing. Errors are
        /// logged and swallowed.
        /// </summary>
        private static void EnsureKnownPackageType(Type packageType)
        {
            try
            {
                if (!NetPackageManager.knownPackageTypes.ContainsKey(PackageTypeName))
                    NetPackageManager.knownPackageTypes.Add(PackageTypeName, packageType);
            }
            catch (Exception ex)
            {
                DTIOLog.Error("recall known package registration failed error=" + ex.Message);
            }
        }

        /// <summary>
        /// Success is decided by looking the id up again after AddPackageMapping, not by the add
        /// call itself. When the preferred id is out of range or taken, the array is scanned from
        /// the top down for the highest empty slot. In an empty 100-slot array that is slot 99.
        /// </summary>
        private static bool TryManualAddPackageMapping(Type packageType)
        {
            try
            {
                Type[] mappings = NetPackageManager.PackageMappings;
                if (mappings == null
                    || mappings.Length == 0
                    || NetPackageManager.packageClassToPackageId == null)
                {
                    return false;
                }

                // The preferred id is taken only if it is below the array length and its slot is
                // null.
                int id = PreferredPackageId < mappings.Length
                    && mappings[PreferredPackageId] == null
                        ? PreferredPackageId
                        : -1;
                if (id < 0)
                {
                    for (int i = mappings.Length - 1; i >= 0; i--)
                    {
                        if (mappings[i] != null)
                            continue;
                        id = i;
                        break;
                    }
                }
                if (id < 0)
                    return false;

                NetPackageManager.AddPackageMapping(id, packageType);
                registeredNetPackage = NetPackageManager.GetPackageId(packageType) >= 0;
                DTIOLog.Evidence(
                    "recall package registered id=" +
                    id.ToString(CultureInfo.InvariantCulture) +
                    " registered=" + registeredNetPackage);
                return registeredNetPackage;
            }
            catch (Exception ex)
            {
                DTIOLog.Error("recall package mapping failed error=" + ex);
                return false;
            }
        }

        private static int CompareRosterEntries(
            DTIODroneRosterEntry a,
            DTIODroneRosterEntry b)
        {
            return a.EntityId.CompareTo(b.EntityId);
        }

        /// <summary>
        /// Returns the cached name if it is non-empty. Otherwise it uses the localized drone name,
        /// or "Drone" when localization is empty or returns the key itself, followed by " #" and
        /// the id. For example, id 42 gives "Drone #42".
        /// </summary>
        private static string ResolveUnloadedName(int entityId)
        {
            string remembered;
            if (KnownNames.TryGetValue(entityId, out remembered)
                && !string.IsNullOrEmpty(remembered))
            {
                return remembered;
            }

            string baseName = Localization.Get("entityJunkDrone", false, null);
            if (string.IsNullOrEmpty(baseName) || baseName == "entityJunkDrone")
                baseName = "Drone";
            return baseName + " #" + entityId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Returns the cached profile if it is non-null. Otherwise a new default profile is built
        /// on each call, and that default is not cached.
        /// </summary>
        private static DTIODroneIdentityProfile ResolveUnloadedIdentity(int entityId)
        {
            DTIODroneIdentityProfile remembered;
            if (KnownIdentities.TryGetValue(entityId, out remembered)
                && remembered != null)
            {
                return remembered;
            }
            return new DTIODroneIdentityProfile(string.Empty, 0, 0xd9f7ff, 0xe6f7ff, 0);
        }

        /// <summary>
        /// A null source is logged as an empty string.
        /// </summary>
        private static void LogRecallRejected(
            int playerEntityId,
            int droneEntityId,
            string source,
            string reason)
        {
            DTIOLog.Evidence(
                "recall rejected phase=server player=" + playerEntityId +
                " drone=" + droneEntityId +
                " reason=" + reason +
                " source=" + (source ?? string.Empty));
        }

        /// <summary>
        /// Uses invariant culture with two decimals, so (1.5, -2, 3.456) becomes
        /// "(1.50,-2.00,3.46)".
        /// </summary>
        private static string FormatVector(Vector3 value)
        {
            return "(" +
                   value.x.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                   value.y.ToString("0.00", CultureInfo.InvariantCulture) + "," +
                   value.z.ToString("0.00", CultureInfo.InvariantCulture) + ")";
        }
    }

    /// <summary>
    /// Client-to-server request that carries a player id, a drone id and a source tag.
    /// </summary>
    public class NetPackageDTIODroneRecall : NetPackage
    {
        private int playerEntityId;
        private int droneEntityId;
        private string source = string.Empty;

        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.ToServer; }
        }

        public NetPackageDTIODroneRecall Setup(
            int playerEntityId,
            int droneEntityId,
            string source)
        {
            this.playerEntityId = playerEntityId;
            this.droneEntityId = droneEntityId;
            // A null source becomes empty, so write always has a string to serialize.
            this.source = source ?? string.Empty;
            return this;
        }

        /// <summary>
        /// Fields must be read in the same order write sends them: player id, drone id, source.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            playerEntityId = reader.ReadInt32();
            droneEntityId = reader.ReadInt32();
            source = reader.ReadString();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite(playerEntityId);
            writer.ReadWrite(droneEntityId);
            writer.ReadWrite(source);
        }

        /// <summary>
        /// Does nothing unless this process is the server. The recall runs with Sender.entityId and
        /// the fixed source "net-request". The payload's player id appears only in the
        /// missing-sender log, and its source is not used here.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            ConnectionManager connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connection == null || !connection.IsServer)
                return;
            if (Sender == null)
            {
                DTIOLog.Evidence(
                    "recall rejected phase=network reason=missing-sender claimedPlayer=" +
                    playerEntityId + " drone=" + droneEntityId);
                return;
            }

            // Never trust the payload identity; the owner checks use the
            // connected Sender.entityId.
            DTIODroneRecallRuntime.ApplyRecallOnServer(
                droneEntityId,
                Sender.entityId,
                "net-request");
        }

        public override int GetLength()
        {
            return 0;
        }
    }
}
