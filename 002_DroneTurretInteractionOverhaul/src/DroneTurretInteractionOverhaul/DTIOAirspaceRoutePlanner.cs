/*
 * Plans routes through an airspace snapshot with an A* search that can pause and resume across
 * frames. TryPlan checks the request against the owner view, snaps the start and goal to cells,
 * and then resumes or creates a SearchSession stored under a SearchKey. It expands cells until it
 * reaches the goal, runs out of open cells, hits the expansion cap or uses up the per-frame time
 * slice. A pending session stays in the dictionary so the next call with an equal key continues
 * it. A finished search is traced back through parent links, thinned out and returned as a proof
 * of points and segments.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal sealed class DTIOAirspaceRoutePlanner : IDTIOAirspaceRoutePlanner
    {
        /// <summary>
        /// Upper bound on sessions kept at once. It is enforced only when a new session is created,
        /// by evicting one other session.
        /// </summary>
        private const int MaxSearchSessions = 12;
        /// <summary>
        /// A session untouched for this many real-time seconds is dropped the next time a new
        /// session is created.
        /// </summary>
        private const float SearchSessionIdleSeconds = 2f;

        /// <summary>
        /// The order matters. Bit i of a cell's OpenNeighborMask refers to Directions[i], so bit 0
        /// is +x, bit 1 is -x, bits 2 and 3 are ±z, and bits 4 and 5 are +y and -y. The same index
        /// is also passed to IsOpenNeighborLegal.
        /// </summary>
        private static readonly Vector3i[] Directions = new Vector3i[]
        {
            new Vector3i(1, 0, 0),
            new Vector3i(-1, 0, 0),
            new Vector3i(0, 0, 1),
            new Vector3i(0, 0, -1),
            new Vector3i(0, 1, 0),
            new Vector3i(0, -1, 0)
        };

        /// <summary>
        /// Searches in progress, kept between calls so a search cut off by the frame slice resumes
        /// where it stopped.
        /// </summary>
        private readonly Dictionary<SearchKey, SearchSession> searches =
            new Dictionary<SearchKey, SearchSession>();
        /// <summary>
        /// Reused scratch list. PruneSearches collects keys here first because a Dictionary cannot
        /// be changed while it is being enumerated.
        /// </summary>
        private readonly List<SearchKey> staleSearchKeys = new List<SearchKey>();
        /// <summary>
        /// Pre-incremented when a proof is issued, so the first proof gets id 1.
        /// </summary>
        private long nextProofId;
        /// <summary>
        /// Starts at -1 so the first BeginFrameSlice call always opens a new slice, since
        /// Time.frameCount is never negative.
        /// </summary>
        private int sliceFrame = -1;
        /// <summary>
        /// Real-time start of the current frame's slice. It is shared by every TryPlan call on this
        /// instance in that frame.
        /// </summary>
        private float sliceStartedAt;

        public DTIOAirspaceRouteState TryPlan(
            DTIOAirspaceOwnerView ownerView,
            DTIOAirspaceRouteRequest request,
            IDTIOAirspaceMovementProfile movementProfile,
            DTIOAirspaceBudget budget,
            out DTIOAirspaceRouteProof proof,
            out string diagnostics)
        {
            proof = null;
            diagnostics = "route-context-invalid";
            if (ownerView == null || ownerView.Snapshot == null ||
                request == null || movementProfile == null)
            {
                return DTIOAirspaceRouteState.Rejected;
            }
            // A request built against an older topology or permission revision is refused before
            // any search. The revisions are also part of SearchKey, so a revision change can never
            // resume an old session.
            if (ownerView.TopologyRevision != request.TopologyRevision ||
                ownerView.PermissionRevision != request.PermissionRevision)
            {
                diagnostics = "route-stale-request-revision";
                return DTIOAirspaceRouteState.StaleRevision;
            }
            DTIOAirspaceSnapshot snapshot = ownerView.Snapshot;
            if (!snapshot.ContainsWorldPoint(request.StartWorld) ||
                !snapshot.ContainsWorldPoint(request.GoalWorld))
            {
                diagnostics = "route-outside-radius";
                return DTIOAirspaceRouteState.OutsideRadius;
            }
            int startIndex;
            // The start is snapped within a fixed 2.5 units. The goal is snapped within
            // GoalSearchRadius + 1 but at least 2, so a radius of 0.5 searches 2 and a radius of 3
            // searches 4.
            if (!snapshot.TryFindNearestCell(request.StartWorld, movementProfile.Kind, 2.5f, out startIndex))
            {
                diagnostics = "route-no-start-cell";
                return DTIOAirspaceRouteState.NoStart;
            }
            int goalIndex;
            if (!snapshot.TryFindNearestCell(
                request.GoalWorld, movementProfile.Kind,
                Mathf.Max(2f, request.GoalSearchRadius + 1f), out goalIndex))
            {
                diagnostics = "route-no-goal-cell";
                return DTIOAirspaceRouteState.NoGoal;
            }
            // Must run before the slice checks. Only the first call in a frame resets the clock,
            // so later calls in the same frame use up what earlier calls left.
            BeginFrameSlice();
            SearchKey searchKey = new SearchKey(request, startIndex, goalIndex);
            SearchSession search;
            if (!searches.TryGetValue(searchKey, out search))
            {
                // No session is created once the slice is spent, so a Pending result here leaves
                // nothing behind.
                if (IsFrameSliceExhausted(budget))
                {
                    diagnostics = "route-slice-pending-before-start";
                    return DTIOAirspaceRouteState.Pending;
                }
                // Pruning runs only when a session is about to be added, and it never evicts the
                // key being inserted.
                PruneSearches(Time.realtimeSinceStartup, searchKey);
                search = new SearchSession(
                    snapshot.CellCount, startIndex, goalIndex, request, Time.realtimeSinceStartup);
                search.SetNode(startIndex, 0f, -1, -1);
                search.Heap.Push(
                    startIndex,
                    Heuristic(snapshot.GetCell(startIndex), snapshot.GetCell(goalIndex)));
                searches[searchKey] = search;
            }
            else
            {
                // Resuming keeps the existing heap, costs and expansion count and swaps in only
                // the latest request object. The request's world points do not affect the key, so
                // moving points that snap to the same cells keep sharing one session.
                search.Request = request;
                search.LastTouchedAt = Time.realtimeSinceStartup;
            }

            int foundIndex = -1;
            while (search.Heap.Count > 0)
            {
                // The expansion cap counts across every slice of the session. Going over it
                // discards the session, so the next call starts from scratch.
                if (search.TotalExpansions >= budget.MaxRouteExpansions)
                {
                    diagnostics = "route-budget-exceeded expansions=" +
                        search.TotalExpansions;
                    searches.Remove(searchKey);
                    return DTIOAirspaceRouteState.OutsideBudget;
                }
                // Checked before each pop. A Pending result keeps the session and refreshes its
                // touch time so PruneSearches does not treat it as idle.
                if (IsFrameSliceExhausted(budget))
                {
                    search.LastTouchedAt = Time.realtimeSinceStartup;
                    diagnostics = "route-slice-pending expansions=" +
                        search.TotalExpansions + " open=" + search.Heap.Count;
                    return DTIOAirspaceRouteState.Pending;
                }
                int currentIndex = search.Heap.Pop();
                // Relax pushes a cell again whenever it finds a cheaper cost instead of updating
                // its heap entry. Older, stale entries for a closed cell are skipped here.
                if (search.IsClosed(currentIndex))
                {
                    continue;
                }
                search.Close(currentIndex);
                DTIOAirspaceCell current = snapshot.GetCell(currentIndex);
                // The goal is tested when a cell is popped, not when it is pushed. Unless an exact
                // cell is required, any cell whose profile point lies within GoalSearchRadius of
                // GoalWorld ends the search. The squared comparison avoids a square root.
                if (currentIndex == goalIndex ||
                    (!request.RequireExactGoalCell &&
                    (GetProfilePoint(current, movementProfile.Kind) - request.GoalWorld).sqrMagnitude <=
                    request.GoalSearchRadius * request.GoalSearchRadius))
                {
                    foundIndex = currentIndex;
                    break;
                }
                for (byte direction = 0; direction < Directions.Length; direction++)
                {
                    // A neighbor is considered only if the snapshot marks that side open, it
                    // exists in the snapshot, and the movement profile allows the step and
                    // supplies its cost.
                    if ((current.OpenNeighborMask & (1 << direction)) == 0)
                    {
                        continue;
                    }
                    int nextIndex;
                    if (!snapshot.TryGetCellIndex(
                        current.Position + Directions[direction], out nextIndex))
                    {
                        continue;
                    }
                    DTIOAirspaceCell next = snapshot.GetCell(nextIndex);
                    float edgeCost;
                    if (movementProfile.IsOpenNeighborLegal(current, next, direction, out edgeCost))
                    {
                        Relax(search, snapshot, currentIndex, nextIndex, -1, edgeCost);
                    }
                }
                // Portal edges are added on top of the grid steps. A portal is followed only when
                // it is legal in its current owner-view state, the current cell lies on one of its
                // two sides, and both end cells are legal for the profile. The portal id is
                // recorded so the path can be marked as conditional later.
                int[] portalIds = snapshot.GetPortalIds(current.Position);
                for (int index = 0; index < portalIds.Length; index++)
                {
                    DTIOAirspacePortalDescriptor portal = snapshot.GetPortal(portalIds[index]);
                    DTIOAirspacePortalState portalState =
                        ownerView.GetPortalState(portalIds[index]);
                    float edgeCost;
                    if (!movementProfile.IsPortalLegal(portal, portalState, out edgeCost))
                    {
                        continue;
                    }
                    bool sideA = current.Position == portal.SideA;
                    Vector3i nextPosition = sideA ? portal.SideB : portal.SideA;
                    int nextIndex;
                    if ((sideA || current.Position == portal.SideB) &&
                        snapshot.TryGetCellIndex(nextPosition, out nextIndex))
                    {
                        DTIOAirspaceCell next = snapshot.GetCell(nextIndex);
                        if (movementProfile.IsCellLegal(current) &&
                            movementProfile.IsCellLegal(next))
                        {
                            Relax(
                                search, snapshot, currentIndex, nextIndex,
                                portal.PortalId, edgeCost);
                        }
                    }
                }
                // Counted only after a cell's neighbors are processed. Skipped stale entries and
                // the goal pop do not count toward MaxRouteExpansions.
                search.TotalExpansions++;
            }
            // The heap emptied without reaching the goal, so every reachable cell has been closed.
            if (foundIndex < 0)
            {
                diagnostics = "route-no-connected-goal expansions=" +
                    search.TotalExpansions;
                searches.Remove(searchKey);
                return DTIOAirspaceRouteState.NoRoute;
            }

            List<int> indices = new List<int>();
            int reverseIndex = foundIndex;
            // Walks parent links from the found cell back to the start, whose parent is -1, then
            // reverses the list into start-to-goal order.
            while (reverseIndex >= 0)
            {
                indices.Add(reverseIndex);
                reverseIndex = search.Parents[reverseIndex];
            }
            indices.Reverse();
            List<Vector3> rawPoints = new List<Vector3>(indices.Count + 1);
            List<int> rawPortalIds = new List<int>(indices.Count + 1);
            // The path begins at the exact StartWorld rather than the start cell's center.
            // AddDistinct drops the first cell point if it lies within 0.1 units of it.
            AddDistinct(rawPoints, rawPortalIds, request.StartWorld, -1);
            for (int index = 0; index < indices.Count; index++)
            {
                // ParentPortals holds the portal used to enter a cell, so the portal id belongs to
                // the point where that portal crossing ends. The start cell has no incoming edge.
                int portalId = index > 0 ? search.ParentPortals[indices[index]] : -1;
                AddDistinct(
                    rawPoints, rawPortalIds,
                    GetProfilePoint(snapshot.GetCell(indices[index]), movementProfile.Kind),
                    portalId);
            }
            SimplifyCollinear(rawPoints, rawPortalIds);
            List<DTIOAirspaceRouteSegment> segments =
                new List<DTIOAirspaceRouteSegment>(Mathf.Max(0, rawPoints.Count - 1));
            List<int> portalsUsed = new List<int>();
            for (int index = 1; index < rawPoints.Count; index++)
            {
                int portalId = rawPortalIds[index];
                DTIOAirspaceRouteSegmentKind kind;
                // Each segment takes the portal id of its end point, and portalsUsed lists each
                // portal once in order of first use.
                if (portalId >= 0)
                {
                    kind = DTIOAirspaceRouteSegmentKind.ConditionalPortal;
                    if (!portalsUsed.Contains(portalId))
                    {
                        portalsUsed.Add(portalId);
                    }
                }
                else
                {
                    // A non-portal segment that changes height by more than 0.6 units is tagged
                    // Vertical. For example, a rise from y=1 to y=2 is Vertical, and a rise from
                    // y=1 to y=1.5 is Open.
                    kind = Mathf.Abs(rawPoints[index].y - rawPoints[index - 1].y) > 0.6f
                        ? DTIOAirspaceRouteSegmentKind.Vertical
                        : DTIOAirspaceRouteSegmentKind.Open;
                }
                segments.Add(new DTIOAirspaceRouteSegment(
                    rawPoints[index - 1], rawPoints[index], kind, portalId));
            }
            // The proof's time window uses scaled Time.time, while slicing and session ages use
            // realtimeSinceStartup. Follow-owner proofs last 8 seconds and all other task kinds
            // last 4.
            float now = Time.time;
            float lifetime = request.TaskKind == DTIOAirspaceRouteTaskKind.FollowOwner ? 8f : 4f;
            diagnostics = "airspace-approved expansions=" + search.TotalExpansions +
                " points=" + rawPoints.Count + " portals=" + portalsUsed.Count +
                " exactGoal=" + request.RequireExactGoalCell;
            proof = new DTIOAirspaceRouteProof(
                ++nextProofId, request,
                GetProfilePoint(snapshot.GetCell(foundIndex), movementProfile.Kind),
                rawPoints, segments, portalsUsed,
                search.Costs[foundIndex], now, now + lifetime, diagnostics);
            // An approved search is removed, so an identical request later plans again from the
            // start.
            searches.Remove(searchKey);
            return DTIOAirspaceRouteState.Approved;
        }

        /// <summary>
        /// Player routes use the cell's feet position and every other profile kind uses the drone
        /// center. Goal tests and path points rely on this same choice.
        /// </summary>
        private static Vector3 GetProfilePoint(
            DTIOAirspaceCell cell,
            DTIOAirspaceMovementProfileKind profileKind)
        {
            return profileKind == DTIOAirspaceMovementProfileKind.Player
                ? cell.PlayerWorldFeet
                : cell.DroneWorldCenter;
        }

        /// <summary>
        /// Standard A* relaxation. Closed cells are final. A seen cell is updated only on a
        /// strictly cheaper cost. The heap priority is the cost so far plus the heuristic to the
        /// session's goal.
        /// </summary>
        private static void Relax(
            SearchSession search,
            DTIOAirspaceSnapshot snapshot,
            int currentIndex,
            int nextIndex,
            int portalId,
            float edgeCost)
        {
            if (search.IsClosed(nextIndex))
            {
                return;
            }
            float cost = search.Costs[currentIndex] + edgeCost;
            // Costs holds stale zeros for unseen cells, so it is read only after IsSeen confirms
            // the cell has been set.
            if (search.IsSeen(nextIndex) && cost >= search.Costs[nextIndex])
            {
                return;
            }
            search.SetNode(nextIndex, cost, currentIndex, portalId);
            search.Heap.Push(
                nextIndex,
                cost + Heuristic(snapshot.GetCell(nextIndex), snapshot.GetCell(search.GoalIndex)));
        }

        private void BeginFrameSlice()
        {
            if (sliceFrame == Time.frameCount)
            {
                return;
            }
            sliceFrame = Time.frameCount;
            sliceStartedAt = Time.realtimeSinceStartup;
        }

        private bool IsFrameSliceExhausted(DTIOAirspaceBudget budget)
        {
            // Compares the real time used since this frame's slice began against the budget in
            // milliseconds. With a 2 ms budget, a slice that started 0.0021 s ago gives 2.1, which
            // counts as exhausted.
            return (Time.realtimeSinceStartup - sliceStartedAt) * 1000f >= budget.MaxRouteMilliseconds;
        }

        private void PruneSearches(float now, SearchKey keepKey)
        {
            staleSearchKeys.Clear();
            // The oldest session other than keepKey is found in the same pass that collects idle
            // ones. It is removed only if the dictionary still holds 12 or more sessions after the
            // idle ones are gone, so at most one extra session is evicted per call.
            SearchKey oldestKey = default(SearchKey);
            float oldestTouch = float.MaxValue;
            foreach (KeyValuePair<SearchKey, SearchSession> entry in searches)
            {
                if (!entry.Key.Equals(keepKey) &&
                    now - entry.Value.LastTouchedAt >= SearchSessionIdleSeconds)
                {
                    staleSearchKeys.Add(entry.Key);
                }
                if (!entry.Key.Equals(keepKey) && entry.Value.LastTouchedAt < oldestTouch)
                {
                    oldestTouch = entry.Value.LastTouchedAt;
                    oldestKey = entry.Key;
                }
            }
            for (int index = 0; index < staleSearchKeys.Count; index++)
            {
                searches.Remove(staleSearchKeys[index]);
            }
            if (searches.Count >= MaxSearchSessions && oldestTouch < float.MaxValue)
            {
                searches.Remove(oldestKey);
            }
        }

        /// <summary>
        /// Manhattan distance in cells, with vertical steps weighted 1.8. A delta of (3, -2, 1)
        /// gives 3 + 3.6 + 1 = 7.6.
        /// </summary>
        private static float Heuristic(DTIOAirspaceCell left, DTIOAirspaceCell right)
        {
            Vector3i delta = left.Position - right.Position;
            return Mathf.Abs(delta.x) + Mathf.Abs(delta.y) * 1.8f + Mathf.Abs(delta.z);
        }

        private static void AddDistinct(
            List<Vector3> points,
            List<int> portalIds,
            Vector3 point,
            int portalId)
        {
            // Points closer than 0.1 units, where the squared distance is at most 0.01, are
            // merged. If the merged-away point arrived through a portal, its id moves onto the
            // point that is kept, so the crossing is not lost.
            if (points.Count > 0 &&
                (points[points.Count - 1] - point).sqrMagnitude <= 0.01f)
            {
                if (portalId >= 0)
                {
                    portalIds[portalIds.Count - 1] = portalId;
                }
                return;
            }
            points.Add(point);
            portalIds.Add(portalId);
        }

        /// <summary>
        /// Removes interior points that lie on a straight, level run. A point stays if it or the
        /// following point carries a portal, or if either adjacent step changes height by more than
        /// 0.05. After a removal the index is not advanced, so the new neighbor is checked against
        /// the same point. For example, (0,0,0), (1,0,0), (2,0,0) loses its middle point, while a
        /// point that doubles back fails the positive dot test and stays.
        /// </summary>
        private static void SimplifyCollinear(List<Vector3> points, List<int> portalIds)
        {
            int index = 1;
            while (index < points.Count - 1)
            {
                if (portalIds[index] >= 0 || portalIds[index + 1] >= 0)
                {
                    index++;
                    continue;
                }
                Vector3 before = points[index] - points[index - 1];
                Vector3 after = points[index + 1] - points[index];
                bool sameOpenProfile = Mathf.Abs(before.y) <= 0.05f &&
                    Mathf.Abs(after.y) <= 0.05f;
                if (!sameOpenProfile)
                {
                    index++;
                    continue;
                }
                if (Vector3.Cross(before, after).sqrMagnitude <= 0.001f &&
                    Vector3.Dot(before, after) > 0f)
                {
                    points.RemoveAt(index);
                    portalIds.RemoveAt(index);
                    continue;
                }
                index++;
            }
        }

        /// <summary>
        /// Identifies a resumable search. Two requests share a session only if they match on
        /// entities, task, profile, both revisions, snapped start and goal cells, goal radius and
        /// exact-goal flag.
        /// </summary>
        private struct SearchKey : System.IEquatable<SearchKey>
        {
            private readonly int ownerEntityId;
            private readonly int droneEntityId;
            private readonly int targetEntityId;
            private readonly DTIOAirspaceRouteTaskKind taskKind;
            private readonly DTIOAirspaceMovementProfileKind profileKind;
            private readonly long topologyRevision;
            private readonly long permissionRevision;
            private readonly int startIndex;
            private readonly int goalIndex;
            private readonly int goalRadiusMilli;
            private readonly bool requireExactGoalCell;

            internal SearchKey(
                DTIOAirspaceRouteRequest request,
                int startIndex,
                int goalIndex)
            {
                ownerEntityId = request.OwnerEntityId;
                droneEntityId = request.DroneEntityId;
                targetEntityId = request.TargetEntityId;
                taskKind = request.TaskKind;
                profileKind = request.ProfileKind;
                topologyRevision = request.TopologyRevision;
                permissionRevision = request.PermissionRevision;
                this.startIndex = startIndex;
                this.goalIndex = goalIndex;
                // The radius is rounded up to whole thousandths so it can be compared as an
                // integer. For example, 1.5 becomes 1500 and 1.0004 becomes 1001.
                goalRadiusMilli = Mathf.CeilToInt(request.GoalSearchRadius * 1000f);
                requireExactGoalCell = request.RequireExactGoalCell;
            }

            public bool Equals(SearchKey other)
            {
                return ownerEntityId == other.ownerEntityId &&
                    droneEntityId == other.droneEntityId &&
                    targetEntityId == other.targetEntityId &&
                    taskKind == other.taskKind &&
                    profileKind == other.profileKind &&
                    topologyRevision == other.topologyRevision &&
                    permissionRevision == other.permissionRevision &&
                    startIndex == other.startIndex &&
                    goalIndex == other.goalIndex &&
                    goalRadiusMilli == other.goalRadiusMilli &&
                    requireExactGoalCell == other.requireExactGoalCell;
            }

            public override bool Equals(object value)
            {
                return value is SearchKey && Equals((SearchKey)value);
            }

            public override int GetHashCode()
            {
                // Multiply-by-397 and XOR hash combining. Overflow is expected, and unchecked
                // keeps it from throwing in a checked build.
                unchecked
                {
                    int hash = ownerEntityId;
                    hash = hash * 397 ^ droneEntityId;
                    hash = hash * 397 ^ targetEntityId;
                    hash = hash * 397 ^ (int)taskKind;
                    hash = hash * 397 ^ (int)profileKind;
                    hash = hash * 397 ^ topologyRevision.GetHashCode();
                    hash = hash * 397 ^ permissionRevision.GetHashCode();
                    hash = hash * 397 ^ startIndex;
                    hash = hash * 397 ^ goalIndex;
                    hash = hash * 397 ^ goalRadiusMilli;
                    hash = hash * 397 ^ requireExactGoalCell.GetHashCode();
                    return hash;
                }
            }
        }

        /// <summary>
        /// Per-search state held in arrays indexed by snapshot cell, so each session allocates four
        /// arrays sized to the whole snapshot. The arrays stay valid only while the snapshot's cell
        /// indices match those the session was created with.
        /// </summary>
        private sealed class SearchSession
        {
            internal readonly float[] Costs;
            internal readonly int[] Parents;
            internal readonly int[] ParentPortals;
            internal readonly int GoalIndex;
            /// <summary>
            /// 0 means never reached, 1 means reached and still open, and 2 means closed.
            /// </summary>
            private readonly byte[] nodeStates;
            internal DTIOAirspaceRouteRequest Request;
            internal int TotalExpansions;
            internal float LastTouchedAt;
            internal readonly MinHeap Heap = new MinHeap();

            internal SearchSession(
                int cellCount,
                int startIndex,
                int goalIndex,
                DTIOAirspaceRouteRequest request,
                float lastTouchedAt)
            {
                Costs = new float[cellCount];
                Parents = new int[cellCount];
                ParentPortals = new int[cellCount];
                nodeStates = new byte[cellCount];
                GoalIndex = goalIndex;
                Request = request;
                LastTouchedAt = lastTouchedAt;
                // Marks the start as the root so path tracing stops there. TryPlan also sets these
                // through SetNode right after construction.
                Parents[startIndex] = -1;
                ParentPortals[startIndex] = -1;
            }

            internal bool IsSeen(int index)
            {
                return nodeStates[index] != 0;
            }

            internal bool IsClosed(int index)
            {
                return nodeStates[index] == 2;
            }

            internal void Close(int index)
            {
                nodeStates[index] = 2;
            }

            /// <summary>
            /// Also reopens the state to 1. Relax never calls this for a closed cell, so closed
            /// cells are never reopened.
            /// </summary>
            internal void SetNode(int index, float cost, int parent, int parentPortal)
            {
                nodeStates[index] = 1;
                Costs[index] = cost;
                Parents[index] = parent;
                ParentPortals[index] = parentPortal;
            }
        }

        /// <summary>
        /// Binary min-heap stored in a list, where the children of slot i are at 2i+1 and 2i+2.
        /// Both operations shift entries into a moving hole instead of swapping.
        /// </summary>
        private sealed class MinHeap
        {
            private readonly List<Entry> entries = new List<Entry>(1024);

            internal int Count
            {
                get { return entries.Count; }
            }

            internal void Clear()
            {
                entries.Clear();
            }

            /// <summary>
            /// Sift-up stops at a parent whose priority is less than or equal to the new one, so an
            /// equal priority never rises above an earlier entry.
            /// </summary>
            internal void Push(int index, float priority)
            {
                Entry node = new Entry(index, priority);
                entries.Add(node);
                int child = entries.Count - 1;
                while (child > 0)
                {
                    int parent = (child - 1) / 2;
                    if (entries[parent].Priority <= priority)
                    {
                        break;
                    }
                    entries[child] = entries[parent];
                    child = parent;
                }
                entries[child] = node;
            }

            /// <summary>
            /// Requires Count &gt; 0, because an empty heap throws at entries[0]. The last entry is
            /// taken out and sifted down from the root into the slot left by the removed minimum.
            /// </summary>
            internal int Pop()
            {
                Entry first = entries[0];
                Entry last = entries[entries.Count - 1];
                entries.RemoveAt(entries.Count - 1);
                if (entries.Count == 0)
                {
                    return first.Index;
                }
                int parent = 0;
                while (true)
                {
                    int left = parent * 2 + 1;
                    if (left >= entries.Count)
                    {
                        break;
                    }
                    int right = left + 1;
                    int smaller = right < entries.Count &&
                        entries[right].Priority < entries[left].Priority
                        ? right : left;
                    if (entries[smaller].Priority >= last.Priority)
                    {
                        break;
                    }
                    entries[parent] = entries[smaller];
                    parent = smaller;
                }
                entries[parent] = last;
                return first.Index;
            }

            private struct Entry
            {
                internal readonly int Index;
                internal readonly float Priority;

                internal Entry(int index, float priority)
                {
                    Index = index;
                    Priority = priority;
                }
            }
        }
    }
}
