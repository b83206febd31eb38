/*
 * Virtual store commit outcomes; Committed is 0, the default value.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIOVirtualStoreCommitStatus
    {
        Committed = 0,
        RevisionConflict,
        NotServerAuthority,
        InvalidTransaction
    }
}
