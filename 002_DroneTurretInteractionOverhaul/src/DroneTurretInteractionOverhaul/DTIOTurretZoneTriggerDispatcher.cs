/*
 * RegisterFromXml walks an item's or modifier's effect groups and turns each zone triggered effect
 * into an Entry in the shared Entries list, with EntryKeys rejecting repeats of the same parent
 * and XML text. Each entry's action is parsed by the vanilla parser from a copy of the element
 * that carries a vanilla trigger name and no zone attributes. Configure reads those attributes
 * into range, layer, cvar, tag and timing settings. GetEntriesForSource later picks the entries
 * that apply to a source's item and its installed modifications, matching against the parent
 * pointer stored at registration.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using static DroneTurretInteractionOverhaul.DTIOMedicalMovementTriggerDispatcher.Entry;

namespace DroneTurretInteractionOverhaul
{
    // Keeps the onDTIOTurretZone{Enter,Stay,Exit,LayerChanged} triggered effects that the
    // ParseXml hook strips from items and item modifiers before vanilla sees them;
    // DTIOTurretZoneTriggerRuntime reads them for each turret or drone in the world.
    internal static class DTIOTurretZoneTriggerDispatcher
    {
        /// <summary>
        /// Matched case-insensitively by ResolveTriggerName, which returns these exact strings for
        /// Entry.TriggerName.
        /// </summary>
        internal const string EnterTriggerName = "onDTIOTurretZoneEnter";
        internal const string StayTriggerName = "onDTIOTurretZoneStay";
        internal const string ExitTriggerName = "onDTIOTurretZoneExit";
        internal const string LayerChangedTriggerName = "onDTIOTurretZoneLayerChanged";
        /// <summary>
        /// Entries with no zone or zone_id share this zone and use cvar names without a suffix.
        /// </summary>
        internal const string DefaultZoneId = "default";
        /// <summary>
        /// A trigger name the vanilla parser accepts, written into the parsing copy in place of the
        /// custom one.
        /// </summary>
        private const string ParserTriggerName = "onSelfBuffUpdate";
        private static readonly string[] TriggerNames =
        {
            EnterTriggerName,
            StayTriggerName,
            ExitTriggerName,
            LayerChangedTriggerName
        };

        // Attributes of the DTIO trigger that the vanilla action parser must not see.
        private static readonly string[] ZoneAttributes =
        {
            "zone",
            "zone_id",
            "range",
            "radius",
            "max_layers",
            "layer_cvar",
            "owner_layer_cvar",
            "source_count_cvar",
            "write_target_id_cvar",
            "source_tags",
            "target_tags",
            "require_source_active",
            "require_owner_alive",
            "enter_delay",
            "stay_interval",
            "repeat_interval",
            "tick_interval"
        };

        /// <summary>
        /// Registration order is kept, and it is the order in which GetEntriesForSource adds the
        /// matches for one item.
        /// </summary>
        private static readonly List<Entry> Entries = new List<Entry>();
        /// <summary>
        /// Holds the keys from BuildKey, compared ordinally, so an effect registered twice with an
        /// identical parent and XML is stored once.
        /// </summary>
        private static readonly HashSet<string> EntryKeys = new HashSet<string>(StringComparer.Ordinal);

        internal static bool HasEntries => Entries.Count > 0;

        /// <summary>
        /// The element name must be exactly triggered_effect, while the trigger value may differ in
        /// case.
        /// </summary>
        internal static bool IsCustomTurretZoneTrigger(XElement element)
        {
            return element != null
                && element.Name == "triggered_effect"
                && ResolveTriggerName(element.GetAttribute("trigger")) != null;
        }

        internal static void RegisterFromXml(XElement element, MinEffectController.SourceParentType parentType, object parentPointer)
        {
            if (element == null)
            {
                return;
            }

            // Computed once per element and shared by every entry it yields, so all of them match
            // the same items.
            object stableParentPointer = ResolveStableParentPointer(element, parentType, parentPointer);

            // Only direct effect_group children, and their direct triggered_effect children, are
            // scanned.
            foreach (XElement child in element.Elements("effect_group"))
            {
                foreach (XElement step in child.Elements("triggered_effect"))
                {
                    if (!IsCustomTurretZoneTrigger(step))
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
                        TriggerName = ResolveTriggerName(step.GetAttribute("trigger"))
                    };

                    entry.Configure(step);
                    entry.Key = BuildKey(entry, child, step);
                    // Range is 0 when neither range nor radius is given, so such an entry is
                    // logged and dropped; the check comes before EntryKeys.Add, so a dropped entry
                    // reserves no key.
                    if (entry.Range <= 0.0f)
                    {
                        DTIOLog.Warn(entry.TriggerName + " without a positive range is ignored (parent=" +
                            (entry.ParentPointer != null ? entry.ParentPointer.ToString() : "<none>") + ")");
                        continue;
                    }

                    // Add returns false for a known key, e.g. when the same item's XML is parsed
                    // again, so the first entry is kept.
                    if (EntryKeys.Add(entry.Key))
                    {
                        Entries.Add(entry);
                    }
                }
            }
        }

        // Adds to entries every zone trigger declared by the source's item or by one of the
        // modifications installed on it.
        internal static void GetEntriesForSource(ItemValue sourceItem, List<Entry> entries)
        {
            if (entries == null || sourceItem == null || sourceItem.IsEmpty() || Entries.Count == 0)
            {
                return;
            }

            AddEntriesForItem(sourceItem, entries);
            // Modifications are checked in slot order after the item itself; empty slots are
            // skipped.
            ItemValue[] modifications = sourceItem.Modifications;
            for (int i = 0; modifications != null && i < modifications.Length; i++)
            {
                ItemValue modification = modifications[i];
                if (modification != null && !modification.IsEmpty())
                {
                    AddEntriesForItem(modification, entries);
                }
            }
        }

        private static void AddEntriesForItem(ItemValue itemValue, List<Entry> entries)
        {
            for (int i = 0; i < Entries.Count; i++)
            {
                Entry entry = Entries[i];
                // Contains compares by reference, so an entry already in the caller's list, from
                // an earlier call or from a modification of the same type, is not added twice.
                if (entry.MatchesItem(itemValue) && !entries.Contains(entry))
                {
                    entries.Add(entry);
                }
            }
        }

        private static string ResolveTriggerName(string trigger)
        {
            if (string.IsNullOrEmpty(trigger))
            {
                return null;
            }

            // Example: onDTIOTurretZoneexit returns ExitTriggerName; any other trigger, or none,
            // returns null and is not treated as a zone trigger.
            for (int i = 0; i < TriggerNames.Length; i++)
            {
                if (string.Equals(trigger, TriggerNames[i], StringComparison.OrdinalIgnoreCase))
                {
                    return TriggerNames[i];
                }
            }

            return null;
        }

        private static MinEventActionBase ParseAction(XElement element)
        {
            try
            {
                // Works on a copy, so the source element keeps its DTIO trigger and attributes.
                var actionElement = new XElement(element);
                actionElement.SetAttributeValue("trigger", ParserTriggerName);
                for (int i = 0; i < ZoneAttributes.Length; i++)
                {
                    // Setting an attribute value to null removes it, so the vanilla parser sees
                    // none of the zone settings.
                    actionElement.SetAttributeValue(ZoneAttributes[i], null);
                }

                // A parse error is logged and gives null, which makes RegisterFromXml skip only
                // that triggered effect.
                return MinEventActionBase.ParseAction(actionElement);
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("onDTIOTurretZone action parse failed: " + ex.Message);
                return null;
            }
        }

        // The buff-name rule is the medical movement trigger's; past it, a parent that the game passes without a pointer is keyed by its name.
        private static object ResolveStableParentPointer(XElement element, MinEffectController.SourceParentType parentType, object parentPointer)
        {
            object stableParentPointer = DTIOMedicalMovementTriggerDispatcher.ResolveStableParentPointer(element, parentType, parentPointer);
            // Falls back to the element's name attribute only when the shared rule yields null;
            // MatchesItem then compares that string with the item class name.
            if (stableParentPointer == null && element != null)
            {
                string name = element.GetAttribute("name");
                if (!string.IsNullOrEmpty(name))
                {
                    return name;
                }
            }

            return stableParentPointer;
        }

        private static string BuildKey(Entry entry, XElement effectGroup, XElement triggeredEffect)
        {
            // Example: parent type, pointer text, then the whole effect_group and the
            // triggered_effect serialized without indentation, joined by '|'; two identical
            // triggered effects in one group therefore share a key.
            return entry.ParentType.ToString() + "|"
                + (entry.ParentPointer != null ? entry.ParentPointer.ToString() : string.Empty) + "|"
                + effectGroup.ToString(SaveOptions.DisableFormatting) + "|"
                + triggeredEffect.ToString(SaveOptions.DisableFormatting);
        }

        internal sealed class Entry
        {
            internal MinEffectController.SourceParentType ParentType;
            internal object ParentPointer;
            internal MinEventActionBase Action;
            internal string Key;
            internal string TriggerName;
            internal string ZoneId = DefaultZoneId;
            internal float Range;
            /// <summary>
            /// 0 means no cap, since ApplyMaxLayers caps only when this is positive.
            /// </summary>
            internal int MaxLayers;
            internal string LayerCvar;
            internal string OwnerLayerCvar;
            internal string SourceCountCvar;
            internal string WriteTargetIdCvar;
            /// <summary>
            /// The defaults differ: the source must be active unless the XML says otherwise, while
            /// the owner need not be alive.
            /// </summary>
            internal bool RequireSourceActive = true;
            internal bool RequireOwnerAlive;
            /// <summary>
            /// Left empty when source_tags or target_tags is absent, and an empty set matches every
            /// tag set.
            /// </summary>
            internal FastTags<TagGroup.Global> SourceTags;
            internal FastTags<TagGroup.Global> TargetTags;
            /// <summary>
            /// Per-entry timing that is handed to DTIOTurretZoneLogic.UpdatePair.
            /// </summary>
            internal readonly DTIOTurretZoneLogic.Options LogicOptions = new DTIOTurretZoneLogic.Options();

            // ParseFloat, ParseBool and FirstNonEmpty are DTIOMedicalMovementTriggerDispatcher.Entry's (using static above).
            internal void Configure(XElement element)
            {
                // zone is passed ahead of zone_id, and the chosen value is trimmed.
                string zone = FirstNonEmpty(element.GetAttribute("zone"), element.GetAttribute("zone_id"));
                ZoneId = string.IsNullOrEmpty(zone) ? DefaultZoneId : zone.Trim();
                Range = ParseFloat(FirstNonEmpty(
                    element.GetAttribute("range"),
                    element.GetAttribute("radius")), 0.0f);
                // Parsed as a float and truncated, so 2.9 gives 2; negative values become 0.
                MaxLayers = Math.Max(0, (int)ParseFloat(element.GetAttribute("max_layers"), 0.0f));

                // Example: zone heal gives the layer cvars dtioTurretZoneLayers_heal and
                // dtioTurretZoneOwnerLayers_heal, unless layer_cvar or owner_layer_cvar names its
                // own.
                string suffix = ZoneId == DefaultZoneId ? string.Empty : "_" + ZoneId;
                LayerCvar = FirstNonEmpty(element.GetAttribute("layer_cvar"), "dtioTurretZoneLayers" + suffix);
                OwnerLayerCvar = FirstNonEmpty(element.GetAttribute("owner_layer_cvar"), "dtioTurretZoneOwnerLayers" + suffix);
                // These two cvars have no fallback name.
                SourceCountCvar = element.GetAttribute("source_count_cvar");
                WriteTargetIdCvar = element.GetAttribute("write_target_id_cvar");
                RequireSourceActive = ParseBool(element.GetAttribute("require_source_active"), true);
                RequireOwnerAlive = ParseBool(element.GetAttribute("require_owner_alive"), false);

                string sourceTags = element.GetAttribute("source_tags");
                if (!string.IsNullOrEmpty(sourceTags))
                {
                    SourceTags = FastTags<TagGroup.Global>.Parse(sourceTags);
                }

                string targetTags = element.GetAttribute("target_tags");
                if (!string.IsNullOrEmpty(targetTags))
                {
                    TargetTags = FastTags<TagGroup.Global>.Parse(targetTags);
                }

                LogicOptions.EnterDelay = Math.Max(0.0f, ParseFloat(element.GetAttribute("enter_delay"), 0.0f));
                // stay_interval, repeat_interval and tick_interval are aliases tried in that
                // order; the interval is 1 second when all are absent, and negative values become
                // 0.
                LogicOptions.StayInterval = Math.Max(0.0f, ParseFloat(FirstNonEmpty(
                    element.GetAttribute("stay_interval"),
                    element.GetAttribute("repeat_interval"),
                    element.GetAttribute("tick_interval")), 1.0f));
            }

            internal bool MatchesSourceTags(FastTags<TagGroup.Global> tags)
            {
                // An empty filter accepts any tags; otherwise, one shared tag is enough.
                return SourceTags.IsEmpty || tags.Test_AnySet(SourceTags);
            }

            internal bool MatchesTargetTags(FastTags<TagGroup.Global> tags)
            {
                return TargetTags.IsEmpty || tags.Test_AnySet(TargetTags);
            }

            // The parent pointer is the item id the game passes to ParseXml, or a name.
            internal bool MatchesItem(ItemValue itemValue)
            {
                if (itemValue == null || ParentPointer == null)
                {
                    return false;
                }

                // An int pointer is compared with the item type id without looking up the item
                // class.
                if (ParentPointer is int)
                {
                    return itemValue.type == (int)ParentPointer;
                }

                ItemClass itemClass = itemValue.ItemClass;
                if (itemClass == null)
                {
                    return false;
                }

                // Tries the item class object itself first, then its name ignoring case, which
                // covers parents keyed by a name attribute.
                if (ReferenceEquals(ParentPointer, itemClass))
                {
                    return true;
                }

                return string.Equals(ParentPointer.ToString(), itemClass.Name, StringComparison.OrdinalIgnoreCase);
            }
        }
    }
}
