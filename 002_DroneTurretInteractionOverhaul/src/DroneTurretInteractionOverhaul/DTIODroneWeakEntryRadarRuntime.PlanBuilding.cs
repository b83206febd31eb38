/*
 * Builds a drone's weak-entry plan toward a target by casting voxel rays. A straight steering beam
 * walks toward the target in capped steps until a wall blocks it. Two tangent branches, one per
 * side, then slide along surfaces; each step first looks at the target and then fans rays along
 * the wall. Every accepted move goes through TryAppendTangentPoint, so relay routes stay inside
 * the owner's combat activity box, away from earlier points and along clear segments. Candidates
 * from any ray accumulate into one shared best value passed by ref, while RadarScanMetrics counts
 * rays and nodes and records the termination reason. Every ray is also reported to the radar
 * visual runtime, whose scan TryBuildPlan opens with BeginScan.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        /// <summary>
        /// Fills the list with up to eight distinct unit directions: along and against the goal,
        /// world up and down, a reference direction in the surface plane and its reverse, and the
        /// in-plane perpendicular and its reverse. Directions too close to one already added are
        /// dropped, so the list can be shorter. For a floor with an upward normal and a horizontal
        /// goal, the in-plane reference equals the goal and is not added twice.
        /// </summary>
        private static void BuildOwnerRadarDirections(
            Vector3 goalDirection,
            Vector3 surfaceNormal,
            Vector3 incomingDirection,
            List<Vector3> directions)
        {
            // The caller's list is reused, so it is emptied first; the order of adds decides which
            // of two near-equal directions survives.
            directions.Clear();
            AddOwnerRadarDirection(directions, goalDirection);
            AddOwnerRadarDirection(directions, -goalDirection);
            AddOwnerRadarDirection(directions, Vector3.up);
            AddOwnerRadarDirection(directions, Vector3.down);

            // Projects the goal onto the surface plane; without a usable normal the raw goal
            // direction is kept, and AddOwnerRadarDirection normalizes it later.
            Vector3 planeReference = surfaceNormal.sqrMagnitude > 0.001f
                ? Vector3.ProjectOnPlane(goalDirection, surfaceNormal).normalized
                : goalDirection;
            
            // The projection collapses when the goal runs along the normal, as when aiming
            // straight into a wall; the incoming direction projected onto the plane is used then,
            // and world forward if that is also missing.
            if (planeReference.sqrMagnitude <= 0.001f)
            {
                planeReference = incomingDirection.sqrMagnitude > 0.001f
                    ? Vector3.ProjectOnPlane(incomingDirection, surfaceNormal).normalized
                    : Vector3.forward;
            }

            // The cross product of normal and reference gives the sideways axis in the plane; with
            // no normal, world up is used, so the axis is horizontal.
            Vector3 tangentRight = surfaceNormal.sqrMagnitude > 0.001f
                ? Vector3.Cross(surfaceNormal, planeReference).normalized
                : Vector3.Cross(Vector3.up, planeReference).normalized;
            
            // Falls back to world right when the reference is parallel to the axis used in the
            // cross product and the result vanishes.
            if (tangentRight.sqrMagnitude <= 0.001f)
                tangentRight = Vector3.right;

            AddOwnerRadarDirection(directions, planeReference);
            AddOwnerRadarDirection(directions, -planeReference);
            AddOwnerRadarDirection(directions, tangentRight);
            AddOwnerRadarDirection(directions, -tangentRight);
        }

        /// <summary>
        /// Appends four diagonal rays around the goal, one per quadrant of a right/up frame built
        /// on the goal direction. For a unit goal, each sum has length about 1.436 and keeps only
        /// about 0.17 of it along the goal, so the diagonals sit roughly 80 degrees off the goal
        /// and reach sideways and vertically rather than forward.
        /// </summary>
        private static void AddTargetRadarSeedDiagonals(
            Vector3 goalDirection,
            List<Vector3> directions)
        {
            // right is horizontal and perpendicular to the goal; a vertical goal gives a zero
            // cross product, so world right is used.
            Vector3 right = Vector3.Cross(Vector3.up, goalDirection);
            if (right.sqrMagnitude <= 0.001f)
                right = Vector3.right;
            right.Normalize();
            
            // up completes the frame, perpendicular to both goal and right.
            Vector3 up = Vector3.Cross(goalDirection, right);
            if (up.sqrMagnitude <= 0.001f)
                up = Vector3.up;
            up.Normalize();

            AddOwnerRadarDirection(directions, (goalDirection * 0.25f + right + up).normalized);
            AddOwnerRadarDirection(directions, (goalDirection * 0.25f - right + up).normalized);
            AddOwnerRadarDirection(directions, (goalDirection * 0.25f + right - up).normalized);
            AddOwnerRadarDirection(directions, (goalDirection * 0.25f - right - up).normalized);
        }

        /// <summary>
        /// Adds a direction only if it is non-degenerate and not already represented. Vectors with
        /// squared length up to 0.001 are ignored, and the input is normalized before comparison,
        /// so stored entries are unit length.
        /// </summary>
        private static void AddOwnerRadarDirection(
            List<Vector3> directions,
            Vector3 direction)
        {
            if (direction.sqrMagnitude <= 0.001f)
                return;

            direction.Normalize();

            for (int index = 0; index < directions.Count; index++)
            {
                // A dot of 0.985 between unit vectors is an angle of roughly 10 degrees, so a new
                // direction within that angle of an existing one counts as a duplicate and the
                // earlier entry wins.
                if (Vector3.Dot(directions[index], direction) >= 0.985f)
                    return;
            }

            directions.Add(direction);
        }
        
        /// <summary>
        /// Tries an owner-linked clear plan first, then a straight steering approach, then a
        /// two-sided tangent search from the first wall. Returns true with a plan for a clear view,
        /// a clearance-checked candidate or an observation point. On failure plan stays null and
        /// metrics.TerminationReason names where the search stopped; the final candidate checks
        /// keep or extend the reason set after the search.
        /// </summary>
        private static bool TryBuildPlan(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            bool allowObservation,
            bool connectionRecoveryApplied,
            ExplorationSession explorationSession,
            Vector3 origin,
            RelayRoute initialRoute,
            bool allowOwnerLink,
            out WeakEntryPlan plan,
            ref RadarScanMetrics metrics)
        {
            // plan is null on every false return.
            plan = null;
            Vector3 targetPoint = target.getChestPosition();
            Vector3 toTarget = targetPoint - origin;
            // A target chest at the launch point gives no direction to cast along, so the search
            // stops before any visual scan starts.
            if (toTarget.sqrMagnitude <= 0.001f)
            {
                metrics.TerminationReason = "zero-target-vector";
                return false;
            }

            float rootDistance = toTarget.magnitude;

            Vector3 rootDirection = toTarget / rootDistance;

            // Opens a new visual scan for the owner; every ray cast below is added to it as a
            // parent, child, tangent or escape ray.
            DTIODroneWeakEntryRadarVisualRuntime.BeginScan(owner);

            // One traversal provider, built around the owner's position relative to Origin, is
            // shared by every TryConsiderCandidate call in this search.
            DTIOPlayerNavigationTraversalProvider traversalProvider =
                new DTIOPlayerNavigationTraversalProvider(
                    world,
                    owner.position - Origin.position,
                    Origin.position,
                    20f,
                    DTIOPlayerNavigationCore.ResolveOwnerUserId(owner, world),
                    null);

            WeakEntryCandidate best = default(WeakEntryCandidate);
            WeakEntryPlan linkedPlan;
            // When owner linking is allowed and a linked clear plan exists, it is returned at once
            // and this method casts no rays.
            if (allowOwnerLink &&
                TryBuildPlayerLinkedClearPlan(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    ref metrics,
                    out linkedPlan))
            {
                metrics.TerminationReason = "owner-linked-clear-route";
                plan = linkedPlan;
                return true;
            }
            
            // Start the mathematical cone from the drone, but accept any clear continuation.
            Vector3 steeringOrigin = origin;
            // The steering walk starts from the caller's origin and route; initialDepth remembers
            // the starting route length so the first pass can be told apart from later relay
            // steps.
            RelayRoute steeringRoute = initialRoute;

            int initialDepth = initialRoute.Count;
            RadarHit steeringHit = default(RadarHit);
            
            // Each pass casts one ray straight at the target chest from the current steering
            // point. The loop is left only by break, when a voxel blocks the ray; every other exit
            // returns, either with a clear-view plan or with a failure reason.
            while (true)
            {
                toTarget = targetPoint - steeringOrigin;
                rootDistance = toTarget.magnitude;
                if (rootDistance <= 0.001f)
                {
                    metrics.TerminationReason = "steering-zero-target-vector";
                    return false;
                }

                rootDirection = toTarget / rootDistance;

                // Rays never reach past RadarRange, nor past the target itself.
                float maximumRayDistance = Mathf.Min(RadarRange, rootDistance);
                // Only the first pass counts as a root beam; later passes start from an appended
                // relay point and are counted as relay and steering rays.
                bool useRootBeam =
                    steeringOrigin == origin &&
                    steeringRoute.Count == initialDepth;
                
                if (useRootBeam)
                {
                    metrics.RootRays++;
                }
                else
                {
                    metrics.RelayRays++;
                    metrics.SteeringRays++;
                }
                
                bool hasSteeringHit = TryCastFirstVoxel(
                    world,
                    steeringOrigin,
                    rootDirection,
                    maximumRayDistance,
                    out steeringHit);
                
                Vector3 steeringEndpoint = hasSteeringHit
                    ? steeringHit.Point
                    : steeringOrigin + rootDirection * maximumRayDistance;
                
                if (useRootBeam)
                {
                    DTIODroneWeakEntryRadarVisualRuntime.AddParentRay(
                        steeringOrigin,
                        steeringEndpoint,
                        hasSteeringHit);
                }
                else
                {
                    DTIODroneWeakEntryRadarVisualRuntime.AddChildRay(
                        steeringOrigin,
                        steeringEndpoint,
                        hasSteeringHit);
                }
                
                // Entity hits do not stop steering; only a voxel surface does, and that sends the
                // search on to the tangent branches.
                if (hasSteeringHit && !steeringHit.EntityHit)
                    break;
                
                bool hasFarClearCandidate = false;
                
                // A clear view is tested only once at least one relay point exists and the target
                // is within weapon range, with 0.1 as the floor for a zero or tiny range. On a
                // first pass with an empty starting route, the drone therefore always steps
                // forward instead.
                if (steeringRoute.Count > 0 &&
                    rootDistance <= Mathf.Max(0.1f, weapon.Range))
                {
                    RadarNode steeringClearNode = new RadarNode(
                        steeringOrigin,
                        Vector3.zero,
                        rootDirection,
                        maximumRayDistance,
                        steeringRoute,
                        rootDistance);
                    
                    // The node sits at the steering point with no surface normal;
                    // TryConsiderClearViewCandidate updates best by ref, and its ClearView flag is
                    // read back to decide success.
                    TryConsiderClearViewCandidate(
                        drone,
                        owner,
                        target,
                        weapon,
                        steeringClearNode,
                        ref best,
                        ref metrics);
                    
                    hasFarClearCandidate = best.ClearView;
                }
                
                if (hasFarClearCandidate)
                {
                    metrics.TerminationReason = "steering-clear-view";
                    
                    plan = new WeakEntryPlan(
                        target.entityId,
                        best,
                        drone.position);
                    
                    return true;
                }
                
                // The advance leaves a standoff of weapon range times DirectSteeringRangeFraction,
                // never under 1.5, and each step is capped at 9.55. With a standoff of 3, a target
                // 20 away gives a step of 9.55 and a target 5 away gives a step of 2; the step is
                // then compared with MinimumRelayAdvance.
                float advanceDistance = Mathf.Max(
                    1.5f,
                    weapon.Range * DirectSteeringRangeFraction);
                
                float forwardAdvance = Mathf.Min(
                    9.55f,
                    rootDistance - advanceDistance);
                
                // A step below MinimumRelayAdvance means the drone is already near its standoff
                // without a clear view, so steering fails instead of creeping.
                if (forwardAdvance < MinimumRelayAdvance)
                {
                    metrics.TerminationReason = "steering-clear-no-advance";
                    return false;
                }
                
                Vector3 nextSteeringOrigin =
                    steeringOrigin + rootDirection * forwardAdvance;
                
                // The step becomes a relay point only if TryAppendTangentPoint accepts it;
                // otherwise the straight line cannot continue and the search fails.
                if (!TryAppendTangentPoint(
                    owner,
                    world,
                    origin,
                    steeringOrigin,
                    steeringRoute,
                    nextSteeringOrigin,
                    out RelayRoute nextSteeringRoute,
                    ref metrics))
                {
                    metrics.TerminationReason = "steering-geometry-exhausted";
                    return false;
                }
                
                // The new point and its extended route become the next pass's start; the node and
                // depth metrics track the longest route reached.
                steeringOrigin = nextSteeringOrigin;
                steeringRoute = nextSteeringRoute;
                metrics.SteeringNodes++;
                metrics.NodeCount++;
                metrics.MaxDepth = Math.Max(
                    metrics.MaxDepth,
                    steeringRoute.Count);
            }

            // Past the loop, steeringHit is always a voxel hit, because the only break requires
            // one, so the representative normal comes from the blocking surface flattened by
            // ResolveHorizontalNormal.
            Vector3 rootRepresentativeNormal = steeringHit.EntityHit
                ? Vector3.zero
                : ResolveHorizontalNormal(
                    steeringHit.SurfaceNormal,
                    rootDirection);

            if (!steeringHit.EntityHit)
            {
                // The blocking surface itself is offered as a candidate from the last steering
                // point, before any branching.
                TryConsiderCandidate(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    steeringOrigin,
                    steeringOrigin,
                    steeringRoute,
                    rootDirection,
                    steeringHit,
                    ref best);
            }

            // Branches start as close to the wall as allowed, at the hit distance minus
            // RelaySurfaceClearance. If that gap is below MinimumRelayAdvance, or the append
            // fails, they start at the steering point itself.
            Vector3 branchRootPoint = steeringOrigin;
            RelayRoute branchRootRoute = steeringRoute;
            float remainingRootDistance =
                steeringHit.Distance - RelaySurfaceClearance;

            if (remainingRootDistance >= MinimumRelayAdvance)
            {
                Vector3 advancedOrigin =
                    steeringOrigin + rootDirection * remainingRootDistance;

                if (TryAppendTangentPoint(
                        owner,
                        world,
                        origin,
                        steeringOrigin,
                        steeringRoute,
                        advancedOrigin,
                        out RelayRoute advancedRoute,
                        ref metrics))
                {
                    branchRootPoint = advancedOrigin;
                    branchRootRoute = advancedRoute;
                }
            }

            // Both branches share the same root, route, incoming direction and normal; they differ
            // only in side, -1 for left and 1 for right, which ResolveSurfaceTangent uses to
            // choose the direction along the wall.
            TangentBranch left = new TangentBranch(
                -1,
                origin,
                branchRootPoint,
                branchRootRoute,
                rootDirection,
                rootRepresentativeNormal);

            TangentBranch right = new TangentBranch(
                1,
                origin,
                branchRootPoint,
                branchRootRoute,
                rootDirection,
                rootRepresentativeNormal);

            // The root hit either exposes the first tangent or consumes one
            // limited retreat into the opposite quadrant. The retreat keeps
            // both branches fixed and bounded; it is not a recursive search.
            bool rearEscapeUsed = false;
            bool advanced = false;

            // Branches alternate one step each, left first, so neither side runs far ahead. The
            // first step that registers a new clear-view candidate ends the search; a branch that
            // cannot step is marked invalid and skipped.
            while (left.Valid || right.Valid)
            {
                if (left.Valid &&
                    TryAdvanceTangentBranch(
                        drone,
                        owner,
                        target,
                        weapon,
                        world,
                        traversalProvider,
                        ref left,
                        ref best,
                        ref metrics))
                {
                    advanced = true;
                    break;
                }

                if (right.Valid &&
                    TryAdvanceTangentBranch(
                        drone,
                        owner,
                        target,
                        weapon,
                        world,
                        traversalProvider,
                        ref right,
                        ref best,
                        ref metrics))
                {
                    advanced = true;
                    break;
                }

                // When both sides are exhausted, the single rear escape may restart them from a
                // point behind the steering origin; a second exhaustion, or a failed escape, ends
                // the loop.
                if (!left.Valid && !right.Valid)
                {
                    if (rearEscapeUsed)
                        break;

                    rearEscapeUsed = true;
                    if (!TryBeginTangentRearEscape(
                        owner,
                        world,
                        origin,
                        steeringOrigin,
                        steeringRoute,
                        rootDirection,
                        rootRepresentativeNormal,
                        ref left,
                        ref right,
                        ref metrics))
                    {
                        break;
                    }
                }
            }

            // The reason records whether the loop ended on a clear view and whether the rear
            // escape was spent.
            metrics.TerminationReason = advanced
                ? "clear-route"
                : rearEscapeUsed
                    ? "geometry-exhausted-after-rear-escape"
                    : "geometry-exhausted";
            
            // With observation allowed, a result that is empty, or is neither a clear view nor an
            // openable door, is replaced by an observation point from the branches' final
            // positions if one qualifies; the reason then gains an -observation suffix.
            if (allowObservation &&
                (!best.Valid ||
                    (!best.ClearView && !best.OpenableDoor)))
            {
                if (TrySelectObservationCandidate(
                    origin,
                    targetPoint,
                    left,
                    right,
                    explorationSession,
                    out WeakEntryCandidate observationCandidate,
                    ref metrics))
                {
                    best = observationCandidate;
                    metrics.TerminationReason += "-observation";
                }
            }

            // Candidates that are neither a clear view nor an observation must also leave room for
            // the drone body at their exterior point; otherwise no plan is made and the reason set
            // above stays.
            if (!best.Valid ||
                (!best.ClearView &&
                    !best.Observation &&
                    !DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(
                        best.ExteriorPoint)))
            {
                return false;
            }

            // A breakable obstacle is refused when metrics record an owner-link attempt and
            // connection recovery was not applied; the suffix lets callers tell this refusal
            // apart.
            if (!connectionRecoveryApplied &&
                metrics.OwnerLinkAttempted &&
                best.Kind == WeakEntryCandidateKind.BreakableObstacle)
            {
                metrics.TerminationReason += "-owner-link-required";
                return false;
            }

            // The plan stores the target id, the chosen candidate and the drone's position at
            // planning time.
            plan = new WeakEntryPlan(
                target.entityId,
                best,
                drone.position);
            return true;
        }

        /// <summary>
        /// Takes one step of a tangent branch and returns true only when that step registers a new
        /// clear-view candidate. Otherwise it returns false after moving the branch, either toward
        /// the target up to the wall it sees or sideways along the best of up to seven fan rays. It
        /// also returns false after marking the branch invalid when neither gives a usable step.
        /// </summary>
        private static bool TryAdvanceTangentBranch(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            ref TangentBranch branch,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            // An invalid branch stays invalid; the ray counter is charged before any cast.
            if (!branch.Valid ||
                !TryConsumeTangentRay(
                    RadarRayKind.Relay,
                    ref metrics))
            {
                branch.Valid = false;
                return false;
            }

            // Each step counts as a node, and MaxDepth follows the deepest branch step so far.
            metrics.NodeCount++;
            metrics.MaxDepth = Math.Max(metrics.MaxDepth, branch.Depth);

            // Each step first looks from the branch point straight at the target chest.
            Vector3 visibilityToTarget =
                target.getChestPosition() - branch.Point;
            float visibilityDistance = visibilityToTarget.magnitude;
            if (visibilityDistance <= 0.001f)
            {
                branch.Valid = false;
                return false;
            }

            Vector3 visibilityDirection =
                visibilityToTarget / visibilityDistance;

            float visibilityMaximumDistance =
                Mathf.Min(RadarRange, visibilityDistance);
            
            bool hasVisibilityHit = TryCastFirstVoxel(
                world,
                branch.Point,
                visibilityDirection,
                visibilityMaximumDistance,
                out RadarHit visibilityHit);

            Vector3 visibilityEndpoint = hasVisibilityHit
                ? visibilityHit.Point
                : (branch.Point + visibilityDirection * visibilityMaximumDistance);

            DTIODroneWeakEntryRadarVisualRuntime.AddTangentRay(
                branch.Point,
                visibilityEndpoint,
                hasVisibilityHit);

            // A clear ray, or one that stops on an entity, counts as a view only when the target
            // is within RadarRange; for a farther target a missed ray proves nothing.
            if ((!hasVisibilityHit || visibilityHit.EntityHit) &&
                visibilityDistance <= RadarRange)
            {
                int previousClearCandidates =
                    metrics.ClearViewCandidates;
                
                TryConsiderClearViewCandidate(
                    drone,
                    owner,
                    target,
                    weapon,
                    branch.ToRadarNode(),
                    ref best,
                    ref metrics);

                // Success is judged by whether TryConsiderClearViewCandidate raised the clear-view
                // counter during this call.
                if (metrics.ClearViewCandidates >
                    previousClearCandidates)
                {
                    metrics.TangentLeaveEvents++;
                    return true;
                }
            }
            
            // A wall between branch and target becomes the branch's surface and is offered as a
            // candidate; the branch then tries to close in on it along the sight line.
            if (hasVisibilityHit &&
                !visibilityHit.EntityHit)
            {
                branch.SurfaceNormal = ResolveHorizontalNormal(
                    visibilityHit.SurfaceNormal,
                    visibilityDirection);

                TryConsiderCandidate(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    branch.Point,
                    branch.Point,
                    branch.Route,
                    visibilityDirection,
                    visibilityHit,
                    ref best);

                float visibilityAdvance =
                    visibilityHit.Distance - RelaySurfaceClearance;

                // Moving toward the target, up to RelaySurfaceClearance short of the wall, is
                // preferred over sliding. When the append succeeds, the step ends here as a
                // contact rebind, and the next call looks at the target again from closer.
                if (visibilityAdvance >= MinimumRelayAdvance)
                {
                    Vector3 advancedPoint =
                        branch.Point +
                        visibilityDirection * visibilityAdvance;

                    if (TryAppendTangentPoint(
                            owner,
                            world,
                            branch.Origin,
                            branch.Point,
                            branch.Route,
                            advancedPoint,
                            out RelayRoute advancedRoute,
                            ref metrics))
                    {
                        branch.Point = advancedPoint;
                        branch.Route = advancedRoute;
                        branch.IncomingDirection =
                            visibilityDirection;
                        branch.Depth++;
                        metrics.ContactRebinds++;
                        return false;
                    }
                }
            }
            
            // Without a rebind the branch slides; the tangent comes from the current surface
            // normal, the incoming direction and the side.
            Vector3 tangent = ResolveSurfaceTangent(
                branch.SurfaceNormal,
                branch.IncomingDirection,
                branch.Side);
            if (tangent.sqrMagnitude <= 0.001f)
            {
                branch.Valid = false;
                return false;
            }

            tangent.Normalize();
            // incoming is the previous travel direction flattened onto the surface plane.
            Vector3 incoming = branch.SurfaceNormal.sqrMagnitude > 0.001f
                ? Vector3.ProjectOnPlane(
                    branch.IncomingDirection,
                    branch.SurfaceNormal).normalized
                : branch.IncomingDirection.normalized;
            // A dot below -0.25 means the tangent points back more than about 104 degrees from
            // where the branch came from, so it is reversed.
            if (incoming.sqrMagnitude > 0.001f &&
                Vector3.Dot(tangent, incoming) < -0.25f)
            {
                // A reused temporary tangent cannot instruct the drone to
                // retrace its immediately preceding segment.
                tangent = -tangent;
            }
            metrics.RelayCones++;
            
            // next collects the best of up to seven rays: the base tangent, two turned by
            // TangentFanDegrees toward and away from the surface normal, and four pitched up and
            // down by TangentVerticalPitchDegrees and by 45 degrees. All are scored against the
            // base tangent, and because a later ray needs strictly more progress, the base tangent
            // wins ties.
            TangentAdvance next = default(TangentAdvance);
            TryOfferTangentAdvance(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                tangent,
                tangent,
                ref branch,
                ref next,
                ref best,
                ref metrics);

            // RotateTowards with a zero magnitude delta turns the unit tangent by at most
            // TangentFanDegrees toward the normal and keeps it unit length; with no normal, the
            // same tangent is offered again.
            Vector3 strongerTangent = branch.SurfaceNormal.sqrMagnitude > 0.001f
                ? Vector3.RotateTowards(
                    tangent,
                    branch.SurfaceNormal.normalized,
                    TangentFanDegrees * Mathf.Deg2Rad,
                    0f)
                : tangent;
            TryOfferTangentAdvance(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                strongerTangent,
                tangent,
                ref branch,
                ref next,
                ref best,
                ref metrics);

            Vector3 weakerTangent = branch.SurfaceNormal.sqrMagnitude > 0.001f
                ? Vector3.RotateTowards(
                    tangent,
                    -branch.SurfaceNormal.normalized,
                    TangentFanDegrees * Mathf.Deg2Rad,
                    0f)
                : tangent;
            TryOfferTangentAdvance(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                weakerTangent,
                tangent,
                ref branch,
                ref next,
                ref best,
                ref metrics);

            OfferVerticalTangentAdvance(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                tangent,
                TangentVerticalPitchDegrees,
                ref branch,
                ref next,
                ref best,
                ref metrics);

            OfferVerticalTangentAdvance(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                tangent,
                45f,
                ref branch,
                ref next,
                ref best,
                ref metrics);

            // A step with less than 0.2 progress along the tangent counts as stuck, and the branch
            // is dropped.
            if (!next.Valid ||
                next.Progress < 0.2f)
            {
                branch.Valid = false;
                return false;
            }

            // The branch moves to the winning point; when that ray gave no normal, the previous
            // one is kept so later tangents still have a surface to follow.
            branch.Point = next.Point;
            branch.Route = next.Route;
            branch.IncomingDirection = next.Direction;
            if (next.SurfaceNormal.sqrMagnitude > 0.001f)
                branch.SurfaceNormal = next.SurfaceNormal;
            branch.Depth++;
            return false;
        }

        /// <summary>
        /// Offers the tangent pitched up and then down by pitchDegrees, each scored against the
        /// unpitched tangent, so steeper pitches earn less progress; for a horizontal tangent
        /// pitched 45 degrees, a step keeps about 71 percent of its length as progress.
        /// </summary>
        private static void OfferVerticalTangentAdvance(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 tangent,
            float pitchDegrees,
            ref TangentBranch branch,
            ref TangentAdvance next,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            Vector3 upwardTangent = Vector3.RotateTowards(
                tangent,
                Vector3.up,
                pitchDegrees * Mathf.Deg2Rad,
                0f);
            
            TryOfferTangentAdvance(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                upwardTangent,
                tangent,
                ref branch,
                ref next,
                ref best,
                ref metrics);

            Vector3 downwardTangent = Vector3.RotateTowards(
                tangent,
                Vector3.down,
                pitchDegrees * Mathf.Deg2Rad,
                0f);
            
            TryOfferTangentAdvance(
                drone,
                owner,
                target,
                weapon,
                world,
                traversalProvider,
                downwardTangent,
                tangent,
                ref branch,
                ref next,
                ref best,
                ref metrics);
        }

        /// <summary>
        /// Casts one ray from the branch point and, if a relay point along it can be appended,
        /// offers that point into next, scored by its progress along tangent. Any voxel the ray
        /// hits is also offered as a candidate, whether or not the step is kept.
        /// </summary>
        private static void TryOfferTangentAdvance(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 direction,
            Vector3 tangent,
            ref TangentBranch branch,
            ref TangentAdvance next,
            ref WeakEntryCandidate best,
            ref RadarScanMetrics metrics)
        {
            if (!TryConsumeTangentRay(RadarRayKind.Relay, ref metrics))
                return;

            direction.Normalize();
            bool hasHit = TryCastFirstVoxel(
                world,
                branch.Point,
                direction,
                RadarRange,
                out RadarHit hit);

            Vector3 displayEnd = hasHit
                ? hit.Point
                : branch.Point + direction * RadarRange;
            
            DTIODroneWeakEntryRadarVisualRuntime.AddTangentRay(
                branch.Point,
                displayEnd,
                hasHit);

            if (hasHit && !hit.EntityHit)
            {
                TryConsiderCandidate(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    branch.Point,
                    branch.Point,
                    branch.Route,
                    direction,
                    hit,
                    ref best);
            }

            // The step stays RelaySurfaceClearance short of a hit, or may use the full RadarRange
            // on a miss, then takes TangentStepFraction of that, capped at TangentWallStep.
            float travelLimit = hasHit
                ? Mathf.Max(0f, hit.Distance - RelaySurfaceClearance)
                : RadarRange;
            float nextDistance = Mathf.Min(
                TangentWallStep,
                travelLimit * TangentStepFraction);
            if (nextDistance < MinimumRelayAdvance)
                return;

            Vector3 nextPoint = branch.Point + direction * nextDistance;
            if (!TryAppendTangentPoint(
                owner,
                world,
                branch.Origin,
                branch.Point,
                branch.Route,
                nextPoint,
                out RelayRoute route,
                ref metrics))
            {
                return;
            }

            // Progress is the step projected onto the unit base tangent, that is the step length
            // times the cosine between ray and tangent; a ray turned away from the tangent scores
            // zero or less.
            float progress = Vector3.Dot(
                nextPoint - branch.Point,
                tangent);
            // An offer needs strictly greater progress to replace an earlier one, so the first ray
            // offered wins a tie.
            if (next.Valid && progress <= next.Progress)
                return;

            // A voxel hit supplies the new surface normal; a miss or an entity hit keeps the
            // branch's current one.
            Vector3 surfaceNormal = hasHit && !hit.EntityHit
                ? ResolveHorizontalNormal(hit.SurfaceNormal, direction)
                : branch.SurfaceNormal;
            
            next = new TangentAdvance(
                nextPoint,
                direction,
                surfaceNormal,
                route,
                progress);
        }

        /// <summary>
        /// Validates and appends a relay point. A point is rejected if it lies outside the owner's
        /// combat activity box, within RelayAncestorExclusion of the route origin or of any point
        /// already on the route, or cannot be reached from the parent by a clear movement segment.
        /// On these rejections result is the input route unchanged.
        /// </summary>
        private static bool TryAppendTangentPoint(
            EntityPlayer owner,
            World world,
            Vector3 origin,
            Vector3 parentPoint,
            RelayRoute route,
            Vector3 point,
            out RelayRoute result,
            ref RadarScanMetrics metrics)
        {
            result = route;
            // The checks short-circuit in order, so the ray-cast segment test runs only for points
            // that pass the box and distance checks.
            if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, point) ||
                (point - origin).sqrMagnitude < RelayAncestorExclusion * RelayAncestorExclusion ||
                route.ContainsNear(point, RelayAncestorExclusion) ||
                !IsMovementSegmentClear(world, parentPoint, point))
            {
                return false;
            }

            // The route's own refusal is counted in RouteCapacityRejects, separately from the
            // geometric rejections above.
            if (!route.TryAppend(parentPoint, point, out result))
            {
                metrics.RouteCapacityRejects++;
                return false;
            }

            return true;
        }

        /// <summary>
        /// A segment is clear when the destination has drone-body clearance and nothing is hit
        /// along it. The cast stops 0.08 short of the destination, with a floor of 0.05: a 2-unit
        /// segment casts 1.92 and a 0.1-unit segment casts 0.05. Any reported hit, including an
        /// entity, blocks the segment.
        /// </summary>
        internal static bool IsMovementSegmentClear(
            World world,
            Vector3 start,
            Vector3 destination)
        {
            if (world == null ||
                !DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(destination))
            {
                return false;
            }

            Vector3 offset = destination - start;
            // Segments shorter than about 0.03 have no usable direction and need only the
            // clearance check.
            if (offset.sqrMagnitude <= 0.001f)
                return true;

            return !TryCastFirstVoxel(
                world,
                start,
                offset.normalized,
                Mathf.Max(0.05f, offset.magnitude - 0.08f),
                out _);
        }

        /// <summary>
        /// Like IsMovementSegmentClear, except that hits on this drone or on other drones of the
        /// same owner are stepped over, up to SharedRouteMaximumJoinProbes times. A voxel hit or
        /// any other entity hit fails the segment and is returned in blocker; running out of probes
        /// before the remaining distance falls to 0.05 also fails, with blocker left default.
        /// </summary>
        private static bool IsFriendlyAwareSegmentClear(
            EntityDrone drone,
            EntityPlayer owner,
            World world,
            Vector3 start,
            Vector3 destination,
            string context,
            out RadarHit blocker)
        {
            blocker = default(RadarHit);

            if (drone == null ||
                owner == null ||
                world == null ||
                !DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(destination))
            {
                return false;
            }

            Vector3 offset = destination - start;
            float remainingDistance = Mathf.Max(
                0f,
                offset.magnitude - 0.08f);
            // With the 0.08 end margin, segments up to 0.13 long pass on the clearance check
            // alone.
            if (remainingDistance <= 0.05f)
                return true;

            Vector3 direction = offset.normalized;
            Vector3 scanOrigin = start;
            for (int attempt = 0;
                 attempt < SharedRouteMaximumJoinProbes && remainingDistance > 0.05f;
                 attempt++)
            {
                if (!TryCastFirstVoxel(
                    world,
                    scanOrigin,
                    direction,
                    remainingDistance,
                    out RadarHit hit))
                {
                    return true;
                }

                if (!hit.EntityHit ||
                    !IsSelfOrOwnedDroneHit(hit, drone, owner))
                {
                    blocker = hit;
                    return false;
                }

                // Each skipped friendly hit is logged under a key built from the drone, the hit
                // entity and the context, throttled by 1.25.
                LogThrottled(
                    "friendly-segment-skip",
                    drone.entityId + ":" + hit.EntityId + ":" + context,
                    "drone=" + drone.entityId +
                        " owner=" + owner.entityId +
                        " hitDrone=" + hit.EntityId +
                        " context=" + context +
                        " hostileEntitiesStillBlock=True",
                    1.25f);

                // The scan restarts past the friendly hit, moving by at least
                // OwnerScanSpacingSeconds and never beyond what remains.
                float advance = Mathf.Min(
                    remainingDistance,
                    Mathf.Max(
                        OwnerScanSpacingSeconds,
                        hit.Distance + OwnerScanSpacingSeconds));
                
                scanOrigin += direction * advance;
                remainingDistance -= advance;
            }

            return remainingDistance <= 0.05f;
        }

        /// <summary>
        /// True only when the hit entity is an EntityDrone that is either this drone, matched by
        /// entity id, or belongs to the owner; a missing drone or owner gives false.
        /// </summary>
        private static bool IsSelfOrOwnedDroneHit(
            RadarHit hit,
            EntityDrone drone,
            EntityPlayer owner)
        {
            EntityDrone hitDrone = hit.HitEntity as EntityDrone;
            return hitDrone != null &&
                drone != null &&
                owner != null &&
                (hitDrone.entityId == drone.entityId ||
                    hitDrone.belongsToPlayerId(owner.entityId));
        }

        /// <summary>
        /// Picks an observation point from the final left and right branch positions. bestDistance
        /// starts at -1, so the first qualifying branch is always taken, and the right branch
        /// replaces it only under the rules in TryOfferObservationCandidate.
        /// </summary>
        private static bool TrySelectObservationCandidate(
            Vector3 origin,
            Vector3 targetPoint,
            TangentBranch left,
            TangentBranch right,
            ExplorationSession explorationSession,
            out WeakEntryCandidate candidate,
            ref RadarScanMetrics metrics)
        {
            candidate = default(WeakEntryCandidate);
            float bestDistance = -1f;
            float bestTargetDistance = float.MaxValue;
            TryOfferObservationCandidate(
                origin,
                targetPoint,
                left,
                explorationSession,
                ref candidate,
                ref bestDistance,
                ref bestTargetDistance,
                ref metrics);
            TryOfferObservationCandidate(
                origin,
                targetPoint,
                right,
                explorationSession,
                ref candidate,
                ref bestDistance,
                ref bestTargetDistance,
                ref metrics);
            return candidate.Valid;
        }

        /// <summary>
        /// A branch qualifies when it has a relay point, lies between ObservationMinimumDistance
        /// and ObservationMaximumDistance from the origin, and is not near a point the exploration
        /// session already holds. The farther point from origin wins; distances within 0.05 count
        /// as equal, and then the one nearer the target wins. For example, left at 8.00 and right
        /// at 8.03 count as equal, so right wins only if it is closer to the target.
        /// </summary>
        private static void TryOfferObservationCandidate(
            Vector3 origin,
            Vector3 targetPoint,
            TangentBranch branch,
            ExplorationSession explorationSession,
            ref WeakEntryCandidate candidate,
            ref float bestDistance,
            ref float bestTargetDistance,
            ref RadarScanMetrics metrics)
        {
            // An empty route means no relay point was ever appended to this branch.
            if (branch.Route.Count <= 0)
                return;

            float distance = Vector3.Distance(origin, branch.Point);
            if (distance < ObservationMinimumDistance || distance > ObservationMaximumDistance)
                return;

            if (explorationSession != null &&
                explorationSession.ContainsNear(branch.Point, ExplorationNoveltyDistance))
            {
                metrics.ExplorationNoveltyRejects++;
                return;
            }

            float targetDistance = Vector3.Distance(
                branch.Point,
                targetPoint);
            if (distance + 0.05f < bestDistance ||
                (Mathf.Abs(distance - bestDistance) <= 0.05f &&
                    targetDistance >= bestTargetDistance))
            {
                return;
            }

            candidate = new WeakEntryCandidate(
                branch.Point,
                targetPoint,
                branch.Route,
                true);
            bestDistance = distance;
            bestTargetDistance = targetDistance;
        }

        /// <summary>
        /// Restarts both branches once from behind the wall. It casts directly away from the target
        /// from the steering point, steps TangentStepFraction of the clear distance capped at
        /// TangentRearEscapeStep, and appends that point to the steering route. Both new branches
        /// start there, heading away from the target with the root normal, so the search resumes in
        /// the opposite quadrant.
        /// </summary>
        private static bool TryBeginTangentRearEscape(
            EntityPlayer owner,
            World world,
            Vector3 routeOrigin,
            Vector3 escapeOrigin,
            RelayRoute prefixRoute,
            Vector3 targetDirection,
            Vector3 rootNormal,
            ref TangentBranch left,
            ref TangentBranch right,
            ref RadarScanMetrics metrics)
        {
            if (!TryConsumeTangentRay(RadarRayKind.Escape, ref metrics))
                return false;

            Vector3 escapeDirection = -targetDirection;
            bool hit = TryCastFirstVoxel(
                world,
                escapeOrigin,
                escapeDirection,
                RadarRange,
                out RadarHit escapeHit);

            Vector3 displayEnd = hit
                ? escapeHit.Point
                : escapeOrigin + escapeDirection * RadarRange;
            
            DTIODroneWeakEntryRadarVisualRuntime.AddEscapeRay(
                escapeOrigin,
                displayEnd,
                hit);

            // A hit leaves RelaySurfaceClearance to the surface; a miss allows the full RadarRange
            // before the fraction and the cap apply.
            float distance = hit
                ? Mathf.Max(0f, escapeHit.Distance - RelaySurfaceClearance)
                : RadarRange;
            float escapeAdvance = Mathf.Min(TangentRearEscapeStep, distance * TangentStepFraction);
            if (escapeAdvance < MinimumRelayAdvance)
                return false;

            Vector3 escapePoint = escapeOrigin + escapeDirection * escapeAdvance;
            if (!TryAppendTangentPoint(
                    owner,
                    world,
                    routeOrigin,
                    escapeOrigin,
                    prefixRoute,
                    escapePoint,
                    out RelayRoute escapeRoute,
                    ref metrics))
            {
                return false;
            }

            // Overwriting both branches by ref discards their earlier positions, so a later
            // observation choice sees only positions reached after the escape.
            left = new TangentBranch(
                -1,
                routeOrigin,
                escapePoint,
                escapeRoute,
                escapeDirection,
                rootNormal);
            right = new TangentBranch(
                1,
                routeOrigin,
                escapePoint,
                escapeRoute,
                escapeDirection,
                rootNormal);
            metrics.RearEscapes++;
            return true;
        }

        /// <summary>
        /// Records each tangent or escape ray in RelayRays, and escape rays also in EscapeRays; it
        /// returns true in every case, so the ray is always cast.
        /// </summary>
        private static bool TryConsumeTangentRay(
            RadarRayKind kind,
            ref RadarScanMetrics metrics)
        {
            metrics.RelayRays++;
            if (kind == RadarRayKind.Escape)
                metrics.EscapeRays++;
            return true;
        }
        
        /// <summary>
        /// Casts one root ray through a point of the parent cone given by disk coordinates,
        /// advances half of its clear distance to make a seed node, and reports the hit surface and
        /// candidate. Rays left of centre feed the left seed and root surface, rays right of centre
        /// feed the right ones, and rays within 0.05 of centre feed both.
        /// </summary>
        private static void ScanRootRay(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 origin,
            Vector3 forward,
            Vector3 right,
            Vector3 up,
            float diskX,
            float diskY,
            ref WeakEntryCandidate best,
            ref RadarNode leftSeed,
            ref RadarNode rightSeed,
            ref SurfaceObservation leftRootSurface,
            ref SurfaceObservation rightRootSurface,
            ref RadarScanMetrics metrics)
        {
            metrics.RootRays++;

            // diskX and diskY offset the forward axis along right and up, scaled by
            // ParentConeScale; normalizing turns that offset into an angle inside the cone.
            Vector3 direction = (
                forward +
                right * diskX * ParentConeScale +
                up * diskY * ParentConeScale
            ).normalized;

            bool hit = TryCastFirstVoxel(
                world,
                origin,
                direction,
                RadarRange,
                out RadarHit voxelHit);

            Vector3 rootEndpoint = hit
                ? voxelHit.Point
                : origin + direction * RadarRange;

            DTIODroneWeakEntryRadarVisualRuntime.AddParentRay(
                origin,
                rootEndpoint,
                hit);

            // The usable distance stops RelaySurfaceClearance before a hit, or is the whole
            // RadarRange on a miss.
            float emissionDistance = hit
                ? Mathf.Max(0f, voxelHit.Distance - RelaySurfaceClearance)
                : RadarRange;

            // Spend half the successful root beam before scheduling child
            // cells.
            float advanceDistance = emissionDistance * 0.5f;
            
            RelayRoute route = default(RelayRoute);
            RadarNode seed = default(RadarNode);
            Vector3 steerOrigin = origin;
            
            // A seed exists only if the half distance reaches MinimumRelayAdvance and the advanced
            // point lies inside the owner's combat activity box; otherwise route and seed stay
            // default and the candidate below is considered from the origin.
            if (advanceDistance >= MinimumRelayAdvance)
            {
                Vector3 advancedOrigin =
                    origin + direction * advanceDistance;
                
                if (DTIODroneCombatActivityBoxRuntime.Contains(
                    owner,
                    advancedOrigin))
                {
                    route = RelayRoute.Create(origin, advancedOrigin);
                    
                    // The seed's score is the clear distance plus three quarters of the sideways
                    // offset, favouring rays that reach far and spread wide; a clear distance of
                    // 10, advanced 5 units with 1 unit sideways, scores 10.75.
                    float lateralOffset = Mathf.Abs(
                        Vector3.Dot(advancedOrigin - origin, right));
                    
                    seed = new RadarNode(
                        advancedOrigin,
                        hit && !voxelHit.EntityHit
                            ? ResolveHorizontalNormal(
                                voxelHit.SurfaceNormal,
                                direction)
                            : Vector3.zero,
                        direction,
                        emissionDistance,
                        route,
                        emissionDistance + lateralOffset * 0.75f);
                    
                    steerOrigin = advancedOrigin;
                    
                    // OfferRootSeed decides whether this seed replaces the side's current one.
                    if (diskX <= 0.05f)
                        OfferRootSeed(seed, ref leftSeed);

                    if (diskX >= -0.05f)
                        OfferRootSeed(seed, ref rightSeed);
                }
            }

            if (hit)
            {
                // Only voxel hits describe a surface for the side's root observation; entity hits
                // are still offered as candidates below.
                if (!voxelHit.EntityHit)
                {
                    Vector3 observedSurfaceNormal =
                        ResolveHorizontalNormal(
                            voxelHit.SurfaceNormal,
                            direction);
                    
                    if (diskX <= 0.05f)
                        leftRootSurface.Offer(
                            observedSurfaceNormal,
                            voxelHit.Distance);
                    
                    if (diskX >= -0.05f)
                        rightRootSurface.Offer(
                            observedSurfaceNormal,
                            voxelHit.Distance);
                }

                // The candidate receives the true origin and, separately, the steering origin and
                // route, which stay the origin and the default route when no seed was made.
                TryConsiderCandidate(
                    drone,
                    owner,
                    target,
                    weapon,
                    world,
                    traversalProvider,
                    origin,
                    steerOrigin,
                    route,
                    direction,
                    voxelHit,
                    ref best);
            }
        }
    }
}
