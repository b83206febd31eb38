/*
 * Two public data structs. The first describes a fleet combat candidate target with eligibility,
 * backoff, readiness, priority tier and sleeper and threat flags. The second records a route
 * backoff transition for a drone and target pair, with a key, observation and until times, and
 * fingerprints.
 */
namespace DroneTurretInteractionOverhaul
{
    public struct DTIOFleetCombatCandidateFact
    {
        public int TargetEntityId;
        public bool Eligible;
        public bool BackedOff;
        public DTIOKernelCombatReadiness Readiness;
        public int PriorityTier;
        public float DistanceSqr;
        public bool IsContinuation;
        public bool IsSleeper;
        public bool IsSleeping;
        public bool IsThreat;
        public string Reason;
        public string BackoffStatus;
        public DTIOCombatRouteBackoffFingerprint BackoffFingerprint;
    }

    public struct DTIOCombatRouteBackoffTransition
    {
        public long Key;
        public int DroneEntityId;
        public int TargetEntityId;
        public string Action;
        public string Reason;
        public float ObservationUnityTime;
        public float UntilUnityTime;
        public DTIOCombatRouteBackoffFingerprint Fingerprint;
        /// <summary>
        /// A struct field cannot be null, so this flag tells whether CurrentFingerprint holds a
        /// real value.
        /// </summary>
        public bool HasCurrentFingerprint;
        public DTIOCombatRouteBackoffFingerprint CurrentFingerprint;
    }
}
