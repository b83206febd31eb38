/*
 * Keeps a player's drone calm and close when there is no fighting: it clears the idle focus node,
 * turns off the enemies-in-range flag and caps the follow distance. On the server, once the owner
 * has stood still long enough, it also parks the drone at an anchor just behind and above the
 * owner's chest and holds it there. AfterOnUpdateEntity drives the pause through
 * UpdateStationaryInteractionPause, which is the only place that sets a pause active;
 * TryHandleStationaryIdleState then keeps holding or releases a pause that is already running. All
 * per-drone data lives in static dictionaries keyed by entityId. Every hold and release first
 * checks the behavior coordinator, base logistics, medic and auto-loot runtimes, and combat
 * signals push the pause back by a grace window.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Every member is static, so these settings and the per-drone dictionaries are shared by every
    /// drone this runtime handles.
    /// </summary>
    public static class DTIODroneComfortRuntime
    {
        public static bool Enabled = true;
        public static bool StationaryInteractionEnabled = true;
        public static bool DebugLogEnabled = false;
        /// <summary>
        /// Compared with &gt;= against the owner's ThreatLevel.Numeric, so with 0.7 a threat of
        /// exactly 0.7 already counts as combat.
        /// </summary>
        public static float CombatThreatThreshold = 0.7f;
        /// <summary>
        /// Used only as an upper cap: a follow distance of 8 is lowered to 5, while 3 stays 3.
        /// </summary>
        public static float PeacefulFollowDistance = 5f;
        /// <summary>
        /// How long the owner must stay within OwnerMoveThreshold before a pause may begin.
        /// </summary>
        public static float StationaryInteractionSeconds = 1f;
        /// <summary>
        /// A horizontal distance that is compared squared: 0.15 becomes 0.0225, so a 0.1 step (0.01
        /// squared) does not count as moving.
        /// </summary>
        public static float OwnerMoveThreshold = 0.15f;
        /// <summary>
        /// Subtracted along the owner's flattened look, so the anchor sits this far behind the
        /// chest point.
        /// </summary>
        public static float StationaryAnchorDistance = 1.45f;
        /// <summary>
        /// Added along the look and partly cancels StationaryAnchorDistance: with the defaults the
        /// net offset is 1.45 units behind.
        /// </summary>
        public static float StationaryAnchorForwardOffset = 0f;
        /// <summary>
        /// Side-to-side gap between neighbouring slots when several of the owner's drones share the
        /// anchor.
        /// </summary>
        public static float StationaryAnchorLateralSpacing = 0.95f;
        /// <summary>
        /// Degrees the owner must turn before a not-yet-settled anchor is moved;
        /// RefreshStationaryAnchor never uses less than 1.
        /// </summary>
        public static float StationaryAnchorHeadingThreshold = 25f;
        /// <summary>
        /// RefreshStationaryAnchor raises this to at least 0.25 seconds, but the first refresh
        /// after entry uses the raw value.
        /// </summary>
        public static float StationaryAnchorRefreshInterval = 0.75f;
        public static float StationaryAnchorHeight = 0.35f;
        /// <summary>
        /// A drone within this distance of the anchor counts as settled and stops being moved.
        /// </summary>
        public static float StationarySettleRadius = 0.25f;
        /// <summary>
        /// Units per second while flying to the anchor; HoldStationaryForInteraction never uses
        /// less than 1.
        /// </summary>
        public static float StationaryMoveSpeed = 8f;
        /// <summary>
        /// The real entry limit is the larger of this and StationarySettleRadius, so with the
        /// defaults a drone more than 5 units from its anchor does not start a pause.
        /// </summary>
        public static float StationaryEntryMaxDistance = 5f;
        /// <summary>
        /// After the last combat signal, comfort waits this many seconds before it may pause again;
        /// negative values act as 0.
        /// </summary>
        public static float PostCombatComfortGraceSeconds = 2f;
        /// <summary>
        /// Owner-missing logs are spaced by this interval but never by less than 5 seconds.
        /// </summary>
        public static float OwnerMissingLogInterval = 30f;

        /// <summary>
        /// Limits DebugState to one line per drone per second.
        /// </summary>
        private static readonly Dictionary<int, float> NextLogTimeByDrone = new Dictionary<int, float>();
        /// <summary>
        /// Entries are created lazily by GetOrCreateStationaryState; nothing in this class removes
        /// them.
        /// </summary>
        private static readonly Dictionary<int, StationaryInteractionState> StationaryStates = new Dictionary<int, StationaryInteractionState>();
        /// <summary>
        /// A scratch list reused by ResolveStationarySlot, which empties it on every path out so
        /// that no drone references stay behind between calls.
        /// </summary>
        private static readonly List<EntityDrone> StationarySlotDrones = new List<EntityDrone>();

        /// <summary>
        /// Per-drone tracking of the owner's movement, the anchor and the pause flags.
        /// </summary>
        private sealed class StationaryInteractionState
        {
            public EntityAlive Owner;
            /// <summary>
            /// -1 means no owner has been paired yet, so the first GetStationaryState call always
            /// resets tracking.
            /// </summary>
            public int OwnerId = -1;
            public Vector3 LastOwnerPosition;
            public Vector3 LastOwnerLook;
            public Vector3 Anchor;
            /// <summary>
            /// The time the owner last moved past the threshold; the stationary duration is
            /// measured from here.
            /// </summary>
            public float LastMoveTime;
            /// <summary>
            /// 0 marks freshly reset tracking; the next update only records a baseline and returns.
            /// </summary>
            public float LastUpdateTime;
            public float NextStationaryLogTime;
            public float NextOwnerMissingLogTime;
            /// <summary>
            /// True from a successful entry until ReleaseStationaryPause;
            /// TryHandleStationaryIdleState acts only when this is set.
            /// </summary>
            public bool Active;
            /// <summary>
            /// Besides gating the one-off "settled" log, this freezes the anchor:
            /// RefreshStationaryAnchor does nothing while it is true.
            /// </summary>
            public bool SettledLogged;
            public int AnchorSlot;
            public int AnchorCount;
            public float NextAnchorRefreshTime;
            /// <summary>
            /// Comfort yields while Time.time is below this; RefreshCombatYieldBoundary only ever
            /// pushes it forward.
            /// </summary>
            public float CombatYieldUntil;
        }

        /// <summary>
        /// Makes Register idempotent; later calls do nothing.
        /// </summary>
        private static bool registered;

        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            DebugLog("registered enabled=" + Enabled +
                " stationaryInteractionEnabled=" + StationaryInteractionEnabled +
                " combatThreatThreshold=" + CombatThreatThreshold.ToCultureInvariantString() +
                " peacefulFollowDistance=" + PeacefulFollowDistance.ToCultureInvariantString() +
                " stationaryInteractionSeconds=" + StationaryInteractionSeconds.ToCultureInvariantString());
        }

        /// <summary>
        /// Runs ahead of the entity update and clears the focus node whenever the drone is idle in
        /// a peaceful setting; drones reserved by base logistics are left alone.
        /// </summary>
        public static void BeforeOnUpdateEntity(EntityDrone drone)
        {
            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                return;
            }

            if (!ShouldSuppressIdleViewAvoidance(drone))
            {
                return;
            }

            if (drone.focusBoxNode != null)
            {
                drone.focusBoxNode = null;
                DebugState(drone, "focus-node-cleared-prefix");
            }
        }

        /// <summary>
        /// A reserved drone has its pause released before anything else. The stationary update then
        /// runs whatever the peaceful check says, and the focus node is cleared a second time in
        /// case the update set it again.
        /// </summary>
        public static void AfterOnUpdateEntity(EntityDrone drone)
        {
            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                ReleaseStationaryPause(drone, "base-logistics-reserved");
                return;
            }
            if (StationaryInteractionEnabled)
            {
                UpdateStationaryInteractionPause(drone);
            }

            if (!ShouldSuppressIdleViewAvoidance(drone))
            {
                return;
            }

            if (drone.focusBoxNode != null)
            {
                drone.focusBoxNode = null;
                DebugState(drone, "focus-node-cleared-postfix");
            }
        }

        /// <summary>
        /// Applies the peaceful sensor tweaks after the drone systems have updated; it logs only
        /// when a value actually changed.
        /// </summary>
        public static void AfterUpdateDroneSystems(EntityDrone drone)
        {
            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                return;
            }

            if (!ShouldApplyPeacefulSensorComfort(drone))
            {
                return;
            }

            bool changed = false;
            if (drone.DebugEnemiesInRange)
            {
                drone.DebugEnemiesInRange = false;
                changed = true;
            }

            if (drone.FollowDistance > PeacefulFollowDistance)
            {
                drone.FollowDistance = PeacefulFollowDistance;
                changed = true;
            }

            if (changed)
            {
                DebugState(drone, "peaceful-sensor-comfort");
            }
        }

        /// <summary>
        /// Returns true when it has dealt with the idle state itself: it held, released because of
        /// a reservation or invalid owner or order, or yielded to combat. It returns false when
        /// disabled, blocked, not paused, during a manual heal or during a loot job. A manual heal
        /// returns false without releasing, so the pause stays active underneath.
        /// </summary>
        public static bool TryHandleStationaryIdleState(EntityDrone drone)
        {
            if (!Enabled || !StationaryInteractionEnabled || drone == null)
            {
                return false;
            }

            string behaviorBlockedReason;
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Comfort,
                    out behaviorBlockedReason))
            {
                ReleaseStationaryPause(drone, "behavior-blocked-" + behaviorBlockedReason);
                return false;
            }

            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                ReleaseStationaryPause(drone, "base-logistics-reserved");
                // Unlike the blocked case above, a reservation counts as handled.
                return true;
            }

            StationaryInteractionState state;
            // A pause can only be active if UpdateStationaryInteractionPause has entered it.
            if (!StationaryStates.TryGetValue(drone.entityId, out state) || !state.Active)
            {
                return false;
            }

            if (DTIODroneMedicRuntime.IsManualHealPriorityActive(drone))
            {
                return false;
            }

            if (DTIODroneAutoLootRuntime.IsLootJobActive(drone))
            {
                ReleaseStationaryPause(drone, "auto-loot-active");
                return false;
            }

            EntityAlive owner = drone.Owner;

            // Any order, or an owner that is null, dead or unloading, ends the pause; the call
            // still counts as handled.
            if (drone.OrderState != EntityDrone.Orders.None ||
                owner == null ||
                owner.IsDead() ||
                owner.IsMarkedForUnload())
            {
                ReleaseStationaryPause(drone, "idle-state-invalid");
                return true;
            }
            if (ShouldYieldForCombat(drone, owner, state))
            {
                ReleaseStationaryPause(drone, "idle-state-combat-threat");
                return true;
            }

            // The duration passed on runs from the owner's last recorded move, not from the start
            // of the pause.
            HoldStationaryForInteraction(drone, owner, state, Time.time - state.LastMoveTime);
            return true;
        }

        /// <summary>
        /// Only idle drones get their view-avoidance focus node suppressed, and only in the
        /// peaceful case.
        /// </summary>
        private static bool ShouldSuppressIdleViewAvoidance(EntityDrone drone)
        {
            return ShouldApplyPeacefulSensorComfort(drone) &&
                drone.state == EntityDrone.State.Idle;
        }

        /// <summary>
        /// Peaceful means comfort is enabled and allowed by the coordinator, the drone is not in a
        /// busy state, the owner is a live EntityPlayerLocal, and its threat is below the
        /// threshold. Any other owner type fails the cast and yields false.
        /// </summary>
        private static bool ShouldApplyPeacefulSensorComfort(EntityDrone drone)
        {
            string behaviorBlockedReason;
            if (!Enabled ||
                !DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Comfort,
                    out behaviorBlockedReason))
            {
                return false;
            }

            // Preserve follow, combat, heal, repair and stuck responsibilities.
            if (drone.state == EntityDrone.State.Following ||
                drone.state == EntityDrone.State.Attacking ||
                drone.state == EntityDrone.State.Healing ||
                drone.state == EntityDrone.State.Repairing ||
                drone.state == EntityDrone.State.Stuck)
            {
                return false;
            }

            EntityPlayerLocal owner = drone.Owner as EntityPlayerLocal;
            if (owner == null || owner.IsDead() || owner.IsMarkedForUnload())
            {
                return false;
            }

            return !IsCombatMusicThreat(owner);
        }

        /// <summary>
        /// Server-only state machine that watches the owner's horizontal movement and starts, holds
        /// or ends the pause. The gates run in order: coordinator, base logistics, medic,
        /// auto-loot, orders and drone state, owner validity, owner movement, combat grace, time
        /// threshold and entry distance.
        /// </summary>
        private static void UpdateStationaryInteractionPause(EntityDrone drone)
        {
            if (!Enabled || !StationaryInteractionEnabled || drone == null || drone.IsDead() || drone.IsMarkedForUnload())
            {
                return;
            }

            if (!IsServerAuthority())
            {
                return;
            }

            // The state is created even when a later gate returns, so the combat boundary below
            // always has somewhere to be stored.
            StationaryInteractionState state = GetOrCreateStationaryState(drone);
            // Refreshed before the coordinator gate so the combat grace window keeps extending
            // even while comfort is blocked.
            RefreshCombatYieldBoundary(drone, drone.Owner, state);
            string behaviorBlockedReason;
            if (DTIODroneBehaviorCoordinator.EnforceDamageShutdown(drone, "comfort-update") ||
                !DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Comfort,
                    out behaviorBlockedReason))
            {
                ReleaseStationaryPause(drone, "behavior-blocked");
                return;
            }
            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                ReleaseStationaryPause(drone, "base-logistics-reserved");
                return;
            }

            // During a manual heal the pause is neither held nor released, so it resumes unchanged
            // afterwards.
            if (DTIODroneMedicRuntime.IsManualHealPriorityActive(drone))
            {
                return;
            }

            // While auto-loot pauses interaction, an active pause keeps being held but a new one
            // is never started, and owner movement is not checked.
            if (DTIODroneAutoLootRuntime.IsInteractionPaused(drone))
            {
                StationaryInteractionState interactionState;
                if (StationaryStates.TryGetValue(drone.entityId, out interactionState) &&
                    interactionState.Active)
                {
                    HoldStationaryForInteraction(
                        drone,
                        drone.Owner,
                        interactionState,
                        Time.time - interactionState.LastMoveTime);
                }
                return;
            }

            if (DTIODroneAutoLootRuntime.IsLootJobActive(drone))
            {
                ReleaseStationaryPause(drone, "auto-loot-active");
                return;
            }

            // The state always exists at this point because it was created above.
            bool wasActive = StationaryStates.TryGetValue(drone.entityId, out state) && state.Active;

            // Never touch tether, combat, healing, repair, or stuck handling.
            if (drone.OrderState != EntityDrone.Orders.None ||
                drone.state == EntityDrone.State.Attacking ||
                drone.state == EntityDrone.State.Repairing ||
                drone.state == EntityDrone.State.Stuck)
            {
                ReleaseStationaryPause(drone, "state-or-order");
                return;
            }
            // While healing, an active pause keeps its lease but is not held in place, and it
            // stays marked active.
            if (drone.state == EntityDrone.State.Healing)
            {
                if (wasActive)
                {
                    DTIODroneInteractionLeaseRuntime.AcquireOrRefreshServer(drone, "gameplay-heal");
                }
                return;
            }

            EntityAlive owner = drone.Owner;
            if (!CanOwnStationaryInteraction(owner))
            {
                return;
            }
            // Logged at a throttled rate, since a missing owner can last for many updates.
            if (owner == null)
            {
                LogOwnerMissingThrottled(drone, "owner-null");
                ReleaseStationaryPause(drone, "owner-missing");
                return;
            }
            if (owner.IsDead() || owner.IsMarkedForUnload())
            {
                ReleaseStationaryPause(drone, "owner-invalid");
                return;
            }

            // Pairing with a different owner resets the tracking, so the stationary timer starts
            // over for the new owner.
            state = GetStationaryState(drone, owner);
            float now = Time.time;
            Vector3 ownerPosition = owner.position;
            // Taking the baseline first means a pause cannot start in the same update that began
            // tracking.
            if (state.LastUpdateTime <= 0f)
            {
                state.LastOwnerPosition = ownerPosition;
                state.LastMoveTime = now;
                state.LastUpdateTime = now;
                return;
            }

            float thresholdSqr = OwnerMoveThreshold * OwnerMoveThreshold;
            Vector3 ownerDelta = ownerPosition - state.LastOwnerPosition;
            // Vertical movement is ignored, so only walking or sliding sideways restarts the
            // timer.
            ownerDelta.y = 0f;
            bool ownerMoved = ownerDelta.sqrMagnitude > thresholdSqr;
            state.LastUpdateTime = now;

            // Movement moves the baseline and restarts the timer; the pause is released only if
            // one was running.
            if (ownerMoved)
            {
                state.LastOwnerPosition = ownerPosition;
                state.LastMoveTime = now;
                if (state.Active)
                {
                    ReleaseStationaryPause(drone, "owner-moved");
                }
                return;
            }

            if (ShouldYieldForCombat(drone, owner, state))
            {
                // An idle drone is released too even when no pause is active, which lets
                // ReleaseStationaryPause send it back to Following.
                if (state.Active || drone.state == EntityDrone.State.Idle)
                {
                    ReleaseStationaryPause(drone, "combat-threat");
                }
                return;
            }

            float stationarySeconds = now - state.LastMoveTime;

            // Example: the owner stops at t=10 with a 1 second threshold; at t=10.5 nothing
            // happens, and from t=11.0 entry is tried.
            if (!state.Active && stationarySeconds < StationaryInteractionSeconds)
            {
                return;
            }

            if (!state.Active)
            {
                // The anchor and slot are fixed at entry; afterwards only RefreshStationaryAnchor
                // may move them.
                state.Anchor = ResolveStationaryAnchor(drone, owner, out state.AnchorSlot, out state.AnchorCount);
                float entryDistance = Vector3.Distance(drone.position, state.Anchor);
                // A drone that is too far away logs (throttled) and tries again next update,
                // because the timer keeps running.
                if (entryDistance > Mathf.Max(StationarySettleRadius, StationaryEntryMaxDistance))
                {
                    DebugStationaryThrottled(drone, owner, "stationary-entry-too-far", stationarySeconds, state.Anchor, entryDistance);
                    return;
                }
                state.Active = true;
                state.SettledLogged = false;
                // The lease is taken, the drone is forced to Idle, and the look baseline and
                // refresh time are set, all before the first hold below.
                DTIODroneInteractionLeaseRuntime.AcquireOrRefreshServer(drone, "stationary-threshold");
                SynchronizeStationaryIdleOnEnter(drone);
                state.LastOwnerLook = ResolveHorizontalLook(owner);
                state.NextAnchorRefreshTime = now + StationaryAnchorRefreshInterval;
                LogDedicatedInteractionTransition(
                    drone,
                    owner,
                    "enter",
                    "stationary-threshold",
                    stationarySeconds,
                    state.Anchor,
                    Vector3.Distance(drone.position, state.Anchor));
                DebugStationary(drone, owner, "stationary-pause-enter", stationarySeconds, state.Anchor);
            }

            // Runs on the entry update and on every later update while the pause stays active.
            HoldStationaryForInteraction(drone, owner, state, stationarySeconds);
        }

        /// <summary>
        /// Passes true for the transition flag, which the other callers pass only as the current
        /// server authority; the call is skipped off the server anyway.
        /// </summary>
        private static void SynchronizeStationaryIdleOnEnter(EntityDrone drone)
        {
            if (drone == null || !IsServerAuthority())
            {
                return;
            }

            DTIODroneBehaviorCoordinator.TryTransitionState(
                drone,
                DTIODroneBehaviorOwner.Comfort,
                EntityDrone.State.Idle,
                true,
                "comfort-enter-idle");
        }

        /// <summary>
        /// Resets tracking when either the owner's id or its object reference changes. An active
        /// pause loses its lease here, but no release is logged and the drone's state is not
        /// changed.
        /// </summary>
        private static StationaryInteractionState GetStationaryState(EntityDrone drone, EntityAlive owner)
        {
            StationaryInteractionState state = GetOrCreateStationaryState(drone);
            if (state.OwnerId != owner.entityId || state.Owner != owner)
            {
                if (state.Active)
                {
                    DTIODroneInteractionLeaseRuntime.ReleaseServer(drone, "owner-pair-changed");
                }
                state.OwnerId = owner.entityId;
                state.Owner = owner;
                // Zero sends the next update into the baseline branch of
                // UpdateStationaryInteractionPause.
                state.LastUpdateTime = 0f;
                state.LastMoveTime = Time.time;
                state.LastOwnerPosition = owner.position;
                state.Active = false;
                state.SettledLogged = false;
                state.NextOwnerMissingLogTime = 0f;
                LogDedicatedInteractionTransition(
                    drone,
                    owner,
                    "tracking",
                    "owner-pair",
                    0f,
                    Vector3.zero,
                    -1f);
            }

            return state;
        }

        /// <summary>
        /// Returns the single shared state object for this drone id, so the callers all see the
        /// same changes.
        /// </summary>
        private static StationaryInteractionState GetOrCreateStationaryState(EntityDrone drone)
        {
            StationaryInteractionState state;
            if (!StationaryStates.TryGetValue(drone.entityId, out state))
            {
                state = new StationaryInteractionState();
                StationaryStates[drone.entityId] = state;
            }

            return state;
        }

        /// <summary>
        /// Holds the drone at its anchor for one update. It gives way to medical states, refreshes
        /// the lease, makes sure the drone is Idle, clears its path and then either flies it toward
        /// the anchor or settles it facing the owner. Any exception is logged and ends the pause.
        /// </summary>
        private static void HoldStationaryForInteraction(
            EntityDrone drone,
            EntityAlive owner,
            StationaryInteractionState state,
            float stationarySeconds)
        {
            if (DTIODroneBehaviorCoordinator.IsMedicalStateActive(drone))
            {
                DTIODroneBehaviorCoordinator.YieldInteractionStateHold(
                    drone,
                    "comfort-hold-medical-priority");
                return;
            }

            try
            {
                DTIODroneInteractionLeaseRuntime.AcquireOrRefreshServer(drone, "stationary-hold");

                // If the coordinator refuses the Idle transition, this update is skipped but the
                // pause stays active and is tried again next time.
                if (drone.state != EntityDrone.State.Idle &&
                    !DTIODroneBehaviorCoordinator.TryTransitionState(
                        drone,
                        DTIODroneBehaviorOwner.Comfort,
                        EntityDrone.State.Idle,
                        IsServerAuthority(),
                        "comfort-hold"))
                {
                    return;
                }
                // Clearing the path stops normal pathing from dragging the drone away from the
                // anchor.
                drone.clearCurrentPath();

                RefreshStationaryAnchor(drone, owner, state);

                Vector3 dronePosition = drone.position;
                float anchorDistance = Vector3.Distance(dronePosition, state.Anchor);
                if (anchorDistance > StationarySettleRadius)
                {
                    // Noclip lets the drone fly straight to the anchor. Per-frame step example:
                    // speed 8 with deltaTime 0.02 gives 0.16 units, so 5 units takes about 31
                    // frames.
                    drone.setNoClip(true);
                    Vector3 nextPosition = Vector3.MoveTowards(
                        dronePosition,
                        state.Anchor,
                        Mathf.Max(1f, StationaryMoveSpeed) * Time.deltaTime);
                    drone.SetPosition(nextPosition, true);
                    // Faces the owner's chest from the new position rather than the old one.
                    drone.RotateTo((owner.getChestPosition() - nextPosition).normalized);
                    DebugStationaryThrottled(drone, owner, "stationary-pause-settling", stationarySeconds, state.Anchor, anchorDistance);
                    return;
                }

                // Once within the settle radius, the drone is handed back to the collision tuner.
                DTIODroneCollisionTuner.RestoreDrone(drone, "stationary-interaction-pause");

                drone.RotateTo((owner.getChestPosition() - dronePosition).normalized);

                if (!state.SettledLogged)
                {
                    // Rebasing the owner position at settle means any drift below the threshold
                    // during the approach does not later count as a move.
                    state.LastOwnerPosition = owner.position;
                    state.SettledLogged = true;
                    LogDedicatedInteractionTransition(
                        drone,
                        owner,
                        "settled",
                        "anchor-reached",
                        stationarySeconds,
                        state.Anchor,
                        anchorDistance);
                }
                DebugStationaryThrottled(drone, owner, "stationary-pause-hold", stationarySeconds, state.Anchor, anchorDistance);
            }
            catch (Exception exception)
            {
                DebugLog("stationary pause failed drone=" + drone.entityId + " error=" + exception.Message);
                ReleaseStationaryPause(drone, "exception");
            }
        }

        /// <summary>
        /// Always drops the lease, even when no pause is active. An active pause is logged and
        /// cleared. Then, if the drone has no order and is not in a busy state (Idle included), it
        /// is asked to return to Following. Exceptions from that transition are swallowed, so a
        /// release never throws from here.
        /// </summary>
        private static void ReleaseStationaryPause(EntityDrone drone, string reason)
        {
            if (drone == null)
            {
                return;
            }

            DTIODroneInteractionLeaseRuntime.ReleaseServer(drone, reason);

            StationaryInteractionState state;
            if (StationaryStates.TryGetValue(drone.entityId, out state) && state.Active)
            {
                EntityAlive owner = drone.Owner;
                // Clamped so a LastMoveTime later than now does not produce a negative duration in
                // the log.
                float stationarySeconds = Mathf.Max(0f, Time.time - state.LastMoveTime);
                float anchorDistance = Vector3.Distance(drone.position, state.Anchor);
                LogDedicatedInteractionTransition(
                    drone,
                    owner,
                    "release",
                    reason,
                    stationarySeconds,
                    state.Anchor,
                    anchorDistance);
                state.Active = false;
                state.SettledLogged = false;
                DebugStationary(drone, owner, "stationary-pause-release-" + reason, 0f, state.Anchor);
            }

            if (drone.OrderState == EntityDrone.Orders.None &&
                drone.state != EntityDrone.State.Following &&
                drone.state != EntityDrone.State.Attacking &&
                drone.state != EntityDrone.State.Healing &&
                drone.state != EntityDrone.State.Repairing &&
                drone.state != EntityDrone.State.Stuck)
            {
                try
                {
                    if (DTIODroneBehaviorCoordinator.TryTransitionState(
                            drone,
                            DTIODroneBehaviorOwner.Comfort,
                            EntityDrone.State.Following,
                            IsServerAuthority(),
                            "comfort-release-" + reason))
                    {
                        // Only after a successful switch are noclip turned on and the old path
                        // cleared.
                        drone.setNoClip(true);
                        drone.clearCurrentPath();
                    }
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Places the anchor behind and above the owner's chest along the flattened look. When
        /// several drones share the owner, each is spread sideways by its slot.
        /// </summary>
        private static Vector3 ResolveStationaryAnchor(
            EntityDrone drone,
            EntityAlive owner,
            out int anchorSlot,
            out int anchorCount)
        {
            Vector3 look = ResolveHorizontalLook(owner);
            // Cross(up, look) points to the owner's right: for look (0,0,1) it is (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, look).normalized;
            Vector3 baseAnchor = owner.getChestPosition() -
                (look * StationaryAnchorDistance) +
                (look * StationaryAnchorForwardOffset) +
                (Vector3.up * StationaryAnchorHeight);

            ResolveStationarySlot(drone, owner, out anchorSlot, out anchorCount);
            if (anchorCount <= 1)
            {
                anchorSlot = 0;
                anchorCount = 1;
                return baseAnchor;
            }

            // Centres the row on the base anchor: with 3 drones the slots 0,1,2 become -1,0,1
            // times 0.95, and with 2 drones they become ±0.5 times 0.95, which is ±0.475.
            float slotOffset = anchorSlot - ((anchorCount - 1) * 0.5f);
            return baseAnchor + (right * slotOffset * StationaryAnchorLateralSpacing);
        }

        /// <summary>
        /// Recomputes the anchor at most once per interval, and only until the drone settles. The
        /// new anchor is kept only when the owner has turned far enough or the slot group changed.
        /// Example: a 30° turn against the 25° threshold moves the anchor, while a 20° turn keeps
        /// it.
        /// </summary>
        private static void RefreshStationaryAnchor(
            EntityDrone drone,
            EntityAlive owner,
            StationaryInteractionState state)
        {
            if (state.SettledLogged)
            {
                return;
            }

            float now = Time.time;
            if (now < state.NextAnchorRefreshTime)
            {
                return;
            }
            state.NextAnchorRefreshTime = now + Mathf.Max(0.25f, StationaryAnchorRefreshInterval);

            Vector3 currentLook = ResolveHorizontalLook(owner);
            int slot;
            int count;
            Vector3 nextAnchor = ResolveStationaryAnchor(drone, owner, out slot, out count);
            // A near-zero stored look counts as a heading change, so a state without a look
            // baseline always takes the new anchor.
            bool headingChanged = state.LastOwnerLook.sqrMagnitude < 0.001f ||
                Vector3.Angle(state.LastOwnerLook, currentLook) >= Mathf.Max(1f, StationaryAnchorHeadingThreshold);
            bool groupChanged = slot != state.AnchorSlot || count != state.AnchorCount;
            if (!headingChanged && !groupChanged)
            {
                return;
            }

            state.Anchor = nextAnchor;
            state.AnchorSlot = slot;
            state.AnchorCount = count;
            state.LastOwnerLook = currentLook;
            // Clearing this lets the drone fly to the new anchor and log "settled" again.
            state.SettledLogged = false;
        }

        /// <summary>
        /// Returns a unit horizontal direction. If the look vector is almost vertical, for example
        /// looking straight down, it falls back to the transform's forward and then to world
        /// forward.
        /// </summary>
        private static Vector3 ResolveHorizontalLook(EntityAlive owner)
        {
            Vector3 look = owner != null ? owner.GetLookVector() : Vector3.forward;
            look.y = 0f;
            if (look.sqrMagnitude < 0.001f && owner != null && owner.transform != null)
            {
                look = owner.transform.forward;
                look.y = 0f;
            }

            return look.sqrMagnitude > 0.001f ? look.normalized : Vector3.forward;
        }

        /// <summary>
        /// Numbers the owner's order-free active drones that the coordinator allows, and sorts them
        /// by entityId so each drone gets the same slot whatever the list order. Example: ids 40,
        /// 12 and 27 sort to 12, 27, 40, so drone 27 gets slot 1 of 3. A lone drone, or one not
        /// found in the list, gets slot 0 of 1.
        /// </summary>
        private static void ResolveStationarySlot(EntityDrone drone, EntityAlive owner, out int anchorSlot, out int anchorCount)
        {
            anchorSlot = 0;
            anchorCount = 1;
            StationarySlotDrones.Clear();

            DroneManager manager = DroneManager.Instance;
            List<EntityDrone> activeDrones = manager != null ? manager.dronesActive : null;
            if (activeDrones != null)
            {
                for (int index = 0; index < activeDrones.Count; index++)
                {
                    EntityDrone candidate = activeDrones[index];
                    if (candidate != null &&
                        DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(candidate) &&
                        candidate.belongsPlayerId == owner.entityId &&
                        candidate.OrderState == EntityDrone.Orders.None)
                    {
                        StationarySlotDrones.Add(candidate);
                    }
                }
            }

            if (StationarySlotDrones.Count <= 1)
            {
                StationarySlotDrones.Clear();
                return;
            }

            StationarySlotDrones.Sort(delegate(EntityDrone a, EntityDrone b)
            {
                return a.entityId.CompareTo(b.entityId);
            });

            anchorCount = StationarySlotDrones.Count;
            bool foundSelf = false;
            for (int index = 0; index < StationarySlotDrones.Count; index++)
            {
                EntityDrone candidate = StationarySlotDrones[index];
                // Matching by id as well as by reference still finds the drone if a different
                // object with the same id is in the list.
                if (candidate == drone || candidate.entityId == drone.entityId)
                {
                    anchorSlot = index;
                    foundSelf = true;
                    break;
                }
            }

            StationarySlotDrones.Clear();
            if (!foundSelf)
            {
                anchorSlot = 0;
                anchorCount = 1;
            }
        }

        /// <summary>
        /// A missing ThreatLevel or any exception while reading it counts as no threat.
        /// </summary>
        private static bool IsCombatMusicThreat(EntityPlayerLocal owner)
        {
            try
            {
                return owner != null && owner.ThreatLevel != null && owner.ThreatLevel.Numeric >= CombatThreatThreshold;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// The owner's threat counts on every side. The drone's busy states and live attack or
        /// revenge targets are checked only on the server, so a client sees combat only through the
        /// threat level.
        /// </summary>
        private static bool IsCombatOwnershipActive(EntityDrone drone, EntityAlive owner)
        {
            if (IsCombatMusicThreat(owner as EntityPlayerLocal))
            {
                return true;
            }

            if (!IsServerAuthority() || drone == null)
            {
                return false;
            }

            EntityDrone.State state = drone.GetState();
            if (state == EntityDrone.State.Attacking ||
                state == EntityDrone.State.Healing ||
                state == EntityDrone.State.Repairing ||
                state == EntityDrone.State.Stuck)
            {
                return true;
            }

            return IsLiveCombatTarget(drone.GetAttackTarget()) ||
                IsLiveCombatTarget(drone.GetRevengeTarget());
        }

        /// <summary>
        /// True during the grace window: if combat was last seen at t=20 with a 2 second grace,
        /// comfort yields until t=22.
        /// </summary>
        private static bool ShouldYieldForCombat(EntityDrone drone, EntityAlive owner, StationaryInteractionState state)
        {
            RefreshCombatYieldBoundary(drone, owner, state);
            return Time.time < state.CombatYieldUntil;
        }

        /// <summary>
        /// Pushes CombatYieldUntil forward whenever a combat or raid fleet directive or any combat
        /// ownership is seen. Without a signal the value is left alone, so the window simply runs
        /// out.
        /// </summary>
        private static void RefreshCombatYieldBoundary(
            EntityDrone drone,
            EntityAlive owner,
            StationaryInteractionState state)
        {
            if (state == null)
            {
                return;
            }

            DTIOFleetDirective coordinatedDirective;
            // Any live combat-family directive means comfort must yield. The grace
            // extension keeps stationary comfort from restarting immediately.
            if ((drone != null &&
                    DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out coordinatedDirective) &&
                    coordinatedDirective != null &&
                    (coordinatedDirective.Family == DTIOFleetTaskFamily.Combat ||
                        coordinatedDirective.Family == DTIOFleetTaskFamily.Raid)) ||
                IsCombatOwnershipActive(drone, owner))
            {
                state.CombatYieldUntil =
                    Time.time + Mathf.Max(0f, PostCombatComfortGraceSeconds);
            }
        }

        /// <summary>
        /// Null, dead and unloading targets do not count as combat.
        /// </summary>
        private static bool IsLiveCombatTarget(EntityAlive target)
        {
            return target != null && !target.IsDead() && !target.IsMarkedForUnload();
        }

        /// <summary>
        /// The next-log time is stored before the message is built, so an exception while
        /// formatting still keeps the throttle.
        /// </summary>
        private static void DebugState(EntityDrone drone, string reason)
        {
            if (!DebugLogEnabled || drone == null)
            {
                return;
            }

            float now = Time.time;
            float nextLogTime;
            if (NextLogTimeByDrone.TryGetValue(drone.entityId, out nextLogTime) && now < nextLogTime)
            {
                return;
            }

            NextLogTimeByDrone[drone.entityId] = now + 1f;
            EntityPlayerLocal owner = drone.Owner as EntityPlayerLocal;
            float threat = -1f;
            string category = "<none>";
            if (owner != null && owner.ThreatLevel != null)
            {
                threat = owner.ThreatLevel.Numeric;
                category = owner.ThreatLevel.Category.ToString();
            }

            DebugLog("comfort applied reason=" + reason +
                " drone=" + drone.entityId +
                " owner=" + (owner != null ? owner.entityId : -1) +
                " state=" + drone.state +
                " order=" + drone.OrderState +
                " threat=" + threat.ToCultureInvariantString() +
                " category=" + category +
                " debugEnemies=" + drone.DebugEnemiesInRange +
                " followDistance=" + drone.FollowDistance.ToCultureInvariantString() +
                " focusNode=" + (drone.focusBoxNode != null));
        }

        /// <summary>
        /// Limited to one line every 2 seconds per drone through its state; a drone without a state
        /// logs every time.
        /// </summary>
        private static void DebugStationaryThrottled(
            EntityDrone drone,
            EntityAlive owner,
            string reason,
            float stationarySeconds,
            Vector3 anchor,
            float distance)
        {
            float now = Time.time;
            StationaryInteractionState state;
            if (drone != null && StationaryStates.TryGetValue(drone.entityId, out state))
            {
                if (now < state.NextStationaryLogTime)
                {
                    return;
                }
                state.NextStationaryLogTime = now + 2f;
            }

            DebugStationary(drone, owner, reason, stationarySeconds, anchor, distance);
        }

        /// <summary>
        /// A distance of -1 in the output means no distance was given.
        /// </summary>
        private static void DebugStationary(
            EntityDrone drone,
            EntityAlive owner,
            string reason,
            float stationarySeconds,
            Vector3 anchor,
            float distance = -1f)
        {
            if (!DebugLogEnabled || drone == null)
            {
                return;
            }

            float threat = -1f;
            string category = "<none>";
            EntityPlayerLocal localOwner = owner as EntityPlayerLocal;
            if (localOwner != null && localOwner.ThreatLevel != null)
            {
                threat = localOwner.ThreatLevel.Numeric;
                category = localOwner.ThreatLevel.Category.ToString();
            }

            DebugLog("stationary interaction reason=" + reason +
                " drone=" + drone.entityId +
                " owner=" + (owner != null ? owner.entityId : -1) +
                " state=" + drone.state +
                " order=" + drone.OrderState +
                " stationarySeconds=" + stationarySeconds.ToCultureInvariantString() +
                " distance=" + distance.ToCultureInvariantString() +
                " threat=" + threat.ToCultureInvariantString() +
                " category=" + category +
                " anchor=" + FormatVector(anchor));
        }

        /// <summary>
        /// Creates the state if needed so the throttle time has somewhere to live; the interval is
        /// never shorter than 5 seconds.
        /// </summary>
        private static void LogOwnerMissingThrottled(EntityDrone drone, string reason)
        {
            if (!IsServerAuthority() || drone == null)
            {
                return;
            }

            StationaryInteractionState state = GetOrCreateStationaryState(drone);
            float now = Time.time;
            if (now < state.NextOwnerMissingLogTime)
            {
                return;
            }

            state.NextOwnerMissingLogTime =
                now + Mathf.Max(5f, OwnerMissingLogInterval);
            LogDedicatedInteractionTransition(
                drone,
                null,
                "owner-missing",
                reason,
                0f,
                Vector3.zero,
                -1f);
        }

        /// <summary>
        /// Missing connection manager means no authority, so every server-only path stays inactive.
        /// </summary>
        private static bool IsServerAuthority()
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connectionManager != null && connectionManager.IsServer;
        }

        private static bool CanOwnStationaryInteraction(EntityAlive owner)
        {
            return IsServerAuthority();
        }

        /// <summary>
        /// Writes to DTIOLog.DedicatedInteraction whether or not DebugLogEnabled is set, but only
        /// where this side is the server.
        /// </summary>
        private static void LogDedicatedInteractionTransition(
            EntityDrone drone,
            EntityAlive owner,
            string phase,
            string reason,
            float stationarySeconds,
            Vector3 anchor,
            float distance)
        {
            if (!IsServerAuthority() || drone == null)
            {
                return;
            }

            UnityEngine.BoxCollider interactionCollider = drone.interactionCollider;
            EntityAlive attackTarget = drone.GetAttackTarget();
            EntityAlive revengeTarget = drone.GetRevengeTarget();
            // The tracking and owner-missing phases are called with Vector3.zero, so the anchor is
            // printed as pending instead.
            bool hasAnchor = phase != "tracking" && phase != "owner-missing";
            StationaryInteractionState state;
            // A drone without a state reports slot 0/0.
            int anchorSlot = StationaryStates.TryGetValue(drone.entityId, out state) ? state.AnchorSlot : 0;
            int anchorCount = state != null ? state.AnchorCount : 0;
            DTIOLog.DedicatedInteraction(
                phase,
                "side=" +
                (GameManager.IsDedicatedServer ? "dedicated-server" : "host-server") +
                " drone=" + drone.entityId +
                " owner=" + (owner != null ? owner.entityId : -1) +
                " ownerType=" + (owner != null ? owner.GetType().Name : "<null>") +
                " remote=" + (owner != null && owner.isEntityRemote) +
                " state=" + drone.state +
                " order=" + drone.OrderState +
                " stationarySeconds=" + stationarySeconds.ToCultureInvariantString() +
                " dronePos=" + FormatVector(drone.position) +
                " ownerPos=" + (owner != null ? FormatVector(owner.position) : "<none>") +
                " anchor=" + (hasAnchor ? FormatVector(anchor) : "<pending>") +
                " anchorSlot=" + anchorSlot + "/" + anchorCount +
                " distance=" + distance.ToCultureInvariantString() +
                " colliderEnabled=" + (interactionCollider != null && interactionCollider.enabled) +
                " colliderTrigger=" + (interactionCollider != null && interactionCollider.isTrigger) +
                " attackTarget=" + (attackTarget != null ? attackTarget.entityId : -1) +
                " revengeTarget=" + (revengeTarget != null ? revengeTarget.entityId : -1) +
                " reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Each component goes through ToCultureInvariantString, so the text does not depend on the
        /// current culture.
        /// </summary>
        private static string FormatVector(Vector3 v)
        {
            return "(" + v.x.ToCultureInvariantString() +
                "," + v.y.ToCultureInvariantString() +
                "," + v.z.ToCultureInvariantString() + ")";
        }

        /// <summary>
        /// Every message is prefixed with this runtime's tag, and a null message is logged as empty
        /// text.
        /// </summary>
        private static void DebugLog(string message)
        {
            if (DebugLogEnabled)
            {
                DTIOLog.Out("[DTIO.DroneComfort] " + (message ?? string.Empty));
            }
        }
    }
}
