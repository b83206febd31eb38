/*
 * Checks whether a drone, modelled as a sphere of a given radius, can move in a straight line
 * between two world points. A Unity scene-collider check runs first. If it passes, the segment is
 * sampled at steps of about 0.24 units, and each sample sphere is tested against voxel block
 * collision boxes and then against active hazard colliders. Door and field blocks that the
 * traversal provider authorizes are skipped when they are open, or whenever closed authorized
 * doors are allowed. The first failing sample stops the walk and is described in the diagnostics
 * string, while a pass reports the sample count.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIODroneRouteSegmentAuthority
    {
        /// <summary>
        /// Distance between samples along the segment. Smaller values catch thinner obstacles but
        /// cost more block lookups per segment.
        /// </summary>
        private const float SampleSpacing = 0.24f;

        /// <summary>
        /// Runs a plain validation with no conditional door, passing false and a zero position to
        /// the overload that takes one.
        /// </summary>
        internal static bool TryValidate(
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld,
            Vector3 endWorld,
            float radius,
            bool allowClosedAuthorizedDoors,
            out string diagnostics)
        {
            return TryValidate(
                world,
                traversalProvider,
                startWorld,
                endWorld,
                radius,
                allowClosedAuthorizedDoors,
                false,
                Vector3i.zero,
                out diagnostics);
        }

        /// <summary>
        /// Runs a normal validation that includes every sample from the start point to the end
        /// point.
        /// </summary>
        internal static bool TryValidate(
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld,
            Vector3 endWorld,
            float radius,
            bool allowClosedAuthorizedDoors,
            bool hasConditionalDoor,
            Vector3i conditionalDoorPosition,
            out string diagnostics)
        {
            return TryValidateCore(
                world,
                traversalProvider,
                startWorld,
                endWorld,
                radius,
                allowClosedAuthorizedDoors,
                hasConditionalDoor,
                conditionalDoorPosition,
                false,
                out diagnostics);
        }

        /// <summary>
        /// Runs the same checks for a drone that may start overlapping geometry. The scene check
        /// uses its entry-escape variant, and sample 0 (the start point itself) is skipped in the
        /// voxel and hazard loop.
        /// </summary>
        internal static bool TryValidateEntryEscape(
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld,
            Vector3 endWorld,
            float radius,
            bool allowClosedAuthorizedDoors,
            bool hasConditionalDoor,
            Vector3i conditionalDoorPosition,
            out string diagnostics)
        {
            return TryValidateCore(
                world,
                traversalProvider,
                startWorld,
                endWorld,
                radius,
                allowClosedAuthorizedDoors,
                hasConditionalDoor,
                conditionalDoorPosition,
                true,
                out diagnostics);
        }

        private static bool TryValidateCore(
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld,
            Vector3 endWorld,
            float radius,
            bool allowClosedAuthorizedDoors,
            bool hasConditionalDoor,
            Vector3i conditionalDoorPosition,
            bool allowStartOverlapEscape,
            out string diagnostics)
        {
            // Stays as the result when the world or provider is null or the radius is zero or
            // negative.
            diagnostics = "invalid-segment-authority";
            if (world == null || traversalProvider == null || radius <= 0f)
            {
                return false;
            }

            string unitySceneDiagnostics;
            // Scene colliders are checked before any voxel sampling. On failure, their diagnostics
            // are passed back unchanged.
            bool unitySceneClear = allowStartOverlapEscape
                ? DTIOUnitySceneColliderAuthority.TryValidateEntryEscape(
                    world,
                    traversalProvider,
                    startWorld,
                    endWorld,
                    radius,
                    allowClosedAuthorizedDoors,
                    hasConditionalDoor,
                    conditionalDoorPosition,
                    out unitySceneDiagnostics)
                : DTIOUnitySceneColliderAuthority.TryValidate(
                    world,
                    traversalProvider,
                    startWorld,
                    endWorld,
                    radius,
                    allowClosedAuthorizedDoors,
                    hasConditionalDoor,
                    conditionalDoorPosition,
                    out unitySceneDiagnostics);
            if (!unitySceneClear)
            {
                diagnostics = unitySceneDiagnostics;
                return false;
            }

            float distance = Vector3.Distance(startWorld, endWorld);
            // For a distance of 1.0, 1 / 0.24 ≈ 4.17 rounds up to 5 segments, giving samples at
            // fractions 0, 0.2, 0.4, 0.6, 0.8 and 1. A zero-length segment still gets 1 segment,
            // which also keeps the i / segmentCount division from dividing by zero.
            int segmentCount = Mathf.Max(1, Mathf.CeilToInt(distance / SampleSpacing));
            // One buffer is reused for every sample and block to avoid allocations.
            // IsDroneSphereClear clears it before each fill.
            List<Bounds> collisionBounds = new List<Bounds>(4);
            // Starts at 1 in escape mode so the overlapping start point is not tested. The end
            // point (i == segmentCount) is always tested.
            for (int i = allowStartOverlapEscape ? 1 : 0; i <= segmentCount; i++)
            {
                Vector3 sample = Vector3.Lerp(startWorld, endWorld, i / (float)segmentCount);
                Vector3i blocker;
                string blockerName;
                if (!IsDroneSphereClear(
                    world,
                    traversalProvider,
                    sample,
                    radius,
                    collisionBounds,
                    allowClosedAuthorizedDoors,
                    out blocker,
                    out blockerName))
                {
                    diagnostics =
                        "voxel-blocked sample="
                        + i
                        + "/"
                        + segmentCount
                        + " block="
                        + blocker
                        + " blockName="
                        + blockerName
                        + " radius="
                        + radius.ToCultureInvariantString("0.###");
                    return false;
                }

                string hazardName;
                if (IntersectsActiveHazard(sample, radius, out hazardName))
                {
                    diagnostics =
                        "active-hazard sample="
                        + i
                        + "/"
                        + segmentCount
                        + " hazard="
                        + hazardName
                        + " radius="
                        + radius.ToCultureInvariantString("0.###");
                    return false;
                }
            }

            // The reported count is segmentCount + 1 even when the start sample was skipped.
            diagnostics =
                "segment-approved samples="
                + (segmentCount + 1)
                + " startEscape="
                + allowStartOverlapEscape
                + " radius="
                + radius.ToCultureInvariantString("0.###");
            return true;
        }

        /// <summary>
        /// Tests the sphere against the collision boxes of every block cell touched by its bounding
        /// cube. For a center x of 10.5 and a radius of 0.6, minX = 9 and maxX = 11, so three
        /// columns are scanned on that axis. The first overlapping box sets the blocker outputs and
        /// returns false.
        /// </summary>
        private static bool IsDroneSphereClear(
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 center,
            float radius,
            List<Bounds> collisionBounds,
            bool allowClosedAuthorizedDoors,
            out Vector3i blocker,
            out string blockerName)
        {
            blocker = Vector3i.zero;
            blockerName = string.Empty;
            int minX = Mathf.FloorToInt(center.x - radius);
            int maxX = Mathf.FloorToInt(center.x + radius);
            int minY = Mathf.FloorToInt(center.y - radius);
            int maxY = Mathf.FloorToInt(center.y + radius);
            int minZ = Mathf.FloorToInt(center.z - radius);
            int maxZ = Mathf.FloorToInt(center.z + radius);
            float radiusSquared = radius * radius;
            for (int y = minY; y <= maxY; y++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        Vector3i candidate = new Vector3i(x, y, z);
                        BlockValue blockValue = world.GetBlock(candidate);
                        Block block = blockValue.Block;
                        // Empty cells and blocks that do not collide with movement cannot block
                        // the drone.
                        if (block == null
                            || !block.IsCollideMovement)
                        {
                            continue;
                        }

                        // A door or field block is passable only if the provider authorizes it and
                        // it is either open or closed authorized doors are allowed. An
                        // unauthorized door is always tested like solid geometry.
                        if ((block.HasTag(BlockTags.Door)
                                || block.HasTag(BlockTags.Field))
                            && traversalProvider.IsAuthorizedDoorBlock(
                                candidate,
                                blockValue)
                            && (allowClosedAuthorizedDoors
                                || DTIODoorTraversalAuthority.IsDoorOpen(
                                    world,
                                    candidate,
                                    blockValue)))
                        {
                            continue;
                        }

                        collisionBounds.Clear();
                        // Fills the buffer with this block's boxes at its cell position, using 0
                        // as the extra argument.
                        block.GetCollisionAABB(
                            blockValue,
                            x,
                            y,
                            z,
                            0f,
                            collisionBounds);
                        // Clamping the center into each box gives the box point closest to it.
                        // Because the comparison is strictly less than radius squared, a sphere
                        // that exactly touches a box still counts as clear.
                        for (int i = 0; i < collisionBounds.Count; i++)
                        {
                            Bounds bounds = collisionBounds[i];
                            float closestX =
                                Mathf.Clamp(center.x, bounds.min.x, bounds.max.x);
                            float closestY =
                                Mathf.Clamp(center.y, bounds.min.y, bounds.max.y);
                            float closestZ =
                                Mathf.Clamp(center.z, bounds.min.z, bounds.max.z);
                            float deltaX = center.x - closestX;
                            float deltaY = center.y - closestY;
                            float deltaZ = center.z - closestZ;
                            if (deltaX * deltaX
                                    + deltaY * deltaY
                                    + deltaZ * deltaZ
                                < radiusSquared)
                            {
                                blocker = candidate;
                                blockerName = block.GetBlockName();
                                return false;
                            }
                        }
                    }
                }
            }

            // No block box in the scanned cells reached inside the sphere.
            return true;
        }

        /// <summary>
        /// Reports the first collider near the sample whose own or parent HazardDamageController is
        /// active.
        /// </summary>
        private static bool IntersectsActiveHazard(
            Vector3 centerWorld,
            float radius,
            out string hazardName)
        {
            hazardName = string.Empty;
            // Unity physics works in scene space shifted by Origin.position, so the world point is
            // converted first. All layers are included (~0), and trigger colliders count too.
            Collider[] colliders = Physics.OverlapSphere(
                centerWorld - Origin.position,
                radius,
                ~0,
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < colliders.Length; i++)
            {
                Collider collider = colliders[i];
                if (collider == null)
                {
                    continue;
                }

                // Looks for the controller on the collider itself first, then up its parents.
                HazardDamageController hazard =
                    collider.GetComponent<HazardDamageController>();
                if (hazard == null)
                {
                    hazard =
                        collider.GetComponentInParent<HazardDamageController>();
                }

                // Hazards that exist but are not active do not block the segment.
                if (hazard == null || !hazard.IsActive)
                {
                    continue;
                }

                // Reports the collider's name rather than the controller's object name.
                hazardName = collider.name;
                return true;
            }

            return false;
        }
    }
}
