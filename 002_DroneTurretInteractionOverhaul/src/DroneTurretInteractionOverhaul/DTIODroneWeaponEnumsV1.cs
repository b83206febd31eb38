/*
 * Byte-backed weapon enums for delivery family, authorization kind, lifecycle reason and execution
 * status. Each starts at 1, so a default zero matches no named member.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIODroneWeaponDeliveryFamilyV1 : byte
    {
        /// <summary>
        /// Later members follow as 2, 3 and 4.
        /// </summary>
        Hitscan = 1,
        Projectile,
        Beam,
        ContinuousBeam
    }

    public enum DTIODroneWeaponAuthorizationKindV1 : byte
    {
        DirectLine = 1
    }

    public enum DTIODroneWeaponLifecycleReasonV1 : byte
    {
        CombatStopped = 1,
        TargetLost,
        AuthorizationDenied,
        AmmoCommitFailed,
        WeaponRemoved,
        ProviderFaulted,
        EntityUnloaded,
        WorldShuttingDown,
        GameShutdown
    }

    public enum DTIODroneWeaponExecutionStatusV1 : byte
    {
        Executed = 1,
        RejectedBeforeIrreversibleEffect,
        CommittedExecutionFailed
    }
}
