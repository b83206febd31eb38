/*
 * Samples the block world cell by cell to tell an airspace mapper which cells a drone can occupy
 * and which moves between neighbouring cells are clear. TryFindStableAnchor picks a starting open
 * cell near the owner. SampleCell classifies each cell as open, portal or blocked, and it
 * delegates door cells to the portal resolver. As it samples, it records the collision boxes of
 * partial blocks whose centre stays clear. IsDroneEdgeClear later tests short moves against those
 * records and an optional collider snapshot. Edge tests therefore depend on the cells having been
 * sampled through this same reader first.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal sealed class DTIOAirspaceWorldReader : IDTIOAirspaceWorldReader
    {
        /// <summary>
        /// Static scratch list shared by all readers and cleared before each use, so boxes that
        /// must outlive a call are copied out with CopyBounds.
        /// </summary>
        private static readonly List<Bounds> BoundsBuffer = new List<Bounds>(8);

        private readonly DTIOBlockSemanticClassifier classifier;
        private readonly IDTIOPortalCapabilityResolver portalResolver;
        private readonly DTIOAirspaceColliderSnapshot colliderSnapshot;
        /// <summary>
        /// Per-cell boxes of partial blocks that left the cell centre clear but block sight or
        /// bullets. Entries are added or removed only by SampleCell, so this holds stale entries
        /// for cells not re-sampled.
        /// </summary>
        private readonly Dictionary<Vector3i, PartialCellCollision> partialCollisions = new Dictionary<Vector3i, PartialCellCollision>();

        internal DTIOAirspaceWorldReader(DTIOBlockSemanticClassifier classifier, IDTIOPortalCapabilityResolver portalResolver, DTIOAirspaceColliderSnapshot colliderSnapshot = null)
        {
            this.classifier = classifier;
            this.portalResolver = portalResolver;
            this.colliderSnapshot = colliderSnapshot;
        }

        public bool TryFindStableAnchor(World world, EntityPlayer owner, Vector3? previousAnchorWorld, out Vector3i anchorCell, out string diagnostics)
        {
            anchorCell = Vector3i.zero;
            diagnostics = "anchor-context-invalid";
            if (world == null || owner == null)
            {
                return false;
            }

            if (previousAnchorWorld.HasValue)
            {
                Vector3 previous = previousAnchorWorld.Value;
                // The previous anchor is reused only when it lies within 2 units of the owner's
                // chest, since the squared distance is compared with 4. A chest 1.5 units away
                // gives 2.25, so it is kept; 2.5 units gives 6.25, so it is dropped.
                if ((owner.getChestPosition() - previous).sqrMagnitude <= 4.0f)
                {
                    Vector3i previousCell = World.worldToBlockPos(previous);
                    // The radii and height passed here do not change the result: SampleCell only
                    // uses the drone radius, for the centre clearance test.
                    if (SampleCell(world, previousCell, 0.28f, 0.30f, 1.80f).State == DTIOAirspaceCellState.Open)
                    {
                        anchorCell = previousCell;
                        diagnostics = "anchor-previous-stable";
                        return true;
                    }
                }
            }

            Vector3i bodyCell = World.worldToBlockPos(owner.getChestPosition());
            if (TryUseExactColumn(world, bodyCell, out anchorCell))
            {
                diagnostics = "anchor-player-body-column";
                return true;
            }

            // The feet cell is raised by one because the feet cell itself is usually taken by the
            // floor or lies right at its surface.
            Vector3i feetCell = World.worldToBlockPos(owner.position);
            if (TryUseExactColumn(world, feetCell + Vector3i.up, out anchorCell))
            {
                diagnostics = "anchor-player-feet-column";
                return true;
            }

            diagnostics = "anchor-no-open-cell-on-player-column";
            return false;
        }

        private bool TryUseExactColumn(World world, Vector3i start, out Vector3i anchorCell)
        {
            // Scans five cells straight down from start, dy 0 through -4, and returns the first
            // open one. A start at y 10 checks y 10, 9, 8, 7 and 6.
            for (int dy = 0; dy >= -4; dy--)
            {
                Vector3i candidate = start + new Vector3i(0, dy, 0);
                if (SampleCell(world, candidate, 0.28f, 0.30f, 1.80f).State == DTIOAirspaceCellState.Open)
                {
                    anchorCell = candidate;
                    return true;
                }
            }

            anchorCell = Vector3i.zero;
            return false;
        }

        public DTIOAirspaceCellSample SampleCell(World world, Vector3i position, float droneRadius, float playerRadius, float playerHeight)
        {
            if (world == null)
            {
                return new DTIOAirspaceCellSample(position, DTIOAirspaceCellState.Unmapped, DTIOAirspaceCellFlags.TruncatedBySafetyBudget, DTIOAirspaceBoundaryKind.Unknown, new DTIOAirspacePortalBuildDescriptor(), "world-null");
            }

            BlockValue blockValue = world.GetBlock(position);
            bool isWater = world.IsWater(position);
            DTIOBlockSemantic semantic = classifier.Classify(blockValue);
            // Water cells and blocks that do not block movement are treated like air, so the drone
            // can pass through them.
            if (semantic.IsAir || isWater || !semantic.BlocksMovement)
            {
                // Clears any partial record left from an earlier sample of this cell, so edge
                // tests stop rejecting against a block that is gone.
                partialCollisions.Remove(position);
                DTIOAirspaceCellFlags openFlags = DTIOAirspaceCellFlags.Open | DTIOAirspaceCellFlags.DroneClear;
                if (isWater)
                {
                    openFlags |= DTIOAirspaceCellFlags.Water;
                }
                if (HasPlayerSupport(world, position))
                {
                    openFlags |= DTIOAirspaceCellFlags.PlayerStandable;
                }
                return new DTIOAirspaceCellSample(position, DTIOAirspaceCellState.Open, openFlags, DTIOAirspaceBoundaryKind.Unknown, new DTIOAirspacePortalBuildDescriptor(), isWater ? "water-open" : "air-open");
            }

            DTIOAirspacePortalBuildDescriptor portalDescriptor;
            // Doors are checked before any shape test, so a door cell becomes a portal even when
            // its collision box fills the cell.
            if (portalResolver.TryDescribePortal(world, position, blockValue, out portalDescriptor))
            {
                return new DTIOAirspaceCellSample(position, DTIOAirspaceCellState.Portal, DTIOAirspaceCellFlags.Portal, portalDescriptor.IsOpen ? DTIOAirspaceBoundaryKind.AuthorizedDoor : DTIOAirspaceBoundaryKind.AuthorizedDoor, portalDescriptor, "door-portal");
            }

            Vector3 center = position.ToVector3() + Vector3.one * 0.5f;
            BoundsBuffer.Clear();
            blockValue.Block.GetCollisionAABB(blockValue, position.x, position.y, position.z, 0.0f, BoundsBuffer);
            bool centerClear = true;
            // Compared with squared box distances to skip square roots. With a drone radius of
            // 0.28 the threshold is 0.0784. A slab whose top is 0.4 below the cell centre gives
            // 0.16, so the centre counts as clear.
            float clearRadius = droneRadius * droneRadius;
            for (int index = 0; index < BoundsBuffer.Count; index++)
            {
                if (BoundsBuffer[index].SqrDistance(center) < clearRadius)
                {
                    centerClear = false;
                    break;
                }
            }

            if (centerClear && !semantic.IsSolidSpace)
            {
                // Only sight- or bullet-blocking partial shapes keep their boxes for edge tests;
                // other centre-clear partial blocks are simply open.
                if ((semantic.BlocksSight || semantic.BlocksBullets) && BoundsBuffer.Count > 0)
                {
                    partialCollisions[position] = new PartialCellCollision(CopyBounds(BoundsBuffer), semantic.BlockName, semantic.IsGlass);
                }
                else
                {
                    partialCollisions.Remove(position);
                }
                DTIOAirspaceCellFlags flags = DTIOAirspaceCellFlags.Open | DTIOAirspaceCellFlags.Partial | DTIOAirspaceCellFlags.DroneClear;
                if (HasPlayerSupport(world, position))
                {
                    flags |= DTIOAirspaceCellFlags.PlayerStandable;
                }
                return new DTIOAirspaceCellSample(position, DTIOAirspaceCellState.Open, flags, DTIOAirspaceBoundaryKind.PartialShape, new DTIOAirspacePortalBuildDescriptor(), "partial-center-clear:" + semantic.BlockName);
            }

            // When a block is blocked, glass takes priority over partial shape, and partial shape
            // over solid, when choosing the boundary kind.
            DTIOAirspaceBoundaryKind blockedKind = semantic.IsGlass ? DTIOAirspaceBoundaryKind.Glass : semantic.IsPartial ? DTIOAirspaceBoundaryKind.PartialShape : DTIOAirspaceBoundaryKind.Solid;
            return new DTIOAirspaceCellSample(position, DTIOAirspaceCellState.Blocked, semantic.IsPartial ? DTIOAirspaceCellFlags.Partial : DTIOAirspaceCellFlags.None, blockedKind, new DTIOAirspacePortalBuildDescriptor(), "blocked:" + semantic.BlockName);
        }

        public bool IsDroneEdgeClear(World world, Vector3 startWorld, Vector3 endWorld, float droneRadius, out DTIOAirspaceBoundaryKind rejectionKind, out string diagnostics)
        {
            rejectionKind = DTIOAirspaceBoundaryKind.Unknown;
            diagnostics = "grid-adjacent";
            Vector3 delta = endWorld - startWorld;
            // Rejects any move whose axis components sum to more than 1.05, so only single-axis
            // unit steps pass. A move of (1,0,0) sums to 1 and passes; (1,1,0) sums to 2 and is
            // rejected.
            if (Mathf.Abs(delta.x) + Mathf.Abs(delta.y) + Mathf.Abs(delta.z) > 1.05f)
            {
                diagnostics = "edge-not-adjacent";
                return false;
            }

            Vector3i startCell = World.worldToBlockPos(startWorld);
            Vector3i endCell = World.worldToBlockPos(endWorld);
            PartialCellCollision collision;
            string diagnostic;
            if (partialCollisions.TryGetValue(startCell, out collision) && collision.TryReject(startWorld, endWorld, droneRadius, out diagnostic))
            {
                rejectionKind = collision.IsGlass ? DTIOAirspaceBoundaryKind.Glass : DTIOAirspaceBoundaryKind.PartialShape;
                diagnostics = "partial-edge-blocked cell=" + startCell.ToString() + " " + diagnostic;
                return false;
            }
            // The end cell is tested separately only when it differs from the start cell, so a
            // move within one cell is tested once.
            if (endCell != startCell && partialCollisions.TryGetValue(endCell, out collision) && collision.TryReject(startWorld, endWorld, droneRadius, out diagnostic))
            {
                rejectionKind = collision.IsGlass ? DTIOAirspaceBoundaryKind.Glass : DTIOAirspaceBoundaryKind.PartialShape;
                diagnostics = "partial-edge-blocked cell=" + endCell.ToString() + " " + diagnostic;
                return false;
            }

            string colliderDiagnostic;
            // The optional collider snapshot is consulted last, after the per-cell partial shapes
            // have passed.
            if (colliderSnapshot != null && colliderSnapshot.TryRejectSegment(startWorld, endWorld, droneRadius, out colliderDiagnostic))
            {
                rejectionKind = DTIOAirspaceBoundaryKind.UnityCollider;
                diagnostics = colliderDiagnostic;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies the shared buffer because the next SampleCell call clears and refills it.
        /// </summary>
        private static Bounds[] CopyBounds(List<Bounds> source)
        {
            Bounds[] result = new Bounds[source.Count];
            for (int index = 0; index < source.Count; index++)
            {
                result[index] = source[index];
            }
            return result;
        }

        private static bool HasPlayerSupport(World world, Vector3i position)
        {
            Vector3i below = position + Vector3i.down;
            BlockValue belowBlock = world.GetBlock(below);
            // A cell counts as standable only when the block directly below is non-air and
            // collides with movement.
            return !belowBlock.isair && belowBlock.Block != null && belowBlock.Block.IsCollideMovement;
        }

        private sealed class PartialCellCollision
        {
            private readonly Bounds[] bounds;
            private readonly string blockName;
            internal readonly bool IsGlass;

            internal PartialCellCollision(Bounds[] bounds, string blockName, bool isGlass)
            {
                this.bounds = bounds ?? new Bounds[0];
                this.blockName = blockName ?? string.Empty;
                IsGlass = isGlass;
            }

            internal bool TryReject(Vector3 startWorld, Vector3 endWorld, float radius, out string diagnostics)
            {
                diagnostics = "partial-edge-clear";
                Vector3 segment = endWorld - startWorld;
                float length = segment.magnitude;
                if (length <= 0.001f)
                {
                    return false;
                }
                Ray ray = new Ray(startWorld, segment / length);
                for (int index = 0; index < bounds.Length; index++)
                {
                    Bounds expanded = bounds[index];
                    // Bounds.Expand grows the size by the given amount, so each face moves out by
                    // half of it, which equals the radius. A radius of 0.28 pushes every face out
                    // by 0.28; radii below 0.05 still push by 0.05.
                    expanded.Expand(Mathf.Max(0.05f, radius) * 2.0f);
                    float entryDistance;
                    // The move is blocked if it starts inside the inflated box or if the ray
                    // enters the box no farther than the segment length plus 0.01.
                    if (expanded.Contains(startWorld) || (expanded.IntersectRay(ray, out entryDistance) && entryDistance <= length + 0.01f))
                    {
                        diagnostics = "block=" + blockName + " bounds=" + expanded.ToString();
                        return true;
                    }
                }
                return false;
            }
        }
    }
}
