/*
 * Tracks a per-drone interaction hold as a lease shared between server and clients. On the server,
 * AcquireOrRefreshServer opens or renews a lease that never expires there and passes it with a
 * revision number to DTIODroneAutoLootRuntime, at most once per 0.75 s. ReleaseServer ends the
 * lease under a fresh revision. ApplyBroadcast records those messages on the receiving side, drops
 * older revisions and gives each accepted hold a 2.5 s lifetime. IsHeld reports whether a drone is
 * held and expires client leases whose refreshes stopped. All state sits in one dictionary keyed
 * by drone entity id, and it is emptied on world or game shutdown.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneInteractionLeaseRuntime
    {
        private sealed class InteractionLeaseState
        {
            /// <summary>
            /// Advances on every new lease and every release; receivers compare it against incoming
            /// values to drop out-of-order messages.
            /// </summary>
            public int Revision;
            /// <summary>
            /// Stays -1 until a lease is first set, and IsHeld skips its ownership check while the
            /// value is negative.
            /// </summary>
            public int OwnerEntityId = -1;
            /// <summary>
            /// Stays infinite on the server while the lease is active and is only checked on
            /// clients, where it is the receive time plus ClientLeaseLifetime.
            /// </summary>
            public float ExpiresAt;
            public float NextBroadcastTime;
            public float NextRefreshLogTime;
            public bool Active;
        }

        /// <summary>
        /// With refreshes every 0.75 s, a 2.5 s client lease survives up to three lost refreshes in
        /// a row (at +0.75, +1.5 and +2.25 s) before IsHeld expires it.
        /// </summary>
        public const float ClientLeaseLifetime = 2.5f;
        public const float ServerRefreshInterval = 0.75f;

        private static readonly Dictionary<int, InteractionLeaseState> LeaseStates = new Dictionary<int, InteractionLeaseState>();
        private static bool registered;

        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        public static void AcquireOrRefreshServer(EntityDrone drone, string source)
        {
            if ((object)drone == null || !IsServerAuthority())
            {
                return;
            }

            EntityAlive owner = drone.Owner;
            // Falls back to belongsPlayerId when no Owner entity is set; a negative id means there
            // is no owner, so no lease is taken.
            int ownerEntityId = (object)owner != null ? owner.entityId : drone.belongsPlayerId;
            if (ownerEntityId < 0)
            {
                return;
            }

            InteractionLeaseState state = GetOrCreateState(drone.entityId);
            // A change of owner counts as a new lease, so the revision advances and a broadcast
            // goes out at once.
            bool isNewLease = !state.Active || state.OwnerEntityId != ownerEntityId;
            if (isNewLease)
            {
                state.Revision = NextRevision(state.Revision);
                state.Active = true;
                state.OwnerEntityId = ownerEntityId;
                // Zeroing the timers makes the next broadcast due immediately and lets the first
                // later refresh call write its log line at once.
                state.NextBroadcastTime = 0f;
                state.NextRefreshLogTime = 0f;
            }

            float now = Time.time;
            // The lease never times out on the server; only ReleaseServer ends it.
            state.ExpiresAt = float.PositiveInfinity;
            // For example, a lease acquired at 10.0 s broadcasts then and again on the first call
            // at or after 10.75 s, however often this method runs in between.
            if (isNewLease || now >= state.NextBroadcastTime)
            {
                DTIODroneAutoLootRuntime.BroadcastInteractionHoldOnServer(ownerEntityId, drone.entityId, true, state.Revision);
                state.NextBroadcastTime = now + ServerRefreshInterval;
            }

            if (isNewLease)
            {
                DTIOLog.InteractionLease("acquire", BuildDetails(drone, state, source));
            }
            else if (now >= state.NextRefreshLogTime)
            {
                // Refresh logging is limited to once per 5 s per drone.
                state.NextRefreshLogTime = now + 5f;
                DTIOLog.InteractionLease("refresh", BuildDetails(drone, state, source));
            }
        }

        public static void ReleaseServer(EntityDrone drone, string source)
        {
            if ((object)drone == null || !IsServerAuthority())
            {
                return;
            }

            InteractionLeaseState state;
            if (!LeaseStates.TryGetValue(drone.entityId, out state) || !state.Active)
            {
                return;
            }

            state.Active = false;
            // Bumping the revision on release means any hold message still carrying the old number
            // is treated as stale by a client that has already applied this release.
            state.Revision = NextRevision(state.Revision);
            state.ExpiresAt = 0f;
            state.NextBroadcastTime = 0f;
            DTIODroneAutoLootRuntime.BroadcastInteractionHoldOnServer(state.OwnerEntityId, drone.entityId, false, state.Revision);
            DTIOLog.InteractionLease("release", BuildDetails(drone, state, source));
        }

        public static void ApplyBroadcast(int playerEntityId, int droneEntityId, bool enabled, string payload)
        {
            int revision;
            // The payload is the revision as invariant-culture integer text; text that will not
            // parse, and zero or negative values, are ignored.
            if (!int.TryParse(payload, NumberStyles.Integer, CultureInfo.InvariantCulture, out revision) || revision <= 0)
            {
                return;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityDrone drone = world != null ? world.GetEntity(droneEntityId) as EntityDrone : null;
            // Messages for drones that are not in this world, or that do not belong to the named
            // player, are dropped.
            if ((object)drone == null || !drone.belongsToPlayerId(playerEntityId))
            {
                return;
            }

            InteractionLeaseState state = GetOrCreateState(droneEntityId);
            // An equal revision is accepted, so each periodic refresh of the same lease pushes the
            // client expiry out by another ClientLeaseLifetime.
            if (revision < state.Revision)
            {
                DTIOLog.InteractionLease(
                    "stale-ignored",
                    "drone=" + droneEntityId +
                    " owner=" + playerEntityId +
                    " incomingRevision=" + revision +
                    " currentRevision=" + state.Revision +
                    " enabled=" + enabled);
                return;
            }

            // Only a new revision, a flipped state or a new owner is logged; plain refreshes stay
            // quiet.
            bool changed = revision != state.Revision || enabled != state.Active || state.OwnerEntityId != playerEntityId;
            state.Revision = revision;
            state.OwnerEntityId = playerEntityId;
            state.Active = enabled;
            state.ExpiresAt = enabled ? Time.time + ClientLeaseLifetime : 0f;
            if (enabled)
            {
                DTIODroneCollisionTuner.ApplyInteractionHold(drone, "interaction-lease-broadcast");
            }

            if (changed)
            {
                DTIOLog.InteractionLease(enabled ? "client-acquire" : "client-release", BuildDetails(drone, state, "broadcast"));
            }
        }

        public static bool IsHeld(EntityDrone drone)
        {
            if ((object)drone == null)
            {
                return false;
            }

            InteractionLeaseState state;
            if (!LeaseStates.TryGetValue(drone.entityId, out state) || !state.Active)
            {
                return false;
            }

            // A lease whose recorded owner no longer owns the drone is deactivated on the spot.
            if (state.OwnerEntityId >= 0 && !drone.belongsToPlayerId(state.OwnerEntityId))
            {
                state.Active = false;
                return false;
            }

            // Expiry only applies off the server, where ExpiresAt is finite; for example, a hold
            // last refreshed at 20.0 s reads as expired after 22.5 s.
            if (!IsServerAuthority() && Time.time > state.ExpiresAt)
            {
                state.Active = false;
                DTIOLog.InteractionLease("client-expired", BuildDetails(drone, state, "refresh-timeout"));
                return false;
            }

            return true;
        }

        private static InteractionLeaseState GetOrCreateState(int droneEntityId)
        {
            InteractionLeaseState state;
            if (!LeaseStates.TryGetValue(droneEntityId, out state))
            {
                state = new InteractionLeaseState();
                LeaseStates[droneEntityId] = state;
            }

            return state;
        }

        private static int NextRevision(int revision)
        {
            // Wraps from int.MaxValue back to 1 instead of overflowing, which keeps revisions
            // positive.
            return revision < int.MaxValue ? revision + 1 : 1;
        }

        private static bool IsServerAuthority()
        {
            // Server authority needs a ConnectionManager instance that reports IsServer; without
            // one, the server methods return early.
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connectionManager != null && connectionManager.IsServer;
        }

        private static string BuildDetails(EntityDrone drone, InteractionLeaseState state, string source)
        {
            return "drone=" + (drone != null ? drone.entityId : -1) +
                " owner=" + state.OwnerEntityId +
                " revision=" + state.Revision +
                " active=" + state.Active +
                " state=" + (drone != null ? drone.state.ToString() : "<none>") +
                " order=" + (drone != null ? drone.OrderState.ToString() : "<none>") +
                " source=" + (source ?? string.Empty);
        }

        /// <summary>
        /// Both shutdown paths drop every lease, so entity ids from an old world carry no holds
        /// into the next one.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            LeaseStates.Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            LeaseStates.Clear();
        }
    }
}
