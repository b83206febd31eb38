namespace DroneTurretInteractionOverhaul;

using System.Collections.Generic;

/// <summary>
/// Pure, exact comparison for already-certified candidate facts.  This
/// function never mutates candidates.
/// </summary>
public static class DTIOApprovedCandidateSelector {
    public static int Select(
        IList<DTIOApprovedCandidateSelectionFact> candidates,
        long retainedRouteProofId) {
        if (candidates == null || candidates.Count == 0) {
            return -1;
        }

        int retained = -1;
        int bestDistance = -1;
        for (int i = 0; i < candidates.Count; ++i) {
            DTIOApprovedCandidateSelectionFact candidate = candidates[i];
            if (!candidate.IsCurrent ||
                candidate.RouteProofId <= 0 ||
                float.IsNaN(candidate.DistanceSqr)) {
                continue;
            }
            if (candidate.RouteProofId == retainedRouteProofId &&
                (retained < 0 || IsBetterTie(candidate, candidates[retained]))) {
                retained = i;
            }
            if (bestDistance < 0 ||
                IsBetter(candidate, candidates[bestDistance])) {
                bestDistance = i;
            }
        }
        return retained >= 0 ? retained : bestDistance;
    }

    private static bool IsBetter(
        DTIOApprovedCandidateSelectionFact candidate,
        DTIOApprovedCandidateSelectionFact current) {
        int distance = candidate.DistanceSqr.CompareTo(current.DistanceSqr);
        return distance < 0 || (distance == 0 && IsBetterTie(candidate, current));
    }

    private static bool IsBetterTie(
        DTIOApprovedCandidateSelectionFact candidate,
        DTIOApprovedCandidateSelectionFact current) {
        return candidate.CandidateIndex < current.CandidateIndex ||
            (candidate.CandidateIndex == current.CandidateIndex &&
                candidate.RouteProofId < current.RouteProofId);
    }
}
