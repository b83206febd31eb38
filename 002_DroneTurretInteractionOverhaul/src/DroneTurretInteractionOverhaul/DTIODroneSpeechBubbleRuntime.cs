using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // Short local speech bubbles that a runtime raises for one drone at once, outside the
    // queued, cooled-down lines of DTIODroneCombatDialogueRuntime (battery: "power" when
    // following is refused, "repair" after a repair). A bubble lives for its duration and is
    // laid over the drone's HUD snapshot by DTIODronePresentationRuntime: the drone shows
    // the expression and says the matching dtioSpeech* line in its HUD bubble.
    internal static class DTIODroneSpeechBubbleRuntime
    {
        private const float MinimumSeconds = 0.5f;

        private sealed class Bubble
        {
            internal string Expression;
            internal Color Color;
            internal float HideAt;
        }

        private static readonly Dictionary<int, Bubble> Bubbles = new Dictionary<int, Bubble>();

        internal static void ShowImmediate(EntityDrone drone, string expression, Color color, float seconds)
        {
            if (drone == null || string.IsNullOrEmpty(expression) || GameManager.IsDedicatedServer)
            {
                return;
            }

            Bubble bubble;
            if (!Bubbles.TryGetValue(drone.entityId, out bubble) || bubble == null)
            {
                bubble = new Bubble();
                Bubbles[drone.entityId] = bubble;
            }

            bubble.Expression = expression;
            bubble.Color = color;
            bubble.HideAt = Time.time + Mathf.Max(MinimumSeconds, seconds);
            DTIODronePresentationRuntime.RequestRefresh();
        }

        // Lays the drone's active bubble over its snapshot; a critical message keeps its place.
        internal static void Apply(DTIODroneHudSnapshot snapshot)
        {
            if (snapshot == null || snapshot.IsRemote || snapshot.Drone == null || Bubbles.Count == 0)
            {
                return;
            }

            Bubble bubble;
            if (!Bubbles.TryGetValue(snapshot.Drone.entityId, out bubble) || bubble == null)
            {
                return;
            }

            if (Time.time > bubble.HideAt)
            {
                Bubbles.Remove(snapshot.Drone.entityId);
                return;
            }

            if (snapshot.DialogueTone == DTIODroneHudDialogueTone.Critical)
            {
                return;
            }

            bool warning = bubble.Color.r > bubble.Color.g;
            snapshot.Expression = bubble.Expression;
            snapshot.DialogueText = ResolveLine(bubble.Expression, snapshot.StatusText);
            snapshot.DialogueIsError = warning;
            snapshot.DialogueTone = warning ? DTIODroneHudDialogueTone.Error : DTIODroneHudDialogueTone.Info;
        }

        internal static void Clear()
        {
            Bubbles.Clear();
        }

        // "power" -> dtioSpeechPower; without that key the drone says its status line.
        private static string ResolveLine(string expression, string fallback)
        {
            string key = "dtioSpeech" + char.ToUpperInvariant(expression[0]) + expression.Substring(1);
            string line = Localization.Get(key);
            if (string.IsNullOrEmpty(line) || line == key)
            {
                return string.IsNullOrEmpty(fallback) ? key : fallback;
            }

            return line;
        }
    }
}
