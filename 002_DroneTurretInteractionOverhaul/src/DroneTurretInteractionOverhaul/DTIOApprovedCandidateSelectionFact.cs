/*
 * Holds one approved candidate's index, route proof id, squared distance and current-choice flag.
 */
namespace DroneTurretInteractionOverhaul
{
    public struct DTIOApprovedCandidateSelectionFact
    {
        public int CandidateIndex;
        public long RouteProofId;
        public float DistanceSqr;
        public bool IsCurrent;
    }
}
