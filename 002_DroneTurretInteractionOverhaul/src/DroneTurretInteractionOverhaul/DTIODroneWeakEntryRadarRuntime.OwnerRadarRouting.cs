/*
 * Searches for a relay route the drone can fly along to reach a point from which it can fire at a
 * target. One approach grows a drone-side and a target-side node arena and joins them at meeting
 * pairs. Each node's candidates come from the opposite arena's meeting index, are ranked by a cost
 * lower bound and are queued. Pairs are then dequeued one at a time against the frontier bounds,
 * or drained all at once as a fallback. A single-tree best-first search is the other approach,
 * building owner-side routes whose results can be joined end to end. Counters and the voxel budget
 * live in one RadarScanMetrics passed by ref, so every check in a scan draws on the same budget.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        /// <summary>
        /// Queues meeting pairs for one node against the opposite arena. When there are more
        /// candidates than maximumPairs, only the maximumPairs lowest lower bounds are kept. Every
        /// skipped or trimmed candidate is counted as a width deferral.
        /// </summary>
        private static void QueueOwnerRadarMeetingPairs(
            OwnerRadarNodeArena nodeArena, int nodeId, bool nodeFromDrone,
            OwnerRadarNodeArena oppositeArena, OwnerRadarMeetingIndex oppositeMeetings,
            OwnerRadarMeetingPairQueue meetingPairs, List<int> candidates,
            List<OwnerRadarMeetingCellCandidate> cells,
            List<OwnerRadarMeetingPairCandidate> ranked, int maximumPairs, bool forceAll,
            ref RadarScanMetrics metrics)
        {
            // Unless forceAll is set, the probe only runs when the arena's TryBeginMeetingProbe
            // accepts this node for the opposite index's current revision. Otherwise a revision
            // skip is counted and nothing is queued.
            if (!forceAll && !nodeArena.TryBeginMeetingProbe(
                    nodeId, oppositeMeetings.Revision))
            {
                metrics.OwnerMeetingRevisionSkips++;
                return;
            }
            OwnerRadarArenaNode node = nodeArena.Get(nodeId);
            oppositeMeetings.CollectCandidates(
                node.Point, OwnerRadarMeetingDistance, candidates, cells, ref metrics);
            // When the cap covers every candidate, no ranking is needed. The drain path passes
            // int.MaxValue and so always takes this branch.
            if (maximumPairs >= candidates.Count)
            {
                for (int i = 0; i < candidates.Count; i++)
                    EnqueueOwnerRadarMeetingPair(nodeId, nodeFromDrone, candidates[i],
                        meetingPairs, ref metrics);
                return;
            }
            // ranked is a caller-owned scratch list, so it is cleared before use. It is then kept
            // sorted ascending by lower bound with at most maximumPairs entries.
            ranked.Clear();
            for (int i = 0; i < candidates.Count; i++)
            {
                int oppositeId = candidates[i];
                OwnerRadarArenaNode opposite = oppositeArena.Get(oppositeId);
                int droneId = nodeFromDrone ? nodeId : oppositeId;
                int targetId = nodeFromDrone ? oppositeId : nodeId;
                // Lower bound is the drone-side cost plus the straight gap plus the target-side
                // cost. Both branches sum the same terms, only ordered drone side first.
                float lowerBound = nodeFromDrone
                    ? node.Cost + Vector3.Distance(node.Point, opposite.Point) + opposite.Cost
                    : opposite.Cost + Vector3.Distance(opposite.Point, node.Point) + node.Cost;
                var candidate = new OwnerRadarMeetingPairCandidate(droneId, targetId, lowerBound);
                int insertion = ranked.Count;
                // Insertion sort from the tail. The strict comparison keeps an equal-scoring
                // earlier candidate ahead of a later one.
                while (insertion > 0 && ranked[insertion - 1].Score > lowerBound)
                    insertion--;
                // Example with maximumPairs 2 and ranked [3,5]: a bound of 6 lands at index 2 and
                // is skipped here. A bound of 4 is inserted at index 1, giving [3,4,5], and the
                // check below trims the 5.
                if (insertion >= maximumPairs && ranked.Count >= maximumPairs)
                {
                    metrics.OwnerMeetingPairWidthDeferrals++;
                    continue;
                }
                if (insertion < ranked.Count)
                    ranked.Insert(insertion, candidate);
                else
                    ranked.Add(candidate);
                // Insertion can push the list one past the cap, so the largest entry is dropped
                // and counted.
                if (ranked.Count > maximumPairs)
                {
                    ranked.RemoveAt(ranked.Count - 1);
                    metrics.OwnerMeetingPairWidthDeferrals++;
                }
            }
            // Kept pairs are offered cheapest first. A false TryEnqueue is counted as a dedup skip
            // rather than an error.
            for (int i = 0; i < ranked.Count; i++)
                if (meetingPairs.TryEnqueue(ranked[i].DroneNodeId, ranked[i].TargetNodeId))
                    metrics.OwnerMeetingPairsQueued++;
                else
                    metrics.OwnerMeetingPairDedupSkips++;
        }
        /// <summary>
        /// Orients the pair so the drone-arena node id always comes first, whichever side the
        /// probing node came from.
        /// </summary>
        private static void EnqueueOwnerRadarMeetingPair(
            int nodeId, bool nodeFromDrone, int oppositeId,
            OwnerRadarMeetingPairQueue meetingPairs, ref RadarScanMetrics metrics)
        {
            bool queued = nodeFromDrone ? meetingPairs.TryEnqueue(nodeId, oppositeId)
                : meetingPairs.TryEnqueue(oppositeId, nodeId);
            if (queued)
                metrics.OwnerMeetingPairsQueued++;
            else
                metrics.OwnerMeetingPairDedupSkips++;
        }
        /// <summary>
        /// Tries at most one queued pair per call. The pair is taken only when the queue's best
        /// score does not exceed the smallest lower bound still open on either frontier.
        /// </summary>
        private static bool TryConnectCompetitiveMeetingPair(
            EntityDrone drone, EntityAlive target, DroneWeapons.Weapon weapon, World world,
            OwnerRadarNodeArena droneArena, OwnerRadarNodeArena targetArena,
            OwnerRadarFrontier droneOpen, OwnerRadarFrontier targetOpen,
            OwnerRadarMeetingPairQueue meetingPairs, ref RadarScanMetrics metrics,
            out RelayRoute route, out Vector3 viewPoint)
        {
            route = default(RelayRoute);
            viewPoint = Vector3.zero;
            if (meetingPairs.Count == 0) return false;
            // The two frontiers' heap pop and stale discard counters are drained into metrics on
            // every call, before the deferral test, so they are not lost when the call defers.
            float frontierBound = Mathf.Min(
                droneOpen.MinimumLowerBound, targetOpen.MinimumLowerBound);
            metrics.OwnerFrontierLowerBoundHeapPops +=
                droneOpen.ConsumeLowerBoundHeapPopCount()
                + targetOpen.ConsumeLowerBoundHeapPopCount();
            metrics.OwnerFrontierLowerBoundStaleSkips +=
                droneOpen.ConsumeLowerBoundStaleDiscardCount()
                + targetOpen.ConsumeLowerBoundStaleDiscardCount();
            // The 0.0001 margin lets a pair whose score equals the frontier bound up to float
            // rounding proceed instead of deferring.
            if (meetingPairs.MinimumScore > frontierBound + 0.0001f)
            {
                metrics.OwnerMeetingPairDeferrals++;
                return false;
            }
            OwnerRadarMeetingPair pair;
            // A pair that fails validation is consumed, not requeued, and is counted as a reject.
            if (!meetingPairs.TryDequeue(out pair)) return false;
            metrics.OwnerMeetingPairValidations++;
            if (TryConnectBidirectionalFrontier(
                drone, target, weapon, world,
                droneArena, pair.DroneNodeId, targetArena, pair.TargetNodeId,
                pair.DistanceSquared, ref metrics, out route, out viewPoint))
                return true;
            metrics.OwnerMeetingPairRejects++;
            return false;
        }
        /// <summary>
        /// Fallback that drops the width cap and the revision gate. Every active drone node
        /// re-collects candidates from the target meeting index. Queued pairs are then tested in
        /// queue order until one connects, the queue empties or the voxel budget runs out.
        /// </summary>
        private static bool TryDrainOwnerRadarMeetingPairs(
            EntityDrone drone, EntityAlive target, DroneWeapons.Weapon weapon, World world,
            OwnerRadarNodeArena droneArena, OwnerRadarNodeArena targetArena,
            OwnerRadarMeetingIndex targetMeetings, OwnerRadarMeetingPairQueue meetingPairs,
            List<int> candidates, List<OwnerRadarMeetingCellCandidate> cells,
            List<OwnerRadarMeetingPairCandidate> ranked, ref RadarScanMetrics metrics,
            out RelayRoute route, out Vector3 viewPoint)
        {
            route = default(RelayRoute);
            viewPoint = Vector3.zero;
            // Only drone-arena nodes are probed here, against targetMeetings; target nodes are
            // never probed against drone meetings in this pass.
            for (int i = 0; i < droneArena.Count; i++)
                if (droneArena.IsActive(i))
                    QueueOwnerRadarMeetingPairs(
                        droneArena, i, true, targetArena, targetMeetings, meetingPairs,
                        candidates, cells, ranked, int.MaxValue, true, ref metrics);
            OwnerRadarMeetingPair pair;
            // The budget check comes first, so an exhausted budget stops the loop without
            // dequeuing another pair.
            while (!metrics.OwnerVoxelBudgetExhausted && meetingPairs.TryDequeue(out pair))
            {
                metrics.OwnerMeetingPairValidations++;
                metrics.OwnerMeetingFallbackDrains++;
                if (TryConnectBidirectionalFrontier(
                    drone, target, weapon, world, droneArena, pair.DroneNodeId,
                    targetArena, pair.TargetNodeId, pair.DistanceSquared,
                    ref metrics, out route, out viewPoint))
                    return true;
                metrics.OwnerMeetingPairRejects++;
            }
            return false;
        }
        /// <summary>
        /// Validates one meeting pair in three stages. First the straight segment between the two
        /// nodes must be clear. Then the two root paths must compose into a route, simplified when
        /// possible. Finally the fire corridor from the target-side root to the target's chest must
        /// be Clear.
        /// </summary>
        private static bool TryConnectBidirectionalFrontier(
            EntityDrone drone, EntityAlive target, DroneWeapons.Weapon weapon, World world,
            OwnerRadarNodeArena droneArena, int droneNodeId,
            OwnerRadarNodeArena targetArena, int targetNodeId, float nearestDistanceSquared,
            ref RadarScanMetrics metrics, out RelayRoute route, out Vector3 viewPoint)
        {
            route = default(RelayRoute);
            viewPoint = Vector3.zero;
            metrics.BidirectionalMeetingProbes++;
            OwnerRadarArenaNode droneNode = droneArena.Get(droneNodeId);
            OwnerRadarArenaNode targetNode = targetArena.Get(targetNodeId);
            // The body-clearance test here is the only stage that spends voxel budget before the
            // route is composed.
            bool bodyConnected = IsOwnerRadarMovementSegmentClear(
                world, droneNode.Point, targetNode.Point, ref metrics);
            // If this probe exhausted the budget, the result is returned without recording the
            // visual probe.
            if (metrics.OwnerVoxelBudgetExhausted) return false;
            DTIODroneWeakEntryRadarVisualRuntime.AddMeetingProbe(
                droneNode.Point, targetNode.Point, bodyConnected);
            if (!bodyConnected || !TryComposeBidirectionalRoute(
                    drone.position, droneArena, droneNodeId,
                    targetArena, targetNodeId, out route, out viewPoint))
                return false;
            // A failed simplification leaves the composed route unchanged rather than rejecting
            // the pair.
            RelayRoute simplified;
            if (TrySimplifyBidirectionalRoute(
                    world, drone.position, route, out simplified, ref metrics))
                route = simplified;
            metrics.OwnerTargetClearProbes++;
            // viewPoint is the target arena's root point, so the corridor is evaluated from there
            // and not from the meeting node. On failure both outputs are reset so a caller never
            // sees a half-built result.
            DTIODroneFireCorridorResult corridor;
            if (!DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(
                    drone, weapon, target, viewPoint, target.getChestPosition(), out corridor)
                || corridor.State != DTIODroneFireCorridorState.Clear)
            {
                route = default(RelayRoute);
                viewPoint = Vector3.zero;
                return false;
            }
            // Records the straight distance between the meeting nodes, derived from the squared
            // distance stored with the pair.
            metrics.BidirectionalMeetingDistance =
                Mathf.Sqrt(nearestDistanceSquared);
            return true;
        }
        /// <summary>
        /// Joins the two root-to-node paths into one route that starts at dronePosition, runs out
        /// along the drone tree, crosses the meeting and then walks the target tree back to its
        /// root.
        /// </summary>
        private static bool TryComposeBidirectionalRoute(
            Vector3 dronePosition, OwnerRadarNodeArena droneArena, int droneNodeId,
            OwnerRadarNodeArena targetArena, int targetNodeId,
            out RelayRoute result, out Vector3 viewPoint)
        {
            result = default(RelayRoute);
            var droneNodes = new List<int>();
            var targetNodes = new List<int>();
            // Example: drone path [R,a,b] and target path [T,c,d] give the route a,b,d,c,T, with
            // viewPoint T.
            droneArena.BuildRootToNodePath(droneNodeId, droneNodes);
            targetArena.BuildRootToNodePath(targetNodeId, targetNodes);
            if (droneNodes.Count == 0 || targetNodes.Count == 0)
            {
                viewPoint = Vector3.zero;
                return false;
            }
            // The target root is both the last route point and the view point used for the fire
            // corridor check.
            viewPoint = targetArena.Get(targetNodes[0]).Point;
            // Index 0 of the drone path is never appended; the route's implicit start is
            // dronePosition.
            for (int i = 1; i < droneNodes.Count; i++)
                if (!TryAppendDistinctRoutePoint(
                        ref result, dronePosition, droneArena.Get(droneNodes[i]).Point))
                    return false;
            // The target path is walked in reverse and includes index 0, so the route ends on the
            // target root.
            for (int i = targetNodes.Count - 1; i >= 0; i--)
                if (!TryAppendDistinctRoutePoint(
                        ref result, dronePosition, targetArena.Get(targetNodes[i]).Point))
                    return false;
            return result.Count > 0;
        }
        /// <summary>
        /// Appends a point unless it lies within 0.1 units of the route's tail, or of origin while
        /// the route is empty. A dropped near-duplicate still counts as success; only a failed
        /// AppendRoutePoint returns false.
        /// </summary>
        private static bool TryAppendDistinctRoutePoint(
            ref RelayRoute route, Vector3 origin, Vector3 point)
        {
            Vector3 tail = route.Count > 0 ? route.Last : origin;
            // 0.01 is the squared form of a 0.1 unit threshold.
            if ((tail - point).sqrMagnitude <= 0.01f) return true;
            RelayRoute appended;
            if (!AppendRoutePoint(route, origin, point, out appended)) return false;
            route = appended;
            return true;
        }
        /// <summary>
        /// Greedy line-of-sight shortcutting from origin. Each point is tested from the last kept
        /// anchor. When a segment is blocked, the point just before it becomes the new anchor, and
        /// the final point is always appended.
        /// </summary>
        private static bool TrySimplifyBidirectionalRoute(
            World world, Vector3 origin, RelayRoute input,
            out RelayRoute output, ref RadarScanMetrics metrics)
        {
            output = input;
            // A null world or a route of one point is returned as is. The result is true only when
            // the route is non-empty.
            if (world == null || input.Count <= 1)
                return input.Count > 0;
            var route = default(RelayRoute);
            Vector3 accepted = origin;
            int acceptedSource = -1;
            // Example with input [A,B,C,D]: origin to B is clear, so A is skipped. Origin to C is
            // blocked, so B is kept. B to D is clear, and D is added as the final point. The
            // output is [B,D], with 2 counted as removed.
            for (int source = 1; source < input.Count; source++)
            {
                Vector3 next = input.Get(source);
                metrics.OwnerShortcutProbes++;
                bool clear = IsOwnerRadarMovementSegmentClear(
                    world, accepted, next, ref metrics);
                // Running out of budget mid-pass returns the unsimplified input as a success, so a
                // partial shortcut is never used.
                if (metrics.OwnerVoxelBudgetExhausted)
                {
                    output = input;
                    return true;
                }
                DTIODroneWeakEntryRadarVisualRuntime.AddShortcutProbe(
                    accepted, next, clear);
                if (clear)
                {
                    metrics.OwnerShortcutAccepted++;
                    continue;
                }
                // When the point just before the blocked one is already the anchor, nothing new
                // can be kept. The loop moves on, testing the next point from the same anchor.
                int previousSource = source - 1;
                if (previousSource <= acceptedSource) continue;
                if (!TryAppendDistinctRoutePoint(
                        ref route, origin, input.Get(previousSource)))
                    return false;
                accepted = input.Get(previousSource);
                acceptedSource = previousSource;
            }
            // The last input point is appended unless it already became the anchor. This ensures
            // the route still ends where the input did.
            int finalSource = input.Count - 1;
            if (acceptedSource != finalSource
                && !TryAppendDistinctRoutePoint(
                    ref route, origin, input.Get(finalSource)))
                return false;
            if (route.Count <= 0) return false;
            // Math.Max guards the counter against a simplified route that is not shorter than its
            // input.
            metrics.OwnerShortcutRemoved += Math.Max(0, input.Count - route.Count);
            output = route;
            return true;
        }
        /// <summary>
        /// Adds a child under parentId only when the point passes several checks, and returns its
        /// new id through resultId. The point must lie inside the owner's combat activity box and
        /// outside RelayAncestorExclusion of the tree's root. It must not be near existing nodes as
        /// judged by ContainsNear, and the segment from the parent must be clear.
        /// </summary>
        private static bool TryAppendBidirectionalRadarPoint(
            EntityPlayer owner, World world, OwnerRadarNodeArena arena, int parentId,
            Vector3 point, Vector3 incomingDirection, Vector3 surfaceNormal,
            out int resultId, ref RadarScanMetrics metrics)
        {
            resultId = -1;
            if (world == null) return false;
            OwnerRadarArenaNode parent = arena.Get(parentId);
            Vector3 origin = arena.Get(parent.RootId).Point;
            // The checks are short-circuited, so the voxel-spending segment test only runs after
            // the cheaper distance and containment checks pass.
            if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, point)
                || (point - origin).sqrMagnitude < RelayAncestorExclusion * RelayAncestorExclusion
                || arena.ContainsNear(parentId, point, RelayAncestorExclusion)
                || !IsOwnerRadarMovementSegmentClear(
                    world, parent.Point, point, ref metrics))
                return false;
            resultId = arena.AddChild(parentId, point, incomingDirection, surfaceNormal);
            return true;
        }
        /// <summary>
        /// Tests whether the drone body can move from start to destination. Each call counts a
        /// clearance probe, and each ray cast draws one call from the shared voxel budget.
        /// </summary>
        private static bool IsOwnerRadarMovementSegmentClear(
            World world, Vector3 start, Vector3 destination, ref RadarScanMetrics metrics)
        {
            metrics.OwnerBodyClearanceProbes++;
            // Body clearance is checked only at the destination, not at the start or along the
            // way.
            if (world == null
                || !DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(destination))
                return false;
            Vector3 delta = destination - start;
            // Segments shorter than about 0.03 units (0.001 squared) pass without a ray cast or
            // any budget spent.
            if (delta.sqrMagnitude <= 0.001f) return true;
            if (!TryConsumeOwnerRadarVoxelCall(ref metrics)) return false;
            metrics.OwnerMovementVoxelCalls++;
            RadarHit hit;
            // The cast stops 0.08 short of the destination, with a minimum length of 0.05. A 2.0
            // unit segment casts 1.92; a 0.1 unit segment casts 0.05.
            return !TryCastFirstVoxel(
                world, start, delta.normalized,
                Mathf.Max(0.05f, delta.magnitude - 0.08f), out hit);
        }
        /// <summary>
        /// Best-first search from origin toward goal. It returns the first route whose tail has a
        /// clear straight segment to goal, or false after OwnerRadarMaximumNodes expansions or when
        /// the open list empties.
        /// </summary>
        private static bool TryBuildOwnerRadarRoute(
            EntityPlayer owner, World world, Vector3 origin, Vector3 goal,
            ref RadarScanMetrics metrics, out RelayRoute route)
        {
            route = default(RelayRoute);
            var open = new List<OwnerRadarSearchNode>();
            var visited = new List<Vector3>();
            var directions = new List<Vector3>();
            RelayRoute root = RelayRoute.Create(origin, origin);
            open.Add(new OwnerRadarSearchNode(origin, root, Vector3.zero, Vector3.zero));
            visited.Add(origin);
            int expansions = 0;
            // open and visited are plain lists. Both the best-node pick and the visited check are
            // linear scans over everything added so far.
            while (open.Count > 0 && expansions < OwnerRadarMaximumNodes)
            {
                // Scores each open node by route length so far plus straight distance to goal, and
                // expands the lowest first.
                int best = FindOwnerRadarSearchNode(open, goal);
                OwnerRadarSearchNode node = open[best];
                open.RemoveAt(best);
                expansions++;
                metrics.OwnerBridgeNodes++;
                metrics.NodeCount++;
                metrics.MaxDepth = Math.Max(metrics.MaxDepth, node.Route.Count);
                RelayRoute directRoute;
                // Uses IsMovementSegmentClear rather than the owner variant above, so this direct
                // goal test is not counted as an owner body-clearance probe.
                if (IsMovementSegmentClear(world, node.Point, goal)
                    && AppendRoutePoint(node.Route, node.Point, goal, out directRoute))
                {
                    route = directRoute;
                    return true;
                }
                Vector3 toGoal = goal - node.Point;
                // A node already at the goal returns its own route without adding a goal point.
                if (toGoal.sqrMagnitude <= 0.001f)
                {
                    route = node.Route;
                    return true;
                }
                Vector3 goalDirection = toGoal.normalized;
                RadarHit directionalHit;
                bool directionalHitValid = TryCastFirstVoxel(
                    world, node.Point, goalDirection,
                    Mathf.Min(RadarRange, toGoal.magnitude), out directionalHit);
                // When the ray toward the goal hits an entity first, the node is abandoned without
                // expanding any children.
                if (directionalHitValid && directionalHit.EntityHit) continue;
                Vector3 surfaceNormal = directionalHitValid
                    ? ResolveSurfaceNormal(directionalHit.SurfaceNormal, goalDirection)
                    : node.SurfaceNormal;
                // The hit surface's normal, or the parent's inherited normal when nothing was hit,
                // steers which side directions are tried.
                BuildOwnerRadarDirections(
                    goalDirection, surfaceNormal, node.IncomingDirection, directions);
                for (int i = 0; i < directions.Count; i++)
                {
                    Vector3 direction = directions[i];
                    metrics.OwnerBridgeRays++;
                    RadarHit hit;
                    bool valid = TryCastFirstVoxel(
                        world, node.Point, direction, RadarRange, out hit);
                    DTIODroneWeakEntryRadarVisualRuntime.AddChildRay(
                        node.Point, valid ? hit.Point : node.Point + direction * RadarRange,
                        valid);
                    if (valid && hit.EntityHit) continue;
                    // The step is three quarters of the free distance left after subtracting
                    // OwnerRadarSurfaceClearance, capped at OwnerRadarStep. A free distance of 2
                    // gives 1.5 unless OwnerRadarStep is smaller.
                    float distance = valid ? Mathf.Max(0, hit.Distance - OwnerRadarSurfaceClearance) : RadarRange;
                    float step = Mathf.Min(OwnerRadarStep, distance * 0.75f);
                    // A ray that hits nothing steps up to OwnerRadarStep, but no farther than the
                    // remaining distance to goal, whatever its direction.
                    if (!valid) step = Mathf.Min(OwnerRadarStep, toGoal.magnitude);
                    if (step < OwnerRadarMinimumAdvance) continue;
                    Vector3 point = node.Point + direction * step;
                    RelayRoute childRoute;
                    // Children within RelayAncestorExclusion of any point already visited are
                    // rejected before TryAppendTangentPoint is tried.
                    if (!TryAppendOwnerRadarPoint(owner, world, origin,
                            node.Point, node.Route, visited, point, out childRoute, ref metrics))
                        continue;
                    visited.Add(point);
                    // Each child records its direction as the next incoming direction. It takes
                    // the normal of the surface its ray hit, or the parent's resolved normal on a
                    // miss.
                    open.Add(new OwnerRadarSearchNode(point, childRoute, direction,
                        valid && !hit.EntityHit
                            ? ResolveSurfaceNormal(hit.SurfaceNormal, direction)
                            : surfaceNormal));
                }
            }
            return false;
        }
        /// <summary>
        /// Same best-first expansion as the owner bridge search, steered toward the target's chest.
        /// It succeeds at the first expanded node within weapon range whose fire corridor to the
        /// chest is Clear, returning that node's route and point.
        /// </summary>
        private static bool TryBuildOwnerTargetRoute(
            EntityDrone drone, EntityPlayer owner, EntityAlive target,
            DroneWeapons.Weapon weapon, World world, Vector3 origin,
            ref RadarScanMetrics metrics, out RelayRoute route, out Vector3 viewPoint)
        {
            route = default(RelayRoute);
            viewPoint = Vector3.zero;
            var open = new List<OwnerRadarSearchNode>();
            var visited = new List<Vector3>();
            var directions = new List<Vector3>();
            RelayRoute root = RelayRoute.Create(origin, origin);
            open.Add(new OwnerRadarSearchNode(origin, root, Vector3.zero, Vector3.zero));
            visited.Add(origin);
            Vector3 chest = target.getChestPosition();
            int expansions = 0;
            // Each expansion is counted under the owner target metrics rather than the bridge
            // metrics.
            while (open.Count > 0 && expansions < OwnerRadarMaximumNodes)
            {
                int best = FindOwnerRadarSearchNode(open, chest);
                OwnerRadarSearchNode node = open[best];
                open.RemoveAt(best);
                expansions++;
                metrics.OwnerTargetNodes++;
                metrics.NodeCount++;
                metrics.MaxDepth = Math.Max(metrics.MaxDepth, node.Route.Count);
                Vector3 toTarget = chest - node.Point;
                float distance = toTarget.magnitude;
                // Range is floored at 0.1, so a weapon with zero or negative range still tests
                // nodes right at the chest.
                if (distance <= Mathf.Max(0.1f, weapon.Range))
                {
                    metrics.OwnerTargetClearProbes++;
                    DTIODroneFireCorridorResult corridor;
                    if (DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(
                            drone, weapon, target, node.Point, chest, out corridor)
                        && corridor.State == DTIODroneFireCorridorState.Clear)
                    {
                        route = node.Route;
                        viewPoint = node.Point;
                        return true;
                    }
                }
                // Unlike the bridge search, a node at the chest whose corridor failed is skipped
                // instead of returned.
                if (distance <= 0.001f) continue;
                Vector3 goalDirection = toTarget / distance;
                RadarHit directionalHit;
                bool directionalHitValid = TryCastFirstVoxel(
                    world, node.Point, goalDirection,
                    Mathf.Min(RadarRange, distance), out directionalHit);
                if (directionalHitValid && directionalHit.EntityHit) continue;
                Vector3 surfaceNormal = directionalHitValid
                    ? ResolveSurfaceNormal(directionalHit.SurfaceNormal, goalDirection)
                    : node.SurfaceNormal;
                BuildOwnerRadarDirections(
                    goalDirection, surfaceNormal, node.IncomingDirection, directions);
                for (int i = 0; i < directions.Count; i++)
                {
                    Vector3 direction = directions[i];
                    metrics.OwnerTargetRays++;
                    RadarHit hit;
                    bool valid = TryCastFirstVoxel(
                        world, node.Point, direction, RadarRange, out hit);
                    DTIODroneWeakEntryRadarVisualRuntime.AddChildRay(
                        node.Point, valid ? hit.Point : node.Point + direction * RadarRange,
                        valid);
                    if (valid && hit.EntityHit) continue;
                    float rayDistance = valid ? Mathf.Max(0, hit.Distance - OwnerRadarSurfaceClearance) : RadarRange;
                    float step = Mathf.Min(OwnerRadarStep, rayDistance * 0.75f);
                    if (!valid) step = Mathf.Min(OwnerRadarStep, distance);
                    if (step < OwnerRadarMinimumAdvance) continue;
                    Vector3 point = node.Point + direction * step;
                    RelayRoute childRoute;
                    if (!TryAppendOwnerRadarPoint(owner, world, origin,
                            node.Point, node.Route, visited, point, out childRoute, ref metrics))
                        continue;
                    visited.Add(point);
                    open.Add(new OwnerRadarSearchNode(point, childRoute, direction,
                        valid && !hit.EntityHit
                            ? ResolveSurfaceNormal(hit.SurfaceNormal, direction)
                            : surfaceNormal));
                }
            }
            return false;
        }
        /// <summary>
        /// Joins a route out to the owner and a route from the owner, both starting at
        /// dronePosition. Example: drone route [O,a,b] and target route [O,c,T] give a,O,c,T. The
        /// drone route's last point is dropped and the rest reversed, and the target route's first
        /// point is skipped.
        /// </summary>
        private static bool TryComposeOwnerLinkedRoute(Vector3 dronePosition,
            RelayRoute ownerDroneRoute, RelayRoute ownerTargetRoute, out RelayRoute result)
        {
            result = default(RelayRoute);
            // Starting at Count-2 leaves out the final point of ownerDroneRoute.
            for (int i = ownerDroneRoute.Count - 2; i >= 0; i--)
            {
                RelayRoute next;
                if (!AppendRoutePoint(result, dronePosition, ownerDroneRoute.Get(i), out next))
                    return false;
                result = next;
            }
            // AppendRoutePoint is used directly here, so unlike TryAppendDistinctRoutePoint it
            // does not drop near-duplicate points.
            for (int i = 1; i < ownerTargetRoute.Count; i++)
            {
                RelayRoute next;
                if (!AppendRoutePoint(result, dronePosition, ownerTargetRoute.Get(i), out next))
                    return false;
                result = next;
            }
            // When both loops added nothing, the target route's first point is used so a non-empty
            // target route still yields a route.
            if (result.Count == 0 && ownerTargetRoute.Count > 0)
            {
                RelayRoute next;
                if (!AppendRoutePoint(result, dronePosition, ownerTargetRoute.Get(0), out next))
                    return false;
                result = next;
            }
            return result.Count > 0;
        }
        /// <summary>
        /// Rejects points already near a visited point before attempting the tangent append.
        /// Otherwise result is whatever TryAppendTangentPoint produced. On a visited hit, result
        /// stays equal to the input route.
        /// </summary>
        private static bool TryAppendOwnerRadarPoint(EntityPlayer owner, World world,
            Vector3 origin, Vector3 parentPoint,
            RelayRoute route, List<Vector3> visited, Vector3 point,
            out RelayRoute result, ref RadarScanMetrics metrics)
        {
            result = route;
            if (IsOwnerRadarPointKnown(visited, point)
                || !TryAppendTangentPoint(owner, world, origin, parentPoint, route, point,
                    out result, ref metrics))
                return false;
            return true;
        }
        /// <summary>
        /// Continues the route from its last point, or from origin while it is empty.
        /// </summary>
        private static bool AppendRoutePoint(
            RelayRoute route, Vector3 origin, Vector3 point, out RelayRoute result)
        {
            Vector3 previous = route.Count > 0 ? route.Last : origin;
            return route.TryAppend(previous, point, out result);
        }
        private static bool IsOwnerRadarPointKnown(List<Vector3> visited, Vector3 point)
        {
            return IsOwnerRadarPointKnown(visited, point, RelayAncestorExclusion);
        }
        /// <summary>
        /// Uses a strict squared-distance comparison, so a point exactly exclusionDistance away is
        /// not treated as known.
        /// </summary>
        private static bool IsOwnerRadarPointKnown(
            List<Vector3> visited, Vector3 point, float exclusionDistance)
        {
            float minimumDistanceSquared = exclusionDistance * exclusionDistance;
            for (int i = 0; i < visited.Count; i++)
                if ((visited[i] - point).sqrMagnitude < minimumDistanceSquared)
                    return true;
            return false;
        }
        /// <summary>
        /// Returns the index of the lowest path-plus-straight-line score, with ties going to the
        /// earliest entry. An empty list returns 0, so callers check open.Count first.
        /// </summary>
        private static int FindOwnerRadarSearchNode(
            List<OwnerRadarSearchNode> open, Vector3 goal)
        {
            int best = 0;
            float bestScore = float.MaxValue;
            for (int i = 0; i < open.Count; i++)
            {
                OwnerRadarSearchNode node = open[i];
                float score = node.Route.TotalDistance
                    + Vector3.Distance(node.Point, goal);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }
            return best;
        }
        /// <summary>
        /// Builds an ordered list of directions in tiers. The goal direction is in [0,primaryEnd),
        /// the surface tangent and both laterals in [primaryEnd,tangentEnd), up and down in
        /// [tangentEnd,verticalEnd), then the original direction set.
        /// </summary>
        private static void BuildOwnerRadarDirectionLadder(
            Vector3 goalDirection, Vector3 surfaceNormal, Vector3 incomingDirection,
            List<Vector3> directions, List<Vector3> legacyDirections,
            out int primaryEnd, out int tangentEnd, out int verticalEnd)
        {
            // The original direction set is built into the caller's legacyDirections list and
            // appended after the new tiers.
            BuildOwnerRadarDirections(
                goalDirection, surfaceNormal, incomingDirection, legacyDirections);
            directions.Clear();
            AddOwnerRadarDirection(directions, goalDirection);
            primaryEnd = directions.Count;
            // The tangent is the goal direction flattened onto the surface plane. With no usable
            // normal it is the goal direction itself.
            Vector3 tangent = surfaceNormal.sqrMagnitude > 0.001f
                ? Vector3.ProjectOnPlane(goalDirection, surfaceNormal).normalized
                : goalDirection;
            // When the goal points straight along the normal, its projection vanishes. The
            // flattened incoming direction is used instead, or Vector3.forward when there is no
            // incoming direction.
            if (tangent.sqrMagnitude <= 0.001f)
                tangent = incomingDirection.sqrMagnitude > 0.001f
                    ? Vector3.ProjectOnPlane(incomingDirection, surfaceNormal).normalized
                    : Vector3.forward;
            // The lateral is perpendicular to both normal and tangent. With no normal, world up
            // stands in, and Vector3.right covers a vertical tangent.
            Vector3 lateral = surfaceNormal.sqrMagnitude > 0.001f
                ? Vector3.Cross(surfaceNormal, tangent).normalized
                : Vector3.Cross(Vector3.up, tangent).normalized;
            if (lateral.sqrMagnitude <= 0.001f) lateral = Vector3.right;
            AddOwnerRadarDirection(directions, tangent);
            AddOwnerRadarDirection(directions, lateral);
            AddOwnerRadarDirection(directions, -lateral);
            // Boundaries are read from directions.Count after each group rather than fixed
            // offsets, so they hold whatever AddOwnerRadarDirection actually added.
            tangentEnd = directions.Count;
            AddOwnerRadarDirection(directions, Vector3.up);
            AddOwnerRadarDirection(directions, Vector3.down);
            verticalEnd = directions.Count;
            for (int i = 0; i < legacyDirections.Count; i++)
                AddOwnerRadarDirection(directions, legacyDirections[i]);
        }
    }
}
