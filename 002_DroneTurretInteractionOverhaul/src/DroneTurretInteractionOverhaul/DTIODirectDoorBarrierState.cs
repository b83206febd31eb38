/*
 * Lists the reasons a direct door scan can be rejected and the resulting barrier states. Both put
 * None at zero, so a default-initialized value means no rejection and no barrier.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIODirectDoorScanRejectReason : byte
    {
        None = 0,
        InvalidContext,
        NoContainingVolume,
        BuildDeferred,
        ChunkUnavailable,
        CavityNodeLimit,
        RawProbeLimit,
        VolumeBoundaryReached,
        DoorContactLimit,
        NoDoorCandidate,
        DoorOpen,
        TangentialDoorContact,
        NonVerticalDoor,
        DiagonalDoor,
        DoorSidesAlreadyConnected,
        ExteriorBlocked,
        ExteriorOverlapSaturated,
        ExteriorColliderBlocked,
        TargetLeftCavity,
        DroneAlreadyOnTargetSide
    }

    internal enum DTIODirectDoorBarrierState : byte
    {
        /// <summary>
        /// Values are fixed at 0 to 3, so stored or sent numbers keep their meaning if members
        /// move.
        /// </summary>
        None = 0,
        OpenAuthorized = 1,
        BreachAuthorized = 2,
        HardBlocked = 3
    }
}
