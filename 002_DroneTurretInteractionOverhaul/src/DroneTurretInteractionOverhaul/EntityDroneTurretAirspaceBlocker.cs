/*
 * Builds a spatial hash of collider bounds captured around a point and uses it to test whether a
 * straight movement segment runs into one of them. TryCapture gathers obstacles through the scene
 * collider authority and then constructs the snapshot. The constructor buckets each padded
 * obstacle into every block cell it spans. TryRejectSegment looks up the cells of the segment's
 * two endpoints and tests each obstacle listed there, as an inflated box, against a ray. Nothing
 * in the shown code changes the snapshot after construction.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal sealed class DTIOAirspaceColliderSnapshot
    {
        private const float BucketPadding = 0.36f;
        /// <summary>
        /// Obstacles whose padded bounds cover more block cells than this are not bucketed at all,
        /// so TryRejectSegment can never report them; they are only counted in
        /// SkippedBroadObstacleCount.
        /// </summary>
        private const int MaxCellsPerObstacle = 512;

        private readonly DTIOUnityObstacleBounds[] obstacles;
        /// <summary>
        /// Maps a block cell to the indices, into obstacles, of every indexed obstacle whose padded
        /// bounds touch that cell; ids within a bucket are in ascending order because the
        /// constructor walks obstacles in order.
        /// </summary>
        private readonly Dictionary<Vector3i, List<int>> obstacleIdsByCell;

        internal readonly int CapturedObstacleCount;
        internal readonly int IndexedObstacleCount;
        internal readonly int SkippedBroadObstacleCount;
        internal readonly string CaptureDiagnostics;

        private DTIOAirspaceColliderSnapshot(IList<DTIOUnityObstacleBounds> captured, string captureDiagnostics)
        {
            CaptureDiagnostics = captureDiagnostics ?? string.Empty;
            CapturedObstacleCount = captured != null ? captured.Count : 0;
            obstacles = captured != null ? new DTIOUnityObstacleBounds[captured.Count] : new DTIOUnityObstacleBounds[0];
            obstacleIdsByCell = new Dictionary<Vector3i, List<int>>();

            int indexed = 0;
            int skippedBroad = 0;
            for (int i = 0; i < obstacles.Length; i++)
            {
                obstacles[i] = captured[i];
                Bounds bounds = obstacles[i].WorldBounds;
                // Expand adds to the full size, so each face moves out by 0.36; an obstacle near a
                // cell edge then also registers in the neighbouring cell.
                bounds.Expand(0.72f);
                Vector3i min = World.worldToBlockPos(bounds.min);
                Vector3i max = World.worldToBlockPos(bounds.max);
                // Cell counts per axis are inclusive, and the first factor is widened to long so
                // the product cannot overflow int. Example: min (0,0,0) and max (7,7,7) give 8*8*8
                // = 512, which is indexed, while max (8,7,7) gives 576, which is skipped.
                long span = (long)(max.x - min.x + 1) * (max.y - min.y + 1) * (max.z - min.z + 1);
                if (span <= 0 || span > MaxCellsPerObstacle)
                {
                    skippedBroad++;
                    continue;
                }

                indexed++;
                for (int x = min.x; x <= max.x; x++)
                {
                    for (int y = min.y; y <= max.y; y++)
                    {
                        for (int z = min.z; z <= max.z; z++)
                        {
                            Vector3i key = new Vector3i(x, y, z);
                            List<int> ids;
                            if (!obstacleIdsByCell.TryGetValue(key, out ids))
                            {
                                ids = new List<int>(2);
                                obstacleIdsByCell.Add(key, ids);
                            }
                            ids.Add(i);
                        }
                    }
                }
            }

            IndexedObstacleCount = indexed;
            SkippedBroadObstacleCount = skippedBroad;
        }

        /// <summary>
        /// Returns false with the fixed invalid diagnostic for a null world or owner or a radius of
        /// zero or less, and with the capture's own diagnostic when capture fails. On success,
        /// diagnostics carries the capture text plus the indexed, bucket and skipped counts.
        /// </summary>
        internal static bool TryCapture(
            World world,
            EntityPlayer owner,
            Vector3 centerWorld,
            float radius,
            out DTIOAirspaceColliderSnapshot snapshot,
            out string diagnostics)
        {
            snapshot = null;
            diagnostics = "airspace-collider-snapshot-invalid";
            if (world == null || owner == null || radius <= 0f)
            {
                return false;
            }

            DTIOPlayerNavigationTraversalProvider provider = new DTIOPlayerNavigationTraversalProvider(
                world,
                owner.position - Origin.position,
                Origin.position,
                radius,
                DTIOPlayerNavigationCore.ResolveOwnerUserId(owner, world),
                null);
            List<DTIOUnityObstacleBounds> captured = new List<DTIOUnityObstacleBounds>(128);
            string captureDiagnostics;
            if (!DTIOUnitySceneColliderAuthority.TryCaptureTopologyObstacles(world, provider, centerWorld, radius, captured, out captureDiagnostics))
            {
                diagnostics = captureDiagnostics;
                return false;
            }

            snapshot = new DTIOAirspaceColliderSnapshot(captured, captureDiagnostics);
            diagnostics = captureDiagnostics
                + " indexed=" + snapshot.IndexedObstacleCount.ToString()
                + " buckets=" + snapshot.obstacleIdsByCell.Count.ToString()
                + " skippedBroad=" + snapshot.SkippedBroadObstacleCount.ToString();
            return true;
        }

        /// <summary>
        /// Returns true when the segment is blocked, and never rejects a segment of 0.001 or
        /// shorter. It consults only the bucket of the start cell and, when different, the end
        /// cell, so an obstacle indexed only in cells the segment crosses between them is not
        /// tested.
        /// </summary>
        internal bool TryRejectSegment(Vector3 startWorld, Vector3 endWorld, float radius, out string diagnostics)
        {
            diagnostics = "collider-snapshot-clear";
            Vector3 delta = endWorld - startWorld;
            float distance = delta.magnitude;
            if (distance <= 0.001f)
            {
                return false;
            }

            // The direction is normalised, so IntersectRay distances are in the same units as
            // distance.
            Ray ray = new Ray(startWorld, delta / distance);
            Vector3i start = World.worldToBlockPos(startWorld);
            Vector3i end = World.worldToBlockPos(endWorld);
            int blocker;
            if (TryRejectBucket(start, ray, startWorld, distance, radius, -1, out blocker, out diagnostics))
            {
                return true;
            }
            if (end != start && TryRejectBucket(end, ray, startWorld, distance, radius, blocker, out blocker, out diagnostics))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// Tests the obstacles listed under one cell in stored order and stops at the first hit,
        /// reporting its id and a diagnostic with the cell, the inflated bounds and the obstacle's
        /// own diagnostics. A cell with no bucket is clear.
        /// </summary>
        private bool TryRejectBucket(
            Vector3i cell,
            Ray ray,
            Vector3 startWorld,
            float distance,
            float radius,
            int ignoredObstacleId,
            out int blockerId,
            out string diagnostics)
        {
            blockerId = -1;
            diagnostics = "collider-snapshot-clear";
            List<int> ids;
            if (!obstacleIdsByCell.TryGetValue(cell, out ids))
            {
                return false;
            }

            for (int i = 0; i < ids.Count; i++)
            {
                int obstacleId = ids[i];
                // Ids outside the obstacles array are skipped rather than indexed.
                if (obstacleId == ignoredObstacleId || obstacleId < 0 || obstacleId >= obstacles.Length)
                {
                    continue;
                }
                Bounds bounds = obstacles[obstacleId].WorldBounds;
                // Each face moves out by the clearance radius, which is at least 0.05. For radius
                // 0.4 the size grows by 0.8, which is 0.4 per side.
                bounds.Expand(Mathf.Max(0.05f, radius) * 2f);
                float rayDistance;
                // A start already inside the inflated box counts as blocked; otherwise the ray
                // must enter the box no farther than 0.01 past the segment end.
                if (bounds.Contains(startWorld) || (bounds.IntersectRay(ray, out rayDistance) && rayDistance <= distance + 0.01f))
                {
                    blockerId = obstacleId;
                    diagnostics = "collider-snapshot-blocked cell=" + cell.ToString()
                        + " bounds=" + bounds.ToString()
                        + " " + obstacles[obstacleId].Diagnostics;
                    return true;
                }
            }
            return false;
        }
    }
}
