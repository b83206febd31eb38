/*
 * Player-contact route dispositions with fixed byte values, starting with Approve at 0.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIOPlayerContactRouteDisposition : byte
    {
        Approve = 0,
        Hold = 1,
        Continue = 2,
        Abort = 3
    }
}
