namespace DroneTurretInteractionOverhaul
{
    // The generation a motion lease is taken with when no navigation route stands behind it.
    // DTIODroneBehaviorCoordinator.TryAcquireMotionLease takes an int generation: the
    // navigation executor passes its route request id (1, 2, ...), while a runtime that
    // steers the drone itself (auto-loot direct flight) takes the lease for plain movement.
    // Which behaviour wins a lease is decided by DTIODroneBehaviorOwner, not by this value.
    public static class DTIODroneMotionPriority
    {
        /// <summary>
        /// Zero lies outside the route request ids 1, 2, ..., so a plain movement lease never
        /// carries a route's generation.
        /// </summary>
        public const int Movement = 0;
    }
}
