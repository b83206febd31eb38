/*
 * Immutable records describing one drone's fleet task and the firing positions approved for it.
 * Both types copy the topology, permission and proof-id stamps from an optional route proof when
 * built, and use zero when the proof is null, so callers can compare stamps without touching the
 * proof. The directive keeps its own copy of the approved positions and exposes only their count
 * and a bounds-checked getter. It also offers two equality checks: a loose one over the execution
 * identity, and a stricter one that adds revision and readiness.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public sealed class DTIOApprovedFiringPosition
    {
        public readonly int CandidateIndex;
        public readonly Vector3 FlightEndpointWorld;
        public readonly long TopologyRevision;
        public readonly long PermissionRevision;
        public readonly long RouteProofId;
        internal readonly DTIOAirspaceRouteProof RouteProof;

        /// <summary>
        /// A null route proof gives a zero endpoint and zero stamps. The candidate index is stored
        /// without any range check.
        /// </summary>
        internal DTIOApprovedFiringPosition(int candidateIndex, DTIOAirspaceRouteProof routeProof)
        {
            CandidateIndex = candidateIndex;
            RouteProof = routeProof;
            FlightEndpointWorld = routeProof != null ? routeProof.GoalWorld : Vector3.zero;
            TopologyRevision = routeProof != null ? routeProof.TopologyRevision : 0L;
            PermissionRevision = routeProof != null ? routeProof.PermissionRevision : 0L;
            RouteProofId = routeProof != null ? routeProof.RouteProofId : 0L;
        }
    }

    public sealed class DTIOFleetDirective
    {
        public readonly int OwnerEntityId;
        public readonly int DroneEntityId;
        public readonly DTIOFleetTaskFamily Family;
        public readonly int SubjectEntityId;
        public readonly DTIOFleetCombatReadiness CombatReadiness;
        public readonly Vector3 PlayerEndpointWorld;
        public readonly Vector3 FlightEndpointWorld;
        public readonly Vector3 TriggerPointWorld;
        public readonly long Revision;
        public readonly long OwnerPlanRevision;
        public readonly long TopologyRevision;
        public readonly long PermissionRevision;
        public readonly long RouteProofId;
        public readonly int ApprovedFiringPositionCount;
        public readonly string Reason;
        internal readonly DTIOAirspaceRouteProof RouteProof;
        private readonly DTIOApprovedFiringPosition[] approvedFiringPositions;

        /// <summary>
        /// This overload passes null positions, so the directive ends up with an empty position
        /// array and a count of zero.
        /// </summary>
        internal DTIOFleetDirective(
            int ownerEntityId,
            int droneEntityId,
            DTIOFleetTaskFamily family,
            int subjectEntityId,
            DTIOFleetCombatReadiness combatReadiness,
            Vector3 playerEndpointWorld,
            Vector3 flightEndpointWorld,
            Vector3 triggerPointWorld,
            long revision,
            long ownerPlanRevision,
            DTIOAirspaceRouteProof routeProof,
            string reason)
            : this(ownerEntityId, droneEntityId, family, subjectEntityId, combatReadiness, playerEndpointWorld,
                flightEndpointWorld, triggerPointWorld, revision, ownerPlanRevision, routeProof, reason, null)
        {
        }

        internal DTIOFleetDirective(
            int ownerEntityId,
            int droneEntityId,
            DTIOFleetTaskFamily family,
            int subjectEntityId,
            DTIOFleetCombatReadiness combatReadiness,
            Vector3 playerEndpointWorld,
            Vector3 flightEndpointWorld,
            Vector3 triggerPointWorld,
            long revision,
            long ownerPlanRevision,
            DTIOAirspaceRouteProof routeProof,
            string reason,
            DTIOApprovedFiringPosition[] approvedFiringPositions)
        {
            OwnerEntityId = ownerEntityId;
            DroneEntityId = droneEntityId;
            Family = family;
            SubjectEntityId = subjectEntityId;
            CombatReadiness = combatReadiness;
            PlayerEndpointWorld = playerEndpointWorld;
            FlightEndpointWorld = flightEndpointWorld;
            TriggerPointWorld = triggerPointWorld;
            Revision = revision;
            OwnerPlanRevision = ownerPlanRevision;
            RouteProof = routeProof;
            // Unlike the firing position, the flight endpoint here comes from the argument and not
            // from the proof's goal. Only the stamps come from the proof, and each is zero when it
            // is null.
            TopologyRevision = routeProof != null ? routeProof.TopologyRevision : 0L;
            PermissionRevision = routeProof != null ? routeProof.PermissionRevision : 0L;
            RouteProofId = routeProof != null ? routeProof.RouteProofId : 0L;
            // Clone makes a shallow copy, so later writes to the caller's array do not change this
            // directive, though the position objects themselves are shared. Null becomes an empty
            // array, so Length and the getter never see null.
            this.approvedFiringPositions = approvedFiringPositions != null
                ? (DTIOApprovedFiringPosition[])approvedFiringPositions.Clone()
                : new DTIOApprovedFiringPosition[0];
            ApprovedFiringPositionCount = this.approvedFiringPositions.Length;
            // A null reason is stored as an empty string.
            Reason = reason ?? string.Empty;
        }

        /// <summary>
        /// An out-of-range index returns null rather than throwing. For example, with a count of 2,
        /// index 2 or -1 gives null. An in-range slot can also be null if the caller's array held
        /// null.
        /// </summary>
        internal DTIOApprovedFiringPosition GetApprovedFiringPosition(int index)
        {
            if (index < 0 || index >= approvedFiringPositions.Length)
            {
                return null;
            }

            return approvedFiringPositions[index];
        }

        /// <summary>
        /// Compares only owner, drone, task family and subject. Two directives that differ in
        /// revision, readiness, endpoints or route proof still count as the same execution.
        /// </summary>
        internal bool ExecutionIdentityEquals(DTIOFleetDirective other)
        {
            return other != null
                && OwnerEntityId == other.OwnerEntityId
                && DroneEntityId == other.DroneEntityId
                && Family == other.Family
                && SubjectEntityId == other.SubjectEntityId;
        }

        /// <summary>
        /// The null check in ExecutionIdentityEquals short-circuits first, so other.Revision is
        /// never read on null. Endpoints, plan revision, proof stamps, reason and positions are not
        /// compared.
        /// </summary>
        internal bool PublishedDirectiveEquals(DTIOFleetDirective other)
        {
            return ExecutionIdentityEquals(other)
                && Revision == other.Revision
                && CombatReadiness == other.CombatReadiness;
        }
    }
}
