/*
 * Holds the immutable data an airspace route planner works with. A snapshot keeps cells, boundary
 * faces and portals indexed by block position. An owner view pairs that snapshot with per-portal
 * states. A route request leads to a route proof made of points and segments, and an aim solution
 * records a firing decision. Requests and proofs carry the topology and permission revisions they
 * were built for, and Matches and IsCurrent fail once ids disagree or Time.time passes the expiry.
 * Constructors replace null collections with empty ones.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal sealed class DTIOAirspaceSnapshot
    {
        /// <summary>
        /// GetPortalIds returns this shared array for cells with no portals; callers must not write
        /// into it, since every snapshot hands out the same instance.
        /// </summary>
        private static readonly int[] EmptyPortalIds = new int[0];
        private readonly DTIOAirspaceCell[] cells;
        private readonly DTIOAirspaceBoundaryFace[] boundaryFaces;
        private readonly DTIOAirspacePortalDescriptor[] portals;
        /// <summary>
        /// Maps a block position to its index in cells; TryGetCell checks that index against the
        /// array, while TryGetCellIndex and TryFindNearestCell use it as stored.
        /// </summary>
        private readonly Dictionary<Vector3i, int> cellIndexByPosition;
        /// <summary>
        /// Maps a cell beside a portal to the ids of the portals touching it; GetPortalIds returns
        /// the stored arrays directly, without copying.
        /// </summary>
        private readonly Dictionary<Vector3i, int[]> portalIdsBySideCell;

        internal readonly long TopologyRevision;
        internal readonly int OwnerWindowEntityId;
        internal readonly Vector3 WindowCenterWorld;
        internal readonly Vector3i StableAnchorCell;
        internal readonly float Radius;
        internal readonly float CreatedAt;
        internal readonly DTIOAirspaceBuildState BuildState;
        internal readonly DTIOAirspaceBuildStatistics Statistics;

        internal int CellCount { get { return cells.Length; } }
        internal int BoundaryFaceCount { get { return boundaryFaces.Length; } }
        internal int PortalCount { get { return portals.Length; } }

        internal DTIOAirspaceSnapshot(
            long topologyRevision,
            int ownerWindowEntityId,
            Vector3 windowCenterWorld,
            Vector3i stableAnchorCell,
            float radius,
            float createdAt,
            DTIOAirspaceBuildState buildState,
            DTIOAirspaceBuildStatistics statistics,
            DTIOAirspaceCell[] cells,
            DTIOAirspaceBoundaryFace[] boundaryFaces,
            DTIOAirspacePortalDescriptor[] portals,
            Dictionary<Vector3i, int> cellIndexByPosition,
            Dictionary<Vector3i, int[]> portalIdsBySideCell)
        {
            TopologyRevision = topologyRevision;
            OwnerWindowEntityId = ownerWindowEntityId;
            WindowCenterWorld = windowCenterWorld;
            StableAnchorCell = stableAnchorCell;
            Radius = radius;
            CreatedAt = createdAt;
            BuildState = buildState;
            Statistics = statistics;
            // Null collections become empty ones, so the count properties and lookups work on a
            // snapshot built without data.
            this.cells = cells ?? new DTIOAirspaceCell[0];
            this.boundaryFaces = boundaryFaces ?? new DTIOAirspaceBoundaryFace[0];
            this.portals = portals ?? new DTIOAirspacePortalDescriptor[0];
            this.cellIndexByPosition = cellIndexByPosition ?? new Dictionary<Vector3i, int>();
            this.portalIdsBySideCell = portalIdsBySideCell ?? new Dictionary<Vector3i, int[]>();
        }

        /// <summary>
        /// Sphere test around the window centre; a point exactly on the radius counts as inside.
        /// </summary>
        internal bool ContainsWorldPoint(Vector3 pointWorld)
        {
            return (pointWorld - WindowCenterWorld).sqrMagnitude <= Radius * Radius;
        }

        internal bool ContainsWorldPoint(Vector3 pointWorld, float requiredMargin)
        {
            // Shrinks the radius by a non-negative margin, floored at zero. Example: Radius 10
            // with margin 3 accepts points within 7; a margin of 12 leaves radius 0, so only the
            // centre itself passes; a negative margin is treated as 0.
            float safeRadius = Mathf.Max(0f, Radius - Mathf.Max(0f, requiredMargin));
            return (pointWorld - WindowCenterWorld).sqrMagnitude <= safeRadius * safeRadius;
        }

        internal bool TryGetCellIndex(Vector3i position, out int index)
        {
            return cellIndexByPosition.TryGetValue(position, out index);
        }

        internal bool TryGetCell(Vector3i position, out DTIOAirspaceCell cell)
        {
            int index;
            if (cellIndexByPosition.TryGetValue(position, out index) && index >= 0 && index < cells.Length)
            {
                cell = cells[index];
                return true;
            }

            cell = default(DTIOAirspaceCell);
            return false;
        }

        /// <summary>
        /// GetCell and GetBoundaryFace do no range check, so an index outside the array throws,
        /// whereas GetPortal returns null.
        /// </summary>
        internal DTIOAirspaceCell GetCell(int index)
        {
            return cells[index];
        }

        internal DTIOAirspaceBoundaryFace GetBoundaryFace(int index)
        {
            return boundaryFaces[index];
        }

        internal DTIOAirspacePortalDescriptor GetPortal(int portalId)
        {
            if (portalId < 0 || portalId >= portals.Length)
            {
                return null;
            }
            return portals[portalId];
        }

        /// <summary>
        /// Returns the stored array itself, or the shared empty array when the cell has no entry.
        /// </summary>
        internal int[] GetPortalIds(Vector3i sideCell)
        {
            int[] ids;
            return portalIdsBySideCell.TryGetValue(sideCell, out ids) ? ids : EmptyPortalIds;
        }

        /// <summary>
        /// Linear scan over every portal, matching either its door block or its traversal cell;
        /// null entries are skipped.
        /// </summary>
        internal bool HasPortalAtBlock(Vector3i position)
        {
            for (int i = 0; i < portals.Length; i++)
            {
                DTIOAirspacePortalDescriptor portal = portals[i];
                if (portal != null && (portal.DoorPosition == position || portal.TraversalCell == position))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches a cube around the point's cell for the open cell whose profile point lies
        /// nearest and no farther than maxDistance. The cube reaches ceil(maxDistance) cells each
        /// way, and at least one. Example: maxDistance 2.3 gives radiusCells 3, a 7x7x7 cube of 343
        /// lookups, yet a cell whose point is 2.5 away is still rejected by the squared-distance
        /// bound.
        /// </summary>
        internal bool TryFindNearestCell(
            Vector3 worldPoint,
            DTIOAirspaceMovementProfileKind profileKind,
            float maxDistance,
            out int cellIndex)
        {
            cellIndex = -1;
            Vector3i anchor = World.worldToBlockPos(worldPoint);
            int radiusCells = Mathf.Max(1, Mathf.CeilToInt(maxDistance));
            float bestDistanceSq = maxDistance * maxDistance;
            for (int dy = -radiusCells; dy <= radiusCells; dy++)
            {
                for (int dz = -radiusCells; dz <= radiusCells; dz++)
                {
                    for (int dx = -radiusCells; dx <= radiusCells; dx++)
                    {
                        int index;
                        if (!cellIndexByPosition.TryGetValue(anchor + new Vector3i(dx, dy, dz), out index))
                        {
                            continue;
                        }

                        DTIOAirspaceCell cell = cells[index];
                        // The Player profile uses the player openness flag and feet position;
                        // every other profile kind uses the drone flag and centre.
                        bool permits = profileKind == DTIOAirspaceMovementProfileKind.Player
                            ? cell.IsOpenForPlayer
                            : cell.IsOpenForDrone;
                        if (!permits)
                        {
                            continue;
                        }

                        Vector3 representative = profileKind == DTIOAirspaceMovementProfileKind.Player
                            ? cell.PlayerWorldFeet
                            : cell.DroneWorldCenter;
                        float distanceSq = (representative - worldPoint).sqrMagnitude;
                        // With <=, a later cell at an equal distance replaces an earlier one; the
                        // loops run y, then z, then x, each ascending.
                        if (distanceSq <= bestDistanceSq)
                        {
                            bestDistanceSq = distanceSq;
                            cellIndex = index;
                        }
                    }
                }
            }
            return cellIndex >= 0;
        }
    }

    /// <summary>
    /// Binds one owner's portal states, indexed by portal id, to a shared snapshot, together with
    /// the revisions and anchor the view was built for.
    /// </summary>
    internal sealed class DTIOAirspaceOwnerView
    {
        private readonly DTIOAirspacePortalState[] portalStates;

        internal readonly int OwnerEntityId;
        internal readonly long TopologyRevision;
        internal readonly long PermissionRevision;
        internal readonly Vector3i StableAnchorCell;
        internal readonly float CreatedAt;
        internal readonly DTIOAirspaceSnapshot Snapshot;

        internal DTIOAirspaceOwnerView(
            int ownerEntityId,
            long topologyRevision,
            long permissionRevision,
            Vector3i stableAnchorCell,
            float createdAt,
            DTIOAirspaceSnapshot snapshot,
            DTIOAirspacePortalState[] portalStates)
        {
            OwnerEntityId = ownerEntityId;
            TopologyRevision = topologyRevision;
            PermissionRevision = permissionRevision;
            StableAnchorCell = stableAnchorCell;
            CreatedAt = createdAt;
            Snapshot = snapshot;
            this.portalStates = portalStates ?? new DTIOAirspacePortalState[0];
        }

        /// <summary>
        /// An id outside the state array reads as UnknownHardBoundary, and with no states given
        /// that holds for every id.
        /// </summary>
        internal DTIOAirspacePortalState GetPortalState(int portalId)
        {
            if (portalId < 0 || portalId >= portalStates.Length)
            {
                return DTIOAirspacePortalState.UnknownHardBoundary;
            }
            return portalStates[portalId];
        }
    }

    internal sealed class DTIOAirspaceRouteRequest
    {
        internal readonly long RequestId;
        internal readonly int OwnerEntityId;
        internal readonly int DroneEntityId;
        internal readonly int TargetEntityId;
        internal readonly DTIOAirspaceRouteTaskKind TaskKind;
        internal readonly DTIOAirspaceMovementProfileKind ProfileKind;
        internal readonly Vector3 StartWorld;
        internal readonly Vector3 GoalWorld;
        internal readonly float GoalSearchRadius;
        internal readonly bool RequireExactGoalCell;
        internal readonly long TopologyRevision;
        internal readonly long PermissionRevision;
        internal readonly float CreatedAt;
        internal readonly float DeadlineAt;

        internal DTIOAirspaceRouteRequest(
            long requestId,
            int ownerEntityId,
            int droneEntityId,
            int targetEntityId,
            DTIOAirspaceRouteTaskKind taskKind,
            DTIOAirspaceMovementProfileKind profileKind,
            Vector3 startWorld,
            Vector3 goalWorld,
            float goalSearchRadius,
            bool requireExactGoalCell,
            long topologyRevision,
            long permissionRevision,
            float createdAt,
            float deadlineAt)
        {
            RequestId = requestId;
            OwnerEntityId = ownerEntityId;
            DroneEntityId = droneEntityId;
            TargetEntityId = targetEntityId;
            TaskKind = taskKind;
            ProfileKind = profileKind;
            StartWorld = startWorld;
            GoalWorld = goalWorld;
            // The goal search radius never goes below 0.25, so a request built with 0 or a
            // negative value searches 0.25.
            GoalSearchRadius = Mathf.Max(0.25f, goalSearchRadius);
            RequireExactGoalCell = requireExactGoalCell;
            TopologyRevision = topologyRevision;
            PermissionRevision = permissionRevision;
            CreatedAt = createdAt;
            DeadlineAt = deadlineAt;
        }
    }

    internal struct DTIOAirspaceRouteSegment
    {
        internal readonly Vector3 StartWorld;
        internal readonly Vector3 EndWorld;
        internal readonly DTIOAirspaceRouteSegmentKind Kind;
        internal readonly int PortalId;

        internal DTIOAirspaceRouteSegment(Vector3 startWorld, Vector3 endWorld, DTIOAirspaceRouteSegmentKind kind, int portalId)
        {
            StartWorld = startWorld;
            EndWorld = endWorld;
            Kind = kind;
            PortalId = portalId;
        }
    }

    internal sealed class DTIOAirspaceRouteProof
    {
        private readonly Vector3[] points;
        private readonly DTIOAirspaceRouteSegment[] segments;
        private readonly int[] conditionalPortalIds;

        internal readonly long RouteProofId;
        internal readonly long RequestId;
        internal readonly int OwnerEntityId;
        internal readonly int DroneEntityId;
        internal readonly int TargetEntityId;
        internal readonly DTIOAirspaceRouteTaskKind TaskKind;
        internal readonly long TopologyRevision;
        internal readonly long PermissionRevision;
        internal readonly Vector3 StartWorld;
        internal readonly Vector3 GoalWorld;
        internal readonly float TotalCost;
        internal readonly float PathLengthMeters;
        internal readonly float CreatedAt;
        internal readonly float ExpiresAt;
        internal readonly string Diagnostics;

        internal int PointCount { get { return points.Length; } }
        internal int SegmentCount { get { return segments.Length; } }
        internal int ConditionalPortalCount { get { return conditionalPortalIds.Length; } }

        /// <summary>
        /// Identity, task, start and revisions come from request, which must not be null; the goal
        /// is the separately passed accepted goal. Points, segments and portal ids are copied into
        /// new arrays, so later changes to the caller's lists do not reach the proof.
        /// </summary>
        internal DTIOAirspaceRouteProof(
            long routeProofId,
            DTIOAirspaceRouteRequest request,
            Vector3 acceptedGoalWorld,
            IList<Vector3> points,
            IList<DTIOAirspaceRouteSegment> segments,
            IList<int> conditionalPortalIds,
            float totalCost,
            float createdAt,
            float expiresAt,
            string diagnostics)
        {
            RouteProofId = routeProofId;
            RequestId = request.RequestId;
            OwnerEntityId = request.OwnerEntityId;
            DroneEntityId = request.DroneEntityId;
            TargetEntityId = request.TargetEntityId;
            TaskKind = request.TaskKind;
            TopologyRevision = request.TopologyRevision;
            PermissionRevision = request.PermissionRevision;
            StartWorld = request.StartWorld;
            GoalWorld = acceptedGoalWorld;
            this.points = Copy(points);
            this.segments = Copy(segments);
            this.conditionalPortalIds = Copy(conditionalPortalIds);
            TotalCost = totalCost;
            PathLengthMeters = CalculatePathLength(this.points);
            CreatedAt = createdAt;
            ExpiresAt = expiresAt;
            Diagnostics = diagnostics ?? string.Empty;
        }

        /// <summary>
        /// Sums the straight distances between consecutive points, and fewer than two points give
        /// 0. Example: (0,0,0), (3,0,0), (3,4,0) gives 3 + 4 = 7.
        /// </summary>
        private static float CalculatePathLength(Vector3[] routePoints)
        {
            float length = 0f;
            for (int i = 1; i < routePoints.Length; i++)
            {
                length += (routePoints[i] - routePoints[i - 1]).magnitude;
            }
            return length;
        }

        /// <summary>
        /// The indexed getters do no range checks; bound the index with the matching count
        /// property.
        /// </summary>
        internal Vector3 GetPoint(int index)
        {
            return points[index];
        }

        internal DTIOAirspaceRouteSegment GetSegment(int index)
        {
            return segments[index];
        }

        internal int GetConditionalPortalId(int index)
        {
            return conditionalPortalIds[index];
        }

        /// <summary>
        /// Returns a fresh list, so callers may change it without touching the proof.
        /// </summary>
        internal List<Vector3> CopyPoints()
        {
            return new List<Vector3>(points);
        }

        /// <summary>
        /// True only while every id and both revisions equal the ones the proof was built for and
        /// Time.time has not passed ExpiresAt; any changed topology or permission revision makes it
        /// fail.
        /// </summary>
        internal bool Matches(
            int ownerEntityId,
            int droneEntityId,
            int targetEntityId,
            long topologyRevision,
            long permissionRevision)
        {
            return OwnerEntityId == ownerEntityId
                && DroneEntityId == droneEntityId
                && TargetEntityId == targetEntityId
                && TopologyRevision == topologyRevision
                && PermissionRevision == permissionRevision
                && Time.time <= ExpiresAt;
        }

        /// <summary>
        /// Each Copy overload turns a null or empty source into a new zero-length array and
        /// otherwise copies element by element.
        /// </summary>
        private static Vector3[] Copy(IList<Vector3> source)
        {
            if (source == null || source.Count == 0)
            {
                return new Vector3[0];
            }

            Vector3[] result = new Vector3[source.Count];
            for (int i = 0; i < source.Count; i++)
            {
                result[i] = source[i];
            }
            return result;
        }

        private static DTIOAirspaceRouteSegment[] Copy(IList<DTIOAirspaceRouteSegment> source)
        {
            if (source == null || source.Count == 0)
            {
                return new DTIOAirspaceRouteSegment[0];
            }

            DTIOAirspaceRouteSegment[] result = new DTIOAirspaceRouteSegment[source.Count];
            for (int i = 0; i < source.Count; i++)
            {
                result[i] = source[i];
            }
            return result;
        }

        private static int[] Copy(IList<int> source)
        {
            if (source == null || source.Count == 0)
            {
                return new int[0];
            }

            int[] result = new int[source.Count];
            for (int i = 0; i < source.Count; i++)
            {
                result[i] = source[i];
            }
            return result;
        }
    }

    /// <summary>
    /// Firing decision for one target with an expiry time; the door position, raw block data and
    /// damage are stored as given.
    /// </summary>
    internal struct DTIOAimSolution
    {
        internal readonly int TargetEntityId;
        internal readonly Vector3 AuthorizedAimPointWorld;
        internal readonly DTIOAimSolutionState State;
        internal readonly DTIODroneFireCorridorState CorridorState;
        internal readonly Vector3i DoorPosition;
        internal readonly uint BlockRawData;
        internal readonly int BlockDamage;
        internal readonly float CreatedAt;
        internal readonly float ExpiresAt;
        internal readonly string Diagnostics;

        internal DTIOAimSolution(
            int targetEntityId,
            Vector3 authorizedAimPointWorld,
            DTIOAimSolutionState state,
            DTIODroneFireCorridorState corridorState,
            Vector3i doorPosition,
            uint blockRawData,
            int blockDamage,
            float createdAt,
            float expiresAt,
            string diagnostics)
        {
            TargetEntityId = targetEntityId;
            AuthorizedAimPointWorld = authorizedAimPointWorld;
            State = state;
            CorridorState = corridorState;
            DoorPosition = doorPosition;
            BlockRawData = blockRawData;
            BlockDamage = blockDamage;
            CreatedAt = createdAt;
            ExpiresAt = expiresAt;
            Diagnostics = diagnostics ?? string.Empty;
        }

        /// <summary>
        /// Only Clear and ClearableObstacle allow firing; every other state blocks it.
        /// </summary>
        internal bool PermitsFire
        {
            get
            {
                return State == DTIOAimSolutionState.Clear
                    || State == DTIOAimSolutionState.ClearableObstacle;
            }
        }

        /// <summary>
        /// Holds while the target id matches and Time.time is at or before ExpiresAt.
        /// </summary>
        internal bool IsCurrent(int targetEntityId)
        {
            return TargetEntityId == targetEntityId && Time.time <= ExpiresAt;
        }
    }
}
