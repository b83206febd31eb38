/*
 * Navigation execution states, byte-backed, from Pending at 0 to Blocked at 4.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIONavigationExecutionState : byte
    {
        Pending = 0,
        Moving = 1,
        Arrived = 2,
        Rejected = 3,
        Blocked = 4
    }
}
