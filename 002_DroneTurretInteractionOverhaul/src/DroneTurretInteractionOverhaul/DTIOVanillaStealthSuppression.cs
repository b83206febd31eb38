/*
 * Keeps a timed detection-scale multiplier per entity id in a static dictionary. Apply creates an
 * entry or tightens an existing one. The DetectUsScale postfix calls TryGetDetectScale, which
 * returns the clamped scale and removes entries that have expired. Entries are removed only when
 * queried or by Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // Scales only the player's final detection scale for a limited time. DTIO never forces
    // presence, target ownership, or detector AI.
    public static class DTIOVanillaStealthSuppression
    {
        /// <summary>
        /// One entry per entity id, holding an absolute Time.time expiry and the lowest scale
        /// applied so far.
        /// </summary>
        private sealed class SuppressionState
        {
            public float ExpireTime;
            /// <summary>
            /// Starting at 1 makes the first Apply take Min(1, scale), so a new entry never starts
            /// above 1.
            /// </summary>
            public float DetectScale = 1f;
        }

        private static readonly Dictionary<int, SuppressionState> States =
            new Dictionary<int, SuppressionState>();

        public static void Apply(int entityId, float duration, float detectScale)
        {
            // Negative ids and non-positive durations are ignored, leaving any existing entry
            // unchanged.
            if (entityId < 0 || duration <= 0f)
                return;

            float now = Time.time;
            SuppressionState state;
            if (!States.TryGetValue(entityId, out state))
            {
                state = new SuppressionState();
                States[entityId] = state;
            }

            // Expiry only extends: an entry expiring at 30 that gets Apply(…, 5, …) at time 20
            // keeps 30, because Max(30, 25) is 30.
            state.ExpireTime = Mathf.Max(state.ExpireTime, now + duration);
            // Keeps the strongest suppression, e.g. 0.5 then 0.7 stays 0.5; if the stored scale is
            // 0 or below, the new value replaces it, so 0 then 0.6 gives 0.6. An expired entry
            // that has not yet been removed still takes part in this Min.
            state.DetectScale = state.DetectScale <= 0f
                ? detectScale
                : Mathf.Min(state.DetectScale, detectScale);
            DTIOLog.DebugStealthLog(
                "Stealth suppression applied player=" + entityId +
                " duration=" + duration.ToCultureInvariantString() +
                " detectScale=" + state.DetectScale.ToCultureInvariantString() +
                " expiresIn=" + Mathf.Max(0f, state.ExpireTime - now).ToCultureInvariantString());
        }

        /// <summary>
        /// Returns true only for an unexpired entry whose clamped scale is below 1, e.g. a stored
        /// -0.2 yields 0 and true, and a stored 1 yields false.
        /// </summary>
        public static bool TryGetDetectScale(EntityPlayer player, out float detectScale)
        {
            detectScale = 1f;
            if (player == null)
                return false;

            SuppressionState state;
            if (!States.TryGetValue(player.entityId, out state))
                return false;

            // Expired entries are removed lazily here, on the first query after their expiry.
            if (Time.time >= state.ExpireTime)
            {
                States.Remove(player.entityId);
                DTIOLog.DebugStealthLog(
                    "Stealth suppression expired player=" + player.entityId);
                return false;
            }

            detectScale = Mathf.Clamp(state.DetectScale, 0f, 1f);
            DTIOLog.DebugStealthLog(
                "Stealth suppression active player=" + player.entityId +
                " detectScale=" + detectScale.ToCultureInvariantString() +
                " remaining=" + Mathf.Max(0f, state.ExpireTime - Time.time).ToCultureInvariantString());
            return detectScale < 1f;
        }

        /// <summary>
        /// Counts entries, including expired ones that no query has removed yet.
        /// </summary>
        public static int ActiveCount
        {
            get { return States.Count; }
        }

        public static void Clear()
        {
            States.Clear();
            DTIOLog.DebugStealthLog("Stealth suppression cleared");
        }
    }
}
