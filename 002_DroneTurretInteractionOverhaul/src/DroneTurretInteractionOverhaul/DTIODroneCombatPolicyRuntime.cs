/*
 * Stores each drone's combat policy (Normal, Aggressive or Silent) in the drone item's metadata,
 * and decides on the server which enemy a drone may target under that policy. Clients send policy
 * changes in a request net package. The server checks ownership and an authority revision, records
 * each operation id so a repeat gets the same answer, and publishes the outcome through
 * PolicyResultReceived. Target choice defers first to the fleet coordinator's directives, and only
 * Normal drones fall back to their own priority targets and a nearest-enemy scan. A throttled
 * game-update loop drives Aggressive drones through immediate fire, raid navigation and loot
 * suspension, and shutdown events clear all per-drone state.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using LogLibrary;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneCombatPolicyRuntime
    {
        /// <summary>
        /// The policy is stored under this key on the drone's ItemValue as the enum's byte value
        /// widened to int. GetPolicy reads it back, and ApplyPolicyIntentOnServer is the only
        /// writer here.
        /// </summary>
        public const string MetadataKey = "DTIODroneCombatPolicy";
        public const string RevisionMetadataKey = "DTIODroneCombatPolicyRevision";
        /// <summary>
        /// Preferred slot ids for the request and result packages in NetPackageManager's mapping
        /// table. TryManualAddPackageMapping uses one only when it lies inside the table and its
        /// slot is empty; otherwise it takes the highest free slot.
        /// </summary>
        public const int PreferredPackageId = 32065;
        public const int PreferredResultPackageId = 32066;
        public const string EvidenceSession = "DTIO-DRONE-COMBAT-POLICY-1.1.18-20260716";
        /// <summary>
        /// Keys under which EnsureKnownPackageType adds the two package types to
        /// NetPackageManager.knownPackageTypes. It adds each key once and never replaces it.
        /// </summary>
        private const string RequestPackageTypeName = "NetPackageDTIODroneCombatPolicyRequest";
        private const string ResultPackageTypeName = "NetPackageDTIODroneCombatPolicyResult";
        /// <summary>
        /// Session tags written at the start of the throttled diagnostic log lines, so
        /// sleeper-waking, AI-snapshot and raid entries can be filtered apart in the combat log.
        /// </summary>
        public const string AggressivePriorityEvidenceSession = "DTIO-DRONE-AGGRESSIVE-OWNER-RADAR-20260719";
        public const string AIDiagnosticsSession = "DTIO-DRONE-AI-FORENSICS-1.1.30-20260719";
        public const string AggressiveRaidEvidenceSession = "DTIO-DRONE-AGGRESSIVE-RAID-1.1.44-20260721";
        /// <summary>
        /// Minimum seconds between two passes of OnGameUpdate. At 0.25 the Aggressive loop runs at
        /// most four times per second, whatever the frame rate.
        /// </summary>
        private const float AggressiveUpdateInterval = 0.25f;
        /// <summary>
        /// One throttle period, in seconds, shared by the AI snapshot log, the per-drone pursuit
        /// log and the per-drone raid log. Each keeps its own next-allowed time.
        /// </summary>
        private const float AIDiagnosticsInterval = 2f;
        /// <summary>
        /// Radius around the owner passed to the sleeper trigger authority once a raid reaches its
        /// waypoint.
        /// </summary>
        public const float AggressiveRadarRangeFromOwner = 50f;
        public const float AggressiveCombatRadarRangeFromOwner = 60f;
        /// <summary>
        /// Flight speed handed to the pursuit executor for both direct combat and direct raid
        /// navigation.
        /// </summary>
        private const float AggressivePursuitFlightSpeed = 5f;
        /// <summary>
        /// Most completed policy operations kept for replay. RememberPolicyOperation evicts the
        /// oldest entries once the order queue grows past this count.
        /// </summary>
        private const int CompletedPolicyOperationCapacity = 256;
        /// <summary>
        /// Entity ids of Aggressive drones whose last auto-loot scan found nothing.
        /// NotifyAutoLootScanResult maintains the set. A policy change away from Aggressive, a
        /// fired raid trigger, pruning of unloaded drones and shutdown remove entries.
        /// </summary>
        private static readonly HashSet<int> AggressiveTriggerReadyDrones = new HashSet<int>();
        private static readonly List<DTIOApprovedCandidateSelectionFact> ApprovedCandidateSelectionBuffer = new List<DTIOApprovedCandidateSelectionFact>(8);
        /// <summary>
        /// Last fleet combat subject per Aggressive drone, written by ApplyFleetCombatDirective. In
        /// this file only the AI snapshot reads it, as the measured target when the drone has no
        /// attack target of its own.
        /// </summary>
        private static readonly Dictionary<int, int> AggressivePriorityTargetByDrone = new Dictionary<int, int>();
        /// <summary>
        /// Per-drone Time.time before which the pursuit log line is suppressed, so each drone logs
        /// it at most once per diagnostics interval.
        /// </summary>
        private static readonly Dictionary<int, float> NextAggressivePursuitEvidenceAt = new Dictionary<int, float>();
        private static readonly Dictionary<int, float> NextAggressiveRaidEvidenceAt = new Dictionary<int, float>();
        /// <summary>
        /// Reused scratch list. PruneAggressivePolicyState collects ids into it while enumerating
        /// the HashSet and removes them afterwards, because a HashSet cannot be modified inside its
        /// own foreach.
        /// </summary>
        private static readonly List<int> StaleAggressiveDroneIds = new List<int>();
        /// <summary>
        /// One lock guards both CompletedPolicyOperations and CompletedPolicyOperationOrder, so the
        /// dictionary and its FIFO order queue always change together. The other static collections
        /// are not covered by this lock.
        /// </summary>
        private static readonly object CompletedPolicyOperationSync = new object();
        /// <summary>
        /// Completed operations keyed by operation id. A repeated request with the same id and
        /// parameters gets the stored result instead of being applied a second time.
        /// </summary>
        private static readonly Dictionary<Guid, PolicyOperationRecord> CompletedPolicyOperations =
            new Dictionary<Guid, PolicyOperationRecord>();
        /// <summary>
        /// Keys of CompletedPolicyOperations in insertion order. Dequeuing gives the oldest entry
        /// to evict when capacity is exceeded.
        /// </summary>
        private static readonly Queue<Guid> CompletedPolicyOperationOrder =
            new Queue<Guid>();
        /// <summary>
        /// Register uses this flag so handlers are attached only once. The two package flags cache
        /// a successful registration of the request and result packages, so later checks return at
        /// once.
        /// </summary>
        private static bool registered;
        private static bool registeredNetPackage;
        private static bool registeredResultNetPackage;

        /// <summary>
        /// Snapshot of one completed policy operation. The four request parameters tell a true
        /// replay from an operation-id collision, and Result is the answer handed back on replay.
        /// </summary>
        private sealed class PolicyOperationRecord
        {
            internal readonly int PlayerEntityId;
            internal readonly int DroneEntityId;
            internal readonly DTIODroneCombatPolicy Policy;
            internal readonly long ExpectedAuthorityRevision;
            internal readonly DTIOOperationPanelResult Result;

            internal PolicyOperationRecord(int playerEntityId,
                                           int droneEntityId,
                                           DTIODroneCombatPolicy policy,
                                           long expectedAuthorityRevision,
                                           DTIOOperationPanelResult result)
            {
                PlayerEntityId = playerEntityId;
                DroneEntityId = droneEntityId;
                Policy = policy;
                ExpectedAuthorityRevision = expectedAuthorityRevision;
                Result = result;
            }
        }
        /// <summary>
        /// Time.time thresholds for the next update pass and the next AI snapshot. The value zero,
        /// set again on shutdown, lets the first frame afterwards run at once.
        /// </summary>
        private static float nextAggressiveUpdateAt;
        private static float nextAIDiagnosticsAt;

        /// <summary>
        /// Raised by PublishPolicyResult, and only for results with a non-empty operation id.
        /// Handler exceptions are caught and logged there, so a failing subscriber does not break
        /// the caller.
        /// </summary>
        public static event Action<DTIOOperationPanelResult> PolicyResultReceived;

        /// <summary>
        /// Startup that runs only once. The first call marks itself registered, tries to register
        /// both net packages and hooks game update and both shutdown events; later calls return at
        /// once. A failed package registration does not stop the handlers from being attached, and
        /// the request paths try registration again on demand.
        /// </summary>
        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            EnsureNetPackageRegistered();
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Combat("registered", "packageRegistered=" + registeredNetPackage.ToString());
        }

        public static DTIODroneCombatPolicy GetPolicy(EntityDrone drone)
        {
            // A null drone reads as Normal. AllowsCombat therefore treats a missing drone as
            // allowed to fight, while the server apply path rejects it separately as an invalid
            // target.
            return drone == null ? DTIODroneCombatPolicy.Normal : GetPolicy(drone.OriginalItemValue);
        }

        /// <summary>
        /// Reads the policy from item metadata. A null item, a missing key or a value that is not
        /// Normal, Aggressive or Silent all fall back to Normal. Only the low byte of the stored
        /// int is kept before the selectable check, matching how the writer stores it.
        /// </summary>
        public static DTIODroneCombatPolicy GetPolicy(ItemValue itemValue)
        {
            int value;
            if (itemValue != null && itemValue.TryGetMetadata(MetadataKey, out value))
            {
                DTIODroneCombatPolicy policy = (DTIODroneCombatPolicy)(byte)value;
                if (IsSelectablePolicy(policy))
                {
                    return policy;
                }
            }

            return DTIODroneCombatPolicy.Normal;
        }

        /// <summary>
        /// The revision comes from the operation panel authority runtime. ApplyPolicyIntentOnServer
        /// compares it with the revision a request expected, and advances it only when the policy
        /// value really changes.
        /// </summary>
        public static long GetAuthorityRevision(EntityDrone drone)
        {
            return DTIOOperationPanelAuthorityRuntime.GetRevision(drone);
        }

        // Compatibilité pour les tests synthétiques et le fallback local sans entité.
        public static long GetAuthorityRevision(ItemValue itemValue)
        {
            return DTIOOperationPanelAuthorityRuntime.GetRevision(itemValue);
        }

        /// <summary>
        /// Only Silent forbids combat. Normal, Aggressive and any unreadable metadata, which falls
        /// back to Normal, all allow it.
        /// </summary>
        public static bool AllowsCombat(EntityDrone drone)
        {
            return GetPolicy(drone) != DTIODroneCombatPolicy.Silent;
        }

        /// <summary>
        /// Request path without an operation id. It rejects null arguments, unselectable policies
        /// and drones the player does not own before anything is sent. On a server or without a
        /// connection manager it applies the change directly. On a client it sends a request
        /// package and returns true once it is sent, so true means sent, not applied.
        /// </summary>
        public static bool RequestPolicy(EntityDrone drone, EntityPlayer player, DTIODroneCombatPolicy policy)
        {
            if (drone == null || player == null || !IsSelectablePolicy(policy) || !drone.belongsToPlayerId(player.entityId))
            {
                return false;
            }

            // A null ConnectionManager is treated as local play, so the change is applied
            // in-process just as on a server.
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || connectionManager.IsServer)
            {
                return ApplyPolicyOnServer(drone.entityId, player.entityId, policy, "local-request");
            }

            // NetPackageManager can build the package only after the type has a mapping id. If
            // registration still fails, nothing is sent and the caller gets false.
            if (!EnsureNetPackageRegistered())
            {
                return false;
            }

            NetPackageDTIODroneCombatPolicyRequest package = NetPackageManager
                .GetPackage<NetPackageDTIODroneCombatPolicyRequest>()
                .Setup(drone.entityId, policy);
            connectionManager.SendToServer(package, false);
            DTIOLog.Combat(
                "request-sent",
                "player=" + player.entityId.ToString() +
                " drone=" + drone.entityId.ToString() +
                " policy=" + policy.ToString());
            return true;
        }

        /// <summary>
        /// Request path used by the operation panel. The intent must be valid, carry a
        /// SetCombatPolicy payload and name this drone and this player as target and owner, and the
        /// player must still own the drone. Locally the result is computed and published at once.
        /// On a client the intent is forwarded with its operation id and expected revision, and the
        /// result arrives later through the result package.
        /// </summary>
        public static bool RequestPolicy(EntityDrone drone, EntityPlayer player, DTIOOperationPanelIntent intent)
        {
            var payload = intent == null
                ? null
                : intent.Payload as DTIOSetCombatPolicyPayload;
            if (drone == null ||
                player == null ||
                intent == null ||
                !intent.IsValid ||
                payload == null ||
                intent.CommandType != DTIOOperationPanelCommandType.SetCombatPolicy ||
                intent.TargetEntityId != drone.entityId ||
                intent.OwnerEntityId != player.entityId ||
                !drone.belongsToPlayerId(player.entityId))
            {
                return false;
            }

            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || connectionManager.IsServer)
            {
                // Returns true even when the server logic rejected the change. The panel learns
                // about a rejection only through the published result.
                PublishPolicyResult(ApplyPolicyIntentOnServer(
                    drone.entityId,
                    player.entityId,
                    payload.Policy,
                    intent.ExpectedAuthorityRevision,
                    intent.OperationId,
                    intent.BatchId,
                    "panel-local-request"));
                return true;
            }

            if (!EnsureNetPackageRegistered())
            {
                return false;
            }
            NetPackageDTIODroneCombatPolicyRequest package = NetPackageManager
                .GetPackage<NetPackageDTIODroneCombatPolicyRequest>()
                .Setup(intent, payload.Policy);
            connectionManager.SendToServer(package, false);
            DTIOLog.Combat(
                "panel-request-sent",
                "player=" + player.entityId.ToString() +
                " drone=" + drone.entityId.ToString() +
                " policy=" + payload.Policy.ToString() +
                " operation=" + intent.OperationId.ToString() +
                " expectedRevision=" + intent.ExpectedAuthorityRevision.ToString());
            return true;
        }

        /// <summary>
        /// Applies a change without a panel revision. It reads the current revision and passes it
        /// as the expected one, so the stale check passes unless the revision moves in between.
        /// Empty operation and batch ids skip the replay lookup and recording, and only the
        /// Accepted flag of the result is returned.
        /// </summary>
        internal static bool ApplyPolicyOnServer(int droneEntityId,
                                                 int playerEntityId,
                                                 DTIODroneCombatPolicy policy,
                                                 string source)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            long currentRevision = GetAuthorityRevision(
                world != null ? world.GetEntity(droneEntityId) as EntityDrone : null);
            return ApplyPolicyIntentOnServer(
                droneEntityId,
                playerEntityId,
                policy,
                currentRevision,
                Guid.Empty,
                Guid.Empty,
                source).Accepted;
        }

        /// <summary>
        /// Authoritative policy change. The replay check runs first, so a repeated operation gets
        /// its first answer even if the world has changed since. The other checks run in a fixed
        /// order and the first failure sets the code: not the server, unselectable policy, missing
        /// or unloading drone, wrong owner, then stale revision. Every outcome, accepted or not, is
        /// remembered under its operation id before it is returned.
        /// </summary>
        internal static DTIOOperationPanelResult ApplyPolicyIntentOnServer(
            int droneEntityId,
            int playerEntityId,
            DTIODroneCombatPolicy policy,
            long expectedAuthorityRevision,
            Guid operationId,
            Guid batchId,
            string source)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityDrone drone = world != null ? world.GetEntity(droneEntityId) as EntityDrone : null;
            // Read before any change, so a rejected result reports the revision the client should
            // refresh to. On success it is replaced by the advanced revision.
            long currentRevision = GetAuthorityRevision(drone);

            DTIOOperationPanelResult replay;
            if (TryReplayPolicyOperation(
                    operationId,
                    batchId,
                    playerEntityId,
                    droneEntityId,
                    policy,
                    expectedAuthorityRevision,
                    out replay))
            {
                return replay;
            }

            DTIOOperationPanelResultCode code;
            string reasonKey;
            // Only a live client connection gives ServerError. A null connection manager counts as
            // local authority and goes on to the other checks.
            if (connectionManager != null && !connectionManager.IsServer)
            {
                code = DTIOOperationPanelResultCode.ServerError;
                reasonKey = "dtioTacticalPolicyServerError";
            }
            else if (!IsSelectablePolicy(policy))
            {
                code = DTIOOperationPanelResultCode.Rejected;
                reasonKey = "dtioTacticalPolicyRejected";
            }
            else if (drone == null || drone.IsMarkedForUnload() || drone.OriginalItemValue == null)
            {
                code = DTIOOperationPanelResultCode.InvalidTarget;
                reasonKey = "dtioTacticalPolicyInvalidTarget";
            }
            else if (!drone.belongsToPlayerId(playerEntityId))
            {
                code = DTIOOperationPanelResultCode.NotOwner;
                reasonKey = "dtioTacticalPolicyNotOwner";
            }
            else if (expectedAuthorityRevision < 0L ||
                     expectedAuthorityRevision != currentRevision)
            {
                code = DTIOOperationPanelResultCode.StaleRevision;
                reasonKey = "dtioTacticalPolicyStale";
                if (connectionManager != null && connectionManager.IsServer)
                {
                    drone.SendSyncData((ushort)128);
                }
            }
            else
            {
                // Re-selecting the current policy counts as a confirmation. Metadata, revision and
                // sync change only when the value differs, so confirming twice leaves the revision
                // where it was.
                DTIODroneCombatPolicy previous = GetPolicy(drone);
                bool changed = previous != policy;
                if (changed)
                {
                    // The metadata is written before Advance, so the new revision belongs to the
                    // stored policy, and before SendSyncData, so the synced item carries the new
                    // value.
                    drone.OriginalItemValue.SetMetadata(MetadataKey, (int)(byte)policy);
                    currentRevision = DTIOOperationPanelAuthorityRuntime.Advance(drone);
                    drone.bPlayerStatsChanged = true;
                    drone.SendSyncData((ushort)128);
                }

                // These side effects also run when nothing changed. A confirmation therefore
                // re-applies the vanilla attack mode, drops a disallowed target and asks the fleet
                // coordinator to refresh.
                ProjectVanillaAttackMode(drone, policy);
                StopCombatIfDisallowed(drone, policy, "policy-change:" + (source ?? "none"));
                if (policy == DTIODroneCombatPolicy.Aggressive)
                {
                    DTIODroneAutoLootRuntime.InterruptForCombat(drone, "aggressive-policy");
                }
                DTIODroneFleetCoordinatorRuntime.RequestRefresh();

                // Leaving Aggressive, or confirming a non-Aggressive policy, clears the per-drone
                // trigger and priority state. Navigation and pursuit held under Combat are
                // released only when the previous policy really was Aggressive.
                if (policy != DTIODroneCombatPolicy.Aggressive)
                {
                    AggressiveTriggerReadyDrones.Remove(drone.entityId);
                    AggressivePriorityTargetByDrone.Remove(drone.entityId);
                    if (previous == DTIODroneCombatPolicy.Aggressive)
                    {
                        DTIODroneNavigationRuntime.Release(
                            drone,
                            DTIODroneBehaviorOwner.Combat,
                            "policy-exit-aggressive");
                        DTIODronePursuitExecutor.Release(drone, "policy-exit-aggressive");
                    }
                }

                DTIOOperationPanelResultCode resultCode =
                    DTIOOperationPanelResultCode.Accepted;
                string resultKey = changed
                    ? "dtioTacticalPolicyApplied"
                    : "dtioTacticalPolicyConfirmed";
                DTIOLog.Combat(
                    "policy-applied",
                    "player=" + playerEntityId.ToString() +
                    " drone=" + droneEntityId.ToString() +
                    " previous=" + previous.ToString() +
                    " current=" + policy.ToString() +
                    " revision=" + currentRevision.ToString() +
                    " operation=" + operationId.ToString() +
                    " source=" + (source ?? "none") +
                    " synced=" + changed.ToString());
                var accepted = CreatePolicyResult(
                    operationId,
                    batchId,
                    droneEntityId,
                    resultCode,
                    resultKey,
                    currentRevision);
                // The accepted result is stored with the revision the request expected, not the
                // new one. A retry with the same parameters therefore matches the record and
                // replays instead of failing as stale.
                RememberPolicyOperation(
                    operationId,
                    playerEntityId,
                    droneEntityId,
                    policy,
                    expectedAuthorityRevision,
                    accepted);
                return accepted;
            }

            // Rejected outcomes are logged and recorded the same way. A retried rejection with
            // identical parameters replays the rejection instead of being checked again.
            DTIOLog.Combat(
                "request-rejected",
                "player=" + playerEntityId.ToString() +
                " drone=" + droneEntityId.ToString() +
                " policy=" + policy.ToString() +
                " expectedRevision=" + expectedAuthorityRevision.ToString() +
                " currentRevision=" + currentRevision.ToString() +
                " operation=" + operationId.ToString() +
                " result=" + code.ToString() +
                " source=" + (source ?? "none"));
            var result = CreatePolicyResult(
                operationId,
                batchId,
                droneEntityId,
                code,
                reasonKey,
                currentRevision);
            RememberPolicyOperation(
                operationId,
                playerEntityId,
                droneEntityId,
                policy,
                expectedAuthorityRevision,
                result);
            return result;
        }

        /// <summary>
        /// Server-side target choice for weapon code, in this order: a fleet combat directive, then
        /// any other fleet directive (which blocks selection), then Aggressive (which never picks
        /// for itself). Only Normal reaches the priority target and the nearest-enemy scan. Silent,
        /// a client, a missing weapon or missing sensors give null.
        /// </summary>
        public static EntityAlive FindTarget(EntityDrone drone, DroneWeapons.Weapon weapon)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || !connectionManager.IsServer || drone == null || weapon == null || drone.sensors == null)
            {
                return null;
            }

            DTIODroneCombatPolicy policy = GetPolicy(drone);
            if (policy == DTIODroneCombatPolicy.Silent)
            {
                return null;
            }

            EntityAlive executionTarget;
            DTIOFleetCombatReadiness executionReadiness;
            if (DTIODroneFleetCoordinatorRuntime.TryGetCombatDirective(
                    drone,
                    out executionTarget,
                    out executionReadiness))
            {
                // With a combat directive the drone never falls back to its own search. A
                // directive that is not Ready, or names a target this policy cannot accept, gives
                // null for this call.
                if (executionReadiness != DTIOFleetCombatReadiness.Ready ||
                    !CanAcceptFleetExecutionTarget(drone, weapon, executionTarget, policy))
                {
                    return null;
                }

                // The sleeping target is woken only when the gun would fire right now.
                // WakeSleepingTargetForAggressive itself also does nothing unless the policy is
                // Aggressive.
                if (DTIODroneGunRuntime.PermitsFireNow(
                        drone,
                        weapon,
                        executionTarget))
                {
                    WakeSleepingTargetForAggressive(
                        drone,
                        executionTarget,
                        policy,
                        "fleet-fire-ready");
                }
                return executionTarget;
            }

            DTIOFleetDirective owningDirective;
            if (DTIODroneFleetCoordinatorRuntime.TryGetDirective(
                    drone,
                    out owningDirective))
            {
                // Un ordre FleetCoordinator possède toutes les familles de navigation.
                // L’acquisition manuelle concurrente extrayait une entité vivante d’une porte ou
                // d'un portail, puis réémettait sa volonté par le parcours direct ; l’arrivée proche
                // de la porte devenait ainsi une interception de la cible hors du portail. Sans
                // CombatIntent exclusif, cette courte fenêtre reste conditionnelle et défensive.
                return null;
            }

            if (policy == DTIODroneCombatPolicy.Aggressive)
            {
                // Aucun ordre structuré ne possède cette volonté : le radar direct ne choisit
                // pas de cible agressive.
                return null;
            }

            // Priority order is the drone's attack target, then its revenge target, then the
            // owner's revenge target. A priority target that passes CanAcquireTarget wins even
            // when another enemy is closer.
            EntityAlive priorityTarget = FindPriorityTarget(drone, policy);
            if (CanAcquireTarget(drone, weapon, priorityTarget, policy))
            {
                if (policy != DTIODroneCombatPolicy.Aggressive ||
                    DTIODroneGunRuntime.PermitsFireNow(drone, weapon, priorityTarget))
                {
                    WakeSleepingTargetForAggressive(
                        drone,
                        priorityTarget,
                        policy,
                        "priority-target");
                }
                return priorityTarget;
            }

            World world = GameManager.Instance != null
                ? GameManager.Instance.World
                : null;
            if (world == null)
            {
                return null;
            }

            // The scan radius is the acquisition range, already clamped between 0.1 and the weapon
            // range by ResolveTargetAcquisitionRange.
            float radarRange = ResolveTargetAcquisitionRange(drone, weapon);
            float bestDistanceSqr = float.MaxValue;
            EntityAlive best = null;
            // The scan uses the drone sensors' entitiesInRange list as its buffer and clears it
            // first. After this call that list holds this query's players, zombies, animals and
            // bandits.
            List<Entity> buffer = drone.sensors.entitiesInRange;
            buffer.Clear();
            world.GetEntitiesAround(EntityFlags.Player | EntityFlags.Zombie | EntityFlags.Animal | EntityFlags.Bandit, drone.position, radarRange, buffer);
            for (int i = 0; i < buffer.Count; i++)
            {
                EntityAlive candidate = buffer[i] as EntityAlive;
                if (!CanAcquireTarget(drone, weapon, candidate, policy))
                {
                    continue;
                }

                // Squared distances to the chest point are compared. The strict less-than keeps
                // the earlier of two equally near candidates in buffer order.
                float distance = (candidate.getChestPosition() - drone.position).sqrMagnitude;
                if (distance < bestDistanceSqr)
                {
                    bestDistanceSqr = distance;
                    best = candidate;
                }
            }

            if (best != null)
            {
                WakeSleepingTargetForAggressive(drone, best, policy, "range-scan");
            }

            return best;
        }

        // Agressif fusionne le butin et le combat : les loots utiles restent les
        // objectifs pendant une cible lointaine ; cette règle ne s’applique donc
        // plus à la fréquence de scan du loot avant l’interception du PathV2.
        public static bool HasAggressiveCombatPriority(EntityDrone drone)
        {
            // True only for an Aggressive drone that has an active combat door action or a combat
            // intent held by the fleet coordinator. Any other policy, or a null drone, gives
            // false. The AI snapshot logs this value as panelPriority.
            if (drone == null ||
                GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive)
            {
                return false;
            }

            if (DTIODroneDoorTraversalRuntime.HasActiveCombatDoorAction(drone))
            {
                return true;
            }

            // Une intention persistée qui cycle doit continuer à concourir avec le butin.
            // Elle ne devient contrainte que lorsque le coordinateur a validé une Ready ;
            // sa phase Exchanging conserve alors ce véhicule hostile à l’écart du loot.
            if (DTIODroneFleetCoordinatorRuntime.HasCombatIntent(drone))
            {
                return true;
            }

            // Un fallback radar local n’est pas une intention autoritaire ; il ne bloque jamais
            // précipitamment le loot pendant l’attente d’un AirspaceRoute Ready.
            return false;
        }

        public static bool ShouldSuspendLootForAggressiveScan(EntityDrone drone)
        {
            // Same conditions as HasAggressiveCombatPriority. UpdateAggressivePriority calls it
            // after the immediate-fire and raid checks and interrupts auto-loot when it returns
            // true.
            if (drone == null ||
                GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive)
            {
                return false;
            }

            // Même un intent désormais contraint dans Approaching ne coupe jamais un loot.
            // Le véhicule se rapproche pour acquérir la portée de tir ; dès que son
            // AirspaceRoute et donc son AimSolution sont valides, DTIOFleetCombatReadiness
            // devient Ready et TryAcquireFleetCombatTarget préempte le butin.
            if (DTIODroneDoorTraversalRuntime.HasActiveCombatDoorAction(drone))
            {
                return true;
            }

            if (DTIODroneFleetCoordinatorRuntime.HasCombatIntent(drone))
            {
                return true;
            }

            // La suspension du butin n’attend plus PathV2 ; le CombatIntent contraint seul
            // décide pendant son approche. Une réservation de transition ne bloque pas non plus
            // le scan de maintien : si elle échoue, le loot demeure normal jusqu’à la visibilité.
            return false;
        }

        public static bool CanContinueAggressiveTarget(EntityDrone drone,
                                                       EntityAlive target)
        {
            // The drone must be Aggressive and the target an allowed enemy. A door action aimed at
            // this exact target keeps it without the radar check. Otherwise the primary combat
            // weapon must exist and the target must pass CanAcceptAggressiveRadarTarget.
            if (drone == null ||
                target == null ||
                GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive ||
                !IsTargetAllowedForPolicy(drone, target))
            {
                return false;
            }

            if (DTIODroneDoorTraversalRuntime
                    .HasActiveCombatDoorAction(drone, target.entityId))
            {
                return true;
            }

            DroneWeapons.Weapon weapon = DTIODroneGunRuntime
                .GetPrimaryCombatWeapon(drone);
            return weapon != null &&
                   CanAcceptAggressiveRadarTarget(drone, weapon, target);
        }

        public static bool TryApplyAggressivePursuit(EntityDrone drone,
                                                     DroneWeapons.Weapon weapon,
                                                     EntityAlive target)
        {
            DTIODroneFireCorridorResult currentCorridor;
            // Evaluates the fire corridor here and passes on both the flag and the result. When
            // the evaluation fails, the other overload gets false and whatever corridor value the
            // call produced.
            bool corridorEvaluated = DTIODroneGunRuntime.TryEvaluateFireCorridor(
                drone,
                weapon,
                target,
                out currentCorridor);
            return TryApplyAggressivePursuit(
                drone,
                weapon,
                target,
                corridorEvaluated,
                currentCorridor);
        }

        internal static bool TryApplyAggressivePursuit(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            bool corridorEvaluated,
            DTIODroneFireCorridorResult currentCorridor)
        {
            // Return meaning: true means combat keeps this drone this tick (a door yield, a
            // directive still waiting for readiness, or navigation not rejected). False lets the
            // caller give the drone to another behaviour. Null inputs and targets that can no
            // longer be continued give false first.
            if (drone == null ||
                weapon == null ||
                target == null ||
                !CanContinueAggressiveTarget(drone, target))
            {
                return false;
            }

            bool shouldYield;
            string doorGateReason;
            // A door in the way is handled before any flight. If the door logic asks to yield, the
            // drone keeps its combat claim but does not move this tick.
            if (DTIODroneGunRuntime.TryPrioritizeDoorBeforeFire(
                    drone,
                    weapon,
                    target,
                    out shouldYield,
                    out doorGateReason))
            {
                DTIODroneGunRuntime.LogGunTaskGate(drone, "continue", doorGateReason);
                if (shouldYield)
                {
                    return true;
                }
            }

            string reason;
            // The behaviour coordinator may refuse Combat, for example while another owner holds
            // the drone; then pursuit gives up control for this tick.
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    out reason))
            {
                return false;
            }

            EntityPlayer owner = drone.Owner as EntityPlayer;
            DTIOFleetDirective directive;
            // Only a Combat directive whose subject is this same target allows flight. A missing
            // owner, a different directive family or another subject returns false.
            if (owner == null ||
                !DTIODroneFleetCoordinatorRuntime.TryGetDirective(
                    drone,
                    out directive) ||
                directive.Family != DTIOFleetTaskFamily.Combat ||
                directive.SubjectEntityId != target.entityId)
            {
                // Sans ordre structuré courant, la méthode durable est inactive. Le scan
                // précédent ne peut pas émettre ici une seconde trajectoire Combat.
                return false;
            }

            // A directive that is not yet Ready keeps the target claimed without moving, so
            // nothing else takes the drone while the coordinator finishes.
            if (directive.CombatReadiness != DTIOFleetCombatReadiness.Ready)
            {
                return true;
            }

            // Le FleetCoordinator possède la route aérienne ; le poursuiveur ne la réinvente pas.
            // Il utilise les coordinates, le footprint de sortie, le RouteProofId et les facts
            // Airspace/Firing conservés par la directive. La clairance réelle est revalidée au
            // segment et au trou, mais le RouteProof, la permission Firing et l'AimSolution restent
            // des lignées de décision distinctes jusqu'à leur propre expiration.
            string pursuitReason;
            DTIONavigationExecutionState pursuitState =
                DTIODronePursuitExecutor.ExecuteDirectCombat(
                drone,
                owner,
                target,
                weapon,
                corridorEvaluated,
                currentCorridor,
                AggressivePursuitFlightSpeed,
                out pursuitReason);
            float evidenceAt;
            // Logs at most once per drone every diagnostics interval. The first call for a drone
            // always logs, because no entry exists yet.
            if (!NextAggressivePursuitEvidenceAt.TryGetValue(drone.entityId, out evidenceAt) ||
                Time.time >= evidenceAt)
            {
                NextAggressivePursuitEvidenceAt[drone.entityId] =
                    Time.time + AIDiagnosticsInterval;
                DTIOLog.Combat(
                    "aggressive-pursuit",
                    "session=" + AIDiagnosticsSession +
                    " drone=" + drone.entityId.ToString() +
                    " target=" + target.entityId.ToString() +
                    " state=" + drone.GetState().ToString() +
                    " planner=direct-assault routeProof=" + directive.RouteProofId.ToString() +
                    " topologyRevision=" + directive.TopologyRevision.ToString() +
                    " permissionRevision=" + directive.PermissionRevision.ToString() +
                    " navigation=" + pursuitState.ToString() +
                    " navigationReason=" + pursuitReason +
                    " current=" + drone.position.ToString() +
                    " targetPoint=" + target.getChestPosition().ToString());
            }

            // Only the listed terminal reasons report the blocked assault to the coordinator and
            // release the pursuit. A Blocked state with any other reason keeps the directive and
            // tries again on later ticks.
            if (pursuitState == DTIONavigationExecutionState.Blocked &&
                IsDirectAssaultTerminalBlock(pursuitReason))
            {
                // Le FleetCoordinator ne recevra plus cette même voie d'assaut comme un
                // succès temporel utile. Une autre intention autorisée peut émettre une
                // nouvelle volonté, mais ce drone ne répète pas la route fermée en boucle.
                DTIODroneFleetCoordinatorRuntime.ReportDirectAssaultBlocked(
                    drone,
                    target,
                    pursuitReason);
                DTIODronePursuitExecutor.Release(
                    drone,
                    "direct-assault-terminal-block");
            }

            // Une navigation Rejected ne dégrade jamais la cible en loot : l’intention
            // structurée reste contrainte jusqu’à sa validité propre. Une impossibilité
            // terminale du seul assaut direct peut retirer cette volonté et autoriser
            // la costume Loot sans amputer les autres solutions FleetCoordinator.
            return pursuitState != DTIONavigationExecutionState.Rejected;
        }

        /// <summary>
        /// Ordinal prefix match on the navigation reason. Null or empty reasons are never terminal.
        /// Prefixes ending in a dash cover a whole family, so "direct-door-open-" matches every
        /// reason that begins with it.
        /// </summary>
        private static bool IsDirectAssaultTerminalBlock(string reason)
        {
            // Un jalon vivant peut clore atomiquement le radar au blocage courant. Le stop
            // raw du mouvement n’est donc pas une preuve de terminaison ; les raisons DirectCombat
            // ci-dessous restent les seules causes autorisées à retirer la volonté.
            return !string.IsNullOrEmpty(reason) &&
                   (reason.StartsWith("direct-door-fail-closed", StringComparison.Ordinal) ||
                    reason.StartsWith("direct-door-scan-limit", StringComparison.Ordinal) ||
                    reason.StartsWith("direct-door-revalidation", StringComparison.Ordinal) ||
                    reason.StartsWith("direct-door-open-", StringComparison.Ordinal) ||
                    reason.StartsWith("direct-door-breach-activation", StringComparison.Ordinal) ||
                    reason.StartsWith("target-cavity-door-classified", StringComparison.Ordinal) ||
                    reason.StartsWith("target-cavity-door-open-", StringComparison.Ordinal) ||
                    reason.StartsWith("target-cavity-refresh-rejected", StringComparison.Ordinal) ||
                    reason.StartsWith("direct-combat-no-firing-station", StringComparison.Ordinal) ||
                    reason.StartsWith("direct-combat-liveness-terminal-no-displacement", StringComparison.Ordinal) ||
                    reason.StartsWith("direct-combat-radar-terminal-no-displacement", StringComparison.Ordinal));
        }

        public static void PrepareAggressiveTargetForFire(EntityDrone drone, EntityAlive target)
        {
            // Wakes a sleeping target only for an Aggressive drone. Other policies and null
            // arguments do nothing.
            if (drone != null && target != null &&
                GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive)
            {
                WakeSleepingTargetForAggressive(
                    drone,
                    target,
                    DTIODroneCombatPolicy.Aggressive,
                    "weapon-ready");
            }
        }


        public static bool TryFindImmediateCombatTarget(EntityDrone drone,
                                                       out EntityAlive target)
        {
            // Needs combat to be allowed, follow to be interruptible, a working battery, and a
            // primary weapon with drone ammo, then delegates to FindTarget. The out target is null
            // whenever false is returned.
            target = null;
            EntityAlive attackTarget = drone == null ? null : drone.GetAttackTarget();
            // A drone already in Combat state with a target the fleet coordinator assigned to it
            // may go on even when CanAttack is false. The other requirements still apply.
            bool currentAssignedCombatFacts = drone != null &&
                attackTarget != null &&
                drone.GetState() == EntityDrone.State.Combat &&
                DTIODroneFleetCoordinatorRuntime.IsAssignedCombatSubject(
                    drone,
                    attackTarget);
            if (drone == null ||
                !AllowsCombat(drone) ||
                ((!drone.CanAttack && !currentAssignedCombatFacts) ||
                 !drone.CanInterruptFollow ||
                 !DTIODroneBatteryRuntime.IsOperational(drone)))
            {
                return false;
            }

            DroneWeapons.Weapon weapon = DTIODroneGunRuntime
                .GetPrimaryCombatWeapon(drone);
            if (weapon == null || !DTIODroneGunRuntime.HasDroneAmmo(drone, weapon))
            {
                return false;
            }

            target = FindTarget(drone, weapon);
            return target != null;
        }

        public static void NotifyAutoLootScanResult(EntityDrone drone, bool foundCandidate)
        {
            // When a scan finds loot, or the drone is not Aggressive, the drone leaves the
            // trigger-ready set. Only an Aggressive drone with an empty scan is added, and adding
            // it again has no effect.
            if (drone == null)
            {
                return;
            }

            if (foundCandidate || GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive)
            {
                AggressiveTriggerReadyDrones.Remove(drone.entityId);
                return;
            }

            AggressiveTriggerReadyDrones.Add(drone.entityId);
        }

        public static bool IsTargetAllowedForPolicy(EntityDrone drone, EntityAlive target)
        {
            // The target must be a live, loaded enemy. Silent allows none, Aggressive allows every
            // such enemy, and Normal allows only enemies for which IsThreatTarget holds.
            if (!IsEnemyEntity(target))
            {
                return false;
            }

            DTIODroneCombatPolicy policy = GetPolicy(drone);
            if (policy == DTIODroneCombatPolicy.Silent)
            {
                return false;
            }

            return policy == DTIODroneCombatPolicy.Aggressive || IsThreatTarget(drone, target);
        }

        public static bool TryEvaluateFleetCombatTarget(
            EntityDrone drone,
            EntityAlive target,
            out DTIOFleetCombatReadiness readiness,
            out int priorityTier,
            out float distanceSqr,
            out string reason)
        {
            // The out values start as "not chosen" (no readiness, the largest tier and distance)
            // so every false return leaves them in that state.
            readiness = DTIOFleetCombatReadiness.None;
            priorityTier = int.MaxValue;
            distanceSqr = float.MaxValue;
            reason = "rejected";
            if (drone == null ||
                target == null ||
                !IsTargetAllowedForPolicy(drone, target))
            {
                return false;
            }

            EntityPlayer owner = drone.Owner as EntityPlayer;
            DroneWeapons.Weapon weapon = DTIODroneGunRuntime.GetPrimaryCombatWeapon(drone);
            if (owner == null || weapon == null)
            {
                return false;
            }

            // The distance is measured from the owner, not from the drone. Fleet ranking therefore
            // favours enemies near the player.
            distanceSqr = (target.position - owner.position).sqrMagnitude;
            priorityTier = ResolveFleetTargetPriority(drone, owner, target);
            DTIODroneCombatPolicy policy = GetPolicy(drone);
            // Normal drones go through the defensive predicate. Silent never gets here, because
            // IsTargetAllowedForPolicy already rejected it. Both accepted branches report Ready,
            // and only the reason text says which case was taken.
            if (policy != DTIODroneCombatPolicy.Aggressive)
            {
                bool requiresEntryCorrection;
                if (!CanAcquireDefensiveTarget(
                        drone,
                        weapon,
                        target,
                        policy,
                        out requiresEntryCorrection))
                {
                    return false;
                }

                // Le même prédicat défensif autorise la correction locale quand le drone n’a pas
                // encore la cible sous la main. L’allocation FleetCoordinator reste donc ouverte
                // à l’abordage local ; la routine Combat continue ensuite à émettre une route Air
                // bornée et à en perdre la volonté dès que la tourelle possède le faisceau.
                readiness = DTIOFleetCombatReadiness.Ready;
                reason = requiresEntryCorrection
                    ? "normal-threat-entry-correction"
                    : "normal-threat-direct-fire";
                return true;
            }

            // Aggressive drones are judged by owner radar contact and a vertical band or clear
            // fire corridor, not by the drone's own range.
            if (!CanAcceptAggressiveRadarTarget(drone, weapon, target))
            {
                return false;
            }

            readiness = DTIOFleetCombatReadiness.Ready;
            reason = "aggressive-radar-direct-assault";
            return true;
        }

        private static bool TrySelectApprovedCombatProof(
            EntityDrone drone,
            EntityPlayer owner,
            DTIOFleetDirective directive,
            out DTIOAirspaceRouteProof proof,
            out string reason)
        {
            proof = directive != null ? directive.RouteProof : null;
            reason = "legacy-single-proof";
            if (directive == null || directive.ApprovedFiringPositionCount == 0)
            {
                return proof != null;
            }

            long retainedProofId;
            if (!DTIODronePursuitExecutor.TryGetActiveCombatRouteProofId(
                    drone,
                    directive.SubjectEntityId,
                    out retainedProofId))
            {
                retainedProofId = 0L;
            }

            ApprovedCandidateSelectionBuffer.Clear();
            for (int i = 0; i < directive.ApprovedFiringPositionCount; i++)
            {
                DTIOApprovedFiringPosition candidate =
                    directive.GetApprovedFiringPosition(i);
                bool current = candidate != null &&
                    candidate.RouteProof != null &&
                    DTIOAirspaceRuntime.IsProofCurrent(owner, candidate.RouteProof);
                ApprovedCandidateSelectionBuffer.Add(
                    new DTIOApprovedCandidateSelectionFact
                    {
                        CandidateIndex = candidate != null
                            ? candidate.CandidateIndex
                            : int.MaxValue,
                        RouteProofId = candidate != null
                            ? candidate.RouteProofId
                            : 0L,
                        DistanceSqr = candidate != null && drone != null
                            ? (candidate.FlightEndpointWorld - drone.position).sqrMagnitude
                            : float.MaxValue,
                        IsCurrent = current
                    });
            }

            int selectedIndex = DTIOApprovedCandidateSelector.Select(
                ApprovedCandidateSelectionBuffer,
                retainedProofId);
            if (selectedIndex < 0)
            {
                proof = null;
                reason = "approved-set-exhausted-or-stale";
                return false;
            }

            DTIOApprovedFiringPosition selected =
                directive.GetApprovedFiringPosition(selectedIndex);
            proof = selected.RouteProof;
            reason = selected.RouteProofId == retainedProofId
                ? "retained-current-proof"
                : "nearest-approved-candidate-index-" +
                  selected.CandidateIndex.ToString();
            return true;
        }

        internal static void ApplyFleetCombatDirective(
            EntityDrone drone,
            int targetEntityId)
        {
            if (drone == null)
            {
                return;
            }

            // Only a positive entity id on an Aggressive drone is stored. Zero, a negative id or
            // any other policy removes the drone's entry.
            if (targetEntityId > 0 &&
                GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive)
            {
                AggressivePriorityTargetByDrone[drone.entityId] = targetEntityId;
            }
            else
            {
                AggressivePriorityTargetByDrone.Remove(drone.entityId);
            }
        }

        /// <summary>
        /// Lower tier means higher priority. 0: the owner is attacking or seeking revenge on the
        /// target. 1: the target attacks the owner. 2: the target seeks revenge on the owner. 3:
        /// the drone already engages it. 4: the target engages the drone. 5: anything else. For
        /// example, a zombie chasing the owner scores 1 even if the drone is also attacking it,
        /// because the earlier check wins.
        /// </summary>
        private static int ResolveFleetTargetPriority(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target)
        {
            if (owner.GetAttackTarget() == target || owner.GetRevengeTarget() == target)
            {
                return 0;
            }
            if (target.GetAttackTarget() == owner)
            {
                return 1;
            }
            if (target.GetRevengeTarget() == owner)
            {
                return 2;
            }
            if (drone.GetAttackTarget() == target || drone.GetRevengeTarget() == target)
            {
                return 3;
            }
            if (target.GetAttackTarget() == drone || target.GetRevengeTarget() == drone)
            {
                return 4;
            }
            return 5;
        }

        public static float ResolveTargetAcquisitionRange(EntityDrone drone, DroneWeapons.Weapon weapon)
        {
            // A missing weapon gives the 0.1 floor. A targeting profile on the weapon may request
            // its own range, but the result is clamped into [0.1, weapon.Range]. For example, a
            // request of 80 with a weapon range of 40 gives 40, and a weapon range of 0 gives 0.1.
            if (weapon == null)
            {
                return 0.1f;
            }

            IDTIODroneCombatTargetingProfile profile = weapon as IDTIODroneCombatTargetingProfile;
            float requestedRange = profile != null
                ? profile.GetTargetAcquisitionRange(drone, weapon)
                : weapon.Range;
            return Mathf.Clamp(requestedRange, 0.1f, Mathf.Max(0.1f, weapon.Range));
        }

        /// <summary>
        /// A candidate counts as a threat when the drone or owner has it as revenge target, or when
        /// the candidate's attack or revenge target is the drone or the owner. A drone without an
        /// owner checks only the drone relations.
        /// </summary>
        public static bool IsThreatTarget(EntityDrone drone, EntityAlive candidate)
        {
            if (drone == null || candidate == null)
            {
                return false;
            }

            EntityAlive owner = drone.Owner;
            if (drone.GetRevengeTarget() == candidate ||
                (owner != null && owner.GetRevengeTarget() == candidate))
            {
                return true;
            }

            EntityAlive candidateTarget = candidate.GetAttackTarget();
            if (candidateTarget == drone || (owner != null && candidateTarget == owner))
            {
                return true;
            }

            EntityAlive candidateRevenge = candidate.GetRevengeTarget();
            return candidateRevenge == drone || (owner != null && candidateRevenge == owner);
        }

        public static void ProjectVanillaAttackMode(EntityDrone drone)
        {
            // Public form that reads the stored policy first, so callers can re-apply the vanilla
            // mode after loading without knowing the policy.
            if (drone != null)
            {
                ProjectVanillaAttackMode(drone, GetPolicy(drone));
            }
        }

        public static bool EnsureNetPackageRegistered()
        {
            // Both registrations are always tried, even if the first fails, so a later call can
            // succeed for whichever one is still missing. The result is true only when both are
            // mapped.
            bool requestReady = EnsurePackageRegistered(
                typeof(NetPackageDTIODroneCombatPolicyRequest),
                RequestPackageTypeName,
                PreferredPackageId,
                ref registeredNetPackage);
            bool resultReady = EnsurePackageRegistered(
                typeof(NetPackageDTIODroneCombatPolicyResult),
                ResultPackageTypeName,
                PreferredResultPackageId,
                ref registeredResultNetPackage);
            return requestReady && resultReady;
        }

        internal static void PublishPolicyResult(DTIOOperationPanelResult result)
        {
            // Results without an operation id come from the legacy path and have no panel waiting
            // for them, so they are not published.
            if (result == null || result.OperationId == Guid.Empty)
            {
                return;
            }
            // The handler is copied first, so a subscriber leaving between the null check and the
            // call cannot cause a null invocation.
            Action<DTIOOperationPanelResult> handler = PolicyResultReceived;
            if (handler == null)
            {
                return;
            }
            try { handler(result); }
            catch (Exception error)
            {
                DTIOLog.Combat(
                    "result-handler-failed",
                    "operation=" + result.OperationId.ToString() +
                    " error=" + error.Message);
            }
        }

        private static DTIOOperationPanelResult CreatePolicyResult(
            Guid operationId,
            Guid batchId,
            int droneEntityId,
            DTIOOperationPanelResultCode code,
            string reasonKey,
            long revision)
        {
            // Stamps the result with the given revision and the current UTC tick count. All
            // remaining constructor arguments are fixed literals shared by every policy result.
            var authority = new DTIOOperationPanelAuthorityStamp(
                1,
                true,
                revision,
                0L,
                DateTime.UtcNow.Ticks);
            return new DTIOOperationPanelResult(
                operationId,
                batchId,
                droneEntityId,
                code,
                reasonKey,
                authority,
                "",
                0, "", 0, 0, 0, -1, 0, 0, "");
        }

        /// <summary>
        /// An empty operation id never replays. A stored id whose player, drone, policy and
        /// expected revision all match returns the stored result. A stored id with any differing
        /// parameter counts as a collision: it gets a fresh Rejected result and the stored record
        /// stays. The batch id is not compared.
        /// </summary>
        private static bool TryReplayPolicyOperation(Guid operationId,
                                                     Guid batchId,
                                                     int playerEntityId,
                                                     int droneEntityId,
                                                     DTIODroneCombatPolicy policy,
                                                     long expectedAuthorityRevision,
                                                     out DTIOOperationPanelResult result)
        {
            result = null;
            if (operationId == Guid.Empty) return false;
            PolicyOperationRecord record;
            lock (CompletedPolicyOperationSync)
            {
                if (!CompletedPolicyOperations.TryGetValue(operationId, out record))
                {
                    return false;
                }
                if (record.PlayerEntityId == playerEntityId &&
                    record.DroneEntityId == droneEntityId &&
                    record.Policy == policy &&
                    record.ExpectedAuthorityRevision == expectedAuthorityRevision)
                {
                    result = record.Result;
                    DTIOLog.Combat("operation-replayed",
                        "operation=" + operationId.ToString() +
                        " player=" + playerEntityId.ToString() +
                        " drone=" + droneEntityId.ToString());
                    return true;
                }
            }
            // The collision result is built outside the lock and is not recorded, so the first
            // record under that id still answers later true replays.
            result = CreatePolicyResult(operationId, batchId, droneEntityId,
                DTIOOperationPanelResultCode.Rejected,
                "dtioTacticalPolicyRejected",
                GetAuthorityRevision(
                    GameManager.Instance != null && GameManager.Instance.World != null
                        ? GameManager.Instance.World.GetEntity(droneEntityId) as EntityDrone
                        : null));
            DTIOLog.Combat("operation-collision",
                "operation=" + operationId.ToString() +
                " player=" + playerEntityId.ToString() +
                " drone=" + droneEntityId.ToString());
            return true;
        }

        private static void RememberPolicyOperation(Guid operationId,
                                                    int playerEntityId,
                                                    int droneEntityId,
                                                    DTIODroneCombatPolicy policy,
                                                    long expectedAuthorityRevision,
                                                    DTIOOperationPanelResult result)
        {
            // Empty ids and null results are not stored, and an id already present keeps its first
            // record. After the 257th distinct id is added, the queue holds 257, so the first id
            // is dequeued and removed from the dictionary, bringing the count back to 256.
            if (operationId == Guid.Empty || result == null) return;
            lock (CompletedPolicyOperationSync)
            {
                if (CompletedPolicyOperations.ContainsKey(operationId)) return;
                CompletedPolicyOperations.Add(operationId,
                    new PolicyOperationRecord(playerEntityId, droneEntityId,
                        policy, expectedAuthorityRevision, result));
                CompletedPolicyOperationOrder.Enqueue(operationId);
                while (CompletedPolicyOperationOrder.Count >
                       CompletedPolicyOperationCapacity)
                {
                    CompletedPolicyOperations.Remove(
                        CompletedPolicyOperationOrder.Dequeue());
                }
            }
        }

        private static bool IsSelectablePolicy(DTIODroneCombatPolicy policy)
        {
            // Exactly three policies are accepted. Any other enum value is rejected on requests
            // and read as Normal from metadata.
            return policy == DTIODroneCombatPolicy.Normal ||
                   policy == DTIODroneCombatPolicy.Aggressive ||
                   policy == DTIODroneCombatPolicy.Silent;
        }

        private static void ProjectVanillaAttackMode(EntityDrone drone, DTIODroneCombatPolicy policy)
        {
            // Only Aggressive maps to the vanilla Aggressive mode. Normal and Silent both map to
            // Defensive, and Silent combat is blocked separately by this runtime.
            EntityDrone.AttackMode vanillaMode = policy == DTIODroneCombatPolicy.Aggressive
                ? EntityDrone.AttackMode.Aggressive
                : EntityDrone.AttackMode.Defensive;
            drone.SetAttacKMode(vanillaMode);
        }

        private static void StopCombatIfDisallowed(EntityDrone drone, DTIODroneCombatPolicy policy, string source)
        {
            // A drone running a heal operation keeps its current target and state untouched,
            // whatever the policy.
            if (drone == null || DTIODroneMedicRuntime.IsHealOperationActive(drone))
            {
                return;
            }

            EntityAlive target = drone.GetAttackTarget();
            // Combat must stop under Silent, or when the current target is not allowed for the new
            // policy. For example, a switch from Aggressive to Normal while the drone fights a
            // non-threatening enemy drops that target.
            bool mustStop = policy == DTIODroneCombatPolicy.Silent ||
                            (target != null && !IsTargetAllowedForPolicy(drone, target));
            if (!mustStop && drone.GetState() != EntityDrone.State.Combat)
            {
                return;
            }

            if (!mustStop)
            {
                return;
            }

            // The attack is cleared first, then the target, then the state is moved. A drone
            // ordered to follow returns to Follow, any other order to Idle, and the transition is
            // requested under PlayerCommand.
            DTIODroneGunRuntime.SetActiveAttack(drone, false);
            drone.SetAttackTarget(null, 0);
            EntityDrone.State state = drone.OrderState == EntityDrone.Orders.Follow
                ? EntityDrone.State.Follow
                : EntityDrone.State.Idle;
            DTIODroneBehaviorCoordinator.TryTransitionState(
                drone,
                DTIODroneBehaviorOwner.PlayerCommand,
                state,
                true,
                source);
        }

        private static EntityAlive FindPriorityTarget(EntityDrone drone, DTIODroneCombatPolicy policy)
        {
            // A null target fails IsTargetAllowedForPolicy, because the enemy check rejects it, so
            // each missing candidate simply passes to the next source.
            EntityAlive attackTarget = drone.GetAttackTarget();
            if (IsTargetAllowedForPolicy(drone, attackTarget))
            {
                return attackTarget;
            }

            EntityAlive droneRevenge = drone.GetRevengeTarget();
            if (IsTargetAllowedForPolicy(drone, droneRevenge))
            {
                return droneRevenge;
            }

            EntityAlive owner = drone.Owner;
            EntityAlive ownerRevenge = owner != null ? owner.GetRevengeTarget() : null;
            return IsTargetAllowedForPolicy(drone, ownerRevenge) ? ownerRevenge : null;
        }

        private static bool CanAcquireAggressiveTarget(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive candidate)
        {
            EntityAlive directiveTarget;
            DTIOFleetCombatReadiness readiness;
            // An Aggressive candidate is acceptable only when it is the subject of a Ready fleet
            // combat directive and also passes the radar check. A nearby enemy the coordinator has
            // not assigned is never taken.
            return IsTargetAllowedForPolicy(drone, candidate) &&
                   DTIODroneFleetCoordinatorRuntime.TryGetCombatDirective(
                       drone,
                       out directiveTarget,
                       out readiness) &&
                   readiness == DTIOFleetCombatReadiness.Ready &&
                   directiveTarget != null &&
                   directiveTarget.entityId == candidate.entityId &&
                   CanAcceptAggressiveRadarTarget(drone, weapon, candidate);
        }

        public static bool IsOwnerRadarContact(
            EntityPlayer owner,
            EntityAlive target)
        {
            // Uses 40 as the weapon range when the caller gives none.
            return IsOwnerRadarContact(owner, target, 40f);
        }

        public static bool IsOwnerRadarContact(
            EntityPlayer owner,
            EntityAlive target,
            float weaponRange)
        {
            // Needs an owner and a live enemy. Reachability from the owner within the weapon range
            // is left to the combat activity box runtime.
            if (owner == null ||
                !IsEnemyEntity(target))
            {
                return false;
            }

            return DTIODroneCombatActivityBoxRuntime.IsTargetReachable(
                owner,
                target,
                weaponRange);
        }

        private static bool CanAcceptFleetExecutionTarget(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive candidate,
            DTIODroneCombatPolicy policy)
        {
            // Aggressive execution targets repeat only the policy and radar checks, because the
            // directive itself already names them. Normal goes through the full defensive
            // acquisition.
            if (policy == DTIODroneCombatPolicy.Aggressive)
            {
                return IsTargetAllowedForPolicy(drone, candidate) &&
                       CanAcceptAggressiveRadarTarget(
                           drone,
                           weapon,
                           candidate);
            }

            return CanAcquireTarget(drone, weapon, candidate, policy);
        }

        private static bool CanAcceptAggressiveRadarTarget(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive candidate)
        {
            EntityPlayer owner = drone != null
                ? drone.Owner as EntityPlayer
                : null;
            // A missing owner, weapon or candidate, or a target the owner radar cannot reach,
            // fails first. After that, any one of three checks is enough: the target is within the
            // vertical band around the owner, the fire corridor to its chest is Clear, or the
            // corridor to its head is Clear.
            if (owner == null ||
                weapon == null ||
                candidate == null ||
                !IsOwnerRadarContact(owner, candidate, weapon.Range))
            {
                return false;
            }

            // La benne compte l'intérieur de l'astronef par le contrôleur du véhicule, puis
            // reprend indépendamment la verticalité de la cible. Cette preuve ne remplace pas
            // l'AirspaceRoute sécurisée ; elle ne sert qu’au radar/acquisition.
            if (DTIODroneCombatActivityBoxRuntime.IsWithinTargetVerticalBand(
                    owner,
                    candidate))
            {
                return true;
            }

            DTIODroneFireCorridorResult corridor;
            if (DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                    drone,
                    weapon,
                    candidate,
                    candidate.getChestPosition(),
                    out corridor) &&
                corridor.State == DTIODroneFireCorridorState.Clear)
            {
                return true;
            }

            // The head point is tried only after the chest fails, so a target whose chest is
            // hidden behind cover can still be accepted.
            return DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                       drone,
                       weapon,
                       candidate,
                       candidate.getHeadPosition(),
                       out corridor) &&
                   corridor.State == DTIODroneFireCorridorState.Clear;
        }

        private static bool CanAcquireTarget(EntityDrone drone, DroneWeapons.Weapon weapon, EntityAlive candidate, DTIODroneCombatPolicy policy)
        {
            // Aggressive candidates need a Ready fleet directive. Every other policy goes through
            // the defensive predicate, which itself accepts only Normal.
            if (policy == DTIODroneCombatPolicy.Aggressive)
            {
                return CanAcquireAggressiveTarget(drone, weapon, candidate);
            }

            bool requiresEntryCorrection;
            return CanAcquireDefensiveTarget(
                drone,
                weapon,
                candidate,
                policy,
                out requiresEntryCorrection);
        }

        internal static bool CanFireDefensiveTargetNow(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive candidate)
        {
            // Fire is possible now only when the target is inside weapon range and the fire
            // corridor both evaluates and reports Clear. A failed evaluation counts as blocked.
            if (!DTIODroneGunRuntime.IsTargetWithinWeaponRange(
                    drone,
                    weapon,
                    candidate))
            {
                return false;
            }

            DTIODroneFireCorridorResult corridor;
            return DTIODroneGunRuntime.TryEvaluateFireCorridor(
                       drone,
                       weapon,
                       candidate,
                       out corridor) &&
                   corridor.State == DTIODroneFireCorridorState.Clear;
        }

        private static bool CanAcquireDefensiveTarget(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive candidate,
            DTIODroneCombatPolicy policy,
            out bool requiresEntryCorrection)
        {
            // Only Normal with an allowed target passes. requiresEntryCorrection is false on every
            // rejection and on direct fire, and true only when the drone must first move to gain
            // the target.
            requiresEntryCorrection = false;
            if (policy != DTIODroneCombatPolicy.Normal ||
                !IsTargetAllowedForPolicy(drone, candidate))
            {
                return false;
            }

            float acquisitionRange = ResolveTargetAcquisitionRange(drone, weapon);
            // Squared distances are compared to avoid a square root. With an acquisition range of
            // 20, the limit is 400, so a chest 25 m away (625) is rejected.
            if ((candidate.getChestPosition() - drone.position).sqrMagnitude >
                acquisitionRange * acquisitionRange)
            {
                return false;
            }

            // A weapon with a targeting profile can veto a candidate after the range check.
            IDTIODroneCombatTargetingProfile profile = weapon as IDTIODroneCombatTargetingProfile;
            if (profile != null && !profile.CanAcquireTarget(drone, weapon, candidate))
            {
                return false;
            }

            if (CanFireDefensiveTargetNow(drone, weapon, candidate))
            {
                return true;
            }

            EntityPlayer owner = drone.Owner as EntityPlayer;
            // When direct fire is not possible, the candidate is still accepted if the pursuit
            // executor can apply a defensive entry correction. That result both decides acceptance
            // and is reported to the caller.
            requiresEntryCorrection = DTIODronePursuitExecutor
                .CanApplyDefensiveCombatEntryCorrection(
                    drone,
                    owner,
                    candidate,
                    weapon);
            return requiresEntryCorrection;
        }

        private static bool CanDirectlyEngageAggressiveTarget(EntityDrone drone, DroneWeapons.Weapon weapon, EntityAlive candidate)
        {
            if (drone == null ||
                weapon == null ||
                !IsTargetAllowedForPolicy(drone, candidate) ||
                !DTIODroneGunRuntime.PermitsFireNow(drone, weapon, candidate))
            {
                return false;
            }

            IDTIODroneCombatTargetingProfile profile = weapon as IDTIODroneCombatTargetingProfile;
            if (profile != null && !profile.CanAcquireTarget(drone, weapon, candidate))
            {
                return false;
            }

            // Une cible endormie choquée reste sous le contrôle de son propre ancien AI de sommeil.
            // Vanilla n’efface pas l’attack target dans ce cas ; ne pas consommer le choc du drone.
            if (candidate.IsSleeper &&
                candidate.IsSleeping &&
                candidate.Buffs.HasBuff("buffShocked"))
            {
                return false;
            }

            DTIOAimSolution aimSolution;
            return DTIODroneAimSolutionRuntime.TrySolve(
                       drone,
                       weapon,
                       candidate,
                       out aimSolution) &&
                   aimSolution.PermitsFire;
        }

        private static bool IsEnemyEntity(EntityAlive target)
        {
            // Only EntityEnemy instances that are alive, not marked for unload, and whose entity
            // class is flagged as an enemy pass. Null and non-enemy entities fail.
            EntityEnemy enemy = target as EntityEnemy;
            return enemy != null &&
                   !enemy.IsDead() &&
                   !enemy.IsMarkedForUnload() &&
                   enemy.EntityClass != null &&
                   enemy.EntityClass.bIsEnemyEntity;
        }

        private static void WakeSleepingTargetForAggressive(EntityDrone drone, EntityAlive target, DTIODroneCombatPolicy policy, string source)
        {
            // Only Aggressive wakes sleepers, and only a sleeper that is currently asleep. The
            // wake call is conditional on the game side, and the log line is written whenever it
            // is attempted.
            if (policy != DTIODroneCombatPolicy.Aggressive ||
                target == null ||
                !target.IsSleeper ||
                !target.IsSleeping)
            {
                return;
            }

            target.ConditionalTriggerSleeperWakeUp();
            DTIOLog.Combat(
                "sleeper-target-woken",
                "session=" + AggressivePriorityEvidenceSession +
                " drone=" + (drone != null ? drone.entityId : -1).ToString() +
                " target=" + target.entityId.ToString() +
                " source=" + (source ?? "none"));
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // Runs at most once per update interval. The next time is set before the server check,
            // so clients are throttled as well but do no work.
            if (Time.time < nextAggressiveUpdateAt)
            {
                return;
            }

            nextAggressiveUpdateAt = Time.time + AggressiveUpdateInterval;
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (connectionManager == null || !connectionManager.IsServer || world == null)
            {
                return;
            }

            // Drones that left the world are pruned before the loop, so stale ids do not build up
            // across passes.
            PruneAggressivePolicyState(world);
            // Snapshots are decided once per pass, so every Aggressive drone is logged in the same
            // pass, at most once per diagnostics interval.
            bool emitDiagnostics = Time.time >= nextAIDiagnosticsAt;
            if (emitDiagnostics)
            {
                nextAIDiagnosticsAt = Time.time + AIDiagnosticsInterval;
            }

            List<EntityDrone> drones = DTIOWorldEntityRegistry.GetDrones(world);
            for (int i = 0; i < drones.Count; i++)
            {
                EntityDrone drone = drones[i];
                // Only Aggressive drones are driven here. Normal and Silent drones rely on
                // FindTarget when their weapons ask for a target.
                if (drone == null || GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive)
                {
                    continue;
                }

                UpdateAggressivePriority(world, drone);
                if (emitDiagnostics)
                {
                    LogAggressiveAISnapshot(world, drone);
                }
            }
        }

        /// <summary>
        /// Writes one diagnostic line describing an Aggressive drone's state, fleet directive,
        /// range, corridor, line of sight, behaviour permission, movement and running AI tasks. It
        /// changes no state.
        /// </summary>
        private static void LogAggressiveAISnapshot(World world, EntityDrone drone)
        {
            if (world == null || drone == null)
            {
                return;
            }

            EntityPlayer owner = drone.Owner as EntityPlayer;
            int priorityTargetId;
            AggressivePriorityTargetByDrone.TryGetValue(drone.entityId, out priorityTargetId);
            EntityAlive priorityTarget = priorityTargetId > 0
                ? world.GetEntity(priorityTargetId) as EntityAlive
                : null;
            EntityAlive attackTarget = drone.GetAttackTarget();
            // The drone's own attack target is measured first. Otherwise the stored fleet priority
            // target is used, looked up again in the world so an unloaded entity yields null.
            EntityAlive measuredTarget = attackTarget ?? priorityTarget;
            DTIOFleetDirective directive;
            bool hasDirective = DTIODroneFleetCoordinatorRuntime.TryGetDirective(
                drone,
                out directive);
            int airPoints = hasDirective && directive.RouteProof != null
                ? directive.RouteProof.PointCount
                : 0;
            // Route age is clamped at zero, so a CreatedAt later than Time.time logs 0 rather than
            // a negative age.
            float airAge = hasDirective && directive.RouteProof != null
                ? Mathf.Max(0f, Time.time - directive.RouteProof.CreatedAt)
                : 0f;
            DroneWeapons.Weapon weapon = DTIODroneGunRuntime.GetPrimaryCombatWeapon(drone);
            bool targetWithinGunRange = measuredTarget != null &&
                                       weapon != null &&
                                       DTIODroneGunRuntime.IsTargetWithinWeaponRange(
                                           drone,
                                           weapon,
                                           measuredTarget);
            DTIODroneFireCorridorResult corridor = default(DTIODroneFireCorridorResult);
            bool corridorEvaluated = measuredTarget != null && weapon != null &&
                                   DTIODroneGunRuntime.TryEvaluateFireCorridor(
                                       drone,
                                       weapon,
                                       measuredTarget,
                                       out corridor);
            bool fireCorridorAllowsFire = corridorEvaluated && corridor.PermitsFire;
            // los is true when the straight segment from the drone to the target's chest is not
            // reported blocked for the given layer mask.
            bool hasDirectRay = measuredTarget != null &&
                                !EntityDrone.IsPositionBlocked(
                                    drone.position,
                                    measuredTarget.getChestPosition(),
                                    0x40010000,
                                    false,
                                    0f);
            string behaviorReason;
            bool combatAllowed = DTIODroneBehaviorCoordinator.CanRunBehavior(
                drone,
                DTIODroneBehaviorOwner.Combat,
                out behaviorReason);
            EntityMoveHelper moveHelper = drone.moveHelper;

            DTIOLog.Combat(
                "ai-snapshot",
                "session=" + AIDiagnosticsSession +
                " drone=" + drone.entityId.ToString() +
                " owner=" + (owner != null ? owner.entityId : -1).ToString() +
                " state=" + drone.GetState().ToString() +
                " transition=" + drone.transitionState.ToString() +
                " order=" + drone.OrderState.ToString() +
                " panelPriority=" + HasAggressiveCombatPriority(drone).ToString() +
                " activeAttack=" + DTIODroneGunRuntime.IsActivelyAttacking(drone).ToString() +
                " priorityTarget=" + priorityTargetId.ToString() +
                " attackTarget=" + (attackTarget != null ? attackTarget.entityId : -1).ToString() +
                " airFamily=" + (hasDirective ? directive.Family.ToString() : "none") +
                " airReadiness=" + (hasDirective ? directive.CombatReadiness.ToString() : "none") +
                " airProof=" + (hasDirective ? directive.RouteProofId : 0L).ToString() +
                " airPoints=" + airPoints.ToString() +
                " airAge=" + airAge.ToString("0.###", CultureInfo.InvariantCulture) +
                " ownerDistance=" + (owner != null && measuredTarget != null
                    ? Vector3.Distance(owner.position, measuredTarget.position).ToString("0.###", CultureInfo.InvariantCulture)
                    : "na") +
                " droneDistance=" + (measuredTarget != null
                    ? Vector3.Distance(drone.position, measuredTarget.position).ToString("0.###", CultureInfo.InvariantCulture)
                    : "na") +
                " gunRange=" + (weapon != null ? weapon.Range.ToString("0.###", CultureInfo.InvariantCulture) : "na") +
                " withinMaxRange=" + targetWithinGunRange.ToString() +
                " firePermittedNow=" + fireCorridorAllowsFire.ToString() +
                " corridorState=" + (corridorEvaluated ? corridor.State.ToString() : "NotEvaluated") +
                " los=" + hasDirectRay.ToString() +
                " combatAllowed=" + combatAllowed.ToString() +
                " behaviorReason=" + (String.IsNullOrEmpty(behaviorReason) ? "none" : behaviorReason) +
                " moveActive=" + (moveHelper != null && moveHelper.IsActive).ToString() +
                " blocked=" + (moveHelper != null ? moveHelper.BlockedFlags.ToString() : "na") +
                " blockedTime=" + (moveHelper != null ? moveHelper.BlockedTime.ToString("0.###", CultureInfo.InvariantCulture) : "na") +
                " tasks=" + DescribeExecutingAITasks(drone.aiManager != null ? drone.aiManager.tasks : null) +
                " targetTasks=" + DescribeExecutingAITasks(drone.aiManager != null ? drone.aiManager.targetTasks : null));
        }

        private static string DescribeExecutingAITasks(EAITaskList taskList)
        {
            // Lists executing tasks as "priority:TypeName" joined by "|". A null list, no
            // executing tasks, or entries without an action give "none".
            if (taskList == null || taskList.GetExecutingTasks() == null || taskList.GetExecutingTasks().Count == 0)
            {
                return "none";
            }

            List<string> names = new List<string>();
            List<EAITaskEntry> tasks = taskList.GetExecutingTasks();
            for (int i = 0; i < tasks.Count; i++)
            {
                EAITaskEntry entry = tasks[i];
                if (entry != null && entry.action != null)
                {
                    names.Add(entry.priority.ToString() + ":" + entry.action.GetType().Name);
                }
            }
            return names.Count > 0 ? String.Join("|", names.ToArray()) : "none";
        }

        private static void UpdateAggressivePriority(World world, EntityDrone drone)
        {
            EntityPlayer owner = drone != null ? drone.Owner as EntityPlayer : null;
            string behaviorReason;
            // Nothing runs unless the owner is alive, the drone is Aggressive, the game stat flag
            // checked here is set, Combat is permitted, the battery works, and the drone is not
            // reserved by base logistics, not ordered to follow and not attached to the owner's
            // vehicle.
            if (drone == null ||
                owner == null ||
                owner.IsDead() ||
                GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive ||
                !GameStats.GetBool((EnumGameStats)24) ||
                !DTIODroneBehaviorCoordinator.CanRunBehavior(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    out behaviorReason) ||
                !DTIODroneBatteryRuntime.IsOperational(drone) ||
                DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone) ||
                drone.OrderState == EntityDrone.Orders.Follow ||
                drone.IsAttachedToVehicle(owner))
            {
                return;
            }

            EntityAlive checkedTarget;
            // An enemy that can be fired on now comes first. Loot is interrupted with the target
            // id in the reason, and the raid and suspension steps are skipped for this pass.
            bool fireNow = TryFindImmediateCombatTarget(
                drone,
                out checkedTarget);
            if (fireNow)
            {
                DTIODroneAutoLootRuntime.InterruptForCombat(
                    drone,
                    "reachable-target-" + checkedTarget.entityId.ToString());
                return;
            }

            // Une intention de raid persistée mérite aussi une piste d’entrée cavité dès
            // ce palier : en mode Agressif, loot et combat sont des couches concurrentes.
            // Une acquisition radar directe parallèle n’efface pas cette faculté durable.
            // Le scan de maintien ci-dessous reste seul :
            // il peut chercher d’abord un loot à proximité et travailler en parallèle.
            if (TryApplyAggressiveRaid(world, drone, owner))
            {
                return;
            }

            // Without a raid, a door action or combat intent still interrupts loot while the route
            // to the target is pending. Otherwise loot keeps running.
            if (ShouldSuspendLootForAggressiveScan(drone))
            {
                DTIODroneAutoLootRuntime.InterruptForCombat(
                    drone,
                    "target-path-pending");
                return;
            }

            // Loop a priori : maintenance du butin uniquement. Le chemin combat est
            // déjà traité plus haut et ne peut pas se relancer indépendamment ici.
            DTIODroneAutoLootRuntime.IsLootJobActive(drone);
        }

        private static bool TryApplyAggressiveRaid(World world,
                                                   EntityDrone drone,
                                                   EntityPlayer owner)
        {
            DTIOFleetDirective directive;
            // Returns false only when there is no raid directive for an Aggressive drone with an
            // owner. From then on every path returns true, because the raid owns the drone this
            // pass.
            if (world == null ||
                drone == null ||
                owner == null ||
                GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive ||
                !DTIODroneFleetCoordinatorRuntime.TryGetRaidDirective(
                    drone,
                    out directive))
            {
                return false;
            }

            // Une intention durable de combat existait avant l'ouverture du loot. La volonté
            // de raid reste pourtant prioritaire : le drone reprend dès le jalon intérieur,
            // puis acquiert la cible à portée ou reste libre dans l'activité box.
            DTIODroneAutoLootRuntime.InterruptForCombat(
                drone,
                "raid-volume-" + directive.SubjectEntityId.ToString());
            if (directive.CombatReadiness != DTIOFleetCombatReadiness.Ready)
            {
                LogAggressiveRaid(
                    drone,
                    directive,
                    "pending",
                    "fleet-raid-pending");
                return true;
            }

            string reason;
            DTIONavigationExecutionState raidState =
                DTIODronePursuitExecutor.ExecuteDirectRaid(
                    drone,
                    owner,
                    directive.SubjectEntityId,
                    directive.FlightEndpointWorld,
                    AggressivePursuitFlightSpeed,
                    out reason);
            LogAggressiveRaid(
                drone,
                directive,
                raidState.ToString(),
                reason);
            // Any state other than Arrived, including Blocked or Rejected, keeps the raid going
            // next pass without attempting the trigger.
            if (raidState != DTIONavigationExecutionState.Arrived)
            {
                return true;
            }

            // Le jalon est volontairement intérieur à l'enveloppe Airspace, mais son arrivée
            // seule ne suffit pas à créer le trigger. Le portail n’active une volée sur le
            // sleeper focal que si cette même intention contraint un véhicule en Firing.
            string triggerReason;
            bool triggered = DTIOAggressiveSleeperTriggerAuthority
                .TryCommitRaidTrigger(
                    world,
                    drone,
                    owner,
                    directive.SubjectEntityId,
                    directive.TriggerPointWorld,
                    AggressiveRadarRangeFromOwner,
                    out triggerReason);
            // A successful trigger clears the drone's trigger-ready flag and releases pursuit. A
            // rejection also releases pursuit, except for the owner cooldown, where the drone
            // holds its waypoint and tries again later.
            if (triggered)
            {
                AggressiveTriggerReadyDrones.Remove(drone.entityId);
                DTIODronePursuitExecutor.Release(drone, "raid-triggered");
            }
            else if (triggerReason != "raid-trigger-owner-cooldown")
            {
                DTIODronePursuitExecutor.Release(drone, triggerReason);
            }
            // A refresh is requested after every trigger attempt, so the coordinator can replace
            // or close the raid directive.
            DTIODroneFleetCoordinatorRuntime.RequestRefresh();

            LogAggressiveRaid(
                drone,
                directive,
                triggered ? "triggered" : "trigger-rejected",
                triggerReason);
            return true;
        }

        private static void LogAggressiveRaid(EntityDrone drone,
                                              DTIOFleetDirective directive,
                                              string phase,
                                              string reason)
        {
            float evidenceAt;
            // Pending and navigation phases are logged at most once per drone per diagnostics
            // interval. The triggered and trigger-rejected phases always log and also restart that
            // interval.
            if (drone == null ||
                directive == null ||
                (NextAggressiveRaidEvidenceAt.TryGetValue(drone.entityId, out evidenceAt) &&
                 Time.time < evidenceAt &&
                 phase != "triggered" &&
                 phase != "trigger-rejected"))
            {
                return;
            }

            NextAggressiveRaidEvidenceAt[drone.entityId] = Time.time + AIDiagnosticsInterval;
            DTIOLog.Combat(
                "aggressive-raid",
                "session=" + AggressiveRaidEvidenceSession +
                " drone=" + drone.entityId.ToString() +
                " volume=" + directive.SubjectEntityId.ToString() +
                " readiness=" + directive.CombatReadiness.ToString() +
                " phase=" + phase +
                " reason=" + (reason ?? "none") +
                " current=" + drone.position.ToString() +
                " flightEndpoint=" + directive.FlightEndpointWorld.ToString() +
                " triggerPoint=" + directive.TriggerPointWorld.ToString());
        }

        private static void PruneAggressivePolicyState(World world)
        {
            // Only ids in the trigger-ready set are checked. An id is stale when the world no
            // longer returns an EntityDrone for it, and it is then removed from both the trigger
            // set and the priority map.
            StaleAggressiveDroneIds.Clear();
            foreach (int droneEntityId in AggressiveTriggerReadyDrones)
            {
                if (!(world.GetEntity(droneEntityId) is EntityDrone))
                {
                    StaleAggressiveDroneIds.Add(droneEntityId);
                }
            }

            for (int i = 0; i < StaleAggressiveDroneIds.Count; i++)
            {
                int droneEntityId = StaleAggressiveDroneIds[i];
                AggressiveTriggerReadyDrones.Remove(droneEntityId);
                AggressivePriorityTargetByDrone.Remove(droneEntityId);
            }
        }

        private static bool EnsurePackageRegistered(Type packageType, string packageTypeName, int preferredPackageId, ref bool registeredFlag)
        {
            // The type name is registered on every call, even when the mapping flag is already
            // set, so a cleared known-type table is refilled.
            EnsureKnownPackageType(packageType, packageTypeName);

            if (registeredFlag)
            {
                return true;
            }

            try
            {
                // Tables not yet created mean the package manager is not ready. The call returns
                // false without trying a manual mapping, and a later call can try again.
                if (NetPackageManager.PackageMappings == null || NetPackageManager.packageClassToPackageId == null)
                {
                    return false;
                }

                if (NetPackageManager.GetPackageId(packageType) >= 0)
                {
                    registeredFlag = true;
                    return true;
                }
            }
            catch (KeyNotFoundException)
            {
                // Not registered yet; fall through to manual mapping below.
            }
            catch (Exception exception)
            {
                DTIOLog.Combat("package-check-failed", "type=" + packageTypeName + " error=" + exception.Message);
            }

            // Reached when the lookup found no id, threw KeyNotFoundException, or failed with
            // another logged error. In each case a manual slot mapping is attempted.
            return TryManualAddPackageMapping(packageType, packageTypeName, preferredPackageId, ref registeredFlag);
        }

        private static void EnsureKnownPackageType(Type packageType, string packageTypeName)
        {
            // Failures are only logged. Registration goes on, and the mapping step decides
            // success.
            try
            {
                if (!NetPackageManager.knownPackageTypes.ContainsKey(packageTypeName))
                {
                    NetPackageManager.knownPackageTypes.Add(packageTypeName, packageType);
                }
            }
            catch (Exception exception)
            {
                DTIOLog.Combat("known-package-failed", "error=" + exception.Message);
            }
        }

        private static bool TryManualAddPackageMapping(Type packageType, string packageTypeName, int preferredPackageId, ref bool registeredFlag)
        {
            try
            {
                Type[] mappings = NetPackageManager.PackageMappings;
                if (mappings == null || mappings.Length == 0 || NetPackageManager.packageClassToPackageId == null)
                {
                    return false;
                }

                // The preferred id is used only when it is inside the table and its slot is empty.
                // Otherwise the table is scanned from the end and the highest empty slot is taken.
                // For example, with 100 slots and 99 taken, a preferred id of 32065 is out of
                // range and slot 99 is chosen.
                int selectedId = preferredPackageId >= 0 && preferredPackageId < mappings.Length && mappings[preferredPackageId] == null
                    ? preferredPackageId
                    : -1;
                if (selectedId < 0)
                {
                    for (int i = mappings.Length - 1; i >= 0; i--)
                    {
                        if (mappings[i] == null)
                        {
                            selectedId = i;
                            break;
                        }
                    }
                }

                if (selectedId < 0)
                {
                    return false;
                }

                NetPackageManager.AddPackageMapping(selectedId, packageType);
                // Success is read back from the package manager rather than assumed from the add
                // call. The flag stays false if the mapping did not take effect.
                registeredFlag = NetPackageManager.GetPackageId(packageType) >= 0;
                DTIOLog.Combat("package-mapped", "type=" + packageTypeName + " id=" + selectedId.ToString(CultureInfo.InvariantCulture) + " registered=" + registeredFlag.ToString());
                return registeredFlag;
            }
            catch (Exception exception)
            {
                DTIOLog.Combat("package-map-failed", "error=" + exception.Message);
                return false;
            }
        }

        /// <summary>
        /// Leaving a world clears both per-drone aggressive state and the replay cache, so
        /// operation ids and entity ids from one world are never matched in the next.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            ClearAggressiveTriggerState();
            ClearCompletedPolicyOperations();
        }

        /// <summary>
        /// Game shutdown performs the same clearing as world shutdown.
        /// </summary>
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            ClearAggressiveTriggerState();
            ClearCompletedPolicyOperations();
        }

        private static void ClearAggressiveTriggerState()
        {
            // Also clears the sleeper trigger authority and resets both timers to zero, so the
            // first update after a new world runs and logs at once.
            AggressiveTriggerReadyDrones.Clear();
            AggressivePriorityTargetByDrone.Clear();
            NextAggressivePursuitEvidenceAt.Clear();
            NextAggressiveRaidEvidenceAt.Clear();
            StaleAggressiveDroneIds.Clear();
            DTIOAggressiveSleeperTriggerAuthority.Clear();
            nextAggressiveUpdateAt = 0f;
            nextAIDiagnosticsAt = 0f;
        }

        private static void ClearCompletedPolicyOperations()
        {
            // Takes the same lock as replay and recording, so the dictionary and its order queue
            // are emptied together.
            lock (CompletedPolicyOperationSync)
            {
                CompletedPolicyOperations.Clear();
                CompletedPolicyOperationOrder.Clear();
            }
        }
    }
}
