/*
 * Tactical observation types: weak entry actions, path freshness grades, and a snapshot struct for
 * one nearby entity. The snapshot holds sleeper state, attack and revenge targets, distances, path
 * data, block-breaking flags, the reachability field and sleeper volume data.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIOWeakEntryAction : byte
    {
        None = 0,
        Move = 1,
        Hold = 2,
        Recover = 3
    }

    internal enum DTIOTacticalPathFreshness : byte
    {
        /// <summary>
        /// Values are explicit from 0 to 6, with Fresh the highest, so stored numbers survive
        /// reordering.
        /// </summary>
        NotThreat = 0,
        NoNavigator = 1,
        Planning = 2,
        Missing = 3,
        Finished = 4,
        EndpointMismatch = 5,
        Fresh = 6
    }

    internal struct DTIOTacticalProximityObservation
    {
        internal int EntityId;
        internal bool IsSleeper;
        internal bool IsSleeping;
        internal bool SleepingOrWakingUp;
        internal int AttackTargetEntityId;
        internal string AttackRelation;
        internal int RevengeTargetEntityId;
        internal string RevengeRelation;
        /// <summary>
        /// Distances to the owner, path endpoint and nearest reachable node are squared, so compare
        /// them with squared thresholds; a range of 10 becomes 100.
        /// </summary>
        internal float OwnerDistanceSqr;
        internal float VerticalDistance;
        internal DTIOTacticalPathFreshness PathFreshness;
        internal int PathNodeCount;
        internal float PathEndpointDistanceSqr;
        internal bool IsBreakingBlocks;
        internal bool IsBreakingDoors;
        internal float BlockedTime;
        internal DTIOPlayerReachabilityState ReachabilityFieldState;
        internal int ReachabilityNodeCount;
        internal float ReachabilityFieldAgeSeconds;
        /// <summary>
        /// Tells whether the squared distance below refers to an actual nearest reachable node.
        /// </summary>
        internal bool HasNearestReachableNode;
        internal float NearestReachableDomainDistanceSqr;
        internal int SleeperVolumeId;
        internal int SleeperGroupId;
        internal bool SleeperVolumeSpawned;
        internal bool SleeperVolumeSpawning;
        /// <summary>
        /// Minimum and maximum are the sleeper volume's corner cells as integer coordinates.
        /// </summary>
        internal Vector3i SleeperVolumeMinimum;
        internal Vector3i SleeperVolumeMaximum;
    }
}
