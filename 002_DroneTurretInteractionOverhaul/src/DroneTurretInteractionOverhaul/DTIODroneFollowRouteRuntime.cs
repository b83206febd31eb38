/*
 * Keeps one cached follow plan per drone entity id, holding the goal it was planned for and an
 * approved airspace route proof. Each TryExecute call first checks the tactical context. It then
 * reuses the cached plan if the goal has barely moved and the proof is still current, and
 * otherwise requests a new route. A pending request waits, any non-approved result drops the plan
 * and releases follow, and an approved proof is cached and handed to the pursuit executor. The
 * three release methods drop cached plans, differing in what executor state they release with
 * them.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // Companion follow uses a route session selected by the owner's current
    // airspace before execution.
    internal static class DTIODroneFollowRouteRuntime
    {
        /// <summary>
        /// Pairs the goal position with the proof approved for it, so a later call can tell whether
        /// the proof still fits its goal.
        /// </summary>
        private sealed class FollowPlan
        {
            internal readonly Vector3 GoalWorld;
            internal readonly DTIOAirspaceRouteProof Proof;

            internal FollowPlan(Vector3 goalWorld, DTIOAirspaceRouteProof proof)
            {
                GoalWorld = goalWorld;
                Proof = proof;
            }
        }

        /// <summary>
        /// Keyed by drone entityId. Entries are removed on plan failure, executor rejection or any
        /// of the release methods.
        /// </summary>
        private static readonly Dictionary<int, FollowPlan> Plans = new Dictionary<int, FollowPlan>();

        /// <summary>
        /// Returns false only for a null drone or owner. Every other outcome, including a hold, a
        /// pending plan or a rejection, returns true with the outcome in reason.
        /// </summary>
        internal static bool TryExecute(
            EntityDrone drone,
            EntityPlayer owner,
            Vector3 goalWorld,
            float speed,
            out string reason)
        {
            reason = "follow-airspace-invalid";
            if (drone == null || owner == null)
            {
                return false;
            }

            string tacticalReason;
            // A tactical hold returns without touching the cached plan or the executor.
            if (!DTIODroneTacticalContextRuntime.CanRunFleetTask(drone, DTIOFleetTaskFamily.Companion, out tacticalReason))
            {
                reason = "follow-tactical-hold:" + tacticalReason;
                return true;
            }
            FollowPlan plan;
            DTIOAirspaceRouteProof proof = null;
            // The cached plan is reused when the goal moved at most 0.75. A cached goal at
            // (10,0,10) and a new goal at (10.5,0,10.5) give 0.5 ≤ 0.5625, so the plan is kept if
            // the owner still accepts the proof. A new goal at (10.6,0,10.6) gives 0.72 and forces
            // a replan.
            if (Plans.TryGetValue(drone.entityId, out plan) &&
                plan != null &&
                (plan.GoalWorld - goalWorld).sqrMagnitude <= 0.75f * 0.75f &&
                DTIOAirspaceRuntime.IsProofCurrent(owner, plan.Proof))
            {
                proof = plan.Proof;
            }
            else
            {
                string diagnostics;
                DTIOAirspaceRouteState state = DTIOAirspaceRuntime.TryPlanDroneRoute(
                    owner,
                    drone,
                    owner.entityId,
                    DTIOAirspaceRouteTaskKind.FollowOwner,
                    goalWorld,
                    0.6f,
                    out proof,
                    out diagnostics);
                // This reason holds only if planning stops here. On approval it is replaced by the
                // executor's reason.
                reason = "follow-airspace-plan:" + state + ":" + diagnostics;
                DTIOAirspaceDiagnostics.Record(
                    "follow",
                    "plan-result",
                    drone.entityId.ToString(),
                    DTIOAirspaceDiagnostics.BuildTrace(
                        owner.entityId,
                        drone.entityId,
                        owner.entityId,
                        proof != null ? proof.TopologyRevision : 0L,
                        proof != null ? proof.PermissionRevision : 0L,
                        proof != null ? proof.RequestId : 0L,
                        proof != null ? proof.RouteProofId : 0L),
                    "state=" + state +
                    " goal=" + goalWorld +
                    " diagnostics=" + diagnostics,
                    1.5f);
                if (state == DTIOAirspaceRouteState.Pending)
                {
                    // This tick does not fall back to direct pursuit.
                    return true;
                }
                // A non-approved state, or an approval that came without a proof, drops the cached
                // plan and releases follow. The drone holds rather than moving without a route.
                if (state != DTIOAirspaceRouteState.Approved || proof == null)
                {
                    Plans.Remove(drone.entityId);
                    DTIODronePursuitExecutor.ReleaseFollow(drone, "follow-plan-" + state);
                    DTIOAirspaceDiagnostics.Record(
                        "follow",
                        "route-hold",
                        drone.entityId.ToString(),
                        DTIOAirspaceDiagnostics.BuildTrace(
                            owner.entityId,
                            drone.entityId,
                            owner.entityId,
                            0L,
                            0L,
                            0L,
                            0L),
                        "state=" + state +
                        " goal=" + goalWorld +
                        " diagnostics=" + diagnostics,
                        1.5f);
                    return true;
                }
                plan = new FollowPlan(goalWorld, proof);
                Plans[drone.entityId] = plan;
            }

            // The executor's out reason replaces the planning reason from above.
            DTIONavigationExecutionState executionState =
                DTIODronePursuitExecutor.ExecuteFollow(drone, owner, proof, speed, out reason);
            // On rejection, the plan is dropped so the next call plans a fresh route instead of
            // reusing the rejected proof.
            if (executionState == DTIONavigationExecutionState.Rejected)
            {
                Plans.Remove(drone.entityId);
                DTIODronePursuitExecutor.ReleaseFollow(drone, "follow-executor-rejected");
                reason = "follow-airspace-hold:executor-rejected:" + reason;
            }
            return true;
        }

        /// <summary>
        /// Drops the plan and releases follow entirely in the executor.
        /// </summary>
        internal static void Release(EntityDrone drone)
        {
            if (drone != null)
            {
                Plans.Remove(drone.entityId);
                DTIODronePursuitExecutor.ReleaseFollow(drone, "follow-direct-segment-clear");
            }
        }

        /// <summary>
        /// Drops the plan but releases only the executor's route session, so direct follow can take
        /// over from here.
        /// </summary>
        internal static void ClearForDirectFollow(EntityDrone drone)
        {
            if (drone != null)
            {
                Plans.Remove(drone.entityId);
                DTIODronePursuitExecutor.ReleaseFollowRouteSession(
                    drone,
                    "follow-direct-takeover");
            }
        }

        /// <summary>
        /// Empties every cached plan. Executor state is left as it is.
        /// </summary>
        internal static void Clear()
        {
            Plans.Clear();
        }
    }
}
