/*
 * Builds compact trace strings for airspace requests and writes airspace log lines, holding back
 * repeats. Record keys each message by channel and key. It skips a message whose phase and trace
 * match the last one logged for that key until the repeat interval has passed. Clear resets that
 * state and the sequence counter, so the next logged message carries seq=1.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOAirspaceDiagnostics
    {
        internal const string EvidenceSession = "DTIO-AIRSPACE-TRACE-1.1.50-20260721";

        /// <summary>
        /// Last "phase|trace" signature logged for each "channel:key" identity. A different
        /// signature always logs at once.
        /// </summary>
        private static readonly Dictionary<string, string> LastSignature =
            new Dictionary<string, string>();
        private static readonly Dictionary<string, float> NextRepeatAt =
            new Dictionary<string, float>();
        /// <summary>
        /// Incremented only when a line is actually logged, so skipped repeats leave no gaps in the
        /// seq values.
        /// </summary>
        private static long sequence;

        internal static string BuildTrace(
            int ownerEntityId,
            int droneEntityId,
            int targetEntityId,
            long topologyRevision,
            long permissionRevision,
            long requestId,
            long proofId)
        {
            // The output order differs from the parameter order and uses invariant culture, so
            // equal inputs always give equal strings. For example, owner 5, drone 9, target 12,
            // topology 3, permission 1, request 40 and proof 41 give "o5.t3.p1.d9.x12.r40.q41".
            return "o" + ownerEntityId.ToString(CultureInfo.InvariantCulture) +
                ".t" + topologyRevision.ToString(CultureInfo.InvariantCulture) +
                ".p" + permissionRevision.ToString(CultureInfo.InvariantCulture) +
                ".d" + droneEntityId.ToString(CultureInfo.InvariantCulture) +
                ".x" + targetEntityId.ToString(CultureInfo.InvariantCulture) +
                ".r" + requestId.ToString(CultureInfo.InvariantCulture) +
                ".q" + proofId.ToString(CultureInfo.InvariantCulture);
        }

        internal static void Record(
            string channel,
            string phase,
            string key,
            string trace,
            string details,
            float repeatInterval)
        {
            string identity = (channel ?? "unknown") + ":" + (key ?? "global");
            string signature = (phase ?? "unknown") + "|" + (trace ?? "none");
            string previous;
            float nextAt;
            // A message is skipped only when identity, phase and trace all match the last logged
            // one and the window is still open. For example, interval 2 logged at time 10 skips
            // identical calls until time 12.
            if (LastSignature.TryGetValue(identity, out previous) &&
                previous == signature &&
                NextRepeatAt.TryGetValue(identity, out nextAt) &&
                Time.time < nextAt)
                return;
            LastSignature[identity] = signature;
            // The interval has a floor of 0.1 s, so a zero or negative interval still holds back
            // identical repeats briefly.
            NextRepeatAt[identity] = Time.time + Mathf.Max(0.1f, repeatInterval);
            long emittedSequence = ++sequence;
            DTIOLog.Airspace(
                "[DTIO Trace] session=" + EvidenceSession +
                " seq=" + emittedSequence.ToString() +
                " channel=" + (channel ?? "unknown") +
                " phase=" + (phase ?? "unknown") +
                " trace=" + (trace ?? "none") +
                " " + (details ?? string.Empty));
        }

        internal static void Clear()
        {
            LastSignature.Clear();
            NextRepeatAt.Clear();
            sequence = 0L;
        }
    }
}
