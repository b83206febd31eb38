/*
 * Plain data shapes for an airspace topology scan. They cover a budget of limits, a statistics
 * record of what a build produced, per-cell records of open state and neighbor masks, boundary
 * faces between open and blocked cells, and door portal descriptors that join two components. Each
 * type is filled once through its constructor and only read afterwards. The budget is the only
 * type that adjusts its inputs, raising each to a floor. The cell is the only type that computes
 * anything, turning its integer position and offsets into world points.
 */
using System;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Immutable set of limits. CreateDefault builds it from the Default constants, and any caller
    /// may pass its own values through the constructor.
    /// </summary>
    internal sealed class DTIOAirspaceBudget
    {
        internal const float DefaultTopologyRadius = 30f;
        internal const int DefaultCellsPerFrame = 1200;
        internal const float DefaultMillisecondsPerFrame = 2.25f;
        internal const int DefaultMaxVisitedCells = 120000;
        internal const int DefaultMaxBoundaryFaces = 180000;
        internal const int DefaultMaxPortals = 4096;
        internal const int DefaultMaxBuildFrames = 180;
        internal const int DefaultMaxRouteExpansions = 50000;
        internal const float DefaultMaxRouteMilliseconds = 4f;

        internal readonly float TopologyRadius;
        internal readonly int CellsPerFrame;
        internal readonly float MillisecondsPerFrame;
        internal readonly int MaxVisitedCells;
        internal readonly int MaxBoundaryFaces;
        internal readonly int MaxPortals;
        internal readonly int MaxBuildFrames;
        internal readonly int MaxRouteExpansions;
        internal readonly float MaxRouteMilliseconds;

        internal DTIOAirspaceBudget(
            float topologyRadius,
            int cellsPerFrame,
            float millisecondsPerFrame,
            int maxVisitedCells,
            int maxBoundaryFaces,
            int maxPortals,
            int maxBuildFrames,
            int maxRouteExpansions,
            float maxRouteMilliseconds)
        {
            // Each limit is raised to a floor: topologyRadius 0 becomes 1, cellsPerFrame -5
            // becomes 1, maxPortals 3 becomes 8 and millisecondsPerFrame 0 becomes 0.1. Values
            // above the floor pass through unchanged, and nothing caps them from above.
            TopologyRadius = Mathf.Max(1f, topologyRadius);
            CellsPerFrame = Mathf.Max(1, cellsPerFrame);
            MillisecondsPerFrame = Mathf.Max(0.1f, millisecondsPerFrame);
            MaxVisitedCells = Mathf.Max(64, maxVisitedCells);
            MaxBoundaryFaces = Mathf.Max(64, maxBoundaryFaces);
            MaxPortals = Mathf.Max(8, maxPortals);
            MaxBuildFrames = Mathf.Max(1, maxBuildFrames);
            MaxRouteExpansions = Mathf.Max(64, maxRouteExpansions);
            MaxRouteMilliseconds = Mathf.Max(0.1f, maxRouteMilliseconds);
        }

        internal static DTIOAirspaceBudget CreateDefault()
        {
            // Route queries inject bounded foreground chunks, but the bootstrap slice covers the current
            // drone/player drift until those chunks all complete. Keep the active scan's amortization window
            // below one second so noncontiguous interior discoveries cannot expire a six-second lease.
            return new DTIOAirspaceBudget(DefaultTopologyRadius, DefaultCellsPerFrame,
                DefaultMillisecondsPerFrame, DefaultMaxVisitedCells, DefaultMaxBoundaryFaces,
                DefaultMaxPortals, DefaultMaxBuildFrames, DefaultMaxRouteExpansions, DefaultMaxRouteMilliseconds);
        }
    }

    /// <summary>
    /// Snapshot of one build's outcome, copied field for field from the constructor. Its fields are
    /// readonly, so it cannot change after construction. BudgetExceeded is stored as given and is
    /// not derived from the other counts here.
    /// </summary>
    internal struct DTIOAirspaceBuildStatistics
    {
        internal readonly int VisitedCells;
        internal readonly int QueueFrontier;
        internal readonly int BoundaryFaces;
        internal readonly int Portals;
        internal readonly int Components;
        internal readonly int BuildFrames;
        internal readonly float BuildMilliseconds;
        internal readonly bool BudgetExceeded;

        internal DTIOAirspaceBuildStatistics(
            int visitedCells,
            int queueFrontier,
            int boundaryFaces,
            int portals,
            int components,
            int buildFrames,
            float buildMilliseconds,
            bool budgetExceeded)
        {
            VisitedCells = visitedCells;
            QueueFrontier = queueFrontier;
            BoundaryFaces = boundaryFaces;
            Portals = portals;
            Components = components;
            BuildFrames = buildFrames;
            BuildMilliseconds = buildMilliseconds;
            BudgetExceeded = budgetExceeded;
        }
    }

    /// <summary>
    /// One scanned cell. The four shorter constructors all chain to the nine-argument one and fill
    /// what they omit. Without a player mask, OpenNeighborMask is copied into
    /// PlayerOpenNeighborMask. Missing lane witness codes become 0 and missing offsets become
    /// Vector3.zero, so such a cell's world points are the plain cell anchors.
    /// </summary>
    internal struct DTIOAirspaceCell
    {
        internal readonly Vector3i Position;
        internal readonly DTIOAirspaceCellState State;
        internal readonly DTIOAirspaceCellFlags Flags;
        internal readonly int ComponentId;
        internal readonly byte OpenNeighborMask;
        internal readonly byte PlayerOpenNeighborMask;
        internal readonly ushort PlayerLaneWitnessCodes;
        internal readonly Vector3 DroneCenterOffset;
        internal readonly Vector3 PlayerFeetOffset;

        internal DTIOAirspaceCell(
            Vector3i position,
            DTIOAirspaceCellState state,
            DTIOAirspaceCellFlags flags,
            int componentId,
            byte openNeighborMask)
            : this(position, state, flags, componentId, openNeighborMask, openNeighborMask, 0, Vector3.zero,
                Vector3.zero)
        {
        }

        internal DTIOAirspaceCell(
            Vector3i position,
            DTIOAirspaceCellState state,
            DTIOAirspaceCellFlags flags,
            int componentId,
            byte openNeighborMask,
            Vector3 droneCenterOffset)
            : this(position, state, flags, componentId, openNeighborMask, openNeighborMask, 0,
                droneCenterOffset, Vector3.zero)
        {
        }

        internal DTIOAirspaceCell(
            Vector3i position,
            DTIOAirspaceCellState state,
            DTIOAirspaceCellFlags flags,
            int componentId,
            byte openNeighborMask,
            byte playerOpenNeighborMask,
            Vector3 droneCenterOffset)
            : this(position, state, flags, componentId, openNeighborMask, playerOpenNeighborMask, 0,
                droneCenterOffset, Vector3.zero)
        {
        }

        internal DTIOAirspaceCell(
            Vector3i position,
            DTIOAirspaceCellState state,
            DTIOAirspaceCellFlags flags,
            int componentId,
            byte openNeighborMask,
            byte playerOpenNeighborMask,
            ushort playerLaneWitnessCodes,
            Vector3 droneCenterOffset)
            : this(position, state, flags, componentId, openNeighborMask, playerOpenNeighborMask,
                playerLaneWitnessCodes, droneCenterOffset, Vector3.zero)
        {
        }

        internal DTIOAirspaceCell(
            Vector3i position,
            DTIOAirspaceCellState state,
            DTIOAirspaceCellFlags flags,
            int componentId,
            byte openNeighborMask,
            byte playerOpenNeighborMask,
            ushort playerLaneWitnessCodes,
            Vector3 droneCenterOffset,
            Vector3 playerFeetOffset)
        {
            Position = position;
            State = state;
            Flags = flags;
            ComponentId = componentId;
            OpenNeighborMask = openNeighborMask;
            PlayerOpenNeighborMask = playerOpenNeighborMask;
            PlayerLaneWitnessCodes = playerLaneWitnessCodes;
            DroneCenterOffset = droneCenterOffset;
            PlayerFeetOffset = playerFeetOffset;
        }

        /// <summary>
        /// Reads which lane witness, if any, the packed PlayerLaneWitnessCodes hold for the given
        /// direction, then asks the geometry kernel for that lane's x/z offset. A negative index or
        /// a kernel refusal returns false and leaves offset at zero. On success y is always 0, so
        /// the offset never changes height.
        /// </summary>
        internal bool TryGetPlayerLaneOffset(byte direction, out Vector3 offset)
        {
            offset = Vector3.zero;
            int holeIndex = DTIOGeometryPolicyKernel.GetPlayerFaceLaneWitness(PlayerLaneWitnessCodes, direction);
            float x, z;
            if (holeIndex < 0 ||
                !DTIOGeometryPolicyKernel.TryGetPlayerFaceLaneOffset(direction, holeIndex, out x, out z))
            {
                return false;
            }

            offset = new Vector3(x, 0f, z);
            return true;
        }

        /// <summary>
        /// The integer position is the cell's minimum corner, so adding 0.5 on every axis gives its
        /// center before the drone offset: cell (3, 10, -2) with zero offset gives (3.5, 10.5,
        /// -1.5).
        /// </summary>
        internal Vector3 DroneWorldCenter => Position.ToVector3() + Vector3.one * 0.5f + DroneCenterOffset;
        /// <summary>
        /// Same corner plus 0.5 on x and z only, which is the middle of the cell's floor: cell (3,
        /// 10, -2) gives feet at (3.5, 10, -1.5) before PlayerFeetOffset is added.
        /// </summary>
        internal Vector3 PlayerWorldFeet => Position.ToVector3() + new Vector3(0.5f, 0f, 0.5f) + PlayerFeetOffset;

        /// <summary>
        /// Both the Open state and the DroneClear flag are required, so an Open cell without
        /// DroneClear is still closed to drones.
        /// </summary>
        internal bool IsOpenForDrone
        {
            get
            {
                return State == DTIOAirspaceCellState.Open &&
                       (Flags & DTIOAirspaceCellFlags.DroneClear) != 0;
            }
        }

        /// <summary>
        /// The Open state plus either player flag is enough, so a cell marked only
        /// PlayerPortalTransit counts as open for a player even without PlayerStandable.
        /// </summary>
        internal bool IsOpenForPlayer
        {
            get
            {
                return State == DTIOAirspaceCellState.Open &&
                       (Flags & (DTIOAirspaceCellFlags.PlayerStandable |
                                 DTIOAirspaceCellFlags.PlayerPortalTransit)) != 0;
            }
        }
    }

    /// <summary>
    /// One face between an open cell and the blocked cell beside it in Direction. A null
    /// diagnostics string is stored as empty, so readers never meet null.
    /// </summary>
    internal struct DTIOAirspaceBoundaryFace
    {
        internal readonly Vector3i OpenCell;
        internal readonly Vector3i BlockedCell;
        internal readonly byte Direction;
        internal readonly DTIOAirspaceBoundaryKind Kind;
        internal readonly string Diagnostics;

        internal DTIOAirspaceBoundaryFace(
            Vector3i openCell,
            Vector3i blockedCell,
            byte direction,
            DTIOAirspaceBoundaryKind kind,
            string diagnostics)
        {
            OpenCell = openCell;
            BlockedCell = blockedCell;
            Direction = direction;
            Kind = kind;
            Diagnostics = diagnostics ?? string.Empty;
        }
    }

    /// <summary>
    /// Door crossing between two sides, with the component on each side and the door state captured
    /// when the snapshot was taken. A null block name is stored as empty. Unlike the other records
    /// this is a class, so every copy refers to the same instance.
    /// </summary>
    internal sealed class DTIOAirspacePortalDescriptor
    {
        internal readonly int PortalId;
        internal readonly Vector3i DoorPosition;
        internal readonly Vector3i TraversalCell;
        internal readonly Vector3i SideA;
        internal readonly Vector3i SideB;
        internal readonly Vector3 TraversalPoint;
        internal readonly string BlockName;
        internal readonly bool IsPoweredDoor;
        internal readonly bool HasCompositeCapability;
        internal readonly bool IsOpenAtSnapshot;
        internal readonly int ComponentA;
        internal readonly int ComponentB;

        internal DTIOAirspacePortalDescriptor(
            int portalId,
            Vector3i doorPosition,
            Vector3i traversalCell,
            Vector3i sideA,
            Vector3i sideB,
            Vector3 traversalPoint,
            string blockName,
            bool isPoweredDoor,
            bool hasCompositeCapability,
            bool isOpenAtSnapshot,
            int componentA,
            int componentB)
        {
            PortalId = portalId;
            DoorPosition = doorPosition;
            TraversalCell = traversalCell;
            SideA = sideA;
            SideB = sideB;
            TraversalPoint = traversalPoint;
            BlockName = blockName ?? string.Empty;
            IsPoweredDoor = isPoweredDoor;
            HasCompositeCapability = hasCompositeCapability;
            IsOpenAtSnapshot = isOpenAtSnapshot;
            ComponentA = componentA;
            ComponentB = componentB;
        }
    }
}
