/*
 * Picks the index of one candidate from the list, or -1 when the list is null or empty or has no
 * eligible entry. An entry is eligible only when it is current, has a positive route proof id and
 * a distance that is not NaN. An eligible entry carrying the retained proof id wins over any
 * nearer entry.
 */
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
        int bestIndex = -1;
        for (int i = 0; i < candidates.Count; ++i) {
            DTIOApprovedCandidateSelectionFact candidate = candidates[i];
            if (!candidate.IsCurrent ||
                candidate.RouteProofId <= 0 ||
                float.IsNaN(candidate.DistanceSqr)) {
                continue;
            }
            // Several entries may share the retained id; among them the lowest CandidateIndex
            // wins, then the lower proof id. A retained id of zero or less never matches, because
            // such entries were skipped above.
            if (candidate.RouteProofId == retainedRouteProofId &&
                (retained < 0 || IsBetterTie(candidate, candidates[retained]))) {
                retained = i;
            }
            if (bestIndex < 0 ||
                IsBetter(candidate, candidates[bestIndex])) {
                bestIndex = i;
            }
        }
        return retained >= 0 ? retained : bestIndex;
    }

    private static bool IsBetter(
        DTIOApprovedCandidateSelectionFact candidate,
        DTIOApprovedCandidateSelectionFact current) {
        int distanceOrder = candidate.DistanceSqr.CompareTo(current.DistanceSqr);
        return distanceOrder < 0 || (distanceOrder == 0 && IsBetterTie(candidate, current));
    }

    private static bool IsBetterTie(
        DTIOApprovedCandidateSelectionFact candidate,
        DTIOApprovedCandidateSelectionFact current) {
        return candidate.CandidateIndex < current.CandidateIndex ||
            (candidate.CandidateIndex == current.CandidateIndex &&
                candidate.RouteProofId < current.RouteProofId);
    }
}
