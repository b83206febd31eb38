/*
 * Grows relay branches for the drone's weak-entry radar. Each step casts a cone of voxel rays from
 * the branch's current node, records what surfaces the rays hit, offers structural hits as entry
 * candidates, and moves the branch to the best-scoring relay point. When no relay point qualifies,
 * the branch either steps straight off its wall along the surface normal or casts a wider escape
 * fan. Work is capped by the per-branch ray budget in RadarBranch and the scan-wide ray budgets in
 * RadarScanMetrics, and TryConsumeRelayRay must succeed before each relay ray is cast. Static
 * timing fields collect stopwatch ticks between BeginRadarPhaseTiming and
 * CompleteRadarPhaseTiming. The remaining helpers handle preflight-hold bookkeeping keyed by drone
 * and target ids, and decide when a plan should be cancelled.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        /// <summary>
        /// Moves one branch forward by one node or marks it invalid. The order is: scan the relay
        /// cone; if it found a next node, prefer a normal correction when the wall is stable and
        /// the step barely leaves it, otherwise accept the node. With no next node, try a normal
        /// correction on a stable wall, then an escape fan on an unknown or unstable wall. Every
        /// path that moves the node then probes the new node for a clear-view firing position.
        /// </summary>
        private static void TryAdvanceBranch(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 rootRight,
            ref RadarBranch branch,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            // Once any budget is spent the branch is switched off, so the caller stops advancing
            // it instead of calling in repeatedly with nothing to cast.
            if (!branch.Valid || branch.RaysUsed >= BranchRayBudget || metrics.TotalRays >= TotalRayBudget)
            {
                branch.Valid = false;
                return;
            }

            Vector3 coneAxis = ResolveRelayConeAxis(branch.Node, rootRight, branch.Side);
            RadarNode nextNode = default(RadarNode);
            SurfaceObservation observation = default(SurfaceObservation);
            ScanRelayCone(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                coneAxis,
                rootRight,
                ref branch,
                ref nextNode,
                ref observation,
                ref best,
                ref metrics);
            // The wall counts as stable only when the node already has a normal and the fresh cone
            // observation's normal points within NormalStableDot of it. For unit normals a dot
            // product of 1 means the same direction.
            bool surfaceStable = branch.Node.HasSurfaceNormal
                && observation.Valid
                && Vector3.Dot(branch.Node.SurfaceNormal, observation.SurfaceNormal) >= NormalStableDot;
            if (nextNode.Valid)
            {
                // This is how far the proposed node moves away from the wall along the node's own
                // normal. Without a normal, MaxValue makes the outward test below fail, so the
                // proposed node is simply accepted.
                float outwardAdvance = branch.Node.HasSurfaceNormal
                    ? Vector3.Dot(nextNode.Point - branch.Node.Point, branch.Node.SurfaceNormal)
                    : float.MaxValue;
                // A relay that only slides along a stable wall is replaced by stepping off the
                // wall. If the correction is refused (budget, blocked segment, outside the
                // activity box, too near an ancestor, or the route won't extend), the code falls
                // through and accepts nextNode instead.
                if (surfaceStable
                    && outwardAdvance < MinimumOutwardRelayAdvance
                    && TryNormalCorrection(world, owner, ref branch, ref metrics))
                {
                    // TryNormalCorrection has already replaced branch.Node, so these metrics are
                    // bumped here rather than through AcceptBranchNode. Depth is the length of the
                    // node's route.
                    metrics.NormalCorrections++;
                    metrics.NodeCount++;
                    metrics.MaxDepth = Math.Max(metrics.MaxDepth, branch.Node.Route.Count);
                    TryConsiderClearViewCandidate(drone, owner, target, weapon, branch.Node, ref best, ref metrics);
                    return;
                }

                AcceptBranchNode(ref branch, nextNode, ref metrics);
                TryConsiderClearViewCandidate(drone, owner, target, weapon, branch.Node, ref best, ref metrics);
                return;
            }

            // The cone offered nothing, so on a stable wall the branch tries stepping off it
            // before the branch is given up.
            if (surfaceStable
                && TryNormalCorrection(world, owner, ref branch, ref metrics))
            {
                metrics.NormalCorrections++;
                metrics.NodeCount++;
                metrics.MaxDepth = Math.Max(metrics.MaxDepth, branch.Node.Route.Count);
                TryConsiderClearViewCandidate(drone, owner, target, weapon, branch.Node, ref best, ref metrics);
                return;
            }

            // Because surfaceStable already requires the first two conditions, this amounts to
            // "the wall was not stable". A stable wall whose correction failed gets no escape fan,
            // and the branch ends.
            if ((!branch.Node.HasSurfaceNormal
                    || !observation.Valid
                    || !surfaceStable)
                && TryEscapeBranch(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    rootRight,
                    ref branch,
                    ref best,
                    ref metrics))
            {
                TryConsiderClearViewCandidate(drone, owner, target, weapon, branch.Node, ref best, ref metrics);
                return;
            }

            // No cone node, no correction and no escape point, so this branch stops for the rest
            // of the scan.
            branch.Valid = false;
        }

        /// <summary>
        /// Casts up to RelayConeRayCount rays, further capped by what is left of the branch and
        /// total budgets: one ray along the axis, up to 8 on an inner ring of radius 0.45, then up
        /// to 4 on an outer ring of radius 1. For example, with remaining = 5 the code casts the
        /// centre ray plus inner-ring rays i = 0..3, and the outer ring is skipped.
        /// TryConsumeRelayRay also checks RelayRayBudget, so fewer rays may actually be cast.
        /// </summary>
        private static void ScanRelayCone(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 coneAxis,
            Vector3 rootRight,
            ref RadarBranch branch,
            ref RadarNode next,
            ref SurfaceObservation observation,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            // If the branch has 3 rays left and the scan has 10, remaining is at most 3 whatever
            // RelayConeRayCount is.
            int remaining = Math.Min(
                RelayConeRayCount,
                Math.Min(
                    BranchRayBudget - branch.RaysUsed,
                    TotalRayBudget - metrics.TotalRays));
            if (remaining <= 0)
            {
                return;
            }
            // The cone's sideways basis is horizontal and perpendicular to the axis. For a
            // near-vertical axis the cross product collapses, so rootRight is used instead. The
            // disk offsets map onto this basis and onto world up.
            Vector3 coneRight = Vector3.Cross(Vector3.up, coneAxis);
            if (coneRight.sqrMagnitude <= 0.001f)
            {
                coneRight = rootRight;
            }
            coneRight.Normalize();

            DTIODroneWeakEntryRadarVisualRuntime.AddConeAxis(branch.Node.Point, branch.Node.Point + coneAxis * RadarRange);

            int rayIndex = 0;
            ScanRelayConeRay(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                coneAxis,
                coneRight,
                0f,
                0f,
                ref branch,
                ref next,
                ref observation,
                ref best,
                ref metrics);
            rayIndex++;

            // Inner ring rays are spaced every 45 degrees (2π/8), starting on coneRight.
            for (int i = 0; i < 8 && rayIndex < remaining; rayIndex++, i++)
            {
                float angle = i * Mathf.PI * 2f / 8f;
                ScanRelayConeRay(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    coneAxis,
                    coneRight,
                    Mathf.Cos(angle) * 0.45f,
                    Mathf.Sin(angle) * 0.45f,
                    ref branch,
                    ref next,
                    ref observation,
                    ref best,
                    ref metrics);
            }

            // Outer ring rays sit at 90-degree steps at full disk radius: right, up, left and down
            // of the axis.
            for (int i = 0; i < 4 && rayIndex < remaining; rayIndex++, i++)
            {
                float angle = i * Mathf.PI * 2f / 4f;
                ScanRelayConeRay(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    coneAxis,
                    coneRight,
                    Mathf.Cos(angle),
                    Mathf.Sin(angle),
                    ref branch,
                    ref next,
                    ref observation,
                    ref best,
                    ref metrics);
            }

            // This counts the cone even when some of its rays were refused by the relay budget.
            metrics.RelayCones++;
        }

        /// <summary>
        /// Tilts the cone axis by disk offsets scaled by ParentConeScale, then normalizes the
        /// result. Because coneRight is perpendicular to the axis, a pure diskX offset tilts the
        /// ray sideways by atan(ParentConeScale * diskX). The up offset is added along world up, so
        /// on a sloped axis it is not exactly perpendicular.
        /// </summary>
        private static void ScanRelayConeRay(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 coneAxis,
            Vector3 coneRight,
            float diskX,
            float diskY,
            ref RadarBranch branch,
            ref RadarNode next,
            ref SurfaceObservation observation,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            Vector3 direction = (
                    coneAxis
                    + coneRight * diskX * ParentConeScale
                    + Vector3.up * diskY * ParentConeScale)
                .normalized;
            ScanRelayRay(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                direction,
                RadarRange,
                coneAxis,
                RadarRayKind.Relay,
                ref branch,
                ref next,
                ref observation,
                ref best,
                ref metrics);
        }

        /// <summary>
        /// Casts one relay or escape ray from the branch's current node. A cast ray is used three
        /// ways: it is drawn, a structural hit feeds the surface observation and the
        /// entry-candidate check, and every ray, blocked or not, may offer the next relay node.
        /// When the budget refuses, the ray has no effect at all.
        /// </summary>
        private static void ScanRelayRay(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 direction,
            float range,
            Vector3 preferredDirection,
            RadarRayKind kind,
            ref RadarBranch branch,
            ref RadarNode next,
            ref SurfaceObservation observation,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            if (!TryConsumeRelayRay(ref branch, kind, ref metrics))
            {
                return;
            }

            Vector3 origin = branch.Node.Point;
            RadarHit hit;
            // hit holds data only when blocked is true; otherwise the ray is treated as running
            // free to full range.
            bool blocked = TryCastFirstVoxel(world, origin, direction, range, out hit);
            Vector3 rayEnd = blocked ? hit.Point : origin + direction * range;
            if (kind == RadarRayKind.Escape)
            {
                DTIODroneWeakEntryRadarVisualRuntime.AddEscapeRay(origin, rayEnd, blocked);
            }
            else
            {
                DTIODroneWeakEntryRadarVisualRuntime.AddChildRay(origin, rayEnd, blocked);
            }
            // Entity hits are kept out of the wall observation and the entry candidates, but they
            // still shorten the relay step in OfferRelayNode.
            if (blocked && !hit.EntityHit)
            {
                Vector3 observedHorizontalNormal = ResolveHorizontalNormal(hit.SurfaceNormal, direction);
                // Supplies the origin-facing normal and hit distance that TryAdvanceBranch later
                // compares with the node's normal to judge wall stability.
                observation.Offer(observedHorizontalNormal, hit.Distance);
                TryConsiderCandidate(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    origin,
                    origin,
                    branch.Node.Route,
                    direction,
                    hit,
                    ref best);
            }
            // Unblocked rays are offered too, and their step is the full range.
            OfferRelayNode(owner, target, branch.Node, direction, range, preferredDirection, blocked, hit, ref next);
        }

        /// <summary>
        /// Moves the node NormalCorrectionDistance straight out along its surface normal. The ray
        /// budget is consumed before the cast, so a correction that then fails still costs one ray.
        /// It fails when the outward segment hits anything, leaves the owner's activity box, lands
        /// within RelayAncestorExclusion of a point already on the route, or the route won't
        /// extend.
        /// </summary>
        private static bool TryNormalCorrection(
            World world,
            EntityPlayer owner,
            ref RadarBranch branch,
            ref RadarScanMetrics metrics)
        {
            Vector3 normal = branch.Node.SurfaceNormal;
            // A near-zero normal gives no direction to step along, so no ray is spent on it.
            if (normal.sqrMagnitude <= 0.001f || !TryConsumeRelayRay(ref branch, RadarRayKind.NormalCorrection, ref metrics))
            {
                return false;
            }

            RadarHit hit;
            bool blocked = TryCastFirstVoxel(world, branch.Node.Point, normal, NormalCorrectionDistance, out hit);
            DTIODroneWeakEntryRadarVisualRuntime.AddEscapeRay(
                branch.Node.Point,
                blocked ? hit.Point : branch.Node.Point + normal * NormalCorrectionDistance,
                blocked);
            if (blocked)
            {
                return false;
            }

            Vector3 point = branch.Node.Point + normal * NormalCorrectionDistance;
            RelayRoute route;
            if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, point)
                || branch.Node.Route.ContainsNear(point, RelayAncestorExclusion)
                || !branch.Node.Route.TryAppend(branch.Node.Point, point, out route))
            {
                return false;
            }
            // The new node keeps the old surface normal, so the next stability check still
            // compares against the wall the branch just left.
            branch.Node = new RadarNode(
                point,
                branch.Node.SurfaceNormal,
                normal,
                1f,
                route,
                1f);
            return true;
        }

        /// <summary>
        /// Fallback when the cone found nothing on an unknown or unstable wall. It casts up to 8
        /// rays on a single ring around the relay axis at EscapeRadarRange, and the best node from
        /// OfferRelayNode becomes the branch node. Hits still feed entry candidates. The local
        /// surface observation is not read afterwards.
        /// </summary>
        private static bool TryEscapeBranch(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 rootRight,
            ref RadarBranch branch,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            RadarNode nextNode = default(RadarNode);
            SurfaceObservation observation = default(SurfaceObservation);
            Vector3 axis = ResolveRelayConeAxis(branch.Node, rootRight, branch.Side);
            Vector3 right = Vector3.Cross(Vector3.up, axis);
            if (right.sqrMagnitude <= 0.001f)
            {
                right = rootRight;
            }
            right.Normalize();

            int remaining = Math.Min(
                8,
                Math.Min(
                    BranchRayBudget - branch.RaysUsed,
                    TotalRayBudget - metrics.TotalRays));
            for (int i = 0; i < remaining; i++)
            {
                // Angles advance by 2π/EscapeFanRayCount, while the count of rays is capped at 8
                // and by the remaining budgets.
                float angle = i * Mathf.PI * 2f / EscapeFanRayCount;
                Vector3 direction = (
                        axis
                        + right * Mathf.Cos(angle) * ParentConeScale
                        + Vector3.up * Mathf.Sin(angle) * ParentConeScale)
                    .normalized;
                ScanRelayRay(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    direction,
                    EscapeRadarRange,
                    axis,
                    RadarRayKind.Escape,
                    ref branch,
                    ref nextNode,
                    ref observation,
                    ref best,
                    ref metrics);
            }

            // Without an escape node the caller marks the branch invalid.
            if (!nextNode.Valid)
            {
                return false;
            }

            AcceptBranchNode(ref branch, nextNode, ref metrics);
            return true;
        }

        /// <summary>
        /// Places a candidate relay point halfway along the free part of the ray and keeps it in
        /// best only if it scores strictly higher. Blocked rays stop RelaySurfaceClearance short of
        /// the hit. For example, a hit at 6 with clearance 1 gives step 5 and advance 2.5. Ties
        /// keep the node offered first.
        /// </summary>
        private static void OfferRelayNode(
            EntityPlayer owner,
            EntityAlive target,
            RadarNode parent,
            Vector3 direction,
            float range,
            Vector3 preferredDirection,
            bool blocked,
            RadarHit hit,
            ref RadarNode best)
        {
            float step = blocked ? Mathf.Max(0f, hit.Distance - RelaySurfaceClearance) : range;
            float advance = step * 0.5f;
            if (advance < MinimumRelayAdvance)
            {
                return;
            }
            // This is progress along the cone axis. A ray perpendicular to the axis scores 0 and
            // one pointing back scores negative, so both fall under 0.2 and are dropped.
            float targetProgress = Vector3.Dot(direction, preferredDirection) * advance;
            if (targetProgress < 0.2f)
            {
                return;
            }

            Vector3 point = parent.Point + direction * advance;
            RelayRoute route;
            // The same activity-box, ancestor-distance and route-extension rules as
            // TryNormalCorrection keep relays from looping back or leaving the allowed area.
            if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, point)
                || parent.Route.ContainsNear(point, RelayAncestorExclusion)
                || !parent.Route.TryAppend(parent.Point, point, out route))
            {
                return;
            }
            Vector3 targetPoint = target.getChestPosition();
            // Positive when the new point is closer to the target's chest than the parent. Moving
            // away is clamped to 0 in the score rather than penalised.
            float pathProgress = Vector3.Distance(parent.Point, targetPoint)
                - Vector3.Distance(point, targetPoint);
            // A structural hit gives the node a fresh, origin-facing normal. Open rays and entity
            // hits inherit the parent's normal.
            Vector3 surfaceNormal = blocked && !hit.EntityHit
                ? ResolveHorizontalNormal(hit.SurfaceNormal, direction)
                : parent.SurfaceNormal;
            RadarNode candidate = new RadarNode(
                point,
                surfaceNormal,
                direction,
                step,
                route,
                step + targetProgress * 1f + Mathf.Max(0f, pathProgress) * 0.25f);
            if (!best.Valid || candidate.SelectionScore > best.SelectionScore)
            {
                best = candidate;
            }
        }

        /// <summary>
        /// Keeps the higher-scoring root seed by the same strict-greater rule as OfferRelayNode, so
        /// an equal score keeps the current seed.
        /// </summary>
        private static void OfferRootSeed(RadarNode candidate, ref RadarNode current)
        {
            if (!current.Valid || candidate.SelectionScore > current.SelectionScore)
            {
                current = candidate;
            }
        }

        /// <summary>
        /// Gives the direction a branch slides along its wall, pointing into the half-space of
        /// rootRight times side. The tangent comes from the incoming direction projected onto the
        /// wall plane. Failing that, it comes from the side-signed root direction, then from
        /// crosses of the normal with up and forward. Each is tried only when the previous one is
        /// near zero.
        /// </summary>
        private static Vector3 ResolveBranchDirection(RadarNode node, Vector3 rootRight, int side)
        {
            Vector3 rootDirection = rootRight * side;
            if (!node.HasSurfaceNormal)
            {
                // With no wall, the branch simply heads along rootRight times side. A zero side
                // gives a zero vector here.
                return rootDirection.normalized;
            }

            Vector3 surfaceNormal = node.SurfaceNormal.normalized;
            Vector3 tangent = Vector3.ProjectOnPlane(node.IncomingDirection, surfaceNormal);
            if (tangent.sqrMagnitude <= 0.001f)
            {
                tangent = Vector3.ProjectOnPlane(rootDirection, surfaceNormal);
            }
            if (tangent.sqrMagnitude <= 0.001f)
            {
                tangent = Vector3.Cross(surfaceNormal, Vector3.up);
            }
            if (tangent.sqrMagnitude <= 0.001f)
            {
                tangent = Vector3.Cross(surfaceNormal, Vector3.forward);
            }
            if (tangent.sqrMagnitude <= 0.001f)
            {
                return rootDirection.sqrMagnitude > 0.001f
                    ? rootDirection.normalized
                    : Vector3.zero;
            }

            tangent.Normalize();
            // Flipping keeps every branch on its own side. The tangent direction from the
            // projection is otherwise arbitrary with respect to side.
            if (Vector3.Dot(tangent, rootDirection) < 0f)
            {
                tangent = -tangent;
            }
            return tangent;
        }

        /// <summary>
        /// Leans the branch tangent off the wall by RelayConeOutwardBiasDegrees toward the normal,
        /// so the cone scans along and slightly away from the surface. RotateTowards with a zero
        /// magnitude delta keeps the tangent's length. Without a normal, the node's incoming
        /// direction is used, and the tangent only when that is also near zero.
        /// </summary>
        private static Vector3 ResolveRelayConeAxis(RadarNode node, Vector3 rootRight, int side)
        {
            Vector3 tangent = ResolveBranchDirection(node, rootRight, side);
            Vector3 surfaceNormal = node.SurfaceNormal;
            if (surfaceNormal.sqrMagnitude > 0.001f)
            {
                surfaceNormal.Normalize();
                return Vector3.RotateTowards(
                        tangent,
                        surfaceNormal,
                        Mathf.Deg2Rad * RelayConeOutwardBiasDegrees,
                        0f)
                    .normalized;
            }

            Vector3 incoming = node.IncomingDirection;
            return incoming.sqrMagnitude > 0.001f
                ? incoming.normalized
                : tangent;
        }

        /// <summary>
        /// Passes straight through to ResolveSurfaceNormal, so the vertical component of the normal
        /// is kept.
        /// </summary>
        private static Vector3 ResolveHorizontalNormal(Vector3 normal, Vector3 rayDirection)
        {
            return ResolveSurfaceNormal(normal, rayDirection);
        }

        /// <summary>
        /// Like ResolveBranchDirection but without orienting against rootRight. The sign comes from
        /// Mathf.Sign(side), which returns 1 for zero, so side 0 behaves like +1. It returns zero
        /// only when the normal gives no usable tangent and the incoming direction is also near
        /// zero.
        /// </summary>
        private static Vector3 ResolveSurfaceTangent(Vector3 normal, Vector3 incomingDirection, int side)
        {
            if (normal.sqrMagnitude > 0.001f)
            {
                normal.Normalize();
                Vector3 tangent = Vector3.ProjectOnPlane(incomingDirection, normal);
                if (tangent.sqrMagnitude > 0.001f)
                {
                    return tangent.normalized * Mathf.Sign(side);
                }
                Vector3 basis = Vector3.Cross(normal, Vector3.up);
                if (basis.sqrMagnitude <= 0.001f)
                {
                    basis = Vector3.Cross(normal, Vector3.forward);
                }
                if (basis.sqrMagnitude > 0.001f)
                {
                    return basis.normalized * Mathf.Sign(side);
                }
            }
            return incomingDirection.sqrMagnitude > 0.001f
                ? incomingDirection.normalized * Mathf.Sign(side)
                : Vector3.zero;
        }

        /// <summary>
        /// Normalizes the normal and turns it to face the ray's origin. For example, a ray along
        /// (1,0,0) with a reported normal (1,0,0) yields (-1,0,0). A near-zero normal returns zero
        /// instead of a bad direction.
        /// </summary>
        private static Vector3 ResolveSurfaceNormal(Vector3 normal, Vector3 rayDirection)
        {
            if (normal.sqrMagnitude <= 0.001f)
            {
                return Vector3.zero;
            }

            normal.Normalize();
            if (rayDirection.sqrMagnitude > 0.001f && Vector3.Dot(normal, rayDirection) > 0f)
            {
                normal = -normal;
            }
            return normal;
        }

        /// <summary>
        /// Spends one ray from the branch and relay budgets, refusing once the branch, relay or
        /// total limit is reached. Escape and normal-correction rays also bump their own counters,
        /// while Relay rays count only toward the shared two.
        /// </summary>
        private static bool TryConsumeRelayRay(
            ref RadarBranch branch,
            RadarRayKind kind,
            ref RadarScanMetrics metrics)
        {
            if (branch.RaysUsed >= BranchRayBudget
                || metrics.RelayRays >= RelayRayBudget
                || metrics.TotalRays >= TotalRayBudget)
            {
                return false;
            }

            branch.RaysUsed++;
            metrics.RelayRays++;
            if (kind == RadarRayKind.Escape)
            {
                metrics.EscapeRays++;
            }
            else if (kind == RadarRayKind.NormalCorrection)
            {
                metrics.NormalCorrectionRays++;
            }
            return true;
        }

        /// <summary>
        /// Depth is tracked as route length, so MaxDepth reports the longest relay chain accepted
        /// in the scan.
        /// </summary>
        private static void AcceptBranchNode(
            ref RadarBranch branch,
            RadarNode node,
            ref RadarScanMetrics metrics)
        {
            branch.Node = node;
            metrics.NodeCount++;
            metrics.MaxDepth = Math.Max(metrics.MaxDepth, node.Route.Count);
        }

        /// <summary>
        /// Checks whether the drone could fire from this node. The node must have a non-empty
        /// route, so an unmoved root never qualifies. It must also lie inside the owner's activity
        /// box, leave room for the drone's body, and have a Clear fire corridor from the node to
        /// the target's chest. Only candidates that IsPreferredTo rates above the current best
        /// replace it.
        /// </summary>
        private static void TryConsiderClearViewCandidate(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            RadarNode node,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            if (!node.Valid
                || node.Route.Count <= 0
                || !DTIODroneCombatActivityBoxRuntime.Contains(owner, node.Point)
                || !DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(node.Point))
            {
                return;
            }

            metrics.ClearViewProbes++;
            DTIODroneFireCorridorResult corridor;
            if (!DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(
                    drone,
                    weapon,
                    target,
                    node.Point,
                    target.getChestPosition(),
                    out corridor)
                || corridor.State != DTIODroneFireCorridorState.Clear)
            {
                return;
            }

            metrics.ClearViewCandidates++;
            WeakEntryCandidate candidate = new WeakEntryCandidate(
                node.Point,
                target.getChestPosition(),
                node.Route);
            if (!best.Valid || candidate.IsPreferredTo(best))
            {
                best = candidate;
            }
        }

        /// <summary>
        /// The diagnostics flag is read once per scan, so toggling it mid-scan doesn't mix timed
        /// and untimed calls. These static totals are shared, so they describe one scan at a time.
        /// </summary>
        private static void BeginRadarPhaseTiming()
        {
            radarPhaseTimingActive = DTIOLog.RadarDiagnosticsEnabled;
            radarVoxelCastTicks = 0L;
            radarHitDecodeTicks = 0L;
            radarTimedVoxelCalls = 0;
            radarTimedHitDecodes = 0;
        }

        private static long GetRadarTimestamp()
        {
            // Returns 0 when timing is off. The record methods treat 0 as "not started" and skip
            // it.
            return radarPhaseTimingActive ? Stopwatch.GetTimestamp() : 0L;
        }

        private static void RecordRadarVoxelCastTicks(long startedAt)
        {
            if (!radarPhaseTimingActive || startedAt == 0L) return;
            radarVoxelCastTicks += Stopwatch.GetTimestamp() - startedAt;
            radarTimedVoxelCalls++;
        }

        private static void RecordRadarHitDecodeTicks(long startedAt)
        {
            if (!radarPhaseTimingActive || startedAt == 0L) return;
            radarHitDecodeTicks += Stopwatch.GetTimestamp() - startedAt;
            radarTimedHitDecodes++;
        }

        private static void CompleteRadarPhaseTiming(ref RadarScanMetrics metrics)
        {
            if (radarPhaseTimingActive)
            {
                // Stopwatch.Frequency is in ticks per second. At 10,000,000 ticks per second, each
                // tick is 0.0001 ms.
                double msPerTick = 1000d / Stopwatch.Frequency;
                metrics.RadarTimedVoxelCalls = radarTimedVoxelCalls;
                metrics.RadarTimedHitDecodes = radarTimedHitDecodes;
                metrics.RadarVoxelCastDurationMs = (float)(radarVoxelCastTicks * msPerTick);
                metrics.RadarHitDecodeDurationMs = (float)(radarHitDecodeTicks * msPerTick);
            }
            // The reset happens even when timing was off, so the next scan starts from zero.
            radarPhaseTimingActive = false;
            radarVoxelCastTicks = 0L;
            radarHitDecodeTicks = 0L;
            radarTimedVoxelCalls = 0;
            radarTimedHitDecodes = 0;
        }

        /// <summary>
        /// Casts one voxel ray and decodes the first hit into a RadarHit. Voxel.Raycast leaves its
        /// result in the static Voxel.voxelRayHitInfo and Voxel.phyxRaycastHit, so the decode must
        /// run right after the cast, before any other voxel ray. The distance is measured from the
        /// origin to the hit point.
        /// </summary>
        private static bool TryCastFirstVoxel(
            World world,
            Vector3 origin,
            Vector3 direction,
            float distance,
            out RadarHit hit)
        {
            hit = default(RadarHit);
            // A missing world or a near-zero direction casts nothing and reports no hit.
            if (world == null || direction.sqrMagnitude <= 0.001f)
            {
                return false;
            }

            long castStartedAt = GetRadarTimestamp();
            bool hasHit = Voxel.Raycast(
                world,
                new Ray(origin, direction),
                distance,
                VoxelLayerMask,
                8,
                0f);
            RecordRadarVoxelCastTicks(castStartedAt);
            if (!hasHit)
            {
                return false;
            }

            long hitDecodeStartedAt = GetRadarTimestamp();
            try
            {
                WorldRayHitInfo rayHit = Voxel.voxelRayHitInfo;
                if (rayHit == null || !rayHit.bHitValid)
                {
                    return false;
                }
                Vector3 point = rayHit.hit.pos;
                float surfaceDistance = Vector3.Distance(origin, point);
                Collider collider = rayHit.hitCollider;
                BlockValue blockValue = rayHit.hit.blockValue;
                // The physics collider's normal is used when a collider was hit; otherwise the
                // normal of the struck block face is used.
                Vector3 surfaceNormal = Voxel.phyxRaycastHit.collider != null
                    ? Voxel.phyxRaycastHit.normal
                    : BlockFaces.GetNormal(rayHit.hit.blockFace);
                DTIOCombatRayHitIdentity identity = DTIOCombatRayHitIdentityRuntime.Classify(rayHit);
                // Anything the classifier does not label a structural block counts as an entity
                // hit, which the relay code leaves out of wall and candidate handling.
                bool entityHit = identity.Kind != DTIOCombatRayHitKind.StructuralBlock;
                Entity entity = identity.Entity;
                hit = new RadarHit(
                    true,
                    entityHit,
                    entity,
                    point,
                    surfaceDistance,
                    rayHit.hit.blockPos,
                    blockValue,
                    collider != null ? collider.gameObject.layer : -1,
                    surfaceNormal);
                return true;
            }
            finally
            {
                RecordRadarHitDecodeTicks(hitDecodeStartedAt);
            }
        }

        /// <summary>
        /// Resolves the block a corridor points at. A BlockValue without a Block is re-read from
        /// the world, and a door resolver may redirect to a door's own position and value. It
        /// returns false for air or a missing block.
        /// </summary>
        private static bool TryResolveCandidateBlock(
            World world,
            Vector3i blockPosition,
            BlockValue blockValue,
            out Vector3i resolvedPosition,
            out BlockValue resolvedValue)
        {
            resolvedPosition = blockPosition;
            resolvedValue = blockValue.Block != null ? blockValue : world.GetBlock(blockPosition);
            if (DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world,
                    blockPosition,
                    resolvedValue,
                    out Vector3i doorPosition,
                    out BlockValue doorBlockValue))
            {
                resolvedPosition = doorPosition;
                resolvedValue = doorBlockValue;
            }

            return resolvedValue.Block != null && !resolvedValue.isair;
        }

        /// <summary>
        /// When the weapon gives no usable mod item, the drone's installed weapon mod is read
        /// instead. Every weapon kind except Launcher is accepted.
        /// </summary>
        private static bool IsSupportedHitscanWeapon(EntityDrone drone, DroneWeapons.Weapon weapon)
        {
            ItemValue modItem = weapon != null ? weapon.modItem : null;
            if (modItem == null || modItem.ItemClass == null)
            {
                if (!DTIODroneGunRuntime.TryGetInstalledWeaponMod(drone, out modItem))
                {
                    return false;
                }
            }

            return DTIODroneGunRuntime.ReadWeaponKind(modItem) != DTIODroneGunRuntime.DroneWeaponKind.Launcher;
        }

        private static bool IsBlockedCorridor(DTIODroneFireCorridorState state)
        {
            return state == DTIODroneFireCorridorState.ClearableObstacle
                || state == DTIODroneFireCorridorState.SolidBlocked
                || state == DTIODroneFireCorridorState.ClosedDoor
                || state == DTIODroneFireCorridorState.OpenDoorBlocked;
        }

        /// <summary>
        /// Extends the blocked states with OutOfRange, for the first preflight check on a
        /// drone–target pair.
        /// </summary>
        private static bool IsInitialPreflightCorridor(DTIODroneFireCorridorState state)
        {
            return IsBlockedCorridor(state) || state == DTIODroneFireCorridorState.OutOfRange;
        }

        /// <summary>
        /// Preflight and recovery state are both keyed by the drone and target ids, so a drone
        /// switching targets starts fresh for the new one.
        /// </summary>
        private static bool HasCompletedInitialBlockedPreflight(EntityDrone drone, int targetEntityId)
        {
            return drone != null
                && CompletedInitialPreflightPairs.Contains(
                    MakeInitialPreflightPairKey(drone.entityId, targetEntityId));
        }

        private static bool HasConnectionRecoveryApplied(EntityDrone drone, int targetEntityId)
        {
            return drone != null
                && CompletedConnectionRecoveryPairs.Contains(
                    MakeInitialPreflightPairKey(drone.entityId, targetEntityId));
        }

        private static void BeginInitialBlockedPreflightHold(
            EntityDrone drone,
            int targetEntityId)
        {
            if (drone != null)
            {
                // A drone holds for at most one target at a time, and a new hold overwrites the
                // old one.
                InitialPreflightHoldTargetByDrone[drone.entityId] = targetEntityId;
            }
        }

        private static void CompleteInitialBlockedPreflight(EntityDrone drone, int targetEntityId)
        {
            if (drone == null)
            {
                return;
            }

            // Marks the pair done and releases the drone's hold. A repeated Add of the same key is
            // expected to leave one entry.
            CompletedInitialPreflightPairs.Add(
                MakeInitialPreflightPairKey(drone.entityId, targetEntityId));
            InitialPreflightHoldTargetByDrone.Remove(drone.entityId);
        }

        /// <summary>
        /// The drone id fills the high 32 bits and the target id the low 32. The uint casts stop a
        /// negative target id from sign-extending into the drone half. For example, drone 5 and
        /// target 7 give 0x0000000500000007.
        /// </summary>
        private static long MakeInitialPreflightPairKey(int droneEntityId, int targetEntityId)
        {
            return ((long)(uint)droneEntityId << 32)
                | (uint)targetEntityId;
        }

        /// <summary>
        /// Drops a hold only when it belongs to a different target, so a hold on the current target
        /// survives.
        /// </summary>
        private static void ClearMismatchedInitialBlockedPreflightHold(
            EntityDrone drone,
            int targetEntityId)
        {
            if (drone != null
                && InitialPreflightHoldTargetByDrone.TryGetValue(drone.entityId, out int storedTargetId)
                && storedTargetId != targetEntityId)
            {
                InitialPreflightHoldTargetByDrone.Remove(drone.entityId);
            }
        }

        /// <summary>
        /// Decides whether a fire corridor makes the current plan pointless. Plans in Firing or
        /// Passage, and corridors that don't permit fire, never cancel. A Clear corridor always
        /// cancels. Observation, clear-view and openable-door plans are kept. A plan not sourced
        /// from a clearable obstacle cancels. Otherwise the plan cancels when the corridor now
        /// points at a different block than the one the plan targets.
        /// </summary>
        private static bool ShouldCancelForCurrentCorridor(
            WeakEntryPlan plan,
            DTIODroneFireCorridorResult corridor)
        {
            if (plan == null
                || plan.Phase == WeakEntryPhase.Firing
                || plan.Phase == WeakEntryPhase.Passage
                || !corridor.PermitsFire)
            {
                return false;
            }
            if (corridor.State == DTIODroneFireCorridorState.Clear)
            {
                return true;
            }
            if (plan.Observation)
            {
                return false;
            }
            if (plan.ClearView || plan.OpenableDoor)
            {
                return false;
            }
            if (plan.SourceCorridorState != DTIODroneFireCorridorState.ClearableObstacle)
            {
                return true;
            }

            return corridor.DoorPosition != plan.SourceBlockPosition;
        }

        /// <summary>
        /// Null plans return false. Door, clear-view and observation plans, or a corridor other
        /// than ClearableObstacle, return true. A corridor block that can't be resolved also
        /// returns true. Otherwise the result is true only when the corridor's block sits elsewhere
        /// and has more remaining health than the plan's block.
        /// </summary>
        private static bool IsBetterThanCurrentBlock(
            World world,
            DTIODroneFireCorridorResult corridor,
            WeakEntryPlan plan)
        {
            if (plan == null
                || plan.OpenableDoor
                || plan.ClearView
                || plan.Observation
                || corridor.State != DTIODroneFireCorridorState.ClearableObstacle)
            {
                return plan != null;
            }

            BlockValue candidateValue = world.GetBlock(corridor.DoorPosition);
            if (!TryResolveCandidateBlock(
                    world,
                    corridor.DoorPosition,
                    candidateValue,
                    out Vector3i candidatePosition,
                    out BlockValue resolvedValue))
            {
                return true;
            }

            int candidateHealth = ResolveRemainingHealth(resolvedValue);
            return plan.BlockPosition != candidatePosition && plan.RemainingHealth < candidateHealth;
        }

        /// <summary>
        /// Compares squared lengths to avoid a square root. It measures from the drone's position
        /// to the target's chest, not to its feet.
        /// </summary>
        private static bool IsWithinTriggerDistance(EntityDrone drone, EntityAlive target)
        {
            return drone != null
                && target != null
                && (drone.position - target.getChestPosition()).sqrMagnitude <= TriggerDistance * TriggerDistance;
        }

    }
}
