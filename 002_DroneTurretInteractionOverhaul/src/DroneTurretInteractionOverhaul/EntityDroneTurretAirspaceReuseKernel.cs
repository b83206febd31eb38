/*
 * Pure boolean rules for when an active airspace snapshot may be reused and when a portal overlay
 * may apply.
 */
namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOAirspacePolicyKernel
    {
        internal static bool CanServeActiveSnapshot(
            bool hasActiveSnapshot,
            bool hasOwnerView,
            bool centerStale,
            bool activeSnapshotCoversRequest)
        {
            // A stale centre is tolerated only if the active snapshot still covers the request.
            return hasActiveSnapshot && hasOwnerView && (!centerStale || activeSnapshotCoversRequest);
        }

        internal static bool CanUsePortalOverlay(
            bool blockIdentityStable,
            bool doorResolved,
            bool affectsActiveSnapshot,
            bool everyAffectedSnapshotContainsPortal)
        {
            return blockIdentityStable && doorResolved && (!affectsActiveSnapshot || everyAffectedSnapshotContainsPortal);
        }
    }
}
