/*
 * Builds a box centred on the owner's chest, 40 units wide and deep and 6 tall, and offers tests
 * against it: containment, clamping a point into it, and whether a target lies within weapon range
 * of its surface. The centre is re-read from the owner on every call, so the box follows the
 * player and no state is stored.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIODroneCombatActivityBoxRuntime
    {
        internal const float HorizontalHalfExtent = 20f;
        internal const float VerticalHalfExtent = 3f;
        internal const float TargetVerticalHalfExtent = 3f;
        internal const float MaximumSupportedWeaponRange = 40f;

        internal static Vector3 ResolveCenter(EntityPlayer owner)
        {
            // A null owner centres everything at the world origin.
            return owner != null ? owner.getChestPosition() : Vector3.zero;
        }

        internal static Bounds ResolveActivityBounds(EntityPlayer owner)
        {
            // Bounds takes full sizes, so 40 horizontally and 6 vertically give half extents of 20
            // and 3, the same box that Clamp uses.
            return new Bounds(
                ResolveCenter(owner),
                new Vector3(
                    MaximumSupportedWeaponRange,
                    (VerticalHalfExtent * 2f),
                    MaximumSupportedWeaponRange));
        }

        internal static Bounds ResolveTargetQueryBounds(EntityPlayer owner, float weaponRange)
        {
            // A negative range counts as zero, so the query box never shrinks below 40 by 6 by 40.
            // A range of 10 gives a 60 by 26 by 60 box.
            float clampedWeaponRange = Mathf.Max(0f, weaponRange);
            float horizontalHalfExtent = HorizontalHalfExtent + clampedWeaponRange;
            float verticalHalfExtent = TargetVerticalHalfExtent + clampedWeaponRange;

            return new Bounds(
                ResolveCenter(owner),
                new Vector3(
                    horizontalHalfExtent * 2f,
                    verticalHalfExtent * 2f,
                    horizontalHalfExtent * 2f));
        }

        internal static bool Contains(EntityPlayer owner, Vector3 point)
        {
            // Returns false for a null owner rather than testing against a box at the origin.
            return owner != null && ResolveActivityBounds(owner).Contains(point);
        }

        internal static Vector3 Clamp(EntityPlayer owner, Vector3 point)
        {
            if (owner == null)
                return point;

            Vector3 center = ResolveCenter(owner);
            // Each axis is clamped on its own, which gives the nearest point in the box. With the
            // centre at the origin, (25, 5, -3) becomes (20, 3, -3).
            point.x = Mathf.Clamp(
                point.x,
                center.x - HorizontalHalfExtent,
                center.x + HorizontalHalfExtent);
            point.y = Mathf.Clamp(
                point.y,
                center.y - VerticalHalfExtent,
                center.y + VerticalHalfExtent);
            point.z = Mathf.Clamp(
                point.z,
                center.z - HorizontalHalfExtent,
                center.z + HorizontalHalfExtent);
            return point;
        }

        internal static bool IsTargetReachable(
            EntityPlayer owner,
            EntityAlive target,
            float weaponRange)
        {
            if (owner == null || target == null)
                return false;

            Vector3 targetPosition = target.getChestPosition();
            Vector3 center = ResolveCenter(owner);
            // Each delta is how far the target sticks out past the box on that axis, or zero
            // inside it. Target (26, 0, 8) with range 10 gives 36 <= 100, so it is reachable.
            float dx = Mathf.Max(0f, Mathf.Abs(targetPosition.x - center.x) - HorizontalHalfExtent);
            float dy = Mathf.Max(0f, Mathf.Abs(targetPosition.y - center.y) - VerticalHalfExtent);
            float dz = Mathf.Max(0f, Mathf.Abs(targetPosition.z - center.z) - HorizontalHalfExtent);
            // The 0.1 floor lets targets inside the box, or just touching it, pass even when the
            // range is zero or negative.
            float effectiveWeaponRange = Mathf.Max(0.1f, weaponRange);
            return ((dx * dx) + (dy * dy) + (dz * dz))
                <= (effectiveWeaponRange * effectiveWeaponRange);
        }

        internal static bool IsWithinTargetVerticalBand(EntityPlayer owner, EntityAlive target)
        {
            if (owner == null || target == null)
                return false;

            Vector3 targetPosition = target.getChestPosition();
            Vector3 center = ResolveCenter(owner);
            // Only height is checked, and the bound is inclusive; horizontal distance is ignored.
            return Mathf.Abs(targetPosition.y - center.y) <= TargetVerticalHalfExtent;
        }
    }
}
