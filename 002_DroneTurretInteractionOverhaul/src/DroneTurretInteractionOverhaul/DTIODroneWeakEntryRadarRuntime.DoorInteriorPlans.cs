/*
 * Moves a drone through its door-interior, observation and clear-view weak-entry plans, and builds
 * a plan linked to the owner. For a door that is not openable, the door step first finds an
 * interior origin: a cached one, one from live door geometry, or a fallback offset past the door's
 * aim point. It then reserves a throttled scan, runs TryBuildPlan from that origin, flies the
 * drone there, and swaps the drone's entry in Plans for the interior plan. Segment checks cast
 * voxels and pass through the plan's own open door and the owner's drones, but stop at anything
 * else. Observation and clear-view steps walk a route and verify each segment once, then queue a
 * secondary scan or clear the plan.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        /// <summary>
        /// Advances a door plan by one tick. It returns true on every path and always assigns a
        /// directive. An openable door becomes a direct passage. Otherwise the drone must find an
        /// interior origin, get an interior plan scanned from it, and reach it before that plan
        /// replaces this one.
        /// </summary>
        private static bool TryStepOpenDoorInteriorPlan(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            WeakEntryPlan plan,
            out DTIOWeakEntryDirective directive)
        {
            directive = default(DTIOWeakEntryDirective);
            // Openable doors skip interior scanning. The plan moves to its passage phase with
            // PassageVerified reset to false, and any door-traversal hold on the drone is released
            // before it heads for the passage point.
            if (plan.OpenableDoor)
            {
                plan.Phase = WeakEntryPhase.Passage;
                plan.PassageVerified = false;
                DTIODroneDoorTraversalRuntime.Release(
                    drone,
                    "weak-entry-authorized-door-portal");
                Log("door-portal-activated",
                    "drone=" + drone.entityId.ToString() +
                    " target=" + target.entityId.ToString() +
                    " door=" + plan.BlockPosition.ToString() +
                    " passage=" + plan.PassagePoint.ToString() +
                    " routePoints=" + plan.Route.Count.ToString() +
                    " doorStateIgnored=True");
                directive = Move(
                    plan.PassagePoint,
                    target.getChestPosition(),
                    PassageArrivalDistance,
                    "weak-entry-door-portal");
                return true;
            }
            RadarHit originBlocker;
            Vector3 doorInteriorOrigin;
            string originReason;
            // A cached origin is reused only if it passes the same acceptance checks against the
            // current world again. A door that has closed or a new obstruction sends the code down
            // the recompute path.
            if (plan.DoorInteriorOriginResolved &&
                TryAcceptOpenDoorInteriorOrigin(
                    drone,
                    owner,
                    world,
                    plan,
                    plan.DoorInteriorOrigin,
                    plan.BlockPosition,
                    out originBlocker))
            {
                doorInteriorOrigin = plan.DoorInteriorOrigin;
                originReason = "cached-live-door-geometry";
            }
            else
            {
                // The cached interior plan is dropped along with the origin. This forces a new
                // scan from whatever origin gets resolved, instead of reusing a plan scanned from
                // the rejected point.
                plan.DoorInteriorOriginResolved = false;
                plan.DoorInteriorPlan = null;
                if (!TryResolveOpenDoorInteriorOrigin(
                    drone,
                    owner,
                    world,
                    plan,
                    out doorInteriorOrigin,
                    out originBlocker,
                    out originReason))
                {
                    // While no origin resolves, the drone holds aimed at the target and keeps the
                    // door plan. The log is throttled per drone and target pair at 1.25 seconds.
                    LogThrottled(
                        "door-interior-origin-pending",
                        drone.entityId.ToString() + ":" + target.entityId.ToString(),
                        "drone=" + drone.entityId.ToString() +
                        " target=" + target.entityId.ToString() +
                        " door=" + plan.BlockPosition.ToString() +
                        " reason=" + originReason +
                        " blocker=" + (originBlocker.Valid ? originBlocker.BlockPosition.ToString() : "none") +
                        " doorPriorityRetained=True",
                        1.25f);
                    directive = Hold(
                        target.getChestPosition(),
                        "weak-entry-door-interior-origin-pending");
                    return true;
                }
            }
            // The origin is stored and flagged as resolved, so the next tick takes the cached path
            // as long as it still passes acceptance.
            plan.DoorInteriorOrigin = doorInteriorOrigin;
            plan.DoorInteriorOriginResolved = true;
            if (plan.DoorInteriorPlan == null)
            {
                // The scan must pass both the plan's own cooldown and the shared reservation. If
                // either fails, the drone holds and retries on a later tick. A failed reservation
                // does not stamp the plan's cooldown.
                if (Time.time < plan.NextDoorInteriorScanAt ||
                    !TryReserveDoorInteriorScan(drone, owner))
                {
                    directive = Hold(
                        target.getChestPosition(),
                        "weak-entry-door-interior-scan-wait");
                    return true;
                }
                // The cooldown is stamped before the scan runs, so a scan that finds nothing also
                // waits ScanCooldownSeconds before the next attempt.
                plan.NextDoorInteriorScanAt = Time.time + ScanCooldownSeconds;
                var metrics = default(RadarScanMetrics);
                var scanStartedAt = Time.realtimeSinceStartup;
                // The transition route starts and ends at the interior origin.
                var transitionRoute = RelayRoute.Create(
                    doorInteriorOrigin,
                    doorInteriorOrigin);
                BeginRadarPhaseTiming();
                WeakEntryPlan candidate;
                bool scanSucceeded;
                // If TryBuildPlan throws, the visual scan is cancelled and the exception is
                // rethrown. The finally block closes phase timing on every path, so the metrics
                // are complete before the duration is added.
                try
                {
                    scanSucceeded = TryBuildPlan(drone, owner, target, weapon,
                        world, true, true, null, doorInteriorOrigin,
                        transitionRoute, false, out candidate, ref metrics);
                }
                catch
                {
                    DTIODroneWeakEntryRadarVisualRuntime.CancelScan();
                    throw;
                }
                finally
                {
                    CompleteRadarPhaseTiming(ref metrics);
                }
                // Uses realtimeSinceStartup, so the measured time covers work within the frame.
                // For example, 0.0042 s becomes 4.2 ms.
                var scanDurationMs =
                    (Time.realtimeSinceStartup - scanStartedAt) * 1000f;
                metrics.RadarScanDurationMs = scanDurationMs;
                // The visual scan is completed after both success and failure whenever no
                // exception was thrown.
                DTIODroneWeakEntryRadarVisualRuntime.CompleteScan();
                if (!scanSucceeded)
                {
                    LogThrottled(
                        "door-interior-scan-pending",
                        drone.entityId.ToString() + ":" + target.entityId.ToString(),
                        "drone=" + drone.entityId.ToString() +
                        " target=" + target.entityId.ToString() +
                        " door=" + plan.BlockPosition.ToString() +
                        " origin=" + doorInteriorOrigin +
                        DescribeScanMetrics(metrics) +
                        " durationMs=" +
                        Extensions.ToCultureInvariantString(scanDurationMs, "0.###") +
                        " doorPriorityRetained=True",
                        1.25f);
                    directive = Hold(
                        target.getChestPosition(),
                        "weak-entry-door-interior-scan-pending");
                    return true;
                }
                // Copies the outer plan's source corridor state and source block onto the
                // candidate, so the interior plan keeps them once it replaces the outer plan in
                // Plans.
                candidate.SourceCorridorState = plan.SourceCorridorState;
                candidate.SourceBlockPosition = plan.SourceBlockPosition;
                plan.DoorInteriorPlan = candidate;
                PublishSharedTacticalResult(
                    owner,
                    drone,
                    target,
                    candidate,
                    "door-interior");
                ShowSelectedRoute(
                    doorInteriorOrigin,
                    candidate);
                Log("door-interior-scan-ready",
                    "drone=" + drone.entityId.ToString() +
                    " target=" + target.entityId.ToString() +
                    " door=" + plan.BlockPosition.ToString() +
                    " origin=" + doorInteriorOrigin +
                    " originMode=" + originReason +
                    " candidateType=" + candidate.CandidateKind.ToString() +
                    " routePoints=" + candidate.Route.Count.ToString() +
                    DescribeScanMetrics(metrics) +
                    " durationMs=" + Extensions.ToCultureInvariantString(scanDurationMs, "0.###") +
                    " damageAuthorityChanged=False");
            }
            // The interior plan is scanned and stored before the drone arrives. It is activated
            // only once the drone is within PassageArrivalDistance of the origin.
            if (!HasArrived(
                drone.position,
                doorInteriorOrigin,
                PassageArrivalDistance))
            {
                directive = Move(
                    doorInteriorOrigin,
                    target.getChestPosition(),
                    PassageArrivalDistance,
                    "weak-entry-door-interior-transit");
                return true;
            }
            // Overwriting the drone's Plans entry ends this door plan, and later ticks step the
            // interior plan. Door traversal is then released and the aim solution invalidated.
            var interiorPlan = plan.DoorInteriorPlan;
            Plans[drone.entityId] = interiorPlan;
            DTIODroneDoorTraversalRuntime.Release(
                drone,
                "weak-entry-door-interior-plan-activated");
            DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
            Log("door-interior-plan-activated",
                "drone=" + drone.entityId.ToString() +
                " target=" + target.entityId.ToString() +
                " door=" + plan.BlockPosition.ToString() +
                " origin=" + doorInteriorOrigin +
                " candidateType=" + interiorPlan.CandidateKind.ToString() +
                " routePoints=" + interiorPlan.Route.Count.ToString());
            directive = Hold(
                target.getChestPosition(),
                "weak-entry-door-interior-plan-activated");
            return true;
        }

        /// <summary>
        /// Finds a point just inside an open door. It fails at once if the live endpoint can't be
        /// computed or resolves to a different door than the plan's. After that it tries, in order:
        /// the live interior endpoint, then points PassageArrivalDistance, 0.9 and 1.4 units from
        /// AimPoint along the passage direction. The first accepted point wins, and the reason
        /// string names which one it was.
        /// </summary>
        private static bool TryResolveOpenDoorInteriorOrigin(
            EntityDrone drone,
            EntityPlayer owner,
            World world,
            WeakEntryPlan plan,
            out Vector3 origin,
            out RadarHit blocker,
            out string reason)
        {
            origin = Vector3.zero;
            blocker = default(RadarHit);
            reason = "door-interior-origin-unresolved";
            if (!DTIODroneDoorTraversalRuntime.TryComputeOpenDoorInteriorEndpoint(
                world,
                plan.BlockPosition,
                plan.ExteriorPoint,
                plan.PassageDirection,
                out var resolvedDoorPosition,
                out var interiorPoint,
                out var endpointReason)
                || resolvedDoorPosition != plan.BlockPosition)
            {
                reason = endpointReason;
                return false;
            }
            if (TryAcceptOpenDoorInteriorOrigin(
                drone,
                owner,
                world,
                plan,
                interiorPoint,
                resolvedDoorPosition,
                out blocker))
            {
                origin = interiorPoint;
                reason = "live-door-geometry";
                return true;
            }
            // The direction is normalized so the offsets are in world units whatever the stored
            // vector's length. For example, a stored vector of length 3 still moves 0.9 units for
            // the mid-side probe.
            var passageDirection = plan.PassageDirection.normalized;
            if (TryAcceptOpenDoorInteriorOrigin(
                drone,
                owner,
                world,
                plan,
                plan.AimPoint + passageDirection * PassageArrivalDistance,
                resolvedDoorPosition,
                out blocker))
            {
                origin = plan.AimPoint + passageDirection * PassageArrivalDistance;
                reason = "door-contact-near-side";
                return true;
            }
            if (TryAcceptOpenDoorInteriorOrigin(
                drone,
                owner,
                world,
                plan,
                plan.AimPoint + passageDirection * 0.9f,
                resolvedDoorPosition,
                out blocker))
            {
                origin = plan.AimPoint + passageDirection * 0.9f;
                reason = "door-contact-mid-side";
                return true;
            }
            if (TryAcceptOpenDoorInteriorOrigin(
                drone,
                owner,
                world,
                plan,
                plan.AimPoint + passageDirection * 1.4f,
                resolvedDoorPosition,
                out blocker))
            {
                origin = plan.AimPoint + passageDirection * 1.4f;
                reason = "door-contact-far-side";
                return true;
            }
            // Each attempt overwrites blocker, so this reason reflects only the far-side probe at
            // 1.4 units. It reads segment-blocked when that probe's ray recorded a valid hit.
            reason = blocker.Valid
                ? "door-interior-segment-blocked"
                : "door-interior-clearance-rejected";
            return false;
        }

        /// <summary>
        /// Runs three checks in order and stops at the first failure: the candidate must be inside
        /// the owner's combat activity box, have body clearance for the drone, and have a clear
        /// segment from the plan's exterior point. blocker is filled only if the segment check
        /// runs.
        /// </summary>
        private static bool TryAcceptOpenDoorInteriorOrigin(
            EntityDrone drone,
            EntityPlayer owner,
            World world,
            WeakEntryPlan plan,
            Vector3 candidate,
            Vector3i resolvedDoorPosition,
            out RadarHit blocker)
        {
            blocker = default(RadarHit);
            return DTIODroneCombatActivityBoxRuntime.Contains(owner, candidate) &&
                DTIODroneDoorBreachAuthorizationRuntime.HasDroneBodyClearance(candidate) &&
                IsOpenDoorInteriorSegmentClear(
                    drone,
                    owner,
                    world,
                    plan.ExteriorPoint,
                    candidate,
                    resolvedDoorPosition,
                    out blocker);
        }

        /// <summary>
        /// Walks from start toward destination using repeated first-voxel casts. Hits on the drone
        /// itself or the owner's drones are stepped over, and so is the given door while it is
        /// open. Any other entity, any non-door block, a different door, or a closed door stops the
        /// walk and is returned as blocker.
        /// </summary>
        private static bool IsOpenDoorInteriorSegmentClear(
            EntityDrone drone,
            EntityPlayer owner,
            World world,
            Vector3 start,
            Vector3 destination,
            Vector3i resolvedDoorPosition,
            out RadarHit blocker)
        {
            blocker = default(RadarHit);
            Vector3 delta = destination - start;
            // The final 0.08 units are excluded from the check, and a remainder of 0.05 or less
            // counts as clear. So a segment of 0.13 units or shorter returns true at once.
            var remaining = Mathf.Max(0f, delta.magnitude - 0.08f);
            if (remaining <= 0.05f) return true;
            var direction = delta.normalized;
            var cursor = start;
            // The loop is capped at SharedRouteMaximumJoinProbes casts. If the cap is reached with
            // more than 0.05 units left, the segment is reported as not clear.
            for (var guard = 0; guard < SharedRouteMaximumJoinProbes && remaining > 0.05f; guard++)
            {
                RadarHit hit;
                if (!TryCastFirstVoxel(
                    world,
                    cursor,
                    direction,
                    remaining,
                    out hit))
                {
                    // No voxel hit along the remaining length means the rest of the segment is
                    // clear.
                    return true;
                }
                if (hit.EntityHit &&
                    IsSelfOrOwnedDroneHit(hit, drone, owner))
                {
                    LogThrottled(
                        "friendly-segment-skip",
                        drone.entityId.ToString() + ":" + hit.EntityId.ToString(),
                        "drone=" + drone.entityId.ToString() +
                        " owner=" + owner.entityId.ToString() +
                        " hitDrone=" + hit.EntityId.ToString() +
                        " context=open-door-interior hostileEntitiesStillBlock=True",
                        1.25f);
                    // Steps past the hit by at least 0.12 units, but never past the remaining
                    // length. For example, with 1.92 remaining and a hit at 0.5, the cursor
                    // advances 0.62 and 1.30 remains. The next cast then starts 0.12 beyond the
                    // hit.
                    var friendlySkipAdvance = Mathf.Min(
                        remaining,
                        Mathf.Max(0.12f, hit.Distance + 0.12f));
                    cursor += direction * friendlySkipAdvance;
                    remaining -= friendlySkipAdvance;
                    continue;
                }
                Vector3i doorPosition;
                BlockValue blockValue;
                // Entity hits that are not the drone or the owner's drones block here, and so does
                // any block that isn't this plan's door in an open state.
                if (hit.EntityHit ||
                    !DTIODoorTraversalAuthority.TryResolveDoorBlock(
                        world,
                        hit.BlockPosition,
                        hit.BlockValue,
                        out doorPosition,
                        out blockValue) ||
                    doorPosition != resolvedDoorPosition ||
                    !DTIODoorTraversalAuthority.IsDoorOpen(
                        world,
                        doorPosition,
                        blockValue))
                {
                    blocker = hit;
                    return false;
                }
                // The ray hit this plan's own door and it is open, so the walk steps through it
                // the same way it steps over a friendly drone.
                var throughDoorAdvance = Mathf.Min(
                    remaining,
                    Mathf.Max(0.12f, hit.Distance + 0.12f));
                cursor += direction * throughDoorAdvance;
                remaining -= throughDoorAdvance;
            }
            return remaining <= 0.05f;
        }

        /// <summary>
        /// Reserves a scan slot. It fails for a null drone or owner, before the global next-scan
        /// time, or before the owner's next-scan time. On success it stamps all three times. The
        /// per-drone NextScanAt is written here but not checked.
        /// </summary>
        private static bool TryReserveDoorInteriorScan(
            EntityDrone drone,
            EntityPlayer owner)
        {
            if (drone == null || owner == null ||
                Time.time < nextGlobalScanAt)
            {
                return false;
            }
            float ownerNextScanAt;
            if (NextOwnerScanAt.TryGetValue(owner.entityId, out ownerNextScanAt) &&
                Time.time < ownerNextScanAt)
            {
                return false;
            }
            nextGlobalScanAt = Time.time + GlobalScanSpacingSeconds;
            NextOwnerScanAt[owner.entityId] =
                Time.time + OwnerScanSpacingSeconds;
            NextScanAt[drone.entityId] = Time.time + ScanCooldownSeconds;
            return true;
        }

        /// <summary>
        /// Steps an observation route. It skips points already reached, verifies the segment to the
        /// next point once per index, and moves toward it. At the end of the route, arrival turns
        /// into a queued secondary scan and the plan is removed.
        /// </summary>
        private static bool TryStepObservationPlan(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            World world,
            WeakEntryPlan plan,
            out DTIOWeakEntryDirective directive)
        {
            directive = default(DTIOWeakEntryDirective);
            // Several points can be skipped in one tick, and each skip resets the verified index
            // to -1. For example, with 3 points where the drone is within 0.5 of points 0 and 1,
            // the index becomes 2 and the directive reads "3/3".
            while (plan.RoutePointIndex < plan.Route.Count &&
                HasArrived(drone.position, plan.Route.Get(plan.RoutePointIndex), 0.5f))
            {
                plan.RoutePointIndex = plan.RoutePointIndex + 1;
                plan.VerifiedRoutePointIndex = -1;
            }
            if (plan.RoutePointIndex >= plan.Route.Count)
            {
                // An existing session is reused only when it is present, non-null, for the same
                // target and not expired. Otherwise a new session rooted at the plan's source
                // block replaces it.
                ExplorationSession session;
                if (!ExplorationSessions.TryGetValue(
                        drone.entityId,
                        out session) ||
                    session == null ||
                    session.TargetEntityId != target.entityId ||
                    Time.time >= session.ExpiresAt)
                {
                    session = new ExplorationSession(
                        target.entityId,
                        plan.SourceBlockPosition);
                    ExplorationSessions[drone.entityId] = session;
                }
                session.MarkAttempt(plan.AnchorPoint);
                // After queuing the secondary scan, the code removes the plan and rewinds the
                // drone's NextScanAt to the current time, overriding any later time stamped by a
                // reservation.
                SecondaryScans[drone.entityId] = new SecondaryScanState(
                    target.entityId,
                    plan.SourceBlockPosition);
                Plans.Remove(drone.entityId);
                NextScanAt[drone.entityId] = Time.time;
                DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
                directive = Hold(
                    target.getChestPosition(),
                    "weak-entry-observation-arrived-secondary-scan");
                Log("observation-arrived",
                    "drone=" + drone.entityId.ToString() +
                    " target=" + target.entityId.ToString() +
                    " rootBlock=" + plan.SourceBlockPosition.ToString() +
                    " point=" + plan.AnchorPoint.ToString() +
                    " routePoints=" + plan.Route.Count);
                Log("exploration-arrived",
                    "drone=" + drone.entityId.ToString() +
                    " target=" + target.entityId.ToString() +
                    " point=" + plan.AnchorPoint.ToString() +
                    " hop=" + session.HopCount.ToString() +
                    " attempted=" + session.AttemptedPoints.Count.ToString() +
                    " secondaryScanQueued=True");
                return true;
            }
            var next = plan.Route.Get(plan.RoutePointIndex);
            // The segment is cast only once per route index, not every tick. If it has become
            // blocked, the whole plan is cleared and false is returned.
            if (plan.VerifiedRoutePointIndex != plan.RoutePointIndex)
            {
                RadarHit hit;
                if (!IsFriendlyAwareSegmentClear(
                        drone,
                        owner,
                        world,
                        drone.position,
                        next,
                        "observation-execution",
                        out hit))
                {
                    ClearForDrone(
                        drone,
                        "observation-segment-became-blocked index=" +
                        plan.RoutePointIndex);
                    return false;
                }
                plan.VerifiedRoutePointIndex = plan.RoutePointIndex;
            }
            // The label counts points from 1. For example, index 0 of a 4-point route reads "1/4".
            directive = Move(
                next,
                target.getChestPosition(),
                0.5f,
                "weak-entry-observation " +
                (plan.RoutePointIndex + 1).ToString() +
                "/" +
                plan.Route.Count);
            return true;
        }

        /// <summary>
        /// Walks the route exactly like the observation step. Reaching the end of the route,
        /// however, clears the plan and returns false instead of queuing a scan.
        /// </summary>
        private static bool TryStepClearViewPlan(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            World world,
            WeakEntryPlan plan,
            out DTIOWeakEntryDirective directive)
        {
            directive = default(DTIOWeakEntryDirective);
            while (plan.RoutePointIndex < plan.Route.Count &&
                HasArrived(drone.position, plan.Route.Get(plan.RoutePointIndex), 0.5f))
            {
                plan.RoutePointIndex = plan.RoutePointIndex + 1;
                plan.VerifiedRoutePointIndex = -1;
            }
            if (plan.RoutePointIndex >= plan.Route.Count)
            {
                ClearForDrone(drone, "clear-view-route-complete-without-clear-corridor");
                return false;
            }
            var next = plan.Route.Get(plan.RoutePointIndex);
            if (plan.VerifiedRoutePointIndex != plan.RoutePointIndex)
            {
                RadarHit hit;
                if (!IsFriendlyAwareSegmentClear(
                    drone,
                    owner,
                    world,
                    drone.position,
                    next,
                    "clear-view-execution",
                    out hit))
                {
                    // The clear reason includes the blocking block's position as well as the route
                    // index.
                    ClearForDrone(
                        drone,
                        "clear-view-segment-became-blocked index=" +
                        plan.RoutePointIndex.ToString() +
                        " block=" + hit.BlockPosition.ToString());
                    return false;
                }
                plan.VerifiedRoutePointIndex = plan.RoutePointIndex;
            }
            directive = Move(
                next,
                target.getChestPosition(),
                0.5f,
                "weak-entry-clear-view " +
                (plan.RoutePointIndex + 1).ToString() +
                "/" +
                plan.Route.Count);
            return true;
        }

        /// <summary>
        /// Builds a plan from a route linking the drone's position, the owner and the target. The
        /// candidate sits at the returned view point and aims at the target's chest. The outcome is
        /// recorded in metrics whether it connects or not.
        /// </summary>
        private static bool TryBuildPlayerLinkedClearPlan(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            World world,
            ref RadarScanMetrics metrics,
            out WeakEntryPlan plan)
        {
            plan = null;
            metrics.OwnerLinkAttempted = true;
            Vector3 rawOwnerAnchor;
            string ownerProbeBand;
            int ownerProbePoints;
            int ownerProbeCandidates;
            bool ownerAnchorAvailable = DTIODroneDirectFollowRuntime
                .TryResolveCombatRecoveryAnchor(
                    drone,
                    owner,
                    out rawOwnerAnchor,
                    out ownerProbeBand,
                    out ownerProbePoints,
                    out ownerProbeCandidates);
            // If no recovery anchor resolves, the anchor falls back to the drone's position with
            // zero probe counts. ownerAnchorAvailable is still passed as false, so the route
            // builder can tell.
            if (!ownerAnchorAvailable)
            {
                rawOwnerAnchor = drone.position;
                ownerProbeBand = "unavailable";
                ownerProbePoints = 0;
                ownerProbeCandidates = 0;
            }
            RelayRoute ownerRoute;
            Vector3 viewPoint;
            if (!TryBuildBidirectionalOwnerTargetRoute(
                drone,
                owner,
                target,
                weapon,
                world,
                drone.position,
                ownerAnchorAvailable,
                rawOwnerAnchor,
                ref metrics,
                out ownerRoute,
                out viewPoint))
            {
                // The failure reason separates an exhausted owner voxel budget from an exhausted
                // bidirectional frontier, and plan stays null.
                metrics.OwnerLinkFailure = metrics.OwnerVoxelBudgetExhausted
                    ? "owner-radar-voxel-budget-exhausted"
                    : "bidirectional-frontier-exhausted";
                return false;
            }
            var candidate = new WeakEntryCandidate(
                viewPoint,
                target.getChestPosition(),
                ownerRoute);
            // The plan is created with the drone's current position as its third argument.
            plan = new WeakEntryPlan(
                target.entityId,
                candidate,
                drone.position);
            metrics.OwnerLinkConnected = true;
            metrics.OwnerLinkFailure = "none";
            Log("owner-link",
                "drone=" + drone.entityId.ToString() +
                " target=" + target.entityId.ToString() +
                " mode=adaptive-visibility-bidirectional-frontier ownerAnchor=" +
                rawOwnerAnchor +
                " ownerAnchorAvailable=" + ownerAnchorAvailable.ToString() +
                " probeBand=" + ownerProbeBand +
                " probeRays=" + ownerProbePoints.ToString() +
                " probeCandidates=" + ownerProbeCandidates.ToString() +
                " bridgePoints=" + ownerRoute.Count.ToString() +
                " targetPoints=" + metrics.OwnerTargetNodes.ToString() +
                " viewPoint=" + viewPoint.ToString() +
                " routePoints=" + ownerRoute.Count.ToString() +
                " result=connected");
            return true;
        }
    }
}
