/*
 * Two immutable value types carry door information between callers. One records the outcome of a
 * door scan: a reject reason, raw probe and closed-door candidate counts, and the first candidate
 * position. The other is a barrier snapshot: door and contact cells, world-space hold, passage and
 * aim points, the traversal axis, the observation revision, the block name, remaining health and
 * breach eligibility. No logic runs beyond construction and the WithState copy.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Scan summary; FirstCandidatePosition is only meaningful when HasFirstCandidate is true.
    /// </summary>
    internal struct DTIODirectDoorScanDiagnostics
    {
        internal readonly DTIODirectDoorScanRejectReason RejectReason;
        internal readonly int RawProbeCount;
        internal readonly int ClosedDoorCandidateCount;
        internal readonly bool HasFirstCandidate;
        internal readonly Vector3i FirstCandidatePosition;

        internal DTIODirectDoorScanDiagnostics(
            DTIODirectDoorScanRejectReason rejectReason,
            int rawProbeCount,
            int doorCandidateCount,
            bool hasFirstCandidate,
            Vector3i firstCandidatePosition)
        {
            RejectReason = rejectReason;
            RawProbeCount = rawProbeCount;
            // The constructor's doorCandidateCount argument is stored as the closed-door candidate
            // count.
            ClosedDoorCandidateCount = doorCandidateCount;
            HasFirstCandidate = hasFirstCandidate;
            FirstCandidatePosition = firstCandidatePosition;
        }

        internal bool IsObservationReady
        {
            get
            {
                // Only BuildDeferred counts as not ready. Every other reject reason, including
                // ones reporting no door, still counts as an observation that can be used.
                return RejectReason != DTIODirectDoorScanRejectReason.BuildDeferred;
            }
        }
    }

    /// <summary>
    /// Snapshot of one door barrier, tied to the observation it came from by ObservationRevision.
    /// </summary>
    internal struct DTIODirectDoorBarrier
    {
        internal readonly DTIODirectDoorBarrierState State;
        internal readonly Vector3i DoorPosition;
        internal readonly Vector3i DoorContactPosition;
        internal readonly Vector3 ExteriorHoldPointWorld;
        internal readonly Vector3 InteriorPassagePointWorld;
        internal readonly Vector3 DoorAimPointWorld;
        internal readonly Vector3 TraversalAxis;
        internal readonly long ObservationRevision;
        internal readonly string DoorBlockName;
        internal readonly int DoorRemainingHealth;
        internal readonly bool BreachRoleEligible;
        internal readonly string Diagnostics;

        internal DTIODirectDoorBarrier(
            DTIODirectDoorBarrierState state,
            Vector3i doorPosition,
            Vector3i doorContactPosition,
            Vector3 exteriorHoldPointWorld,
            Vector3 interiorPassagePointWorld,
            Vector3 doorAimPointWorld,
            Vector3 traversalAxis,
            long observationRevision,
            string doorBlockName,
            int doorRemainingHealth,
            bool breachRoleEligible,
            string diagnostics)
        {
            State = state;
            DoorPosition = doorPosition;
            DoorContactPosition = doorContactPosition;
            ExteriorHoldPointWorld = exteriorHoldPointWorld;
            InteriorPassagePointWorld = interiorPassagePointWorld;
            DoorAimPointWorld = doorAimPointWorld;
            TraversalAxis = traversalAxis;
            ObservationRevision = observationRevision;
            // A null block name becomes "unknown" and null diagnostics become empty, so callers
            // can concatenate both without checks.
            DoorBlockName = doorBlockName ?? "unknown";
            DoorRemainingHealth = doorRemainingHealth;
            BreachRoleEligible = breachRoleEligible;
            Diagnostics = diagnostics ?? string.Empty;
        }

        /// <summary>
        /// Returns a copy that differs only in state and diagnostics. ObservationRevision and all
        /// positions carry over, so the new state still refers to the same observation.
        /// </summary>
        internal DTIODirectDoorBarrier WithState(DTIODirectDoorBarrierState state, string diagnostics)
        {
            return new DTIODirectDoorBarrier(
                state,
                DoorPosition,
                DoorContactPosition,
                ExteriorHoldPointWorld,
                InteriorPassagePointWorld,
                DoorAimPointWorld,
                TraversalAxis,
                ObservationRevision,
                DoorBlockName,
                DoorRemainingHealth,
                BreachRoleEligible,
                diagnostics);
        }
    }
}
