/*
 * Moves drones that follow their owner by keeping at most one session per drone entity id. Each
 * session holds a motion-and-collision authority token and is advanced at about 30 Hz by
 * StepContinuousSessions. TryHandleFollowState and TryApplyCombatFollow run a chain of ownership
 * checks and release the session whenever another system holds the drone; otherwise they call
 * ApplyDirectFollow, which refreshes a matching session or replaces it. Each step revalidates the
 * session, computes a point behind and beside the owner (or a group slot), swaps in a ray-probed
 * anchor for companion sessions, then slides the drone toward it with no-clip. Release and
 * ReleaseSession remove the session and hand its token back.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Applies player-following motion when no manual order has taken priority.
    /// Each following drone holds a continuous session that is stepped at a fixed
    /// cadence, moving the drone directly towards a probed anchor near its owner.
    /// </summary>
    public static class DTIODroneDirectFollowRuntime
    {
        /// <summary>
        /// Tag appended to the authorize and release log lines so that entries from this runtime
        /// can be matched together.
        /// </summary>
        internal const string EvidenceSession = "DTIO-DIRECT-FOLLOW-ANCHOR-PROBE-1.1.83-20260731";

        /// <summary>
        /// Global switch. When false, TryHandleFollowState releases and returns false,
        /// TryApplyCombatFollow does nothing, and every live session fails validation on its next
        /// step.
        /// </summary>
        public static bool Enabled = true;
        /// <summary>
        /// Gates DebugLog and DebugSummary only; Warn always logs.
        /// </summary>
        public static bool DebugLogEnabled = false;
        /// <summary>
        /// When true, group slot positions are used even if only one drone follows the owner.
        /// </summary>
        public static bool UseVanillaGroupPositions = false;

        /// <summary>
        /// Horizontal distance behind the owner's chest for the default target. It is also the ray
        /// length around the owner's head in the probes, and the distance passed to
        /// GetGroupPositions.
        /// </summary>
        public static float FollowDistance = 2.2f;
        /// <summary>
        /// Sideways shift to the owner's right; it is applied only when the target is not a group
        /// slot.
        /// </summary>
        public static float SideOffset = 0.55f;
        /// <summary>
        /// Lift above the chest for companion and pending-regroup sessions. The low-ceiling probe
        /// band uses at most 0.4 of it.
        /// </summary>
        public static float HeightOffset = 0.75f;
        /// <summary>
        /// Lift used for combat-follow sessions and for combat recovery anchors.
        /// </summary>
        public static float CombatHeightOffset = 0.35f;
        /// <summary>
        /// Each step moves at most max(0.25, MaxSpeed) * elapsed. At 14 and a 1/30 s step that is
        /// about 0.47 m.
        /// </summary>
        public static float MaxSpeed = 14f;
        // The session is a lifecycle reservation; only a deadline turns it into
        // one motion tick.
        private const float ContinuousStepInterval = 1f / 30f;
        /// <summary>
        /// Caps the elapsed time of one step, so a long frame gap moves the drone at most MaxSpeed
        /// * 0.1 = 1.4 m at once.
        /// </summary>
        private const float MaxContinuousStepSeconds = 0.1f;
        /// <summary>
        /// Rays per probe band, spread evenly around the up axis: 360 / 12 = 30 degrees apart.
        /// </summary>
        private const int FollowProbeRayCount = 12;
        /// <summary>
        /// After a session probes, whether or not it finds an anchor, it reuses its cached result
        /// or holds for this long.
        /// </summary>
        private const float FollowProbeCooldownSeconds = 0.75f;
        /// <summary>
        /// Minimum spacing between any two probes across all sessions. A session that hits this
        /// spacing reuses its cache or holds still.
        /// </summary>
        private const float FollowProbeGlobalSpacingSeconds = 0.02f;
        /// <summary>
        /// Lift of the overhead band centre above the owner's head.
        /// </summary>
        private const float FollowProbeHeadLift = 0.35f;
        /// <summary>
        /// Upper limit on the low-ceiling band lift above the chest.
        /// </summary>
        private const float FollowProbeLowCeilingLift = 0.4f;
        /// <summary>
        /// A ray whose usable travel is shorter than this gives no candidate.
        /// </summary>
        private const float FollowProbeMinimumTravel = 0.7f;
        /// <summary>
        /// Distance kept back from the measured clear distance, so candidates do not sit against a
        /// surface.
        /// </summary>
        private const float FollowProbeSurfaceInset = 0.48f;
        /// <summary>
        /// Weight of the score penalty for directions in front of the owner's look.
        /// </summary>
        private const float FollowProbeFrontPenalty = 4f;
        /// <summary>
        /// TryCaptureCombatEntryAnchor refuses sessions that have existed for less than this.
        /// </summary>
        private const float CombatEntryAnchorMinimumFollowSeconds = 1.5f;
        /// <summary>
        /// TryCaptureCombatEntryAnchor refuses cached probes older than this.
        /// </summary>
        private const float CombatEntryAnchorMaximumAgeSeconds = 1f;

        /// <summary>
        /// Earliest Time.time at which DebugSummary may log again.
        /// </summary>
        private static float nextSummaryTime = 0f;
        /// <summary>
        /// Shared probe gate, read and advanced by ResolveProbedFollowTarget and reset by Clear.
        /// </summary>
        private static float nextFollowProbeAt = 0f;
        /// <summary>
        /// Steps since the last summary. It still counts while debug logging is off and is reset
        /// only when a summary is written.
        /// </summary>
        private static int handledSinceSummary = 0;
        /// <summary>
        /// Scratch list reused by GetFollowSlotIndex. It is cleared before every return so it never
        /// holds drones between calls.
        /// </summary>
        private static readonly List<EntityDrone> followSlotDrones = new List<EntityDrone>();
        /// <summary>
        /// Live sessions keyed by drone entityId. ApplyDirectFollow replaces an entry, so a drone
        /// never has two sessions.
        /// </summary>
        private static readonly Dictionary<int, ContinuousFollowSession> Sessions =
            new Dictionary<int, ContinuousFollowSession>();
        /// <summary>
        /// Snapshot of session keys taken each tick, so ReleaseSession can remove entries while the
        /// loop runs.
        /// </summary>
        private static readonly List<int> ActiveSessionIds = new List<int>();

        /// <summary>
        /// Per-drone state for one continuous follow: who is followed, under which token and task
        /// identity, when the next step is due, and the last probe result.
        /// </summary>
        private sealed class ContinuousFollowSession
        {
            internal EntityDrone Drone;
            internal EntityAlive Owner;
            internal DTIODroneAuthorityToken Token;
            internal string StateName;
            internal float HeightOffset;
            internal readonly DTIOFleetTaskFamily ExecutionFamily;
            internal readonly string ExecutionTask;
            internal readonly DTIODroneBehaviorOwner BehaviorOwner;
            internal readonly ContinuousFollowKind Kind;
            internal bool UseGroupPosition;
            internal int FollowSlotIndex;
            /// <summary>
            /// Time of the previous step. StepContinuousSession uses it to compute elapsed, which
            /// is then clamped.
            /// </summary>
            internal float LastStepAt;
            internal float NextStepAt;
            /// <summary>
            /// Starts at -1 so the first step is never skipped as a same-frame repeat.
            /// </summary>
            internal int LastStepFrame = -1;
            /// <summary>
            /// True only while ProbedTarget holds a point from a successful probe. A failed probe
            /// clears it.
            /// </summary>
            internal bool HasProbedTarget;
            internal Vector3 ProbedTarget;
            internal string LastProbeReason = "not-probed";
            internal string LastProbeBand = "none";
            internal int LastProbeRayCount;
            internal int LastProbeCandidateCount;
            /// <summary>
            /// Set once at construction. Refresh leaves it alone, so it measures how long the same
            /// follow identity has run.
            /// </summary>
            internal readonly float CreatedAt;
            internal float LastProbeResolvedAt;
            /// <summary>
            /// Starts at 0, so the first due step probes at once unless the global spacing is
            /// active.
            /// </summary>
            internal float NextProbeAt;

            /// <summary>
            /// The first step falls due one interval after creation, not in the frame the session
            /// is created.
            /// </summary>
            internal ContinuousFollowSession(
                EntityDrone drone,
                EntityAlive owner,
                DTIODroneAuthorityToken token,
                string stateName,
                float heightOffset,
                DTIOFleetTaskFamily executionFamily,
                string executionTask,
                DTIODroneBehaviorOwner behaviorOwner,
                ContinuousFollowKind kind,
                bool useGroupPosition,
                int followSlotIndex)
            {
                Drone = drone;
                Owner = owner;
                Token = token;
                // Null text is stored as empty, so Matches can compare a null task with an empty
                // one and treat them as equal.
                StateName = stateName ?? string.Empty;
                HeightOffset = heightOffset;
                ExecutionFamily = executionFamily;
                ExecutionTask = executionTask ?? string.Empty;
                BehaviorOwner = behaviorOwner;
                Kind = kind;
                UseGroupPosition = useGroupPosition;
                FollowSlotIndex = followSlotIndex;
                CreatedAt = Time.time;
                LastStepAt = CreatedAt;
                NextStepAt = CreatedAt + ContinuousStepInterval;
            }

            /// <summary>
            /// Identity test for reuse: owner, family, task and kind only. Drone, token, state
            /// name, height and slot are not compared, because Refresh overwrites them.
            /// </summary>
            internal bool Matches(
                EntityAlive owner,
                DTIOFleetTaskFamily executionFamily,
                string executionTask,
                ContinuousFollowKind kind)
            {
                return Owner == owner
                    && ExecutionFamily == executionFamily
                    && ExecutionTask == (executionTask ?? string.Empty)
                    && Kind == kind;
            }

            /// <summary>
            /// Updates the mutable inputs while keeping the step timing, CreatedAt and the probe
            /// cache. A matching follow therefore continues with the same cadence and anchor.
            /// </summary>
            internal void Refresh(
                EntityDrone drone,
                EntityAlive owner,
                DTIODroneAuthorityToken token,
                string stateName,
                float heightOffset,
                bool useGroupPosition,
                int followSlotIndex)
            {
                Drone = drone;
                Owner = owner;
                Token = token;
                StateName = stateName ?? string.Empty;
                HeightOffset = heightOffset;
                UseGroupPosition = useGroupPosition;
                FollowSlotIndex = followSlotIndex;
            }
        }

        /// <summary>
        /// Picks the per-kind check in ValidateContinuousSession. Only Companion sessions use the
        /// probed anchor when stepping.
        /// </summary>
        private enum ContinuousFollowKind : byte
        {
            Companion = 0,
            PendingRegroup = 1,
            CombatFollow = 2
        }

        /// <summary>
        /// Runs the ownership checks in a fixed order and releases the session at each yield. It
        /// returns false for an invalid or disabled drone, a set order, a loot pause, an invalid
        /// owner, a state other than Follow, or a companion exception. It returns true when it
        /// applied follow or when it yielded to an interaction lease, logistics, battery, loot job,
        /// behavior, tactical or interaction-focus owner.
        /// </summary>
        public static bool TryHandleFollowState(EntityDrone drone, string stateName)
        {
            if (!Enabled || drone == null || drone.IsDead() || drone.IsMarkedForUnload())
            {
                if (drone != null)
                {
                    // Releasing here also clears any routed follow, so neither runtime keeps
                    // writing for an unusable drone.
                    Release(drone, "follow-disabled-or-invalid");
                    DTIODroneFollowRouteRuntime.Release(drone);
                }
                return false;
            }

            if (DTIODroneInteractionLeaseRuntime.IsHeld(drone))
            {
                Release(drone, "interaction-lease");
                // A player pause must not leave the drone in a person-like wait state.
                // Keep motion/collision owned by the interaction coordinator while the
                // stock EntityDrone stays resumable.
                DTIODroneCollisionTuner.ApplyInteractionHold(drone, "direct-follow-yield-interaction-lease");
                return true;
            }

            // The return value is true while the drone is reserved, and the session is dropped so
            // stepping does not fight logistics.
            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                Release(drone, "base-logistics-reserved");
                return true;
            }

            if (!DTIODroneBatteryRuntime.IsOperational(drone))
            {
                Release(drone, "battery-not-operational");
                return true;
            }

            // An explicit order ends follow, so both the direct session and the routed follow are
            // released.
            if (drone.OrderState != EntityDrone.Orders.None)
            {
                Release(drone, "order-not-follow");
                DTIODroneFollowRouteRuntime.Release(drone);
                return false;
            }

            if (DTIODroneAutoLootRuntime.IsInteractionPaused(drone))
            {
                Release(drone, "loot-interaction-paused");
                return false;
            }

            if (DTIODroneAutoLootRuntime.HasLootExecutionJob(drone))
            {
                Release(drone, "loot-execution-active");
                return true;
            }

            // A dead or unloading owner leaves nothing to anchor on, so the session is dropped.
            var owner = drone.Owner;
            if (owner == null || owner.IsDead() || owner.IsMarkedForUnload())
            {
                Release(drone, "owner-invalid");
                return false;
            }

            // Do not keep an old direct-follow position write alive if the drone has
            // switched into sentry/combat/follow-return states.
            if (drone.state != EntityDrone.State.Follow)
            {
                Release(drone, "state-not-follow");
                return false;
            }

            // A pending regroup is checked before the companion path and uses the Combat behavior
            // owner. When it applies, the session is created under the regroup family, not
            // Companion.
            if (DTIODroneTacticalContextRuntime.TryGetPendingRegroupFamily(
                    drone,
                    out DTIOFleetTaskFamily pendingFamily,
                    out string pendingReason))
            {
                if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                        drone,
                        DTIODroneBehaviorOwner.Combat,
                        out string pendingBehaviorReason))
                {
                    Release(drone, "pending-regroup-behavior-blocked");
                    return true;
                }

                try
                {
                    // Only direct-follow writes on behalf of the retreat/revive pending
                    // regroup. Routed follow may already own the path for longer
                    // return distances, so this remains an explicit direct owner.
                    // Do not call EntityDrone.state here. Inside the state getter
                    // that can recurse. Direct runtime already runs from the getter.
                    drone.setNoClip(true);
                    // The current path is cleared before ApplyDirectFollow, so only the direct
                    // session moves the drone.
                    drone.clearCurrentPath();
                    ApplyDirectFollow(
                        drone,
                        owner,
                        "PendingRegroup",
                        HeightOffset,
                        pendingFamily,
                        "pending-regroup-follow",
                        DTIODroneBehaviorOwner.Combat,
                        ContinuousFollowKind.PendingRegroup);
                    return true;
                }
                catch (Exception ex)
                {
                    Release(drone, "pending-regroup-exception");
                    Warn("pending regroup follow failed drone=" + drone.entityId + " error=" + ex.Message);
                    return true;
                }
            }

            // The companion path asks for the OrderRecovery behavior owner. Blocking it releases
            // the session but still reports the state as handled.
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.OrderRecovery,
                    out string behaviorReason))
            {
                Release(drone, "companion-behavior-blocked");
                return true;
            }

            // Companion is the lowest fleet family. Let contextual retreat,
            // rally and fire-cover winners keep ownership, rather than
            // overwriting their destination from the direct follower.
            if (!DTIODroneTacticalContextRuntime.CanRunFleetTask(
                    drone,
                    DTIOFleetTaskFamily.Companion,
                    out string tacticalReason))
            {
                Release(drone, "companion-tactical-blocked");
                DebugLog("follow yielded to tactical context drone=" + drone.entityId + " reason=" + tacticalReason);
                return true;
            }

            try
            {
                // An interaction-focus pause takes precedence over motion. In that case the
                // session is released and no follow is applied.
                if (TryInterruptForInteraction(drone, owner))
                {
                    Release(drone, "interaction-focus");
                    return true;
                }

                // Do not call EntityDrone.state here. Inside the state getter
                // that can recurse. The direct runtime is already running from the getter.
                drone.setNoClip(true);
                drone.clearCurrentPath();
                ApplyDirectFollow(
                    drone,
                    owner,
                    stateName,
                    HeightOffset,
                    DTIOFleetTaskFamily.Companion,
                    "follow-motion",
                    DTIODroneBehaviorOwner.OrderRecovery,
                    ContinuousFollowKind.Companion);
                return true;
            }
            catch (Exception ex)
            {
                Release(drone, "direct-follow-exception");
                Warn("direct follow failed drone=" + drone.entityId + " error=" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Builds a one-line summary of the tunables. The cadence and routing fields are fixed
        /// text, not measured.
        /// </summary>
        public static string BuildStatusReport()
        {
            return "CAF drone direct follow: enabled=" + Enabled
                + ", distance=" + FollowDistance.ToCultureInvariantString()
                + ", side=" + SideOffset.ToCultureInvariantString()
                + ", height=" + HeightOffset.ToCultureInvariantString()
                + ", combatHeight=" + CombatHeightOffset.ToCultureInvariantString()
                + ", speed=" + MaxSpeed.ToCultureInvariantString()
                + ", cadence=30Hz-authorized-session"
                + ", routing=direct-ghost-only"
                + ", vanillaGroupPositions=" + UseVanillaGroupPositions;
        }

        /// <summary>
        /// Combat variant of follow. It gets its own Combat-family token first and passes it to
        /// ApplyDirectFollow, which then skips acquiring one. No drone state is checked here, but
        /// validation on each step requires Attack state, a target and combat authority.
        /// </summary>
        public static void TryApplyCombatFollow(EntityDrone drone, EntityAlive owner)
        {
            if (!Enabled)
            {
                return;
            }

            // Any failed precondition releases the existing session, so a stale companion session
            // does not keep moving the drone during combat.
            if (drone == null || owner == null || owner.IsDead() || owner.IsMarkedForUnload()
                || !DTIODroneBatteryRuntime.IsOperational(drone)
                || !DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    out string behaviorReason))
            {
                if (drone != null)
                {
                    Release(drone, "combat-follow-context-invalid");
                }
                return;
            }

            if (DTIODroneInteractionLeaseRuntime.IsHeld(drone))
            {
                Release(drone, "combat-follow-interaction-lease");
                return;
            }

            // A blocked token drops any session instead of keeping a write the tactical context
            // did not grant.
            if (!DTIODroneTacticalContextRuntime.TryAcquireExecutionToken(
                    drone,
                    DTIOFleetTaskFamily.Combat,
                    DTIOTacticalResource.Motion | DTIOTacticalResource.Collision,
                    "combat-follow",
                    out DTIODroneAuthorityToken token,
                    out string tokenReason))
            {
                Release(drone, "combat-follow-token-blocked");
                DebugLog(
                    "combat follow yielded to tactical context drone="
                    + drone.entityId
                    + " reason="
                    + tokenReason);
                return;
            }

            try
            {
                drone.setNoClip(true);
                drone.clearCurrentPath();
                ApplyDirectFollow(
                    drone,
                    owner,
                    "AttackFollow",
                    CombatHeightOffset,
                    DTIOFleetTaskFamily.Combat,
                    "combat-follow-motion",
                    DTIODroneBehaviorOwner.Combat,
                    ContinuousFollowKind.CombatFollow,
                    token);
            }
            catch (Exception ex)
            {
                Release(drone, "combat-follow-exception");
                Warn("combat follow failed drone=" + drone.entityId + " error=" + ex.Message);
            }
        }

        /// <summary>
        /// Tries the stock interrupt first and, when it fires, restores the drone's collision
        /// settings and returns true. Otherwise it falls back to the collision tuner's focus check.
        /// True means the caller must release and stop.
        /// </summary>
        private static bool TryInterruptForInteraction(EntityDrone drone, EntityAlive owner)
        {
            if (drone.onInterruptState())
            {
                DTIODroneCollisionTuner.RestoreDrone(drone, "interaction-focus-official-raycast");
                DebugLog("interaction focus handed to vanilla idle drone=" + drone.entityId + " owner=" + owner.entityId + " mode=official-raycast");
                return true;
            }

            if (DTIODroneCollisionTuner.UpdateInteractionFocusFallback(drone, owner, true, "direct-follow", out bool forced))
            {
                DebugLog("interaction focus fallback pause drone=" + drone.entityId + " owner=" + owner.entityId + " forceInteraction=" + forced);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Clears routed follow, then reuses a supplied token or acquires one for the family and
        /// task. If no token can be acquired it only logs and returns, leaving any existing session
        /// as it was. Otherwise it refreshes a matching session or replaces it with a new one.
        /// </summary>
        private static void ApplyDirectFollow(
            EntityDrone drone,
            EntityAlive owner,
            string stateName,
            float heightOffset,
            DTIOFleetTaskFamily executionFamily,
            string executionTask,
            DTIODroneBehaviorOwner behaviorOwner,
            ContinuousFollowKind kind,
            DTIODroneAuthorityToken existingToken = null)
        {
            DTIODroneFollowRouteRuntime.ClearForDirectFollow(drone);

            DTIODroneAuthorityToken token = existingToken;
            if (token == null
                && !DTIODroneTacticalContextRuntime.TryAcquireExecutionToken(
                    drone,
                    executionFamily,
                    DTIOTacticalResource.Motion | DTIOTacticalResource.Collision,
                    executionTask,
                    out token,
                    out string authorityReason))
            {
                DebugLog(
                    "direct follow write blocked drone=" + drone.entityId
                    + " family=" + executionFamily
                    + " reason=" + authorityReason);
                return;
            }

            // A group slot is used when forced or when more than one drone follows this owner.
            // Otherwise the slot is 0 and the slot index is unused.
            bool useGroupPosition = UseVanillaGroupPositions || HasMultipleFollowingDrones(owner);
            int followSlotIndex = useGroupPosition ? GetFollowSlotIndex(drone, owner) : 0;
            // Same owner, family, task and kind: the session is refreshed in place, keeping its
            // timing and probe cache.
            if (Sessions.TryGetValue(drone.entityId, out ContinuousFollowSession existing)
                && existing != null
                && existing.Matches(owner, executionFamily, executionTask, kind))
            {
                existing.Refresh(
                    drone,
                    owner,
                    token,
                    stateName,
                    heightOffset,
                    useGroupPosition,
                    followSlotIndex);
                return;
            }

            // A session with a different identity is released first, which hands its token back,
            // before the new one takes its key.
            if (existing != null)
            {
                ReleaseSession(drone.entityId, existing, "continuous-family-replaced");
            }

            Sessions[drone.entityId] = new ContinuousFollowSession(
                drone,
                owner,
                token,
                stateName,
                heightOffset,
                executionFamily,
                executionTask,
                behaviorOwner,
                kind,
                useGroupPosition,
                followSlotIndex);
            DebugLog(
                "continuous follow authorized session="
                + EvidenceSession
                + " drone="
                + drone.entityId
                + " owner="
                + owner.entityId
                + " family="
                + executionFamily
                + " task="
                + executionTask
                + " cadenceHz=30");
        }

        /// <summary>
        /// Called with the world; does nothing when there is no world or no session. It walks a key
        /// snapshot, releases sessions that fail validation, and steps each valid one that is due.
        /// </summary>
        internal static void StepContinuousSessions(World world)
        {
            if (world == null || Sessions.Count == 0)
            {
                return;
            }

            ActiveSessionIds.Clear();
            foreach (int entityId in Sessions.Keys)
            {
                ActiveSessionIds.Add(entityId);
            }

            for (int index = 0; index < ActiveSessionIds.Count; index++)
            {
                int entityId = ActiveSessionIds[index];
                // Skips ids removed since the snapshot was taken.
                if (!Sessions.TryGetValue(entityId, out ContinuousFollowSession session) || session == null)
                {
                    continue;
                }

                if (!ValidateContinuousSession(session, out string invalidReason))
                {
                    ReleaseSession(entityId, session, invalidReason);
                    continue;
                }

                // Allows at most one step per frame and none before NextStepAt. The 0.0001 s
                // margin keeps float rounding from delaying a step by a whole frame.
                if (session.LastStepFrame == Time.frameCount
                    || Time.time + 0.0001f < session.NextStepAt)
                {
                    continue;
                }

                StepContinuousSession(world, session);
            }
        }

        /// <summary>
        /// Rechecks, in order: lifecycle, ownership by other systems, logistics, behavior
        /// permission, token currency and per-kind context. The first failure sets reason, which is
        /// passed to ReleaseSession as the release reason.
        /// </summary>
        private static bool ValidateContinuousSession(
            ContinuousFollowSession session,
            out string reason)
        {
            reason = string.Empty;
            EntityDrone drone = session.Drone;
            EntityAlive owner = session.Owner;
            if (!Enabled
                || drone == null
                || owner == null
                || !DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(drone)
                || owner.IsDead()
                || owner.IsMarkedForUnload())
            {
                reason = "continuous-lifecycle-invalid";
                return false;
            }

            if (drone.OrderState != EntityDrone.Orders.None
                || !DTIODroneBatteryRuntime.IsOperational(drone)
                || DTIODroneInteractionLeaseRuntime.IsHeld(drone)
                || DTIODroneAutoLootRuntime.IsInteractionPaused(drone)
                || DTIODroneAutoLootRuntime.HasLootExecutionJob(drone))
            {
                reason = "continuous-ownership-invalid";
                return false;
            }

            // A logistics reservation ends companion and regroup sessions, but not combat follow.
            if (session.Kind != ContinuousFollowKind.CombatFollow
                && DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                reason = "continuous-logistics-reserved";
                return false;
            }

            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    session.BehaviorOwner,
                    out string behaviorReason))
            {
                reason = "continuous-behavior-blocked:" + behaviorReason;
                return false;
            }

            // A missing token is always stale. A token whose DirectiveRevision is 0 skips the
            // currency check and counts as current.
            if (session.Token == null
                || (session.Token.DirectiveRevision != 0L
                    && !DTIODroneTacticalContextRuntime.IsTokenCurrent(
                        drone,
                        session.Token,
                        DTIOTacticalResource.Motion | DTIOTacticalResource.Collision)))
            {
                reason = "continuous-token-stale";
                return false;
            }

            // Companion needs Follow state and the Companion fleet task. Pending regroup needs
            // Follow and the same regroup family it started under. Combat needs Attack state, a
            // target and combat authority.
            if (session.Kind == ContinuousFollowKind.Companion)
            {
                if (drone.GetState() != EntityDrone.State.Follow
                    || !DTIODroneTacticalContextRuntime.CanRunFleetTask(
                        drone,
                        DTIOFleetTaskFamily.Companion,
                        out string tacticalReason))
                {
                    reason = "continuous-companion-context-invalid";
                    return false;
                }
            }
            else if (session.Kind == ContinuousFollowKind.PendingRegroup)
            {
                if (drone.GetState() != EntityDrone.State.Follow
                    || !DTIODroneTacticalContextRuntime.TryGetPendingRegroupFamily(
                        drone,
                        out DTIOFleetTaskFamily family,
                        out string task)
                    || family != session.ExecutionFamily)
                {
                    reason = "continuous-pending-context-invalid";
                    return false;
                }
            }
            else if (drone.GetState() != EntityDrone.State.Attack
                || drone.GetAttackTarget() == null
                || !DTIODroneTacticalContextRuntime.HasCombatAuthority(drone))
            {
                reason = "continuous-combat-context-invalid";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Advances one session by one move. It clamps elapsed, resolves the target, moves toward
        /// it, turns the drone to face the owner, and records diagnostics. For example, a 0.5 s gap
        /// gives elapsed 0.1, and a 0.02 s gap gives 1/30.
        /// </summary>
        private static void StepContinuousSession(World world, ContinuousFollowSession session)
        {
            EntityDrone drone = session.Drone;
            EntityAlive owner = session.Owner;
            float now = Time.time;
            float elapsed = Mathf.Clamp(
                Mathf.Max(ContinuousStepInterval, now - session.LastStepAt),
                ContinuousStepInterval,
                MaxContinuousStepSeconds);
            // Timing is updated before any movement, so the next step is scheduled one interval
            // from now whatever happens below.
            session.LastStepAt = now;
            session.NextStepAt = now + ContinuousStepInterval;
            session.LastStepFrame = Time.frameCount;

            Vector3 ownerChest = owner.getChestPosition();
            Vector3 preferredTarget = ResolveFollowTarget(
                drone,
                owner,
                ownerChest,
                session.HeightOffset,
                session.UseGroupPosition,
                session.FollowSlotIndex);
            Vector3 target = preferredTarget;
            // Only companion sessions go through the probe. Regroup and combat sessions head
            // straight for the preferred point.
            if (session.Kind == ContinuousFollowKind.Companion)
            {
                target = ResolveProbedFollowTarget(world, session, owner, ownerChest, preferredTarget);
            }

            Vector3 currentPosition = drone.position;
            float distance = Vector3.Distance(currentPosition, target);
            Vector3 next = currentPosition;

            // Velocity is zeroed on every step; position is written directly below.
            drone.motion = Vector3.zero;
            // One chunk-local interpolation which acquires no extra authorities.
            if (distance > 0.25f)
            {
                // Nothing moves within 0.25 of the target. MoveTowards never overshoots. With
                // distance 3, elapsed 1/30 and speed 14, the drone moves about 0.47 toward the
                // target.
                next = Vector3.MoveTowards(
                    currentPosition,
                    target,
                    Mathf.Max(0.25f, MaxSpeed) * elapsed);
            }

            // Keep facing stable. Always face the owner, not the target.
            Vector3 look = ownerChest - currentPosition;
            // Faces the owner's chest, not the movement target, and turns only when that offset is
            // not near zero.
            if (look.sqrMagnitude > 0.001f)
            {
                drone.RotateTo(look.normalized);
            }

            drone.currentSpeedFlying = MaxSpeed;
            if (next != currentPosition)
            {
                // The position is written only when it changed, so a drone holding inside the dead
                // zone or at a hold point is not repositioned.
                drone.SetPosition(next, true);
            }

            // Measured from the actual move, so it reads 0 while the drone holds.
            float measuredDistance = Vector3.Distance(currentPosition, next);
            float measuredSpeed = elapsed > 0f ? measuredDistance / elapsed : 0f;
            const string routeMode = "follow";
            // Regroup sessions are tagged separately in diagnostics. Every other task is reported
            // as direct-ghost movement.
            string handoffReason = session.ExecutionTask == "pending-regroup-follow"
                ? "pending-regroup-moving"
                : "direct-ghost-moving";
            string droneEntity = drone.entityId.ToString();
            string trace = DTIOAirspaceDiagnostics.BuildTrace(
                owner.entityId,
                drone.entityId,
                owner.entityId, 0L, 0L, 0L, 0L);
            string message = "mode=direct-ghost-only"
                + " family=" + session.ExecutionFamily
                + " task=" + session.ExecutionTask
                + " cadenceHz=30"
                + " distance=" + distance.ToCultureInvariantString("0.###")
                + " requestedSpeed=" + MaxSpeed.ToCultureInvariantString("0.###")
                + " measuredSpeed=" + measuredSpeed.ToCultureInvariantString("0.###")
                + " stepSeconds=" + elapsed.ToCultureInvariantString("0.###")
                + " moved=" + measuredDistance.ToCultureInvariantString("0.###")
                + " ownerChest="
                + ownerChest
                + " goal="
                + target
                + " followProbe="
                + session.LastProbeReason
                + " probeBand="
                + session.LastProbeBand
                + " probeRays="
                + session.LastProbeRayCount
                + " probeCandidates="
                + session.LastProbeCandidateCount
                + " noClip=True";
            DTIOAirspaceDiagnostics.Record(
                routeMode,
                handoffReason,
                droneEntity,
                trace,
                message,
                CombatEntryAnchorMinimumFollowSeconds);
            // Counts this step for the next DebugSummary.
            handledSinceSummary++;
            DebugSummary(drone, owner, session.StateName, distance, target, next);
        }

        /// <summary>
        /// Default target: FollowDistance behind the chest along the flattened look direction,
        /// shifted SideOffset to the right, lifted by heightOffset. If the look is vertical it
        /// falls back to the transform's forward, then to world forward. Example: look +z, chest
        /// (0,1.5,0), defaults give (0,1.5,-2.2) + (0.55,0,0) + (0,0.75,0) = (0.55,2.25,-2.2).
        /// </summary>
        private static Vector3 ResolveFollowTarget(
            EntityDrone drone,
            EntityAlive owner,
            Vector3 ownerChest,
            float heightOffset,
            bool useGroupPosition,
            int followSlotIndex)
        {
            Vector3 look = owner.GetLookVector();
            look.y = 0f;
            if (look.sqrMagnitude < 0.001f)
            {
                look = owner.transform != null ? owner.transform.forward : Vector3.forward;
                look.y = 0f;
            }
            look = look.sqrMagnitude > 0.001f ? look.normalized : Vector3.forward;

            Vector3 baseTarget = ownerChest - look * FollowDistance;
            bool usingGroupTarget = false;
            if (useGroupPosition)
            {
                // A group slot replaces the behind-the-owner point and drops the side shift. Abs
                // and modulo keep any slot index inside the array.
                Vector3[] groupPositions = EntityDrone.GetGroupPositions(owner, FollowDistance, false, 0f);
                if (groupPositions != null && groupPositions.Length > 0)
                {
                    int modulo = Mathf.Abs(followSlotIndex) % groupPositions.Length;
                    baseTarget = groupPositions[modulo];
                    usingGroupTarget = true;
                }
            }

            Vector3 right = Vector3.Cross(Vector3.up, look).normalized;
            return baseTarget
                + (usingGroupTarget ? Vector3.zero : right * SideOffset)
                + Vector3.up * heightOffset;
        }

        /// <summary>
        /// Returns a probed anchor near the owner, or a fallback. The fallback is the cached anchor
        /// during the per-session cooldown or the global spacing, and otherwise the drone's own
        /// position, so the drone holds still. The overhead band is tried first, then the
        /// low-ceiling band.
        /// </summary>
        private static Vector3 ResolveProbedFollowTarget(
            World world,
            ContinuousFollowSession session,
            EntityAlive owner,
            Vector3 ownerChest,
            Vector3 preferredTarget)
        {
            Vector3 currentPosition = session.Drone.position;
            float now = Time.time;
            if (world == null)
            {
                session.LastProbeReason = "world-invalid-hold";
                return currentPosition;
            }

            // Per-session cooldown: the cached anchor is returned if there is one, otherwise the
            // drone holds.
            if (now + 0.0001f < session.NextProbeAt)
            {
                session.LastProbeReason = session.HasProbedTarget ? "cached" : "cooldown-hold";
                return session.HasProbedTarget ? session.ProbedTarget : currentPosition;
            }

            // Another session probed within the last 0.02 s. The same cache-or-hold rule applies.
            if (now + 0.0001f < nextFollowProbeAt)
            {
                session.LastProbeReason = session.HasProbedTarget ? "global-wait-cached" : "global-wait-hold";
                return session.HasProbedTarget ? session.ProbedTarget : currentPosition;
            }

            // Both gates are set before casting, so a failed probe also waits out the cooldown.
            session.NextProbeAt = now + FollowProbeCooldownSeconds;
            nextFollowProbeAt = now + FollowProbeGlobalSpacingSeconds;

            Vector3 ownerHead = owner.getHeadPosition();
            Vector3 look = owner.GetLookVector();
            look.y = 0f;
            if (look.sqrMagnitude <= 0.001f)
            {
                look = owner.transform != null ? owner.transform.forward : Vector3.forward;
                look.y = 0f;
            }
            look = look.sqrMagnitude > 0.001f ? look.normalized : Vector3.forward;

            int rayCount = 0;
            int candidateCount = 0;
            // Overhead band: ray goals lie FollowProbeHeadLift above the owner's head.
            bool found = TryResolveFollowProbeBand(
                ownerHead + Vector3.up * FollowProbeHeadLift,
                ownerHead,
                look,
                preferredTarget,
                ref rayCount,
                ref candidateCount,
                out Vector3 bestTarget);
            string band = "overhead";

            if (!found)
            {
                // Low-ceiling band: goals lie at chest height plus at most 0.4. This band is tried
                // only when the overhead band gives no candidate. Ray and candidate counts add up
                // across both bands.
                found = TryResolveFollowProbeBand(
                    ownerChest + Vector3.up * Mathf.Min(session.HeightOffset, FollowProbeLowCeilingLift),
                    ownerHead,
                    look,
                    preferredTarget,
                    ref rayCount,
                    ref candidateCount,
                    out bestTarget);
                band = "low-ceiling";
            }

            session.LastProbeRayCount = rayCount;
            session.LastProbeCandidateCount = candidateCount;
            session.LastProbeBand = band;
            // With no anchor the cache is cleared and the drone holds where it is, instead of
            // flying to the unprobed preferred point.
            if (!found)
            {
                session.HasProbedTarget = false;
                session.ProbedTarget = currentPosition;
                session.LastProbeReason = "no-clear-anchor-hold";
                return currentPosition;
            }

            session.HasProbedTarget = true;
            session.ProbedTarget = bestTarget;
            session.LastProbeResolvedAt = now;
            session.LastProbeReason = "scan-selected";
            return bestTarget;
        }

        /// <summary>
        /// Casts FollowProbeRayCount rays from the owner's head toward points at FollowDistance
        /// around bandCenter. Each ray is shortened by the inset and checked for body clearance.
        /// The clear candidate with the lowest score wins. Score is the squared distance to
        /// preferredTarget, plus frontDot * 4 for directions in front of the owner. On equal scores
        /// the earlier ray is kept.
        /// </summary>
        private static bool TryResolveFollowProbeBand(
            Vector3 bandCenter,
            Vector3 ownerHead,
            Vector3 ownerLook,
            Vector3 preferredTarget,
            ref int rayCount,
            ref int candidateCount,
            out Vector3 bestTarget)
        {
            bestTarget = Vector3.zero;
            float bestScore = float.MaxValue;
            bool found = false;
            for (int rayIndex = 0; rayIndex < FollowProbeRayCount; rayIndex++)
            {
                Vector3 direction = Quaternion.AngleAxis(
                    360f * rayIndex / FollowProbeRayCount,
                    Vector3.up) * ownerLook;
                // For the overhead band, each goal offset is 2.2 sideways and 0.35 up, so the ray
                // length is about 2.23.
                Vector3 fullGoalDelta = bandCenter + direction * FollowDistance - ownerHead;
                float fullGoalDistance = fullGoalDelta.magnitude;
                if (fullGoalDistance <= 0.001f)
                {
                    continue;
                }

                // Rays with a near-zero length are not counted. Rays whose clear-distance
                // measurement fails are counted but give no candidate.
                rayCount++;
                if (!DTIOUnitySceneColliderAuthority.TryMeasureStructuralClearDistance(
                        ownerHead,
                        fullGoalDelta,
                        fullGoalDistance,
                        out float surfaceDistance))
                {
                    continue;
                }

                // Example: full length 2.23 and clear distance 1.5 give travel 1.02, which is
                // accepted. A clear distance of 1.1 gives 0.62, which is below 0.7 and rejected. A
                // clear distance past the goal is capped at the full length.
                float travelDistance = Mathf.Min(
                    fullGoalDistance,
                    surfaceDistance - FollowProbeSurfaceInset);
                if (travelDistance < FollowProbeMinimumTravel)
                {
                    continue;
                }

                Vector3 candidate = ownerHead
                    + fullGoalDelta.normalized * travelDistance;
                if (!DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(
                        candidate))
                {
                    continue;
                }

                candidateCount++;
                float score = (candidate - preferredTarget).sqrMagnitude;
                // Slightly prefer directions away from the player face, without
                // letting that overpower the preferred occupancy slot.
                float frontDot = Vector3.Dot(direction, ownerLook);
                if (frontDot > 0f)
                {
                    score += frontDot * FollowProbeFrontPenalty;
                }

                if (!found || score < bestScore)
                {
                    found = true;
                    bestScore = score;
                    bestTarget = candidate;
                }
            }

            return found;
        }

        /// <summary>
        /// Hands the cached companion anchor to combat entry. The drone's session must be a
        /// Companion session for the same owner with a probed anchor. That session must have run at
        /// least 1.5 s, the probe must be at most 1 s old, and the anchor must still clear the
        /// drone body. Example: created 2 s ago and probed 0.4 s ago passes.
        /// </summary>
        internal static bool TryCaptureCombatEntryAnchor(
            EntityDrone drone,
            EntityPlayer owner,
            out Vector3 anchor,
            out string probeBand,
            out float followSeconds,
            out float probeAgeSeconds)
        {
            anchor = Vector3.zero;
            probeBand = "none";
            followSeconds = 0f;
            probeAgeSeconds = float.PositiveInfinity;
            if (drone == null
                || owner == null
                || !Sessions.TryGetValue(drone.entityId, out ContinuousFollowSession session)
                || session == null
                || session.Kind != ContinuousFollowKind.Companion
                || session.Owner != owner
                || !session.HasProbedTarget)
            {
                return false;
            }

            float now = Time.time;
            // followSeconds and probeAgeSeconds are written even when the age checks then fail.
            // They stay at their initial values only when no qualifying session exists.
            followSeconds = Mathf.Max(0f, now - session.CreatedAt);
            probeAgeSeconds = Mathf.Max(0f, now - session.LastProbeResolvedAt);
            if (followSeconds + 0.0001f < CombatEntryAnchorMinimumFollowSeconds
                || probeAgeSeconds > CombatEntryAnchorMaximumAgeSeconds
                || !DTIODroneDoorBreachAuthorizationRuntime
                    .HasDroneBodyClearance(session.ProbedTarget))
            {
                return false;
            }

            anchor = session.ProbedTarget;
            probeBand = session.LastProbeBand ?? "none";
            return true;
        }

        /// <summary>
        /// Runs a fresh two-band probe for combat recovery. It neither reads nor updates any
        /// session or the shared probe gate. It uses CombatHeightOffset and picks a group slot only
        /// when several drones follow, ignoring UseVanillaGroupPositions. The result must also lie
        /// inside the owner's combat activity box.
        /// </summary>
        internal static bool TryResolveCombatRecoveryAnchor(
            EntityDrone drone,
            EntityPlayer owner,
            out Vector3 anchor,
            out string probeBand,
            out int rayCount,
            out int candidateCount)
        {
            anchor = Vector3.zero;
            probeBand = "none";
            rayCount = 0;
            candidateCount = 0;
            if ((GameManager.Instance != null ? GameManager.Instance.World : null) == null
                || drone == null
                || owner == null
                || drone.IsDead()
                || drone.IsMarkedForUnload()
                || owner.IsDead()
                || owner.IsMarkedForUnload())
            {
                return false;
            }

            Vector3 ownerChest = owner.getChestPosition();
            bool useGroupPosition = HasMultipleFollowingDrones(owner);
            int slotIndex = useGroupPosition
                ? GetFollowSlotIndex(drone, owner)
                : 0;
            Vector3 preferredTarget = ResolveFollowTarget(
                drone,
                owner,
                ownerChest,
                CombatHeightOffset,
                useGroupPosition,
                slotIndex);
            Vector3 ownerHead = owner.getHeadPosition();
            Vector3 look = owner.GetLookVector();
            look.y = 0f;
            if (look.sqrMagnitude <= 0.001f)
            {
                look = owner.transform != null
                    ? owner.transform.forward
                    : Vector3.forward;
                look.y = 0f;
            }
            look = look.sqrMagnitude > 0.001f
                ? look.normalized
                : Vector3.forward;
            bool found = TryResolveFollowProbeBand(
                ownerHead + Vector3.up * FollowProbeHeadLift,
                ownerHead,
                look,
                preferredTarget,
                ref rayCount,
                ref candidateCount,
                out anchor);
            probeBand = "overhead";
            if (!found)
            {
                found = TryResolveFollowProbeBand(
                    ownerChest + Vector3.up * Mathf.Min(
                        CombatHeightOffset,
                        FollowProbeLowCeilingLift),
                    ownerHead,
                    look,
                    preferredTarget,
                    ref rayCount,
                    ref candidateCount,
                    out anchor);
                probeBand = "low-ceiling";
            }

            // On any rejection the anchor is reset to zero, so callers never receive a partly
            // checked point.
            if (!found
                || !DTIODroneCombatActivityBoxRuntime.Contains(owner, anchor)
                || !DTIODroneDoorBreachAuthorizationRuntime
                    .HasDroneBodyClearance(anchor))
            {
                anchor = Vector3.zero;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing when the drone has no session, so callers can release on every yield path.
        /// </summary>
        internal static void Release(EntityDrone drone, string reason)
        {
            if (drone == null)
            {
                return;
            }

            if (Sessions.TryGetValue(drone.entityId, out ContinuousFollowSession session)
                && session != null)
            {
                ReleaseSession(drone.entityId, session, reason);
            }
        }

        /// <summary>
        /// Removes the entry first, then returns the token with the reason prefixed. A session
        /// without a drone or token is still removed and logged.
        /// </summary>
        private static void ReleaseSession(
            int droneEntityId,
            ContinuousFollowSession session,
            string reason)
        {
            Sessions.Remove(droneEntityId);
            if (session != null && session.Drone != null && session.Token != null)
            {
                DTIODroneTacticalContextRuntime.ReleaseToken(
                    session.Drone,
                    session.Token,
                    "direct-follow-release:" + (reason ?? "none"));
            }
            DebugLog(
                "continuous follow released session="
                + EvidenceSession
                + " drone="
                + droneEntityId
                + " reason="
                + (reason ?? "none"));
        }

        internal static void Clear()
        {
            // Do not restore no-clip here; it should only be changed when the
            // owning runtime actually releases a drone.
            Sessions.Clear();
            // Drops all sessions and resets the shared probe gate without handing tokens back. The
            // summary timer and counter are kept.
            ActiveSessionIds.Clear();
            nextFollowProbeAt = 0f;
        }

        /// <summary>
        /// True only when at least two drones of this owner pass the follow filter.
        /// </summary>
        private static bool HasMultipleFollowingDrones(EntityAlive owner)
        {
            return CountFollowingDrones(owner) > 1;
        }

        /// <summary>
        /// Collects the owner's active, runtime-allowed drones with no order and sorts them by
        /// entityId. It returns this drone's position in that list, so the order stays stable
        /// between calls. Example: ids 40, 12 and 27 sort to 12, 27, 40, so drone 27 gets slot 1.
        /// It returns 0 with one or no drones, or when the drone is not in the list.
        /// </summary>
        private static int GetFollowSlotIndex(EntityDrone drone, EntityAlive owner)
        {
            followSlotDrones.Clear();
            DroneManager manager = DroneManager.Instance;
            if (manager != null && manager.dronesActive != null)
            {
                List<EntityDrone> active = manager.dronesActive;
                for (int i = 0; i < active.Count; i++)
                {
                    EntityDrone candidate = active[i];
                    if (candidate != null
                        && DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(candidate)
                        && candidate.belongsPlayerId == owner.entityId
                        && candidate.OrderState == EntityDrone.Orders.None)
                    {
                        followSlotDrones.Add(candidate);
                    }
                }
            }

            if (followSlotDrones.Count <= 1)
            {
                followSlotDrones.Clear();
                return 0;
            }

            followSlotDrones.Sort((a, b) => a.entityId.CompareTo(b.entityId));
            int index = 0;
            for (int i = 0; i < followSlotDrones.Count; i++)
            {
                // Matches by reference or by entityId, so a different object with the same id
                // still finds its slot.
                if (followSlotDrones[i] == drone || followSlotDrones[i].entityId == drone.entityId)
                {
                    index = i;
                    break;
                }
            }

            followSlotDrones.Clear();
            return index;
        }

        /// <summary>
        /// Uses the same filter as GetFollowSlotIndex, so the count and the slot indices agree. It
        /// returns 0 when the manager or its list is missing.
        /// </summary>
        private static int CountFollowingDrones(EntityAlive owner)
        {
            DroneManager manager = DroneManager.Instance;
            if (manager == null || manager.dronesActive == null)
            {
                return 0;
            }

            int count = 0;
            List<EntityDrone> active = manager.dronesActive;
            for (int i = 0; i < active.Count; i++)
            {
                EntityDrone candidate = active[i];
                if (candidate != null
                    && DTIODroneBehaviorCoordinator.IsTaskRuntimeAllowed(candidate)
                    && candidate.belongsPlayerId == owner.entityId
                    && candidate.OrderState == EntityDrone.Orders.None)
                {
                    count++;
                }
            }

            return count;
        }

        /// <summary>
        /// Logs at most once every 2 s, reporting how many steps ran since the last summary and the
        /// latest drone's distance, target and next position.
        /// </summary>
        private static void DebugSummary(EntityDrone drone, EntityAlive owner, string stateName, float distance, Vector3 target, Vector3 next)
        {
            if (!DebugLogEnabled || Time.time < nextSummaryTime)
            {
                return;
            }

            nextSummaryTime = Time.time + 2f;
            DebugLog("direct follow active handled=" + handledSinceSummary
                + " state=" + stateName
                + " drone=" + drone.entityId
                + " owner=" + owner.entityId
                + " distance=" + distance.ToCultureInvariantString()
                + " target=" + FormatVector(target)
                + " next=" + FormatVector(next)
                + " noClip=True path=cleared mode=" + (UseVanillaGroupPositions ? "no-path-vanilla-group-target" : "no-path-stable-owner-target"));
            handledSinceSummary = 0;
        }

        /// <summary>
        /// Formats each component with the invariant culture, so the log uses a decimal point
        /// whatever the locale.
        /// </summary>
        private static string FormatVector(Vector3 v)
        {
            return "(" + v.x.ToCultureInvariantString() + "," + v.y.ToCultureInvariantString() + "," + v.z.ToCultureInvariantString() + ")";
        }

        private static void DebugLog(string message)
        {
            if (DebugLogEnabled)
            {
                DTIOLog.Out("[DTIO.DroneDirectFollow] " + (message ?? string.Empty));
            }
        }

        /// <summary>
        /// Always writes as an error, whatever DebugLogEnabled is set to.
        /// </summary>
        private static void Warn(string message)
        {
            Log.Error("[DTIO.DroneDirectFollow] " + (message ?? string.Empty));
        }
    }
}
