/*
 * Turns each per-drone combat HUD state observed on a tick into at most one spoken line per call.
 * A per-drone DialogueState detects target and state changes and holds a one-slot pending message.
 * Observe first tries the player-wide infection warning, then queues a combat line from the
 * transition, then flushes it only if the infection warning stayed silent. Flush applies a
 * per-topic cooldown that all drones share. All state is static and is wiped when the observed
 * owner player changes or when Reset runs.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // Runtime speech director anchored to the owner player, sequenced per drone.
    internal static class DTIODroneCombatDialogueRuntime
    {
        /// <summary>
        /// Holds the values from this drone's previous Observe call, plus a single pending-message
        /// slot that Queue fills and Flush or ClearPending empties.
        /// </summary>
        private sealed class DialogueState
        {
            internal DTIODroneHudCombatState CombatState;
            /// <summary>
            /// -1 means no target seen yet, so the first call with any real target counts as a
            /// target change.
            /// </summary>
            internal int TargetEntityId = -1;
            internal bool OpenableDoorRoute;
            /// <summary>
            /// Time.time after which a continuing-search reminder may be queued; 0 lets the next
            /// unchanged ThreatSearching call queue one at once.
            /// </summary>
            internal float NextThreatReminderAt;
            /// <summary>
            /// Null or empty means nothing is pending; Queue will not overwrite a non-empty key, so
            /// the first line queued wins.
            /// </summary>
            internal string PendingKey;
            internal DialogueTopic PendingTopic;
            internal bool PendingIsError;
        }

        /// <summary>
        /// Applied per topic in Flush: a Firing line sent at t=30 blocks every drone's Firing line
        /// until t=40.
        /// </summary>
        private const float StateDialogueCooldownSeconds = 10f;
        private const float ThreatReminderSeconds = 10f;
        /// <summary>
        /// While the infection band does not rise, a warning repeats at most once per this
        /// interval.
        /// </summary>
        private const float InfectionReminderSeconds = 90f;
        /// <summary>
        /// Compared with player.ThreatLevel.Numeric; at or above it, search and route lines use the
        /// cluster and purge variants.
        /// </summary>
        private const float MassThreatThreshold = 0.75f;

        private static readonly Dictionary<int, DialogueState> States =
            new Dictionary<int, DialogueState>();
        /// <summary>
        /// Keyed by topic rather than drone, so one drone's line silences the same topic for the
        /// whole fleet.
        /// </summary>
        private static readonly Dictionary<DialogueTopic, float> NextTopicMessageAt =
            new Dictionary<DialogueTopic, float>();
        private static int dialogueOwnerEntityId = -1;
        private static int infectionOwnerEntityId = -1;
        /// <summary>
        /// Highest band (1 to 5) announced since infection was last zero; 0 means none yet.
        /// </summary>
        private static int infectionAlertBand;
        private static float nextInfectionReminderAt;

        private enum DialogueTopic : byte
        {
            None,
            ThreatSearching,
            RouteConfirmed,
            Firing,
            RaidConfirmed,
            TargetNeutralized
        }

        /// <summary>
        /// Ignores drones the given player does not own; the drone's combat view is compared
        /// against what the previous call stored for it.
        /// </summary>
        internal static void Observe(
            EntityPlayerLocal player,
            EntityDrone drone,
            DTIODroneHudCombatState combatState,
            int targetEntityId,
            bool openableDoorRoute)
        {
            if (player == null || drone == null || !drone.belongsToPlayerId(player.entityId))
            {
                return;
            }

            // Must run before the state lookup, because a change of owner empties States.
            EnsureOwner(player.entityId);
            DialogueState state;
            if (!States.TryGetValue(drone.entityId, out state) || state == null)
            {
                state = new DialogueState();
                States[drone.entityId] = state;
            }

            bool infectionSpoke = TrySpeakInfectionWarning(player, drone, state);
            // Both flags are taken before the state is overwritten at the end of the method.
            bool targetChanged = targetEntityId != state.TargetEntityId;
            bool stateChanged = combatState != state.CombatState;
            if (targetChanged)
            {
                // Drops any line pending for the old target, so it is not spoken about the new one
                // and does not block Queue from taking a new key.
                ClearPending(state);
            }

            if (combatState == DTIODroneHudCombatState.None)
            {
                // When combat ends with a known positive target that is now dead,
                // TargetNeutralized is queued; any other ending silently discards whatever was
                // pending.
                if (state.TargetEntityId > 0 && IsTargetNeutralized(state.TargetEntityId))
                {
                    Queue(
                        state,
                        DialogueTopic.TargetNeutralized,
                        "dtioSpeechTargetNeutralized",
                        false);
                }
                else
                {
                    ClearPending(state);
                }

                state.NextThreatReminderAt = 0f;
            }
            else if (targetChanged || stateChanged)
            {
                // Any change of target or state queues an entry line; for example, ThreatSearching
                // to Firing queues the target-locked line.
                QueueCombatTransition(
                    player, drone, state, combatState, targetEntityId, openableDoorRoute);
            }
            else if (combatState == DTIODroneHudCombatState.ThreatSearching
                     && Time.time >= state.NextThreatReminderAt)
            {
                // An unchanged search repeats: search entered at t=5 sets the reminder to 15; a
                // call at 14 does nothing, while a call at 15.2 queues this line and moves the
                // reminder to 25.2, even if Flush then drops it for the topic cooldown.
                Queue(
                    state,
                    DialogueTopic.ThreatSearching,
                    "dtioSpeechThreatSearchContinuing",
                    false);
                state.NextThreatReminderAt = Time.time + ThreatReminderSeconds;
            }

            // Stored only after the decisions above, so the next call compares against this call's
            // values.
            state.CombatState = combatState;
            state.TargetEntityId = targetEntityId;
            state.OpenableDoorRoute = openableDoorRoute;
            // When the infection warning spoke, the pending line is kept rather than cleared and
            // can flush on a later call, unless a target change or the end of combat clears it
            // first.
            if (!infectionSpoke)
            {
                Flush(player, drone, state);
            }
        }

        /// <summary>
        /// Also resets infection tracking, which an owner switch in EnsureOwner leaves alone.
        /// </summary>
        internal static void Reset()
        {
            States.Clear();
            NextTopicMessageAt.Clear();
            dialogueOwnerEntityId = -1;
            infectionOwnerEntityId = -1;
            infectionAlertBand = 0;
            nextInfectionReminderAt = 0f;
        }

        private static void QueueCombatTransition(
            EntityPlayerLocal player,
            EntityDrone drone,
            DialogueState state,
            DTIODroneHudCombatState combatState,
            int targetEntityId,
            bool openableDoorRoute)
        {
            bool massThreat = IsMassThreat(player);
            string key;
            switch (combatState)
            {
                case DTIODroneHudCombatState.ThreatSearching:
                    // Outside mass threat, the parity of drone id XOR target id picks a stable
                    // line per pair: drone 10 with target 7 gives 13, odd, so the bioform line;
                    // with target 8 it gives 2, even, so threat detected.
                    key = massThreat
                        ? "dtioSpeechThreatClusterSearching"
                        : ((drone.entityId ^ targetEntityId) & 1) == 0
                            ? "dtioSpeechThreatDetected"
                            : "dtioSpeechThreatBioform";
                    // Entering search schedules the first continuing reminder ten seconds later.
                    state.NextThreatReminderAt = Time.time + ThreatReminderSeconds;
                    break;
                case DTIODroneHudCombatState.RouteConfirmed:
                    // A door route takes precedence over mass threat.
                    key = openableDoorRoute
                        ? "dtioSpeechBreachProtocol"
                        : massThreat
                            ? "dtioSpeechPurgeProtocol"
                            : "dtioSpeechClearanceProtocol";
                    break;
                case DTIODroneHudCombatState.Firing:
                    key = "dtioSpeechTargetLocked";
                    break;
                case DTIODroneHudCombatState.RaidConfirmed:
                    key = "dtioSpeechRaidProtocol";
                    break;
                // None never reaches here because Observe handles it first; any other unlisted
                // state queues nothing.
                default:
                    return;
            }

            Queue(state, ToDialogueTopic(combatState), key, false);
        }

        private static void Queue(
            DialogueState state, DialogueTopic topic, string key, bool isError)
        {
            if (state == null || string.IsNullOrEmpty(key)
                || !string.IsNullOrEmpty(state.PendingKey))
            {
                return;
            }

            state.PendingKey = key;
            state.PendingTopic = topic;
            state.PendingIsError = isError;
        }

        /// <summary>
        /// Sends the pending line unless its topic is cooling down; either way the slot is emptied,
        /// so a blocked line is dropped rather than retried.
        /// </summary>
        private static void Flush(
            EntityPlayerLocal player, EntityDrone drone, DialogueState state)
        {
            if (state == null || string.IsNullOrEmpty(state.PendingKey))
            {
                return;
            }

            float now = Time.time;
            float blockedUntil;
            if (NextTopicMessageAt.TryGetValue(state.PendingTopic, out blockedUntil)
                && now < blockedUntil)
            {
                ClearPending(state);
                return;
            }

            DTIODroneAutoLootRuntime.SendRuntimeHudMessageKey(
                drone, player, state.PendingKey, state.PendingIsError);
            DTIODroneCombatSoundRuntime.PlayForDialogue(drone, state.PendingKey);
            // The cooldown starts only when a line is actually sent.
            NextTopicMessageAt[state.PendingTopic] = now + StateDialogueCooldownSeconds;
            ClearPending(state);
        }

        /// <summary>
        /// Works per player, not per drone, so whichever drone is observed first on a tick speaks
        /// the warning. Returns true only when a warning was sent during this call.
        /// </summary>
        private static bool TrySpeakInfectionWarning(
            EntityPlayerLocal player, EntityDrone drone, DialogueState state)
        {
            if (player.Buffs == null)
            {
                return false;
            }

            // A different player starts infection tracking from scratch.
            if (infectionOwnerEntityId != player.entityId)
            {
                infectionOwnerEntityId = player.entityId;
                infectionAlertBand = 0;
                nextInfectionReminderAt = 0f;
            }

            float infection = Mathf.Clamp(
                player.Buffs.GetCustomVar(".infectionDisplayPerc"), 0f, 100f);
            if (infection <= 0f)
            {
                infectionAlertBand = 0;
                nextInfectionReminderAt = 0f;
                return false;
            }

            // Bands, for example: 0.5 gives 1, 30 gives 2, 60 gives 3, 80 gives 4, 96 gives 5.
            int band = infection >= 95f ? 5
                : infection >= 75f ? 4
                : infection >= 50f ? 3
                : infection >= 25f ? 2 : 1;
            // Speaks when the band rises above the announced one or the reminder is due: after
            // band 2 is announced at t=100, a reading of 60 (band 3) speaks at once, while 40
            // stays silent until t=190.
            if (band <= infectionAlertBand && Time.time < nextInfectionReminderAt)
            {
                return false;
            }

            // Rounds up so any nonzero infection shows at least 1; 49.1 shows as 50.
            int displayed = Mathf.Clamp(Mathf.CeilToInt(infection), 1, 100);
            string text = DTIOLocalization.Format("dtioSpeechInfectionWarning", displayed);
            DTIODroneAutoLootRuntime.SendRuntimeHudMessage(drone, player, text, true);
            DTIODroneCombatSoundRuntime.PlayInfectionWarning();
            // Max keeps the band from falling while infection eases but stays above zero: after 80
            // falls to 40, band 4 is kept, so a climb back to 60 waits for the reminder.
            infectionAlertBand = Mathf.Max(infectionAlertBand, band);
            nextInfectionReminderAt = Time.time + InfectionReminderSeconds;
            return true;
        }

        /// <summary>
        /// Switching owners clears per-drone states and topic cooldowns only; infection tracking
        /// has its own owner check.
        /// </summary>
        private static void EnsureOwner(int playerEntityId)
        {
            if (dialogueOwnerEntityId == playerEntityId)
            {
                return;
            }

            States.Clear();
            NextTopicMessageAt.Clear();
            dialogueOwnerEntityId = playerEntityId;
        }

        /// <summary>
        /// TargetNeutralized is never produced here; it is queued directly by Observe.
        /// </summary>
        private static DialogueTopic ToDialogueTopic(DTIODroneHudCombatState combatState)
        {
            switch (combatState)
            {
                case DTIODroneHudCombatState.ThreatSearching:
                    return DialogueTopic.ThreatSearching;
                case DTIODroneHudCombatState.RouteConfirmed:
                    return DialogueTopic.RouteConfirmed;
                case DTIODroneHudCombatState.Firing:
                    return DialogueTopic.Firing;
                case DTIODroneHudCombatState.RaidConfirmed:
                    return DialogueTopic.RaidConfirmed;
                default:
                    return DialogueTopic.None;
            }
        }

        private static void ClearPending(DialogueState state)
        {
            if (state == null)
            {
                return;
            }

            state.PendingKey = null;
            state.PendingTopic = DialogueTopic.None;
            state.PendingIsError = false;
        }

        /// <summary>
        /// A null player or ThreatLevel counts as no mass threat.
        /// </summary>
        private static bool IsMassThreat(EntityPlayerLocal player)
        {
            return player != null
                   && player.ThreatLevel != null
                   && player.ThreatLevel.Numeric >= MassThreatThreshold;
        }

        /// <summary>
        /// An unknown id, or an entity that is not EntityAlive, counts as not neutralized, so such
        /// a combat ends without a line.
        /// </summary>
        private static bool IsTargetNeutralized(int targetEntityId)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityAlive target = world != null
                ? world.GetEntity(targetEntityId) as EntityAlive
                : null;
            return target != null && target.IsDead();
        }
    }
}
