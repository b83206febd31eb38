/*
 * Plans drone routes for two tasks, combat pursuit of a living target and sleeper raids on a
 * volume, and caches each approved plan by drone entity id so that later calls reuse the route
 * proof while the airspace runtime still reports it current. Combat planning first asks whether
 * the primary weapon's aim is blocked. If it is, the planner searches up to eight firing positions
 * around the target, routes to each and keeps those whose fire corridor permits a shot; otherwise
 * it routes straight to the target's chest. Firing-position searches are throttled per drone by a
 * memory tied to the target and the airspace revisions. Release drops one drone's state from both
 * maps and Clear drops all of it.
 */
namespace DroneTurretInteractionOverhaul;

using System.Collections.Generic;
using UnityEngine;

internal static class DTIOFleetPursuitPlanner {
    /// <summary>
    /// One approved plan for a drone. The first constructor builds a combat plan and the second a
    /// raid plan. Fields a task does not use are zeroed or left empty, and the cache checks in
    /// TryPlanCombat and TryPlanRaidDrone filter on TaskKind before they compare anything else.
    /// </summary>
    private sealed class CachedPlan {
        internal readonly int TargetEntityId;
        internal readonly DTIOAirspaceRouteTaskKind TaskKind;
        internal readonly Vector3 GoalWorld;
        internal readonly Vector3 TargetAnchorWorld;
        internal readonly Vector3i PlayerDomainCell;
        internal readonly DTIOAirspaceRouteProof Proof;
        internal readonly bool IsFiringPosition;
        internal readonly DTIOApprovedFiringPosition[] ApprovedFiringPositions;
        internal readonly Vector3 PlayerEndpointWorld;
        internal readonly Vector3 FlightEndpointWorld;
        internal readonly Vector3 TriggerPointWorld;

        internal CachedPlan(
            int targetEntityId,
            Vector3 targetAnchorWorld,
            Vector3i playerDomainCell,
            DTIOAirspaceRouteProof proof,
            bool isFiringPosition,
            DTIOApprovedFiringPosition[] approvedFiringPositions = null) {
            TargetEntityId = targetEntityId;
            TaskKind = DTIOAirspaceRouteTaskKind.CombatPursuit;
            // Without a proof, the goal falls back to the target anchor.
            GoalWorld = proof != null ? proof.GoalWorld : targetAnchorWorld;
            TargetAnchorWorld = targetAnchorWorld;
            PlayerDomainCell = playerDomainCell;
            Proof = proof;
            IsFiringPosition = isFiringPosition;
            // The array is cloned, so later writes to the caller's array cannot change the cached
            // choices; null becomes an empty array.
            ApprovedFiringPositions = approvedFiringPositions != null
                ? (DTIOApprovedFiringPosition[])approvedFiringPositions.Clone()
                : new DTIOApprovedFiringPosition[0];
            PlayerEndpointWorld = Vector3.zero;
            FlightEndpointWorld = Vector3.zero;
            TriggerPointWorld = Vector3.zero;
        }

        internal CachedPlan(
            int targetEntityId,
            Vector3 goalWorld,
            DTIOAirspaceRouteProof proof,
            Vector3 playerEndpointWorld,
            Vector3 flightEndpointWorld,
            Vector3 triggerPointWorld) {
            // For raids this holds the raid volume id rather than an entity id, as passed by
            // TryPlanRaidDrone.
            TargetEntityId = targetEntityId;
            TaskKind = DTIOAirspaceRouteTaskKind.SleeperRaid;
            GoalWorld = goalWorld;
            TargetAnchorWorld = goalWorld;
            PlayerDomainCell = Vector3i.zero;
            Proof = proof;
            IsFiringPosition = false;
            ApprovedFiringPositions = new DTIOApprovedFiringPosition[0];
            PlayerEndpointWorld = playerEndpointWorld;
            FlightEndpointWorld = flightEndpointWorld;
            TriggerPointWorld = triggerPointWorld;
        }
    }

    /// <summary>
    /// Per-drone throttle for firing-position searches. The target id and both revisions are
    /// readonly, so any change to them makes TryPlanFiringPosition replace the whole record, which
    /// also discards the retry window. NextAttemptAt and LastState are updated in place.
    /// </summary>
    private sealed class FiringPositionMemory {
        internal readonly int TargetEntityId;
        internal readonly long TopologyRevision;
        internal readonly long PermissionRevision;
        internal float NextAttemptAt;
        internal DTIOAirspaceRouteState LastState;

        internal FiringPositionMemory(
            int targetEntityId,
            long topologyRevision,
            long permissionRevision) {
            TargetEntityId = targetEntityId;
            TopologyRevision = topologyRevision;
            PermissionRevision = permissionRevision;
            LastState = DTIOAirspaceRouteState.Pending;
        }
    }

    /// <summary>
    /// Radius within which the drone counts as arrived at its combat goal, compared squared
    /// (1.1025). The direct chase route adds 0.35 to it, giving an arrival radius of 1.4.
    /// </summary>
    private const float CombatArrivalDistance = 1.05f;
    /// <summary>
    /// Wait before the next search after a failed or pending one; 0.65 s applies after a search
    /// that approved at least one position.
    /// </summary>
    private const float FiringPositionRetrySeconds = 1.25f;
    private const float FiringPositionSuccessRetrySeconds = 0.65f;
    /// <summary>
    /// Distance that TryFindNearestCell may search from each desired firing point for a drone cell.
    /// </summary>
    private const float FiringCellSearchRadius = 1.75f;

    private static readonly Dictionary<int, CachedPlan> PlansByDrone =
        new Dictionary<int, CachedPlan>();
    private static readonly Dictionary<int, FiringPositionMemory>
        FiringPositionMemoryByDrone = new Dictionary<int, FiringPositionMemory>();
    /// <summary>
    /// Eight directions in a horizontal frame centred on the target: x scales the axis from the
    /// target toward the drone, y the perpendicular axis. Order matters, because index i also picks
    /// the radius and the lowest approved index becomes the selected proof. The two sideways
    /// entries come first and the far side and drone side come last.
    /// </summary>
    private static readonly Vector2[] FiringDirectionCoefficients = {
        new Vector2(0f, 1f),
        new Vector2(0f, -1f),
        new Vector2(0.70710678f, 0.70710678f),
        new Vector2(0.70710678f, -0.70710678f),
        new Vector2(-0.70710678f, 0.70710678f),
        new Vector2(-0.70710678f, -0.70710678f),
        new Vector2(-1f, 0f),
        new Vector2(1f, 0f)
    };
    /// <summary>
    /// Radius per direction, matched by index to FiringDirectionCoefficients, so both arrays must
    /// keep the same length. For example, index 2 puts the point 3.0 out along the diagonal between
    /// the drone-side axis and the perpendicular axis.
    /// </summary>
    private static readonly float[] FiringPositionRadii = {
        2.75f, 2.75f, 3.0f, 3.0f, 3.25f, 3.25f, 3.5f, 4.0f
    };

    /// <summary>
    /// Returns the route state for chasing the target and fills proof and approvedFiringPositions
    /// only on approval. The order is: reuse a valid cached combat plan; otherwise run a
    /// firing-position search when the aim is blocked; otherwise plan directly to the chest. The
    /// result is Rejected for a missing owner, drone or target, or for a target that is dead or
    /// marked for unload.
    /// </summary>
    internal static DTIOAirspaceRouteState TryPlanCombat(
        EntityPlayer owner,
        EntityDrone drone,
        EntityAlive target,
        out DTIOAirspaceRouteProof proof,
        out DTIOApprovedFiringPosition[] approvedFiringPositions,
        out string diagnostics) {
        proof = null;
        approvedFiringPositions = new DTIOApprovedFiringPosition[0];
        diagnostics = "pursuit-context-invalid";
        if (owner == null
            || drone == null
            || target == null
            || target.IsDead()
            || target.IsMarkedForUnload()) {
            return DTIOAirspaceRouteState.Rejected;
        }

        Vector3 targetChest = target.getChestPosition();
        Vector3i targetDomainCell = World.worldToBlockPos(target.position);
        CachedPlan cached;
        // The cache holds only while the target stays in the same block cell, its chest has moved
        // at most 1 unit (squared distance 1) and the proof is still current. A miss falls through
        // to fresh planning, which then overwrites or removes the entry.
        if (PlansByDrone.TryGetValue(drone.entityId, out cached)
            && cached != null
            && cached.TaskKind == DTIOAirspaceRouteTaskKind.CombatPursuit
            && cached.TargetEntityId == target.entityId
            && cached.PlayerDomainCell == targetDomainCell
            && (cached.TargetAnchorWorld - targetChest).sqrMagnitude <= 1f
            && DTIOAirspaceRuntime.IsProofCurrent(owner, cached.Proof)) {
            proof = cached.Proof;
            approvedFiringPositions = cached.ApprovedFiringPositions;
            // A direct-chase plan, or a firing-position plan the drone has already reached, is
            // checked again for a blocked aim. While the drone is still flying to a firing
            // position, the cached plan is reused unchanged.
            if (!cached.IsFiringPosition || IsArrivedAtCombatGoal(drone, proof)) {
                DTIOAimSolution repairSolution;
                if (TryGetBlockedAim(drone, target, out repairSolution)) {
                    DTIOAirspaceRouteProof repairProof;
                    DTIOApprovedFiringPosition[] repairPositions;
                    string repairDiagnostics;
                    DTIOAirspaceRouteState repairState = TryPlanFiringPosition(
                        owner,
                        drone,
                        target,
                        repairSolution,
                        out repairProof,
                        out repairPositions,
                        out repairDiagnostics);
                    // A successful repair replaces the cached plan with a new firing-position plan
                    // that keeps all the approved choices.
                    if (repairState == DTIOAirspaceRouteState.Approved) {
                        proof = repairProof;
                        approvedFiringPositions = repairPositions;
                        PlansByDrone[drone.entityId] = new CachedPlan(
                            target.entityId,
                            targetChest,
                            targetDomainCell,
                            proof,
                            true,
                            approvedFiringPositions);
                        diagnostics = "pursuit-firing-position proof=" +
                            proof.RouteProofId.ToString() +
                            " " +
                            repairDiagnostics;
                        RecordPlan(owner, drone, target, DTIOAirspaceRouteState.Approved, proof, diagnostics);
                        return DTIOAirspaceRouteState.Approved;
                    }

                    // A failed repair drops the cached plan and passes the search's state through,
                    // which may be Pending while the search is throttled, so the next call starts
                    // from scratch.
                    PlansByDrone.Remove(drone.entityId);
                    proof = null;
                    approvedFiringPositions = new DTIOApprovedFiringPosition[0];
                    diagnostics = "pursuit-firing-position=" + repairState.ToString() +
                        ":" +
                        repairDiagnostics;
                    RecordPlan(owner, drone, target, repairState, null, diagnostics);
                    return repairState;
                }
            }

            // The aim is clear or the drone is still en route, so the cached proof is returned as
            // is.
            diagnostics = "pursuit-cache-hit proof=" + proof.RouteProofId.ToString();
            RecordPlan(owner, drone, target, DTIOAirspaceRouteState.Approved, proof, diagnostics);
            return DTIOAirspaceRouteState.Approved;
        }

        DTIOAimSolution blockedAim;
        // With no usable cache, a blocked aim goes straight to the firing-position search. On
        // failure nothing is cached or removed here, and no direct route is tried instead.
        if (TryGetBlockedAim(drone, target, out blockedAim)) {
            DTIOAirspaceRouteProof firingPositionProof;
            DTIOApprovedFiringPosition[] firingPositionChoices;
            string firingPositionDiagnostics;
            DTIOAirspaceRouteState firingPositionState = TryPlanFiringPosition(
                owner,
                drone,
                target,
                blockedAim,
                out firingPositionProof,
                out firingPositionChoices,
                out firingPositionDiagnostics);
            if (firingPositionState == DTIOAirspaceRouteState.Approved) {
                proof = firingPositionProof;
                approvedFiringPositions = firingPositionChoices;
                PlansByDrone[drone.entityId] = new CachedPlan(
                    target.entityId,
                    targetChest,
                    targetDomainCell,
                    proof,
                    true,
                    approvedFiringPositions);
                diagnostics = "initial-firing-position " +
                    firingPositionDiagnostics;
                RecordPlan(owner, drone, target, DTIOAirspaceRouteState.Approved, proof, diagnostics);
                return DTIOAirspaceRouteState.Approved;
            }

            diagnostics = "initial-firing-position=" +
                firingPositionState.ToString() +
                ":" +
                firingPositionDiagnostics;
            RecordPlan(owner, drone, target, firingPositionState, null, diagnostics);
            return firingPositionState;
        }

        // Reached when the aim is clear or cannot be solved, including when the drone has no
        // primary weapon. The drone plans directly to the chest with an arrival radius of 1.4.
        DTIOAirspaceRouteState planState = DTIOAirspaceRuntime.TryPlanDroneRoute(
            owner,
            drone,
            target.entityId,
            DTIOAirspaceRouteTaskKind.CombatPursuit,
            targetChest,
            CombatArrivalDistance + 0.35f,
            out proof,
            out diagnostics);
        diagnostics = "drone=" + planState.ToString() + ":" + diagnostics;
        if (planState == DTIOAirspaceRouteState.Approved) {
            PlansByDrone[drone.entityId] = new CachedPlan(
                target.entityId,
                targetChest,
                targetDomainCell,
                proof,
                false);
        } else {
            // Any result other than Approved removes the cache entry, so a stale proof is never
            // reused.
            PlansByDrone.Remove(drone.entityId);
        }
        RecordPlan(owner, drone, target, planState, proof, diagnostics);
        return planState;
    }

    /// <summary>
    /// Raid counterpart of the combat planner, cached by volume id and trigger point instead of by
    /// target entity. The cache holds while the trigger point has moved no more than 0.1 (squared
    /// about 0.01) and the proof stays current. Otherwise a route is planned to the flight endpoint
    /// with an arrival radius of 0.65.
    /// </summary>
    internal static DTIOAirspaceRouteState TryPlanRaidDrone(
        EntityPlayer owner,
        EntityDrone drone,
        DTIOAggressiveRaidCandidate candidate,
        Vector3 playerEndpointWorld,
        Vector3 flightEndpointWorld,
        Vector3 triggerPointWorld,
        out DTIOAirspaceRouteProof proof,
        out string diagnostics) {
        proof = null;
        diagnostics = "raid-drone-pursuit-context-invalid";
        if (owner == null || drone == null || !candidate.IsValid) {
            return DTIOAirspaceRouteState.Rejected;
        }

        CachedPlan cached;
        if (PlansByDrone.TryGetValue(drone.entityId, out cached)
            && cached != null
            && cached.TaskKind == DTIOAirspaceRouteTaskKind.SleeperRaid
            && cached.TargetEntityId == candidate.VolumeId
            && (cached.TriggerPointWorld - triggerPointWorld).sqrMagnitude <= 0.010000001f
            && DTIOAirspaceRuntime.IsProofCurrent(owner, cached.Proof)) {
            proof = cached.Proof;
            diagnostics = "raid-drone-cache-hit proof=" + proof.RouteProofId.ToString();
            RecordRaidPlan(owner, drone, candidate.VolumeId, flightEndpointWorld, DTIOAirspaceRouteState.Approved, proof, diagnostics);
            return DTIOAirspaceRouteState.Approved;
        }

        DTIOAirspaceRouteState state = DTIOAirspaceRuntime.TryPlanDroneRoute(
            owner,
            drone,
            candidate.VolumeId,
            DTIOAirspaceRouteTaskKind.SleeperRaid,
            flightEndpointWorld,
            0.65f,
            out proof,
            out diagnostics);
        diagnostics = "drone=" + state.ToString() + ":" + diagnostics;
        if (state == DTIOAirspaceRouteState.Approved) {
            // The flight endpoint serves as the goal. The trigger point is stored for the next
            // cache check, and the player endpoint is stored alongside it.
            PlansByDrone[drone.entityId] = new CachedPlan(
                candidate.VolumeId,
                flightEndpointWorld,
                proof,
                playerEndpointWorld,
                flightEndpointWorld,
                triggerPointWorld);
        } else {
            PlansByDrone.Remove(drone.entityId);
        }
        RecordRaidPlan(owner, drone, candidate.VolumeId, flightEndpointWorld, state, proof, diagnostics);
        return state;
    }

    /// <summary>
    /// Copies the candidate's three endpoints to the outputs, which are set even on rejection, then
    /// delegates to TryPlanRaidDrone with them. The early rejection differs from the one in
    /// TryPlanRaidDrone only in its diagnostics text.
    /// </summary>
    internal static DTIOAirspaceRouteState TryPlanRaid(
        EntityPlayer owner,
        EntityDrone drone,
        DTIOAggressiveRaidCandidate candidate,
        out DTIOAirspaceRouteProof proof,
        out Vector3 playerEndpointWorld,
        out Vector3 flightEndpointWorld,
        out Vector3 triggerPointWorld,
        out string diagnostics) {
        playerEndpointWorld = candidate.PlayerEndpointWorld;
        flightEndpointWorld = candidate.FlightEndpointWorld;
        triggerPointWorld = candidate.TriggerPointWorld;
        diagnostics = "raid-candidate-endpoint";
        if (owner == null || drone == null || !candidate.IsValid) {
            proof = null;
            diagnostics = "raid-pursuit-context-invalid";
            return DTIOAirspaceRouteState.Rejected;
        }

        return TryPlanRaidDrone(
            owner,
            drone,
            candidate,
            playerEndpointWorld,
            flightEndpointWorld,
            triggerPointWorld,
            out proof,
            out diagnostics);
    }

    /// <summary>
    /// Compares squared distance against 1.05 squared (1.1025) to the proof's goal; false when
    /// either argument is null.
    /// </summary>
    private static bool IsArrivedAtCombatGoal(EntityDrone drone, DTIOAirspaceRouteProof proof) {
        return drone != null
            && proof != null
            && (drone.position - proof.GoalWorld).sqrMagnitude <=
                CombatArrivalDistance * CombatArrivalDistance;
    }

    /// <summary>
    /// True only when the primary weapon exists, the aim solver succeeds and it reports a solid or
    /// open-door block. A clear aim or a failed solve both lead callers to the direct route.
    /// </summary>
    private static bool TryGetBlockedAim(
        EntityDrone drone,
        EntityAlive target,
        out DTIOAimSolution solution) {
        solution = default(DTIOAimSolution);
        DroneWeapons.Weapon weapon = DTIODroneGunRuntime.GetPrimaryCombatWeapon(drone);
        return weapon != null &&
            DTIODroneAimSolutionRuntime.TrySolve(drone, weapon, target, out solution) &&
            (solution.State == DTIOAimSolutionState.SolidBlocked ||
                solution.State == DTIOAimSolutionState.OpenDoorBlocked);
    }

    /// <summary>
    /// Searches firing positions for a drone whose aim at the target is blocked. Each direction and
    /// radius pair is snapped to the nearest drone cell, and repeated cells are skipped. A route is
    /// planned to each cell centre, and the fire corridor from the muzzle at that pose is tested
    /// against the chest and then the head. All permitting positions are returned, and
    /// selectedProof is the one with the lowest direction index.
    /// </summary>
    private static DTIOAirspaceRouteState TryPlanFiringPosition(
        EntityPlayer owner,
        EntityDrone drone,
        EntityAlive target,
        DTIOAimSolution blockedAim,
        out DTIOAirspaceRouteProof selectedProof,
        out DTIOApprovedFiringPosition[] approvedFiringPositions,
        out string diagnostics) {
        selectedProof = null;
        approvedFiringPositions = new DTIOApprovedFiringPosition[0];
        diagnostics = "firing-position-unavailable";
        DTIOAirspaceOwnerView view;
        DTIOAirspaceBuildState buildState;
        string viewDiagnostics;
        if (!DTIOAirspaceRuntime.TryGetOwnerView(owner, out view, out buildState, out viewDiagnostics) ||
            view == null ||
            view.Snapshot == null) {
            diagnostics = "firing-position-owner-view=" +
                buildState.ToString() + ":" + viewDiagnostics;
            RecordFiringPosition(
                owner,
                drone,
                target,
                blockedAim,
                view,
                "owner-view",
                -1,
                Vector3.zero,
                Vector3.zero,
                buildState.ToString(),
                DTIODroneFireCorridorState.Invalid.ToString(),
                false,
                diagnostics);
            // When the owner view is not ready, the result is Pending while the build is pending
            // or out of budget and NoGoal otherwise. Memory is not touched yet, so this outcome
            // applies no throttle.
            return buildState == DTIOAirspaceBuildState.Pending ||
                buildState == DTIOAirspaceBuildState.PartialBudget
                ? DTIOAirspaceRouteState.Pending
                : DTIOAirspaceRouteState.NoGoal;
        }

        FiringPositionMemory memory;
        // Within the retry window for the same target and revisions, the last result is returned
        // without searching and without a record. A remembered Approved is turned into Pending,
        // because this path yields no proof or positions. Later throttled calls then keep
        // returning Pending.
        if (FiringPositionMemoryByDrone.TryGetValue(drone.entityId, out memory) &&
            memory != null &&
            memory.TargetEntityId == target.entityId &&
            memory.TopologyRevision == view.TopologyRevision &&
            memory.PermissionRevision == view.PermissionRevision &&
            Time.time < memory.NextAttemptAt) {
            diagnostics = "firing-position-throttled";
            if (memory.LastState == DTIOAirspaceRouteState.Approved) {
                memory.LastState = DTIOAirspaceRouteState.Pending;
            }
            return memory.LastState;
        }
        // A different target or a new airspace revision starts fresh memory, which lets the search
        // run immediately.
        if (memory == null ||
            memory.TargetEntityId != target.entityId ||
            memory.TopologyRevision != view.TopologyRevision ||
            memory.PermissionRevision != view.PermissionRevision) {
            memory = new FiringPositionMemory(
                target.entityId,
                view.TopologyRevision,
                view.PermissionRevision);
            FiringPositionMemoryByDrone[drone.entityId] = memory;
        }
        // The window is set before searching, so even the no-weapon return below is throttled for
        // 1.25 s.
        memory.NextAttemptAt = Time.time + FiringPositionRetrySeconds;

        DroneWeapons.Weapon weapon = DTIODroneGunRuntime.GetPrimaryCombatWeapon(drone);
        if (weapon == null) {
            diagnostics = "firing-position-no-weapon";
            memory.LastState = DTIOAirspaceRouteState.Rejected;
            return memory.LastState;
        }

        // Muzzle offset measured at the drone's current pose. It is added to each candidate goal
        // to estimate where shots would start from there.
        Vector3 dronePoseMuzzleOffset = DTIODroneGunRuntime
            .ResolveGunMuzzle(drone, weapon.WeaponJoint, target)
            .WorldPosition - drone.position;
        Vector3 targetPoint = target.getChestPosition();
        // Horizontal axis from the target toward the drone. It falls back to the axis toward the
        // owner, then to world forward, whenever the horizontal length is within 0.1 (squared
        // 0.01), because normalising a near-zero vector gives no usable direction.
        Vector3 toCurrentDrone = drone.position - targetPoint;
        toCurrentDrone.y = 0f;
        if (toCurrentDrone.sqrMagnitude <= 0.01f) {
            toCurrentDrone = owner.position - targetPoint;
            toCurrentDrone.y = 0f;
        }
        if (toCurrentDrone.sqrMagnitude <= 0.01f) {
            toCurrentDrone = Vector3.forward;
        }
        toCurrentDrone.Normalize();
        // Horizontal perpendicular of the forward axis; for example, forward (0,0,1) gives
        // (-1,0,0).
        Vector3 rightAxis = new Vector3(-toCurrentDrone.z, 0f, toCurrentDrone.x);

        // At most one cell per direction can be tested, so an array sized to the direction count
        // is enough.
        int[] testedCells = new int[FiringDirectionCoefficients.Length];
        int testedCount = 0;
        List<DTIOApprovedFiringPosition> approved =
            new List<DTIOApprovedFiringPosition>(FiringDirectionCoefficients.Length);
        bool retryLater = false;

        for (int i = 0; i < FiringDirectionCoefficients.Length; ++i) {
            Vector2 coefficients = FiringDirectionCoefficients[i];
            float radius = FiringPositionRadii[i];
            // For example, i = 7 with (1,0) and radius 4.0 places the point 4.0 from the chest
            // straight toward the drone, while i = 0 places it 2.75 along the perpendicular axis.
            Vector3 desired = targetPoint +
                (toCurrentDrone * coefficients.x + rightAxis * coefficients.y) * radius;
            int cellIndex;
            if (!view.Snapshot.TryFindNearestCell(
                    desired,
                    DTIOAirspaceMovementProfileKind.Drone,
                    FiringCellSearchRadius,
                    out cellIndex)) {
                RecordFiringPosition(
                    owner,
                    drone,
                    target,
                    blockedAim,
                    view,
                    "candidate-no-drone-cell",
                    i,
                    desired,
                    Vector3.zero,
                    DTIOAirspaceRouteState.NoGoal.ToString(),
                    DTIODroneFireCorridorState.Invalid.ToString(),
                    false,
                    "drone-cell-not-found");
                continue;
            }

            // Neighbouring directions can snap to the same cell; a repeat is skipped with no route
            // request and no record.
            bool duplicate = false;
            for (int testedIndex = 0; testedIndex < testedCount; ++testedIndex) {
                if (testedCells[testedIndex] == cellIndex) {
                    duplicate = true;
                    break;
                }
            }
            if (duplicate) {
                continue;
            }
            testedCells[testedCount++] = cellIndex;

            DTIOAirspaceCell cell = view.Snapshot.GetCell(cellIndex);
            Vector3 acceptedPoint = cell.DroneWorldCenter;
            DTIOAirspaceRouteProof candidateProof;
            string routeDiagnostics;
            DTIOAirspaceRouteState routeState =
                DTIOAirspaceRuntime.TryPlanDroneRoute(
                    owner,
                    drone,
                    target.entityId,
                    DTIOAirspaceRouteTaskKind.CombatPursuit,
                    acceptedPoint,
                    1.1f,
                    out candidateProof,
                    out routeDiagnostics);
            if (routeState != DTIOAirspaceRouteState.Approved || candidateProof == null) {
                // A pending or stale-revision route marks the whole search for retry, so it
                // reports Pending instead of NoGoal when nothing is approved.
                if (routeState == DTIOAirspaceRouteState.Pending ||
                    routeState == DTIOAirspaceRouteState.StaleRevision) {
                    retryLater = true;
                }
                RecordFiringPosition(
                    owner,
                    drone,
                    target,
                    blockedAim,
                    view,
                    "candidate-drone-route",
                    i,
                    desired,
                    acceptedPoint,
                    routeState.ToString(),
                    DTIODroneFireCorridorState.Invalid.ToString(),
                    false,
                    routeDiagnostics);
                continue;
            }

            // The shot origin is the planned goal plus the muzzle offset, aimed first at the
            // chest. If the chest fails, the head is tried, and its result replaces the chest
            // result only when it permits fire.
            Vector3 originAtAcceptedPose = candidateProof.GoalWorld + dronePoseMuzzleOffset;
            DTIODroneFireCorridorResult corridor;
            DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(
                drone,
                weapon,
                target,
                originAtAcceptedPose,
                target.getChestPosition(),
                out corridor);
            if (!corridor.PermitsFire) {
                DTIODroneFireCorridorResult head;
                DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(
                    drone,
                    weapon,
                    target,
                    originAtAcceptedPose,
                    target.getHeadPosition(),
                    out head);
                if (head.PermitsFire) {
                    corridor = head;
                }
            }

            bool permits = corridor.PermitsFire;
            RecordFiringPosition(
                owner,
                drone,
                target,
                blockedAim,
                view,
                "candidate-corridor",
                i,
                desired,
                candidateProof.GoalWorld,
                routeState.ToString(),
                corridor.State.ToString(),
                permits,
                routeDiagnostics + ":" + corridor.Diagnostics);
            // Every permitting position is kept, and selectedProof stays on the first one found.
            if (permits) {
                approved.Add(new DTIOApprovedFiringPosition(i, candidateProof));
                if (selectedProof == null) {
                    selectedProof = candidateProof;
                }
            }
        }

        // Success shortens the window to 0.65 s. It stores Approved, which the throttled path
        // later reports as Pending.
        if (approved.Count > 0) {
            approvedFiringPositions = approved.ToArray();
            memory.NextAttemptAt = Time.time + FiringPositionSuccessRetrySeconds;
            diagnostics = "firing-position-approved count=" +
                approved.Count.ToString() +
                " selectedProof=" +
                selectedProof.RouteProofId.ToString();
            memory.LastState = DTIOAirspaceRouteState.Approved;
            return memory.LastState;
        }

        // Summary records use candidate index -1, the chest as the desired point and the drone's
        // current position as the accepted point.
        if (retryLater) {
            diagnostics = "firing-position-pending candidates=" +
                testedCount.ToString() +
                " aim=" +
                blockedAim.State.ToString();
            memory.LastState = DTIOAirspaceRouteState.Pending;
            RecordFiringPosition(
                owner,
                drone,
                target,
                blockedAim,
                view,
                "pending",
                -1,
                targetPoint,
                drone.position,
                memory.LastState.ToString(),
                blockedAim.CorridorState.ToString(),
                false,
                diagnostics);
            return memory.LastState;
        }

        // Every candidate was missing a cell, failed routing or had a blocked corridor, and none
        // can resolve later, so the result is NoGoal.
        diagnostics = "firing-position-exhausted candidates=" +
            testedCount.ToString() +
            " aim=" +
            blockedAim.State.ToString();
        memory.LastState = DTIOAirspaceRouteState.NoGoal;
        RecordFiringPosition(
            owner,
            drone,
            target,
            blockedAim,
            view,
            "exhausted",
            -1,
            targetPoint,
            drone.position,
            memory.LastState.ToString(),
            blockedAim.CorridorState.ToString(),
            false,
            diagnostics);
        return memory.LastState;
    }

    /// <summary>
    /// Sends one firing-position event to the debug visual runtime, the sampling recorder and the
    /// diagnostics log. Owner, drone, target and view may be null here: missing entities are logged
    /// as -1 and a missing view as revisions of 0.
    /// </summary>
    private static void RecordFiringPosition(
        EntityPlayer owner,
        EntityDrone drone,
        EntityAlive target,
        DTIOAimSolution blockedAim,
        DTIOAirspaceOwnerView view,
        string phase,
        int candidateIndex,
        Vector3 desired,
        Vector3 accepted,
        string routeState,
        string corridorState,
        bool selected,
        string diagnostics) {
        DTIOAirspaceUltrasoundDebugVisualRuntime.ObserveFiringPosition(
            owner,
            drone,
            target,
            view,
            phase,
            candidateIndex,
            desired,
            accepted,
            routeState,
            corridorState,
            selected);
        long topologyRevision = view != null ? view.TopologyRevision : 0L;
        long permissionRevision = view != null ? view.PermissionRevision : 0L;
        DTIOSamplingRecorderRuntime.RecordFiringPositionFallback(
            owner != null ? owner.entityId : -1,
            drone != null ? drone.entityId : -1,
            target != null ? target.entityId : -1,
            topologyRevision,
            permissionRevision,
            phase,
            candidateIndex,
            desired,
            accepted,
            blockedAim.State.ToString(),
            routeState,
            corridorState,
            selected,
            diagnostics);
        DTIOAirspaceDiagnostics.Record(
            "combat-reposition",
            phase,
            (drone != null ? drone.entityId : -1) + ":" +
                (target != null ? target.entityId : -1),
            DTIOAirspaceDiagnostics.BuildTrace(
                owner != null ? owner.entityId : -1,
                drone != null ? drone.entityId : -1,
                target != null ? target.entityId : -1,
                topologyRevision,
                permissionRevision,
                0L,
                0L),
            "candidate=" + candidateIndex.ToString() + " desired=" + desired +
                " accepted=" + accepted + " aim=" + blockedAim.State.ToString() +
                " route=" + routeState + " corridor=" + corridorState +
                " selected=" + selected.ToString() +
                " diagnostics=" + diagnostics,
            0.5f);
    }

    /// <summary>
    /// Logs one combat plan outcome with its proof ids, or zeros when the proof is null. Unlike
    /// RecordFiringPosition, it reads owner, drone and target without null checks, and every call
    /// comes after TryPlanCombat's null check.
    /// </summary>
    private static void RecordPlan(
        EntityPlayer owner,
        EntityDrone drone,
        EntityAlive target,
        DTIOAirspaceRouteState state,
        DTIOAirspaceRouteProof proof,
        string diagnostics) {
        long topologyRevision = proof != null ? proof.TopologyRevision : 0;
        long permissionRevision = proof != null ? proof.PermissionRevision : 0;
        long requestId = proof != null ? proof.RequestId : 0;
        long routeProofId = proof != null ? proof.RouteProofId : 0;
        string trace = DTIOAirspaceDiagnostics.BuildTrace(
            owner.entityId,
            drone.entityId,
            target.entityId,
            topologyRevision,
            permissionRevision,
            requestId,
            routeProofId);
        DTIOAirspaceDiagnostics.Record(
            "fleet",
            "plan-result",
            drone.entityId + ":" + target.entityId,
            trace,
            "state=" + state.ToString() + " start=" + drone.position +
                " goal=" + target.getChestPosition() +
                " diagnostics=" + diagnostics,
            1.5f);
    }

    /// <summary>
    /// Raid version of RecordPlan, keyed by volume id and logging the given goal instead of a
    /// target chest.
    /// </summary>
    private static void RecordRaidPlan(
        EntityPlayer owner,
        EntityDrone drone,
        int volumeId,
        Vector3 goal,
        DTIOAirspaceRouteState state,
        DTIOAirspaceRouteProof proof,
        string diagnostics) {
        long topologyRevision = proof != null ? proof.TopologyRevision : 0;
        long permissionRevision = proof != null ? proof.PermissionRevision : 0;
        long requestId = proof != null ? proof.RequestId : 0;
        long routeProofId = proof != null ? proof.RouteProofId : 0;
        string trace = DTIOAirspaceDiagnostics.BuildTrace(
            owner.entityId,
            drone.entityId,
            volumeId,
            topologyRevision,
            permissionRevision,
            requestId,
            routeProofId);
        DTIOAirspaceDiagnostics.Record(
            "fleet",
            "raid-plan-result",
            drone.entityId + ":volume:" + volumeId.ToString(),
            trace,
            "state=" + state.ToString() + " start=" + drone.position +
                " goal=" + goal + " diagnostics=" + diagnostics,
            1.5f);
    }

    /// <summary>
    /// Drops one drone's cached plan and throttle memory so stale proofs and retry windows do not
    /// carry over; a null drone is ignored.
    /// </summary>
    internal static void Release(EntityDrone drone) {
        if (drone != null) {
            PlansByDrone.Remove(drone.entityId);
            FiringPositionMemoryByDrone.Remove(drone.entityId);
        }
    }

    /// <summary>
    /// Empties both per-drone maps.
    /// </summary>
    internal static void Clear() {
        PlansByDrone.Clear();
        FiringPositionMemoryByDrone.Clear();
    }
}
