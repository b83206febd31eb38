/*
 * Byte-backed message tags for a rename request and its broadcast.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIODroneRenameMessageType : byte
    {
        RequestRename,
        BroadcastRename
    }
}
