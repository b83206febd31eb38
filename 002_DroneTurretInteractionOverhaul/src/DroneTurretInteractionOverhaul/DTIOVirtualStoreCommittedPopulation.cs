/*
 * Defines data carriers for virtual store commits. The first is an immutable commit result holding
 * a status and the base and current revisions, whose Committed property is true only for the
 * Committed status. The second is a mutable record of an ammo preparation's base revision,
 * payload, ammo name, entry index, previous count and exact cost.
 */
using System.Runtime.CompilerServices;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public sealed class DTIOVirtualStoreCommitResult
    {
        internal DTIOVirtualStoreCommitResult(DTIOVirtualStoreCommitStatus status, long baseRevision, long currentRevision)
        {
            Status = status;
            BaseRevision = baseRevision;
            CurrentRevision = currentRevision;
        }

        public DTIOVirtualStoreCommitStatus Status { get; private set; }
        public long BaseRevision { get; private set; }
        public long CurrentRevision { get; private set; }
        public bool Committed { get { return Status == DTIOVirtualStoreCommitStatus.Committed; } }
    }

    internal sealed class DTIOCompatibleAmmoPreparation
    {
        internal long BaseRevision;
        internal ItemValue PayloadItem;
        internal string AmmoItemName;
        internal int EntryIndex;
        internal int BeforeCount;
        internal int ExactAmmoCost;
    }
}
