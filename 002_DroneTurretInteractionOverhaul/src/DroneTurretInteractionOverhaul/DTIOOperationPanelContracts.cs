/*
 * Byte-backed operation panel enums for drawers, aggregate toggle state, command progress, rule
 * consistency, result codes and panel lifecycle, each numbered implicitly from its first member.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIOOperationPanelDrawerKind : byte
    {
        None,
        Reload,
        Modules,
        Maintenance,
        /// <summary>
        /// Backpack is an alias with the same value as Modules (2), so the two compare equal and
        /// ToString on that value may print either name.
        /// </summary>
        Backpack = Modules
    }

    public enum DTIOOperationPanelAggregateState : byte
    {
        Unavailable,
        Off,
        On,
        Mixed
    }

    public enum DTIOOperationPanelCommandState : byte
    {
        Ready,
        Disabled,
        Pending,
        Succeeded,
        Rejected,
        UnknownResult
    }

    public enum DTIOOperationPanelRuleConsistency : byte
    {
        Missing,
        Consistent,
        Mixed
    }

    public enum DTIOOperationPanelResultCode : byte
    {
        None,
        Accepted,
        Rejected,
        Duplicate,
        StaleRevision,
        InvalidTarget,
        NotOwner,
        OutOfRange,
        ResourceUnavailable,
        CapacityUnavailable,
        TimeoutUnknown,
        ServerError
    }

    public enum DTIOOperationPanelLifecycleState : byte
    {
        Closed,
        Opening,
        Active,
        SuspendedForXUi,
        Closing,
        Error
    }
}
