/*
 * Lets MinEffectController.ParseXml work around custom triggered_effect entries that the
 * turret-zone and medical-movement dispatchers recognise. The prefix swaps each effect element for
 * a clone with those entries removed, so the game's parser sees only the rest. The untouched
 * originals are kept in Harmony's __state. The postfix then hands the originals, or the unchanged
 * elements, to both dispatchers for registration with the same source type and parent. Failures in
 * either step are logged as warnings and do not stop parsing.
 */
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using HarmonyLib;

namespace DroneTurretInteractionOverhaul
{
    [HarmonyPatch(typeof(MinEffectController), "ParseXml")]
    public static class Patch_DTIOCustomMinEffect_ParseXml
    {
        /// <summary>
        /// Carries the original elements from prefix to postfix. A null field means that element
        /// was passed through unchanged.
        /// </summary>
        private struct ParseXmlState
        {
            public XElement OriginalElement;
            public XElement OriginalElementToExtend;
        }

        private static void Prefix(
            ref XElement _element,
            ref XElement _elementToExtend,
            out ParseXmlState __state)
        {
            // State starts empty, so the postfix falls back to the elements it was given when
            // nothing was replaced.
            __state = default(ParseXmlState);

            try
            {
                XElement original;
                var sanitized = SanitizeForVanilla(_element, out original);
                if (original != null)
                {
                    __state.OriginalElement = original;
                    _element = sanitized;
                }

                sanitized = SanitizeForVanilla(_elementToExtend, out original);
                if (original != null)
                {
                    __state.OriginalElementToExtend = original;
                    _elementToExtend = sanitized;
                }
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("CAF custom ParseXml sanitize failed: " + ex.Message);
            }
        }

        private static void Postfix(
            XElement _element,
            XElement _elementToExtend,
            MinEffectController.SourceParentType _type,
            object _parentPointer,
            ParseXmlState __state)
        {
            try
            {
                var source = __state.OriginalElement ?? _element;
                var extend = __state.OriginalElementToExtend ?? _elementToExtend;
                DTIOTurretZoneTriggerDispatcher.RegisterFromXml(source, _type, _parentPointer);
                DTIOTurretZoneTriggerDispatcher.RegisterFromXml(extend, _type, _parentPointer);
                DTIOMedicalMovementTriggerDispatcher.RegisterFromXml(source, _type, _parentPointer);
                DTIOMedicalMovementTriggerDispatcher.RegisterFromXml(extend, _type, _parentPointer);
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("DTIO custom ParseXml registry failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Returns the element itself when it holds no custom entries. Otherwise it returns a
        /// stripped deep copy and reports the untouched element through original, which stays null
        /// in the unchanged case.
        /// </summary>
        private static XElement SanitizeForVanilla(XElement element, out XElement original)
        {
            original = null;
            if (element == null)
            {
                return null;
            }

            var passives = FindCustomPassives(element);
            var triggers = FindCustomTriggers(element);
            if (passives.Count == 0 && triggers.Count == 0)
            {
                return element;
            }

            original = element;
            // The copy is stripped instead of the element, so the original keeps its custom
            // triggers for registration in the postfix.
            var clone = new XElement(element);
            // The search is repeated on the clone, because nodes found in the original are not
            // part of the copy and removing them would change the original.
            foreach (var passive in FindCustomPassives(clone))
            {
                passive.Remove();
            }
            foreach (var trigger in FindCustomTriggers(clone))
            {
                trigger.Remove();
            }
            return clone;
        }

        private static List<XElement> FindCustomPassives(XElement element)
        {
            return new List<XElement>();
        }

        private static List<XElement> FindCustomTriggers(XElement element)
        {
            var results = new List<XElement>();
            if (element == null)
            {
                return results;
            }

            // Descendants matches triggered_effect elements at any depth, not only direct
            // children.
            foreach (var descendant in element.Descendants("triggered_effect"))
            {
                if (DTIOTurretZoneTriggerDispatcher.IsCustomTurretZoneTrigger(descendant) ||
                    DTIOMedicalMovementTriggerDispatcher.IsCustomTrigger(descendant))
                {
                    results.Add(descendant);
                }
            }
            return results;
        }
    }
}
