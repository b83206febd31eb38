/*
 * Turns effect_group entries whose triggered_effect uses the custom onDTIOMoveDistance trigger
 * into distance-based actions. RegisterFromXml parses each matching step once into an Entry kept
 * in a static list. UpdatePlayer is called each game update by the runtime with the player's
 * latest movement delta, and it fires entries whose source buff is active on that player. Progress
 * for each entry lives in a TimingState that the runtime looks up by entry key, so every player
 * tracks every entry separately. UpdateDistance decides when to fire from the accumulated
 * distance, and Execute builds event parameters and runs the parsed stock action when its
 * requirements pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Xml.Linq;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOMedicalMovementTriggerDispatcher
    {
        /// <summary>
        /// Value of the trigger attribute that marks a triggered_effect as a distance trigger;
        /// IsCustomTrigger compares it case-insensitively.
        /// </summary>
        internal const string MoveDistanceTriggerName = "onDTIOMoveDistance";
        /// <summary>
        /// Built-in trigger name written into the copy that goes to the stock action parser. It is
        /// also the event type later passed to CanExecute, so the two must stay in step.
        /// </summary>
        private const string ParserTriggerName = "onSelfDamagedOther";
        /// <summary>
        /// Tolerance for float accumulation: with a 10 m threshold, an accumulated 9.99995 m counts
        /// as reached.
        /// </summary>
        private const float Epsilon = 0.0001f;
        /// <summary>
        /// Registered entries, shared by all players. EntryKeys holds their keys, so a step
        /// registered twice is added only once.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        private static readonly HashSet<string> EntryKeys = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Lets the runtime skip its per-tick work when nothing was registered.
        /// </summary>
        internal static bool HasEntries => Entries.Count > 0;

        internal static bool IsCustomTrigger(XElement element)
        {
            return element != null
                && element.Name == "triggered_effect"
                && string.Equals(element.GetAttribute("trigger"), MoveDistanceTriggerName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Scans only direct effect_group children and their direct triggered_effect children.
        /// Steps with another trigger, or whose action fails to parse, are skipped. Requirements
        /// come from the enclosing effect_group, so every step in a group shares them.
        /// </summary>
        internal static void RegisterFromXml(XElement element, MinEffectController.SourceParentType parentType, object parentPointer)
        {
            if (element == null)
            {
                return;
            }

            // Resolved once per element so every entry from it carries the same pointer, which
            // BuildKey and TryGetActiveBuff both depend on.
            object stableParentPointer = ResolveStableParentPointer(element, parentType, parentPointer);

            foreach (XElement child in element.Elements("effect_group"))
            {
                foreach (XElement step in child.Elements("triggered_effect"))
                {
                    if (!IsCustomTrigger(step))
                    {
                        continue;
                    }

                    MinEventActionBase action = ParseAction(step);
                    if (action == null)
                    {
                        continue;
                    }

                    var entry = new Entry
                    {
                        ParentType = parentType,
                        ParentPointer = stableParentPointer,
                        Action = action,
                        Requirements = RequirementBase.ParseRequirementGroup(child)
                    };

                    // Reads the distance attributes from the original step; ParseAction removed
                    // them only from its own copy.
                    entry.Configure(step);
                    // Two identical steps in the same group produce the same key, so only the
                    // first is kept. The key also selects the per-player TimingState.
                    entry.Key = BuildKey(entry, child, step);
                    if (EntryKeys.Add(entry.Key))
                    {
                        Entries.Add(entry);
                    }
                }
            }
        }

        /// <summary>
        /// Only buff-sourced entries are considered. Because the condition below short-circuits,
        /// distance is counted and mismatch resets happen only while the source buff is active and
        /// unpaused. Movement made while the buff is absent is never banked.
        /// </summary>
        internal static void UpdatePlayer(EntityPlayer player, DTIOMedicalMovementTriggerRuntime.PlayerMovementState state)
        {
            if (player == null || state == null || player.Buffs == null || player.Buffs.ActiveBuffs == null)
            {
                return;
            }

            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                if (entry.ParentType != MinEffectController.SourceParentType.BuffClass)
                {
                    continue;
                }

                bool movementMismatch = !entry.MatchesMovement(player);
                DTIOMedicalMovementTriggerRuntime.TimingState timing = state.GetTiming(entry.Key);
                if (TryGetActiveBuff(player, entry.ParentPointer, out BuffValue sourceBuff)
                    && UpdateDistance(entry, timing, state.LastDistanceDelta, movementMismatch))
                {
                    Execute(entry, player, sourceBuff);
                }
            }
        }

        /// <summary>
        /// Returns true when the entry should fire now. Example with Threshold 10, Interval 5 and
        /// Repeat true: deltas totalling 10.3 fire once, leaving 0.3 accumulated and the next mark
        /// at 5, and a further 4.7 fires again. With Repeat false the entry fires once and then
        /// stays silent until Reset clears Fired. A threshold of zero or less disables the entry.
        /// </summary>
        private static bool UpdateDistance(Entry entry, DTIOMedicalMovementTriggerRuntime.TimingState state, float distanceDelta, bool movementMismatch)
        {
            if (entry == null || state == null || entry.Threshold <= 0.0f)
            {
                return false;
            }

            // Movement outside the tag filter adds no distance. With reset enabled it also
            // discards progress and re-arms a non-repeating entry; otherwise progress is only
            // paused.
            if (movementMismatch)
            {
                if (entry.ResetOnMovementMismatch)
                {
                    state.Reset(entry.Threshold);
                }
                return false;
            }

            if (distanceDelta > 0.0f)
            {
                state.DistanceAccumulated += distanceDelta;
            }

            // A fresh TimingState starts at zero, so the first mark is set to the threshold here.
            if (state.NextDistanceFire <= 0.0f)
            {
                state.NextDistanceFire = entry.Threshold;
            }

            if (state.DistanceAccumulated + Epsilon < state.NextDistanceFire || (!entry.Repeat && state.Fired))
            {
                return false;
            }

            state.Fired = true;
            if (entry.Repeat)
            {
                // Carries any overshoot into the next interval instead of dropping it, clamped so
                // it never goes negative.
                state.DistanceAccumulated = Math.Max(0.0f, state.DistanceAccumulated - state.NextDistanceFire);
                // After the first fire, later fires use Interval, which Configure defaults to
                // Threshold.
                state.NextDistanceFire = entry.Interval > 0.0f ? entry.Interval : entry.Threshold;
            }
            return true;
        }

        /// <summary>
        /// Reuses the player's MinEventContext, or the shared cached params when that is null, and
        /// overwrites each field it relies on before use. Exceptions are logged and swallowed so
        /// one failing entry does not stop the remaining entries for this player.
        /// </summary>
        private static void Execute(Entry entry, EntityPlayer player, BuffValue sourceBuff)
        {
            try
            {
                ItemValue currentItem = player.inventory != null ? player.inventory.holdingItemItemValue : null;
                MinEventParams triggerParams = player.MinEventContext ?? MinEventParams.CachedEventParam;
                triggerParams.ParentType = MinEffectController.SourceParentType.BuffClass;
                triggerParams.Self = player;
                triggerParams.Instigator = player;
                triggerParams.Other = null;
                triggerParams.Others = null;
                triggerParams.ItemValue = currentItem;
                triggerParams.Position = player.GetPosition();
                triggerParams.Tags = player.CurrentStanceTag | player.CurrentMovementTag;
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                EntityPlayerLocal primaryPlayer = world != null ? world.GetPrimaryPlayer() : null;
                // True only when the player is the world's primary local player; false when there
                // is no world or no primary player.
                triggerParams.IsLocal = primaryPlayer != null && primaryPlayer.entityId == player.entityId;
                triggerParams.Seed = currentItem?.Seed ?? 0;
                triggerParams.ProgressionValue = null;
                triggerParams.Buff = sourceBuff;

                if (entry.Requirements == null || entry.Requirements.IsValid(triggerParams))
                {
                    // Asks with the event type that ParseAction wrote into the copied element,
                    // matching how the action was parsed.
                    if (entry.Action.CanExecute(MinEventTypes.onSelfDamagedOther, triggerParams))
                    {
                        entry.Action.Execute(triggerParams);
                    }
                }
            }
            catch (Exception ex)
            {
                DTIOLog.Medic("movement-trigger-failed", "error=" + ex.Message);
            }
        }

        /// <summary>
        /// Compares the stored pointer's string form with active buff class names,
        /// case-insensitively, and skips paused buffs. The first match is returned, and a null or
        /// empty name never matches.
        /// </summary>
        private static bool TryGetActiveBuff(EntityPlayer player, object parentPointer, out BuffValue sourceBuff)
        {
            sourceBuff = null;
            string buffName = parentPointer?.ToString();
            if (string.IsNullOrEmpty(buffName))
            {
                return false;
            }

            for (int i = 0; i < player.Buffs.ActiveBuffs.Count; i++)
            {
                BuffValue candidate = player.Buffs.ActiveBuffs[i];
                if (candidate != null &&
                    !candidate.Paused &&
                    candidate.BuffClass != null &&
                    string.Equals(candidate.BuffClass.Name, buffName, StringComparison.OrdinalIgnoreCase))
                {
                    sourceBuff = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Copies the step so the registered XML stays untouched. It swaps in a built-in trigger
        /// name and removes the custom attributes (setting a value of null removes an attribute)
        /// before the stock parser sees it. Parse errors are logged and return null, which
        /// RegisterFromXml skips.
        /// </summary>
        private static MinEventActionBase ParseAction(XElement element)
        {
            try
            {
                var actionElement = new XElement(element);
                actionElement.SetAttributeValue("trigger", ParserTriggerName);
                actionElement.SetAttributeValue("value", null);
                actionElement.SetAttributeValue("movement_tags", null);
                actionElement.SetAttributeValue("reset", null);
                actionElement.SetAttributeValue("repeat", null);
                actionElement.SetAttributeValue("distance_interval", null);
                actionElement.SetAttributeValue("repeat_interval", null);
                actionElement.SetAttributeValue("tick_interval", null);

                return MinEventActionBase.ParseAction(actionElement);
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("onDTIOMoveDistance action parse failed: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// For a buff element with a non-empty name, returns that name string so entries are keyed
        /// and matched by buff name. Otherwise the given pointer is passed through unchanged.
        /// </summary>
        internal static object ResolveStableParentPointer(XElement element, MinEffectController.SourceParentType parentType, object parentPointer)
        {
            if (parentType == MinEffectController.SourceParentType.BuffClass
                && element != null
                && string.Equals(element.Name.LocalName, "buff", StringComparison.OrdinalIgnoreCase))
            {
                string buffName = element.GetAttribute("name");
                if (!string.IsNullOrEmpty(buffName))
                {
                    return buffName;
                }
            }

            return parentPointer;
        }

        /// <summary>
        /// Joins the parent type, pointer text and the unformatted XML of group and step with a
        /// pipe; a null pointer adds an empty segment.
        /// </summary>
        private static string BuildKey(Entry entry, XElement effectGroup, XElement triggeredEffect)
        {
            return entry.ParentType.ToString() + "|"
                + (entry.ParentPointer != null ? entry.ParentPointer.ToString() : string.Empty) + "|"
                + effectGroup.ToString(SaveOptions.DisableFormatting) + "|"
                + triggeredEffect.ToString(SaveOptions.DisableFormatting);
        }

        /// <summary>
        /// One parsed distance trigger. Repeat and ResetOnMovementMismatch default to true.
        /// MovementTags stays empty unless movement_tags is given, and an empty filter matches any
        /// movement.
        /// </summary>
        internal sealed class Entry
        {
            internal MinEffectController.SourceParentType ParentType;
            internal object ParentPointer;
            internal MinEventActionBase Action;
            internal RequirementGroup Requirements;
            internal string Key;
            internal float Threshold;
            internal float Interval;
            internal bool Repeat = true;
            internal bool ResetOnMovementMismatch = true;
            internal FastTags<TagGroup.Global> MovementTags;

            internal void Configure(XElement element)
            {
                // A missing or unparseable value gives 0, which disables the entry in
                // UpdateDistance.
                Threshold = ParseFloat(element.GetAttribute("value"), 0.0f);
                // The first non-empty of the three attributes wins even if it does not parse:
                // distance_interval x with repeat_interval 3 gives the threshold, not 3.
                Interval = ParseFloat(FirstNonEmpty(
                    element.GetAttribute("distance_interval"),
                    element.GetAttribute("repeat_interval"),
                    element.GetAttribute("tick_interval")), Threshold);
                Repeat = ParseBool(element.GetAttribute("repeat"), true);
                ResetOnMovementMismatch = ParseBool(element.GetAttribute("reset"), true);

                string movementTags = NormalizeTagList(element.GetAttribute("movement_tags"));
                if (!string.IsNullOrEmpty(movementTags))
                {
                    MovementTags = FastTags<TagGroup.Global>.Parse(movementTags);
                }
            }

            /// <summary>
            /// A null entity never matches. Otherwise any overlap between the entity's current
            /// movement tag and the filter is enough.
            /// </summary>
            internal bool MatchesMovement(EntityAlive entity)
            {
                return entity != null && (MovementTags.IsEmpty || entity.CurrentMovementTag.Test_AnySet(MovementTags));
            }

            /// <summary>
            /// Trims each comma-separated name and maps still to idle, so Run, still becomes
            /// Run,idle. Null or empty input is returned as is.
            /// </summary>
            private static string NormalizeTagList(string text)
            {
                if (string.IsNullOrEmpty(text))
                {
                    return text;
                }

                string[] parts = text.Split(',');
                for (int i = 0; i < parts.Length; i++)
                {
                    string part = parts[i].Trim();
                    parts[i] = string.Equals(part, "still", StringComparison.OrdinalIgnoreCase) ? "idle" : part;
                }
                return string.Join(",", parts);
            }

            /// <summary>
            /// Parses with the invariant culture, so 2.5 reads as 2.5 under any system locale;
            /// empty or invalid text gives the fallback.
            /// </summary>
            internal static float ParseFloat(string text, float fallback)
            {
                return string.IsNullOrEmpty(text) || !float.TryParse(text, NumberStyles.Any, CultureInfo.InvariantCulture, out float value)
                    ? fallback
                    : value;
            }

            /// <summary>
            /// Accepts true or false in any letter case; anything else, including 1 or yes, gives
            /// the fallback.
            /// </summary>
            internal static bool ParseBool(string text, bool fallback)
            {
                return string.IsNullOrEmpty(text) || !bool.TryParse(text, out bool value) ? fallback : value;
            }

            /// <summary>
            /// Returns null when every value is null or empty, or when the array itself is null.
            /// </summary>
            internal static string FirstNonEmpty(params string[] values)
            {
                for (int i = 0; values != null && i < values.Length; i++)
                {
                    if (!string.IsNullOrEmpty(values[i]))
                    {
                        return values[i];
                    }
                }
                return null;
            }
        }
    }
}
