/*
 * Arbitrates which behavior owner may drive each drone, using static tables keyed by entity id.
 * CanRunBehavior is the single gate: an ordered chain of vetoes for damage, shutdown, combat
 * policy, medical care, looting pause, base logistics, the active leases and the vanilla combat
 * state, in which owners rank by enum value and a lower rank yields. State and motion leases are
 * short timed claims taken through that gate and renewed by acquiring again. Expired leases are
 * dropped lazily when read. State changes go through TryTransitionState, damage shutdown strips
 * every claim, and world or game shutdown empties all tables.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneBehaviorCoordinator
    {
        /// <summary>
        /// Session tags written into the lease log lines so that state and motion lease records can
        /// be grouped when reading logs. Nothing in this class parses them.
        /// </summary>
        public const string StateLeaseEvidenceSession = "DTIO-BEHAVIOR-AUTHORITY-1.1.31-20260719";
        public const string MotionLeaseEvidenceSession = "DTIO-MOTION-AUTHORITY-1.1.38-20260720";
        /// <summary>
        /// Lifetimes count from Time.time at acquisition or renewal. A state lease taken at t=10
        /// holds until t=12.5 and a motion lease until t=10.75, so holders must renew within that
        /// window or lose the claim.
        /// </summary>
        private const float StateLeaseLifetimeSeconds = 2.5f;
        private const float MotionLeaseLifetimeSeconds = 0.75f;

        /// <summary>
        /// Per-drone tables keyed by entityId. Both shutdown handlers empty each of them.
        /// </summary>
        private static readonly Dictionary<int, InteractionStateHold> InteractionStateHolds =
            new Dictionary<int, InteractionStateHold>();

        private static readonly Dictionary<int, StateLease> StateLeases = new Dictionary<int, StateLease>();
        private static readonly Dictionary<int, MotionLease> MotionLeases = new Dictionary<int, MotionLease>();
        /// <summary>
        /// Ids of drones whose damage shutdown has already been logged, so the evidence line
        /// appears once per shutdown. IsTaskRuntimeAllowed removes the id once the drone passes its
        /// checks again, so a later shutdown logs anew.
        /// </summary>
        private static readonly HashSet<int> DamageShutdownEvidence = new HashSet<int>();
        private static readonly Dictionary<int, TransitionRecord> LastTransitions =
            new Dictionary<int, TransitionRecord>();

        /// <summary>
        /// Makes Register idempotent, so the runtimes and shutdown handlers are registered only
        /// once. The flag is never reset, so the handlers stay registered across worlds.
        /// </summary>
        private static bool registered;

        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            DTIODroneNavigationRuntime.Register();
            DTIODroneDoorTraversalRuntime.Register();
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        /// <summary>
        /// A cheaper gate than CanRunBehavior, with no owner ranking. It fails for a missing, dead,
        /// unloading, damage-shutdown or vanilla-shutdown drone. Passing also clears the drone's
        /// damage-shutdown evidence mark, which is how a recovered drone logs its next shutdown
        /// again.
        /// </summary>
        public static bool IsTaskRuntimeAllowed(EntityDrone drone)
        {
            if (drone == null || drone.IsDead() || drone.IsMarkedForUnload() || drone.Health <= 1 ||
                drone.isShutdownPending || drone.GetState() == EntityDrone.State.Shutdown)
            {
                return false;
            }

            DamageShutdownEvidence.Remove(drone.entityId);
            return true;
        }

        /// <summary>
        /// Checks run in a fixed order and the first veto wins, so the reason names the earliest
        /// rule that failed; reordering changes both results and reasons. An owner equal in rank to
        /// a lease holder passes, which lets the holder keep renewing its own lease.
        /// </summary>
        public static bool CanRunBehavior(EntityDrone drone, DTIODroneBehaviorOwner owner, out string reason)
        {
            reason = string.Empty;
            if (drone == null)
            {
                reason = "null-drone";
                return false;
            }

            if (drone.IsDead() || drone.IsMarkedForUnload())
            {
                reason = "entity-unavailable";
                return false;
            }

            // The only check that can return true early. In damage shutdown only the
            // DamageShutdown owner passes, and it skips every later rule. The reason stays
            // "damage-shutdown" even on that success.
            if (drone.Health <= 1 || drone.isShutdownPending)
            {
                // Health 1 is the total damage cap. The drone must remain damageable and finally wreck.
                reason = "damage-shutdown";
                return owner == DTIODroneBehaviorOwner.DamageShutdown;
            }

            // Reaching here means health is above 1 and no shutdown is pending. In vanilla
            // Shutdown only PlayerCommand goes on to the later rules, and DamageShutdown is
            // refused as well.
            if (drone.GetState() == EntityDrone.State.Shutdown && owner != DTIODroneBehaviorOwner.PlayerCommand)
            {
                // Destruction removes the server-side drone collider through setShutdown(). Combat,
                // player/manual tasks and escorts must not turn a powered-down shell back into a turret.
                reason = "shutdown";
                return false;
            }

            if (owner == DTIODroneBehaviorOwner.Combat && !DTIODroneCombatPolicyRuntime.AllowsCombat(drone))
            {
                reason = "combat-policy-silent";
                return false;
            }

            // Owners ranked below Medical are refused while medical care is active, whether it
            // comes from the current state, the pending transition or manual heal priority.
            if (IsMedicalStateActive(drone) && owner < DTIODroneBehaviorOwner.Medical)
            {
                reason = "medical-owner";
                return false;
            }

            if (DTIODroneAutoLootRuntime.IsInteractionPaused(drone) &&
                owner != DTIODroneBehaviorOwner.PlayerCommand &&
                owner != DTIODroneBehaviorOwner.PlayerInteraction &&
                owner != DTIODroneBehaviorOwner.Medical)
            {
                reason = "player-interaction-owner";
                return false;
            }

            // A reserved drone refuses owners below Combat except BaseLogistics itself. Combat and
            // higher owners pass.
            if (DTIODroneBaseLogisticsRuntime.IsDroneReserved(drone) &&
                owner < DTIODroneBehaviorOwner.Combat &&
                owner != DTIODroneBehaviorOwner.BaseLogistics)
            {
                reason = "base-logistics-owner";
                return false;
            }

            // TryGetActiveStateLease and TryGetActiveMotionLease remove expired entries as a side
            // effect, so an expired lease never vetoes.
            StateLease stateLease;
            if (TryGetActiveStateLease(drone, out stateLease) && owner < stateLease.Owner)
            {
                reason = "state-lease-" + stateLease.Owner.ToString().ToLowerInvariant();
                return false;
            }

            MotionLease motionLease;
            if (TryGetActiveMotionLease(drone, out motionLease) && owner < motionLease.Owner)
            {
                reason = "motion-lease-" + motionLease.Owner.ToString().ToLowerInvariant();
                return false;
            }

            // This checks the vanilla state, not a lease, so a drone in Combat refuses lower
            // owners even when no lease exists.
            if (drone.GetState() == EntityDrone.State.Combat && owner < DTIODroneBehaviorOwner.Combat)
            {
                reason = "combat-owner";
                return false;
            }

            return true;
        }

        /// <summary>
        /// Requires the gate first, then refuses if the stored lease belongs to a higher owner. An
        /// equal or lower stored owner is overwritten, so acquiring every tick with the same owner
        /// is how the lease is renewed: a call at t=20 pushes expiry to 20.75.
        /// </summary>
        public static bool TryAcquireMotionLease(
            EntityDrone drone,
            DTIODroneBehaviorOwner owner,
            int generation,
            string task,
            string source)
        {
            string droppedReason;
            if (!CanRunBehavior(drone, owner, out droppedReason))
            {
                return false;
            }

            MotionLease existing;
            bool hadLease = MotionLeases.TryGetValue(drone.entityId, out existing) && existing != null;
            if (hadLease && existing.Owner > owner)
            {
                return false;
            }

            // Logs only when the claim's identity changes, so per-tick renewals with the same
            // owner, generation and task stay silent. The task is compared with null turned into
            // empty, matching how MotionLease stores it.
            bool logTransition = !hadLease ||
                                 existing.Owner != owner ||
                                 existing.Generation != generation ||
                                 existing.Task != (task ?? string.Empty);
            MotionLeases[drone.entityId] = new MotionLease(
                owner,
                generation,
                task,
                Time.time + MotionLeaseLifetimeSeconds,
                source);
            if (logTransition && DTIOLog.DiagnosticLoggingEnabled)
            {
                DTIOLog.Combat("motion-lease-acquired",
                    "session=" + MotionLeaseEvidenceSession +
                    " drone=" + drone.entityId +
                    " owner=" + owner +
                    " generation=" + generation +
                    " task=" + (task ?? string.Empty) +
                    " replaced=" + hadLease +
                    " source=" + (source ?? "none"));
            }

            return true;
        }

        /// <summary>
        /// Only the recorded owner can release, whatever the generation and whether or not the
        /// lease has expired. Any other owner gets false and the lease stays.
        /// </summary>
        public static bool ReleaseMotionLease(EntityDrone drone, DTIODroneBehaviorOwner owner, string source)
        {
            if (drone == null)
            {
                return false;
            }

            MotionLease lease;
            if (!MotionLeases.TryGetValue(drone.entityId, out lease) || lease == null || lease.Owner != owner)
            {
                return false;
            }

            MotionLeases.Remove(drone.entityId);
            if (DTIOLog.DiagnosticLoggingEnabled)
            {
                DTIOLog.Combat("motion-lease-released",
                    "session=" + MotionLeaseEvidenceSession +
                    " drone=" + drone.entityId +
                    " owner=" + owner +
                    " generation=" + lease.Generation +
                    " task=" + lease.Task +
                    " source=" + (source ?? "none"));
            }

            return true;
        }

        /// <summary>
        /// Returns true only while Time.time is before ExpiresAt; at exactly ExpiresAt the lease
        /// already counts as expired.
        /// </summary>
        private static bool TryGetActiveMotionLease(EntityDrone drone, out MotionLease lease)
        {
            lease = null;
            if (drone == null || !MotionLeases.TryGetValue(drone.entityId, out lease) || lease == null)
            {
                return false;
            }

            if (Time.time < lease.ExpiresAt)
            {
                return true;
            }

            // Expired motion ownership is removed so a new legitimate task can begin deterministically.
            MotionLeases.Remove(drone.entityId);
            lease = null;
            return false;
        }

        /// <summary>
        /// Reports the owners of unexpired leases as text for a fleet snapshot, or empty otherwise.
        /// Both fields are reset first, so a reused snapshot never keeps an old owner. Unlike the
        /// TryGetActive helpers, this read does not remove expired entries.
        /// </summary>
        internal static void PopulateCaptureAuthority(EntityDrone drone, DTIOFleetDroneSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            snapshot.StateLeaseOwner = string.Empty;
            snapshot.MotionLeaseOwner = string.Empty;
            if (drone == null)
            {
                return;
            }

            StateLease stateLease;
            if (StateLeases.TryGetValue(drone.entityId, out stateLease) && stateLease != null &&
                Time.time < stateLease.ExpiresAt)
            {
                snapshot.StateLeaseOwner = stateLease.Owner.ToString();
            }

            MotionLease motionLease;
            if (MotionLeases.TryGetValue(drone.entityId, out motionLease) && motionLease != null &&
                Time.time < motionLease.ExpiresAt)
            {
                snapshot.MotionLeaseOwner = motionLease.Owner.ToString();
            }
        }

        /// <summary>
        /// The transition must succeed before the lease is written, so a refused owner never gains
        /// a lease. The store then overwrites without condition, because owner ranking was already
        /// enforced by CanRunBehavior inside TryTransitionState. replaced is true only when a
        /// different owner held the entry.
        /// </summary>
        public static bool TryAcquireStateLease(
            EntityDrone drone,
            DTIODroneBehaviorOwner owner,
            EntityDrone.State expectedState,
            bool sync,
            string source)
        {
            if (!TryTransitionState(drone, owner, expectedState, sync, source))
            {
                return false;
            }

            StateLease previous;
            bool replaced = StateLeases.TryGetValue(drone.entityId, out previous) &&
                            previous != null && previous.Owner != owner;
            StateLeases[drone.entityId] = new StateLease(
                owner, expectedState, Time.time + StateLeaseLifetimeSeconds, source);
            if (DTIOLog.DiagnosticLoggingEnabled)
            {
                DTIOLog.Combat("state-lease-acquired",
                    "session=" + StateLeaseEvidenceSession +
                    " drone=" + drone.entityId +
                    " owner=" + owner +
                    " expected=" + expectedState +
                    " observed=" + drone.GetState() +
                    " replaced=" + replaced +
                    " source=" + (source ?? "none"));
            }

            return true;
        }

        /// <summary>
        /// Renews in place when this owner holds an active lease, and otherwise falls back to a
        /// full acquire. Expiry and expected state are updated before the drone's state is
        /// compared, so the lease stays held for another 2.5 seconds even if restoring the state
        /// fails below.
        /// </summary>
        public static bool TryRenewStateLease(
            EntityDrone drone,
            DTIODroneBehaviorOwner owner,
            EntityDrone.State expectedState,
            bool sync,
            string source)
        {
            StateLease lease;
            if (!TryGetActiveStateLease(drone, out lease) || lease.Owner != owner)
            {
                return TryAcquireStateLease(drone, owner, expectedState, sync, source);
            }

            string droppedReason;
            if (!CanRunBehavior(drone, owner, out droppedReason))
            {
                return false;
            }

            lease.ExpectedState = expectedState;
            lease.ExpiresAt = Time.time + StateLeaseLifetimeSeconds;
            lease.Source = source ?? string.Empty;
            EntityDrone.State observed = drone.GetState();
            if (observed == expectedState)
            {
                return true;
            }

            // Unlike the other lease logs, the drift and restore lines are written whether or not
            // diagnostic logging is on.
            DTIOLog.Combat("state-lease-drift",
                "session=" + StateLeaseEvidenceSession +
                " drone=" + drone.entityId +
                " owner=" + owner +
                " expected=" + expectedState +
                " observed=" + observed +
                " source=" + (source ?? "none"));

            if (!TryTransitionState(drone, owner, expectedState, sync, source))
            {
                return false;
            }

            DTIOLog.Combat("state-lease-restored",
                "session=" + StateLeaseEvidenceSession +
                " drone=" + drone.entityId +
                " owner=" + owner +
                " previous=" + observed +
                " current=" + drone.GetState() +
                " source=" + (source ?? "none"));
            return true;
        }

        /// <summary>
        /// As with ReleaseMotionLease, only the recorded owner can remove the entry, expired or
        /// not.
        /// </summary>
        public static bool ReleaseStateLease(EntityDrone drone, DTIODroneBehaviorOwner owner, string source)
        {
            if (drone == null)
            {
                return false;
            }

            StateLease lease;
            if (!StateLeases.TryGetValue(drone.entityId, out lease) || lease == null || lease.Owner != owner)
            {
                return false;
            }

            StateLeases.Remove(drone.entityId);
            if (DTIOLog.DiagnosticLoggingEnabled)
            {
                DTIOLog.Combat("state-lease-released",
                    "session=" + StateLeaseEvidenceSession +
                    " drone=" + drone.entityId +
                    " owner=" + owner +
                    " expected=" + lease.ExpectedState +
                    " observed=" + drone.GetState() +
                    " source=" + (source ?? "none"));
            }

            return true;
        }

        /// <summary>
        /// Same expiry rule as for motion leases, but here expiry is also logged with the lease's
        /// last source when diagnostics are enabled.
        /// </summary>
        private static bool TryGetActiveStateLease(EntityDrone drone, out StateLease lease)
        {
            lease = null;
            if (drone == null || !StateLeases.TryGetValue(drone.entityId, out lease) || lease == null)
            {
                return false;
            }

            if (Time.time < lease.ExpiresAt)
            {
                return true;
            }

            StateLeases.Remove(drone.entityId);
            if (DTIOLog.DiagnosticLoggingEnabled)
            {
                DTIOLog.Combat("state-lease-expired",
                    "session=" + StateLeaseEvidenceSession +
                    " drone=" + drone.entityId +
                    " owner=" + lease.Owner +
                    " expected=" + lease.ExpectedState +
                    " observed=" + drone.GetState() +
                    " source=" + lease.Source);
            }

            lease = null;
            return false;
        }

        /// <summary>
        /// Off the server only a non-synced PlayerInteraction change is allowed, and all other
        /// calls return false. SetState is skipped when the drone is already in the target state,
        /// yet the transition record is still written and true is returned, so callers may repeat
        /// the same target every tick.
        /// </summary>
        public static bool TryTransitionState(
            EntityDrone drone,
            DTIODroneBehaviorOwner owner,
            EntityDrone.State targetState,
            bool sync,
            string source)
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if ((connectionManager == null || !connectionManager.IsServer) &&
                (owner != DTIODroneBehaviorOwner.PlayerInteraction || sync))
            {
                return false;
            }

            string reason;
            if (!CanRunBehavior(drone, owner, out reason))
            {
                return false;
            }

            // Vanilla Shutdown is a death/port state, not a damage-shutdown state. Production
            // failsafes must not use EntityDrone.setShutdown or shutDown/startUpOrTurnOff shortcuts
            // because those internal write 2,1,2 sequences caused startup flapping. A lethal-shot
            // guard can own its explicit shutdown path without becoming a general Shutdown owner.
            if (targetState == EntityDrone.State.Shutdown && owner != DTIODroneBehaviorOwner.DamageShutdown)
            {
                return false;
            }

            // A Follow command must not derail an active medical self-treatment window. Owner
            // rank permits higher-priority rescue travel to interrupt, but one tick of equal
            // follow authority cannot make the drone forget its healing extraction.
            if (targetState == EntityDrone.State.MedicalAftercare && owner != DTIODroneBehaviorOwner.Medical)
            {
                return false;
            }

            EntityDrone.State previousState = drone.GetState();
            if (previousState != targetState)
            {
                drone.SetState(targetState, sync);
            }

            LastTransitions[drone.entityId] = new TransitionRecord(
                owner,
                previousState,
                targetState,
                source);
            return true;
        }

        /// <summary>
        /// Runs the gate as PlayerCommand, the only owner allowed past the vanilla Shutdown rule. A
        /// damage shutdown is refused before the gate runs.
        /// </summary>
        public static bool TryWakeForPlayerCommand(
            EntityDrone drone,
            EntityDrone.State targetState,
            bool sync,
            string source)
        {
            string reason;
            if (drone == null || drone.Health <= 1 || drone.isShutdownPending ||
                !CanRunBehavior(drone, DTIODroneBehaviorOwner.PlayerCommand, out reason))
            {
                return false;
            }

            // Include a genuinely shutdown instance. A plain transition write toward startup/home/follow
            // has proven inert after shutdown under real power, while clearing the vanilla flag first
            // lets the command progress through StartUpOrTurnOff instead of repeating same-state no-op.
            if (drone.GetState() == EntityDrone.State.Shutdown)
            {
                drone.setShutdown(false);
            }

            return TryTransitionState(drone, DTIODroneBehaviorOwner.PlayerCommand, targetState, sync, source);
        }

        /// <summary>
        /// Health at or below 1, or a pending shutdown flag, means damage shutdown. The gates above
        /// repeat the same test inline.
        /// </summary>
        public static bool IsDamageShutdown(EntityDrone drone)
        {
            return drone != null && (drone.Health <= 1 || drone.isShutdownPending);
        }

        /// <summary>
        /// Returns true whenever the drone is in damage shutdown, on client or server. The hold and
        /// both leases are stripped everywhere first, so no claim outlives the shutdown, and only
        /// the server then runs the vanilla shutdown steps.
        /// </summary>
        public static bool EnforceDamageShutdown(EntityDrone drone, string source)
        {
            if (!IsDamageShutdown(drone))
            {
                return false;
            }

            YieldInteractionStateHold(drone, "damage-shutdown");
            StateLeases.Remove(drone.entityId);
            MotionLeases.Remove(drone.entityId);
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            if (connectionManager == null || !connectionManager.IsServer)
            {
                return true;
            }

            EntityDrone.State previousState = drone.GetState();
            // Runs when the drone is not yet in Shutdown or still has a pending flag. Attack,
            // revenge target and path are cleared and collision is restored before
            // performShutdown.
            if (previousState != EntityDrone.State.Shutdown || drone.isShutdownPending)
            {
                DTIODroneGunRuntime.SetActiveAttack(drone, false);
                drone.SetRevengeTarget(null);
                drone.SetAttackTarget(null, 0);
                drone.OnPathInterupted();
                DTIODroneCollisionTuner.RestoreDrone(drone, "damage-shutdown");
                drone.performShutdown();
                LastTransitions[drone.entityId] = new TransitionRecord(
                    DTIODroneBehaviorOwner.DamageShutdown,
                    previousState,
                    EntityDrone.State.Shutdown,
                    source);
            }

            // The guard can be called from several cheap late-Update hooks and visual prefix hooks on the
            // same shutdown frame. Keep the shutdown enforcement idempotent, but emit each visible lifecycle
            // transition only once.
            bool firstObservation = DamageShutdownEvidence.Add(drone.entityId);
            if (firstObservation)
            {
                DTIOLog.Evidence("DTIO-DRONE-SHUTDOWN-GUARD-1.1.14 drone=" + drone.entityId +
                                 " health=" + drone.Health +
                                 " previous=" + previousState +
                                 " current=" + drone.GetState() +
                                 " source=" + (source ?? "none"));
            }

            return true;
        }

        /// <summary>
        /// Creates the hold on first use and afterwards reuses it, replacing its forced state.
        /// There is no owner ranking here, only the task-runtime gate and the medical yield.
        /// </summary>
        public static bool TryAcquireInteractionStateHold(EntityDrone drone, EntityDrone.State forcedState)
        {
            if (!IsTaskRuntimeAllowed(drone))
            {
                return false;
            }

            // Only the args-less vanilla UpdateTick is vulnerable to its transitionState probability
            // override. Do not let any transition of a shared medical schedule consume or refresh the
            // interaction hold that started the same logical session.
            if (IsMedicalStateActive(drone))
            {
                YieldInteractionStateHold(drone, "medical-active");
                return false;
            }

            InteractionStateHold hold;
            if (!InteractionStateHolds.TryGetValue(drone.entityId, out hold))
            {
                hold = new InteractionStateHold();
                InteractionStateHolds[drone.entityId] = hold;
            }

            hold.ForcedState = forcedState;
            hold.Active = true;
            return true;
        }

        public static bool TryReleaseInteractionStateHold(EntityDrone drone, string source)
        {
            if (drone == null)
            {
                return false;
            }

            InteractionStateHold hold;
            if (!InteractionStateHolds.TryGetValue(drone.entityId, out hold) || !hold.Active)
            {
                return false;
            }

            // The hold is removed before validation, so every call ends it. True means the drone
            // was still in the forced state with an Interact transition and no attack target.
            InteractionStateHolds.Remove(drone.entityId);
            // Completion callbacks can arrive late. If a higher owner has moved the drone on, the hold must
            // be discarded without overwriting the newer state.
            if (!IsTaskRuntimeAllowed(drone) || IsMedicalStateActive(drone) ||
                drone.GetState() != hold.ForcedState || drone.transitionState != EntityDrone.State.Interact ||
                drone.GetAttackTarget() != null)
            {
                DTIOLog.Medic("interaction-release-yield",
                    "drone=" + drone.entityId +
                    " state=" + drone.GetState() +
                    " transition=" + drone.transitionState +
                    " forced=" + hold.ForcedState +
                    " source=" + (source ?? "none"));
                return false;
            }

            return true;
        }

        /// <summary>
        /// Does nothing when no hold exists; a log line appears only when a hold was actually
        /// removed.
        /// </summary>
        public static void YieldInteractionStateHold(EntityDrone drone, string source)
        {
            if (drone == null || !InteractionStateHolds.Remove(drone.entityId))
            {
                return;
            }

            DTIOLog.Medic("interaction-hold-yield",
                "drone=" + drone.entityId +
                " state=" + drone.GetState() +
                " transition=" + drone.transitionState +
                " source=" + (source ?? "none"));
        }

        /// <summary>
        /// Medical counts as active if either the current or the pending vanilla state is
        /// MedicalAftercare, or if the medic runtime reports manual heal priority.
        /// </summary>
        public static bool IsMedicalStateActive(EntityDrone drone)
        {
            return drone != null &&
                   (drone.GetState() == EntityDrone.State.MedicalAftercare ||
                    drone.transitionState == EntityDrone.State.MedicalAftercare ||
                    DTIODroneMedicRuntime.IsManualHealPriorityActive(drone));
        }

        /// <summary>
        /// Mutable, so one instance per drone is reused across acquisitions.
        /// </summary>
        private sealed class InteractionStateHold
        {
            public EntityDrone.State ForcedState;
            public bool Active;
        }

        /// <summary>
        /// ExpectedState, ExpiresAt and Source are mutable so that renewal updates the stored
        /// object. Owner is fixed, so a change of owner replaces the whole lease.
        /// </summary>
        private sealed class StateLease
        {
            public readonly DTIODroneBehaviorOwner Owner;
            public EntityDrone.State ExpectedState;
            public float ExpiresAt;
            public string Source;

            public StateLease(DTIODroneBehaviorOwner owner, EntityDrone.State expectedState, float expiresAt,
                string source)
            {
                Owner = owner;
                ExpectedState = expectedState;
                ExpiresAt = expiresAt;
                Source = source ?? string.Empty;
            }
        }

        /// <summary>
        /// Fully immutable, so every renewal stores a new instance.
        /// </summary>
        private sealed class MotionLease
        {
            public readonly DTIODroneBehaviorOwner Owner;
            public readonly int Generation;
            public readonly string Task;
            public readonly string Source;
            public readonly float ExpiresAt;

            public MotionLease(DTIODroneBehaviorOwner owner, int generation, string task, float expiresAt,
                string source)
            {
                Owner = owner;
                Generation = generation;
                Task = task ?? string.Empty;
                ExpiresAt = expiresAt;
                Source = source ?? string.Empty;
            }
        }

        /// <summary>
        /// The last transition for each drone, written by TryTransitionState and
        /// EnforceDamageShutdown, including same-state calls.
        /// </summary>
        private sealed class TransitionRecord
        {
            public readonly DTIODroneBehaviorOwner Owner;
            public readonly EntityDrone.State Previous;
            public readonly EntityDrone.State Target;
            public readonly string Source;

            public TransitionRecord(DTIODroneBehaviorOwner owner, EntityDrone.State previous,
                EntityDrone.State target, string source)
            {
                Owner = owner;
                Previous = previous;
                Target = target;
                Source = source ?? string.Empty;
            }
        }

        /// <summary>
        /// Clears the follow route runtime and every table here, so no lease, hold or evidence mark
        /// carries into the next world.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            DTIODroneFollowRouteRuntime.Clear();
            InteractionStateHolds.Clear();
            StateLeases.Clear();
            MotionLeases.Clear();
            DamageShutdownEvidence.Clear();
            LastTransitions.Clear();
        }

        /// <summary>
        /// Does the same clearing as OnWorldShuttingDown, for game shutdown.
        /// </summary>
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            DTIODroneFollowRouteRuntime.Clear();
            InteractionStateHolds.Clear();
            StateLeases.Clear();
            MotionLeases.Clear();
            DamageShutdownEvidence.Clear();
            LastTransitions.Clear();
        }
    }
}
