/*
 * Holds the search structures for the owner radar: a best-first frontier, spatial hash indexes
 * over arena nodes, a queue of candidate meeting pairs between a drone-side arena and a
 * target-side arena, and a compact route value. Each structure keeps node ids and asks an
 * OwnerRadarNodeArena for positions, costs and liveness. Nodes are never removed from heaps or
 * buckets when they go inactive; queues drop them lazily when they reach the root, and index
 * queries skip them. Both frontier heaps share one sequence number per queued node, so a later
 * state change makes older heap copies stale without searching the heap. RelayRoute stores a
 * route's first points inline and links any further points through shared, immutable overflow
 * nodes.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        private sealed partial class OwnerRadarFrontier
        {
            /// <summary>
            /// Min-heap ordered by the weighted search priority. An entry counts only while its
            /// Sequence equals the node's slot in activeSequenceByNode; any other entry is stale
            /// and is discarded when it reaches the root.
            /// </summary>
            private readonly List<OwnerRadarFrontierEntry> heap = new List<OwnerRadarFrontierEntry>();
            /// <summary>
            /// Parallel min-heap of cost plus unweighted distance, stamped with the same sequence
            /// as the matching priority entry. TryDequeue never pops it, so it goes stale once
            /// TryDequeue resets the node's slot to -1, and it is trimmed only when
            /// MinimumLowerBound is read.
            /// </summary>
            private readonly List<OwnerRadarFrontierEntry> lowerBoundHeap = new List<OwnerRadarFrontierEntry>();
            /// <summary>
            /// Indexed by node id. -1 means the node is not queued; otherwise it holds the sequence
            /// of the node's one live entry in each heap. It grows on demand in Enqueue.
            /// </summary>
            private readonly List<int> activeSequenceByNode = new List<int>();

            /// <summary>
            /// Clamping the weight to at least 1 means the priority never weights goal distance
            /// below the lower-bound heap's unweighted distance. For example, a requested weight of
            /// 0.5 becomes 1.
            /// </summary>
            internal OwnerRadarFrontier(OwnerRadarNodeArena arena, Vector3 goal, float heuristicWeight)
            {
                this.arena = arena;
                this.goal = goal;
                this.heuristicWeight = Mathf.Max(1f, heuristicWeight);
            }

            /// <summary>
            /// Returns the number of queued nodes, not the heap size. Trimming first releases a
            /// stale root, but nodes that went inactive deeper in the heap still count until their
            /// entry reaches the root.
            /// </summary>
            internal int Count
            {
                get
                {
                    TrimStaleRoot();
                    return activeCount;
                }
            }

            /// <summary>
            /// An empty frontier reports float.MaxValue, so any finite bound a caller compares
            /// against it wins.
            /// </summary>
            internal float MinimumScore
            {
                get
                {
                    TrimStaleRoot();
                    return heap.Count > 0 ? heap[0].Score : float.MaxValue;
                }
            }

            /// <summary>
            /// Gives the smallest cost plus straight-line distance among live entries, after
            /// discarding stale roots of the lower-bound heap. It is float.MaxValue when nothing
            /// live remains.
            /// </summary>
            internal float MinimumLowerBound
            {
                get
                {
                    TrimLowerBoundStaleRoot();
                    return lowerBoundHeap.Count > 0 ? lowerBoundHeap[0].Score : float.MaxValue;
                }
            }

            /// <summary>
            /// Rejects inactive nodes and nodes already queued; there is no decrease-key, so a node
            /// must be dequeued before it can be queued again. With cost 10, distance 4, weight 1.5
            /// and expansion tier 0, the priority is 10 + 6 = 16 and the lower bound is 10 + 4 =
            /// 14.
            /// </summary>
            internal bool Enqueue(int nodeId)
            {
                if (!arena.IsActive(nodeId))
                {
                    return false;
                }

                EnsureActiveSequenceCapacity(nodeId);
                if (activeSequenceByNode[nodeId] >= 0)
                {
                    return false;
                }

                OwnerRadarArenaNode node = arena.Get(nodeId);
                float distanceToGoal = Vector3.Distance(node.Point, goal);
                float priority = node.Cost + (this.heuristicWeight * distanceToGoal) + (OwnerRadarDirectionTierPenalty * arena.GetExpansionTier(nodeId));
                float lowerBound = node.Cost + distanceToGoal;
                // One sequence stamps both heap entries. It also breaks score ties, so the
                // earlier-queued node comes out first.
                int sequence = nextSequence++;
                activeSequenceByNode[nodeId] = sequence;
                activeCount++;
                Push(heap, new OwnerRadarFrontierEntry(nodeId, priority, sequence));
                Push(lowerBoundHeap, new OwnerRadarFrontierEntry(nodeId, lowerBound, sequence));
                return true;
            }

            /// <summary>
            /// Yields the live root with the best priority. Clearing the node's slot lets it be
            /// enqueued again and makes its lower-bound entry stale. Returns false with nodeId -1
            /// when no live entry remains.
            /// </summary>
            internal bool TryDequeue(out int nodeId)
            {
                nodeId = -1;
                TrimStaleRoot();
                if (heap.Count == 0)
                {
                    return false;
                }

                OwnerRadarFrontierEntry entry = heap[0];
                nodeId = entry.NodeId;
                RemoveRoot(heap);
                if (IsEntryCurrent(entry))
                {
                    activeSequenceByNode[nodeId] = -1;
                    activeCount--;
                }

                return true;
            }

            /// <summary>
            /// Counters are read and reset in one call, so each call reports only the discards
            /// since the previous call.
            /// </summary>
            internal int ConsumeStaleDiscardCount()
            {
                int count = staleDiscardCount;
                staleDiscardCount = 0;
                return count;
            }

            internal int ConsumeLowerBoundHeapPopCount()
            {
                int count = lowerBoundHeapPopCount;
                lowerBoundHeapPopCount = 0;
                return count;
            }

            internal int ConsumeLowerBoundStaleDiscardCount()
            {
                int count = lowerBoundStaleDiscardCount;
                lowerBoundStaleDiscardCount = 0;
                return count;
            }

            /// <summary>
            /// Pops roots until a live one surfaces. An entry whose sequence still matches but
            /// whose arena node went inactive fails IsEntryCurrent, so
            /// ReleaseActiveSequenceIfCurrent frees its slot and lowers activeCount here; otherwise
            /// the slot would stay claimed.
            /// </summary>
            private void TrimStaleRoot()
            {
                while (heap.Count > 0 && !IsEntryCurrent(heap[0]))
                {
                    OwnerRadarFrontierEntry entry = heap[0];
                    RemoveRoot(heap);
                    ReleaseActiveSequenceIfCurrent(entry);
                    staleDiscardCount++;
                }
            }

            /// <summary>
            /// Slots are not released here, because the slot and activeCount are owned by the
            /// priority heap; this only removes stale lower-bound copies and counts the pops.
            /// </summary>
            private void TrimLowerBoundStaleRoot()
            {
                while (lowerBoundHeap.Count > 0 && !IsEntryCurrent(lowerBoundHeap[0]))
                {
                    RemoveRoot(lowerBoundHeap);
                    lowerBoundHeapPopCount++;
                    lowerBoundStaleDiscardCount++;
                }
            }

            /// <summary>
            /// An entry is live only if its node is still active in the arena and the node's slot
            /// still carries this exact sequence.
            /// </summary>
            private bool IsEntryCurrent(OwnerRadarFrontierEntry entry)
            {
                return arena.IsActive(entry.NodeId)
                    && entry.NodeId >= 0
                    && entry.NodeId < activeSequenceByNode.Count
                    && activeSequenceByNode[entry.NodeId] == entry.Sequence;
            }

            /// <summary>
            /// Releases the slot only when this entry is the one that claimed it. A stale entry
            /// from an earlier enqueue must not free a slot claimed by a newer entry.
            /// </summary>
            private void ReleaseActiveSequenceIfCurrent(OwnerRadarFrontierEntry entry)
            {
                if (entry.NodeId < 0
                    || entry.NodeId >= activeSequenceByNode.Count
                    || activeSequenceByNode[entry.NodeId] != entry.Sequence)
                {
                    return;
                }

                activeSequenceByNode[entry.NodeId] = -1;
                activeCount--;
            }

            /// <summary>
            /// Pads with -1, meaning not queued. For example, with 3 slots and node id 5, it adds
            /// three slots to reach 6.
            /// </summary>
            private void EnsureActiveSequenceCapacity(int nodeId)
            {
                while (activeSequenceByNode.Count <= nodeId)
                {
                    activeSequenceByNode.Add(-1);
                }
            }

            /// <summary>
            /// Standard sift-up: the new entry swaps with its parent at (child - 1) / 2 while it
            /// has higher priority. For example, index 5 compares with index 2, then with index 0.
            /// </summary>
            private static void Push(List<OwnerRadarFrontierEntry> targetHeap, OwnerRadarFrontierEntry entry)
            {
                targetHeap.Add(entry);
                int child = targetHeap.Count - 1;
                while (child > 0)
                {
                    int parent = (child - 1) / 2;
                    if (!IsHigherPriority(targetHeap[child], targetHeap[parent]))
                    {
                        break;
                    }

                    OwnerRadarFrontierEntry swap = targetHeap[parent];
                    targetHeap[parent] = targetHeap[child];
                    targetHeap[child] = swap;
                    child = parent;
                }
            }

            /// <summary>
            /// Requires a non-empty heap; callers check Count first. The last element replaces the
            /// root and sifts down. When the heap held a single entry, the list is simply left
            /// empty.
            /// </summary>
            private static void RemoveRoot(List<OwnerRadarFrontierEntry> targetHeap)
            {
                int last = targetHeap.Count - 1;
                OwnerRadarFrontierEntry replacement = targetHeap[last];
                targetHeap.RemoveAt(last);
                if (targetHeap.Count == 0)
                {
                    return;
                }

                targetHeap[0] = replacement;
                int index = 0;
                while (true)
                {
                    int left = index * 2 + 1;
                    if (left >= targetHeap.Count)
                    {
                        break;
                    }

                    int right = left + 1;
                    // Sifts toward the child with the higher priority, so the new root is at least
                    // as good as both subtrees.
                    int preferred = right < targetHeap.Count && IsHigherPriority(targetHeap[right], targetHeap[left])
                        ? right
                        : left;
                    if (!IsHigherPriority(targetHeap[preferred], targetHeap[index]))
                    {
                        break;
                    }

                    OwnerRadarFrontierEntry swap = targetHeap[index];
                    targetHeap[index] = targetHeap[preferred];
                    targetHeap[preferred] = swap;
                    index = preferred;
                }
            }

            /// <summary>
            /// Scores within 0.0001 of each other count as equal, and the lower sequence then wins.
            /// For example, 5.00005 and 5.0 tie, so whichever was enqueued first ranks higher.
            /// </summary>
            private static bool IsHigherPriority(OwnerRadarFrontierEntry left, OwnerRadarFrontierEntry right)
            {
                if (left.Score < right.Score - 0.0001f)
                {
                    return true;
                }

                if (left.Score > right.Score + 0.0001f)
                {
                    return false;
                }

                return left.Sequence < right.Sequence;
            }
        }

        /// <summary>
        /// Integer grid coordinates of a cell produced by flooring a position divided by the cell
        /// size. Value equality lets the key index the bucket dictionaries.
        /// </summary>
        private struct OwnerRadarCellKey : IEquatable<OwnerRadarCellKey>
        {
            internal readonly int X;
            internal readonly int Y;
            internal readonly int Z;

            internal OwnerRadarCellKey(int x, int y, int z)
            {
                X = x;
                Y = y;
                Z = z;
            }

            public bool Equals(OwnerRadarCellKey other)
            {
                return X == other.X && Y == other.Y && Z == other.Z;
            }

            public override bool Equals(object value)
            {
                return value is OwnerRadarCellKey && Equals((OwnerRadarCellKey)value);
            }

            public override int GetHashCode()
            {
                // Mixes the three coordinates with the multiplier 397 and XOR. Equal keys give
                // equal hashes, as dictionary lookup requires.
                return (((X * 397) ^ Y) * 397) ^ Z;
            }
        }

        /// <summary>
        /// Hashes arena node ids into cubic cells for novelty checks and nearest-node lookups. Ids
        /// are only ever added; inactive ids remain in their buckets and are skipped by every
        /// query.
        /// </summary>
        private sealed class OwnerRadarSpatialIndex
        {
            private readonly Dictionary<OwnerRadarCellKey, List<int>> buckets = new Dictionary<OwnerRadarCellKey, List<int>>();
            private readonly float cellSize;
            private readonly OwnerRadarNodeArena arena;
            private int revision;

            internal OwnerRadarSpatialIndex(OwnerRadarNodeArena arena, float cellSize)
            {
                this.arena = arena;
                // A cell size below 0.25 is raised to 0.25, which keeps the cell count of each
                // cube search bounded.
                this.cellSize = Mathf.Max(0.25f, cellSize);
            }

            /// <summary>
            /// Revision increases by one on every insertion, so a caller can tell whether the index
            /// changed since it last looked.
            /// </summary>
            internal int Revision
            {
                get { return revision; }
            }

            internal void Add(int nodeId)
            {
                AddInternal(nodeId);
            }

            /// <summary>
            /// Runs the same test as TryAddNovel for a point that has no arena node yet, without
            /// changing the index.
            /// </summary>
            internal bool WouldBeNovel(Vector3 point, Vector3 incomingDirection, Vector3 surfaceNormal, float cost, float distance, float approachDot)
            {
                return CanAddNovel(point, incomingDirection, surfaceNormal, cost, distance, approachDot);
            }

            /// <summary>
            /// Reads the node's own point, directions and cost from the arena, and indexes it only
            /// when no equivalent, no-worse node is already present.
            /// </summary>
            internal bool TryAddNovel(int nodeId, float distance, float approachDot)
            {
                OwnerRadarArenaNode node = arena.Get(nodeId);
                if (!CanAddNovel(node.Point, node.IncomingDirection, node.SurfaceNormal, node.Cost, distance, approachDot))
                {
                    return false;
                }

                AddInternal(nodeId);
                return true;
            }

            /// <summary>
            /// Scans a cube of cells around the point. With maximumDistance 3 and cellSize 2, the
            /// cell radius is ceil(1.5) = 2, so 5 x 5 x 5 = 125 cells are checked. The best
            /// distance starts at maximumDistance squared, so only nodes within that range can be
            /// found, and when nothing is found the squared output keeps that starting value.
            /// </summary>
            internal bool TryFindNearest(Vector3 point, float maximumDistance, out int nearestId, out float nearestDistanceSquared, out int examined)
            {
                nearestId = -1;
                nearestDistanceSquared = maximumDistance * maximumDistance;
                examined = 0;
                bool found = false;
                int cellRadius = Mathf.Max(1, Mathf.CeilToInt(maximumDistance / cellSize));
                OwnerRadarCellKey center = ToKey(point);
                for (int offsetX = center.X - cellRadius; offsetX <= center.X + cellRadius; offsetX++)
                {
                    for (int offsetY = center.Y - cellRadius; offsetY <= center.Y + cellRadius; offsetY++)
                    {
                        for (int offsetZ = center.Z - cellRadius; offsetZ <= center.Z + cellRadius; offsetZ++)
                        {
                            List<int> ids;
                            if (!buckets.TryGetValue(new OwnerRadarCellKey(offsetX, offsetY, offsetZ), out ids))
                            {
                                continue;
                            }

                            for (int i = 0; i < ids.Count; i++)
                            {
                                int candidateId = ids[i];
                                if (!arena.IsActive(candidateId))
                                {
                                    continue;
                                }

                                // The examined counter includes only active nodes, which is the
                                // work done beyond empty or dead bucket slots.
                                examined++;
                                OwnerRadarArenaNode candidate = arena.Get(candidateId);
                                float distance = (candidate.Point - point).sqrMagnitude;
                                // A tie with the current best does not skip, so among equally
                                // distant nodes the one visited last is returned.
                                if (distance > nearestDistanceSquared)
                                {
                                    continue;
                                }

                                nearestDistanceSquared = distance;
                                nearestId = candidateId;
                                found = true;
                            }
                        }
                    }
                }

                return found;
            }

            /// <summary>
            /// Creates the bucket on first use of its cell.
            /// </summary>
            private void AddInternal(int nodeId)
            {
                OwnerRadarArenaNode node = arena.Get(nodeId);
                OwnerRadarCellKey key = ToKey(node.Point);
                List<int> ids;
                if (!buckets.TryGetValue(key, out ids))
                {
                    ids = new List<int>();
                    buckets.Add(key, ids);
                }

                ids.Add(nodeId);
                revision++;
            }

            /// <summary>
            /// A point is novel unless an active node nearby has the same directions and a cost no
            /// more than 0.05 above the new one. For example, with new cost 10, an existing
            /// equivalent node costing 10.04 blocks it, while one costing 10.06 does not. A novel
            /// point is still rejected when its own cell already holds four active nodes.
            /// </summary>
            private bool CanAddNovel(Vector3 point, Vector3 incomingDirection, Vector3 surfaceNormal, float cost, float distance, float approachDot)
            {
                float distanceSq = distance * distance;
                // The cube spans at least one cell in each direction, so points just across a cell
                // boundary are still compared.
                int cellRadius = Mathf.Max(1, Mathf.CeilToInt(distance / cellSize));
                OwnerRadarCellKey center = ToKey(point);
                for (int offsetX = center.X - cellRadius; offsetX <= center.X + cellRadius; offsetX++)
                {
                    for (int offsetY = center.Y - cellRadius; offsetY <= center.Y + cellRadius; offsetY++)
                    {
                        for (int offsetZ = center.Z - cellRadius; offsetZ <= center.Z + cellRadius; offsetZ++)
                        {
                            OwnerRadarCellKey key = new OwnerRadarCellKey(offsetX, offsetY, offsetZ);
                            List<int> ids;
                            if (!buckets.TryGetValue(key, out ids))
                            {
                                continue;
                            }

                            for (int i = 0; i < ids.Count; i++)
                            {
                                int existingId = ids[i];
                                if (!arena.IsActive(existingId))
                                {
                                    continue;
                                }

                                OwnerRadarArenaNode existing = arena.Get(existingId);
                                if (IsEquivalent(existing, point, incomingDirection, surfaceNormal, distanceSq, approachDot)
                                    && existing.Cost <= cost + 0.05f)
                                {
                                    return false;
                                }
                            }
                        }
                    }
                }

                List<int> bucketIds;
                if (buckets.TryGetValue(center, out bucketIds))
                {
                    int alive = 0;
                    for (int i = 0; i < bucketIds.Count; i++)
                    {
                        if (arena.IsActive(bucketIds[i]))
                        {
                            alive++;
                        }
                    }

                    // Caps crowding: a fifth active node in a single cell is refused even if it
                    // differs from all the others.
                    return alive < 4;
                }

                return true;
            }

            /// <summary>
            /// Requires all three conditions at once: a strictly smaller squared distance, a
            /// matching incoming direction and a matching surface normal.
            /// </summary>
            private static bool IsEquivalent(OwnerRadarArenaNode existing, Vector3 point, Vector3 incomingDirection, Vector3 surfaceNormal, float distanceSquared, float approachDot)
            {
                return (existing.Point - point).sqrMagnitude < distanceSquared &&
                    DirectionsEquivalent(existing.IncomingDirection, incomingDirection, approachDot) &&
                    DirectionsEquivalent(existing.SurfaceNormal, surfaceNormal, approachDot);
            }

            /// <summary>
            /// Flooring instead of truncating keeps negative coordinates in the lower cell. With
            /// cellSize 1, x = -0.1 maps to -1, not to 0.
            /// </summary>
            private OwnerRadarCellKey ToKey(Vector3 point)
            {
                return new OwnerRadarCellKey(
                    Mathf.FloorToInt(point.x / cellSize),
                    Mathf.FloorToInt(point.y / cellSize),
                    Mathf.FloorToInt(point.z / cellSize));
            }

            /// <summary>
            /// Vectors with squared length of 0.001 or less count as having no direction. Two
            /// missing directions match, and one missing with one present do not. Otherwise the
            /// unit vectors must have a dot product of at least minimumDot; for example, 0.9 allows
            /// an angle of about 25.8 degrees.
            /// </summary>
            private static bool DirectionsEquivalent(Vector3 left, Vector3 right, float minimumDot)
            {
                bool leftValid = left.sqrMagnitude > 0.001f;
                bool rightValid = right.sqrMagnitude > 0.001f;
                if (!leftValid || !rightValid)
                {
                    return leftValid == rightValid;
                }

                return Vector3.Dot(left.normalized, right.normalized) >= minimumDot;
            }
        }

        /// <summary>
        /// A candidate join between a drone-arena node and a target-arena node. It stores their
        /// squared gap, the total score, and an insertion sequence used to break ties.
        /// </summary>
        private struct OwnerRadarMeetingPair
        {
            internal readonly int DroneNodeId;
            internal readonly int TargetNodeId;
            internal readonly float DistanceSquared;
            internal readonly float Score;
            internal readonly int Sequence;

            internal OwnerRadarMeetingPair(int droneNodeId, int targetNodeId, float distanceSquared, float score, int sequence)
            {
                DroneNodeId = droneNodeId;
                TargetNodeId = targetNodeId;
                DistanceSquared = distanceSquared;
                Score = score;
                Sequence = sequence;
            }
        }

        /// <summary>
        /// Min-heap of meeting pairs ordered by score. seenPairs remembers every pair ever offered,
        /// so each drone and target combination is considered at most once, even after it is
        /// dequeued or refused.
        /// </summary>
        private sealed class OwnerRadarMeetingPairQueue
        {
            private readonly List<OwnerRadarMeetingPair> heap = new List<OwnerRadarMeetingPair>();
            private readonly HashSet<long> seenPairs = new HashSet<long>();
            private readonly OwnerRadarNodeArena droneArena;
            private readonly OwnerRadarNodeArena targetArena;
            private int nextSequence;

            internal OwnerRadarMeetingPairQueue(OwnerRadarNodeArena droneArena, OwnerRadarNodeArena targetArena)
            {
                this.droneArena = droneArena;
                this.targetArena = targetArena;
            }

            /// <summary>
            /// Returns the heap size after removing stale roots, so stale pairs below the root are
            /// still counted.
            /// </summary>
            internal int Count
            {
                get
                {
                    TrimStaleRoot();
                    return heap.Count;
                }
            }

            internal float MinimumScore
            {
                get
                {
                    TrimStaleRoot();
                    return heap.Count > 0 ? heap[0].Score : float.MaxValue;
                }
            }

            /// <summary>
            /// The pair is marked as seen before the distance test, so a pair refused for being too
            /// far is never scored on a later call. Pairs more than 4.5 units apart (squared gap
            /// above 20.25) are refused. The score is drone cost plus gap plus target cost. For
            /// example, costs 3 and 5 with a squared gap of 16 give 3 + 4 + 5 = 12.
            /// </summary>
            internal bool TryEnqueue(int droneNodeId, int targetNodeId)
            {
                if (!droneArena.IsActive(droneNodeId) || !targetArena.IsActive(targetNodeId))
                {
                    return false;
                }

                long key = MakePairKey(droneNodeId, targetNodeId);
                if (!seenPairs.Add(key))
                {
                    return false;
                }

                OwnerRadarArenaNode drone = droneArena.Get(droneNodeId);
                OwnerRadarArenaNode target = targetArena.Get(targetNodeId);
                float distanceSquared = (drone.Point - target.Point).sqrMagnitude;
                if (distanceSquared > 20.25f)
                {
                    return false;
                }

                // Same sift-up as the frontier heap, inlined for the pair type.
                float score = drone.Cost + Mathf.Sqrt(distanceSquared) + target.Cost;
                OwnerRadarMeetingPair pair = new OwnerRadarMeetingPair(droneNodeId, targetNodeId, distanceSquared, score, nextSequence++);
                heap.Add(pair);
                int child = heap.Count - 1;
                while (child > 0)
                {
                    int parent = (child - 1) / 2;
                    if (!IsHigherPriority(heap[child], heap[parent]))
                    {
                        break;
                    }

                    OwnerRadarMeetingPair swap = heap[parent];
                    heap[parent] = heap[child];
                    heap[child] = swap;
                    child = parent;
                }

                return true;
            }

            /// <summary>
            /// Returns the cheapest pair whose two nodes are both still active. Returns false with
            /// a default pair when none remains.
            /// </summary>
            internal bool TryDequeue(out OwnerRadarMeetingPair pair)
            {
                pair = default(OwnerRadarMeetingPair);
                TrimStaleRoot();
                if (heap.Count == 0)
                {
                    return false;
                }

                pair = heap[0];
                RemoveRoot();
                return true;
            }

            /// <summary>
            /// A pair goes stale when either its drone node or its target node is no longer active
            /// in its arena.
            /// </summary>
            private void TrimStaleRoot()
            {
                while (heap.Count > 0
                    && (!droneArena.IsActive(heap[0].DroneNodeId) || !targetArena.IsActive(heap[0].TargetNodeId)))
                {
                    RemoveRoot();
                }
            }

            /// <summary>
            /// Requires a non-empty heap, which both callers ensure. This is the same sift-down as
            /// the frontier heap.
            /// </summary>
            private void RemoveRoot()
            {
                int last = heap.Count - 1;
                OwnerRadarMeetingPair replacement = heap[last];
                heap.RemoveAt(last);
                if (heap.Count == 0)
                {
                    return;
                }

                heap[0] = replacement;
                int index = 0;
                while (true)
                {
                    int left = index * 2 + 1;
                    if (left >= heap.Count)
                    {
                        break;
                    }

                    int right = left + 1;
                    int preferred = right < heap.Count && IsHigherPriority(heap[right], heap[left]) ? right : left;
                    if (!IsHigherPriority(heap[preferred], heap[index]))
                    {
                        break;
                    }

                    OwnerRadarMeetingPair swap = heap[index];
                    heap[index] = heap[preferred];
                    heap[preferred] = swap;
                    index = preferred;
                }
            }

            /// <summary>
            /// Scores within 0.0001 tie and fall back to insertion order, matching the frontier's
            /// rule.
            /// </summary>
            private static bool IsHigherPriority(OwnerRadarMeetingPair left, OwnerRadarMeetingPair right)
            {
                if (left.Score < right.Score - 0.0001f)
                {
                    return true;
                }

                if (left.Score > right.Score + 0.0001f)
                {
                    return false;
                }

                return left.Sequence < right.Sequence;
            }

            /// <summary>
            /// Puts the drone id in the high 32 bits and the target id in the low 32 bits. The uint
            /// cast stops a negative target id from sign-extending over the drone bits. Drone 2
            /// with target 7 gives 2 * 4294967296 + 7 = 8589934599.
            /// </summary>
            private static long MakePairKey(int droneNodeId, int targetNodeId)
            {
                return ((long)droneNodeId << 32) | (uint)targetNodeId;
            }
        }

        /// <summary>
        /// A cell of the meeting search paired with the squared distance from the query point to
        /// the nearest point of that cell, which is a lower bound for every node inside it.
        /// </summary>
        private struct OwnerRadarMeetingCellCandidate
        {
            internal readonly OwnerRadarCellKey Key;
            internal readonly float LowerBoundSquared;

            internal OwnerRadarMeetingCellCandidate(OwnerRadarCellKey key, float lowerBoundSquared)
            {
                Key = key;
                LowerBoundSquared = lowerBoundSquared;
            }
        }

        /// <summary>
        /// Cell buckets of arena node ids, used to gather every active node within a radius of a
        /// point. Like the spatial index, it never removes ids and skips inactive ones when
        /// queried.
        /// </summary>
        private sealed class OwnerRadarMeetingIndex
        {
            private readonly Dictionary<OwnerRadarCellKey, List<int>> buckets = new Dictionary<OwnerRadarCellKey, List<int>>();
            private readonly float cellSize;
            private readonly OwnerRadarNodeArena arena;
            private int revision;

            internal OwnerRadarMeetingIndex(OwnerRadarNodeArena arena, float cellSize)
            {
                this.arena = arena;
                this.cellSize = Mathf.Max(0.25f, cellSize);
            }

            internal int Revision
            {
                get { return revision; }
            }

            internal void Add(int nodeId)
            {
                OwnerRadarArenaNode node = arena.Get(nodeId);
                OwnerRadarCellKey key = ToKey(node.Point);
                List<int> ids;
                if (!buckets.TryGetValue(key, out ids))
                {
                    ids = new List<int>();
                    buckets.Add(key, ids);
                }

                ids.Add(nodeId);
                revision++;
            }

            /// <summary>
            /// Both lists are caller-owned buffers and are cleared first. All cells of the cube are
            /// bounded and sorted nearest-first, and the scan stops at the first cell whose bound
            /// exceeds the radius, since every later cell is at least as far. Results come out in
            /// cell-bound order, not exact distance order, and each counter in metrics is added to
            /// rather than reset.
            /// </summary>
            internal void CollectCandidates(
                Vector3 point,
                float maximumDistance,
                List<int> result,
                List<OwnerRadarMeetingCellCandidate> cells,
                ref RadarScanMetrics metrics)
            {
                result.Clear();
                cells.Clear();
                float maximumDistanceSquared = maximumDistance * maximumDistance;
                int cellRadius = Mathf.Max(1, Mathf.CeilToInt(maximumDistance / cellSize));
                OwnerRadarCellKey center = ToKey(point);
                for (int offsetX = center.X - cellRadius; offsetX <= center.X + cellRadius; offsetX++)
                {
                    for (int offsetY = center.Y - cellRadius; offsetY <= center.Y + cellRadius; offsetY++)
                    {
                        for (int offsetZ = center.Z - cellRadius; offsetZ <= center.Z + cellRadius; offsetZ++)
                        {
                            OwnerRadarCellKey key = new OwnerRadarCellKey(offsetX, offsetY, offsetZ);
                            cells.Add(new OwnerRadarMeetingCellCandidate(key, MinimumDistanceSquaredToCell(point, key)));
                        }
                    }
                }

                // List.Sort is not stable, so cells with equal bounds may come out in any order.
                cells.Sort(delegate(OwnerRadarMeetingCellCandidate left, OwnerRadarMeetingCellCandidate right)
                {
                    return left.LowerBoundSquared.CompareTo(right.LowerBoundSquared);
                });
                for (int cellIndex = 0; cellIndex < cells.Count; cellIndex++)
                {
                    OwnerRadarMeetingCellCandidate candidateCell = cells[cellIndex];
                    // Corner cells of the cube can lie wholly outside the search sphere. The
                    // remaining cell count is recorded as skipped work.
                    if (candidateCell.LowerBoundSquared > maximumDistanceSquared)
                    {
                        metrics.OwnerMeetingCellEarlyStops += cells.Count - cellIndex;
                        break;
                    }

                    metrics.OwnerMeetingCellLookups++;
                    List<int> ids;
                    if (!buckets.TryGetValue(candidateCell.Key, out ids))
                    {
                        continue;
                    }

                    for (int idIndex = 0; idIndex < ids.Count; idIndex++)
                    {
                        int candidateId = ids[idIndex];
                        if (!arena.IsActive(candidateId))
                        {
                            continue;
                        }

                        metrics.OwnerMeetingBucketCandidates++;
                        OwnerRadarArenaNode candidate = arena.Get(candidateId);
                        // A cell within the bound can still hold nodes beyond the radius, so each
                        // node's own distance is checked.
                        if ((candidate.Point - point).sqrMagnitude > maximumDistanceSquared)
                        {
                            continue;
                        }

                        result.Add(candidateId);
                        metrics.OwnerMeetingPairCandidates++;
                    }
                }
            }

            /// <summary>
            /// Clamps the point to the cell's box one axis at a time; the result is zero when the
            /// point lies inside. With cellSize 2 and key (1, 0, 0), the box spans x 2 to 4 and y,
            /// z 0 to 2, so the point (5, 1, 1) gives 1 * 1 = 1.
            /// </summary>
            private float MinimumDistanceSquaredToCell(Vector3 point, OwnerRadarCellKey key)
            {
                float minX = key.X * cellSize;
                float minY = key.Y * cellSize;
                float minZ = key.Z * cellSize;
                float maxX = minX + cellSize;
                float maxY = minY + cellSize;
                float maxZ = minZ + cellSize;
                float dx = point.x < minX ? minX - point.x : point.x > maxX ? point.x - maxX : 0f;
                float dy = point.y < minY ? minY - point.y : point.y > maxY ? point.y - maxY : 0f;
                float dz = point.z < minZ ? minZ - point.z : point.z > maxZ ? point.z - maxZ : 0f;
                return dx * dx + dy * dy + dz * dz;
            }

            private OwnerRadarCellKey ToKey(Vector3 point)
            {
                return new OwnerRadarCellKey(
                    Mathf.FloorToInt(point.x / cellSize),
                    Mathf.FloorToInt(point.y / cellSize),
                    Mathf.FloorToInt(point.z / cellSize));
            }
        }

        /// <summary>
        /// Value-type route whose first points live in the fields Point0 to Point21. Later points
        /// go into a linked chain whose head is the newest point. Copying the struct copies the
        /// inline points but shares the chain. Because chain nodes are immutable and appends only
        /// prepend, routes that branch from a common copy can safely share a tail. TotalDistance
        /// sums the legs from the creation origin, which itself is not stored.
        /// </summary>
        private struct RelayRoute
        {
            internal int Count;
            internal Vector3 Point0;
            internal Vector3 Point1;
            internal Vector3 Point2;
            internal Vector3 Point3;
            internal Vector3 Point4;
            internal Vector3 Point5;
            internal Vector3 Point6;
            internal Vector3 Point7;
            internal Vector3 Point8;
            internal Vector3 Point9;
            internal Vector3 Point10;
            internal Vector3 Point11;
            internal Vector3 Point12;
            internal Vector3 Point13;
            internal Vector3 Point14;
            internal Vector3 Point15;
            internal Vector3 Point16;
            internal Vector3 Point17;
            internal Vector3 Point18;
            internal Vector3 Point19;
            internal Vector3 Point20;
            internal Vector3 Point21;
            internal RelayRouteOverflowNode OverflowTail;
            internal float TotalDistance;
            /// <summary>
            /// Once points spill over, the chain head is the newest point; otherwise it reads the
            /// inline slot Count - 1. An empty route yields Vector3.zero through Get.
            /// </summary>
            internal Vector3 Last
            {
                get
                {
                    return Count > InlineRelayPointCapacity && OverflowTail != null
                        ? OverflowTail.Point
                        : Get(Count - 1);
                }
            }

            /// <summary>
            /// Starts a one-point route. Only the leg length from the origin is kept.
            /// </summary>
            internal static RelayRoute Create(Vector3 origin, Vector3 point)
            {
                RelayRoute route = new RelayRoute();
                route.Count = 1;
                route.Point0 = point;
                route.TotalDistance = Vector3.Distance(origin, point);
                return route;
            }

            /// <summary>
            /// Out-of-range indexes return Vector3.zero instead of throwing. An overflow index is
            /// reached by stepping back Count - 1 - index links from the newest node. For example,
            /// with Count 25 and index 23, it steps back once.
            /// </summary>
            internal Vector3 Get(int index)
            {
                if (index < 0 || index >= Count)
                {
                    return Vector3.zero;
                }

                if (index >= InlineRelayPointCapacity)
                {
                    RelayRouteOverflowNode node = OverflowTail;
                    for (int overflowIndex = Count - 1 - index; node != null && overflowIndex > 0; overflowIndex--)
                    {
                        node = node.Previous;
                    }

                    return node != null ? node.Point : Vector3.zero;
                }

                switch (index)
                {
                    case 0: return Point0;
                    case 1: return Point1;
                    case 2: return Point2;
                    case 3: return Point3;
                    case 4: return Point4;
                    case 5: return Point5;
                    case 6: return Point6;
                    case 7: return Point7;
                    case 8: return Point8;
                    case 9: return Point9;
                    case 10: return Point10;
                    case 11: return Point11;
                    case 12: return Point12;
                    case 13: return Point13;
                    case 14: return Point14;
                    case 15: return Point15;
                    case 16: return Point16;
                    case 17: return Point17;
                    case 18: return Point18;
                    case 19: return Point19;
                    case 20: return Point20;
                    case 21: return Point21;
                    default: return Vector3.zero;
                }
            }

            /// <summary>
            /// Leaves this route untouched and writes the extended copy to result, so the caller
            /// can keep both. An empty route is started from parentPoint as origin, and a negative
            /// Count is refused. The new leg is measured from Last. For example, total 5 with last
            /// point (0, 0, 0) plus point (3, 4, 0) gives total 10.
            /// </summary>
            internal bool TryAppend(Vector3 parentPoint, Vector3 point, out RelayRoute result)
            {
                result = this;
                if (Count == 0)
                {
                    result = Create(parentPoint, point);
                    return true;
                }

                if (Count < 0)
                {
                    return false;
                }

                Vector3 last = Last;
                if (Count >= InlineRelayPointCapacity)
                {
                    // Prepends a new node that points back at the current tail, so the chain owned
                    // by the source route is left unchanged.
                    result.OverflowTail = new RelayRouteOverflowNode(point, OverflowTail);
                }
                else
                {
                    switch (Count)
                    {
                        case 1: result.Point1 = point; break;
                        case 2: result.Point2 = point; break;
                        case 3: result.Point3 = point; break;
                        case 4: result.Point4 = point; break;
                        case 5: result.Point5 = point; break;
                        case 6: result.Point6 = point; break;
                        case 7: result.Point7 = point; break;
                        case 8: result.Point8 = point; break;
                        case 9: result.Point9 = point; break;
                        case 10: result.Point10 = point; break;
                        case 11: result.Point11 = point; break;
                        case 12: result.Point12 = point; break;
                        case 13: result.Point13 = point; break;
                        case 14: result.Point14 = point; break;
                        case 15: result.Point15 = point; break;
                        case 16: result.Point16 = point; break;
                        case 17: result.Point17 = point; break;
                        case 18: result.Point18 = point; break;
                        case 19: result.Point19 = point; break;
                        case 20: result.Point20 = point; break;
                        case 21: result.Point21 = point; break;
                        default: return false;
                    }
                }

                result.Count = Count + 1;
                result.TotalDistance = TotalDistance + Vector3.Distance(last, point);
                return true;
            }

            /// <summary>
            /// Linear scan using a strict distance test. For overflow points, each Get walks the
            /// chain from the newest node.
            /// </summary>
            internal bool ContainsNear(Vector3 point, float distance)
            {
                float distanceSq = distance * distance;
                for (int i = 0; i < Count; i++)
                {
                    if ((Get(i) - point).sqrMagnitude < distanceSq)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Every stored point must lie inside the owner's combat activity box, and an empty
            /// route counts as inside. The creation origin is not checked because it is not stored.
            /// </summary>
            internal bool IsInside(EntityPlayer owner)
            {
                for (int i = 0; i < Count; i++)
                {
                    if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, Get(i)))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        /// <summary>
        /// Immutable chain link for RelayRoute overflow points. Previous leads toward older points,
        /// so several routes can share one chain.
        /// </summary>
        private sealed class RelayRouteOverflowNode
        {
            internal readonly Vector3 Point;
            internal readonly RelayRouteOverflowNode Previous;

            internal RelayRouteOverflowNode(Vector3 point, RelayRouteOverflowNode previous)
            {
                Point = point;
                Previous = previous;
            }
        }

        private partial struct TangentBranch
        {
            internal bool Valid;
            internal readonly int Side;
            internal readonly Vector3 Origin;
            internal Vector3 Point;
            /// <summary>
            /// Held by value, so copying a branch copies the route's inline points and shares any
            /// overflow chain.
            /// </summary>
            internal RelayRoute Route;
            internal Vector3 IncomingDirection;
            internal Vector3 SurfaceNormal;
            internal int Depth;
        }
    }
}
