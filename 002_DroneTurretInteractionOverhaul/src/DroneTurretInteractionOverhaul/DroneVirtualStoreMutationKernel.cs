/*
 * Holds a pure compare-and-set step for the virtual ammo count. The caller passes the revision and
 * count it last read, plus the store's live values by reference, which change only when the debit
 * commits.
 */
namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Списывает боезапас только если ревизия и счётчик совпадают с ожидаемыми
    /// значениями; при успехе ревизия увеличивается на единицу.
    /// </summary>
    internal static class DTIODroneVirtualStoreMutationKernel
    {
        internal static DTIOVirtualStoreCommitStatus TryApplyAmmoDebit(
            long baseRevision,
            ref long currentRevision,
            int expectedCount,
            int exactAmmoCost,
            ref int currentCount)
        {
            // Malformed input is rejected before any comparison: a negative base revision, a
            // negative expected count, or a cost below 1.
            if (baseRevision < 0L || expectedCount < 0 || exactAmmoCost < 1)
            {
                return DTIOVirtualStoreCommitStatus.InvalidTransaction;
            }
            // A stale read returns a conflict and leaves both live values untouched.
            if (currentRevision != baseRevision || currentCount != expectedCount)
            {
                return DTIOVirtualStoreCommitStatus.RevisionConflict;
            }
            // Example: a count of 2 with a cost of 3 is invalid and changes nothing.
            if (currentCount < exactAmmoCost)
            {
                return DTIOVirtualStoreCommitStatus.InvalidTransaction;
            }

            currentCount -= exactAmmoCost;
            // Because the revisions matched, base + 1 equals the old live revision + 1.
            currentRevision = baseRevision + 1L;
            return DTIOVirtualStoreCommitStatus.Committed;
        }
    }
}
