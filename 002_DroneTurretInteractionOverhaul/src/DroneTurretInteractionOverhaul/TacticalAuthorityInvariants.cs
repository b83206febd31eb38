/*
 * Decides for each drone in a captured snapshot whether it fights a target, joins a fleet raid or
 * keeps its background task, then checks the result against fleet-wide rules. BuildCombatPass runs
 * first: it walks drones in snapshot order and lets SelectCombat pick and route-check a target for
 * each, while a shared set steers later drones toward untaken targets. It then sets
 * RaidProbeRequested. ApplyRaidPass takes that same result and converts eligible non-combat
 * directives into raids. Both passes finish in Validate, which rebuilds the violations and counts.
 * DTIOFleetDecisionTraceJson writes the inputs and the result as hand-built JSON.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOFleetDecisionKernel
    {
        public static DTIOFleetDecisionResult BuildCombatPass(
            DTIOFleetDecisionSnapshot snapshot,
            DTIOFleetDecisionPolicy policy,
            IDTIOFleetRouteOracle routeOracle)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            if (policy == null) throw new ArgumentNullException("policy");
            if (routeOracle == null) throw new ArgumentNullException("routeOracle");

            // Every route query made while deciding is traced into this result, and it also
            // collects the sleeper-related counters set inside SelectCombat.
            DTIOFleetDecisionResult result = new DTIOFleetDecisionResult();
            result.PolicyId = policy.PolicyId ?? string.Empty;
            // Holds the subjects of combat directives already issued. Because drones run in
            // snapshot order, earlier drones get first claim on distinct targets.
            HashSet<int> assigned = new HashSet<int>();
            for (int i = 0; i < snapshot.Drones.Count; i++)
            {
                DTIOFleetDecisionDirective directive = SelectCombat(
                    snapshot.Drones[i],
                    assigned,
                    policy,
                    routeOracle,
                    result);
                // Exactly one directive is added per snapshot drone, in the same order, so
                // ApplyRaidPass and Validate can walk directives and look drones up by id.
                result.Directives.Add(directive);
                if (directive.Family == DTIOKernelTaskFamily.Combat)
                {
                    result.CombatCount++;
                    // Subject ids of 0 or below are not recorded, so they never push later drones
                    // away from a target.
                    if (directive.SubjectEntityId > 0) assigned.Add(directive.SubjectEntityId);
                }
            }
            // The raid gate is decided only after all combat picks, because the gates read
            // CombatCount and the directive count.
            result.RaidProbeRequested = ShouldProbeRaid(snapshot, result, policy);
            Validate(snapshot, result);
            return result;
        }

        public static void ApplyRaidPass(
            DTIOFleetDecisionSnapshot snapshot,
            DTIOFleetDecisionPolicy policy,
            DTIOFleetRaidCandidateFact raidCandidate,
            IDTIOFleetRouteOracle routeOracle,
            DTIOFleetDecisionResult result)
        {
            if (snapshot == null || policy == null || raidCandidate == null || routeOracle == null || result == null)
                throw new ArgumentNullException("raid pass argument");

            // A candidate counts as usable only when it is both Available and IsValid. The flag is
            // stored even when no raid follows.
            result.RaidCandidateAvailable = raidCandidate.Available && raidCandidate.IsValid;
            // Without a probe request from BuildCombatPass or a usable candidate, directives stay
            // as they are; Validate still refreshes violations and counts.
            if (!result.RaidProbeRequested || !result.RaidCandidateAvailable)
            {
                Validate(snapshot, result);
                return;
            }

            // True when hostiles were seen but none turned into combat. It only adds a marker to
            // raid reasons.
            bool terminalContactsPresent = snapshot.RawHostileCount > 0 && result.CombatCount == 0;
            List<int> eligibleRaidIndices = new List<int>();
            List<DTIOFleetRouteResult> raidRoutes = new List<DTIOFleetRouteResult>();
            bool fleetReady = false;
            for (int i = 0; i < result.Directives.Count; i++)
            {
                DTIOFleetDecisionDirective directive = result.Directives[i];
                DTIOFleetDroneSnapshot drone = FindDrone(snapshot, directive.DroneEntityId);
                // Only aggressive, combat-capable drones whose directive is not already combat can
                // raid, so fighters are never pulled off targets.
                bool raidEligible = drone != null &&
                    drone.IsAggressive &&
                    drone.CanReceiveCombat &&
                    directive.Family != DTIOKernelTaskFamily.Combat;
                // Under any gate except PerDroneIdle, a single combat directive anywhere bars
                // every drone from raiding. PerDroneIdle lets idle drones raid beside fighters.
                if (policy.RaidGate != DTIOKernelRaidGate.PerDroneIdle && result.CombatCount > 0) raidEligible = false;
                if (!raidEligible) continue;

                // With the direct-raid policy the oracle is never asked and an approved ready
                // route is made up locally. Otherwise a null oracle answer becomes a
                // TerminalRoute.
                DTIOFleetRouteResult route = policy.DirectAggressiveRaidBypassesRoute
                    ? new DTIOFleetRouteResult
                    {
                        State = "Approved",
                        IsReady = true,
                        Diagnostics = "direct-assault-raid-ready"
                    }
                    : (routeOracle.PlanRaid(drone.DroneEntityId, raidCandidate) ??
                       TerminalRoute("oracle-null", "raid-oracle-returned-null"));
                // Raid traces carry int.MaxValue as their priority tier because a raid has no
                // candidate tier.
                AddRouteTrace(result, drone.DroneEntityId, DTIOKernelTaskFamily.Raid, raidCandidate.VolumeId,
                    int.MaxValue, route);
                eligibleRaidIndices.Add(i);
                raidRoutes.Add(route);
                // The fleet is ready if any one eligible route is non-terminal, so a terminal
                // route on one drone does not stop the others.
                fleetReady |= !route.IsTerminal;
            }

            // The second loop applies the fleet-wide verdict to every eligible drone together:
            // either all of them raid or none do.
            for (int eligibleIndex = 0; eligibleIndex < eligibleRaidIndices.Count; eligibleIndex++)
            {
                DTIOFleetDecisionDirective directive = result.Directives[eligibleRaidIndices[eligibleIndex]];
                DTIOFleetRouteResult route = raidRoutes[eligibleIndex];
                // When every route is terminal, each drone keeps its background family and
                // subject, and only the reason text is replaced with the yield details.
                if (!fleetReady)
                {
                    directive.Reason = "raid-route-yield:" + route.State + ":" + route.Diagnostics;
                    continue;
                }
                directive.Family = DTIOKernelTaskFamily.Raid;
                directive.SubjectEntityId = raidCandidate.VolumeId;
                // Readiness is Ready only for a non-terminal, ready route. A drone with a terminal
                // route still raids, but as Pending, because the fleet as a whole is ready.
                directive.Readiness = !route.IsTerminal && route.IsReady
                    ? DTIOKernelCombatReadiness.Ready
                    : DTIOKernelCombatReadiness.Pending;
                // The route is dropped under the direct policy because it was made up locally, not
                // planned.
                directive.Route = policy.DirectAggressiveRaidBypassesRoute ? null : route;
                // Example: candidate reason "r", loaded target 42, no terminal contacts, routed
                // with State "Approved" and Diagnostics "ok" gives
                // "r:loaded-sleeper-target=42:airspace=Approved:ok".
                directive.Reason = (raidCandidate.Reason ?? string.Empty) +
                    (raidCandidate.LoadedTargetEntityId > 0
                        ? ":loaded-sleeper-target=" + raidCandidate.LoadedTargetEntityId.ToString(CultureInfo.InvariantCulture)
                        : string.Empty) +
                    (terminalContactsPresent ? ":after-terminal-contacts" : string.Empty) +
                    (route.IsTerminal ? ":fleet-raid-commitment-hold" : string.Empty) +
                    (policy.DirectAggressiveRaidBypassesRoute
                        ? ":direct-assault-raid-ready"
                        : ":airspace=" + route.State + ":" + route.Diagnostics);
                // This counter is recomputed by Validate right after the loop, so the increment
                // only matters inside this method.
                result.RaidCount++;
            }
            Validate(snapshot, result);
        }

        public static bool ShouldProbeRaid(
            DTIOFleetDecisionSnapshot snapshot,
            DTIOFleetDecisionResult result,
            DTIOFleetDecisionPolicy policy)
        {
            // Raiding is considered only if some drone is both aggressive and able to receive
            // combat.
            bool anyAggressive = false;
            for (int i = 0; i < snapshot.Drones.Count; i++)
                if (snapshot.Drones[i].IsAggressive && snapshot.Drones[i].CanReceiveCombat)
                {
                    anyAggressive = true;
                    break;
                }
            if (!anyAggressive) return false;
            // RawContactsEmpty probes only when the snapshot saw no hostiles at all, whatever
            // combat was assigned.
            if (policy.RaidGate == DTIOKernelRaidGate.RawContactsEmpty) return snapshot.RawHostileCount == 0;
            // PerDroneIdle probes when at least one directive is not combat. Any other gate probes
            // only when no drone got combat.
            if (policy.RaidGate == DTIOKernelRaidGate.PerDroneIdle) return result.Directives.Count > result.CombatCount;
            return result.CombatCount == 0;
        }

        private static DTIOFleetDecisionDirective SelectCombat(
            DTIOFleetDroneSnapshot drone,
            HashSet<int> assignedSubjects,
            DTIOFleetDecisionPolicy policy,
            IDTIOFleetRouteOracle routeOracle,
            DTIOFleetDecisionResult result)
        {
            // A missing drone or one that cannot take combat goes straight to its background task.
            // A null drone uses the reason "drone-unavailable".
            if (drone == null || !drone.CanReceiveCombat) return Background(drone,
                drone != null ? drone.UnavailableReason : "drone-unavailable");

            // Two winners are tracked in one pass: the best eligible candidate overall (fallback),
            // and the best whose target no earlier drone holds (distinct).
            DTIOFleetCombatCandidateFact fallback = new DTIOFleetCombatCandidateFact();
            DTIOFleetCombatCandidateFact distinct = new DTIOFleetCombatCandidateFact();
            bool hasFallback = false;
            bool hasDistinct = false;
            int bestTier = int.MaxValue;
            for (int i = 0; i < drone.CombatCandidates.Count; i++)
            {
                DTIOFleetCombatCandidateFact candidate = drone.CombatCandidates[i];
                // Under either direct-bypass policy, an aggressive drone may still use a
                // backed-off candidate that is already Ready.
                bool readyAggressiveProbe = (policy.DirectAggressiveAssaultBypassesRoute ||
                                             policy.DirectFireCorridorReadyBypassesRoute) &&
                    drone.IsAggressive &&
                    candidate.Readiness == DTIOKernelCombatReadiness.Ready;
                // Ineligible candidates are skipped, and so are backed-off ones unless the
                // exception above applies. They also do not count toward bestTier.
                if (!candidate.Eligible || (candidate.BackedOff && !readyAggressiveProbe)) continue;
                if (!hasFallback || IsBetter(candidate, fallback))
                {
                    fallback = candidate;
                    hasFallback = true;
                }
                if (!assignedSubjects.Contains(candidate.TargetEntityId) &&
                    (!hasDistinct || IsBetter(candidate, distinct)))
                {
                    distinct = candidate;
                    hasDistinct = true;
                }
                // bestTier is the lowest tier among usable candidates, whether or not that target
                // is already taken.
                if (candidate.PriorityTier < bestTier) bestTier = candidate.PriorityTier;
            }
            if (!hasFallback) return Background(drone, "no-combat-candidate");

            // Example: with a bypass tier of 1, a taken target at tier 0 and a free one at tier 2,
            // bestTier is 0, so the drone doubles up on the tier-0 target. With a bypass tier of 0
            // and a best tier of 2, it takes the distinct target.
            DTIOFleetCombatCandidateFact selected = bestTier <= policy.DistinctAssignmentBypassPriorityTier || !hasDistinct
                ? fallback
                : distinct;
            // Marks a drone that shares a target only because every usable target was already
            // taken.
            bool cooperativeClear = !hasDistinct && assignedSubjects.Contains(selected.TargetEntityId);

            // The direct path skips the oracle entirely. It traces a made-up approved route,
            // returns Ready combat and leaves Route null.
            if ((policy.DirectAggressiveAssaultBypassesRoute ||
                 policy.DirectFireCorridorReadyBypassesRoute) &&
                drone.IsAggressive &&
                selected.Readiness == DTIOKernelCombatReadiness.Ready)
            {
                string directReason = policy.DirectAggressiveAssaultBypassesRoute
                    ? "direct-assault-ready"
                    : "direct-fire-corridor-ready";
                DTIOFleetRouteResult directRoute = new DTIOFleetRouteResult
                {
                    State = "Approved",
                    IsReady = true,
                    Diagnostics = directReason
                };
                AddRouteTrace(result, drone.DroneEntityId, DTIOKernelTaskFamily.Combat,
                    selected.TargetEntityId, selected.PriorityTier, directRoute);
                return new DTIOFleetDecisionDirective
                {
                    DroneEntityId = drone.DroneEntityId,
                    Family = DTIOKernelTaskFamily.Combat,
                    SubjectEntityId = selected.TargetEntityId,
                    Readiness = DTIOKernelCombatReadiness.Ready,
                    PriorityTier = selected.PriorityTier,
                    Route = null,
                    Reason = (selected.Reason ?? string.Empty) +
                        (selected.IsContinuation ? ":continuation" : ":assigned") +
                        (cooperativeClear ? ":cooperative-clear" : string.Empty) +
                        ":" + directReason
                };
            }

            // A null oracle answer is replaced by a TerminalRoute, so the rest of the method
            // always has a route object.
            DTIOFleetRouteResult route = routeOracle.PlanCombat(drone.DroneEntityId, selected) ??
                TerminalRoute("oracle-null", "combat-oracle-returned-null");
            AddRouteTrace(result, drone.DroneEntityId, DTIOKernelTaskFamily.Combat,
                selected.TargetEntityId, selected.PriorityTier, route);
            // This branch handles a terminal route to a sleeping sleeper for an aggressive drone.
            // What happens is set by the policy's TerminalSleepingAction.
            if (route.IsTerminal &&
                selected.IsSleeper &&
                selected.IsSleeping &&
                drone.IsAggressive)
            {
                if (policy.TerminalSleepingAction == DTIOTerminalSleepingAction.PendingCombat)
                {
                    // PendingCombat only counts the case and falls through. Below, the
                    // passive-yield check is waived so the drone still gets a Pending combat
                    // directive. Validate then reports the count as a violation.
                    result.ActionVacuumCount++;
                }
                else if (policy.TerminalSleepingAction == DTIOTerminalSleepingAction.LoadedSleeperRaid)
                {
                    result.LoadedSleeperProbeRequested = true;
                    // Only the first drone to hit this case sets the probe target. Later drones
                    // keep the earlier target and go to background.
                    if (result.LoadedSleeperProbeTargetEntityId <= 0)
                        result.LoadedSleeperProbeTargetEntityId = selected.TargetEntityId;
                    return Background(drone, "loaded-sleeper-raid-probe:" + route.State +
                        ":target=" + selected.TargetEntityId.ToString(CultureInfo.InvariantCulture));
                }
                else
                {
                    // Any other action drops the opportunity. The count makes Validate report it.
                    result.DroppedLoadedSleeperOpportunityCount++;
                    return Background(drone, "loaded-sleeper-route-yield:" + route.State +
                        ":target=" + selected.TargetEntityId.ToString(CultureInfo.InvariantCulture));
                }
            }

            // A terminal route for a target at or above the passive-yield tier sends the drone
            // back to background, unless the PendingCombat sleeping case above applies.
            bool passiveTerminalYield = route.IsTerminal &&
                selected.PriorityTier >= policy.PassiveTerminalYieldPriorityTier;
            bool terminalSleepingAction = selected.IsSleeper && selected.IsSleeping &&
                drone.IsAggressive && policy.TerminalSleepingAction == DTIOTerminalSleepingAction.PendingCombat;
            if (passiveTerminalYield && !terminalSleepingAction)
                return Background(drone, "combat-route-yield:" + route.State +
                    ":target=" + selected.TargetEntityId.ToString(CultureInfo.InvariantCulture));
            // On this routed path readiness follows route.IsReady, and the route is kept on the
            // directive for Validate's terminal check.
            return new DTIOFleetDecisionDirective
            {
                DroneEntityId = drone.DroneEntityId,
                Family = DTIOKernelTaskFamily.Combat,
                SubjectEntityId = selected.TargetEntityId,
                Readiness = route.IsReady
                    ? DTIOKernelCombatReadiness.Ready
                    : DTIOKernelCombatReadiness.Pending,
                PriorityTier = selected.PriorityTier,
                Route = route,
                Reason = (selected.Reason ?? string.Empty) +
                    (selected.IsContinuation ? ":continuation" : ":assigned") +
                    (cooperativeClear ? ":cooperative-clear" : string.Empty) +
                    ":airspace=" + route.State + ":" + route.Diagnostics
            };
        }

        private static DTIOFleetDecisionDirective Background(
            DTIOFleetDroneSnapshot drone,
            string reason)
        {
            return new DTIOFleetDecisionDirective
            {
                DroneEntityId = drone != null ? drone.DroneEntityId : -1,
                Family = drone != null ? drone.BackgroundFamily : DTIOKernelTaskFamily.Companion,
                SubjectEntityId = -1,
                Readiness = DTIOKernelCombatReadiness.None,
                Reason = reason ?? string.Empty
            };
        }

        private static bool IsBetter(
            DTIOFleetCombatCandidateFact candidate,
            DTIOFleetCombatCandidateFact current)
        {
            // The ordering is: lower tier first, then higher readiness value, then continuation,
            // then nearer distance, then lower target id. This makes the pick deterministic.
            if (candidate.PriorityTier != current.PriorityTier)
                return candidate.PriorityTier < current.PriorityTier;
            if (candidate.Readiness != current.Readiness) return candidate.Readiness > current.Readiness;
            if (candidate.IsContinuation != current.IsContinuation) return candidate.IsContinuation;
            // Distances within 0.0001 count as equal. For example, 4.00005 against 4.0 falls
            // through to the id tiebreak.
            if (Math.Abs(candidate.DistanceSqr - current.DistanceSqr) > 0.0001f)
                return candidate.DistanceSqr < current.DistanceSqr;
            return candidate.TargetEntityId < current.TargetEntityId;
        }

        private static DTIOFleetDroneSnapshot FindDrone(DTIOFleetDecisionSnapshot snapshot, int droneEntityId)
        {
            // Linear search that returns the first drone with the id, or null. With duplicate ids,
            // later drones are never found.
            for (int i = 0; i < snapshot.Drones.Count; i++)
                if (snapshot.Drones[i].DroneEntityId == droneEntityId) return snapshot.Drones[i];
            return null;
        }

        private static DTIOFleetRouteResult TerminalRoute(string state, string diagnostics)
        {
            // Only state and diagnostics are set. Readiness and terminal status come from the
            // route type's own defaults.
            return new DTIOFleetRouteResult { State = state ?? string.Empty, Diagnostics = diagnostics ?? string.Empty };
        }

        private static void AddRouteTrace(
            DTIOFleetDecisionResult result,
            int droneEntityId,
            DTIOKernelTaskFamily family,
            int subjectEntityId,
            int priorityTier,
            DTIOFleetRouteResult route)
        {
            // A trace is added for every route decision, including made-up direct routes, so
            // traces can outnumber drones.
            result.RouteQueries.Add(new DTIOFleetRouteQueryTrace
            {
                DroneEntityId = droneEntityId,
                Family = family,
                SubjectEntityId = subjectEntityId,
                PriorityTier = priorityTier,
                State = route.State ?? string.Empty,
                Diagnostics = route.Diagnostics ?? string.Empty,
                TopologyRevision = route.TopologyRevision,
                PermissionRevision = route.PermissionRevision,
                RouteProofId = route.RouteProofId
            });
        }

        private static void Validate(DTIOFleetDecisionSnapshot snapshot, DTIOFleetDecisionResult result)
        {
            // Clearing first lets Validate run after both passes without duplicate entries. The
            // counters above are not cleared, so their flags repeat on each run.
            result.HardContractViolations.Clear();
            if (result.ActionVacuumCount > 0)
                result.HardContractViolations.Add("loaded-sleeper-action-vacuum");
            if (result.DroppedLoadedSleeperOpportunityCount > 0)
                result.HardContractViolations.Add("loaded-sleeper-opportunity-dropped");
            bool hasCombat = false;
            bool hasRaid = false;
            bool hasAggressiveBackground = false;
            int combatCount = 0;
            int raidCount = 0;
            for (int i = 0; i < result.Directives.Count; i++)
            {
                DTIOFleetDecisionDirective directive = result.Directives[i];
                DTIOFleetDroneSnapshot drone = FindDrone(snapshot, directive.DroneEntityId);
                if (directive.Family == DTIOKernelTaskFamily.Combat)
                {
                    hasCombat = true;
                    combatCount++;
                    // A Pending combat directive on a terminal route at tier 5 or higher is
                    // flagged, whatever PassiveTerminalYieldPriorityTier is set to.
                    if (directive.Readiness == DTIOKernelCombatReadiness.Pending && directive.Route != null &&
                        directive.Route.IsTerminal && directive.PriorityTier >= 5)
                    {
                        result.HardContractViolations.Add(
                            "terminal-passive-combat-action-vacuum:drone=" + directive.DroneEntityId.ToString());
                    }
                    // Combat must go to a known, combat-capable drone and name a positive subject.
                    if (drone == null || !drone.CanReceiveCombat || directive.SubjectEntityId <= 0)
                        result.HardContractViolations.Add("invalid-combat-directive:drone=" + directive.DroneEntityId.ToString());
                    // The check compares the drone's policy string with "Silent" exactly, so case
                    // and spelling must match.
                    if (drone != null && drone.Policy == "Silent")
                        result.HardContractViolations.Add("silent-received-combat:drone=" + directive.DroneEntityId.ToString());
                }
                else if (directive.Family == DTIOKernelTaskFamily.Raid)
                {
                    hasRaid = true;
                    raidCount++;
                    // Raid directives may carry subject 0, but not a negative subject, and only an
                    // aggressive drone may receive them.
                    if (drone == null || !drone.IsAggressive || directive.SubjectEntityId < 0)
                        result.HardContractViolations.Add("non-aggressive-received-raid:drone=" + directive.DroneEntityId.ToString());
                }
                else if (directive.Family == DTIOKernelTaskFamily.Loot &&
                         drone != null && drone.IsAggressive)
                {
                    result.HardContractViolations.Add("aggressive-received-loot:drone=" + directive.DroneEntityId.ToString());
                }
                // Records an aggressive, combat-capable drone left on some other task, which is
                // used for the squad-split check below.
                if (drone != null && drone.IsAggressive && drone.CanReceiveCombat &&
                    directive.Family != DTIOKernelTaskFamily.Combat &&
                    directive.Family != DTIOKernelTaskFamily.Raid)
                    hasAggressiveBackground = true;
            }
            // Combat and raid directives in the same result are reported as a split squad. This is
            // possible under the PerDroneIdle gate.
            if (hasCombat && hasRaid)
                result.HardContractViolations.Add("combat-raid-squad-split");
            // A raid that leaves any aggressive, combat-capable drone behind in background is also
            // reported as a split.
            if (!hasCombat && hasRaid && hasAggressiveBackground)
                result.HardContractViolations.Add("raid-background-squad-split");
            // The counts are rebuilt from the directives, overriding the increments made during
            // both passes.
            result.CombatCount = combatCount;
            result.RaidCount = raidCount;
        }
    }

    public static class DTIOFleetDecisionTraceJson
    {
        /// <summary>
        /// Writes the inputs of a decision — identifiers, policy, revisions, times, hostile count
        /// and every drone — without any raid candidate or result. Snapshot and policy must be
        /// non-null.
        /// </summary>
        public static string SerializeAuthoritySnapshot(
            DTIOFleetDecisionSnapshot snapshot,
            DTIOFleetDecisionPolicy policy)
        {
            StringBuilder json = new StringBuilder(4096);
            // This header matches the one in Serialize field for field, so a change to either
            // should keep the two in step.
            json.Append("{\"captureId\":").Append(Q(snapshot.CaptureId))
                .Append(",\"decisionId\":").Append(snapshot.DecisionId)
                .Append(",\"policy\":{")
                .Append("\"id\":").Append(Q(policy.PolicyId))
                .Append(",\"raidGate\":").Append(Q(policy.RaidGate.ToString()))
                .Append(",\"distinctBypassTier\":").Append(policy.DistinctAssignmentBypassPriorityTier)
                .Append(",\"passiveTerminalYieldTier\":").Append(policy.PassiveTerminalYieldPriorityTier)
                .Append(",\"terminalSleepingAction\":").Append(Q(policy.TerminalSleepingAction.ToString()))
                .Append('}')
                .Append(",\"ownerId\":").Append(snapshot.OwnerEntityId)
                .Append(",\"previousRevision\":").Append(snapshot.PreviousRevision)
                .Append(",\"topologyRevision\":").Append(snapshot.TopologyRevision)
                .Append(",\"permissionRevision\":").Append(snapshot.PermissionRevision)
                .Append(",\"unityTime\":").Append(F(snapshot.UnityTime))
                .Append(",\"worldTime\":").Append(snapshot.WorldTime)
                .Append(",\"rawHostiles\":").Append(snapshot.RawHostileCount)
                .Append(",\"drones\":[");
            for (int i = 0; i < snapshot.Drones.Count; i++)
            {
                if (i > 0) json.Append(',');
                AppendDrone(json, snapshot.Drones[i]);
            }
            json.Append("]}");
            return json.ToString();
        }

        public static string Serialize(
            DTIOFleetDecisionSnapshot snapshot,
            DTIOFleetDecisionPolicy policy,
            DTIOFleetRaidCandidateFact raid,
            DTIOFleetDecisionResult result)
        {
            StringBuilder json = new StringBuilder(4096);
            json.Append("{\"captureId\":").Append(Q(snapshot.CaptureId))
                .Append(",\"decisionId\":").Append(snapshot.DecisionId)
                .Append(",\"policy\":{")
                .Append("\"id\":").Append(Q(policy.PolicyId))
                .Append(",\"raidGate\":").Append(Q(policy.RaidGate.ToString()))
                .Append(",\"distinctBypassTier\":").Append(policy.DistinctAssignmentBypassPriorityTier)
                .Append(",\"passiveTerminalYieldTier\":").Append(policy.PassiveTerminalYieldPriorityTier)
                .Append(",\"terminalSleepingAction\":").Append(Q(policy.TerminalSleepingAction.ToString()))
                .Append('}')
                .Append(",\"ownerId\":").Append(snapshot.OwnerEntityId)
                .Append(",\"previousRevision\":").Append(snapshot.PreviousRevision)
                .Append(",\"topologyRevision\":").Append(snapshot.TopologyRevision)
                .Append(",\"permissionRevision\":").Append(snapshot.PermissionRevision)
                .Append(",\"unityTime\":").Append(F(snapshot.UnityTime))
                .Append(",\"worldTime\":").Append(snapshot.WorldTime)
                .Append(",\"rawHostiles\":").Append(snapshot.RawHostileCount)
                .Append(",\"drones\":[");
            for (int i = 0; i < snapshot.Drones.Count; i++)
            {
                if (i > 0) json.Append(',');
                AppendDrone(json, snapshot.Drones[i]);
            }
            // The raid candidate may be null and is written as JSON null. Snapshot, policy and
            // result must be non-null.
            json.Append("],\"raidCandidate\":");
            AppendRaid(json, raid);
            // The result block writes the flags and counters, then the route traces, directives
            // and violations as arrays in their stored order.
            json.Append(",\"result\":{")
                .Append("\"raidProbeRequested\":").Append(B(result.RaidProbeRequested))
                .Append(",\"loadedSleeperProbeRequested\":").Append(B(result.LoadedSleeperProbeRequested))
                .Append(",\"loadedSleeperProbeTarget\":").Append(result.LoadedSleeperProbeTargetEntityId)
                .Append(",\"combatCount\":").Append(result.CombatCount)
                .Append(",\"raidCount\":").Append(result.RaidCount)
                .Append(",\"actionVacuumCount\":").Append(result.ActionVacuumCount)
                .Append(",\"routes\":[");
            for (int i = 0; i < result.RouteQueries.Count; i++)
            {
                if (i > 0) json.Append(',');
                AppendRoute(json, result.RouteQueries[i]);
            }
            json.Append("],\"directives\":[");
            for (int i = 0; i < result.Directives.Count; i++)
            {
                if (i > 0) json.Append(',');
                AppendDirective(json, result.Directives[i]);
            }
            json.Append("],\"hardViolations\":[");
            for (int i = 0; i < result.HardContractViolations.Count; i++)
            {
                if (i > 0) json.Append(',');
                json.Append(Q(result.HardContractViolations[i]));
            }
            json.Append("]}}");
            return json.ToString();
        }

        private static void AppendDrone(StringBuilder json, DTIOFleetDroneSnapshot drone)
        {
            // Strings go through Q, floats through F and booleans through B. Other values use
            // StringBuilder's integer formatting.
            json.Append("{\"id\":").Append(drone.DroneEntityId)
                .Append(",\"policy\":").Append(Q(drone.Policy))
                .Append(",\"aggressive\":").Append(B(drone.IsAggressive))
                .Append(",\"canCombat\":").Append(B(drone.CanReceiveCombat))
                .Append(",\"unavailableReason\":").Append(Q(drone.UnavailableReason))
                .Append(",\"background\":").Append(Q(drone.BackgroundFamily.ToString()))
                .Append(",\"previousFamily\":").Append(Q(drone.PreviousFamily))
                .Append(",\"previousSubject\":").Append(drone.PreviousSubjectEntityId)
                .Append(",\"state\":").Append(Q(drone.DroneState))
                .Append(",\"attackTarget\":").Append(drone.CurrentAttackTargetEntityId)
                .Append(",\"lootEnabled\":").Append(B(drone.LootEnabled))
                .Append(",\"lootActive\":").Append(B(drone.LootJobActive))
                .Append(",\"logisticsReserved\":").Append(B(drone.LogisticsReserved))
                .Append(",\"position\":[").Append(F(drone.PositionX)).Append(',')
                .Append(F(drone.PositionY)).Append(',').Append(F(drone.PositionZ)).Append(']')
                .Append(",\"motion\":[").Append(F(drone.MotionX)).Append(',')
                .Append(F(drone.MotionY)).Append(',').Append(F(drone.MotionZ)).Append(']')
                .Append(",\"authority\":{")
                .Append("\"directivePresent\":").Append(B(drone.TacticalDirectivePresent))
                .Append(",\"directiveFamily\":").Append(Q(drone.TacticalDirectiveFamily))
                .Append(",\"directiveSubject\":").Append(drone.TacticalDirectiveSubjectEntityId)
                .Append(",\"directiveRevision\":").Append(drone.TacticalDirectiveRevision)
                .Append(",\"directiveRouteProofId\":").Append(drone.TacticalDirectiveRouteProofId)
                .Append(",\"tokenPresent\":").Append(B(drone.TacticalTokenPresent))
                .Append(",\"tokenId\":").Append(drone.TacticalTokenId)
                .Append(",\"tokenFamily\":").Append(Q(drone.TacticalTokenFamily))
                .Append(",\"tokenResources\":").Append(Q(drone.TacticalTokenResources))
                .Append(",\"tokenTask\":").Append(Q(drone.TacticalTokenTask))
                .Append(",\"stateLeaseOwner\":").Append(Q(drone.StateLeaseOwner))
                .Append(",\"motionLeaseOwner\":").Append(Q(drone.MotionLeaseOwner))
                .Append(",\"doorActionPhase\":").Append(Q(drone.DoorActionPhase))
                .Append('}')
                .Append(",\"candidates\":[");
            for (int i = 0; i < drone.CombatCandidates.Count; i++)
            {
                if (i > 0) json.Append(',');
                DTIOFleetCombatCandidateFact candidate = drone.CombatCandidates[i];
                json.Append("{\"target\":").Append(candidate.TargetEntityId)
                    .Append(",\"eligible\":").Append(B(candidate.Eligible))
                    .Append(",\"backedOff\":").Append(B(candidate.BackedOff))
                    .Append(",\"readiness\":").Append(Q(candidate.Readiness.ToString()))
                    .Append(",\"priorityTier\":").Append(candidate.PriorityTier)
                    .Append(",\"distanceSqr\":").Append(F(candidate.DistanceSqr))
                    .Append(",\"continuation\":").Append(B(candidate.IsContinuation))
                    .Append(",\"sleeper\":").Append(B(candidate.IsSleeper))
                    .Append(",\"sleeping\":").Append(B(candidate.IsSleeping))
                    .Append(",\"threat\":").Append(B(candidate.IsThreat))
                    .Append(",\"reason\":").Append(Q(candidate.Reason))
                    .Append(",\"backoffStatus\":").Append(Q(candidate.BackoffStatus))
                    .Append(",\"backoffFingerprint\":");
                // The backoff fingerprint is written as a nested object that holds the target cell
                // as a three-element array.
                AppendFingerprint(json, candidate.BackoffFingerprint);
                json.Append('}');
            }
            json.Append("]}");
        }

        private static void AppendFingerprint(StringBuilder json, DTIOCombatRouteBackoffFingerprint fingerprint)
        {
            json.Append("{\"sleeping\":").Append(B(fingerprint.IsSleeping))
                .Append(",\"priorityTier\":").Append(fingerprint.PriorityTier)
                .Append(",\"cell\":[")
                .Append(fingerprint.TargetCellX).Append(',')
                .Append(fingerprint.TargetCellY).Append(',')
                .Append(fingerprint.TargetCellZ).Append(']')
                .Append(",\"topologyRevision\":").Append(fingerprint.TopologyRevision)
                .Append(",\"permissionRevision\":").Append(fingerprint.PermissionRevision)
                .Append('}');
        }

        private static void AppendRaid(StringBuilder json, DTIOFleetRaidCandidateFact raid)
        {
            // A null candidate becomes the JSON literal null rather than an object.
            if (raid == null)
            {
                json.Append("null");
                return;
            }
            json.Append("{\"available\":").Append(B(raid.Available))
                .Append(",\"valid\":").Append(B(raid.IsValid))
                .Append(",\"volume\":").Append(raid.VolumeId)
                .Append(",\"triggerSourceKind\":").Append(Q(raid.TriggerSourceKind))
                .Append(",\"triggerSourceId\":").Append(raid.TriggerSourceId)
                .Append(",\"playerMinimum\":[")
                .Append(F(raid.PlayerMinimumX)).Append(',')
                .Append(F(raid.PlayerMinimumY)).Append(',')
                .Append(F(raid.PlayerMinimumZ)).Append(']')
                .Append(",\"playerMaximum\":[")
                .Append(F(raid.PlayerMaximumX)).Append(',')
                .Append(F(raid.PlayerMaximumY)).Append(',')
                .Append(F(raid.PlayerMaximumZ)).Append(']')
                .Append(",\"loadedTarget\":").Append(raid.LoadedTargetEntityId)
                .Append(",\"reason\":").Append(Q(raid.Reason))
                .Append('}');
        }

        private static void AppendRoute(StringBuilder json, DTIOFleetRouteQueryTrace route)
        {
            json.Append("{\"drone\":").Append(route.DroneEntityId)
                .Append(",\"family\":").Append(Q(route.Family.ToString()))
                .Append(",\"subject\":").Append(route.SubjectEntityId)
                .Append(",\"priorityTier\":").Append(route.PriorityTier)
                .Append(",\"state\":").Append(Q(route.State))
                .Append(",\"diagnostics\":").Append(Q(route.Diagnostics))
                .Append(",\"topologyRevision\":").Append(route.TopologyRevision)
                .Append(",\"permissionRevision\":").Append(route.PermissionRevision)
                .Append(",\"routeProofId\":").Append(route.RouteProofId).Append('}');
        }

        private static void AppendDirective(StringBuilder json, DTIOFleetDecisionDirective directive)
        {
            json.Append("{\"drone\":").Append(directive.DroneEntityId)
                .Append(",\"family\":").Append(Q(directive.Family.ToString()))
                .Append(",\"subject\":").Append(directive.SubjectEntityId)
                .Append(",\"readiness\":").Append(Q(directive.Readiness.ToString()))
                .Append(",\"priorityTier\":").Append(directive.PriorityTier)
                .Append(",\"reason\":").Append(Q(directive.Reason))
                .Append('}');
        }

        private static string B(bool value)
        {
            // Gives lower-case JSON booleans, unlike bool.ToString, which yields "True" and
            // "False".
            return value ? "true" : "false";
        }

        private static string F(float value)
        {
            // The "R" format with invariant culture keeps the float digits round-trippable and
            // always uses '.' as the decimal separator.
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string Q(string value)
        {
            // Null is written as an empty JSON string, so null and "" look the same in output.
            if (value == null) return "\"\"";
            StringBuilder output = new StringBuilder(value.Length + 2);
            output.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                switch (c)
                {
                    case '\\': output.Append("\\\\"); break;
                    case '"': output.Append("\\\""); break;
                    case '\n': output.Append("\\n"); break;
                    case '\r': output.Append("\\r"); break;
                    case '\t': output.Append("\\t"); break;
                    default:
                        if (c < ' ') output.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else output.Append(c);
                        break;
                }
            }
            output.Append('"');
            return output.ToString();
        }
    }
}
