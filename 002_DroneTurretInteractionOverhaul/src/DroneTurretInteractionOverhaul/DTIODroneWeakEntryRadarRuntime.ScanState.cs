/*
 * Defines the data shapes and long-lived state behind the weak-entry radar search, plus small
 * helpers for logging, drawing the chosen route and building movement directives. The search is a
 * tree kept in an arena: each node's id is its index, children link back through ParentId, and
 * paths are rebuilt by walking those links toward a root. Parallel per-node lists hold expansion
 * progress: each cursor steps through tiers until tier 4, and branch completion ripples upward
 * once a node has no pending children. A value-type metrics record gathers counters during a scan,
 * and DescribeScanMetrics flattens it into one key=value log line. Static dictionaries and sets
 * keep per-id plans, scan timing and log throttling between calls.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        /// <summary>
        /// Immutable pairing of a target entity id with a root block position; both fields are set
        /// once in the constructor.
        /// </summary>
        private struct SecondaryScanState
        {
            internal readonly int TargetEntityId;
            internal readonly Vector3i RootBlockPosition;
            internal SecondaryScanState(int targetEntityId, Vector3i rootBlockPosition)
            {
                TargetEntityId = targetEntityId;
                RootBlockPosition = rootBlockPosition;
            }
        }
        /// <summary>
        /// Tracks one exploration attempt: which points were already tried, how many hops were made
        /// and when the session lapses. Being a class, every holder of the reference sees the same
        /// list and hop count.
        /// </summary>
        private sealed class ExplorationSession
        {
            internal readonly int TargetEntityId;
            internal readonly Vector3i RootBlockPosition;
            /// <summary>
            /// Fixed at construction as the current Time.time plus ExplorationLifetimeSeconds; the
            /// session never checks it itself, so expiry only matters where it is compared against
            /// the clock.
            /// </summary>
            internal readonly float ExpiresAt;
            /// <summary>
            /// Holds only points that were novel when marked, so entries stay at least
            /// ExplorationNoveltyDistance apart.
            /// </summary>
            internal readonly List<Vector3> AttemptedPoints;
            /// <summary>
            /// Counts every MarkAttempt call, including rejected near-duplicates, so it can grow
            /// past AttemptedPoints.Count.
            /// </summary>
            internal int HopCount;
            internal ExplorationSession(int targetEntityId, Vector3i rootBlockPosition)
            {
                TargetEntityId = targetEntityId;
                RootBlockPosition = rootBlockPosition;
                ExpiresAt = Time.time + ExplorationLifetimeSeconds;
                AttemptedPoints = new List<Vector3>(8);
                HopCount = 0;
            }
            /// <summary>
            /// Linear scan over every attempted point, comparing squared lengths to avoid square
            /// roots. The test is strict: with distance 2 the threshold is 4, so a point exactly 2
            /// units away gives sqrMagnitude 4 and is not counted as near.
            /// </summary>
            internal bool ContainsNear(Vector3 point, float distance)
            {
                float threshold = distance * distance;
                for (int index = 0; index < AttemptedPoints.Count; index++) if ((AttemptedPoints[index] - point).sqrMagnitude < threshold) return true;
                return false;
            }
            internal void MarkAttempt(Vector3 point)
            {
                // The point is stored only when no earlier attempt lies within the novelty
                // distance, but the hop is counted either way.
                if (!ContainsNear(point, ExplorationNoveltyDistance)) AttemptedPoints.Add(point);
                HopCount++;
            }
        }
        /// <summary>
        /// Per-scan counters and timings. As a struct, a copy passed by value is updated
        /// independently of the original, so whoever accumulates counts must write the result back.
        /// </summary>
        private struct RadarScanMetrics
        {
            internal int RootRays;
            internal int RelayRays;
            internal int SteeringRays;
            internal int SteeringNodes;
            internal int RelayCones;
            internal int EscapeRays;
            internal int NormalCorrectionRays;
            internal int NormalCorrections;
            internal int NodeCount;
            internal int MaxDepth;
            internal int ClearViewProbes;
            internal int ClearViewCandidates;
            internal int ContactRebinds;
            internal int RearEscapes;
            internal int RouteCapacityRejects;
            internal int ExplorationNoveltyRejects;
            /// <summary>
            /// Two flags: whether an owner link was tried, and whether it connected.
            /// </summary>
            internal bool OwnerLinkAttempted;
            internal bool OwnerLinkConnected;
            /// <summary>
            /// Kept for diagnostics but not printed by DescribeScanMetrics.
            /// </summary>
            internal string OwnerLinkFailure;
            internal int OwnerBridgeRays;
            internal int OwnerBridgeNodes;
            internal int OwnerAnchorSeeds;
            internal int OwnerTargetRays;
            internal int OwnerTargetNodes;
            internal int OwnerCoarseRays;
            internal int OwnerAdaptiveRefinementRays;
            internal int OwnerAdaptiveDiscontinuities;
            internal int OwnerHeapPops;
            internal int OwnerArenaNodes;
            internal int OwnerOpenPeak;
            internal int OwnerExpansionSteps;
            internal int OwnerSampleVoxelCalls;
            internal int OwnerLazyPrimaryRays;
            internal int OwnerLazyTangentRays;
            internal int OwnerLazyVerticalRays;
            internal int OwnerLegacyFallbackRays;
            internal int OwnerLegacyEscalations;
            internal int OwnerNodesResolvedAtPrimary;
            internal int OwnerNodesResolvedAtTangent;
            internal int OwnerDirectionTierCascades;
            internal int OwnerDirectionFallbackSuppressions;
            internal int OwnerDirectionTierReactivations;
            internal int OwnerMovementVoxelCalls;
            internal int RadarTimedVoxelCalls;
            internal int RadarTimedHitDecodes;
            /// <summary>
            /// Millisecond timings. RadarScanDurationMs is the whole scan; the voxel-cast and
            /// hit-decode times are parts of it, which RadarNonVoxelDurationMs relies on.
            /// </summary>
            internal float RadarVoxelCastDurationMs;
            internal float RadarHitDecodeDurationMs;
            internal float RadarScanDurationMs;
            internal int OwnerSampleIntents;
            /// <summary>
            /// The exhausted flag records that the voxel budget ran out. The two counters that
            /// follow record how often that led to a stop or a termination.
            /// </summary>
            internal bool OwnerVoxelBudgetExhausted;
            internal int OwnerVoxelBudgetStops;
            internal int OwnerVoxelBudgetTerminations;
            internal int OwnerBodyClearanceProbes;
            internal int OwnerSpatialPrechecks;
            internal int OwnerSpatialPreRejects;
            internal int OwnerSpatialCommitRejects;
            internal int OwnerStaleHeapSkips;
            internal int OwnerFrontierLowerBoundHeapPops;
            internal int OwnerFrontierLowerBoundStaleSkips;
            internal int OwnerSpatialRejects;
            internal int OwnerFrontierAccepted;
            internal int OwnerTargetClearProbes;
            internal int TargetSeedCandidates;
            internal int BidirectionalMeetingProbes;
            internal int OwnerMeetingRevisionSkips;
            internal int OwnerMeetingCellLookups;
            internal int OwnerMeetingCellEarlyStops;
            internal int OwnerMeetingBucketCandidates;
            internal int OwnerMeetingPairCandidates;
            internal int OwnerMeetingPairsQueued;
            internal int OwnerMeetingPairDedupSkips;
            internal int OwnerMeetingPairWidthDeferrals;
            internal int OwnerMeetingPairDeferrals;
            internal int OwnerMeetingPairValidations;
            internal int OwnerMeetingPairRejects;
            internal int OwnerMeetingFallbackDrains;
            internal int BidirectionalDuplicateRejects;
            internal int OwnerShortcutProbes;
            internal int OwnerShortcutAccepted;
            internal int OwnerShortcutRemoved;
            internal int TangentLeaveEvents;
            internal float BidirectionalMeetingDistance;
            /// <summary>
            /// Left null when no reason is set; the description then prints "none".
            /// </summary>
            internal string TerminationReason;
            /// <summary>
            /// Adds sample and movement voxel calls. OwnerVoxelLogicalCalls returns this same sum,
            /// so the used, physical-used and logical-used fields in the log line always match.
            /// </summary>
            internal int OwnerVoxelCalls
            {
                get { return OwnerSampleVoxelCalls + OwnerMovementVoxelCalls; }
            }
            /// <summary>
            /// Leftover scan time after voxel casts and hit decodes, clamped at zero so timer
            /// jitter cannot give a negative value. For example, total 10 ms minus casts 6 ms minus
            /// decodes 5 ms gives -1, reported as 0.
            /// </summary>
            internal float RadarNonVoxelDurationMs
            {
                get { return Mathf.Max(0f, RadarScanDurationMs - RadarVoxelCastDurationMs - RadarHitDecodeDurationMs); }
            }
            internal int OwnerVoxelLogicalCalls
            {
                get { return OwnerVoxelCalls; }
            }
            /// <summary>
            /// Sums only root, relay, owner-bridge and owner-target rays. Steering, escape,
            /// correction, coarse and lazy rays are counted separately and do not add into this
            /// total.
            /// </summary>
            internal int TotalRays
            {
                get { return RootRays + RelayRays + OwnerBridgeRays + OwnerTargetRays; }
            }
        }
        /// <summary>
        /// One proposed link between a node from the drone-side search and a node from the
        /// target-side search, with a score used to rank candidates.
        /// </summary>
        private struct OwnerRadarMeetingPairCandidate
        {
            internal readonly int DroneNodeId;
            internal readonly int TargetNodeId;
            internal readonly float Score;

            internal OwnerRadarMeetingPairCandidate(int droneNodeId, int targetNodeId, float score)
            {
                DroneNodeId = droneNodeId;
                TargetNodeId = targetNodeId;
                Score = score;
            }
        }

        /// <summary>
        /// Immutable snapshot of a search position: the point reached, the route taken to it, the
        /// heading it arrived with and the surface normal there.
        /// </summary>
        private struct OwnerRadarSearchNode
        {
            internal readonly Vector3 Point;
            internal readonly RelayRoute Route;
            internal readonly Vector3 IncomingDirection;
            internal readonly Vector3 SurfaceNormal;
            internal OwnerRadarSearchNode(Vector3 point, RelayRoute route, Vector3 incomingDirection, Vector3 surfaceNormal)
            {
                Point = point;
                Route = route;
                IncomingDirection = incomingDirection;
                SurfaceNormal = surfaceNormal;
            }
        }
        /// <summary>
        /// Per-node expansion progress. NextTier advances toward 4, which the arena treats as
        /// exhausted. Up to eight coarse ray samples are held inline in separate fields rather than
        /// an array, so copying the cursor copies every sample with it.
        /// </summary>
        private struct OwnerRadarExpansionCursor
        {
            internal byte NextTier;
            internal byte CoarseSampleCount;
            internal bool HasSurfaceNormal;
            internal Vector3 CurrentSurfaceNormal;
            private OwnerRadarRaySample sample0;
            private OwnerRadarRaySample sample1;
            private OwnerRadarRaySample sample2;
            private OwnerRadarRaySample sample3;
            private OwnerRadarRaySample sample4;
            private OwnerRadarRaySample sample5;
            private OwnerRadarRaySample sample6;
            private OwnerRadarRaySample sample7;
            /// <summary>
            /// Writes into the slot numbered by the current count, then increments the count. Once
            /// eight samples are stored, later calls return early and the count stays at 8. The
            /// cursor is a value, so changes reach the arena only through SaveExpansionCursor.
            /// </summary>
            internal void AddCoarseSample(OwnerRadarRaySample sample)
            {
                switch (CoarseSampleCount)
                {
                    case 0: sample0 = sample; break;
                    case 1: sample1 = sample; break;
                    case 2: sample2 = sample; break;
                    case 3: sample3 = sample; break;
                    case 4: sample4 = sample; break;
                    case 5: sample5 = sample; break;
                    case 6: sample6 = sample; break;
                    case 7: sample7 = sample; break;
                    default: return;
                }
                CoarseSampleCount++;
            }
            /// <summary>
            /// Indexes outside 0 to 7 return a default sample with a zero direction and Blocked
            /// false. Slots at or above CoarseSampleCount were never written and also read as
            /// default, so callers should bound reads by CoarseSampleCount.
            /// </summary>
            internal OwnerRadarRaySample GetCoarseSample(int index)
            {
                switch (index)
                {
                    case 0: return sample0;
                    case 1: return sample1;
                    case 2: return sample2;
                    case 3: return sample3;
                    case 4: return sample4;
                    case 5: return sample5;
                    case 6: return sample6;
                    case 7: return sample7;
                    default: return default(OwnerRadarRaySample);
                }
            }
        }
        /// <summary>
        /// Tree node stored by value in the arena. Cost is the summed straight-line length from its
        /// root, Depth starts at 1 for a root, and Active is cleared when the node is dominated.
        /// </summary>
        private struct OwnerRadarArenaNode
        {
            internal readonly Vector3 Point;
            internal readonly int ParentId;
            internal readonly int RootId;
            internal readonly float Cost;
            internal readonly int Depth;
            internal readonly Vector3 IncomingDirection;
            internal readonly Vector3 SurfaceNormal;
            internal bool Active;
            /// <summary>
            /// Starts at int.MinValue so the first meeting probe against any ordinary revision
            /// number is allowed.
            /// </summary>
            internal int LastMeetingRevision;
            internal OwnerRadarArenaNode(Vector3 point, int parentId, int rootId, float cost, int depth, Vector3 incomingDirection, Vector3 surfaceNormal)
            {
                Point = point;
                ParentId = parentId;
                RootId = rootId;
                Cost = cost;
                Depth = depth;
                IncomingDirection = incomingDirection;
                SurfaceNormal = surfaceNormal;
                Active = true;
                LastMeetingRevision = int.MinValue;
            }
        }
        /// <summary>
        /// Owns every search node. A node's id is its index in nodes, and the four expansion lists
        /// grow in step with it, so one id addresses the same node in all five. Nodes are never
        /// removed, only marked inactive, which keeps ids and parent links stable.
        /// </summary>
        private sealed class OwnerRadarNodeArena
        {
            private readonly List<OwnerRadarArenaNode> nodes = new List<OwnerRadarArenaNode>(1024);
            private readonly List<OwnerRadarExpansionCursor> expansionCursors = new List<OwnerRadarExpansionCursor>(1024);
            private readonly List<int> expansionPendingChildren = new List<int>(1024);
            private readonly List<int> expansionFallbackParents = new List<int>(1024);
            private readonly List<bool> expansionBranchesCompleted = new List<bool>(1024);

            /// <summary>
            /// A root has parent -1, is its own RootId, and starts at cost 0 and depth 1.
            /// </summary>
            internal int AddRoot(Vector3 point, Vector3 incomingDirection, Vector3 surfaceNormal)
            {
                int nodeId = nodes.Count;
                nodes.Add(new OwnerRadarArenaNode(point, -1, nodeId, 0f, 1, incomingDirection, surfaceNormal));
                AddExpansionState();
                return nodeId;
            }

            /// <summary>
            /// The child inherits the parent's RootId and adds the straight-line step to the
            /// parent's cost. For example, a parent at the origin with cost 3 and a child at
            /// (0,4,0) gives cost 7 and depth parent+1. parentId must be an existing index or the
            /// list indexer throws; the parent's Active flag is not checked.
            /// </summary>
            internal int AddChild(int parentId, Vector3 point, Vector3 incomingDirection, Vector3 surfaceNormal)
            {
                OwnerRadarArenaNode parent = nodes[parentId];
                int nodeId = nodes.Count;
                nodes.Add(new OwnerRadarArenaNode(
                    point, parentId, parent.RootId, parent.Cost + Vector3.Distance(parent.Point, point), parent.Depth + 1,
                    incomingDirection, surfaceNormal));
                AddExpansionState();
                return nodeId;
            }

            /// <summary>
            /// Appends one entry to each parallel list so indexes stay aligned with nodes. A
            /// fallback parent of -1 means none is registered yet.
            /// </summary>
            private void AddExpansionState()
            {
                expansionCursors.Add(new OwnerRadarExpansionCursor());
                expansionPendingChildren.Add(0);
                expansionFallbackParents.Add(-1);
                expansionBranchesCompleted.Add(false);
            }

            internal OwnerRadarArenaNode Get(int id) { return nodes[id]; }
            internal int Count { get { return nodes.Count; } }
            /// <summary>
            /// Bounds-checked, so any out-of-range id reads as inactive instead of throwing;
            /// MarkDominated, TryTakeExpansionCursor and TryBeginMeetingProbe rely on this as their
            /// guard.
            /// </summary>
            internal bool IsActive(int id) { return id >= 0 && id < nodes.Count && nodes[id].Active; }

            /// <summary>
            /// The list indexer returns a copy of the struct, so the flag is changed on a local and
            /// stored back; without the write-back the change would be lost. Unknown or
            /// already-inactive ids are ignored.
            /// </summary>
            internal void MarkDominated(int id)
            {
                if (!IsActive(id)) return;
                OwnerRadarArenaNode node = nodes[id];
                node.Active = false;
                nodes[id] = node;
            }

            /// <summary>
            /// Returns false for inactive or unknown nodes, with a fresh default cursor in the out
            /// value. Otherwise it hands out a copy of the stored cursor and returns true only
            /// while NextTier is below 4. Progress made on the copy persists only after
            /// SaveExpansionCursor.
            /// </summary>
            internal bool TryTakeExpansionCursor(int id, out OwnerRadarExpansionCursor cursor)
            {
                cursor = new OwnerRadarExpansionCursor();
                if (!IsActive(id) || id >= expansionCursors.Count) return false;
                cursor = expansionCursors[id];
                return cursor.NextTier < 4;
            }

            /// <summary>
            /// Out-of-range ids are silently ignored.
            /// </summary>
            internal void SaveExpansionCursor(int id, OwnerRadarExpansionCursor cursor)
            {
                if (id >= 0 && id < expansionCursors.Count) expansionCursors[id] = cursor;
            }

            /// <summary>
            /// Unknown ids report tier 4, the same value as an exhausted cursor, so callers treat
            /// both as having nothing left to expand.
            /// </summary>
            internal int GetExpansionTier(int id)
            {
                return id < 0 || id >= expansionCursors.Count ? 4 : expansionCursors[id].NextTier;
            }

            /// <summary>
            /// Links a child to the parent whose branch it keeps open and raises that parent's
            /// pending count. Once a child has a fallback parent, later registrations for it are
            /// ignored, and a parent whose branch is already complete accepts no new children.
            /// </summary>
            internal void RegisterExpansionChild(int parentId, int childId)
            {
                if (parentId < 0 || parentId >= nodes.Count || childId < 0 || childId >= nodes.Count ||
                    expansionBranchesCompleted[parentId] || expansionFallbackParents[childId] >= 0) return;
                expansionFallbackParents[childId] = parentId;
                expansionPendingChildren[parentId]++;
            }

            /// <summary>
            /// Completes a node's branch once, and only when it has no pending children; then it
            /// clears the node's fallback link and releases one pending slot on that parent.
            /// Example: parent P with children A and B has 2 pending. Completing A leaves 1 and
            /// reports not ready; completing B leaves 0 and reports ready, so the caller can then
            /// complete P, carrying completion up the tree. With no live parent it still returns
            /// true, with fallbackParentId -1.
            /// </summary>
            internal bool TryCompleteExpansionBranch(int id, out int fallbackParentId, out bool fallbackParentReady)
            {
                fallbackParentId = -1; fallbackParentReady = false;
                if (id < 0 || id >= nodes.Count || expansionBranchesCompleted[id] || expansionPendingChildren[id] > 0) return false;
                expansionBranchesCompleted[id] = true;
                fallbackParentId = expansionFallbackParents[id];
                expansionFallbackParents[id] = -1;
                if (fallbackParentId < 0 || fallbackParentId >= nodes.Count || expansionBranchesCompleted[fallbackParentId])
                {
                    fallbackParentId = -1; return true;
                }
                // Guarded so the pending count never drops below zero.
                if (expansionPendingChildren[fallbackParentId] > 0) expansionPendingChildren[fallbackParentId]--;
                fallbackParentReady = expansionPendingChildren[fallbackParentId] == 0;
                return true;
            }

            /// <summary>
            /// Lets each node be probed once per revision of the opposite search. A repeat probe
            /// with the same revision returns false. The new stamp is written back because nodes
            /// are stored by value.
            /// </summary>
            internal bool TryBeginMeetingProbe(int id, int oppositeRevision)
            {
                if (!IsActive(id)) return false;
                OwnerRadarArenaNode node = nodes[id];
                if (node.LastMeetingRevision == oppositeRevision) return false;
                node.LastMeetingRevision = oppositeRevision;
                nodes[id] = node;
                return true;
            }

            /// <summary>
            /// Walks from the node up through its ancestors, the node itself included, using a
            /// strict squared-distance test. The safety counter caps the walk at Count+1 steps,
            /// which bounds the loop even if parent links ever formed a cycle.
            /// </summary>
            internal bool ContainsNear(int nodeId, Vector3 point, float distance)
            {
                float threshold = distance * distance;
                int cursor = nodeId;
                int safety = nodes.Count + 1;
                while (cursor >= 0 && safety-- > 0)
                {
                    OwnerRadarArenaNode node = nodes[cursor];
                    if ((node.Point - point).sqrMagnitude < threshold) return true;
                    cursor = node.ParentId;
                }
                return false;
            }

            /// <summary>
            /// Collects ids from the node up to its root, then reverses them so index 0 is the root
            /// and the last entry is nodeId. For example, root 0, child 3 and grandchild 7 are
            /// gathered as 7, 3, 0 and returned as 0, 3, 7. A negative nodeId leaves the list
            /// empty.
            /// </summary>
            internal void BuildRootToNodePath(int nodeId, List<int> result)
            {
                result.Clear();
                int cursor = nodeId;
                int safety = nodes.Count + 1;
                while (cursor >= 0 && safety-- > 0)
                {
                    result.Add(cursor);
                    cursor = nodes[cursor].ParentId;
                }
                result.Reverse();
            }
        }
        /// <summary>
        /// One probed ray: its direction, whether it was blocked, the hit data, how far it ran
        /// clear, and whether it came from a refinement pass.
        /// </summary>
        private struct OwnerRadarRaySample
        {
            internal readonly Vector3 Direction;
            internal readonly bool Blocked;
            internal readonly RadarHit Hit;
            internal readonly float ClearDistance;
            internal readonly bool Refinement;
            internal OwnerRadarRaySample(Vector3 direction, bool blocked, RadarHit hit, float clearDistance, bool refinement)
            {
                Direction = direction;
                Blocked = blocked;
                Hit = hit;
                ClearDistance = clearDistance;
                Refinement = refinement;
            }
        }
        private struct OwnerRadarRefinementCandidate
        {
            internal readonly Vector3 Direction;
            internal readonly float Score;
            internal OwnerRadarRefinementCandidate(Vector3 direction, float score)
            {
                Direction = direction;
                Score = score;
            }
        }
        /// <summary>
        /// Refers to its node only by arena id, so the point, cost and active state are always read
        /// from the arena rather than held here.
        /// </summary>
        private struct OwnerRadarFrontierEntry
        {
            internal readonly int NodeId;
            internal readonly float Score;
            internal readonly int Sequence;
            internal OwnerRadarFrontierEntry(int nodeId, float score, int sequence)
            {
                NodeId = nodeId;
                Score = score;
                Sequence = sequence;
            }
        }
        private sealed partial class OwnerRadarFrontier
        {
            /// <summary>
            /// Shares the arena with the search, so every NodeId in its entries indexes into that
            /// same arena.
            /// </summary>
            private readonly OwnerRadarNodeArena arena;
            private readonly Vector3 goal;
            private readonly float heuristicWeight;
            private int nextSequence;
            private int activeCount;
            private int staleDiscardCount;
            private int lowerBoundHeapPopCount;
            private int lowerBoundStaleDiscardCount;
        }
        /// <summary>
        /// Flattens the metrics into one space-separated line of key=value pairs for the log.
        /// Floats use the 0.### pattern, which prints up to three decimals.
        /// </summary>
        private static string DescribeScanMetrics(RadarScanMetrics metrics)
        {
            // acceptedNodesPerSampleVoxel divides accepted frontier nodes by sample voxel calls
            // and prints "0" when there were no calls, avoiding a division by zero; for example,
            // 12 accepted over 8 calls prints 1.5. ownerVoxelBudgetLimit prints the
            // OwnerRadarMaximumVoxelCalls constant, not a measured value.
            return " rootRays=" + metrics.RootRays + " relayRays=" + metrics.RelayRays +
                " steeringRays=" + metrics.SteeringRays + " steeringNodes=" + metrics.SteeringNodes +
                " relayCones=" + metrics.RelayCones + " escapeRays=" + metrics.EscapeRays +
                " correctionRays=" + metrics.NormalCorrectionRays +
                " correctionEvents=" + metrics.NormalCorrections + " totalRays=" + metrics.TotalRays +
                " ownerLinkAttempted=" + metrics.OwnerLinkAttempted +
                " ownerLinkConnected=" + metrics.OwnerLinkConnected +
                " ownerBridgeRays=" + metrics.OwnerBridgeRays +
                " ownerBridgeNodes=" + metrics.OwnerBridgeNodes +
                " ownerAnchorSeeds=" + metrics.OwnerAnchorSeeds +
                " ownerTargetRays=" + metrics.OwnerTargetRays +
                " ownerTargetNodes=" + metrics.OwnerTargetNodes +
                " ownerCoarseRays=" + metrics.OwnerCoarseRays +
                " ownerRefinementRays=" + metrics.OwnerAdaptiveRefinementRays +
                " ownerDiscontinuities=" + metrics.OwnerAdaptiveDiscontinuities +
                " ownerHeapPops=" + metrics.OwnerHeapPops + " ownerArenaNodes=" + metrics.OwnerArenaNodes +
                " ownerOpenPeak=" + metrics.OwnerOpenPeak +
                " ownerExpansionSteps=" + metrics.OwnerExpansionSteps +
                " ownerSampleIntents=" + metrics.OwnerSampleIntents +
                " ownerSampleVoxelCalls=" + metrics.OwnerSampleVoxelCalls +
                " lazyPrimaryRays=" + metrics.OwnerLazyPrimaryRays +
                " lazyTangentRays=" + metrics.OwnerLazyTangentRays +
                " lazyVerticalRays=" + metrics.OwnerLazyVerticalRays +
                " legacyFallbackRays=" + metrics.OwnerLegacyFallbackRays +
                " legacyEscalations=" + metrics.OwnerLegacyEscalations +
                " nodesResolvedAtPrimary=" + metrics.OwnerNodesResolvedAtPrimary +
                " nodesResolvedAtTangent=" + metrics.OwnerNodesResolvedAtTangent +
                " ownerDirectionTierCascades=" + metrics.OwnerDirectionTierCascades +
                " ownerDirectionFallbackSuppressions=" + metrics.OwnerDirectionFallbackSuppressions +
                " ownerDirectionTierReactivations=" + metrics.OwnerDirectionTierReactivations +
                " acceptedNodesPerSampleVoxel=" +
                (metrics.OwnerSampleVoxelCalls > 0
                    ? ((float)metrics.OwnerFrontierAccepted / metrics.OwnerSampleVoxelCalls).ToCultureInvariantString("0.###")
                    : "0") +
                " ownerMovementVoxelCalls=" + metrics.OwnerMovementVoxelCalls +
                " radarTimedVoxelCalls=" + metrics.RadarTimedVoxelCalls +
                " radarTimedHitDecodes=" + metrics.RadarTimedHitDecodes +
                " radarVoxelCastDurationMs=" + metrics.RadarVoxelCastDurationMs.ToCultureInvariantString("0.###") +
                " radarHitDecodeDurationMs=" + metrics.RadarHitDecodeDurationMs.ToCultureInvariantString("0.###") +
                " radarNonVoxelDurationMs=" + metrics.RadarNonVoxelDurationMs.ToCultureInvariantString("0.###") +
                " ownerVoxelBudgetLimit=" + OwnerRadarMaximumVoxelCalls +
                " ownerVoxelUsed=" + metrics.OwnerVoxelCalls +
                " ownerVoxelPhysicalUsed=" + metrics.OwnerVoxelCalls +
                " ownerVoxelLogicalUsed=" + metrics.OwnerVoxelLogicalCalls +
                " ownerVoxelBudgetExhausted=" + metrics.OwnerVoxelBudgetExhausted +
                " ownerVoxelBudgetStops=" + metrics.OwnerVoxelBudgetStops +
                " ownerVoxelBudgetTerminations=" + metrics.OwnerVoxelBudgetTerminations +
                " ownerBodyClearanceProbes=" + metrics.OwnerBodyClearanceProbes +
                " ownerSpatialPrechecks=" + metrics.OwnerSpatialPrechecks +
                " ownerSpatialPreRejects=" + metrics.OwnerSpatialPreRejects +
                " ownerSpatialCommitRejects=" + metrics.OwnerSpatialCommitRejects +
                " ownerStaleHeapSkips=" + metrics.OwnerStaleHeapSkips +
                " frontierLowerBoundHeapPops=" + metrics.OwnerFrontierLowerBoundHeapPops +
                " frontierLowerBoundStaleSkips=" + metrics.OwnerFrontierLowerBoundStaleSkips +
                " ownerSpatialRejects=" + metrics.OwnerSpatialRejects +
                " ownerFrontierAccepted=" + metrics.OwnerFrontierAccepted +
                " ownerTargetClearProbes=" + metrics.OwnerTargetClearProbes +
                " targetSeedCandidates=" + metrics.TargetSeedCandidates +
                " meetingProbes=" + metrics.BidirectionalMeetingProbes +
                " meetingRevisionSkips=" + metrics.OwnerMeetingRevisionSkips +
                " meetingCellLookups=" + metrics.OwnerMeetingCellLookups +
                " meetingCellEarlyStops=" + metrics.OwnerMeetingCellEarlyStops +
                " meetingBucketCandidates=" + metrics.OwnerMeetingBucketCandidates +
                " meetingPairCandidates=" + metrics.OwnerMeetingPairCandidates +
                " meetingPairsQueued=" + metrics.OwnerMeetingPairsQueued +
                " meetingPairDedupSkips=" + metrics.OwnerMeetingPairDedupSkips +
                " meetingPairWidthDeferrals=" + metrics.OwnerMeetingPairWidthDeferrals +
                " meetingPairDeferrals=" + metrics.OwnerMeetingPairDeferrals +
                " meetingPairValidations=" + metrics.OwnerMeetingPairValidations +
                " meetingPairRejects=" + metrics.OwnerMeetingPairRejects +
                " meetingFallbackDrains=" + metrics.OwnerMeetingFallbackDrains +
                " meetingDistance=" + metrics.BidirectionalMeetingDistance.ToCultureInvariantString("0.###") +
                " bidirectionalDuplicateRejects=" + metrics.BidirectionalDuplicateRejects +
                " clearViewProbes=" + metrics.ClearViewProbes + " clearViewCandidates=" + metrics.ClearViewCandidates +
                " nodes=" + metrics.NodeCount + " maxDepth=" + metrics.MaxDepth +
                " contactRebinds=" + metrics.ContactRebinds +
                " rearEscapes=" + metrics.RearEscapes +
                " tangentLeaves=" + metrics.TangentLeaveEvents +
                " shortcutProbes=" + metrics.OwnerShortcutProbes +
                " shortcutAccepted=" + metrics.OwnerShortcutAccepted +
                " shortcutRemoved=" + metrics.OwnerShortcutRemoved +
                " routeCapacityRejects=" + metrics.RouteCapacityRejects +
                " explorationNoveltyRejects=" + metrics.ExplorationNoveltyRejects +
                " termination=" + (metrics.TerminationReason ?? "none") +
                " strategy=conditional-ladder-incremental-lower-bound-exact-meeting";
        }
        /// <summary>
        /// Chains segments from the origin through each route point in order. When the plan lacks a
        /// clear view, one more segment reaches the exterior point; the aim marker is always added
        /// last. With an empty route and no clear view, the result is a single segment from origin
        /// to exterior point.
        /// </summary>
        private static void ShowSelectedRoute(Vector3 origin, WeakEntryPlan plan)
        {
            Vector3 previousPoint = origin;
            for (int index = 0; index < plan.Route.Count; index++)
            {
                Vector3 point = plan.Route.Get(index);
                DTIODroneWeakEntryRadarVisualRuntime.AddSelectedSegment(previousPoint, point);
                previousPoint = point;
            }
            if (!plan.ClearView) DTIODroneWeakEntryRadarVisualRuntime.AddSelectedSegment(previousPoint, plan.ExteriorPoint);
            DTIODroneWeakEntryRadarVisualRuntime.AddSelectedAim(plan.AimPoint);
        }
        /// <summary>
        /// Remaining health is max damage minus damage, with damage clamped into 0..maxDamage and
        /// maxDamage forced to at least 1. For example, MaxDamage 500 with damage 620 gives 0,
        /// damage -5 gives 500, and MaxDamage 0 is treated as 1. A missing block yields 0.
        /// </summary>
        private static int ResolveRemainingHealth(BlockValue value)
        {
            Block block = value.Block;
            if (block == null) return 0;
            int maxDamage = Math.Max(1, block.MaxDamage);
            return Math.Max(0, maxDamage - Math.Max(0, Math.Min(maxDamage, value.damage)));
        }
        /// <summary>
        /// Compares squared lengths and includes the boundary, so a point exactly at the arrival
        /// distance counts as arrived.
        /// </summary>
        private static bool HasArrived(Vector3 current, Vector3 destination, float distance)
        {
            return (current - destination).sqrMagnitude <= distance * distance;
        }
        /// <summary>
        /// Move carries the destination and arrival distance. Hold and Recover below pass a zero
        /// destination and a zero arrival distance, because only the face point and reason apply to
        /// them.
        /// </summary>
        private static DTIOWeakEntryDirective Move(Vector3 destination, Vector3 facePoint, float arrivalDistance, string reason)
        {
            return new DTIOWeakEntryDirective(DTIOWeakEntryAction.Move, destination, facePoint, arrivalDistance, reason);
        }
        private static DTIOWeakEntryDirective Hold(Vector3 facePoint, string reason)
        {
            return new DTIOWeakEntryDirective(DTIOWeakEntryAction.Hold, Vector3.zero, facePoint, 0f, reason);
        }
        private static DTIOWeakEntryDirective Recover(Vector3 facePoint, string reason)
        {
            return new DTIOWeakEntryDirective(DTIOWeakEntryAction.Recover, Vector3.zero, facePoint, 0f, reason);
        }
        /// <summary>
        /// Prefixes every message with a fixed session tag before handing it to DTIOLog.Radar under
        /// the given phase.
        /// </summary>
        private static void Log(string phase, string message)
        {
            DTIOLog.Radar(phase, "session=DTIO-RADAR-GROUP-SMOKE-1.2.16-20260806 " + message);
        }
        /// <summary>
        /// Throttles per phase:key token. A message is dropped while Time.time is still before that
        /// token's deadline; otherwise the deadline moves to now plus interval and the message is
        /// logged. For example, with interval 5, a call at t=10 logs and sets 15, a call at t=12 is
        /// dropped, and a call at t=15 logs again. Dropped calls do not push the deadline back.
        /// </summary>
        private static void LogThrottled(string phase, string key, string message, float interval)
        {
            string token = phase + ":" + key;
            float until;
            if (NextLogAt.TryGetValue(token, out until) && Time.time < until) return;
            NextLogAt[token] = Time.time + interval;
            Log(phase, message);
        }
        /// <summary>
        /// Static collections keep radar state for the life of the process, across scans and
        /// drones, keyed by int ids, long keys or strings.
        /// </summary>
        private static readonly Dictionary<int, WeakEntryPlan> Plans = new Dictionary<int, WeakEntryPlan>();
        private static readonly System.Collections.Generic.Dictionary<long, SharedTacticalSet> SharedTacticalResults =
            new System.Collections.Generic.Dictionary<long, SharedTacticalSet>();
        private static readonly System.Collections.Generic.Dictionary<int, SharedAttemptState> SharedAttemptsByDrone =
            new System.Collections.Generic.Dictionary<int, SharedAttemptState>();
        private static readonly Dictionary<int, float> NextScanAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextOwnerScanAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> ScanRoundRobinCursor = new Dictionary<int, int>();
        private static readonly Dictionary<int, float> ScanRequestAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, int> ScanRequestOwner = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> ScanRequestTarget = new Dictionary<int, int>();
        private static readonly System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<PublicCorridorCache>> PublicCorridors =
            new System.Collections.Generic.Dictionary<int, System.Collections.Generic.List<PublicCorridorCache>>();
        private static readonly System.Collections.Generic.HashSet<long> PublicAttemptedResults = new System.Collections.Generic.HashSet<long>();
        private static readonly System.Collections.Generic.HashSet<long> CompletedInitialPreflightPairs = new System.Collections.Generic.HashSet<long>();
        private static readonly System.Collections.Generic.HashSet<long> CompletedConnectionRecoveryPairs = new System.Collections.Generic.HashSet<long>();
        private static readonly Dictionary<int, int> InitialPreflightHoldTargetByDrone = new Dictionary<int, int>();
        /// <summary>
        /// SecondaryScans and ExplorationSessions hold the per-key values defined at the top of
        /// this file. Sessions are stored by reference, so changes to a session's list and hop
        /// count are visible through the dictionary.
        /// </summary>
        private static readonly Dictionary<int, SecondaryScanState> SecondaryScans = new Dictionary<int, SecondaryScanState>();
        private static readonly Dictionary<int, ExplorationSession> ExplorationSessions = new Dictionary<int, ExplorationSession>();
        private static readonly Dictionary<string, FallbackBlockShotState> FallbackBlockShots = new Dictionary<string, FallbackBlockShotState>();
        /// <summary>
        /// Deadlines read and written by LogThrottled, one per phase:key token; entries are
        /// overwritten in place and never removed there.
        /// </summary>
        private static readonly Dictionary<string, float> NextLogAt = new Dictionary<string, float>();
    }
}
