/*
 * Grows a six-connected grid of drone-passable cells outward from an anchor cell, up to a radius
 * around a center point, and turns it into a read-only airspace snapshot. The constructor samples
 * the anchor, and each Step call then expands a breadth-first frontier under per-frame cell and
 * time limits, recording blocked faces and door portals as it goes. Step must be called until it
 * stops returning Pending, and only then Publish. Publish numbers the open cells, labels connected
 * components, flags portal sides near player-standable cells, and packages cells, boundaries,
 * portals and statistics into a DTIOAirspaceSnapshot.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// One builder covers one build: its collections only grow, and the state moves from Pending to
    /// Ready, PartialBudget or Failed, and never back.
    /// </summary>
    internal sealed class DTIOAirspaceTopologyBuilder
    {
        private readonly World world;
        private readonly int ownerEntityId;
        private readonly Vector3 centerWorld;
        private readonly Vector3i anchorCell;
        private readonly long topologyRevision;
        private readonly DTIOAirspaceBudget budget;
        private readonly IDTIOAirspaceWorldReader worldReader;
        /// <summary>
        /// Real time at construction, so the elapsed milliseconds in the published statistics span
        /// every frame of the build, not only the last one.
        /// </summary>
        private readonly float startedAt;
        private int buildFrames;
        /// <summary>
        /// Set by any cap (visited cells, boundary faces, portals) or by running out of build
        /// frames; once set, Step ends the build as PartialBudget.
        /// </summary>
        private bool budgetExceeded;
        private DTIOAirspaceBuildState state;

        internal DTIOAirspaceBuildState State => state;

        /// <summary>
        /// Pending expansion work; each entry holds a cell and the direction index to resume from,
        /// so a cell can be expanded partly in one frame and finished in a later one.
        /// </summary>
        private readonly Queue<FrontierWork> frontier = new Queue<FrontierWork>();
        /// <summary>
        /// Every accepted open cell by position; the MutableCell objects here are the same ones
        /// Publish later orders and changes.
        /// </summary>
        private readonly Dictionary<Vector3i, MutableCell> openCells = new Dictionary<Vector3i, MutableCell>();
        /// <summary>
        /// Positions already sampled and settled: open cells plus blocked or portal neighbors, so
        /// each blocked neighbor is sampled and reported only once.
        /// </summary>
        private readonly HashSet<Vector3i> sampled = new HashSet<Vector3i>();
        private readonly List<DTIOAirspaceBoundaryFace> boundaries = new List<DTIOAirspaceBoundaryFace>();
        private readonly List<DTIOAirspacePortalBuildDescriptor> portals = new List<DTIOAirspacePortalBuildDescriptor>();
        /// <summary>
        /// Maps a door position to its index in portals, so a door reached from several cells
        /// yields one portal.
        /// </summary>
        private readonly Dictionary<Vector3i, int> portalByDoor = new Dictionary<Vector3i, int>();

        internal DTIOAirspaceTopologyBuilder(
            World world,
            int ownerEntityId,
            Vector3 centerWorld,
            Vector3i anchorCell,
            long topologyRevision,
            DTIOAirspaceBudget budget,
            IDTIOAirspaceWorldReader worldReader)
        {
            this.world = world;
            this.ownerEntityId = ownerEntityId;
            this.centerWorld = centerWorld;
            this.anchorCell = anchorCell;
            this.topologyRevision = topologyRevision;
            this.budget = budget;
            this.worldReader = worldReader;
            startedAt = Time.realtimeSinceStartup;
            state = DTIOAirspaceBuildState.Pending;

            // The anchor uses the same sampling constants as every other SampleCell call here, so
            // the anchor is judged like any other cell; if it is not open the build fails at once
            // and Step never expands anything.
            var anchorSample = worldReader.SampleCell(world, anchorCell, 0.28f, 0.30f, 1.8f);
            if (anchorSample.State == DTIOAirspaceCellState.Open)
                AddOpenCell(anchorSample);
            else
                state = DTIOAirspaceBuildState.Failed;
        }

        /// <summary>
        /// Runs one frame of the build and returns the new state; after the first non-Pending
        /// result, more calls change nothing and just return that state.
        /// </summary>
        internal DTIOAirspaceBuildState Step()
        {
            if (state != DTIOAirspaceBuildState.Pending)
                return state;

            buildFrames++;
            float frameStarted = Time.realtimeSinceStartup;
            int cellsInFrame = 0;
            bool yielded = false;
            // A frame ends when the frontier is empty, CellsPerFrame items have been handled, or
            // MillisecondsPerFrame has passed; for example, with 64 cells and 2 ms, whichever
            // limit comes first ends the frame.
            while (frontier.Count > 0 &&
                cellsInFrame < budget.CellsPerFrame &&
                (Time.realtimeSinceStartup - frameStarted) * 1000f < budget.MillisecondsPerFrame)
            {
                var work = frontier.Dequeue();
                // Skips a queued position that is not among the open cells.
                if (!openCells.TryGetValue(work.Position, out var currentCell))
                    continue;

                for (byte direction = work.NextDirection; direction < Directions.Length; direction++)
                {
                    // At least one direction is always handled per item before the time check can
                    // yield, so each dequeue makes progress; the rest is requeued at the back of
                    // the frontier from the first unhandled direction.
                    if (direction > work.NextDirection && (Time.realtimeSinceStartup - frameStarted) * 1000f >= budget.MillisecondsPerFrame)
                    {
                        frontier.Enqueue(new FrontierWork(work.Position, direction));
                        yielded = true;
                        break;
                    }

                    ExploreNeighbor(currentCell, direction);
                    // On a cap, the remaining directions of this cell are dropped, since the build
                    // ends as PartialBudget anyway.
                    if (budgetExceeded)
                        break;
                }

                // A yielded item still counts toward CellsPerFrame.
                cellsInFrame++;
                if (budgetExceeded || yielded)
                    break;
            }

            // Running out of build frames is treated the same as a cap, even if the frontier is
            // not empty; Ready is reached only when the frontier drains with no cap hit.
            if (budgetExceeded || buildFrames >= budget.MaxBuildFrames)
            {
                budgetExceeded = true;
                state = DTIOAirspaceBuildState.PartialBudget;
            }
            else if (frontier.Count == 0)
            {
                state = DTIOAirspaceBuildState.Ready;
            }

            return state;
        }

        /// <summary>
        /// Decides the shared face of the current cell toward one direction: outside radius, link
        /// to a known open cell, skip an already settled cell, accept a newly sampled open cell,
        /// hand a portal to ExplorePortal, or record a boundary.
        /// </summary>
        private void ExploreNeighbor(MutableCell currentCell, byte direction)
        {
            var neighbor = currentCell.Position + Directions[direction];
            // Compares the neighbor's cell center, its integer corner plus half a unit, with the
            // squared radius; for radius 10 a center at 10.5 units away gives 110.25 > 100 and
            // becomes an outside-radius face.
            if ((neighbor.ToVector3() + Vector3.one * 0.5f - centerWorld).sqrMagnitude > budget.TopologyRadius * budget.TopologyRadius)
            {
                AddBoundary(currentCell.Position, neighbor, direction, DTIOAirspaceBoundaryKind.OutsideRadius, "outside-radius");
                return;
            }

            if (openCells.TryGetValue(neighbor, out var openNeighbor))
            {
                if (!IsOpenEdgeClear(currentCell.Position, neighbor, out var rejectionKind, out var rejectionDiagnostics))
                {
                    AddBoundary(currentCell.Position, neighbor, direction, rejectionKind, rejectionDiagnostics);
                    return;
                }

                // Mask bits are set on both cells with the opposite direction, so links are always
                // symmetric; AssignComponents and HasNearbyPlayerLanding rely on this.
                currentCell.OpenNeighborMask |= (byte)(1 << direction);
                openNeighbor.OpenNeighborMask |= (byte)(1 << Opposite(direction));
                return;
            }

            // Open cells were handled above, so this hit means a blocked or portal cell already
            // reported from another open cell.
            if (sampled.Contains(neighbor))
                return;

            var sample = worldReader.SampleCell(world, neighbor, 0.28f, 0.30f, 1.8f);
            if (sample.State == DTIOAirspaceCellState.Open)
            {
                // A cell that fails only the edge test is neither added nor marked sampled, so it
                // can still be sampled again and accepted from another neighbor.
                if (!IsOpenEdgeClear(currentCell.Position, neighbor, out var rejectionKind, out var rejectionDiagnostics))
                {
                    AddBoundary(currentCell.Position, neighbor, direction, rejectionKind, rejectionDiagnostics);
                    return;
                }

                var neighborCell = AddOpenCell(sample);
                currentCell.OpenNeighborMask |= (byte)(1 << direction);
                neighborCell.OpenNeighborMask |= (byte)(1 << Opposite(direction));
            }
            else
            {
                // Portals are only followed on horizontal directions 0 to 3; a portal reached from
                // above or below is recorded as an ordinary boundary.
                sampled.Add(neighbor);
                if (sample.State == DTIOAirspaceCellState.Portal && direction < 4 && sample.Portal.IsValid)
                {
                    // Portal descriptors live on this blocked grid cell, but the
                    // traversal surfaces are outside the neighboring block collider.
                    ExplorePortal(currentCell.Position, neighbor, direction, sample.Portal);
                }
                else
                {
                    AddBoundary(currentCell.Position, neighbor, direction, sample.BoundaryKind, sample.Diagnostics);
                }
            }
        }

        private bool IsOpenEdgeClear(
            Vector3i startCell,
            Vector3i endCell,
            out DTIOAirspaceBoundaryKind rejectionKind,
            out string diagnostics)
        {
            // The edge test runs between cell centers, not corners.
            var start = startCell.ToVector3() + Vector3.one * 0.5f;
            var end = endCell.ToVector3() + Vector3.one * 0.5f;
            return worldReader.IsDroneEdgeClear(world, start, end, 0.28f, out rejectionKind, out diagnostics);
        }

        /// <summary>
        /// Turns a portal sample into two landing cells on either side of the door and registers
        /// the door once; both landings join the frontier as open cells but get no mask link to the
        /// approaching cell, so a door alone never merges two components.
        /// </summary>
        private void ExplorePortal(
            Vector3i approach,
            Vector3i traversal,
            byte direction,
            DTIOAirspacePortalBuildDescriptor source)
        {
            if (!TryResolveHorizontalPortalAxis(source, out var horizontalAxis))
            {
                AddBoundary(
                    approach,
                    traversal,
                    direction,
                    DTIOAirspaceBoundaryKind.InvalidData,
                    "portal-invalid-collider-axis sideA=" + source.SideA + " sideB=" + source.SideB);
                return;
            }

            // Side A is searched against the resolved axis and side B along it, so the two
            // landings move away from each other.
            var resolvedA = TryResolvePortalLanding(source.SideA, horizontalAxis * -1, out var landingA, out var landingASample);
            var resolvedB = TryResolvePortalLanding(source.SideB, horizontalAxis, out var landingB, out var landingBSample);
            // Equal landings would make a portal that leads nowhere, so they are rejected like an
            // unresolved side.
            if (!resolvedA || !resolvedB || landingA == landingB)
            {
                AddBoundary(
                    approach,
                    traversal,
                    direction,
                    DTIOAirspaceBoundaryKind.InvalidData,
                    "portal-no-open-collider-side sideA=" + source.SideA + " foundA=" + resolvedA +
                    " sideB=" + source.SideB + " foundB=" + resolvedB);
                return;
            }

            // A door seen before keeps its first id and descriptor; later calls only reuse the id
            // in their boundary text.
            if (!portalByDoor.TryGetValue(source.DoorPosition, out var portalId))
            {
                // The portal cap is checked only for new doors, and the door is then left out with
                // no boundary face.
                if (portals.Count >= budget.MaxPortals)
                {
                    budgetExceeded = true;
                    return;
                }

                portalId = portals.Count;
                portalByDoor[source.DoorPosition] = portalId;
                portals.Add(new DTIOAirspacePortalBuildDescriptor(
                    true,
                    source.DoorPosition,
                    source.TraversalCell,
                    landingA,
                    landingB,
                    source.TraversalPoint,
                    source.BlockName,
                    source.IsPoweredDoor,
                    source.HasCompositeCapability,
                    source.IsOpen));
            }

            // Landing cells may already be open, for example when they were reached by normal
            // flooding, and AddOpenCell returns the existing cell in that case as well.
            if (!openCells.ContainsKey(landingA))
                AddOpenCell(landingASample);
            if (!openCells.ContainsKey(landingB))
                AddOpenCell(landingBSample);

            // Every handled portal approach is still a boundary face, of kind Portal, naming the
            // portal id, axis and landings in its diagnostics.
            AddBoundary(
                approach,
                traversal,
                direction,
                DTIOAirspaceBoundaryKind.Portal,
                "portal:" + portalId + " collider-axis=" + horizontalAxis +
                " sideA=" + landingA + " sideB=" + landingB);
        }

        /// <summary>
        /// Uses only the x and z of the two sides, so the axis is always horizontal with y set to
        /// 0.
        /// </summary>
        private static bool TryResolveHorizontalPortalAxis(DTIOAirspacePortalBuildDescriptor source, out Vector3i axis)
        {
            if (DTIOGeometryPolicyKernel.TryResolveHorizontalPortalAxis(
                source.SideA.x,
                source.SideA.z,
                source.SideB.x,
                source.SideB.z,
                out var x,
                out var z))
            {
                axis = new Vector3i(x, 0, z);
                return true;
            }

            axis = Vector3i.zero;
            return false;
        }

        /// <summary>
        /// Searches for the first open cell starting at the preferred side and stepping outward up
        /// to two more cells; for preferred (5,1,3) and outward (1,0,0) it tries (5,1,3), (6,1,3),
        /// (7,1,3).
        /// </summary>
        private bool TryResolvePortalLanding(Vector3i preferred, Vector3i outward, out Vector3i landing, out DTIOAirspaceCellSample landingSample)
        {
            landing = preferred;
            landingSample = default;
            for (int step = 0; step <= 2; step++)
            {
                var candidate = preferred + outward * step;
                if ((candidate.ToVector3() + Vector3.one * 0.5f - centerWorld).sqrMagnitude >
                    budget.TopologyRadius * budget.TopologyRadius)
                    break;

                var sample = worldReader.SampleCell(world, candidate, 0.28f, 0.30f, 1.8f);
                if (sample.State == DTIOAirspaceCellState.Open)
                {
                    landing = candidate;
                    landingSample = sample;
                    return true;
                }

                // Only further portal cells let the search continue; any other blocked cell or a
                // center beyond the radius stops it, and on false the landing stays at preferred
                // with a default sample.
                if (sample.State != DTIOAirspaceCellState.Portal)
                    break;
            }

            return false;
        }

        /// <summary>
        /// Returns the stored cell for a known position; otherwise stores, marks as sampled and
        /// queues the new cell from direction 0.
        /// </summary>
        private MutableCell AddOpenCell(DTIOAirspaceCellSample sample)
        {
            if (openCells.TryGetValue(sample.Position, out var existing))
                return existing;

            // At the visited-cell cap, the returned cell is not stored, so mask writes by the
            // caller never reach the snapshot, and budgetExceeded ends the build.
            if (openCells.Count >= budget.MaxVisitedCells)
            {
                budgetExceeded = true;
                return new MutableCell(sample.Position, sample.Flags);
            }

            var mutable = new MutableCell(sample.Position, sample.Flags);
            openCells[sample.Position] = mutable;
            sampled.Add(sample.Position);
            frontier.Enqueue(new FrontierWork(sample.Position, 0));
            return mutable;
        }

        /// <summary>
        /// At the face cap, the face is dropped and the build is marked over budget.
        /// </summary>
        private void AddBoundary(Vector3i openCell, Vector3i blockedCell, byte direction, DTIOAirspaceBoundaryKind kind, string diagnostics)
        {
            if (boundaries.Count >= budget.MaxBoundaryFaces)
            {
                budgetExceeded = true;
                return;
            }

            boundaries.Add(new DTIOAirspaceBoundaryFace(openCell, blockedCell, direction, kind, diagnostics));
        }

        /// <summary>
        /// Builds the snapshot from whatever was gathered, so a PartialBudget or Failed build still
        /// publishes what it has, with the state and statistics saying so.
        /// </summary>
        internal DTIOAirspaceSnapshot Publish()
        {
            var indexByPosition = new Dictionary<Vector3i, int>(openCells.Count);
            var orderedCells = new MutableCell[openCells.Count];
            int index = 0;
            // Cell indices follow the dictionary's enumeration order, and indexByPosition is
            // handed to the snapshot, so it must match publishedCells index for index.
            foreach (var pair in openCells)
            {
                orderedCells[index] = pair.Value;
                indexByPosition[pair.Key] = index;
                index++;
            }

            // Components must be known before the cells are copied out, and promotion must also
            // come first so its flag is in the published copies.
            int componentCount = AssignComponents(orderedCells, indexByPosition);
            PromotePlayerPortalTransitCells(orderedCells, indexByPosition);
            var publishedCells = new DTIOAirspaceCell[orderedCells.Length];
            for (int i = 0; i < orderedCells.Length; i++)
            {
                publishedCells[i] = new DTIOAirspaceCell(
                    orderedCells[i].Position,
                    DTIOAirspaceCellState.Open,
                    orderedCells[i].Flags,
                    orderedCells[i].ComponentId,
                    orderedCells[i].OpenNeighborMask);
            }

            var publishedPortals = new DTIOAirspacePortalDescriptor[portals.Count];
            var portalSideIndices = new Dictionary<Vector3i, List<int>>();
            for (int i = 0; i < portals.Count; i++)
            {
                var source = portals[i];
                // A side is -1 when it is not among the open cells, for example when the
                // visited-cell cap dropped its landing; two sides with different components show a
                // door is the only link between them.
                int sideAComponent = ResolveComponent(source.SideA, orderedCells, indexByPosition);
                int sideBComponent = ResolveComponent(source.SideB, orderedCells, indexByPosition);
                publishedPortals[i] = new DTIOAirspacePortalDescriptor(
                    i,
                    source.DoorPosition,
                    source.TraversalCell,
                    source.SideA,
                    source.SideB,
                    source.TraversalPoint,
                    source.BlockName,
                    source.IsPoweredDoor,
                    source.HasCompositeCapability,
                    source.IsOpen,
                    sideAComponent,
                    sideBComponent);
                // One cell can be a side of several portals, so each position maps to a list of
                // portal ids, turned into arrays below.
                AddPortalSide(portalSideIndices, source.SideA, i);
                AddPortalSide(portalSideIndices, source.SideB, i);
            }

            var portalSideIndexArrays = new Dictionary<Vector3i, int[]>(portalSideIndices.Count);
            foreach (var pair in portalSideIndices)
                portalSideIndexArrays[pair.Key] = pair.Value.ToArray();

            // frontier.Count in the statistics is the work left undone, non-zero when the build
            // stopped early.
            float elapsed = (Time.realtimeSinceStartup - startedAt) * 1000f;
            var statistics = new DTIOAirspaceBuildStatistics(
                openCells.Count,
                frontier.Count,
                boundaries.Count,
                portals.Count,
                componentCount,
                buildFrames,
                elapsed,
                budgetExceeded);

            return new DTIOAirspaceSnapshot(
                topologyRevision,
                ownerEntityId,
                centerWorld,
                anchorCell,
                budget.TopologyRadius,
                Time.time,
                state,
                statistics,
                publishedCells,
                boundaries.ToArray(),
                publishedPortals,
                indexByPosition,
                portalSideIndexArrays);
        }

        /// <summary>
        /// Labels components by breadth-first search over mask bits only, numbering from 0 in cell
        /// index order; a cell whose ComponentId is already 0 or more is treated as labeled, and
        /// the return value is the number of new labels.
        /// </summary>
        private static int AssignComponents(MutableCell[] cells, Dictionary<Vector3i, int> indexByPosition)
        {
            int component = 0;
            var queue = new Queue<int>();
            for (int start = 0; start < cells.Length; start++)
            {
                if (cells[start].ComponentId >= 0)
                    continue;

                cells[start].ComponentId = component;
                queue.Enqueue(start);
                while (queue.Count > 0)
                {
                    var current = cells[queue.Dequeue()];
                    for (byte direction = 0; direction < Directions.Length; direction++)
                    {
                        if ((current.OpenNeighborMask & (1 << direction)) == 0)
                            continue;
                        // A mask bit toward a cell that is not in the index, such as one dropped
                        // by a cap, is ignored.
                        if (!indexByPosition.TryGetValue(current.Position + Directions[direction], out var neighborIndex))
                            continue;
                        if (cells[neighborIndex].ComponentId >= 0)
                            continue;
                        cells[neighborIndex].ComponentId = component;
                        queue.Enqueue(neighborIndex);
                    }
                }

                component++;
            }

            return component;
        }

        private static int ResolveComponent(Vector3i position, MutableCell[] cells, Dictionary<Vector3i, int> indexByPosition)
        {
            if (!indexByPosition.TryGetValue(position, out var index))
                return -1;
            return cells[index].ComponentId;
        }

        /// <summary>
        /// Gives a non-standable portal side the PlayerPortalTransit flag when a standable cell is
        /// near it, so the side counts as a route for players.
        /// </summary>
        private void PromotePlayerPortalTransitCells(MutableCell[] cells, Dictionary<Vector3i, int> indexByPosition)
        {
            for (int i = 0; i < portals.Count; i++)
            {
                PromotePlayerPortalTransitCell(portals[i].SideA, cells, indexByPosition);
                PromotePlayerPortalTransitCell(portals[i].SideB, cells, indexByPosition);
            }
        }

        private static void PromotePlayerPortalTransitCell(Vector3i side, MutableCell[] cells, Dictionary<Vector3i, int> indexByPosition)
        {
            if (!indexByPosition.TryGetValue(side, out var sideIndex))
                return;

            var sideCell = cells[sideIndex];
            // Sides that are already standable are left as they are.
            if ((sideCell.Flags & DTIOAirspaceCellFlags.PlayerStandable) != 0)
                return;
            if (!HasNearbyPlayerLanding(sideCell, cells, indexByPosition))
                return;

            sideCell.Flags |= DTIOAirspaceCellFlags.PlayerPortalTransit;
        }

        /// <summary>
        /// Looks at most two horizontal open-linked steps away: a direct neighbor, then the
        /// neighbors of that neighbor; vertical links are not followed, so a standable cell only
        /// reachable through a vertical link does not count.
        /// </summary>
        private static bool HasNearbyPlayerLanding(MutableCell sideCell, MutableCell[] cells, Dictionary<Vector3i, int> indexByPosition)
        {
            for (byte direction = 0; direction < 4; direction++)
            {
                if ((sideCell.OpenNeighborMask & (1 << direction)) == 0)
                    continue;
                if (!indexByPosition.TryGetValue(sideCell.Position + Directions[direction], out var neighborIndex))
                    continue;

                var neighbor = cells[neighborIndex];
                if ((neighbor.Flags & DTIOAirspaceCellFlags.PlayerStandable) != 0)
                    return true;

                for (byte nestedDirection = 0; nestedDirection < 4; nestedDirection++)
                {
                    if ((neighbor.OpenNeighborMask & (1 << nestedDirection)) == 0)
                        continue;
                    if (!indexByPosition.TryGetValue(neighbor.Position + Directions[nestedDirection], out var nestedIndex))
                        continue;
                    if ((cells[nestedIndex].Flags & DTIOAirspaceCellFlags.PlayerStandable) != 0)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Creates the list on first use, sized for the usual single portal per side.
        /// </summary>
        private static void AddPortalSide(Dictionary<Vector3i, List<int>> sides, Vector3i position, int portalId)
        {
            if (!sides.TryGetValue(position, out var values))
            {
                values = new List<int>(1);
                sides[position] = values;
            }
            values.Add(portalId);
        }

        /// <summary>
        /// Indices 0 to 5 are +x, -x, +z, -z, +y, -y; the first four are the horizontal ones used
        /// by portal and landing checks, and each index is also the bit in OpenNeighborMask.
        /// </summary>
        private static readonly Vector3i[] Directions = new[]
        {
            new Vector3i(1, 0, 0), new Vector3i(-1, 0, 0),
            new Vector3i(0, 0, 1), new Vector3i(0, 0, -1),
            new Vector3i(0, 1, 0), new Vector3i(0, -1, 0)
        };

        /// <summary>
        /// Resume point of a cell's expansion: the direction index of the first face not yet
        /// explored.
        /// </summary>
        private struct FrontierWork
        {
            internal readonly Vector3i Position;
            internal readonly byte NextDirection;

            internal FrontierWork(Vector3i position, byte nextDirection)
            {
                Position = position;
                NextDirection = nextDirection;
            }
        }

        /// <summary>
        /// A reference type, so changes to masks, flags and component ids through the dictionary,
        /// the ordered array or a local all reach the same cell.
        /// </summary>
        private sealed class MutableCell
        {
            internal readonly Vector3i Position;
            internal DTIOAirspaceCellFlags Flags;
            internal byte OpenNeighborMask;
            /// <summary>
            /// -1 means not yet labeled, the condition AssignComponents checks.
            /// </summary>
            internal int ComponentId = -1;

            internal MutableCell(Vector3i position, DTIOAirspaceCellFlags flags)
            {
                Position = position;
                Flags = flags;
            }
        }

        /// <summary>
        /// Pairs each direction with its reverse (0 and 1, 2 and 3, 4 and 5); any value outside 0
        /// to 4 maps to 4.
        /// </summary>
        private static byte Opposite(byte direction)
        {
            switch (direction)
            {
                case 0: return 1;
                case 1: return 0;
                case 2: return 3;
                case 3: return 2;
                case 4: return 5;
                default: return 4;
            }
        }

    }
}
