/*
 * Decides whether a drone may open a container for its owner, returning a short reason string when
 * it may not and null when nothing blocks it. GetBlockReason checks in a fixed order: a missing
 * container, then a lock held through LockManager, then the storage's lock and lockpick features.
 * Only that last step consults DTIOLockedContainerCapabilityAuthority. Its provider returns false
 * for every input, so any locked or lockpick-protected storage container currently gets a block
 * reason.
 */
using UnityEngine;

#pragma warning disable SA1649, SA1402

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOLockedContainerCapabilityAuthority
    {
        /// <summary>
        /// Every capability question goes through this single instance, which is created once when
        /// the type loads.
        /// </summary>
        private static readonly IDTIOLockedContainerCapabilityProvider Provider =
            new DisabledLockedContainerCapabilityProvider();

        public static bool CanOpenLockedContainer(
            EntityDrone drone,
            EntityPlayer owner,
            ITileEntityLootable container)
        {
            return Provider.CanOpenLockedContainer(drone, owner, container);
        }

        private sealed class DisabledLockedContainerCapabilityProvider : IDTIOLockedContainerCapabilityProvider
        {
            public bool CanOpenLockedContainer(
                EntityDrone drone,
                EntityPlayer owner,
                ITileEntityLootable container)
            {
                return false;
            }
        }
    }

    internal static class DTIOContainerLockAuthority
    {
        /// <summary>
        /// Returns null to allow access and a non-empty reason to block it, so callers must treat
        /// any non-null result as a refusal.
        /// </summary>
        public static string GetBlockReason(
            EntityDrone drone,
            EntityPlayer owner,
            ITileEntityLootable container)
        {
            if (container == null)
            {
                return "null-lootable";
            }
            if (LockManager.Instance != null && LockManager.Instance.IsLockedServer(container, 0))
            {
                return "container-in-use";
            }

            // A lootable that is not TEFeatureStorage has no lock or lockpick features to inspect,
            // so once it passes the in-use check it is never blocked.
            TEFeatureStorage storage = container as TEFeatureStorage;
            if (storage == null)
            {
                return null;
            }

            bool needsLockpicking = storage.lockpickFeature != null && storage.lockpickFeature.NeedsLockpicking();
            bool locked = storage.lockFeature != null && storage.lockFeature.IsLocked();
            if (!needsLockpicking && !locked)
            {
                return null;
            }

            // A locked or lockpick-protected container opens only through a matching capability provider.
            if (DTIOLockedContainerCapabilityAuthority.CanOpenLockedContainer(drone, owner, container))
            {
                return null;
            }
            // When a container both needs lockpicking and is locked, the lockpick reason is the
            // one reported.
            return needsLockpicking
                ? "locked-container-capability-required-lockpick"
                : "locked-container-capability-required-feature-lock";
        }
    }
}
