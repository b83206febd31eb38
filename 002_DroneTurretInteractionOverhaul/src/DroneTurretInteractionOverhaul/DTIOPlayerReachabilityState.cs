/*
 * Reachability vocabulary: a public reachability state, route kinds, a loot access evidence
 * record, and kernel readiness, raid gate and task family enums.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public enum DTIOPlayerReachabilityState : byte
    {
        Unknown,
        Pending,
        Reachable,
        Blocked,
        OutsideRadius
    }

    internal enum DTIOPlayerReachabilityRouteKind : byte
    {
        Combat = 0,
        Loot = 1,
        SleeperTrigger = 2,
        Follow = 3,
    }

    /// <summary>
    /// Bundles the state and reason with standing and corridor candidate counts, the access point
    /// and blocker found, a locked door barrier count, a separate lock bypass state, and the
    /// field's node count and age.
    /// </summary>
    public struct DTIOLootAccessEvidence
    {
        public DTIOPlayerReachabilityState State;
        public string Reason;
        public int DroneEntityId;
        public int OwnerEntityId;
        public Vector3i BlockPosition;
        public int StandingCandidateCount;
        public int CorridorCandidateCount;
        public Vector3 ReachableAccessPoint;
        public Vector3i BlockerPosition;
        public string BlockerName;
        public int LockedDoorBarrierCount;
        public DTIOPlayerReachabilityState LockBypassState;
        public int FieldNodeCount;
        public float FieldAgeSeconds;
    }

    /// <summary>
    /// Names and values match DTIOFleetCombatReadiness member for member (0 to 2), but the two are
    /// distinct types.
    /// </summary>
    public enum DTIOKernelCombatReadiness : byte
    {
        None = 0,
        Pending = 1,
        Ready = 2,
    }

    public enum DTIOKernelRaidGate : byte
    {
        FleetZeroCombat = 0,
        RawContactsEmpty = 1,
        PerDroneIdle = 2,
    }

    /// <summary>
    /// Names and values match DTIOFleetTaskFamily (0 to 4), but a cast is needed to move between
    /// them.
    /// </summary>
    public enum DTIOKernelTaskFamily : byte
    {
        Companion = 0,
        Loot = 1,
        Logistics = 2,
        Combat = 3,
        Raid = 4,
    }
}
