/*
 * Runs a throttled, server-only planning pass that groups live drones by their owning player and
 * collects hostile contacts around each owner. It then picks one directive per drone (combat,
 * raid, or a background family) and publishes the results into per-owner plans and a per-drone
 * index. The query methods answer from that index whenever they are called. Each owner plan
 * carries a revision that rises only when a drone's family, subject or readiness changes. Two
 * backoff ledgers keyed by drone and target suppress retries for a few seconds after terminal
 * failures. While the sampling recorder is active, each owner pass also records a snapshot of its
 * inputs and the resulting decision. Shared static buffers are refilled for each owner, so owners
 * are planned strictly one after another, and shutdown events clear all of this state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Server-owned fleet director. It never sets autonomous controller state directly;
    /// each loaded drone consumes only a deterministic directive during its own update.
    /// </summary>
    public static class DTIODroneFleetCoordinatorRuntime
    {
        /// <summary>
        /// Prefixes every fleet log line and is written as the capture id of each recorded decision
        /// snapshot.
        /// </summary>
        public const string EvidenceSession = "DTIO-OWNER-FLEET-DIRECTOR-1.1.55-20260722";
        /// <summary>
        /// Minimum gap, in Time.time seconds, between planning passes; RequestRefresh zeroes
        /// nextUpdateAt so the next game update ignores this wait.
        /// </summary>
        private const float UpdateInterval = 0.25f;
        /// <summary>
        /// The owner-frame log line is written on every material plan change, and also at least
        /// this often for each owner even when nothing changed.
        /// </summary>
        private const float SummaryInterval = 2.0f;
        private const float DirectivePointToleranceSq = 0.04f;
        /// <summary>
        /// Lifetime of every backoff entry written by either ledger: entries expire at now plus
        /// this many seconds, so a failed drone and target pair is retried after four seconds
        /// unless the entry is invalidated sooner.
        /// </summary>
        private const float TerminalCombatRouteBackoffSeconds = 4f;
        /// <summary>
        /// Rebuilt from scratch at the start of each pass by CollectDrones; each list is sorted by
        /// ascending drone entity id before planning reads it.
        /// </summary>
        private static readonly Dictionary<int, List<EntityDrone>> DronesByOwner = new Dictionary<int, List<EntityDrone>>();
        /// <summary>
        /// Last published plan for each owner. The next pass reads it as previousPlan, and
        /// TryGetCombatStationSlot reads it too. PruneMissingOwners removes owners not seen in a
        /// pass.
        /// </summary>
        private static readonly Dictionary<int, OwnerPlan> PlansByOwner = new Dictionary<int, OwnerPlan>();
        /// <summary>
        /// Flat index from drone entity id to its current directive across all owners, maintained
        /// only by PublishPlan and PruneMissingOwners; every public query method starts from this
        /// lookup.
        /// </summary>
        private static readonly Dictionary<int, DTIOFleetDirective> DirectivesByDrone = new Dictionary<int, DTIOFleetDirective>();
        /// <summary>
        /// Raw output of the per-owner bounds query, before radar filtering.
        /// </summary>
        private static readonly List<Entity> HostileBuffer = new List<Entity>();
        /// <summary>
        /// Radar contacts for the owner currently being planned. It is refilled per owner, so it is
        /// only meaningful inside that owner's pass. Its count also gates the raid probe and is
        /// recorded as the raw hostile count.
        /// </summary>
        private static readonly List<EntityAlive> CandidateBuffer = new List<EntityAlive>();
        private static readonly List<EntityAlive> NoCombatCandidates = new List<EntityAlive>(0);
        /// <summary>
        /// Combat subjects already taken by lower-id drones of the same owner in the current pass;
        /// SelectDirective uses it to spread drones over different targets.
        /// </summary>
        private static readonly HashSet<int> AssignedSubjects = new HashSet<int>();
        /// <summary>
        /// Owners with a plan but not seen this pass; collected first so PlansByOwner is not
        /// modified while its keys are being enumerated.
        /// </summary>
        private static readonly List<int> StaleOwnerIds = new List<int>();
        /// <summary>
        /// Owners processed this pass; any plan whose owner is missing here is pruned at the end of
        /// the pass.
        /// </summary>
        private static readonly HashSet<int> SeenOwnerIds = new HashSet<int>();
        /// <summary>
        /// Backoff after terminal airspace route failures; its fingerprints include the owner's
        /// topology and permission revisions.
        /// </summary>
        private static readonly DTIOCombatRouteBackoffLedger CombatRouteBackoff = new DTIOCombatRouteBackoffLedger();
        /// <summary>
        /// Backoff after direct-assault blocks; its fingerprints always use zero revisions, so only
        /// target state and tier distinguish entries.
        /// </summary>
        private static readonly DTIOCombatRouteBackoffLedger DirectAssaultBackoff = new DTIOCombatRouteBackoffLedger();
        /// <summary>
        /// Cached once so every ledger call passes the same delegate instance instead of converting
        /// the method group again on each call.
        /// </summary>
        private static readonly Action<DTIOCombatRouteBackoffTransition> CombatRouteBackoffObserver = ObserveCombatRouteBackoffTransition;
        private static readonly Action<DTIOCombatRouteBackoffTransition> DirectAssaultBackoffObserver = ObserveDirectAssaultBackoffTransition;
        /// <summary>
        /// Guards Register so event handlers are subscribed only once per process; Clear does not
        /// reset it.
        /// </summary>
        private static bool registered;
        private static float nextUpdateAt;
        private static float nextSummaryAt;
        /// <summary>
        /// Decision id of the owner pass in progress; backoff observers stamp recorded transitions
        /// with it, and BuildAndPublishOwnerPlan restores the outer value when each pass ends.
        /// </summary>
        private static long activeCaptureDecisionId;
        /// <summary>
        /// Single snapshot object overwritten for each owner while recording; its drone entries
        /// come from CaptureDronePool.
        /// </summary>
        private static readonly DTIOFleetDecisionSnapshot ReusableCaptureSnapshot = new DTIOFleetDecisionSnapshot();
        /// <summary>
        /// Drone snapshot entries reused by list index across owners and passes; the pool only
        /// grows until Clear empties it.
        /// </summary>
        private static readonly List<DTIOFleetDroneSnapshot> CaptureDronePool = new List<DTIOFleetDroneSnapshot>();

        // Arming the conditional state recorder must not wait for the fleet's own cadence to
        // rediscover an already active ledger cell after a tick gap. This one-time baseline reads
        // time only and is inert while the recorder is disarmed.
        internal static void RecordCaptureStartBackoffBaseline()
        {
            // Does nothing while the recorder is disarmed, so arming is the only path that writes
            // this baseline.
            if (!DTIOSamplingRecorderRuntime.IsActive) return;
            // Each ledger reports its current cells through its own observer, which tags them with
            // the active decision id.
            CombatRouteBackoff.ObserveCurrent(Time.time, "capture-start-baseline", CombatRouteBackoffObserver);
            DirectAssaultBackoff.ObserveCurrent(Time.time, "capture-start-direct-assault-baseline", DirectAssaultBackoffObserver);
        }

        /// <summary>
        /// Subscribes the update and shutdown handlers; planning never runs until this has been
        /// called.
        /// </summary>
        public static void Register()
        {
            // A repeated call returns here, so handlers are never subscribed twice.
            if (registered) return;

            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Fleet("registered", "session=" + EvidenceSession);
        }

        /// <summary>
        /// Returns a directive only when the drone still belongs to the owner recorded in it. A
        /// drone that changed owners after publication is refused here, even though its stale index
        /// entry stays until the next pass rebuilds the plans.
        /// </summary>
        public static bool TryGetDirective(EntityDrone drone, out DTIOFleetDirective directive)
        {
            directive = null;
            // The null checks short-circuit, so a null drone or a missing entry leaves directive
            // null and returns false.
            return drone != null &&
                DirectivesByDrone.TryGetValue(drone.entityId, out directive) &&
                directive != null &&
                drone.belongsToPlayerId(directive.OwnerEntityId);
        }

        /// <summary>
        /// Succeeds only for a combat directive with a positive subject id whose entity still
        /// resolves in the world, alive and not being unloaded. Readiness is copied from the
        /// published directive rather than re-evaluated.
        /// </summary>
        public static bool TryGetCombatDirective(
            EntityDrone drone,
            out EntityAlive target,
            out DTIOFleetCombatReadiness readiness)
        {
            target = null;
            readiness = DTIOFleetCombatReadiness.None;
            if (!TryGetDirective(drone, out DTIOFleetDirective directive) ||
                directive.Family != DTIOFleetTaskFamily.Combat ||
                directive.SubjectEntityId <= 0)
            {
                return false;
            }

            var world = GameManager.Instance != null ? GameManager.Instance.World : null;
            target = world != null ? world.GetEntity(directive.SubjectEntityId) as EntityAlive : null;
            // A subject that died or unloaded since the last pass is reported as no directive; the
            // plan itself is only corrected on the next pass.
            if (target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                target = null;
                return false;
            }

            readiness = directive.CombatReadiness;
            return true;
        }

        /// <summary>
        /// Gives the drone a stable rank among all of its owner's combat drones sharing the same
        /// subject, ordered by entity id. For example, drones 12, 30 and 45 all on target 900:
        /// drone 30 gets slotIndex 1 and slotCount 3. The count comes from the published owner
        /// plan, not from the per-drone index.
        /// </summary>
        internal static bool TryGetCombatStationSlot(
            EntityDrone drone,
            int subjectEntityId,
            out int slotIndex,
            out int slotCount)
        {
            slotIndex = 0;
            slotCount = 0;
            if (!TryGetDirective(drone, out DTIOFleetDirective directive) ||
                directive.Family != DTIOFleetTaskFamily.Combat ||
                directive.SubjectEntityId != subjectEntityId ||
                !PlansByOwner.TryGetValue(directive.OwnerEntityId, out OwnerPlan plan) ||
                plan == null)
            {
                return false;
            }

            // The calling drone's own directive matches the filter, so when this loop runs
            // slotCount is at least one.
            foreach (var pair in plan.Directives)
            {
                DTIOFleetDirective item = pair.Value;
                if (item == null ||
                    item.OwnerEntityId != directive.OwnerEntityId ||
                    item.Family != DTIOFleetTaskFamily.Combat ||
                    item.SubjectEntityId != subjectEntityId)
                {
                    continue;
                }

                slotCount++;
                // Strictly-less comparison leaves the drone itself out, so with unique ids the
                // indices run from 0 to slotCount minus 1.
                if (item.DroneEntityId < directive.DroneEntityId) slotIndex++;
            }

            return slotCount > 0;
        }

        /// <summary>
        /// A raid directive's subject is a volume id, so zero is accepted. The drone's policy is
        /// re-read at query time, so a drone switched away from Aggressive after planning stops
        /// seeing its raid at once.
        /// </summary>
        internal static bool TryGetRaidDirective(EntityDrone drone, out DTIOFleetDirective directive)
        {
            directive = null;
            return TryGetDirective(drone, out directive) &&
                directive.Family == DTIOFleetTaskFamily.Raid &&
                directive.SubjectEntityId >= 0 &&
                DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive;
        }

        /// <summary>
        /// Combat needs a positive target id; raid needs a non-negative volume id and a drone that
        /// is still Aggressive. CanReceiveCombatDirective uses this as committed intent that lets
        /// combat continue.
        /// </summary>
        public static bool HasCombatIntent(EntityDrone drone)
        {
            return TryGetDirective(drone, out DTIOFleetDirective directive) &&
                ((directive.Family == DTIOFleetTaskFamily.Combat && directive.SubjectEntityId > 0) ||
                 (directive.Family == DTIOFleetTaskFamily.Raid &&
                  directive.SubjectEntityId >= 0 &&
                  DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive));
        }

        /// <summary>
        /// True only when the drone's combat directive names exactly this target; raid directives
        /// never match.
        /// </summary>
        public static bool IsAssignedCombatSubject(EntityDrone drone, EntityAlive target)
        {
            return drone != null && target != null &&
                TryGetDirective(drone, out DTIOFleetDirective directive) &&
                directive.Family == DTIOFleetTaskFamily.Combat &&
                directive.SubjectEntityId == target.entityId;
        }

        /// <summary>
        /// Zero is never later than Time.time, so the next game update runs a full pass regardless
        /// of the interval.
        /// </summary>
        public static void RequestRefresh()
        {
            nextUpdateAt = 0f;
        }

        /// <summary>
        /// Records that a drone could not directly assault its assigned target. The report is
        /// ignored unless the drone's current directive is combat on this exact target and the
        /// policy still rates the target. Otherwise, a four-second DirectAssaultBackoff entry is
        /// stored for the pair and an immediate replan is requested, so the next pass can give the
        /// drone something else.
        /// </summary>
        internal static void ReportDirectAssaultBlocked(
            EntityDrone drone,
            EntityAlive target,
            string diagnostics)
        {
            if (drone == null || target == null) return;
            if (!TryGetDirective(drone, out DTIOFleetDirective directive) ||
                directive.Family != DTIOFleetTaskFamily.Combat ||
                directive.SubjectEntityId != target.entityId)
            {
                return;
            }
            // The evaluation is needed for the priority tier that goes into the fingerprint; if
            // the policy now rejects the target, nothing is recorded.
            if (!DTIODroneCombatPolicyRuntime.TryEvaluateFleetCombatTarget(
                    drone,
                    target,
                    out _,
                    out int priorityTier,
                    out _,
                    out _))
            {
                return;
            }

            float now = Time.time;
            // Zero revisions here match the zeros IsDirectAssaultBackedOff uses when it builds its
            // own fingerprint, so both sides describe the pair the same way.
            var fingerprint = BuildCombatRouteBackoffFingerprint(target, priorityTier, 0L, 0L);
            DirectAssaultBackoff.Remember(
                MakeCombatRouteBackoffKey(drone.entityId, target.entityId),
                target.entityId,
                now + TerminalCombatRouteBackoffSeconds,
                fingerprint,
                now,
                "direct-assault-terminal:" + (diagnostics ?? string.Empty),
                DTIOSamplingRecorderRuntime.IsActive ? DirectAssaultBackoffObserver : null);
            DTIOLog.Fleet(
                "direct-assault-yield",
                "session=" + EvidenceSession +
                " drone=" + drone.entityId.ToString() +
                " target=" + target.entityId.ToString() +
                " tier=" + priorityTier.ToString() +
                " retrySeconds=" + TerminalCombatRouteBackoffSeconds.ToString() +
                " diagnostics=" + (diagnostics ?? string.Empty));
            // Without this refresh the drone could keep the blocked assignment for up to one more
            // update interval.
            RequestRefresh();
        }

        /// <summary>
        /// Drops every backoff entry for the target from both ledgers, whatever drone wrote it, and
        /// logs only when at least one entry was removed. Non-positive target ids are ignored.
        /// </summary>
        internal static void InvalidateCombatRouteBackoffForTarget(
            EntityPlayer owner,
            int targetEntityId,
            string reason)
        {
            if (targetEntityId <= 0) return;
            int removed = CombatRouteBackoff.InvalidateTarget(
                targetEntityId,
                Time.time,
                reason,
                DTIOSamplingRecorderRuntime.IsActive ? CombatRouteBackoffObserver : null);
            // Direct-assault removals get a prefixed reason so recorded transitions show which
            // ledger they came from.
            removed += DirectAssaultBackoff.InvalidateTarget(
                targetEntityId,
                Time.time,
                "direct-assault:" + reason,
                DTIOSamplingRecorderRuntime.IsActive ? DirectAssaultBackoffObserver : null);
            if (removed <= 0) return;
            DTIOLog.Fleet(
                "combat-route-backoff-invalidated",
                "session=" + EvidenceSession +
                " owner=" + (owner != null ? owner.entityId.ToString(CultureInfo.InvariantCulture) : "-1") +
                " target=" + targetEntityId.ToString(CultureInfo.InvariantCulture) +
                " removed=" + removed.ToString(CultureInfo.InvariantCulture) +
                " reason=" + (reason ?? string.Empty));
        }

        /// <summary>
        /// Planning entry point, called every game update. The throttle is set before the server
        /// check, so non-server instances also return early between intervals.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (Time.time < nextUpdateAt) return;
            // Scheduling from the current time, not from the previous deadline, means a long frame
            // delays the next pass rather than causing catch-up passes.
            nextUpdateAt = Time.time + UpdateInterval;

            ConnectionManager connection = ConnectionManager.Instance;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // On clients, or without a world, nothing is planned and existing state is left
            // untouched.
            if (connection == null || !connection.IsServer || world == null) return;

            CollectDrones(world);
            SeenOwnerIds.Clear();
            bool writeSummary = Time.time >= nextSummaryAt;
            // Computed once per pass so every owner in this pass shares the same summary decision.
            if (writeSummary) nextSummaryAt = Time.time + SummaryInterval;

            foreach (KeyValuePair<int, List<EntityDrone>> pair in DronesByOwner)
            {
                var owner = world.GetEntity(pair.Key) as EntityPlayer;
                // Dead owners and owners that are not players are left out of SeenOwnerIds, so
                // their plans are pruned at the end of this pass and their drones' directives
                // disappear.
                if (owner == null || owner.IsDead()) continue;
                SeenOwnerIds.Add(pair.Key);
                BuildAndPublishOwnerPlan(world, owner, pair.Value, writeSummary);
            }

            // Runs after every owner has been planned, so only owners skipped this pass lose their
            // plans.
            PruneMissingOwners();
        }

        /// <summary>
        /// Groups loaded drones by owner entity id. A drone is skipped when it is null, has no
        /// player owner, is dead or unloading, or does not report belonging to that owner's id.
        /// </summary>
        private static void CollectDrones(World world)
        {
            DronesByOwner.Clear();
            var drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int index = 0; index < drones.Count; index++)
            {
                EntityDrone drone = drones[index];
                var owner = drone != null ? drone.Owner as EntityPlayer : null;
                if (drone == null || owner == null || drone.IsDead() || drone.IsMarkedForUnload()) continue;
                if (!drone.belongsToPlayerId(owner.entityId)) continue;

                if (!DronesByOwner.TryGetValue(owner.entityId, out List<EntityDrone> ownerDrones))
                {
                    ownerDrones = new List<EntityDrone>();
                    DronesByOwner.Add(owner.entityId, ownerDrones);
                }
                ownerDrones.Add(drone);
            }

            // Keep the per-owner drone order explicit: it is also the tie-breaker for
            // decision snapshots.
            foreach (List<EntityDrone> ownerDrones in DronesByOwner.Values)
            {
                ownerDrones.Sort(CompareDroneId);
            }
        }

        /// <summary>
        /// Null entries sort last; ids compare ascending.
        /// </summary>
        private static int CompareDroneId(EntityDrone left, EntityDrone right)
        {
            int leftId = left != null ? left.entityId : int.MaxValue;
            int rightId = right != null ? right.entityId : int.MaxValue;
            return leftId.CompareTo(rightId);
        }

        /// <summary>
        /// Gives each owner pass its own decision id, so recorded snapshots and backoff transitions
        /// from that pass share one id. The finally block restores the previous id even if planning
        /// throws.
        /// </summary>
        private static void BuildAndPublishOwnerPlan(
            World world,
            EntityPlayer owner,
            List<EntityDrone> drones,
            bool writeSummary)
        {
            long previousCaptureDecisionId = activeCaptureDecisionId;
            activeCaptureDecisionId = DTIOSamplingRecorderRuntime.NextDecisionId();
            try
            {
                BuildAndPublishOwnerPlanCore(world, owner, drones, writeSummary);
            }
            finally
            {
                activeCaptureDecisionId = previousCaptureDecisionId;
            }
        }

        /// <summary>
        /// Plans one owner. CollectOwnerRadarContacts must run first because the capture snapshot,
        /// the raid gate and directive selection all read CandidateBuffer. The new plan is then
        /// compared with the previous one, published, and optionally recorded and logged.
        /// </summary>
        private static void BuildAndPublishOwnerPlanCore(
            World world,
            EntityPlayer owner,
            List<EntityDrone> drones,
            bool writeSummary)
        {
            CollectOwnerRadarContacts(world, owner, drones);
            PlansByOwner.TryGetValue(owner.entityId, out OwnerPlan previousPlan);
            // The snapshot is built before selection, so it records the inputs and the previous
            // plan rather than the new result.
            var captureSnapshot = DTIOSamplingRecorderRuntime.IsActive
                ? BuildCaptureSnapshot(world, owner, drones, previousPlan)
                : null;
            if (captureSnapshot != null)
            {
                // The authority snapshot is serialized with this policy id, the same one stamped
                // on the capture decision below.
                var authorityPolicy = DTIOFleetDecisionPolicy.Production;
                authorityPolicy.PolicyId = "attack6_fleet_zero_combat_aggressive_no_loot_v1";
                DTIOSamplingRecorderRuntime.RecordAuthoritySnapshot(
                    DTIOFleetDecisionTraceJson.SerializeAuthoritySnapshot(captureSnapshot, authorityPolicy));
            }
            DTIOFleetDecisionResult captureDecision = captureSnapshot != null
                ? new DTIOFleetDecisionResult { PolicyId = "attack6_fleet_zero_combat_aggressive_no_loot_v1" }
                : null;
            DTIOFleetRaidCandidateFact captureRaid = captureSnapshot != null
                ? new DTIOFleetRaidCandidateFact { Reason = "not-probed" }
                : null;
            // Computed once per owner; it gates both raid probing and the extra capture-time
            // observations.
            bool hasAggressiveDrone = HasAggressiveDrone(drones);
            if (captureSnapshot != null && hasAggressiveDrone)
            {
                DTIOPlayerReachabilityFieldRuntime.ObserveCaptureCost(owner);
                DTIOTacticalProximityObservationRuntime.Observe(
                    world,
                    owner,
                    drones,
                    activeCaptureDecisionId);
            }
            // A raid candidate is probed within 50m only when no hostile contact was admitted
            // and at least one drone is aggressive.
            DTIOAggressiveRaidCandidate raidCandidate = default(DTIOAggressiveRaidCandidate);
            // The count check short-circuits, so the raid authority is not queried at all while
            // any radar contact was admitted.
            bool raidCandidateAvailable = CandidateBuffer.Count == 0 &&
                hasAggressiveDrone &&
                DTIOAggressiveSleeperTriggerAuthority.TryGetRaidCandidate(
                    world,
                    owner,
                    50f,
                    out raidCandidate);
            // Uses the same conditions as the probe above, so the recorded probe flag matches
            // whether TryGetRaidCandidate was actually asked.
            if (captureDecision != null && CandidateBuffer.Count == 0 && hasAggressiveDrone)
            {
                captureDecision.RaidProbeRequested = true;
                UpdateCaptureRaidFact(captureRaid, raidCandidateAvailable, raidCandidate);
            }
            // Holds exactly one entry per drone, in the same order as drones; later code relies on
            // that index alignment.
            var pending = new List<PendingDirective>(drones.Count);
            BuildPendingDirectives(
                owner,
                drones,
                previousPlan,
                CandidateBuffer,
                raidCandidateAvailable,
                raidCandidate,
                false,
                pending,
                captureDecision,
                out int combatCount,
                out int raidCount);

            // Only family, subject and readiness count as material, so a change in reasons or
            // route proof alone keeps the revision.
            bool materiallyChanged = previousPlan == null ||
                !PlanMateriallyEquals(previousPlan, pending);
            // The first plan gets revision 1; after that the revision rises by one only on
            // material change. For example, previous revision 7 and one drone switching from
            // Companion to Combat gives 8, while a reason-only change keeps 7.
            long revision = previousPlan == null ? 1L : previousPlan.Revision + (materiallyChanged ? 1L : 0L);
            // A new plan object is built every pass, so route proofs, reasons and firing positions
            // refresh even when the revision stays the same.
            var nextPlan = new OwnerPlan(owner.entityId, revision, pending, previousPlan);
            // Publishing happens before recording, so recorded decisions reflect what drones can
            // already read.
            PublishPlan(previousPlan, nextPlan, drones);
            DTIODroneCombatPresentationSyncRuntime.ObserveFleet(owner, drones);
            if (captureSnapshot != null)
            {
                // Records the final pending list, including any raid drones already turned back to
                // background work.
                RecordCaptureDecisionV2(
                    captureSnapshot,
                    captureRaid,
                    captureDecision,
                    pending,
                    combatCount,
                    raidCount);
            }
            if (materiallyChanged || writeSummary)
            {
                // The logged radar range is 20 plus the longest fleet weapon range; with a longest
                // weapon of 45 it reads 65.
                DTIOLog.Fleet(
                    "owner-frame",
                    "session=" + EvidenceSession +
                    " owner=" + owner.entityId.ToString(CultureInfo.InvariantCulture) +
                    " revision=" + revision.ToString(CultureInfo.InvariantCulture) +
                    " changed=" + materiallyChanged.ToString() +
                    " drones=" + drones.Count.ToString(CultureInfo.InvariantCulture) +
                    " radarCenter=" + DTIODroneCombatActivityBoxRuntime.ResolveCenter(owner).ToString() +
                    " radarRange=" + (20f +
                        ResolveMaximumFleetWeaponRange(drones)).ToString(CultureInfo.InvariantCulture) +
                    " activityBox=40x6x40" +
                    " blockedTargetVerticalBand=6" +
                    " exposedHeightOverride=clear-corridor" +
                    " hostiles=" + CandidateBuffer.Count.ToString(CultureInfo.InvariantCulture) +
                    " combat=" + combatCount.ToString(CultureInfo.InvariantCulture) +
                    " raid=" + raidCount.ToString(CultureInfo.InvariantCulture) +
                    " directives=" + DescribeDirectives(nextPlan.Directives));
            }
        }

        /// <summary>
        /// Fills pending with one directive per drone in ascending id order. Lower-id drones
        /// therefore choose first, and the targets they take steer later drones through
        /// AssignedSubjects. If raid drones exist and every raid directive is a terminal hold,
        /// those drones are sent back to background work and the raid authority is told the volume
        /// has no route.
        /// </summary>
        private static void BuildPendingDirectives(
            EntityPlayer owner,
            List<EntityDrone> drones,
            OwnerPlan previousPlan,
            List<EntityAlive> candidates,
            bool hasRaidCandidate,
            DTIOAggressiveRaidCandidate raidCandidate,
            bool terminalContactsExhausted,
            List<PendingDirective> pending,
            DTIOFleetDecisionResult captureDecision,
            out int combatCount,
            out int raidCount)
        {
            // Both shared collections are emptied first because they carry results from the
            // previous owner.
            pending.Clear();
            AssignedSubjects.Clear();
            combatCount = 0;
            raidCount = 0;
            RaidPlan raidPlan = null;
            // A raid plan exists only for a probed and valid candidate; without one, no drone can
            // receive a raid directive.
            if (hasRaidCandidate && raidCandidate.IsValid)
            {
                raidPlan = new RaidPlan(
                    raidCandidate,
                    raidCandidate.PlayerEndpointWorld,
                    raidCandidate.FlightEndpointWorld,
                    raidCandidate.TriggerPointWorld,
                    "raid-candidate-endpoint");
            }
            for (int index = 0; index < drones.Count; index++)
            {
                EntityDrone drone = drones[index];
                PendingDirective item = SelectDirective(
                    owner,
                    drone,
                    previousPlan,
                    candidates,
                    AssignedSubjects,
                    raidPlan,
                    terminalContactsExhausted,
                    captureDecision);
                pending.Add(item);
                if (item.Family == DTIOFleetTaskFamily.Combat)
                {
                    combatCount++;
                    // Only real target ids are recorded, so a combat directive with no subject
                    // never blocks other drones.
                    if (item.SubjectEntityId > 0) AssignedSubjects.Add(item.SubjectEntityId);
                }
                else if (item.Family == DTIOFleetTaskFamily.Raid)
                {
                    raidCount++;
                }
            }
            // Only checked when raids were actually handed out; with no raid drones the loop below
            // would vacuously treat all routes as terminal.
            if (raidPlan != null && raidCount > 0)
            {
                bool allRaidRoutesTerminal = true;
                for (int index = 0; index < pending.Count; index++)
                {
                    if (pending[index].Family == DTIOFleetTaskFamily.Raid &&
                        !pending[index].RaidRouteTerminalHold)
                    {
                        allRaidRoutesTerminal = false;
                        break;
                    }
                }
                if (allRaidRoutesTerminal)
                {
                    // Every raid route is terminal: return the raid drones to their normal
                    // background work and report the candidate volume as unroutable.
                    for (int index = 0; index < pending.Count; index++)
                    {
                        if (pending[index].Family == DTIOFleetTaskFamily.Raid)
                        {
                            // pending and drones share indices, so drones[index] is the drone this
                            // raid directive belonged to.
                            pending[index] = BuildBackgroundDirective(
                                drones[index],
                                "raid-fleet-route-yield:all-drone-routes-terminal");
                        }
                    }
                    // Cleared so the caller's counts and the recorded decision show no raid after
                    // the yield.
                    raidCount = 0;
                    DTIOAggressiveSleeperTriggerAuthority.ReportAirspaceRouteResult(
                        owner,
                        raidPlan.Candidate.VolumeId,
                        DTIOAirspaceRouteState.NoRoute);
                }
            }
        }

        /// <summary>
        /// Fills the shared snapshot with owner-level revisions and one entry per drone. For each
        /// drone that can receive combat, it also records every radar contact with the policy's
        /// verdict and its backoff state. It returns the shared object, so the result is only valid
        /// until the next owner is captured.
        /// </summary>
        private static DTIOFleetDecisionSnapshot BuildCaptureSnapshot(
            World world,
            EntityPlayer owner,
            List<EntityDrone> drones,
            OwnerPlan previousPlan)
        {
            DTIOFleetDecisionSnapshot snapshot = ReusableCaptureSnapshot;
            snapshot.Drones.Clear();
            snapshot.CaptureId = EvidenceSession;
            snapshot.DecisionId = activeCaptureDecisionId;
            snapshot.OwnerEntityId = owner.entityId;
            snapshot.PreviousRevision = previousPlan != null ? previousPlan.Revision : 0L;
            snapshot.UnityTime = Time.time;
            // World time is recorded as zero when there is no world.
            snapshot.WorldTime = world != null ? world.worldTime : 0UL;
            // An owner unknown to the airspace runtime records zero revisions, the same fallback
            // SelectDirective uses.
            if (DTIOAirspaceRuntime.TryPeekOwnerRevisions(
                    owner.entityId,
                    out long ownerTopologyRevision,
                    out long ownerPermissionRevision))
            {
                snapshot.TopologyRevision = ownerTopologyRevision;
                snapshot.PermissionRevision = ownerPermissionRevision;
            }
            else
            {
                snapshot.TopologyRevision = 0L;
                snapshot.PermissionRevision = 0L;
            }
            snapshot.RawHostileCount = CandidateBuffer.Count;

            for (int index = 0; index < drones.Count; index++)
            {
                EntityDrone drone = drones[index];
                // Grows the pool only when this owner has more drones than any earlier capture
                // did.
                if (CaptureDronePool.Count <= index)
                    CaptureDronePool.Add(new DTIOFleetDroneSnapshot());
                var entry = CaptureDronePool[index];
                // Pooled entries keep their candidate list from earlier use, so it is emptied
                // before refilling.
                entry.CombatCandidates.Clear();
                entry.CanReceiveCombat = CanReceiveCombatDirective(
                    drone,
                    owner,
                    out string unavailableReason);
                DTIODroneCombatPolicy policy =
                    DTIODroneCombatPolicyRuntime.GetPolicy(drone);
                entry.DroneEntityId = drone.entityId;
                entry.Policy = policy.ToString();
                entry.IsAggressive = policy == DTIODroneCombatPolicy.Aggressive;
                entry.UnavailableReason = unavailableReason;
                entry.BackgroundFamily = GetCaptureBackgroundFamily(drone);
                entry.DroneState = drone.GetState().ToString();
                EntityAlive attackTarget = drone.GetAttackTarget();
                entry.CurrentAttackTargetEntityId = attackTarget != null ? attackTarget.entityId : -1;
                entry.LootEnabled = DTIODroneAutoLootRuntime.IsEnabled(drone);
                entry.LootJobActive = DTIODroneAutoLootRuntime.IsLootJobActive(drone);
                entry.LogisticsReserved = DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone);
                entry.PositionX = drone.position.x;
                entry.PositionY = drone.position.y;
                entry.PositionZ = drone.position.z;
                entry.MotionX = drone.motion.x;
                entry.MotionY = drone.motion.y;
                entry.MotionZ = drone.motion.z;
                DTIODroneTacticalContextRuntime.PopulateCaptureAuthority(drone, entry);
                DTIODroneBehaviorCoordinator.PopulateCaptureAuthority(drone, entry);
                DTIODroneDoorTraversalRuntime.PopulateCaptureAuthority(drone, entry);
                // Reset on every reuse so a pooled entry never carries the previous drone's
                // history when this drone had no directive.
                entry.PreviousFamily = string.Empty;
                entry.PreviousSubjectEntityId = -1;
                if (previousPlan != null &&
                    previousPlan.Directives.TryGetValue(drone.entityId, out DTIOFleetDirective previous))
                {
                    entry.PreviousFamily = previous.Family.ToString();
                    // Only a previous combat directive yields a subject, so continuation is never
                    // claimed for a raid volume id.
                    entry.PreviousSubjectEntityId =
                        previous.Family == DTIOFleetTaskFamily.Combat ? previous.SubjectEntityId : -1;
                }

                // The loop condition skips candidates entirely for drones that cannot receive
                // combat, leaving their candidate list empty.
                for (int candidateIndex = 0; entry.CanReceiveCombat && candidateIndex < CandidateBuffer.Count; candidateIndex++)
                {
                    EntityAlive candidate = CandidateBuffer[candidateIndex];
                    var candidateSnapshot = new DTIOFleetCombatCandidateFact
                    {
                        TargetEntityId = candidate != null ? candidate.entityId : -1,
                        IsContinuation = candidate != null && candidate.entityId == entry.PreviousSubjectEntityId,
                        IsSleeper = candidate != null && candidate.IsSleeper,
                        IsSleeping = candidate != null && candidate.IsSleeping
                    };
                    bool eligible = DTIODroneCombatPolicyRuntime.TryEvaluateFleetCombatTarget(
                        drone,
                        candidate,
                        out DTIOFleetCombatReadiness readiness,
                        out int priorityTier,
                        out float distanceSqr,
                        out string reason);
                    candidateSnapshot.Eligible = eligible;
                    // The cast keeps the numeric value, so the two readiness enums must keep
                    // matching member values.
                    candidateSnapshot.Readiness = (DTIOKernelCombatReadiness)readiness;
                    candidateSnapshot.PriorityTier = priorityTier;
                    candidateSnapshot.DistanceSqr = distanceSqr;
                    candidateSnapshot.Reason = reason ?? string.Empty;
                    // Eligible candidates of tier 4 or lower are marked as threats; lower tiers
                    // are also preferred by IsBetterCandidate.
                    candidateSnapshot.IsThreat = candidateSnapshot.Eligible && priorityTier <= 4;
                    string backoffStatus = "not-evaluated";
                    if (candidateSnapshot.Eligible)
                    {
                        // Ready aggressive candidates are checked against the direct-assault
                        // ledger; all others against the topology-aware route ledger.
                        bool aggressiveCandidate = entry.IsAggressive &&
                            candidateSnapshot.Readiness == DTIOKernelCombatReadiness.Ready;
                        // Aggressive ready candidates get zero revisions, matching the
                        // direct-assault ledger's fingerprints; all others carry the owner's
                        // current revisions.
                        candidateSnapshot.BackoffFingerprint = BuildCombatRouteBackoffFingerprint(
                            candidate,
                            priorityTier,
                            aggressiveCandidate ? 0L : snapshot.TopologyRevision,
                            aggressiveCandidate ? 0L : snapshot.PermissionRevision);
                        candidateSnapshot.BackedOff = aggressiveCandidate
                            ? IsDirectAssaultBackedOff(drone, candidate, priorityTier, out backoffStatus)
                            : IsCombatRouteBackedOff(
                                owner,
                                drone,
                                candidate,
                                priorityTier,
                                snapshot.TopologyRevision,
                                snapshot.PermissionRevision,
                                out backoffStatus);
                    }
                    // Stays not-evaluated for ineligible candidates, because no ledger is
                    // consulted for them.
                    candidateSnapshot.BackoffStatus = backoffStatus;
                    // A current terminal-route backoff overrides the policy's reason.
                    if (candidateSnapshot.BackedOff) candidateSnapshot.Reason = "terminal-route-backoff";
                    entry.CombatCandidates.Add(candidateSnapshot);
                }
                snapshot.Drones.Add(entry);
            }
            return snapshot;
        }

        /// <summary>
        /// Same precedence as BuildBackgroundDirective, but returns the kernel enum used by
        /// recorded snapshots: Logistics reservation first, then Loot for non-aggressive drones
        /// with looting active or enabled, else Companion.
        /// </summary>
        private static DTIOKernelTaskFamily GetCaptureBackgroundFamily(EntityDrone drone)
        {
            if (drone != null && DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                return DTIOKernelTaskFamily.Logistics;
            }
            if (drone != null &&
                DTIODroneCombatPolicyRuntime.GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive &&
                (DTIODroneAutoLootRuntime.IsLootJobActive(drone) ||
                 DTIODroneAutoLootRuntime.IsEnabled(drone)))
            {
                return DTIOKernelTaskFamily.Loot;
            }
            return DTIOKernelTaskFamily.Companion;
        }

        /// <summary>
        /// Copies the raid candidate into the recorded fact. When no candidate is available, every
        /// field is reset to -1, zero or empty, so default candidate values are never recorded as
        /// real.
        /// </summary>
        private static void UpdateCaptureRaidFact(
            DTIOFleetRaidCandidateFact fact,
            bool available,
            DTIOAggressiveRaidCandidate candidate)
        {
            if (fact == null) return;
            fact.Available = available;
            // A candidate can be available yet invalid; both flags are recorded separately.
            fact.IsValid = available && candidate.IsValid;
            fact.VolumeId = available ? candidate.VolumeId : -1;
            fact.TriggerSourceKind = available ? candidate.TriggerSourceKind.ToString() : string.Empty;
            fact.TriggerSourceId = available ? candidate.TriggerSourceId : -1;
            fact.PlayerMinimumX = available ? candidate.PlayerMinimumWorld.x : 0f;
            fact.PlayerMinimumY = available ? candidate.PlayerMinimumWorld.y : 0f;
            fact.PlayerMinimumZ = available ? candidate.PlayerMinimumWorld.z : 0f;
            fact.PlayerMaximumX = available ? candidate.PlayerMaximumWorld.x : 0f;
            fact.PlayerMaximumY = available ? candidate.PlayerMaximumWorld.y : 0f;
            fact.PlayerMaximumZ = available ? candidate.PlayerMaximumWorld.z : 0f;
            fact.Reason = available ? candidate.Reason : "no-safe-raid-candidate";
        }

        /// <summary>
        /// Appends one route-query trace to the capture decision. It does nothing when decision is
        /// null, so SelectDirective can call it whether or not the recorder is active. A missing
        /// proof records zero revisions and proof id.
        /// </summary>
        private static void AddCaptureRoute(
            DTIOFleetDecisionResult decision,
            int droneEntityId,
            DTIOKernelTaskFamily family,
            int subjectEntityId,
            int priorityTier,
            DTIOAirspaceRouteState state,
            string diagnostics,
            DTIOAirspaceRouteProof proof)
        {
            if (decision == null) return;
            decision.RouteQueries.Add(new DTIOFleetRouteQueryTrace
            {
                DroneEntityId = droneEntityId,
                Family = family,
                SubjectEntityId = subjectEntityId,
                PriorityTier = priorityTier,
                State = state.ToString(),
                Diagnostics = diagnostics ?? string.Empty,
                TopologyRevision = proof != null ? proof.TopologyRevision : 0L,
                PermissionRevision = proof != null ? proof.PermissionRevision : 0L,
                RouteProofId = proof != null ? proof.RouteProofId : 0L
            });
        }

        /// <summary>
        /// Copies the final pending directives into the decision and records two hard contract
        /// violations: an aggressive drone given Loot, and combat and raid in the same plan. It
        /// then looks for an eligible sleeping sleeper to request a loaded-sleeper probe, and
        /// serializes everything.
        /// </summary>
        private static void RecordCaptureDecisionV2(
            DTIOFleetDecisionSnapshot snapshot,
            DTIOFleetRaidCandidateFact raid,
            DTIOFleetDecisionResult decision,
            List<PendingDirective> pending,
            int combatCount,
            int raidCount)
        {
            // The decision is fresh for each pass, but its lists are cleared anyway so repeated
            // calls cannot accumulate entries.
            decision.Directives.Clear();
            decision.HardContractViolations.Clear();
            decision.CombatCount = combatCount;
            decision.RaidCount = raidCount;
            // Counts the raid as available only when it was both available and valid.
            decision.RaidCandidateAvailable = raid != null && raid.Available && raid.IsValid;

            bool hasCombat = false;
            bool hasRaid = false;
            for (int index = 0; index < pending.Count; index++)
            {
                PendingDirective item = pending[index];
                // Numeric cast between the fleet and kernel family enums, which therefore must
                // keep matching values.
                var family = (DTIOKernelTaskFamily)item.Family;
                decision.Directives.Add(new DTIOFleetDecisionDirective
                {
                    DroneEntityId = item.DroneEntityId,
                    Family = family,
                    SubjectEntityId = item.SubjectEntityId,
                    Readiness = (DTIOKernelCombatReadiness)item.CombatReadiness,
                    Reason = item.Reason
                });
                hasCombat |= family == DTIOKernelTaskFamily.Combat;
                hasRaid |= family == DTIOKernelTaskFamily.Raid;
                if (family == DTIOKernelTaskFamily.Loot &&
                    IsCaptureDroneAggressive(snapshot, item.DroneEntityId))
                {
                    decision.HardContractViolations.Add(
                        "aggressive-received-loot:drone=" +
                        item.DroneEntityId.ToString(CultureInfo.InvariantCulture));
                }
            }
            if (hasCombat && hasRaid)
            {
                decision.HardContractViolations.Add("combat-raid-squad-split");
            }
            // Only the first matching candidate, in drone order then candidate order, is used for
            // the probe.
            if (decision.RaidProbeRequested && snapshot.RawHostileCount > 0 && combatCount == 0)
            {
                for (int droneIndex = 0; droneIndex < snapshot.Drones.Count; droneIndex++)
                {
                    var drone = snapshot.Drones[droneIndex];
                    for (int candidateIndex = 0; candidateIndex < drone.CombatCandidates.Count; candidateIndex++)
                    {
                        var candidate = drone.CombatCandidates[candidateIndex];
                        if (!candidate.Eligible || !candidate.IsSleeper || !candidate.IsSleeping) continue;
                        decision.LoadedSleeperProbeRequested = true;
                        decision.LoadedSleeperProbeTargetEntityId = candidate.TargetEntityId;
                        if (raid != null) raid.LoadedTargetEntityId = candidate.TargetEntityId;
                        // Setting the outer index to the count ends the outer loop after the inner
                        // break.
                        droneIndex = snapshot.Drones.Count;
                        break;
                    }
                }
            }
            // The decision's own policy id is carried into the serialized policy.
            var policy = DTIOFleetDecisionPolicy.Production;
            policy.PolicyId = decision.PolicyId;
            DTIOSamplingRecorderRuntime.RecordFleetDecisionV2(
                DTIOFleetDecisionTraceJson.Serialize(snapshot, policy, raid, decision));
        }

        /// <summary>
        /// Linear search of the snapshot; a drone missing from it counts as not aggressive.
        /// </summary>
        private static bool IsCaptureDroneAggressive(
            DTIOFleetDecisionSnapshot snapshot,
            int droneEntityId)
        {
            for (int index = 0; index < snapshot.Drones.Count; index++)
            {
                if (snapshot.Drones[index].DroneEntityId == droneEntityId)
                {
                    return snapshot.Drones[index].IsAggressive;
                }
            }
            return false;
        }

        /// <summary>
        /// Fills CandidateBuffer for one owner. The query box comes from the owner and the fleet's
        /// longest weapon range, so one spatial query serves every drone; each hit is then filtered
        /// by the owner radar rule with that same range.
        /// </summary>
        private static void CollectOwnerRadarContacts(
            World world,
            EntityPlayer owner,
            List<EntityDrone> drones)
        {
            CandidateBuffer.Clear();
            HostileBuffer.Clear();
            // With no world or owner, both buffers stay empty, so no combat can be assigned and
            // the raid gate sees zero contacts.
            if (world == null || owner == null) return;

            // Owner-level fast rejection: one bounded query serves every drone for this tick.
            float weaponRange = ResolveMaximumFleetWeaponRange(drones);
            Bounds bounds = DTIODroneCombatActivityBoxRuntime
                .ResolveTargetQueryBounds(owner, weaponRange);
            // The results accumulate into HostileBuffer, which was cleared above.
            world.GetEntitiesInBounds(typeof(EntityAlive), bounds, HostileBuffer);
            for (int index = 0; index < HostileBuffer.Count; index++)
            {
                var candidate = HostileBuffer[index] as EntityAlive;
                if (DTIODroneCombatPolicyRuntime.IsOwnerRadarContact(owner, candidate, weaponRange))
                    CandidateBuffer.Add(candidate);
            }
        }

        /// <summary>
        /// Largest primary weapon range in the fleet, or zero when no drone has a weapon. For
        /// example, drones with ranges 30 and 45 give 45.
        /// </summary>
        private static float ResolveMaximumFleetWeaponRange(List<EntityDrone> drones)
        {
            float maximum = 0f;
            if (drones == null) return maximum;
            for (int index = 0; index < drones.Count; index++)
            {
                // A drone with no firearm contributes nothing.
                DroneWeapons.Weapon weapon =
                    DTIODroneGunRuntime.GetPrimaryCombatWeapon(drones[index]);
                if (weapon != null) maximum = Mathf.Max(maximum, weapon.Range);
            }
            return maximum;
        }

        /// <summary>
        /// Chooses one drone's directive. The drone passes the eligibility gates, then each contact
        /// is evaluated and backed-off ones are skipped. The best overall, the best unclaimed and
        /// the lowest tier are tracked. With no candidates, an aggressive drone takes the raid plan
        /// if one exists. A ready target is assigned at once. Otherwise a route is planned, and a
        /// terminal failure on tier 5 or higher writes a backoff and falls back to background work.
        /// </summary>
        private static PendingDirective SelectDirective(
            EntityPlayer owner,
            EntityDrone drone,
            OwnerPlan previousPlan,
            List<EntityAlive> candidates,
            HashSet<int> assignedSubjects,
            RaidPlan raidPlan,
            bool terminalContactsExhausted,
            DTIOFleetDecisionResult captureDecision)
        {
            // A drone failing any gate gets a background directive whose reason names the first
            // failed gate.
            if (!CanReceiveCombatDirective(drone, owner, out string unavailableReason))
                return BuildBackgroundDirective(drone, unavailableReason);

            // Aggressive policy decides both which backoff ledger applies and whether the drone
            // may take a raid.
            bool drivesFleetRaid = DTIODroneCombatPolicyRuntime.GetPolicy(drone) ==
                DTIODroneCombatPolicy.Aggressive;
            // Only a previous combat directive yields a subject, so continuation applies to combat
            // targets alone.
            int previousSubject = previousPlan != null
                ? previousPlan.GetSubjectForDrone(drone.entityId)
                : -1;
            FleetCandidate bestUnassigned = default(FleetCandidate);
            FleetCandidate bestAny = default(FleetCandidate);
            bool hasUnassigned = false;
            bool hasAny = false;
            int bestTier = int.MaxValue;
            long topologyRevision;
            long permissionRevision;
            // Zero revisions are used when the airspace runtime has none for this owner, matching
            // the fallback used when recording.
            if (!DTIOAirspaceRuntime.TryPeekOwnerRevisions(
                    owner.entityId,
                    out topologyRevision,
                    out permissionRevision))
            {
                topologyRevision = 0L;
                permissionRevision = 0L;
            }

            for (int index = 0; index < candidates.Count; index++)
            {
                bool evaluated = DTIODroneCombatPolicyRuntime.TryEvaluateFleetCombatTarget(
                    drone,
                    candidates[index],
                    out DTIOFleetCombatReadiness readiness,
                    out int tier,
                    out float distanceSqr,
                    out string reason);
                if (!evaluated) continue;
                // Ready aggressive drones use the direct-assault backoff; ready defenders
                // skip route backoff entirely.
                bool directAssaultCandidate = drivesFleetRaid &&
                    readiness == DTIOFleetCombatReadiness.Ready;
                bool defenderCandidate = !drivesFleetRaid &&
                    readiness == DTIOFleetCombatReadiness.Ready;
                if (directAssaultCandidate &&
                    IsDirectAssaultBackedOff(
                        drone,
                        candidates[index],
                        tier,
                        out _))
                {
                    continue;
                }
                // Only candidates that still need routing consult the route ledger; ready
                // defenders skip both ledgers.
                if (!directAssaultCandidate &&
                    !defenderCandidate &&
                    IsCombatRouteBackedOff(
                        owner,
                        drone,
                        candidates[index],
                        tier,
                        topologyRevision,
                        permissionRevision,
                        out _))
                {
                    continue;
                }

                var fleetCandidate = new FleetCandidate(
                    candidates[index],
                    readiness,
                    tier,
                    distanceSqr,
                    candidates[index].entityId == previousSubject,
                    reason);
                // IsBetterCandidate gives a strict order, so among equal candidates the first one
                // seen stays selected.
                if (!hasAny || IsBetterCandidate(fleetCandidate, bestAny))
                {
                    bestAny = fleetCandidate;
                    hasAny = true;
                }
                // Targets claimed by lower-id drones this pass are excluded only from the
                // unassigned choice; they can still be the best overall.
                if (!assignedSubjects.Contains(candidates[index].entityId) &&
                    (!hasUnassigned || IsBetterCandidate(fleetCandidate, bestUnassigned)))
                {
                    bestUnassigned = fleetCandidate;
                    hasUnassigned = true;
                }
                // Lowest tier across all surviving candidates, including claimed ones; it decides
                // below whether spreading applies.
                if (tier < bestTier) bestTier = tier;
            }

            if (!hasAny)
            {
                // Non-aggressive drones never raid; they fall back to background work when no
                // contact qualifies.
                if (raidPlan != null && drivesFleetRaid)
                {
                    DTIOAggressiveRaidCandidate raidCandidate = raidPlan.Candidate;
                    AddCaptureRoute(
                        captureDecision,
                        drone.entityId,
                        DTIOKernelTaskFamily.Raid,
                        raidCandidate.VolumeId,
                        int.MaxValue,
                        DTIOAirspaceRouteState.Approved,
                        "direct-assault-raid-ready",
                        null);
                    // Any pursuit state the drone held is released before it switches to the raid.
                    DTIOFleetPursuitPlanner.Release(drone);
                    return new PendingDirective(
                        drone.entityId,
                        DTIOFleetTaskFamily.Raid,
                        raidCandidate.VolumeId,
                        DTIOFleetCombatReadiness.Ready,
                        raidPlan.PlayerEndpointWorld,
                        raidPlan.FlightEndpointWorld,
                        raidPlan.TriggerPointWorld,
                        null,
                        raidCandidate.Reason +
                            (terminalContactsExhausted ? ":after-terminal-contacts" : string.Empty) +
                            ":direct-assault-raid-ready");
                }
                return BuildBackgroundDirective(drone, "no-combat-candidate");
            }

            FleetCandidate selected = bestAny;
            // If any surviving contact is tier 1 or lower, every drone converges on the best
            // overall target. Otherwise, drones prefer an unclaimed target. For example, drone 12
            // takes X at tier 3; drone 30 sees X at tier 3 and Y at tier 4 and picks Y. If X were
            // tier 1, both would take X.
            if (bestTier > 1 && hasUnassigned) selected = bestUnassigned;

            // A target already ready to engage needs no route: pursuit is released and the
            // directive carries no proof and no endpoints.
            if (selected.Readiness == DTIOFleetCombatReadiness.Ready)
            {
                string readyRole = drivesFleetRaid ? "direct-assault-ready" : "defensive-fire-ready";
                DTIOFleetPursuitPlanner.Release(drone);
                AddCaptureRoute(
                    captureDecision,
                    drone.entityId,
                    DTIOKernelTaskFamily.Combat,
                    selected.Target.entityId,
                    selected.PriorityTier,
                    DTIOAirspaceRouteState.Approved,
                    readyRole,
                    null);
                return new PendingDirective(
                    drone.entityId,
                    DTIOFleetTaskFamily.Combat,
                    selected.Target.entityId,
                    DTIOFleetCombatReadiness.Ready,
                    Vector3.zero,
                    Vector3.zero,
                    Vector3.zero,
                    null,
                    selected.Reason +
                        (selected.IsContinuation ? ":continuation" : ":assigned") +
                        ":" + readyRole);
            }

            // Otherwise an airspace route to the target is requested; its state, proof and
            // approved firing positions shape the directive below.
            DTIOAirspaceRouteState state = DTIOFleetPursuitPlanner.TryPlanCombat(
                owner,
                drone,
                selected.Target,
                out DTIOAirspaceRouteProof proof,
                out DTIOApprovedFiringPosition[] approvedFiringPositions,
                out string diagnostics);
            AddCaptureRoute(
                captureDecision,
                drone.entityId,
                DTIOKernelTaskFamily.Combat,
                selected.Target.entityId,
                selected.PriorityTier,
                state,
                diagnostics,
                proof);
            // Terminal failures yield only for tier 5 and higher; a lower-tier target keeps a
            // Pending combat directive despite the failure.
            if (IsTerminalRouteFailure(state) && selected.PriorityTier >= 5)
            {
                RememberTerminalCombatRoute(
                    owner,
                    drone,
                    selected.Target,
                    selected.PriorityTier,
                    state,
                    diagnostics);
                return BuildBackgroundDirective(
                    drone,
                    "combat-route-yield:" + state +
                    ":target=" + selected.Target.entityId.ToString(CultureInfo.InvariantCulture));
            }
            // Only an approved route makes the directive Ready; Pending and StaleRevision leave it
            // Pending with whatever proof was returned.
            var combatReadiness = state == DTIOAirspaceRouteState.Approved
                ? DTIOFleetCombatReadiness.Ready
                : DTIOFleetCombatReadiness.Pending;
            return new PendingDirective(
                drone.entityId,
                DTIOFleetTaskFamily.Combat,
                selected.Target.entityId,
                combatReadiness,
                Vector3.zero,
                Vector3.zero,
                Vector3.zero,
                proof,
                selected.Reason +
                    (selected.IsContinuation ? ":continuation" : ":assigned") +
                    ":airspace=" + state + ":" + diagnostics,
                approvedFiringPositions);
        }

        /// <summary>
        /// Ordered eligibility gates for combat; the first failing gate sets the reason and returns
        /// false. BuildCaptureSnapshot records the same verdict, and SelectDirective uses the
        /// reason for the background directive.
        /// </summary>
        private static bool CanReceiveCombatDirective(
            EntityDrone drone,
            EntityPlayer owner,
            out string reason)
        {
            reason = string.Empty;
            if (drone == null || owner == null || owner.IsDead())
            {
                reason = "owner-or-drone-unavailable";
                return false;
            }
            // A game-wide setting: with enemy spawning off, no drone of any owner can receive
            // combat.
            if (!GameStats.GetBool(EnumGameStats.EnemySpawnMode))
            {
                reason = "enemy-spawn-disabled";
                return false;
            }
            if (!DTIODroneCombatPolicyRuntime.AllowsCombat(drone))
            {
                reason = "policy-silent";
                return false;
            }
            if (!DTIODroneBatteryRuntime.IsOperational(drone))
            {
                reason = "battery-unavailable";
                return false;
            }
            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
            {
                reason = "logistics-reserved";
                return false;
            }
            // Checked together so both cases share one exit; the reason still tells them apart.
            if (drone.OrderState == EntityDrone.Orders.Stay || drone.IsAttachedToVehicle(owner))
            {
                reason = drone.OrderState == EntityDrone.Orders.Stay
                    ? "order-stay"
                    : "owner-vehicle";
                return false;
            }
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    out string behaviorReason))
            {
                reason = "behavior-" + behaviorReason;
                return false;
            }

            // A drone whose primary weapon has no ammo is refused, even though its range still
            // counts toward the owner's query box.
            DroneWeapons.Weapon weapon = DTIODroneGunRuntime.GetPrimaryCombatWeapon(drone);
            if (weapon == null || !DTIODroneGunRuntime.HasDroneAmmo(drone, weapon))
            {
                reason = "weapon-or-ammo-unavailable";
                return false;
            }

            EntityAlive attackTarget = drone.GetAttackTarget();
            // True only while the drone is already attacking a live, loaded target.
            bool currentTargetContinuation =
                drone.GetState() == EntityDrone.State.AttackTarget &&
                attackTarget != null &&
                !attackTarget.IsDead() &&
                !attackTarget.IsMarkedForUnload();
            bool committedCombatIntent = HasCombatIntent(drone);
            if ((!drone.CanAttack && !currentTargetContinuation && !committedCombatIntent) ||
                !drone.CanInterruptFollow)
            {
                // A live attack or committed fleet intent counts as continuation;
                // a non-interruptible follow always blocks combat.
                reason = !drone.CanInterruptFollow
                    ? "follow-not-interruptible"
                    : "cannot-start-or-continue-combat";
                return false;
            }
            return true;
        }

        /// <summary>
        /// Builds a directive with no subject and no readiness. Its family follows this precedence:
        /// Logistics when reserved, then Loot for a non-aggressive drone with looting active or
        /// enabled, otherwise Companion. A null drone gets id -1.
        /// </summary>
        private static PendingDirective BuildBackgroundDirective(EntityDrone drone, string reason)
        {
            DTIOFleetTaskFamily family = DTIOFleetTaskFamily.Companion;
            if (drone != null && DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone))
                family = DTIOFleetTaskFamily.Logistics;
            else if (drone != null &&
                     DTIODroneCombatPolicyRuntime.GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive &&
                     (DTIODroneAutoLootRuntime.IsLootJobActive(drone) ||
                      DTIODroneAutoLootRuntime.IsEnabled(drone)))
            {
                family = DTIOFleetTaskFamily.Loot;
            }
            return new PendingDirective(
                drone != null ? drone.entityId : -1,
                family,
                -1,
                DTIOFleetCombatReadiness.None,
                Vector3.zero,
                Vector3.zero,
                Vector3.zero,
                null,
                reason);
        }

        /// <summary>
        /// Strict ordering used to pick targets: lower tier first, then higher readiness enum
        /// value, then continuation of the previous target, then smaller squared distance, then
        /// lower entity id. For example, two tier-2 Ready candidates at 100 and 64 squared metres
        /// resolve to the 64 one; at nearly equal distance, the lower id wins.
        /// </summary>
        private static bool IsBetterCandidate(FleetCandidate candidate, FleetCandidate current)
        {
            if (candidate.PriorityTier != current.PriorityTier)
                return candidate.PriorityTier < current.PriorityTier;
            if (candidate.Readiness != current.Readiness)
                return candidate.Readiness > current.Readiness;
            if (candidate.IsContinuation != current.IsContinuation)
                return candidate.IsContinuation;
            // Near-equal distances are treated as ties, so float noise falls through to the id
            // comparison instead of flipping the choice between passes.
            if (!Mathf.Approximately(candidate.DistanceSqr, current.DistanceSqr))
                return candidate.DistanceSqr < current.DistanceSqr;
            return candidate.Target.entityId < current.Target.entityId;
        }
        /// <summary>
        /// Approved, Pending and StaleRevision may still lead somewhere; every other route state
        /// counts as terminal.
        /// </summary>
        private static bool IsTerminalRouteFailure(DTIOAirspaceRouteState state)
        {
            return state != DTIOAirspaceRouteState.Approved &&
                   state != DTIOAirspaceRouteState.Pending &&
                   state != DTIOAirspaceRouteState.StaleRevision;
        }
        /// <summary>
        /// Packs drone id into the high 32 bits and target id into the low 32. The uint cast stops
        /// a negative target id from sign-extending over the drone bits. For example, drone 5 and
        /// target 7 give 21474836487.
        /// </summary>
        private static long MakeCombatRouteBackoffKey(
            int droneEntityId,
            int targetEntityId)
        {
            return (((long)droneEntityId) << 32) |
                   (uint)targetEntityId;
        }


        /// <summary>
        /// Describes the target state a backoff was recorded against: sleep flag, priority tier,
        /// the integer cell of its position, and the revisions passed in. For example, position
        /// (10.7, -0.2, 3.0) falls in cell (10, -1, 3). A null target maps to cell (0, 0, 0), not
        /// sleeping.
        /// </summary>
        private static DTIOCombatRouteBackoffFingerprint BuildCombatRouteBackoffFingerprint(
            EntityAlive target,
            int priorityTier,
            long topologyRevision,
            long permissionRevision)
        {
            Vector3 position = target != null ? target.position : Vector3.zero;
            return new DTIOCombatRouteBackoffFingerprint
            {
                IsSleeping = target != null && target.IsSleeping,
                PriorityTier = priorityTier,
                TargetCellX = Mathf.FloorToInt(position.x),
                TargetCellY = Mathf.FloorToInt(position.y),
                TargetCellZ = Mathf.FloorToInt(position.z),
                TopologyRevision = topologyRevision,
                PermissionRevision = permissionRevision
            };
        }

        /// <summary>
        /// Looks up the drone and target pair in the route ledger at the current time, with a
        /// fingerprint built from the given tier and revisions. When the ledger reports that it
        /// invalidated the entry, the event is logged and the pair counts as not backed off.
        /// </summary>
        private static bool IsCombatRouteBackedOff(
            EntityPlayer owner,
            EntityDrone drone,
            EntityAlive target,
            int priorityTier,
            long topologyRevision,
            long permissionRevision,
            out string status)
        {
            // Invalid input is reported as not backed off, so the caller evaluates the candidate
            // normally.
            if (drone == null || target == null)
            {
                status = "invalid-input";
                return false;
            }
            long key = MakeCombatRouteBackoffKey(drone.entityId, target.entityId);
            bool backedOff = CombatRouteBackoff.IsBackedOff(
                key,
                Time.time,
                BuildCombatRouteBackoffFingerprint(
                    target,
                    priorityTier,
                    topologyRevision,
                    permissionRevision),
                out status,
                DTIOSamplingRecorderRuntime.IsActive ? CombatRouteBackoffObserver : null);
            if (!backedOff && status.StartsWith("invalidated:", StringComparison.Ordinal))
            {
                DTIOLog.Fleet(
                    "combat-route-backoff-invalidated",
                    "session=" + EvidenceSession +
                    " owner=" + (owner != null ? owner.entityId.ToString(CultureInfo.InvariantCulture) : "-1") +
                    " drone=" + drone.entityId.ToString(CultureInfo.InvariantCulture) +
                    " target=" + target.entityId.ToString(CultureInfo.InvariantCulture) +
                    " reason=" + status);
            }
            return backedOff;
        }

        /// <summary>
        /// Same pair key as the route ledger, but checked against the direct-assault ledger with
        /// zero revisions, matching what ReportDirectAssaultBlocked stores.
        /// </summary>
        private static bool IsDirectAssaultBackedOff(
            EntityDrone drone,
            EntityAlive target,
            int priorityTier,
            out string status)
        {
            if (drone == null || target == null)
            {
                status = "invalid-input";
                return false;
            }
            return DirectAssaultBackoff.IsBackedOff(
                MakeCombatRouteBackoffKey(drone.entityId, target.entityId),
                Time.time,
                BuildCombatRouteBackoffFingerprint(target, priorityTier, 0L, 0L),
                out status,
                DTIOSamplingRecorderRuntime.IsActive ? DirectAssaultBackoffObserver : null);
        }

        /// <summary>
        /// Stores a four-second route backoff for the drone and target pair after a terminal route
        /// failure, and logs it. The fingerprint uses the owner's current revisions, falling back
        /// to zero without an owner or known revisions, the same values SelectDirective compares
        /// against.
        /// </summary>
        private static void RememberTerminalCombatRoute(
            EntityPlayer owner,
            EntityDrone drone,
            EntityAlive target,
            int priorityTier,
            DTIOAirspaceRouteState state,
            string diagnostics)
        {
            if (drone == null || target == null) return;
            long topologyRevision;
            long permissionRevision;
            if (owner == null ||
                !DTIOAirspaceRuntime.TryPeekOwnerRevisions(
                    owner.entityId,
                    out topologyRevision,
                    out permissionRevision))
            {
                topologyRevision = 0L;
                permissionRevision = 0L;
            }
            var fingerprint = BuildCombatRouteBackoffFingerprint(
                target,
                priorityTier,
                topologyRevision,
                permissionRevision);
            float now = Time.time;
            long key = MakeCombatRouteBackoffKey(drone.entityId, target.entityId);
            CombatRouteBackoff.Remember(
                key,
                target.entityId,
                now + TerminalCombatRouteBackoffSeconds,
                fingerprint,
                now,
                "terminal-combat-route:" + state,
                DTIOSamplingRecorderRuntime.IsActive ? CombatRouteBackoffObserver : null);
            DTIOLog.Fleet(
                "combat-route-yield",
                "session=" + EvidenceSession +
                " drone=" + drone.entityId.ToString(CultureInfo.InvariantCulture) +
                " target=" + target.entityId.ToString(CultureInfo.InvariantCulture) +
                " state=" + state +
                " sleeping=" + fingerprint.IsSleeping +
                " tier=" + fingerprint.PriorityTier.ToString(CultureInfo.InvariantCulture) +
                " topology=" + fingerprint.TopologyRevision.ToString(CultureInfo.InvariantCulture) +
                " permission=" + fingerprint.PermissionRevision.ToString(CultureInfo.InvariantCulture) +
                " retrySeconds=" +
                    TerminalCombatRouteBackoffSeconds.ToString(CultureInfo.InvariantCulture) +
                " fallback=policy-background diagnostics=" +
                (diagnostics ?? string.Empty));
        }

        /// <summary>
        /// Drops expired entries from both ledgers; runs once per pass from PruneMissingOwners.
        /// </summary>
        private static void PruneCombatRouteBackoff()
        {
            CombatRouteBackoff.Prune(
                Time.time,
                DTIOSamplingRecorderRuntime.IsActive ? CombatRouteBackoffObserver : null);
            DirectAssaultBackoff.Prune(
                Time.time,
                DTIOSamplingRecorderRuntime.IsActive ? DirectAssaultBackoffObserver : null);
        }

        /// <summary>
        /// Forwards route-ledger transitions to the recorder under the decision id of the pass in
        /// progress.
        /// </summary>
        private static void ObserveCombatRouteBackoffTransition(
            DTIOCombatRouteBackoffTransition transition)
        {
            DTIOSamplingRecorderRuntime.RecordBackoffTransition(activeCaptureDecisionId, transition);
        }

        /// <summary>
        /// Same as the route observer, but labels transitions as coming from the direct-assault
        /// ledger.
        /// </summary>
        private static void ObserveDirectAssaultBackoffTransition(
            DTIOCombatRouteBackoffTransition transition)
        {
            DTIOSamplingRecorderRuntime.RecordBackoffTransition(
                activeCaptureDecisionId,
                transition,
                "DirectAssault");
        }

        /// <summary>
        /// Equal when both hold the same drones with the same family, subject and readiness each.
        /// Reasons, route proofs, endpoints and firing positions are ignored. For example, a drone
        /// whose directive goes from Combat@900 Pending to Combat@900 Ready makes the plan differ.
        /// </summary>
        private static bool PlanMateriallyEquals(OwnerPlan previousPlan, List<PendingDirective> pending)
        {
            // A differing count means a drone joined or left the owner's fleet.
            if (previousPlan.Directives.Count != pending.Count) return false;
            for (int index = 0; index < pending.Count; index++)
            {
                PendingDirective item = pending[index];
                if (!previousPlan.Directives.TryGetValue(item.DroneEntityId, out DTIOFleetDirective previous) ||
                    previous.Family != item.Family ||
                    previous.SubjectEntityId != item.SubjectEntityId ||
                    previous.CombatReadiness != item.CombatReadiness)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Swaps the owner's entries in the per-drone index. First every drone from the previous
        /// plan is removed, and drones absent from the new plan have their tactical context
        /// invalidated. Then the new directives are indexed and pushed to the combat policy and
        /// tactical context runtimes.
        /// </summary>
        private static void PublishPlan(OwnerPlan previousPlan, OwnerPlan nextPlan, List<EntityDrone> drones)
        {
            if (previousPlan != null)
            {
                foreach (int droneEntityId in previousPlan.Directives.Keys)
                {
                    // Removing first means a drone no longer in the fleet loses its directive
                    // instead of keeping a stale one.
                    DirectivesByDrone.Remove(droneEntityId);
                    if (!nextPlan.Directives.ContainsKey(droneEntityId))
                    {
                        DTIODroneTacticalContextRuntime.Invalidate(
                            droneEntityId,
                            "fleet-directive-removed");
                    }
                }
            }

            PlansByOwner[nextPlan.OwnerEntityId] = nextPlan;
            foreach (KeyValuePair<int, DTIOFleetDirective> pair in nextPlan.Directives)
            {
                DirectivesByDrone[pair.Key] = pair.Value;
                EntityDrone drone = null;
                // Every directive came from this drones list, so the linear search finds its
                // drone.
                for (int index = 0; index < drones.Count; index++)
                {
                    if (drones[index] != null && drones[index].entityId == pair.Key)
                    {
                        drone = drones[index];
                        break;
                    }
                }
                // Non-combat directives push -1 as the combat subject.
                int combatSubject = pair.Value.Family == DTIOFleetTaskFamily.Combat
                    ? pair.Value.SubjectEntityId
                    : -1;
                DTIODroneCombatPolicyRuntime.ApplyFleetCombatDirective(drone, combatSubject);
                DTIODroneTacticalContextRuntime.PublishFleetDirective(drone, pair.Value);
            }
        }

        private static string DescribeDirectives(Dictionary<int, DTIOFleetDirective> directives)
        {
            if (directives == null || directives.Count == 0) return "none";
            var ids = new List<int>(directives.Keys);
            ids.Sort();
            var parts = new List<string>(ids.Count);
            for (int index = 0; index < ids.Count; index++)
            {
                DTIOFleetDirective directive = directives[ids[index]];
                parts.Add(
                    directive.DroneEntityId.ToString(CultureInfo.InvariantCulture) + ":" +
                    directive.Family +
                    (directive.SubjectEntityId > 0
                        ? "@" + directive.SubjectEntityId.ToString(CultureInfo.InvariantCulture) + "/" +
                          directive.CombatReadiness +
                          (directive.RouteProofId > 0
                              ? "/AIR#" + directive.RouteProofId.ToString(CultureInfo.InvariantCulture)
                              : string.Empty)
                        : directive.Family == DTIOFleetTaskFamily.Raid && directive.SubjectEntityId >= 0
                            ? "@volume-" + directive.SubjectEntityId.ToString(CultureInfo.InvariantCulture) +
                              "/" + directive.CombatReadiness
                            : string.Empty));
            }
            return string.Join(",", parts.ToArray());
        }

        /// <summary>
        /// Prunes expired backoffs, then removes the plans and indexed directives of every owner
        /// not seen this pass.
        /// </summary>
        private static void PruneMissingOwners()
        {
            PruneCombatRouteBackoff();
            StaleOwnerIds.Clear();
            // Stale ids are gathered first because removing from a dictionary while enumerating
            // its keys would throw.
            foreach (int ownerId in PlansByOwner.Keys)
            {
                if (!SeenOwnerIds.Contains(ownerId)) StaleOwnerIds.Add(ownerId);
            }
            for (int index = 0; index < StaleOwnerIds.Count; index++)
            {
                foreach (int droneEntityId in PlansByOwner[StaleOwnerIds[index]].Directives.Keys)
                    DirectivesByDrone.Remove(droneEntityId);
                PlansByOwner.Remove(StaleOwnerIds[index]);
            }
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }

        /// <summary>
        /// Resets this coordinator's state and the pursuit, executor and aim runtimes. Handlers
        /// stay registered, and the zeroed timers make the first update in the next world plan at
        /// once.
        /// </summary>
        private static void Clear()
        {
            DronesByOwner.Clear();
            PlansByOwner.Clear();
            DirectivesByDrone.Clear();
            HostileBuffer.Clear();
            CandidateBuffer.Clear();
            NoCombatCandidates.Clear();
            AssignedSubjects.Clear();
            StaleOwnerIds.Clear();
            SeenOwnerIds.Clear();
            CombatRouteBackoff.Clear();
            DirectAssaultBackoff.Clear();
            activeCaptureDecisionId = 0L;
            ReusableCaptureSnapshot.Drones.Clear();
            CaptureDronePool.Clear();
            DTIOFleetPursuitPlanner.Clear();
            DTIODronePursuitExecutor.Clear();
            DTIODroneAimSolutionRuntime.Clear();
            nextUpdateAt = 0f;
            nextSummaryAt = 0f;
        }
        /// <summary>
        /// True when any drone has the Aggressive policy; a null list counts as none.
        /// </summary>
        private static bool HasAggressiveDrone(List<EntityDrone> drones)
        {
            if (drones == null) return false;
            for (int index = 0; index < drones.Count; index++)
            {
                if (drones[index] != null &&
                    DTIODroneCombatPolicyRuntime.GetPolicy(drones[index]) ==
                        DTIODroneCombatPolicy.Aggressive)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Immutable view of one evaluated contact, compared by IsBetterCandidate; Reason is never
        /// null.
        /// </summary>
        private struct FleetCandidate
        {
            public readonly EntityAlive Target;
            public readonly DTIOFleetCombatReadiness Readiness;
            public readonly int PriorityTier;
            public readonly float DistanceSqr;
            public readonly bool IsContinuation;
            public readonly string Reason;

            public FleetCandidate(
                EntityAlive target,
                DTIOFleetCombatReadiness readiness,
                int priorityTier,
                float distanceSqr,
                bool isContinuation,
                string reason)
            {
                Target = target;
                Readiness = readiness;
                PriorityTier = priorityTier;
                DistanceSqr = distanceSqr;
                IsContinuation = isContinuation;
                Reason = reason ?? string.Empty;
            }
        }

        /// <summary>
        /// Immutable per-drone result of one pass. The public constructors all chain into the
        /// private one, which copies the firing positions array and stores an empty array for null,
        /// so later changes to a caller's array never reach the directive.
        /// </summary>
        private sealed class PendingDirective
        {
            public readonly int DroneEntityId;
            public readonly DTIOFleetTaskFamily Family;
            public readonly int SubjectEntityId;
            public readonly DTIOFleetCombatReadiness CombatReadiness;
            public readonly Vector3 PlayerEndpointWorld;
            public readonly Vector3 FlightEndpointWorld;
            public readonly Vector3 TriggerPointWorld;
            public readonly DTIOAirspaceRouteProof RouteProof;
            public readonly DTIOApprovedFiringPosition[] ApprovedFiringPositions;
            public readonly string Reason;
            public readonly bool RaidRouteTerminalHold;

            public PendingDirective(
                int droneEntityId,
                DTIOFleetTaskFamily family,
                int subjectEntityId,
                DTIOFleetCombatReadiness combatReadiness,
                string reason)
                : this(
                    droneEntityId,
                    family,
                    subjectEntityId,
                    combatReadiness,
                    Vector3.zero,
                    Vector3.zero,
                    Vector3.zero,
                    null,
                    reason)
            {
            }

            public PendingDirective(
                int droneEntityId,
                DTIOFleetTaskFamily family,
                int subjectEntityId,
                DTIOFleetCombatReadiness combatReadiness,
                Vector3 playerEndpointWorld,
                Vector3 flightEndpointWorld,
                Vector3 triggerPointWorld,
                DTIOAirspaceRouteProof routeProof,
                string reason)
                : this(
                    droneEntityId,
                    family,
                    subjectEntityId,
                    combatReadiness,
                    playerEndpointWorld,
                    flightEndpointWorld,
                    triggerPointWorld,
                    routeProof,
                    reason,
                    false,
                    null)
            {
            }

            public PendingDirective(
                int droneEntityId,
                DTIOFleetTaskFamily family,
                int subjectEntityId,
                DTIOFleetCombatReadiness combatReadiness,
                Vector3 playerEndpointWorld,
                Vector3 flightEndpointWorld,
                Vector3 triggerPointWorld,
                DTIOAirspaceRouteProof routeProof,
                string reason,
                bool raidRouteTerminalHold)
                : this(
                    droneEntityId,
                    family,
                    subjectEntityId,
                    combatReadiness,
                    playerEndpointWorld,
                    flightEndpointWorld,
                    triggerPointWorld,
                    routeProof,
                    reason,
                    raidRouteTerminalHold,
                    null)
            {
            }

            public PendingDirective(
                int droneEntityId,
                DTIOFleetTaskFamily family,
                int subjectEntityId,
                DTIOFleetCombatReadiness combatReadiness,
                Vector3 playerEndpointWorld,
                Vector3 flightEndpointWorld,
                Vector3 triggerPointWorld,
                DTIOAirspaceRouteProof routeProof,
                string reason,
                DTIOApprovedFiringPosition[] approvedFiringPositions)
                : this(
                    droneEntityId,
                    family,
                    subjectEntityId,
                    combatReadiness,
                    playerEndpointWorld,
                    flightEndpointWorld,
                    triggerPointWorld,
                    routeProof,
                    reason,
                    false,
                    approvedFiringPositions)
            {
            }

            private PendingDirective(
                int droneEntityId,
                DTIOFleetTaskFamily family,
                int subjectEntityId,
                DTIOFleetCombatReadiness combatReadiness,
                Vector3 playerEndpointWorld,
                Vector3 flightEndpointWorld,
                Vector3 triggerPointWorld,
                DTIOAirspaceRouteProof routeProof,
                string reason,
                bool raidRouteTerminalHold,
                DTIOApprovedFiringPosition[] approvedFiringPositions)
            {
                DroneEntityId = droneEntityId;
                Family = family;
                SubjectEntityId = subjectEntityId;
                CombatReadiness = combatReadiness;
                PlayerEndpointWorld = playerEndpointWorld;
                FlightEndpointWorld = flightEndpointWorld;
                TriggerPointWorld = triggerPointWorld;
                RouteProof = routeProof;
                // Clone is a shallow copy of the array, so the directive keeps its own array even
                // if the caller reuses theirs.
                ApprovedFiringPositions = approvedFiringPositions != null
                    ? (DTIOApprovedFiringPosition[])approvedFiringPositions.Clone()
                    : new DTIOApprovedFiringPosition[0];
                Reason = reason ?? string.Empty;
                RaidRouteTerminalHold = raidRouteTerminalHold;
            }
        }
        /// <summary>
        /// Endpoints of the single raid candidate shared by every raid drone of an owner in one
        /// pass.
        /// </summary>
        private sealed class RaidPlan
        {
            public readonly DTIOAggressiveRaidCandidate Candidate;
            public readonly Vector3 PlayerEndpointWorld;
            public readonly Vector3 FlightEndpointWorld;
            public readonly Vector3 TriggerPointWorld;
            public readonly string Diagnostics;

            public RaidPlan(
                DTIOAggressiveRaidCandidate candidate,
                Vector3 playerEndpointWorld,
                Vector3 flightEndpointWorld,
                Vector3 triggerPointWorld,
                string diagnostics)
            {
                Candidate = candidate;
                PlayerEndpointWorld = playerEndpointWorld;
                FlightEndpointWorld = flightEndpointWorld;
                TriggerPointWorld = triggerPointWorld;
                Diagnostics = diagnostics ?? string.Empty;
            }
        }

        /// <summary>
        /// Published form of one owner's plan. It turns pending directives into directives keyed by
        /// drone id and stamps each with the plan revision and its own execution revision.
        /// </summary>
        private sealed class OwnerPlan
        {
            public readonly int OwnerEntityId;
            public readonly long Revision;
            public readonly Dictionary<int, DTIOFleetDirective> Directives;

            public OwnerPlan(
                int ownerEntityId,
                long revision,
                List<PendingDirective> pending,
                OwnerPlan previousPlan)
            {
                OwnerEntityId = ownerEntityId;
                Revision = revision;
                Directives = new Dictionary<int, DTIOFleetDirective>(pending.Count);
                for (int index = 0; index < pending.Count; index++)
                {
                    PendingDirective item = pending[index];
                    long executionRevision = ResolveExecutionRevision(
                        ownerEntityId,
                        item,
                        previousPlan);
                    Directives[item.DroneEntityId] = new DTIOFleetDirective(
                        ownerEntityId,
                        item.DroneEntityId,
                        item.Family,
                        item.SubjectEntityId,
                        item.CombatReadiness,
                        item.PlayerEndpointWorld,
                        item.FlightEndpointWorld,
                        item.TriggerPointWorld,
                        executionRevision,
                        revision,
                        item.RouteProof,
                        item.Reason,
                        item.ApprovedFiringPositions);
                }
            }

            /// <summary>
            /// Per-drone revision: 1 for a drone absent from the previous plan, plus one when
            /// family or subject changed, otherwise unchanged. For example, Combat@900 at revision
            /// 3 going from Pending to Ready stays 3, while a switch to Combat@901 gives 4.
            /// </summary>
            private static long ResolveExecutionRevision(
                int ownerEntityId,
                PendingDirective item,
                OwnerPlan previousPlan)
            {
                DTIOFleetDirective previous;
                if (previousPlan == null ||
                    !previousPlan.Directives.TryGetValue(item.DroneEntityId, out previous))
                {
                    return 1L;
                }
                if (previous.OwnerEntityId != ownerEntityId ||
                    previous.DroneEntityId != item.DroneEntityId ||
                    previous.Family != item.Family ||
                    previous.SubjectEntityId != item.SubjectEntityId)
                {
                    return previous.Revision + 1L;
                }
                return previous.Revision;
            }

            /// <summary>
            /// Returns the previous combat target for continuation scoring, or -1 for a missing or
            /// non-combat directive.
            /// </summary>
            public int GetSubjectForDrone(int droneEntityId)
            {
                DTIOFleetDirective directive;
                if (!Directives.TryGetValue(droneEntityId, out directive) ||
                    directive.Family != DTIOFleetTaskFamily.Combat)
                {
                    return -1;
                }
                return directive.SubjectEntityId;
            }
        }
    }
}
