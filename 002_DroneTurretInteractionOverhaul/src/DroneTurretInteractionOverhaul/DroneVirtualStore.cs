/*
 * Defines value holders for a virtual store of power cores and ammo: an aggregate power status,
 * per-slot core snapshots, ammo entries, and a whole-store snapshot with a revision number. Every
 * constructor clamps or defaults its input, so negative counts, quantities and revisions become
 * zero and null strings or lists become empty ones. All fields are readonly and set once, so a
 * snapshot does not change after it is built.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public struct DTIOVirtualPowerStatus
    {
        public readonly int CoreCount;
        public readonly float Remaining;
        public readonly float Capacity;
        public readonly float LowestPercent;

        public DTIOVirtualPowerStatus(int coreCount, float remaining, float capacity, float lowestPercent)
        {
            // Example: a lowestPercent of 1.3 is stored as 1, and a coreCount of -2 is stored as
            // 0.
            CoreCount = Math.Max(0, coreCount);
            Remaining = Math.Max(0f, remaining);
            Capacity = Math.Max(0f, capacity);
            LowestPercent = Mathf.Clamp01(lowestPercent);
        }

        public bool HasCore => CoreCount > 0;
        /// <summary>
        /// Needs at least one core and more than 0.01 remaining, so 0.005 left counts as empty.
        /// </summary>
        public bool HasCharge => HasCore && Remaining > 0.01f;
        /// <summary>
        /// A capacity of 0.01 or less gives 0 instead of dividing. Otherwise 50 of 200 gives 0.25,
        /// and a remaining amount above capacity clamps to 1.
        /// </summary>
        public float Percent => Capacity > 0.01f ? Mathf.Clamp01(Remaining / Capacity) : 0f;
    }

    public sealed class DTIOVirtualPowerCoreSnapshot
    {
        public readonly int SlotIndex;
        public readonly bool Empty;
        public readonly string ItemName;
        public readonly string DisplayName;
        public readonly int Quality;
        public readonly float Remaining;
        public readonly float Capacity;
        public readonly int ItemType;
        public readonly ushort Seed;

        public DTIOVirtualPowerCoreSnapshot(
            int slotIndex,
            bool empty,
            string itemName,
            string displayName,
            int quality,
            float remaining,
            float capacity,
            int itemType,
            ushort seed)
        {
            SlotIndex = slotIndex;
            Empty = empty;
            ItemName = itemName ?? string.Empty;
            // Falls back to ItemName after that field's own null default, so DisplayName is never
            // null.
            DisplayName = displayName ?? ItemName;
            Quality = Math.Max(0, quality);
            Remaining = Math.Max(0f, remaining);
            Capacity = Math.Max(0f, capacity);
            ItemType = itemType;
            Seed = seed;
        }

        public float Percent => Capacity > 0.01f ? Mathf.Clamp01(Remaining / Capacity) : 0f;
    }

    public sealed class DTIOVirtualAmmoEntrySnapshot
    {
        public readonly string ItemName;
        public readonly string DisplayName;
        public readonly int Count;
        public readonly bool Preferred;

        public DTIOVirtualAmmoEntrySnapshot(string itemName, string displayName, int count, bool preferred)
        {
            ItemName = itemName ?? string.Empty;
            DisplayName = displayName ?? ItemName;
            Count = Math.Max(0, count);
            Preferred = preferred;
        }
    }

    public sealed class DTIOVirtualStoreSnapshot
    {
        public readonly long Revision;
        public readonly bool MigratedFromLegacyBag;
        public readonly bool StartupPromptAcknowledged;
        public readonly int AmmoCapacity;
        public readonly IList<DTIOVirtualPowerCoreSnapshot> PowerCores;
        public readonly IList<DTIOVirtualAmmoEntrySnapshot> AmmoEntries;
        public readonly string PreferredAmmoItemName;

        public DTIOVirtualStoreSnapshot(
            long revision,
            bool migratedFromLegacyBag,
            bool startupPromptAcknowledged,
            int ammoCapacity,
            IList<DTIOVirtualPowerCoreSnapshot> powerCores,
            IList<DTIOVirtualAmmoEntrySnapshot> ammoEntries,
            string preferredAmmoItemName)
        {
            // A negative revision is stored as 0.
            Revision = Math.Max(0L, revision);
            MigratedFromLegacyBag = migratedFromLegacyBag;
            StartupPromptAcknowledged = startupPromptAcknowledged;
            AmmoCapacity = Math.Max(0, ammoCapacity);
            // Null lists become empty arrays. Lists that are passed in are kept by reference, not
            // copied, so later changes by their owner show through.
            PowerCores = powerCores ?? new DTIOVirtualPowerCoreSnapshot[0];
            AmmoEntries = ammoEntries ?? new DTIOVirtualAmmoEntrySnapshot[0];
            PreferredAmmoItemName = preferredAmmoItemName ?? string.Empty;
        }
    }
}
