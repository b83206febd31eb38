using System;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Keeps the drone's authority revision counter in the metadata of its original item value.
    /// The value is also mirrored under the legacy key that earlier builds used, so existing
    /// saves keep their revision.
    /// </summary>
#pragma warning disable SA1649, SA1402

    public static class DTIOOperationPanelAuthorityRuntime
    {
        public const string RevisionMetadataKey = "DTIOOperationPanelAuthorityRevision";
        private const string LegacyCombatRevisionMetadataKey = "DTIODroneCombatPolicyRevision";

        public static long GetRevision(EntityDrone drone)
        {
            // A null drone reads as revision 0.
            return drone != null ? GetRevision(drone.OriginalItemValue) : 0L;
        }

        public static long GetRevision(ItemValue itemValue)
        {
            int revision;
            if (itemValue != null && itemValue.TryGetMetadata(RevisionMetadataKey, out revision))
            {
                // Negative stored values read as 0.
                return Math.Max(0, revision);
            }
            // Fall back to the revision that earlier builds stored under the legacy key.
            if (itemValue != null && itemValue.TryGetMetadata(LegacyCombatRevisionMetadataKey, out revision))
            {
                return Math.Max(0, revision);
            }
            return 0L;
        }

        internal static long Advance(EntityDrone drone)
        {
            // Saturates at int.MaxValue because the metadata holds an int. Once there, each
            // Advance returns int.MaxValue again.
            long next = Math.Min(int.MaxValue, GetRevision(drone) + 1L);
            SetRevision(drone, next);
            return next;
        }

        internal static void SetRevision(EntityDrone drone, long revision)
        {
            // Without an item value nothing is stored, but Advance still returns the next
            // revision.
            if (drone == null || drone.OriginalItemValue == null)
            {
                return;
            }
            // Clamped before narrowing: a requested 3000000000 is stored as 2147483647, and -5 as
            // 0.
            int value = (int)Math.Max(0L, Math.Min(int.MaxValue, revision));
            drone.OriginalItemValue.SetMetadata(RevisionMetadataKey, value);
            // Keep the legacy key alongside the new key so older reads see the same revision.
            drone.OriginalItemValue.SetMetadata(LegacyCombatRevisionMetadataKey, value);
        }
    }
}
