/*
 * Builds a per-player snapshot of which pathfinding nodes and grid links a player-sized body can
 * use near a point, and picks cells from which a player target can be reached. TryBuild walks the
 * A* graph outward from the node nearest the center and marks nodes blocked by block collision,
 * active hazards or captured scene obstacles. It then tests each remaining voxel-to-voxel link at
 * probe height and finally chooses a seed voxel within two units that the center can reach without
 * crossing a hard boundary. The resulting snapshot answers CanTraverse queries from its two
 * blocked sets. Separately, TryCollectContacts scans airspace cells around a target, filters them
 * by range, closed doors and physics blockers, and keeps the nearest in a sorted fixed-size array.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Instances come only from TryBuild; the blocked sets are handed over at construction and only
    /// read afterwards.
    /// </summary>
    internal sealed class DTIOPlayerTopologySnapshot
    {
        internal const string EvidenceSession = "DTIO-PLAYER-TOPOLOGY-SNAPSHOT-1.1.48-20260721";

        /// <summary>
        /// Seeds are accepted only within this distance of the center; the search keeps the nearest
        /// one that passes the hard-boundary test.
        /// </summary>
        private const float SeedSearchRadius = 2f;
        /// <summary>
        /// Half-size of the cube of block cells checked around each boundary sample, and the
        /// distance a block collision box must come within to reject a link.
        /// </summary>
        private const float HardBoundaryProbeRadius = 0.055f;
        /// <summary>
        /// Maximum spacing between samples along a probe segment: a 1.0 segment gets
        /// ceil(1.0/0.08)=13 intervals, so 14 sample points.
        /// </summary>
        private const float HardBoundarySampleSpacing = 0.08f;

        /// <summary>
        /// NodeIndex values of graph nodes a player body cannot occupy.
        /// </summary>
        private readonly HashSet<int> blockedNodeIndices;
        /// <summary>
        /// Packed keys from MakeGridConnectionKey for voxel links that failed the hard-boundary
        /// test; each failed link is stored under both of its endpoints.
        /// </summary>
        private readonly HashSet<long> blockedGridConnections;
        private readonly string diagnostics;

        /// <summary>
        /// Feet position of the chosen seed voxel and its straight-line distance from the center
        /// passed to TryBuild.
        /// </summary>
        internal readonly Vector3 SeedWorld;
        internal readonly float SeedDistance;

        private DTIOPlayerTopologySnapshot(
            HashSet<int> blockedNodeIndices,
            HashSet<long> blockedGridConnections,
            Vector3 seedWorld,
            float seedDistance,
            string diagnostics)
        {
            this.blockedNodeIndices = blockedNodeIndices;
            this.blockedGridConnections = blockedGridConnections;
            SeedWorld = seedWorld;
            SeedDistance = seedDistance;
            // Null diagnostics become empty so GetDiagnostics never returns null.
            this.diagnostics = diagnostics ?? string.Empty;
        }

        /// <summary>
        /// Null nodes are never traversable; nodes outside the scanned area are absent from the set
        /// and so pass.
        /// </summary>
        internal bool CanTraverse(Pathfinding.GraphNode node)
        {
            return node != null && !blockedNodeIndices.Contains(node.NodeIndex);
        }

        /// <summary>
        /// A negative direction skips the link check and tests only the node; otherwise the key is
        /// built from this node and direction, matching how TryBuild stored a failed link on each
        /// side.
        /// </summary>
        internal bool CanTraverse(Pathfinding.GraphNode node, int gridDirection)
        {
            return CanTraverse(node) &&
                (gridDirection < 0 ||
                 !blockedGridConnections.Contains(MakeGridConnectionKey(node.NodeIndex, gridDirection)));
        }

        internal string GetDiagnostics()
        {
            return diagnostics;
        }

        /// <summary>
        /// Returns false with no snapshot when input or the A* data is missing, when scene capture
        /// or local enumeration fails, or when no seed is found; failures are logged with the owner
        /// id.
        /// </summary>
        internal static bool TryBuild(
            EntityPlayer owner,
            World world,
            Vector3 centerWorld,
            float radius,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            out DTIOPlayerTopologySnapshot snapshot)
        {
            snapshot = null;
            if (owner == null || owner.IsDead() ||
                world == null || traversalProvider == null ||
                radius <= 0f || AstarPath.active == null || AstarPath.active.data == null)
            {
                return false;
            }

            DTIOPlayerBodyProfile bodyProfile = DTIOPlayerBodyProfile.FromPlayer(owner);
            List<DTIOUnityObstacleBounds> sceneObstacles = new List<DTIOUnityObstacleBounds>(64);
            string captureDiagnostics;
            // Capture extends the radius by the body radius so obstacles just past the node area,
            // which a body standing on an edge node would touch, are still included.
            if (!DTIOUnitySceneColliderAuthority.TryCaptureTopologyObstacles(
                    world,
                    traversalProvider,
                    centerWorld,
                    radius + bodyProfile.Radius,
                    sceneObstacles,
                    out captureDiagnostics))
            {
                DTIOLog.Error("player-topology-snapshot-capture-failed session=" + EvidenceSession +
                    " owner=" + owner.entityId + " reason=" + captureDiagnostics);
                return false;
            }

            // collisionBounds is a scratch list reused by the clearance check for every node
            // instead of allocating per node.
            HashSet<int> blocked = new HashSet<int>();
            List<Bounds> collisionBounds = new List<Bounds>(4);
            float radiusSq = radius * radius;
            int visitedCount = 0;
            int voxelBlockedCount = 0;
            int hazardBlockedCount = 0;
            int sceneBlockedCount = 0;
            List<AstarVoxelGrid.VoxelNode> traversableVoxels = new List<AstarVoxelGrid.VoxelNode>(2048);
            List<Pathfinding.GraphNode> localNodes = new List<Pathfinding.GraphNode>(2048);
            if (!TryCollectLocalGraphNodes(centerWorld, radiusSq, localNodes))
            {
                DTIOLog.Error("player-topology-local-enumeration-failed session=" + EvidenceSession +
                    " owner=" + owner.entityId + " center=" + centerWorld + " radius=" +
                    radius.ToCultureInvariantString("0.###"));
                return false;
            }

            // Each node is tested in the order voxel clearance, active hazard, scene obstacles;
            // the first failing test blocks it and only that reason's counter grows, so the three
            // counters sum to blocked.Count.
            for (int index = 0; index < localNodes.Count; index++)
            {
                Pathfinding.GraphNode node = localNodes[index];
                if (node == null || node.Destroyed)
                {
                    continue;
                }

                // Graph positions are stored relative to Origin.position; adding it converts to
                // world space, the inverse of the shift used before GetNearest.
                Vector3 worldPosition = (Vector3)node.position + Origin.position;
                visitedCount++;
                Vector3i blocker;
                string bodyDiagnostics;
                if (!DTIOPlayerRouteClearanceValidator.IsPlayerBodyClear(
                        world, traversalProvider, worldPosition, bodyProfile,
                        collisionBounds, out blocker, out bodyDiagnostics))
                {
                    blocked.Add(node.NodeIndex);
                    voxelBlockedCount++;
                    continue;
                }

                if (IntersectsActiveHazardBlock(world, worldPosition, bodyProfile))
                {
                    blocked.Add(node.NodeIndex);
                    hazardBlockedCount++;
                    continue;
                }

                // The break stops at the first overlapping obstacle, so a node is counted once
                // however many obstacles touch it.
                for (int sceneIndex = 0; sceneIndex < sceneObstacles.Count; sceneIndex++)
                {
                    if (IntersectsPlayerBody(worldPosition, bodyProfile,
                            sceneObstacles[sceneIndex].WorldBounds))
                    {
                        blocked.Add(node.NodeIndex);
                        sceneBlockedCount++;
                        break;
                    }
                }

                // Only unblocked voxel nodes take part in link checks and seed search; other node
                // types can stay unblocked yet are ignored by the later passes.
                AstarVoxelGrid.VoxelNode voxelNode = node as AstarVoxelGrid.VoxelNode;
                if (!blocked.Contains(node.NodeIndex) && voxelNode != null)
                {
                    traversableVoxels.Add(voxelNode);
                }
            }

            HashSet<long> blockedGrid = new HashSet<long>();
            int connectionCount = 0;
            int solidBlockedCount = 0;
            string lastSolidDiagnostics = "none";
            List<Bounds> collisionProbeBounds = new List<Bounds>(4);
            // Second pass: test the four grid neighbours of every open voxel.
            for (int voxelIndex = 0; voxelIndex < traversableVoxels.Count; voxelIndex++)
            {
                AstarVoxelGrid.VoxelNode voxel = traversableVoxels[voxelIndex];
                Vector3 voxelWorld = (Vector3)voxel.position + Origin.position;
                for (int direction = 0; direction < 4; direction++)
                {
                    AstarVoxelGrid.VoxelNode neighbor =
                        voxel.GetNeighbourAlongDirection(direction) as AstarVoxelGrid.VoxelNode;
                    // Requiring the smaller NodeIndex on this side evaluates each pair once;
                    // blocked neighbours are skipped because their nodes already fail CanTraverse.
                    if (neighbor == null || neighbor.Destroyed ||
                        voxel.NodeIndex >= neighbor.NodeIndex ||
                        blocked.Contains(neighbor.NodeIndex))
                    {
                        continue;
                    }

                    Vector3 neighborWorld = (Vector3)neighbor.position + Origin.position;
                    // Links to neighbours outside the radius are left unchecked, so they are never
                    // recorded as blocked.
                    if ((neighborWorld - centerWorld).sqrMagnitude > radiusSq)
                    {
                        continue;
                    }

                    connectionCount++;
                    string boundaryDiagnostics;
                    if (!TryValidateHardBoundary(world, traversalProvider, voxelWorld, neighborWorld,
                            bodyProfile, sceneObstacles, collisionProbeBounds, out boundaryDiagnostics))
                    {
                        // (d+2)%4 is the opposite of d among four directions, e.g. 1 becomes 3, so
                        // the link is keyed on the neighbour with d and on this voxel with the
                        // reverse direction.
                        blockedGrid.Add(MakeGridConnectionKey(neighbor.NodeIndex, direction));
                        blockedGrid.Add(MakeGridConnectionKey(voxel.NodeIndex, (direction + 2) % 4));
                        solidBlockedCount++;
                        lastSolidDiagnostics = boundaryDiagnostics;
                    }
                }
            }

            // Third pass: seedDistanceSq starts at 2*2=4 and shrinks to each accepted candidate's
            // distance, so later candidates must be no farther; at equal distance the later one
            // wins.
            Vector3 seedWorld = Vector3.zero;
            float seedDistanceSq = SeedSearchRadius * SeedSearchRadius;
            string seedRejection = "no-same-side-seed";
            bool foundSeed = false;
            for (int voxelIndex = 0; voxelIndex < traversableVoxels.Count; voxelIndex++)
            {
                Vector3 candidate = (Vector3)traversableVoxels[voxelIndex].position + Origin.position;
                float candidateDistanceSq = (candidate - centerWorld).sqrMagnitude;
                if (candidateDistanceSq > seedDistanceSq)
                {
                    continue;
                }

                string candidateRejection;
                // The seed must be reachable from the center itself without a hard boundary, so a
                // near voxel behind a wall or obstacle the test detects is refused.
                if (!TryValidateHardBoundary(world, traversalProvider, centerWorld, candidate,
                        bodyProfile, sceneObstacles, collisionProbeBounds, out candidateRejection))
                {
                    // Keeps the latest rejection reason for the log in case no seed is found.
                    seedRejection = candidateRejection;
                    continue;
                }

                seedDistanceSq = candidateDistanceSq;
                seedWorld = candidate;
                seedRejection = candidateRejection;
                foundSeed = true;
            }

            if (!foundSeed)
            {
                DTIOLog.Combat("player-topology-seed-unavailable",
                    "session=" + EvidenceSession + " owner=" + owner.entityId +
                    " player=" + centerWorld + " searchRadius=" +
                    SeedSearchRadius.ToCultureInvariantString("0.###") + " reason=" + seedRejection);
                return false;
            }

            // Here seedDistanceSq holds the accepted candidate's value, not the search limit,
            // because foundSeed means at least one candidate was accepted.
            float seedDistance = Mathf.Sqrt(seedDistanceSq);

            // The same text becomes the snapshot's diagnostics and the ready log entry.
            string summary =
                "topologyEvaluated=" + visitedCount + " topologyBlocked=" + blocked.Count +
                " voxelBlocked=" + voxelBlockedCount + " hazardBlocked=" + hazardBlockedCount +
                " sceneBlocked=" + sceneBlockedCount +
                " connectionEvaluated=" + connectionCount + " solidConnectionBlocked=" + solidBlockedCount +
                " lastConnectionBlocker={" + lastSolidDiagnostics + "}" +
                " seedWorld=" + seedWorld + " seedDistance=" +
                seedDistance.ToCultureInvariantString("0.###") + " seedSameSide=True" +
                " playerRadius=" + bodyProfile.Radius.ToCultureInvariantString("0.###") +
                " playerHeight=" + bodyProfile.Height.ToCultureInvariantString("0.###") + " " + captureDiagnostics;

            // The snapshot keeps these set instances directly rather than copies.
            snapshot = new DTIOPlayerTopologySnapshot(blocked, blockedGrid, seedWorld, seedDistance, summary);
            DTIOLog.Combat("player-topology-snapshot-ready",
                "session=" + EvidenceSession + " owner=" + owner.entityId +
                " center=" + centerWorld + " radius=" +
                radius.ToCultureInvariantString("0.###") + " " + summary);
            return true;
        }

        /// <summary>
        /// Breadth-first walk over graph connections from the node nearest the center, keeping
        /// nodes whose world position lies inside the sphere; nodes inside it that are linked only
        /// through nodes outside it are not reached.
        /// </summary>
        private static bool TryCollectLocalGraphNodes(
            Vector3 centerWorld,
            float radiusSq,
            List<Pathfinding.GraphNode> localNodes)
        {
            if (localNodes == null || AstarPath.active == null)
            {
                return false;
            }

            localNodes.Clear();
            Pathfinding.NNConstraint nearestConstraint = Pathfinding.NNConstraint.Default;
            // GetNearest works in graph space, so the world center is shifted by Origin.position
            // first.
            Pathfinding.GraphNode seedNode = AstarPath.active
                .GetNearest(centerWorld - Origin.position, nearestConstraint).node;
            if (seedNode == null || seedNode.Destroyed)
            {
                return false;
            }

            HashSet<int> visited = new HashSet<int>();
            Queue<Pathfinding.GraphNode> pending = new Queue<Pathfinding.GraphNode>(2048);
            Action<Pathfinding.GraphNode> enqueue = delegate(Pathfinding.GraphNode candidate)
            {
                // visited.Add runs before the range test, so an out-of-range node is marked once
                // and never re-tested when reached again.
                if (candidate == null || candidate.Destroyed || !visited.Add(candidate.NodeIndex))
                {
                    return;
                }

                Vector3 candidateWorld = (Vector3)candidate.position + Origin.position;
                if ((candidateWorld - centerWorld).sqrMagnitude > radiusSq)
                {
                    return;
                }

                pending.Enqueue(candidate);
            };

            enqueue(seedNode);
            while (pending.Count > 0)
            {
                Pathfinding.GraphNode node = pending.Dequeue();
                localNodes.Add(node);
                // GetConnections calls enqueue for each connected node, so the queue keeps growing
                // until no unvisited in-range node remains.
                node.GetConnections(enqueue);
            }

            return localNodes.Count > 0;
        }

        /// <summary>
        /// Packs index and direction into one long: index shifted left three bits, direction in the
        /// low three bits. Node 5 with direction 2 gives 40|2 = 42; masking with 7 keeps direction
        /// values 0 to 7 from touching the index bits.
        /// </summary>
        private static long MakeGridConnectionKey(int nodeIndex, int gridDirection)
        {
            return ((long)nodeIndex << 3) | (uint)(gridDirection & 7);
        }

        /// <summary>
        /// Decides whether a body can move straight from startFeet to endFeet: near-vertical steps
        /// pass outright; otherwise a segment lifted to probe height is tested against expanded
        /// scene obstacle boxes and then sampled against solid block collision boxes, and
        /// diagnostics names the check that decided.
        /// </summary>
        private static bool TryValidateHardBoundary(
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startFeet,
            Vector3 endFeet,
            DTIOPlayerBodyProfile bodyProfile,
            List<DTIOUnityObstacleBounds> sceneObstacles,
            List<Bounds> collisionBounds,
            out string diagnostics)
        {
            diagnostics = "hard-boundary-invalid";
            if (world == null || traversalProvider == null)
            {
                return false;
            }

            Vector3 horizontal = endFeet - startFeet;
            // A step moving at most 0.24 horizontally and at least 0.35 vertically, e.g. offset
            // (0.1, 1.0, 0), is accepted without probing.
            if (new Vector2(horizontal.x, horizontal.z).magnitude <= 0.24f &&
                Mathf.Abs(horizontal.y) >= 0.35f)
            {
                diagnostics = "hard-boundary-vertical-graph-authorized";
                return true;
            }

            // Probe height is 55% of body height clamped to 0.72..1.05: height 1.8 gives 0.99,
            // height 2.0 gives 1.1 which clamps to 1.05.
            float probeHeight = Mathf.Clamp(bodyProfile.Height * 0.55f, 0.72f, 1.05f);
            Vector3 startProbe = startFeet + Vector3.up * probeHeight;
            Vector3 endProbe = endFeet + Vector3.up * probeHeight;
            Vector3 delta = endProbe - startProbe;
            float distance = delta.magnitude;
            // Skipped for a near-zero segment, where the ray direction could not be normalised.
            if (distance > 0.001f && sceneObstacles != null)
            {
                Ray ray = new Ray(startProbe, delta / distance);
                for (int index = 0; index < sceneObstacles.Count; index++)
                {
                    Bounds bounds = sceneObstacles[index].WorldBounds;
                    // Unity's Bounds.Expand grows the total size, so each face moves out by 0.055,
                    // the same as HardBoundaryProbeRadius.
                    bounds.Expand(0.11f);
                    float hitDistance;
                    // Hits beyond the segment end are ignored; only an obstacle between the two
                    // probe points blocks.
                    if (bounds.IntersectRay(ray, out hitDistance) && hitDistance <= distance)
                    {
                        diagnostics = "solid-connection-scene-blocked " + sceneObstacles[index].Diagnostics +
                            " distance=" + hitDistance.ToCultureInvariantString("0.###") +
                            " start=" + startProbe + " end=" + endProbe;
                        return false;
                    }
                }
            }

            // At least one interval, and sampleIndex runs up to sampleCount inclusive so both
            // endpoints are sampled.
            int sampleCount = Mathf.Max(1, Mathf.CeilToInt(distance / HardBoundarySampleSpacing));
            float blockClearanceSq = HardBoundaryProbeRadius * HardBoundaryProbeRadius;
            for (int sampleIndex = 0; sampleIndex <= sampleCount; sampleIndex++)
            {
                Vector3 point = Vector3.Lerp(startProbe, endProbe, sampleIndex / (float)sampleCount);
                // The cell range covers every block within 0.055 of the sample on each axis: one
                // cell usually, two on an axis where the sample sits near a cell edge.
                int minX = Mathf.FloorToInt(point.x - HardBoundaryProbeRadius);
                int maxX = Mathf.FloorToInt(point.x + HardBoundaryProbeRadius);
                int minY = Mathf.FloorToInt(point.y - HardBoundaryProbeRadius);
                int maxY = Mathf.FloorToInt(point.y + HardBoundaryProbeRadius);
                int minZ = Mathf.FloorToInt(point.z - HardBoundaryProbeRadius);
                int maxZ = Mathf.FloorToInt(point.z + HardBoundaryProbeRadius);
                for (int wy = minY; wy <= maxY; wy++)
                {
                    for (int wz = minZ; wz <= maxZ; wz++)
                    {
                        for (int wx = minX; wx <= maxX; wx++)
                        {
                            Vector3i position = new Vector3i(wx, wy, wz);
                            BlockValue blockValue = world.GetBlock(position);
                            Block block = blockValue.Block;
                            // Blocks without movement collision and doors the traversal provider
                            // authorises are skipped.
                            if (block == null || !block.IsCollideMovement ||
                                traversalProvider.IsAuthorizedDoorBlock(position, blockValue))
                            {
                                continue;
                            }

                            collisionBounds.Clear();
                            // The block may report several boxes; the scratch list is cleared
                            // first so boxes from the previous block do not carry over.
                            block.GetCollisionAABB(blockValue, wx, wy, wz, 0f, collisionBounds);
                            for (int boundsIndex = 0; boundsIndex < collisionBounds.Count; boundsIndex++)
                            {
                                // Rejects when a collision box lies closer than 0.055 to the
                                // sample point, compared squared against 0.003025.
                                if (collisionBounds[boundsIndex].SqrDistance(point) < blockClearanceSq)
                                {
                                    diagnostics = "solid-connection-blocked block=" + position +
                                        " blockName=" + block.GetBlockName() +
                                        " sample=" + sampleIndex + "/" + sampleCount +
                                        " point=" + point;
                                    return false;
                                }
                            }
                        }
                    }
                }
            }

            // samples reports sampleCount+1 because both endpoints are included.
            diagnostics = "hard-boundary-approved samples=" + (sampleCount + 1) +
                " distance=" + distance.ToCultureInvariantString("0.###");
            return true;
        }

        /// <summary>
        /// Scans every block cell overlapped by the body's box, from 0.1 below the feet up to feet
        /// plus height, and returns true at the first hazard block whose IsHazardOn reports it
        /// active.
        /// </summary>
        private static bool IntersectsActiveHazardBlock(
            World world,
            Vector3 feet,
            DTIOPlayerBodyProfile bodyProfile)
        {
            int minX = Mathf.FloorToInt(feet.x - bodyProfile.Radius);
            int maxX = Mathf.FloorToInt(feet.x + bodyProfile.Radius);
            // The 0.1 margin below the feet brings the block being stood on into the scan.
            int minY = Mathf.FloorToInt(feet.y - 0.1f);
            int maxY = Mathf.FloorToInt(feet.y + bodyProfile.Height);
            int minZ = Mathf.FloorToInt(feet.z - bodyProfile.Radius);
            int maxZ = Mathf.FloorToInt(feet.z + bodyProfile.Radius);
            for (int y = minY; y <= maxY; y++)
            {
                for (int z = minZ; z <= maxZ; z++)
                {
                    for (int x = minX; x <= maxX; x++)
                    {
                        Vector3i position = new Vector3i(x, y, z);
                        BlockValue blockValue = world.GetBlock(position);
                        BlockHazard hazard = blockValue.Block as BlockHazard;
                        if (hazard != null && hazard.IsHazardOn(world, position, blockValue))
                        {
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Tests a vertical cylinder standing at feet against an axis-aligned box.
        /// </summary>
        private static bool IntersectsPlayerBody(
            Vector3 feet,
            DTIOPlayerBodyProfile bodyProfile,
            Bounds bounds)
        {
            // The vertical band is trimmed by 0.06 at both ends, so boxes that only reach floor
            // level or head level do not count.
            float minimumY = feet.y + 0.06f;
            float maximumY = feet.y + bodyProfile.Height - 0.06f;
            if (bounds.max.y <= minimumY || bounds.min.y >= maximumY)
            {
                return false;
            }

            // Clamping the feet into the box's x and z range gives the nearest footprint point:
            // feet x=0, radius 0.4 and box min x 0.3 give deltaX -0.3, and 0.09 < 0.16 means
            // overlap.
            float horizontalX = Mathf.Clamp(feet.x, bounds.min.x, bounds.max.x);
            float horizontalZ = Mathf.Clamp(feet.z, bounds.min.z, bounds.max.z);
            float deltaX = feet.x - horizontalX;
            float deltaZ = feet.z - horizontalZ;
            return deltaX * deltaX + deltaZ * deltaZ < bodyProfile.Radius * bodyProfile.Radius;
        }
    }

    /// <summary>
    /// Maps an airspace route state to the action the player contact route takes.
    /// </summary>
    internal static class DTIOPlayerTargetDomainPolicy
    {
        internal static DTIOPlayerContactRouteDisposition Classify(DTIOAirspaceRouteState state)
        {
            if (state == DTIOAirspaceRouteState.Approved)
            {
                return DTIOPlayerContactRouteDisposition.Approve;
            }
            // Pending and stale-revision states hold, missing start and rejection abort, and any
            // other state maps to Continue.
            if (state == DTIOAirspaceRouteState.Pending ||
                state == DTIOAirspaceRouteState.StaleRevision)
            {
                return DTIOPlayerContactRouteDisposition.Hold;
            }
            if (state == DTIOAirspaceRouteState.NoStart ||
                state == DTIOAirspaceRouteState.Rejected)
            {
                return DTIOPlayerContactRouteDisposition.Abort;
            }
            return DTIOPlayerContactRouteDisposition.Continue;
        }
    }

    /// <summary>
    /// One candidate cell from which the target can be reached, carrying the distances ComesBefore
    /// sorts on.
    /// </summary>
    internal struct DTIOPlayerTargetContact
    {
        internal readonly Vector3 World;
        internal readonly Vector3i Cell;
        /// <summary>
        /// Squared distance from the owner to the cell's feet position; the primary sort key.
        /// </summary>
        internal readonly float OwnerDistanceSq;
        internal readonly float TargetHorizontalDistanceSq;
        /// <summary>
        /// Absolute vertical offset between cell feet and target feet, not squared.
        /// </summary>
        internal readonly float TargetVerticalDistance;

        internal DTIOPlayerTargetContact(
            Vector3 world, Vector3i cell, float ownerDistanceSq,
            float targetHorizontalDistanceSq, float targetVerticalDistance)
        {
            World = world;
            Cell = cell;
            OwnerDistanceSq = ownerDistanceSq;
            TargetHorizontalDistanceSq = targetHorizontalDistanceSq;
            TargetVerticalDistance = targetVerticalDistance;
        }
    }

    internal static class DTIOPlayerTargetDomainRuntime
    {
        private const float PlayerProbeHeight = 0.9f;
        /// <summary>
        /// Physics layer mask with bits 16 and 30 set, passed to the blocking test between cell and
        /// target.
        /// </summary>
        private const int StructuralCollisionMask = (1 << 16) | (1 << 30);

        /// <summary>
        /// Suggested array size; TryCollectContacts itself keeps up to contacts.Length entries.
        /// </summary>
        internal const int MaximumContactCount = 12;

        /// <summary>
        /// Fills contacts with the nearest open airspace cells around the target that reach it
        /// without a closed door or structural hit, sorted by ComesBefore and capped at
        /// contacts.Length; returns false with a reason when none qualify.
        /// </summary>
        internal static bool TryCollectContacts(
            DTIOAirspaceOwnerView ownerView,
            EntityAlive target,
            Vector3 ownerWorld,
            DTIOPlayerTargetContact[] contacts,
            out int contactCount,
            out string diagnostics)
        {
            contactCount = 0;
            diagnostics = "target-domain-context-invalid";
            if (ownerView == null || ownerView.Snapshot == null || target == null ||
                target.IsDead() || target.IsMarkedForUnload() ||
                contacts == null || contacts.Length == 0)
            {
                return false;
            }

            DTIOAirspaceSnapshot snapshot = ownerView.Snapshot;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
            {
                diagnostics = "target-domain-world-unavailable";
                return false;
            }

            Vector3 targetFeet = target.position;
            Vector3 targetProbe = targetFeet + Vector3.up * PlayerProbeHeight;
            string lastRejection = "no-player-contact-cell";
            Vector3i targetCell = World.worldToBlockPos(targetFeet);
            // The search cube uses this radius on all three axes; a radius of 1.5 rounds up to 2,
            // giving a 5x5x5 cube of cells.
            int radius = Mathf.CeilToInt(DTIOGeometryPolicyKernel.PlayerContactHorizontalRadius);
            for (int dy = -radius; dy <= radius; dy++)
            {
                for (int dz = -radius; dz <= radius; dz++)
                {
                    for (int dx = -radius; dx <= radius; dx++)
                    {
                        DTIOAirspaceCell candidate;
                        // Cells missing from the snapshot or closed to players are skipped without
                        // changing lastRejection.
                        if (!snapshot.TryGetCell(targetCell + new Vector3i(dx, dy, dz), out candidate) ||
                            !candidate.IsOpenForPlayer)
                        {
                            continue;
                        }

                        Vector3 cellFeet = candidate.PlayerWorldFeet;
                        Vector3 delta = cellFeet - targetFeet;
                        float horizontalSq = delta.x * delta.x + delta.z * delta.z;
                        float verticalDistance = Mathf.Abs(delta.y);
                        // The range test takes the signed offsets; horizontalSq and
                        // verticalDistance are kept only for sorting and diagnostics.
                        if (!DTIOGeometryPolicyKernel.IsPlayerTargetContactWithinRange(
                                delta.x, delta.y, delta.z))
                        {
                            continue;
                        }

                        // Both ends are lifted by 0.9 so the door and physics tests run at body
                        // height rather than along the floor.
                        Vector3 cellProbe = cellFeet + Vector3.up * PlayerProbeHeight;
                        DTIODoorTraversalHandle blockedDoor;
                        // Checked before the physics test, so a cell cut off by a closed door is
                        // logged with that door's position.
                        if (DTIODroneDoorTraversalRuntime.TryFindClosedDoorOnSegment(
                                world, cellProbe, targetProbe, out blockedDoor))
                        {
                            lastRejection = "blocked-portal-contact door=" + blockedDoor.Position;
                            continue;
                        }

                        if (EntityDrone.IsPositionBlocked(
                                cellProbe, targetProbe, StructuralCollisionMask, false, 0f))
                        {
                            lastRejection = "solid-contact-boundary cell=" + candidate.Position;
                            continue;
                        }

                        // InsertContact keeps the array sorted and drops the worst entries once it
                        // is full.
                        InsertContact(
                            new DTIOPlayerTargetContact(
                                cellFeet, candidate.Position,
                                (cellFeet - ownerWorld).sqrMagnitude,
                                horizontalSq, verticalDistance),
                            contacts, ref contactCount);
                    }
                }
            }

            // lastRejection reflects only door or solid failures; if every cell failed the open or
            // range checks it keeps its initial text.
            if (contactCount == 0)
            {
                diagnostics = "target-domain-no-contact targetFeet=" + targetFeet +
                    " reason=" + lastRejection + " candidates=0";
                return false;
            }

            // After sorting, contacts[0] is the best contact.
            diagnostics = "target-domain-contact-set count=" + contactCount +
                " firstCell=" + contacts[0].Cell + " firstOwnerDistance=" +
                Mathf.Sqrt(contacts[0].OwnerDistanceSq).ToCultureInvariantString("0.###") +
                " firstTargetHorizontalDistance=" +
                Mathf.Sqrt(contacts[0].TargetHorizontalDistanceSq).ToCultureInvariantString("0.###") +
                " firstTargetVerticalDistance=" +
                contacts[0].TargetVerticalDistance.ToCultureInvariantString("0.###");
            return true;
        }

        /// <summary>
        /// Insertion step of an insertion sort over a bounded array. While there is room the
        /// contact starts at the end and count grows; when full it replaces the last entry only if
        /// it sorts before it, otherwise it is dropped. It then shifts earlier entries right until
        /// its slot is found. With length 2 holding owner distances [1,4], inserting 2 starts at
        /// index 1, is not before 1, and overwrites 4 to give [1,2].
        /// </summary>
        private static void InsertContact(
            DTIOPlayerTargetContact contact, DTIOPlayerTargetContact[] contacts,
            ref int count)
        {
            int index = count;
            if (index < contacts.Length)
            {
                count++;
            }
            else if (ComesBefore(contact, contacts[contacts.Length - 1]))
            {
                index = contacts.Length - 1;
            }
            else
            {
                return;
            }

            while (index > 0 && ComesBefore(contact, contacts[index - 1]))
            {
                if (index < contacts.Length)
                {
                    contacts[index] = contacts[index - 1];
                }
                index--;
            }
            contacts[index] = contact;
        }

        /// <summary>
        /// Strict ordering: owner distance, then horizontal and vertical distance to the target,
        /// then cell y, z, x as tie-breakers. Fully equal contacts return false, so InsertContact
        /// places a newcomer after existing equals.
        /// </summary>
        private static bool ComesBefore(
            DTIOPlayerTargetContact left, DTIOPlayerTargetContact right)
        {
            if (left.OwnerDistanceSq != right.OwnerDistanceSq)
            {
                return left.OwnerDistanceSq < right.OwnerDistanceSq;
            }
            if (left.TargetHorizontalDistanceSq != right.TargetHorizontalDistanceSq)
            {
                return left.TargetHorizontalDistanceSq < right.TargetHorizontalDistanceSq;
            }
            if (left.TargetVerticalDistance != right.TargetVerticalDistance)
            {
                return left.TargetVerticalDistance < right.TargetVerticalDistance;
            }
            if (left.Cell.y != right.Cell.y)
            {
                return left.Cell.y < right.Cell.y;
            }
            if (left.Cell.z != right.Cell.z)
            {
                return left.Cell.z < right.Cell.z;
            }
            return left.Cell.x < right.Cell.x;
        }
    }
}
