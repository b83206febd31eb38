/*
 * While a radar scan runs, TryConsiderCandidate turns each structural hit into an entry candidate.
 * It derives an exterior hold point and a passage point from the hit point and the ray direction,
 * filters them against the owner's activity box, body clearance and the breach policy, and keeps
 * the preferred one in the caller's ref slot. Each tick, TryStepPlan drives a formed plan through
 * ToAnchor, ToExterior, then Firing or Door, then Passage. When a phase finishes, the same tick
 * falls through to the next phase. The plan object carries the phase, route index, verified index
 * and passage flag between ticks. Each false return from the steps in this file clears the plan
 * first.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // The radar's two remaining steps: weighing one structural hit as an entry
    // candidate while a scan runs, and walking a formed plan through its phases
    // (anchor, exterior hold point, door or firing, passage) one tick at a time.
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        /// <summary>
        /// Classifies the block a radar ray hit. An owner-openable door or a
        /// breakable block that the breach policy authorizes becomes a
        /// candidate: the drone reaches the anchor along the route, holds at
        /// the exterior point in front of the surface, and passes to the far
        /// side. The best candidate so far is kept in <paramref name="best"/>.
        /// </summary>
        private static void TryConsiderCandidate(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 rayOrigin,
            Vector3 anchorPoint,
            RelayRoute route,
            Vector3 direction,
            RadarHit hit,
            ref WeakEntryCandidate best)
        {
            // Entity hits are never candidates, and a near-zero direction cannot be normalized, so
            // both end the check before any point is derived.
            if (drone == null || owner == null || target == null || world == null ||
                !hit.Valid || hit.EntityHit || direction.sqrMagnitude <= 0.001f)
            {
                return;
            }

            direction = direction.normalized;
            Vector3 aimPoint = hit.Point;
            // The exterior point lies ExteriorClearance back along the ray from the hit, on the
            // drone's side of the surface. The passage point lies PassageClearance beyond the hit,
            // on the far side.
            Vector3 exteriorPoint = aimPoint - direction * ExteriorClearance;
            Vector3 surfaceNormal = ResolveHorizontalNormal(hit.SurfaceNormal, direction);
            // Passing opposite the resolved normal goes straight through the surface even when the
            // ray struck it at a slant. The ray direction is used only when the normal resolves to
            // near zero.
            Vector3 passageDirection = surfaceNormal.sqrMagnitude > 0.001f
                ? -surfaceNormal
                : direction;
            Vector3 passagePoint = aimPoint + passageDirection * PassageClearance;
            // All three points must stay inside the owner's combat activity box. This rejection is
            // silent, unlike the policy rejection below, which is logged.
            if (!DTIODroneCombatActivityBoxRuntime.Contains(owner, anchorPoint) ||
                !DTIODroneCombatActivityBoxRuntime.Contains(owner, exteriorPoint) ||
                !DTIODroneCombatActivityBoxRuntime.Contains(owner, passagePoint) ||
                !DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(exteriorPoint))
            {
                return;
            }

            // The candidate is built from the policy's output block position and value, not from
            // the raw hit, so the two may differ.
            if (!DTIODroneObstacleBreachPolicyRuntime.TryClassifyWeakEntryCandidate(
                    drone,
                    target,
                    world,
                    rayOrigin,
                    aimPoint,
                    hit.BlockPosition,
                    hit.BlockValue,
                    hit.ColliderLayer,
                    traversalProvider,
                    out Vector3i blockPosition,
                    out BlockValue blockValue,
                    out bool openableDoor,
                    out int remainingHealth,
                    out string diagnostics))
            {
                // The throttle key pairs the drone with the hit block, so rays that keep striking
                // the same block do not flood the log.
                LogThrottled(
                    "candidate-rejected",
                    drone.entityId + ":" + hit.BlockPosition,
                    "drone=" + drone.entityId +
                        " target=" + target.entityId +
                        " block=" + hit.BlockPosition +
                        " reason=" + diagnostics,
                    1.25f);
                return;
            }

            Vector3 routeEnd = route.Count > 0 ? route.Last : anchorPoint;
            // Total travel is the route length, plus the gap from the route's end to the anchor,
            // plus the leg from the anchor to the exterior point. For example, 12 along the route,
            // 3 to the anchor and 2 to the exterior gives 17. With an empty route, routeEnd is the
            // anchor itself, so the middle term is 0.
            float routeDistance = route.TotalDistance +
                Vector3.Distance(routeEnd, anchorPoint) +
                Vector3.Distance(anchorPoint, exteriorPoint);
            WeakEntryCandidate candidate = new WeakEntryCandidate(
                blockPosition,
                blockValue,
                openableDoor,
                remainingHealth,
                anchorPoint,
                exteriorPoint,
                passagePoint,
                aimPoint,
                passageDirection,
                route,
                routeDistance);
            // The first accepted candidate always replaces the default, invalid best. Later ones
            // replace it only when IsPreferredTo says so.
            if (!best.Valid || candidate.IsPreferredTo(best))
            {
                best = candidate;
            }
        }

        /// <summary>
        /// Advances the drone's plan by one tick and returns the movement
        /// directive for it. False when the plan has ended or became invalid:
        /// it is then cleared and normal combat takes over again.
        /// </summary>
        private static bool TryStepPlan(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            WeakEntryPlan plan,
            out DTIOWeakEntryDirective directive)
        {
            // The directive starts as the default value, so every false return hands back an empty
            // directive.
            directive = default(DTIOWeakEntryDirective);
            World world = GameManager.Instance != null
                ? GameManager.Instance.World : null;
            if (drone == null || owner == null || target == null ||
                plan == null || world == null)
            {
                ClearForDrone(drone, "plan-step-invalid-context");
                return false;
            }

            // Observation and clear-view plans have their own steppers; the phase logic below only
            // serves entry plans.
            if (plan.Observation)
                return TryStepObservationPlan(drone, owner, target, world, plan, out directive);
            if (plan.ClearView)
                return TryStepClearViewPlan(drone, owner, target, world, plan, out directive);

            if (plan.Phase == WeakEntryPhase.ToAnchor)
            {
                // Every route point already within arrival distance is skipped in one tick.
                // Resetting the verified index forces the segment to the new target point to be
                // checked again.
                while (plan.RoutePointIndex < plan.Route.Count &&
                    HasArrived(drone.position, plan.Route.Get(plan.RoutePointIndex), AnchorArrivalDistance))
                {
                    plan.RoutePointIndex++;
                    plan.VerifiedRoutePointIndex = -1;
                }

                bool onRoute = plan.RoutePointIndex < plan.Route.Count;
                if (onRoute || !HasArrived(drone.position, plan.AnchorPoint, AnchorArrivalDistance))
                {
                    // Route points come first, then the anchor, which uses index Route.Count. The
                    // label counts the anchor as the last step: with 3 route points it reads 1/4
                    // at the start and 4/4 when heading for the anchor.
                    Vector3 next = onRoute ? plan.Route.Get(plan.RoutePointIndex) : plan.AnchorPoint;
                    if (!TryVerifyPlanSegment(drone, owner, world, plan, plan.RoutePointIndex, next, "anchor"))
                        return false;
                    directive = Move(
                        next,
                        plan.AimPoint,
                        AnchorArrivalDistance,
                        "weak-entry-anchor " + (plan.RoutePointIndex + 1) + "/" + (plan.Route.Count + 1));
                    return true;
                }

                // There is no return here, so the exterior step below already runs in this same
                // tick.
                plan.Phase = WeakEntryPhase.ToExterior;
                plan.VerifiedRoutePointIndex = -1;
                Log("anchor-reached",
                    "drone=" + drone.entityId +
                    " target=" + target.entityId +
                    " block=" + plan.BlockPosition +
                    " anchor=" + plan.AnchorPoint);
            }

            if (plan.Phase == WeakEntryPhase.ToExterior)
            {
                if (!HasArrived(drone.position, plan.ExteriorPoint, ExteriorArrivalDistance))
                {
                    // Index Route.Count + 1 is one past the anchor's index. This keeps the
                    // exterior leg's verification from being mistaken for the anchor's.
                    if (!TryVerifyPlanSegment(drone, owner, world, plan, plan.Route.Count + 1, plan.ExteriorPoint, "exterior"))
                        return false;
                    directive = Move(
                        plan.ExteriorPoint,
                        plan.AimPoint,
                        ExteriorArrivalDistance,
                        "weak-entry-exterior");
                    return true;
                }

                // An owner-openable door skips firing and goes straight to the door step.
                plan.Phase = plan.OpenableDoor ? WeakEntryPhase.Door : WeakEntryPhase.Firing;
                Log("exterior-reached",
                    "drone=" + drone.entityId +
                    " target=" + target.entityId +
                    " block=" + plan.BlockPosition +
                    " next=" + plan.Phase);
            }

            if (plan.Phase == WeakEntryPhase.Firing)
            {
                BlockValue current = world.GetBlock(plan.BlockPosition);
                // The block counts as cleared when it is air, has no Block, or its type no longer
                // matches the low 16 bits of the stored raw data. So a different block now
                // standing there also ends the firing.
                if (current.isair || current.Block == null ||
                    current.type != ((int)plan.BlockRawData & 0xffff))
                {
                    // The planned block is gone: pass through the opening.
                    plan.Phase = WeakEntryPhase.Passage;
                    plan.PassageVerified = false;
                    Log("block-cleared",
                        "drone=" + drone.entityId +
                        " target=" + target.entityId +
                        " block=" + plan.BlockPosition +
                        " passage=" + plan.PassagePoint);
                }
                else if (DTIODoorTraversalAuthority.TryResolveDoorBlock(
                        world, plan.BlockPosition, current, out Vector3i doorPosition, out BlockValue doorValue) &&
                    DTIODoorTraversalAuthority.IsDoorOpen(world, doorPosition, doorValue))
                {
                    // The door in front of the drone has been opened: go through it.
                    plan.Phase = WeakEntryPhase.Door;
                    Log("door-opened-while-firing",
                        "drone=" + drone.entityId +
                        " target=" + target.entityId +
                        " door=" + doorPosition);
                }
                else
                {
                    // Remaining health and damage are refreshed every tick while the drone holds
                    // and aims at the surface. Returning true keeps the plan in the firing phase.
                    plan.RemainingHealth = ResolveRemainingHealth(current);
                    plan.BlockDamage = current.damage;
                    directive = Hold(plan.AimPoint, "weak-entry-firing remainingHealth=" + plan.RemainingHealth);
                    return true;
                }
            }

            if (plan.Phase == WeakEntryPhase.Door)
                return TryStepOpenDoorInteriorPlan(drone, owner, target, weapon, world, plan, out directive);

            // Reaching the passage point ends the plan with false, which lets normal combat resume
            // on the far side.
            if (HasArrived(drone.position, plan.PassagePoint, PassageArrivalDistance))
            {
                Log("passage-complete",
                    "drone=" + drone.entityId +
                    " target=" + target.entityId +
                    " block=" + plan.BlockPosition +
                    " candidateType=" + plan.CandidateKind);
                ClearForDrone(drone, "passage-complete");
                return false;
            }

            // An owner-openable door is crossed closed: the door traversal
            // opens it on the way, so only a broken-through opening is checked.
            if (!plan.PassageVerified && !plan.OpenableDoor)
            {
                if (!IsFriendlyAwareSegmentClear(drone, owner, world, drone.position, plan.PassagePoint,
                        "passage-execution", out RadarHit blocker))
                {
                    ClearForDrone(drone, "passage-segment-blocked block=" +
                        (blocker.Valid ? blocker.BlockPosition.ToString() : "none"));
                    return false;
                }
                plan.PassageVerified = true;
            }
            // During the passage the drone faces the target's chest instead of the old aim point.
            directive = Move(
                plan.PassagePoint,
                target.getChestPosition(),
                PassageArrivalDistance,
                "weak-entry-passage");
            return true;
        }

        /// <summary>
        /// Checks once per route point that the segment from the drone to it
        /// is still free; a blocked segment ends the plan.
        /// </summary>
        private static bool TryVerifyPlanSegment(
            EntityDrone drone,
            EntityPlayer owner,
            World world,
            WeakEntryPlan plan,
            int pointIndex,
            Vector3 destination,
            string context)
        {
            // A point already verified skips the raycast, so each route point, the anchor and the
            // exterior leg are checked once until the index is reset.
            if (plan.VerifiedRoutePointIndex == pointIndex)
                return true;
            if (!IsFriendlyAwareSegmentClear(drone, owner, world, drone.position, destination,
                    context + "-execution", out RadarHit blocker))
            {
                ClearForDrone(drone, context + "-segment-became-blocked index=" + pointIndex +
                    " block=" + (blocker.Valid ? blocker.BlockPosition.ToString() : "none"));
                return false;
            }
            // This index is recorded only after a clear segment. A blocked one has already cleared
            // the plan through ClearForDrone.
            plan.VerifiedRoutePointIndex = pointIndex;
            return true;
        }
    }
}
