/*
 * Keeps one ServerProjection per drone on the server, describing the drone's HUD combat state as
 * derived from combat observations and fleet directives. Each change goes to the drone's owner as
 * a ToClient net package carrying a revision from a single rising counter, and an unchanged state
 * is re-sent as a heartbeat at most every two seconds. Clients keep the newest revision per drone
 * with a five-second expiry, so when heartbeats stop the projection lapses, and
 * TryGetClientProjection serves it only to the owning local player. Register must be called once
 * to set up the package type and the shutdown handlers that empty both tables and restart
 * revisions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.Scripting;

namespace DroneTurretInteractionOverhaul
{
    // Authoritative combat projection with revision-checked delivery.
    internal static class DTIODroneCombatPresentationSyncRuntime
    {
        /// <summary>
        /// Mapping slot tried first; if it is taken or beyond the table, the highest free slot is
        /// used instead.
        /// </summary>
        internal const int PreferredPackageId = 32073;
        /// <summary>
        /// Name under which the package type is added to NetPackageManager.knownPackageTypes.
        /// </summary>
        private const string PackageTypeName = "NetPackageDTIODroneCombatPresentation";
        /// <summary>
        /// Minimum gap between resends of an unchanged projection; changes are sent immediately.
        /// </summary>
        private const float ActiveHeartbeatSeconds = 2f;
        /// <summary>
        /// Measured on realtimeSinceStartup from receipt; with two-second heartbeats, a live state
        /// survives a couple of lost packets before it expires.
        /// </summary>
        private const float ClientProjectionLifetimeSeconds = 5f;

        /// <summary>
        /// Last state published for one drone; immutable and replaced on each publish, with
        /// LastSentAt driving the heartbeat gap.
        /// </summary>
        private sealed class ServerProjection
        {
            internal readonly int OwnerEntityId;
            internal readonly DTIODroneHudCombatState State;
            internal readonly int TargetEntityId;
            internal readonly bool OpenableDoorRoute;
            internal readonly long Revision;
            internal readonly float LastSentAt;

            internal ServerProjection(
                int ownerEntityId,
                DTIODroneHudCombatState state,
                int targetEntityId,
                bool openableDoorRoute,
                long revision,
                float lastSentAt)
            {
                OwnerEntityId = ownerEntityId;
                State = state;
                TargetEntityId = targetEntityId;
                OpenableDoorRoute = openableDoorRoute;
                Revision = revision;
                LastSentAt = lastSentAt;
            }
        }

        /// <summary>
        /// Last accepted state for one drone on a client, valid until ExpiresAt.
        /// </summary>
        private sealed class ClientProjection
        {
            internal readonly int OwnerEntityId;
            internal readonly DTIODroneHudCombatState State;
            internal readonly int TargetEntityId;
            internal readonly bool OpenableDoorRoute;
            internal readonly long Revision;
            internal readonly float ExpiresAt;

            internal ClientProjection(
                int ownerEntityId,
                DTIODroneHudCombatState state,
                int targetEntityId,
                bool openableDoorRoute,
                long revision,
                float expiresAt)
            {
                OwnerEntityId = ownerEntityId;
                State = state;
                TargetEntityId = targetEntityId;
                OpenableDoorRoute = openableDoorRoute;
                Revision = revision;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// Keyed by drone entity id; an entry is removed once None has been published for it.
        /// </summary>
        private static readonly Dictionary<int, ServerProjection> ServerByDrone =
            new Dictionary<int, ServerProjection>();
        private static readonly Dictionary<int, ClientProjection> ClientByDrone =
            new Dictionary<int, ClientProjection>();
        private static bool registered;
        private static bool packageRegistered;
        /// <summary>
        /// One counter for all drones, starting at 1 because clients reject revisions of zero or
        /// less.
        /// </summary>
        private static long nextRevision = 1L;

        /// <summary>
        /// Idempotent through the registered flag; later calls do nothing.
        /// </summary>
        internal static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            EnsurePackageRegistered();
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        /// <summary>
        /// Used when a target is known but readiness is not: a search, route or firing projection
        /// for the same target is kept alive as a heartbeat. Otherwise ThreatSearching without a
        /// door route replaces the current entry, including a RaidConfirmed entry or one for
        /// another target.
        /// </summary>
        internal static void ObserveCombatActive(EntityDrone drone, EntityAlive target)
        {
            if (!IsServerAuthority()
                || drone == null
                || target == null
                || target.IsDead()
                || target.IsMarkedForUnload())
            {
                return;
            }

            ServerProjection existing;
            if (ServerByDrone.TryGetValue(drone.entityId, out existing)
                && existing != null
                && existing.TargetEntityId == target.entityId
                && (existing.State == DTIODroneHudCombatState.ThreatSearching
                    || existing.State == DTIODroneHudCombatState.RouteConfirmed
                    || existing.State == DTIODroneHudCombatState.Firing))
            {
                Publish(
                    drone,
                    existing.State,
                    existing.TargetEntityId,
                    existing.OpenableDoorRoute,
                    "combat-heartbeat");
                return;
            }

            Publish(
                drone,
                DTIODroneHudCombatState.ThreatSearching,
                target.entityId,
                false,
                "combat-active");
        }

        /// <summary>
        /// Precedence is Firing, then RouteConfirmed, then ThreatSearching; for example, fire not
        /// yet permitted with a confirmed route publishes RouteConfirmed.
        /// </summary>
        internal static void ObserveCombatReadiness(
            EntityDrone drone,
            EntityAlive target,
            bool firePermittedNow,
            bool routeConfirmed,
            bool openableDoorRoute)
        {
            if (!IsServerAuthority()
                || drone == null
                || target == null
                || target.IsDead()
                || target.IsMarkedForUnload())
            {
                return;
            }

            DTIODroneHudCombatState state = firePermittedNow
                ? DTIODroneHudCombatState.Firing
                : routeConfirmed
                    ? DTIODroneHudCombatState.RouteConfirmed
                    : DTIODroneHudCombatState.ThreatSearching;
            Publish(
                drone, state, target.entityId, openableDoorRoute, "combat-readiness");
        }

        /// <summary>
        /// Driven by fleet directives for the owner's living drones. Combat directives with a
        /// positive subject go through ObserveCombatIntent, and raid directives publish
        /// RaidConfirmed with no target. A drone without such a directive keeps its existing
        /// projection while the gun runtime reports it attacking and is cleared otherwise.
        /// </summary>
        internal static void ObserveFleet(
            EntityPlayer owner, List<EntityDrone> drones)
        {
            if (!IsServerAuthority() || owner == null || drones == null)
            {
                return;
            }

            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone drone = drones[i];
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload()
                    || !drone.belongsToPlayerId(owner.entityId))
                {
                    continue;
                }

                DTIOFleetDirective directive;
                if (DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out directive)
                    && directive != null)
                {
                    if (directive.Family == DTIOFleetTaskFamily.Combat
                        && directive.SubjectEntityId > 0)
                    {
                        ObserveCombatIntent(drone, directive.SubjectEntityId);
                        continue;
                    }

                    // Unlike combat, a raid directive accepts subject id 0.
                    if (directive.Family == DTIOFleetTaskFamily.Raid
                        && directive.SubjectEntityId >= 0)
                    {
                        Publish(
                            drone,
                            DTIODroneHudCombatState.RaidConfirmed,
                            -1,
                            false,
                            "fleet-raid");
                        continue;
                    }
                }

                // A drone with neither a matching directive nor an existing projection is left
                // untouched.
                ServerProjection active;
                if (ServerByDrone.TryGetValue(drone.entityId, out active) && active != null)
                {
                    if (DTIODroneGunRuntime.IsActivelyAttacking(drone))
                    {
                        Publish(
                            drone,
                            active.State,
                            active.TargetEntityId,
                            active.OpenableDoorRoute,
                            "active-without-directive");
                    }
                    else
                    {
                        ClearAuthoritative(drone, "fleet-background");
                    }
                }
            }
        }

        /// <summary>
        /// Publishes None only when the server holds an entry, and Publish then removes that entry,
        /// so repeated clears send nothing.
        /// </summary>
        internal static void ClearAuthoritative(EntityDrone drone, string source)
        {
            if (!IsServerAuthority() || drone == null
                || !ServerByDrone.ContainsKey(drone.entityId))
            {
                return;
            }

            Publish(drone, DTIODroneHudCombatState.None, -1, false, source ?? "clear");
        }

        /// <summary>
        /// Client-side read: on failure the outputs stay None, -1 and false. Expired entries are
        /// removed lazily here.
        /// </summary>
        internal static bool TryGetClientProjection(
            EntityDrone drone,
            out DTIODroneHudCombatState state,
            out int targetEntityId,
            out bool openableDoorRoute)
        {
            state = DTIODroneHudCombatState.None;
            targetEntityId = -1;
            openableDoorRoute = false;
            if (drone == null || IsServerAuthority())
            {
                return false;
            }

            ClientProjection projection;
            if (!ClientByDrone.TryGetValue(drone.entityId, out projection)
                || projection == null)
            {
                return false;
            }

            if (Time.realtimeSinceStartup > projection.ExpiresAt)
            {
                ClientByDrone.Remove(drone.entityId);
                return false;
            }

            World world = GameManager.Instance != null
                ? GameManager.Instance.World
                : null;
            EntityPlayerLocal local = world != null ? world.GetPrimaryPlayer() : null;
            // Ownership is checked against the live drone at read time as well as at receipt.
            if (local == null || projection.OwnerEntityId != local.entityId
                || !drone.belongsToPlayerId(local.entityId))
            {
                return false;
            }

            state = projection.State;
            targetEntityId = projection.TargetEntityId;
            openableDoorRoute = projection.OpenableDoorRoute;
            return true;
        }

        /// <summary>
        /// Rejects out-of-range states because the state arrives as a raw byte. An older or equal
        /// revision is ignored: with 12 stored, 11 and 12 are no-ops, while 13 replaces the entry
        /// and restarts its five-second expiry.
        /// </summary>
        internal static void ApplyClientProjection(
            int ownerEntityId,
            int droneEntityId,
            DTIODroneHudCombatState state,
            int targetEntityId,
            bool openableDoorRoute,
            long revision)
        {
            if (IsServerAuthority() || droneEntityId <= 0 || revision <= 0L
                || state < DTIODroneHudCombatState.None
                || state > DTIODroneHudCombatState.RaidConfirmed)
            {
                return;
            }

            World world = GameManager.Instance != null
                ? GameManager.Instance.World
                : null;
            EntityPlayerLocal local = world != null ? world.GetPrimaryPlayer() : null;
            if (local == null || local.entityId != ownerEntityId)
            {
                return;
            }

            ClientProjection existing;
            if (ClientByDrone.TryGetValue(droneEntityId, out existing)
                && existing != null
                && revision <= existing.Revision)
            {
                return;
            }

            // A drone not yet loaded on this client is still accepted; only a loaded drone owned
            // by someone else is rejected.
            EntityDrone drone = world.GetEntity(droneEntityId) as EntityDrone;
            if (drone != null && !drone.belongsToPlayerId(ownerEntityId))
            {
                return;
            }

            ClientByDrone[droneEntityId] = new ClientProjection(
                ownerEntityId,
                state,
                targetEntityId,
                openableDoorRoute,
                revision,
                Time.realtimeSinceStartup + ClientProjectionLifetimeSeconds);
        }

        /// <summary>
        /// Keeps any existing non-None, non-raid state for the same target as a heartbeat;
        /// otherwise it starts again at ThreatSearching.
        /// </summary>
        private static void ObserveCombatIntent(EntityDrone drone, int targetEntityId)
        {
            ServerProjection existing;
            if (ServerByDrone.TryGetValue(drone.entityId, out existing) && existing != null
                && existing.TargetEntityId == targetEntityId
                && existing.State != DTIODroneHudCombatState.None
                && existing.State != DTIODroneHudCombatState.RaidConfirmed)
            {
                Publish(
                    drone,
                    existing.State,
                    existing.TargetEntityId,
                    existing.OpenableDoorRoute,
                    "fleet-combat-heartbeat");
                return;
            }

            Publish(
                drone,
                DTIODroneHudCombatState.ThreatSearching,
                targetEntityId,
                false,
                "fleet-combat");
        }

        /// <summary>
        /// Central send path: requires server status and a drone whose Owner is an owning
        /// EntityPlayer. It decides between a change, a due heartbeat and no send at all, stores
        /// the new projection, and sends it to the owner.
        /// </summary>
        private static void Publish(
            EntityDrone drone,
            DTIODroneHudCombatState state,
            int targetEntityId,
            bool openableDoorRoute,
            string source)
        {
            ConnectionManager connectionManager = ConnectionManager.Instance;
            EntityPlayer owner = drone != null ? drone.Owner as EntityPlayer : null;
            if (connectionManager == null || !connectionManager.IsServer || drone == null
                || owner == null || !drone.belongsToPlayerId(owner.entityId))
            {
                return;
            }

            float now = Time.time;
            ServerProjection current;
            // A missing entry, a different owner or any differing field counts as a change.
            bool changed = !ServerByDrone.TryGetValue(drone.entityId, out current)
                           || current == null
                           || current.OwnerEntityId != owner.entityId
                           || current.State != state
                           || current.TargetEntityId != targetEntityId
                           || current.OpenableDoorRoute != openableDoorRoute;
            // Heartbeat gating: last sent at 10.0 with the same state, a call at 11.5 sends
            // nothing, while one at 12.1 resends.
            if (!changed && now - current.LastSentAt < ActiveHeartbeatSeconds)
            {
                return;
            }

            // Every send, heartbeats included, takes a fresh revision so the client accepts it and
            // renews its expiry.
            long revision = nextRevision++;
            ServerProjection next = new ServerProjection(
                owner.entityId,
                state,
                targetEntityId,
                openableDoorRoute,
                revision,
                now);
            ServerByDrone[drone.entityId] = next;
            if (!GameManager.IsDedicatedServer && owner is EntityPlayerLocal)
            {
                ApplyClientProjection(
                    owner.entityId,
                    drone.entityId,
                    state,
                    targetEntityId,
                    openableDoorRoute,
                    revision);
            }

            // Registration is retried on each publish; until it succeeds, server state is still
            // tracked but no package goes out.
            EnsurePackageRegistered();
            if (packageRegistered)
            {
                NetPackageDTIODroneCombatPresentation package = NetPackageManager
                    .GetPackage<NetPackageDTIODroneCombatPresentation>()
                    .Setup(
                        owner.entityId,
                        drone.entityId,
                        state,
                        targetEntityId,
                        openableDoorRoute,
                        revision);
                // Addressed to the owner's entity id, so only the owning player receives it.
                connectionManager.SendPackage(
                    package,
                    false,
                    owner.entityId,
                    -1,
                    -1,
                    null,
                    192,
                    false);
            }

            // Only changes are logged; heartbeats stay silent.
            if (DTIOLog.DiagnosticLoggingEnabled && changed)
            {
                DTIOLog.Combat(
                    "hud-projection",
                    "drone=" + drone.entityId.ToString(
                        CultureInfo.InvariantCulture)
                    + " owner=" + owner.entityId.ToString(
                        CultureInfo.InvariantCulture)
                    + " state=" + state.ToString()
                    + " target=" + targetEntityId.ToString(
                        CultureInfo.InvariantCulture)
                    + " routeDoor=" + openableDoorRoute.ToString()
                    + " revision=" + revision.ToString(
                        CultureInfo.InvariantCulture)
                    + " source=" + (source ?? string.Empty));
            }

            // None is still sent before the entry is dropped, so the next state after a clear
            // counts as a change.
            if (state == DTIODroneHudCombatState.None)
            {
                ServerByDrone.Remove(drone.entityId);
            }
        }

        /// <summary>
        /// Two phases. First, the name is added to knownPackageTypes, and the flag is set if the
        /// type already has a package id. If not, the preferred or highest free mapping slot is
        /// claimed for the type.
        /// </summary>
        private static void EnsurePackageRegistered()
        {
            try
            {
                if (!NetPackageManager.knownPackageTypes.ContainsKey(PackageTypeName))
                {
                    NetPackageManager.knownPackageTypes.Add(
                        PackageTypeName,
                        typeof(NetPackageDTIODroneCombatPresentation));
                }

                if (packageRegistered)
                {
                    return;
                }

                Type[] mappings = NetPackageManager.PackageMappings;
                // If the mapping tables are not ready yet, it returns without claiming a slot, and
                // a later call tries again.
                if (mappings == null || NetPackageManager.packageClassToPackageId == null)
                {
                    return;
                }

                if (NetPackageManager.GetPackageId(typeof(
                        NetPackageDTIODroneCombatPresentation)) >= 0)
                {
                    packageRegistered = true;
                    return;
                }
            }
            catch (KeyNotFoundException)
            {
            }
            catch (Exception ex)
            {
                DTIOLog.Error(
                    "Combat presentation package check failed: " + ex.Message);
            }

            // Reached only when the first phase found no id or threw an exception.
            try
            {
                Type[] mappings = NetPackageManager.PackageMappings;
                // A table longer than the preferred id with that slot empty uses the preferred id;
                // otherwise the scan runs downward from the end for the highest null slot.
                int freeId = PreferredPackageId < mappings.Length
                             && mappings[PreferredPackageId] == null
                    ? PreferredPackageId
                    : -1;
                if (freeId < 0)
                {
                    for (int i = mappings.Length - 1; i >= 0; i--)
                    {
                        if (mappings[i] == null)
                        {
                            freeId = i;
                            break;
                        }
                    }
                }

                if (freeId < 0)
                {
                    return;
                }

                NetPackageManager.AddPackageMapping(
                    freeId,
                    typeof(NetPackageDTIODroneCombatPresentation));
                // The flag is set only if the lookup now finds an id for the type.
                packageRegistered = NetPackageManager.GetPackageId(typeof(
                    NetPackageDTIODroneCombatPresentation)) >= 0;
            }
            catch (Exception ex)
            {
                DTIOLog.Error(
                    "Combat presentation package mapping failed: " + ex.Message);
            }
        }

        /// <summary>
        /// True on any server, including a host that also plays.
        /// </summary>
        private static bool IsServerAuthority()
        {
            ConnectionManager connectionManager = ConnectionManager.Instance;
            return connectionManager != null && connectionManager.IsServer;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }

        /// <summary>
        /// Both tables are emptied along with the counter reset, so revisions that restart at 1 are
        /// not rejected against stale client entries.
        /// </summary>
        private static void Clear()
        {
            ServerByDrone.Clear();
            ClientByDrone.Clear();
            nextRevision = 1L;
        }
    }

    /// <summary>
    /// One projection sent server to client; [Preserve] keeps Unity code stripping from removing a
    /// type that is reached only through reflection.
    /// </summary>
    [Preserve]
    public class NetPackageDTIODroneCombatPresentation : NetPackage
    {
        private int ownerEntityId;
        private int droneEntityId;
        private DTIODroneHudCombatState state;
        private int targetEntityId;
        private bool openableDoorRoute;
        private long revision;

        public override NetPackageDirection PackageDirection
        {
            get { return NetPackageDirection.ToClient; }
        }

        internal NetPackageDTIODroneCombatPresentation Setup(
            int ownerEntityId,
            int droneEntityId,
            DTIODroneHudCombatState state,
            int targetEntityId,
            bool openableDoorRoute,
            long revision)
        {
            this.ownerEntityId = ownerEntityId;
            this.droneEntityId = droneEntityId;
            this.state = state;
            this.targetEntityId = targetEntityId;
            this.openableDoorRoute = openableDoorRoute;
            this.revision = revision;
            return this;
        }

        /// <summary>
        /// The field order must match write: owner, drone, state byte, target, bool, revision.
        /// </summary>
        public override void read(PooledBinaryReader reader)
        {
            ownerEntityId = reader.ReadInt32();
            droneEntityId = reader.ReadInt32();
            state = (DTIODroneHudCombatState)reader.ReadByte();
            targetEntityId = reader.ReadInt32();
            openableDoorRoute = reader.ReadBoolean();
            revision = reader.ReadInt64();
        }

        public override void write(PooledBinaryWriter writer)
        {
            base.write(writer);
            writer.ReadWrite(ownerEntityId);
            writer.ReadWrite(droneEntityId);
            writer.ReadWrite((byte)state);
            writer.ReadWrite(targetEntityId);
            writer.ReadWrite(openableDoorRoute);
            writer.ReadWrite(revision);
        }

        /// <summary>
        /// Ignored on a server; clients pass the fields to ApplyClientProjection for revision and
        /// ownership checks.
        /// </summary>
        public override void ProcessPackage(World world, GameManager callbacks)
        {
            ConnectionManager connectionManager = ConnectionManager.Instance;
            if (connectionManager != null && connectionManager.IsServer)
            {
                return;
            }

            DTIODroneCombatPresentationSyncRuntime.ApplyClientProjection(
                ownerEntityId,
                droneEntityId,
                state,
                targetEntityId,
                openableDoorRoute,
                revision);
        }

        public override int GetLength()
        {
            // Payload size: 4 + 4 + 1 + 4 + 1 + 8 = 22 bytes, matching the fields written.
            return 4 + 4 + sizeof(byte) + 4 + sizeof(bool) + 8;
        }
    }
}
