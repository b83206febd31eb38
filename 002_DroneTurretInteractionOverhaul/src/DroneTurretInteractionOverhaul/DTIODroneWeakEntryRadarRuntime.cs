/*
 * Plans a way past a blocked line of fire for a drone using a supported hitscan weapon. TryStep
 * runs once per decision: it checks the context, then keeps or replaces the drone's current plan.
 * Before scanning, it tries a plan that a drone of the same owner already found, then a prefix of
 * a public corridor, and only then runs its own rate-limited radar scan through TryBuildPlan. A
 * new plan is published for peers, shown as a route and stepped through TryStepPlan. The state
 * sits in static dictionaries keyed by drone entity id, or by an owner and target pair, which the
 * query methods below read for fire, navigation and damage checks. Repeated committed fallback
 * shots at one block drop the shared result and queue rescans for that owner's drones on the
 * target.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // Dedicated recovery route for hitscan drones whose fire corridor to the
    // target is blocked. A bounded scan looks for a weaker entry block, a door
    // or an observation point, and the resulting plan is shared between the
    // drones of the same owner.
    internal static partial class DTIODroneWeakEntryRadarRuntime
    {
        internal const string EvidenceSession = "DTIO-RADAR-GROUP-SMOKE-1.2.16-20260806";

        /// <summary>
        /// The total budget is the sum of the two budgets below, 1 + 64 = 65 rays.
        /// </summary>
        internal const int RootRayBudget = 1;
        internal const int RelayRayBudget = 64;
        internal const int TotalRayBudget = RootRayBudget + RelayRayBudget;
        internal const float ScanCooldownSeconds = 1.25f;

        // A shared route can be adopted only while its acquisition is no
        // older than this value.
        private const float SharedResultLifetime = 8f;
        private const int SharedRouteMaximumPoints = 96;
        private const int SharedRouteMaximumJoinProbes = 12;
        private const int BranchRayBudget = 26;
        private const int RelayConeRayCount = 13;
        private const int EscapeFanRayCount = 8;
        private const int InlineRelayPointCapacity = 22;

        // Minimum spacing between scans of one owner and between any scans.
        private const float OwnerScanSpacingSeconds = 0.12f;
        private const float GlobalScanSpacingSeconds = 0.04f;

        /// <summary>
        /// RadarRange is reported in the scan logs; the drone-to-target distance check goes through
        /// IsWithinTriggerDistance.
        /// </summary>
        private const float RadarRange = 10f;
        private const float TriggerDistance = 10f;
        private const float PlanLifetime = 12f;

        private const float ParentConeScale = 0.78f;

        private const float RelaySurfaceClearance = 0.45f;
        private const float MinimumRelayAdvance = 0.7f;
        private const float RelayAncestorExclusion = 0.8f;
        private const float TangentWallStep = 2.25f;
        private const float TangentStepFraction = 0.75f;
        private const float TangentFanDegrees = 30f;
        private const float TangentVerticalPitchDegrees = 22.5f;
        private const float TangentHighVerticalPitchDegrees = 45f;
        private const float DirectSteeringRangeFraction = 0.8f;
        private const float TangentContactReacquireDistance = 0.7f;
        private const float TangentRearEscapeStep = 3f;
        private const float ObservationMinimumDistance = 2f;
        private const float ObservationMaximumDistance = 9.5f;

        /// <summary>
        /// Exploration sessions last as long as a plan, 12 seconds.
        /// </summary>
        private const float ExplorationLifetimeSeconds = PlanLifetime;
        private const float ExplorationNoveltyDistance = 1.25f;
        private const int OwnerRadarMaximumNodes = 512;
        private const int OwnerRadarMaximumVoxelCalls = 2048;
        private const float OwnerRadarStep = 2.25f;
        private const float OwnerRadarClearAdvance = 4.5f;
        private const float OwnerRadarBidirectionalSpacing = 1.35f;
        /// <summary>
        /// 2.25 * 2 = 4.5, the same distance as OwnerRadarClearAdvance.
        /// </summary>
        private const float OwnerRadarMeetingDistance = OwnerRadarStep * 2f;
        private const float TargetRadarSeedInset = 0.45f;
        /// <summary>
        /// These two values reuse the relay values, so the owner radar and the relay steps keep the
        /// same 0.7 advance and 0.45 clearance.
        /// </summary>
        private const float OwnerRadarMinimumAdvance = MinimumRelayAdvance;
        private const float OwnerRadarSurfaceClearance = RelaySurfaceClearance;
        private const float OwnerRadarHeuristicWeight = 1.15f;
        private const float OwnerRadarDirectionTierPenalty = 0.75f;
        private const int OwnerRadarLazyPairWidth = 4;
        private const int OwnerRadarAdaptiveRefinementLimit = 6;
        private const float OwnerRadarAdaptivePairDotMinimum = 0.3f;
        private const float OwnerRadarAdaptiveRangeJump = 1.25f;
        private const float OwnerRadarAdaptiveNormalDot = 0.82f;
        private const float OwnerRadarApproachNoveltyDot = 0.6f;
        private const int OwnerRadarMaximumStatesPerCell = 4;
        /// <summary>
        /// RecordCommittedFallbackBlockShot starts a rescan on the third counted shot at one block.
        /// Each shot must come no more than 8 seconds after the previous one.
        /// </summary>
        private const int FallbackBlockShotThreshold = 3;
        private const float FallbackBlockShotWindowSeconds = 8f;

        private const float NormalStableDot = 0.95f;
        private const float NormalCorrectionDistance = 1f;
        private const float MinimumOutwardRelayAdvance = 0.35f;
        private const float RelayConeOutwardBiasDegrees = 45f;
        private const float EscapeRadarRange = 2.5f;

        private const float ExteriorClearance = 0.85f;
        private const float PassageClearance = 1.15f;
        private const float AnchorArrivalDistance = 0.5f;
        private const float ExteriorArrivalDistance = 0.52f;
        private const float PassageArrivalDistance = 0.65f;

        private const int VoxelLayerMask = -538751005;

        /// <summary>
        /// Global scan gate: TryStep defers any scan while Time.time is below this value.
        /// </summary>
        private static float nextGlobalScanAt;
        /// <summary>
        /// Earliest Time.time at which PruneFallbackBlockShots walks the counters again.
        /// </summary>
        private static float nextFallbackBlockShotPruneAt;
        private static int nextSharedRevision;
        private static bool radarPhaseTimingActive;
        private static long radarVoxelCastTicks;
        private static long radarHitDecodeTicks;
        private static int radarTimedVoxelCalls;
        private static int radarTimedHitDecodes;

        /// <summary>
        /// Returns true when the caller should follow directive: a hold, a recovery or a plan step.
        /// Returns false to leave the drone to its normal behaviour. The stages run in a fixed
        /// order: context checks, the existing plan, preflight and trigger gates, shared and
        /// public-corridor adoption, cooldown and spacing gates, an ordered scan slot, and then the
        /// scan.
        /// </summary>
        internal static bool TryStep(EntityDrone drone, EntityPlayer owner,
            EntityAlive target, DroneWeapons.Weapon weapon,
            DTIODroneFireCorridorResult corridor,
            out DTIOWeakEntryDirective directive)
        {
            // Every false return, and every early exit, leaves an empty directive.
            directive = default(DTIOWeakEntryDirective);
            // A missing participant or a dead or unloading target wipes all of the drone's
            // per-target state. ClearForDrone itself ignores a null drone.
            if (drone == null || owner == null || target == null
                || weapon == null || target.IsDead()
                || target.IsMarkedForUnload())
            {
                ClearForDrone(drone, "invalid-context");
                return false;
            }
            if (!IsSupportedHitscanWeapon(drone, weapon))
            {
                ClearForDrone(drone, "unsupported-launcher-or-weapon");
                return false;
            }

            // Drops a preflight hold that belongs to a different target, so the checks below see
            // only this target's hold.
            ClearMismatchedInitialBlockedPreflightHold(drone, target.entityId);
            SecondaryScanState secondaryScan;
            // A secondary scan counts only if it was recorded for this target; one left over from
            // another target is discarded.
            bool secondaryScanActive = SecondaryScans.TryGetValue(
                drone.entityId, out secondaryScan)
                && secondaryScan.TargetEntityId == target.entityId;
            if (!secondaryScanActive)
                SecondaryScans.Remove(drone.entityId);
            ExplorationSession requestedExploration;
            // A missing, null, foreign-target or expired session is dropped. A null
            // requestedExploration makes the scan below a fresh one rather than an exploration
            // hop.
            if (!ExplorationSessions.TryGetValue(drone.entityId,
                    out requestedExploration) || requestedExploration == null
                || requestedExploration.TargetEntityId != target.entityId
                || Time.time >= requestedExploration.ExpiresAt)
            {
                ExplorationSessions.Remove(drone.entityId);
                requestedExploration = null;
            }
            // With no world, every adoption step and plan building are skipped, so planBuilt stays
            // false.
            World world = GameManager.Instance != null
                ? GameManager.Instance.World : null;
            WeakEntryPlan existing;
            if (Plans.TryGetValue(drone.entityId, out existing))
            {
                // A stale plan is cleared and control falls through to the new-plan path below.
                if (existing == null
                    || existing.TargetEntityId != target.entityId
                    || Time.time >= existing.ExpiresAt)
                {
                    ClearForDrone(drone, "plan-stale");
                }
                else
                {
                    WeakEntryPlan adopted;
                    // While the corridor is blocked, a fresher shared result from a peer may
                    // replace the current plan, which is passed in for comparison. The aim
                    // solution is then invalidated so that aiming is recomputed for the adopted
                    // plan.
                    if (world != null
                        && IsBlockedCorridor(corridor.State)
                        && TryAdoptSharedTacticalResult(drone, owner, target,
                            weapon, world, corridor, existing, out adopted))
                    {
                        existing = adopted;
                        Plans[drone.entityId] = existing;
                        CompleteInitialBlockedPreflight(drone, target.entityId);
                        DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
                        ShowSelectedRoute(drone.position, existing);
                    }
                    bool deferredForScan = false;
                    // Door plans are kept rather than swapped for a public corridor. When the
                    // corridor's scan slot belongs to another drone, the drone holds at the
                    // target's chest and returns at once.
                    if (world != null
                        && IsBlockedCorridor(corridor.State)
                        && !existing.OpenableDoor
                        && TryAdoptPublicCorridorPrefix(drone, owner, target,
                            weapon, world, corridor, out adopted,
                            out deferredForScan))
                    {
                        existing = adopted;
                        Plans[drone.entityId] = existing;
                        CompleteInitialBlockedPreflight(drone, target.entityId);
                        DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
                        ShowSelectedRoute(drone.position, existing);
                    }
                    else if (deferredForScan)
                    {
                        directive = Hold(target.getChestPosition(),
                            "weak-entry-public-corridor-scan-round-robin-wait");
                        return true;
                    }
                    // An observation plan leaves the initial preflight open; any other plan closes
                    // it.
                    if (!existing.Observation)
                    {
                        CompleteInitialBlockedPreflight(
                            drone, target.entityId);
                    }
                    // A corridor that has become clear cancels the plan and hands control back.
                    if (ShouldCancelForCurrentCorridor(existing, corridor))
                    {
                        ClearForDrone(drone, "target-corridor-became-clear");
                        return false;
                    }
                    // If stepping fails, the plan stays stored and execution continues down the
                    // new-plan path.
                    if (TryStepPlan(drone, owner, target, weapon, existing, out directive))
                        return true;
                }
            }

            // A new blocked initial contact runs its preflight even outside
            // the trigger distance.
            bool requiresInitialPreflight =
                !HasCompletedInitialBlockedPreflight(drone, target.entityId)
                && IsInitialPreflightCorridor(corridor.State);
            // Neither a blocked corridor nor a pending preflight means there is nothing to do. Any
            // preflight hold is released, so SuppressesNormalTargetFire stops holding back fire.
            bool blockedCorridor = IsBlockedCorridor(corridor.State);
            if (!blockedCorridor && !requiresInitialPreflight)
            {
                InitialPreflightHoldTargetByDrone.Remove(drone.entityId);
                return false;
            }
            // Outside trigger distance, an ordinary blocked corridor is left alone without
            // clearing state; only a pending preflight continues.
            if (!IsWithinTriggerDistance(drone, target)
                && !requiresInitialPreflight)
            {
                return false;
            }

            if (requiresInitialPreflight)
                BeginInitialBlockedPreflightHold(drone, target.entityId);

            // Here null is passed as the current plan, so any valid shared result may be adopted.
            WeakEntryPlan sharedPlan;
            if (world != null
                && TryAdoptSharedTacticalResult(drone, owner, target, weapon,
                world, corridor, null, out sharedPlan))
            {
                Plans[drone.entityId] = sharedPlan;
                CompleteInitialBlockedPreflight(drone, target.entityId);
                DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
                ShowSelectedRoute(drone.position, sharedPlan);
                if (TryStepPlan(drone, owner, target, weapon, sharedPlan, out directive))
                    return true;
            }
            bool deferredForPublicPrefixScan = false;
            if (world != null
                && TryAdoptPublicCorridorPrefix(drone, owner, target, weapon,
                    world, corridor, out sharedPlan,
                    out deferredForPublicPrefixScan))
            {
                Plans[drone.entityId] = sharedPlan;
                DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
                ShowSelectedRoute(drone.position, sharedPlan);
                if (TryStepPlan(drone, owner, target, weapon, sharedPlan,
                        out directive))
                {
                    return true;
                }
            }
            else if (deferredForPublicPrefixScan)
            {
                directive = Hold(target.getChestPosition(),
                    "weak-entry-public-corridor-scan-round-robin-wait");
                return true;
            }

            // The per-drone cooldown is checked first. During a pending preflight the drone holds
            // rather than returning false, so normal fire stays suppressed.
            float nextAttempt;
            if (NextScanAt.TryGetValue(drone.entityId, out nextAttempt)
                && Time.time < nextAttempt)
            {
                // Initial blocked contact keeps holding on its preflight
                // cadence instead of silently waiting out the cooldown.
                if (requiresInitialPreflight)
                {
                    directive = Hold(target.getChestPosition(),
                        "weak-entry-preflight-wait");
                    return true;
                }
                return false;
            }
            float ownerNextAttempt;
            // Global or per-owner spacing defers the scan. The request is recorded so that
            // HasActiveCombatNavigationWork reports work for this target while the drone waits.
            if (Time.time < nextGlobalScanAt
                || (NextOwnerScanAt.TryGetValue(owner.entityId, out ownerNextAttempt)
                    && Time.time < ownerNextAttempt))
            {
                ScanRequestAt[drone.entityId] = Time.time;
                ScanRequestOwner[drone.entityId] = owner.entityId;
                ScanRequestTarget[drone.entityId] = target.entityId;
                if (requiresInitialPreflight)
                {
                    directive = Hold(target.getChestPosition(),
                        "weak-entry-preflight-wait");
                    return true;
                }
                return false;
            }

            // Reserve an ordered scan slot only after the cooldown gates
            // allow this drone to scan.
            if (!TryReserveOrderedScan(drone, owner, target.entityId))
            {
                directive = Hold(target.getChestPosition(),
                    "weak-entry-scan-round-robin-wait");
                return true;
            }
            // Duration is measured with realtimeSinceStartup, which ignores time scaling. For
            // example, 0.0042 s between the two reads is logged as 4.2 ms.
            RadarScanMetrics scanMetrics = default(RadarScanMetrics);
            float scanStartedAt = Time.realtimeSinceStartup;
            bool connectionRecoveryApplied =
                HasConnectionRecoveryApplied(drone, target.entityId);
            if (secondaryScanActive)
                SecondaryScans.Remove(drone.entityId);
            BeginRadarPhaseTiming();
            WeakEntryPlan radarPlan = null;
            bool planBuilt;
            try
            {
                // The secondary-scan entry was removed just above, so one secondary stage feeds
                // exactly one scan.
                planBuilt = world != null && TryBuildPlan(drone, owner, target, weapon,
                    world, true, connectionRecoveryApplied,
                    requestedExploration, drone.position,
                    default(RelayRoute), true,
                    out radarPlan, ref scanMetrics);
            }
            catch
            {
                DTIODroneWeakEntryRadarVisualRuntime.CancelScan();
                throw;
            }
            finally
            {
                CompleteRadarPhaseTiming(ref scanMetrics);
            }
            float scanDurationMs = (Time.realtimeSinceStartup - scanStartedAt)
                * 1000f;
            scanMetrics.RadarScanDurationMs = scanDurationMs;
            // The short-circuit keeps radarPlan from being read when no plan was built. Preflight
            // closes unless the new plan is an observation.
            if (!planBuilt || !radarPlan.Observation)
                CompleteInitialBlockedPreflight(drone, target.entityId);
            if (!planBuilt)
            {
                DTIODroneWeakEntryRadarVisualRuntime.CompleteScan();
                // A failed owner link outside connection recovery always becomes a recovery
                // directive instead of a silent false.
                if (scanMetrics.OwnerLinkAttempted && !connectionRecoveryApplied)
                {
                    Log("owner-link-exhausted",
                        "drone=" + drone.entityId + " target=" + target.entityId
                        + " reason=" + (scanMetrics.OwnerLinkFailure
                            ?? "unknown")
                        + DescribeScanMetrics(scanMetrics)
                        + " durationMs=" + scanDurationMs.ToCultureInvariantString("0.###"));
                    // A failed owner link always hands over to the recovery
                    // hold.
                    directive = Recover(target.getChestPosition(),
                        "weak-entry-owner-link-exhausted");
                    return true;
                }
                if (requestedExploration != null)
                {
                    Log("exploration-exhausted",
                        "drone=" + drone.entityId + " target=" + target.entityId
                        + " reason=scan-empty hops=" + requestedExploration.HopCount
                        + " attempted=" + requestedExploration.AttemptedPoints.Count);
                    ExplorationSessions.Remove(drone.entityId);
                }
                // The last argument to LogThrottled here is EscapeRadarRange, 2.5.
                LogThrottled("scan-empty", drone.entityId + ":" + target.entityId,
                    "drone=" + drone.entityId
                    + " target=" + target.entityId
                    + DescribeScanMetrics(scanMetrics)
                    + " initialPreflight=" + requiresInitialPreflight
                    + " range=" + RadarRange.ToString()
                    + " durationMs=" + scanDurationMs.ToCultureInvariantString("0.###")
                    + " firstVoxelOnly=True",
                    EscapeRadarRange);
                return false;
            }
            // An entry candidate is kept only if IsBetterThanCurrentBlock accepts it against the
            // block that blocks the corridor now. Observation plans skip this comparison.
            if (!radarPlan.Observation && !IsBetterThanCurrentBlock(world, corridor,
                radarPlan))
            {
                DTIODroneWeakEntryRadarVisualRuntime.CompleteScan();
                LogThrottled("scan-no-better", drone.entityId + ":" + target.entityId,
                    "drone=" + drone.entityId
                    + " target=" + target.entityId
                    + " currentBlock=" + corridor.DoorPosition
                    + " candidate=" + radarPlan.BlockPosition
                    + " remainingHealth=" + radarPlan.RemainingHealth
                    + DescribeScanMetrics(scanMetrics)
                    + " initialPreflight=" + requiresInitialPreflight
                    + " range=" + RadarRange.ToString()
                    + " durationMs=" + scanDurationMs.ToCultureInvariantString("0.###"),
                    EscapeRadarRange);
                return false;
            }
            // Records which corridor state and block produced the plan, so that later checks can
            // compare against them.
            radarPlan.SourceCorridorState = corridor.State;
            radarPlan.SourceBlockPosition = corridor.DoorPosition;
            if (radarPlan.Observation)
            {
                if (requestedExploration == null)
                {
                    Log("exploration-started",
                        "drone=" + drone.entityId + " target=" + target.entityId
                        + " point=" + radarPlan.AnchorPoint
                        + " reason=blocked-corridor-no-entry");
                }
            }
            else if (requestedExploration != null)
            {
                // An entry candidate ends the exploration session.
                Log(radarPlan.CandidateKind ==
                    WeakEntryCandidateKind.Observation
                    ? "exploration-exhausted" : "exploration-completed",
                    "drone=" + drone.entityId
                    + " target=" + target.entityId
                    + " reason=entry-candidate-after-exploration kind="
                    + radarPlan.CandidateKind
                    + " hops=" + requestedExploration.HopCount
                    + " attempted=" + requestedExploration.AttemptedPoints.Count);
                ExplorationSessions.Remove(drone.entityId);
            }
            // The plan is stored before it is published, so this drone and its peers see the same
            // result. It is then shown and stepped immediately.
            Plans[drone.entityId] = radarPlan;
            PublishSharedTacticalResult(owner, drone, target, radarPlan,
                "candidate");
            DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
            ShowSelectedRoute(drone.position, radarPlan);
            DTIODroneWeakEntryRadarVisualRuntime.CompleteScan();
            Log("candidate",
                "drone=" + drone.entityId
                + " target=" + target.entityId
                + " candidateType=" + radarPlan.CandidateKind
                + " block=" + radarPlan.BlockPosition
                + " openableDoor=" + radarPlan.OpenableDoor
                + " observation=" + radarPlan.Observation
                + " secondaryStage=" + secondaryScanActive
                + " remainingHealth=" + radarPlan.RemainingHealth
                + DescribeScanMetrics(scanMetrics)
                + " initialPreflight=" + requiresInitialPreflight
                + " range=" + RadarRange.ToString()
                + " durationMs=" + scanDurationMs.ToCultureInvariantString("0.###")
                + " routePoints=" + radarPlan.Route.Count
                + " anchor=" + radarPlan.AnchorPoint
                + " exterior=" + radarPlan.ExteriorPoint);
            return TryStepPlan(drone, owner, target, weapon, radarPlan, out directive);
        }

        /// <summary>
        /// Outputs a firing aim point and block only for an unexpired plan in the Firing phase for
        /// this target; otherwise both outputs stay zero.
        /// </summary>
        internal static bool TryGetFireAimPoint(EntityDrone drone,
            EntityAlive target, out Vector3 aimPoint, out Vector3i blockPosition)
        {
            aimPoint = Vector3.zero;
            blockPosition = Vector3i.zero;
            WeakEntryPlan plan;
            if (drone == null || target == null
                || !Plans.TryGetValue(drone.entityId, out plan)
                || plan == null || plan.TargetEntityId != target.entityId
                || plan.Phase != WeakEntryPhase.Firing
                || Time.time >= plan.ExpiresAt)
            {
                return false;
            }
            aimPoint = plan.AimPoint;
            blockPosition = plan.BlockPosition;
            return true;
        }

        /// <summary>
        /// A clear corridor never suppresses fire. A preflight hold on this target suppresses it.
        /// Otherwise an unexpired plan for this target suppresses fire in every phase except
        /// Firing.
        /// </summary>
        internal static bool SuppressesNormalTargetFire(EntityDrone drone,
            EntityAlive target, DTIODroneFireCorridorResult corridor)
        {
            if (corridor.State == DTIODroneFireCorridorState.Clear)
                return false;
            int heldTargetId;
            if (drone != null && target != null
                && InitialPreflightHoldTargetByDrone.TryGetValue(
                    drone.entityId, out heldTargetId)
                && heldTargetId == target.entityId)
            {
                return true;
            }
            WeakEntryPlan plan;
            return drone != null && target != null
                && Plans.TryGetValue(drone.entityId, out plan)
                && plan != null
                && plan.TargetEntityId == target.entityId
                && plan.Phase != WeakEntryPhase.Firing
                && Time.time < plan.ExpiresAt;
        }

        /// <summary>
        /// True only for an unexpired openable-door plan aimed at this target id; negative ids are
        /// rejected.
        /// </summary>
        internal static bool HasActiveOpenableDoorPlan(EntityDrone drone,
            int targetEntityId)
        {
            WeakEntryPlan plan;
            return drone != null && targetEntityId >= 0
                && Plans.TryGetValue(drone.entityId, out plan)
                && plan != null && plan.OpenableDoor
                && plan.TargetEntityId == targetEntityId
                && Time.time < plan.ExpiresAt;
        }

        /// <summary>
        /// True while preflight, a pending scan request or plan movement owns
        /// this drone's navigation for the target.
        /// </summary>
        internal static bool HasActiveCombatNavigationWork(EntityDrone drone,
            int targetEntityId)
        {
            if (drone == null || targetEntityId < 0)
                return false;
            WeakEntryPlan plan;
            if (Plans.TryGetValue(drone.entityId, out plan) && plan != null
                && plan.TargetEntityId == targetEntityId
                && Time.time < plan.ExpiresAt)
            {
                if (plan.Phase == WeakEntryPhase.ToAnchor
                    || plan.Phase == WeakEntryPhase.ToExterior
                    || plan.Phase == WeakEntryPhase.Door
                    || plan.Phase == WeakEntryPhase.Passage
                    || plan.Observation)
                {
                    return true;
                }
            }
            // A recorded scan request for this target also counts, whether or not a plan exists.
            int requestedTargetId;
            return ScanRequestTarget.TryGetValue(drone.entityId,
                out requestedTargetId)
                && requestedTargetId == targetEntityId;
        }

        /// <summary>
        /// True only while the drone's plan for this target is in its firing
        /// phase and has not expired.
        /// </summary>
        internal static bool HasActiveFirePlan(EntityDrone drone,
            int targetEntityId)
        {
            WeakEntryPlan plan;
            return drone != null && targetEntityId >= 0
                && Plans.TryGetValue(drone.entityId, out plan)
                && plan != null
                && plan.TargetEntityId == targetEntityId
                && plan.Phase == WeakEntryPhase.Firing
                && Time.time < plan.ExpiresAt;
        }

        /// <summary>
        /// Observation plans are excluded both by their flag and by their candidate kind, so either
        /// marker disqualifies a route.
        /// </summary>
        internal static bool HasConfirmedCombatRoute(EntityDrone drone,
            int targetEntityId)
        {
            WeakEntryPlan plan;
            return drone != null && targetEntityId >= 0
                && Plans.TryGetValue(drone.entityId, out plan) && plan != null
                && plan.TargetEntityId == targetEntityId
                && !plan.Observation
                && plan.CandidateKind != WeakEntryCandidateKind.Observation
                && Time.time < plan.ExpiresAt;
        }

        internal static bool TryCopyConfirmedCombatRoute(EntityDrone drone,
            int targetEntityId, List<Vector3> output)
        {
            // The list is cleared before the plan checks, so a false return after this point
            // leaves it empty.
            if (output == null)
                return false;
            output.Clear();
            WeakEntryPlan plan;
            if (drone == null || targetEntityId < 0
                || !Plans.TryGetValue(drone.entityId, out plan) || plan == null
                || plan.TargetEntityId != targetEntityId
                || plan.Observation || Time.time >= plan.ExpiresAt)
            {
                return false;
            }

            // Prepend the presentation origin before the route points.
            AppendPresentationRoutePoint(output, plan.PresentationOriginWorld);
            for (int index = 0; index < plan.Route.Count; index++)
                AppendPresentationRoutePoint(output, plan.Route.Get(index));
            AppendPresentationRoutePoint(output, plan.AnchorPoint);
            if (!plan.ClearView)
                AppendPresentationRoutePoint(output, plan.ExteriorPoint);
            return output.Count >= 2;
        }

        private static void AppendPresentationRoutePoint(
            List<Vector3> output, Vector3 point)
        {
            // 0.01 is a squared distance, so points closer than 0.1 units to the previous kept
            // point are skipped.
            if (output.Count == 0
                || (output[output.Count - 1] - point).sqrMagnitude
                > 0.01f)
            {
                output.Add(point);
            }
        }

        /// <summary>
        /// Damage-time check for the already formed plan: the hit block must
        /// be the planned block, the target must be within trigger distance
        /// and the breach policy must allow direct damage from the muzzle to
        /// the planned aim point.
        /// </summary>
        internal static bool TryAuthorizePlannedBlockDamage(EntityDrone drone,
            EntityAlive target, World world, Vector3i hitBlockPosition,
            BlockValue hitBlockValue, int colliderLayer,
            out bool hasActiveFirePlan, out string diagnostics)
        {
            hasActiveFirePlan = false;
            diagnostics = "weak-entry-no-fire-plan";
            WeakEntryPlan plan;
            if (drone == null || target == null || world == null
                || !Plans.TryGetValue(drone.entityId, out plan)
                || plan == null || plan.TargetEntityId != target.entityId
                || plan.Phase != WeakEntryPhase.Firing
                || Time.time >= plan.ExpiresAt)
            {
                return false;
            }

            // The flag is set as soon as a valid firing plan exists. Callers can then tell a
            // rejected hit on a firing plan apart from having no plan at all.
            hasActiveFirePlan = true;
            Vector3i actualBlock;
            BlockValue actualValue;
            // The hit is first resolved to its candidate block, and that block must equal the
            // planned block exactly.
            if (!TryResolveCandidateBlock(world, hitBlockPosition, hitBlockValue,
                    out actualBlock, out actualValue)
                || actualBlock != plan.BlockPosition)
            {
                diagnostics = "weak-entry-exact-block-rejected planned="
                    + plan.BlockPosition + " actual=" + actualBlock;
                return false;
            }
            if (!IsWithinTriggerDistance(drone, target))
            {
                diagnostics = "weak-entry-target-distance-rejected";
                return false;
            }
            // With no primary combat weapon, the drone's own position stands in for the muzzle
            // when the breach policy is checked.
            DroneWeapons.Weapon muzzleWeapon =
                DTIODroneGunRuntime.GetPrimaryCombatWeapon(drone);
            Vector3 weaponOrigin = muzzleWeapon != null
                ? DTIODroneGunRuntime.ResolveGunMuzzle(drone,
                    muzzleWeapon.WeaponJoint, target).WorldPosition
                : drone.position;
            string authorizationReason;
            if (!DTIODroneObstacleBreachPolicyRuntime.TryAuthorizeDirect(drone,
                    target, world, weaponOrigin, plan.AimPoint, actualBlock,
                    actualValue, colliderLayer, out authorizationReason))
            {
                diagnostics = "weak-entry-policy-rejected:"
                    + authorizationReason;
                return false;
            }
            diagnostics = "weak-entry-exact-block-authorized block="
                + actualBlock + " breach=" + authorizationReason;
            return true;
        }

        internal static bool RecordCommittedFallbackBlockShot(EntityDrone drone,
            EntityAlive target, Vector3i blockPosition, string authorization)
        {
            // Only authorizations containing one of the three listed markers are counted. Any
            // other shot returns false and leaves the counters unchanged.
            if (drone == null || target == null || target.IsDead()
                || target.IsMarkedForUnload()
                || string.IsNullOrEmpty(authorization)
                || (authorization.IndexOf("weak-entry-authorized",
                        StringComparison.Ordinal) < 0
                    && authorization.IndexOf(
                        "direct-box-breach-authorized",
                        StringComparison.Ordinal) < 0
                    && authorization.IndexOf(
                        "clearable-obstacle-authorized",
                        StringComparison.Ordinal) < 0))
            {
                return false;
            }

            int playerId = drone.belongsPlayerId;
            PruneFallbackBlockShots();
            // Counters are keyed by owner player id and target id, so all of an owner's drones
            // feed one counter per target.
            string key = playerId.ToString() + ":" + target.entityId;
            FallbackBlockShotState state;
            // The count restarts when the block changes or the gap since the last shot exceeds 8
            // s. Shots at t=0, 3 and 6 on one block reach 3 and trigger a rescan, while shots at
            // t=0 and t=9 leave the count at 1.
            if (!FallbackBlockShots.TryGetValue(key, out state)
                || state == null || state.BlockPosition != blockPosition
                || Time.time - state.LastShotAt > FallbackBlockShotWindowSeconds)
            {
                state = new FallbackBlockShotState();
                state.BlockPosition = blockPosition;
            }
            state.Count++;
            state.LastShotAt = Time.time;
            FallbackBlockShots[key] = state;
            // Below the threshold, the shot is only logged, at most every 0.25 s per key, and
            // still reported as counted.
            if (state.Count < FallbackBlockShotThreshold)
            {
                LogThrottled("fallback-block-shot", key,
                    "owner=" + playerId + " drone=" + drone.entityId
                    + " target=" + target.entityId + " block="
                    + blockPosition + " committedShots=" + state.Count
                    + "/" + FallbackBlockShotThreshold,
                    0.25f);
                return true;
            }

            // Forget the owner/target shot state and the shared result so the
            // owner's drones scan again.
            FallbackBlockShots.Remove(key);
            SharedTacticalResults.Remove(
                MakeOwnerTargetPairKey(playerId, target.entityId));
            // The returned count includes drone ids whose entity could not be found when the
            // rescan was requested.
            int queued = RequestOwnerTargetFallbackRescan(
                drone, target, blockPosition);
            Log("fallback-block-rescan-triggered",
                "owner=" + playerId + " drone=" + drone.entityId
                + " target=" + target.entityId + " block="
                + blockPosition + " committedShots=" + state.Count
                + " queuedDrones=" + queued
                + " sharedResultInvalidated=True scanOrder=owner-round-robin");
            return true;
        }

        /// <summary>
        /// Runs at most once per 8-second window and drops counters whose last shot is older than
        /// that window.
        /// </summary>
        private static void PruneFallbackBlockShots()
        {
            if (Time.time < nextFallbackBlockShotPruneAt)
                return;
            nextFallbackBlockShotPruneAt = Time.time
                + FallbackBlockShotWindowSeconds;
            if (FallbackBlockShots.Count == 0)
                return;

            // Keys are collected first because removing entries while enumerating a Dictionary
            // throws.
            List<string> stale = new List<string>();
            foreach (KeyValuePair<string, FallbackBlockShotState> entry
                     in FallbackBlockShots)
            {
                if (entry.Value == null
                    || Time.time - entry.Value.LastShotAt
                    > FallbackBlockShotWindowSeconds)
                {
                    stale.Add(entry.Key);
                }
            }
            for (int index = 0; index < stale.Count; index++)
                FallbackBlockShots.Remove(stale[index]);
        }

        /// <summary>
        /// The source drone goes first. Each other drone holding a plan for this target, owned by
        /// the same player, is added once; the Contains check prevents duplicates.
        /// </summary>
        private static int RequestOwnerTargetFallbackRescan(EntityDrone sourceDrone,
            EntityAlive target, Vector3i blockPosition)
        {
            if (sourceDrone == null || target == null)
                return 0;

            List<int> droneIds = new List<int>();
            droneIds.Add(sourceDrone.entityId);
            World world = GameManager.Instance != null
                ? GameManager.Instance.World : null;
            if (world != null)
            {
                foreach (KeyValuePair<int, WeakEntryPlan> entry in Plans)
                {
                    if (entry.Value == null
                        || entry.Value.TargetEntityId != target.entityId
                        || droneIds.Contains(entry.Key))
                    {
                        continue;
                    }
                    EntityDrone peer = world.GetEntity(entry.Key) as EntityDrone;
                    if (peer != null
                        && peer.belongsPlayerId == sourceDrone.belongsPlayerId)
                    {
                        droneIds.Add(entry.Key);
                    }
                }
            }

            for (int index = 0; index < droneIds.Count; index++)
            {
                // The source drone is reused directly; peers are looked up again and skipped if
                // they no longer resolve.
                EntityDrone drone = droneIds[index] == sourceDrone.entityId
                    ? sourceDrone
                    : (world != null ? world.GetEntity(droneIds[index])
                        as EntityDrone : null);
                if (drone == null)
                    continue;
                RequestCombatRecoveryScan(drone, target.entityId,
                    "fallback-block-shot-threshold block=" + blockPosition);
            }
            return droneIds.Count;
        }

        /// <summary>
        /// Removes the preflight hold, secondary scan, exploration session and plan for this drone.
        /// The scan cooldown and scan request entries are left in place. The aim solution is
        /// invalidated and a log entry written only when a plan was actually removed, at most every
        /// 0.5 s per drone.
        /// </summary>
        internal static void ClearForDrone(EntityDrone drone, string reason)
        {
            if (drone == null)
                return;
            InitialPreflightHoldTargetByDrone.Remove(drone.entityId);
            SecondaryScans.Remove(drone.entityId);
            ExplorationSessions.Remove(drone.entityId);
            if (Plans.Remove(drone.entityId))
            {
                DTIODroneAimSolutionRuntime.InvalidateForDrone(drone);
                LogThrottled("plan-cleared", drone.entityId.ToString(),
                    "drone=" + drone.entityId + " reason=" + reason,
                    0.5f);
            }
        }
    }
}
