/*
 * Holds one operation panel session's counters as an immutable value and formats them into a
 * single log line. The constructor sets every field once, and ToLogString reads them back in a
 * fixed order with a key name in front of each.
 */
using System;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// All fields are readonly, so a summary cannot change after it is built; to get new counts,
    /// build a new summary.
    /// </summary>
    public struct DTIOOperationPanelSessionSummary
    {
        /// <summary>
        /// Written to the log in "N" format, which is 32 hex digits with no hyphens.
        /// </summary>
        public readonly Guid SessionId;
        public readonly int TargetEntityId;
        public readonly int SnapshotBuilds;
        public readonly int ContentEqualSkips;
        public readonly int RenderCommits;
        public readonly int ChangedComponents;
        public readonly int Intents;
        public readonly int DuplicateIntentsSuppressed;
        public readonly int Results;
        public readonly int RejectedResults;
        public readonly int StaleResults;
        public readonly int TimeoutResults;
        public readonly int TargetSwitches;
        public readonly int ViewBuilds;
        /// <summary>
        /// Uses long rather than int, and is formatted the same way as the counters.
        /// </summary>
        public readonly long LongestPendingMilliseconds;

        /// <summary>
        /// All fifteen values are positional and thirteen of them are int. Swapping two arguments
        /// still compiles but puts the counts under the wrong log keys.
        /// </summary>
        public DTIOOperationPanelSessionSummary(Guid sessionId, int targetEntityId, int snapshotBuilds, int contentEqualSkips, int renderCommits, int changedComponents, int intents, int duplicateIntentsSuppressed, int results, int rejectedResults, int staleResults, int timeoutResults, int targetSwitches, int viewBuilds, long longestPendingMilliseconds)
        {
            SessionId = sessionId; TargetEntityId = targetEntityId; SnapshotBuilds = snapshotBuilds; ContentEqualSkips = contentEqualSkips;
            RenderCommits = renderCommits; ChangedComponents = changedComponents; Intents = intents;
            DuplicateIntentsSuppressed = duplicateIntentsSuppressed; Results = results; RejectedResults = rejectedResults;
            StaleResults = staleResults; TimeoutResults = timeoutResults; TargetSwitches = targetSwitches;
            ViewBuilds = viewBuilds; LongestPendingMilliseconds = longestPendingMilliseconds;
        }

        /// <summary>
        /// Builds space-separated key=value pairs in field order, with close= inserted after
        /// target=. A null closeReason becomes an empty value, as in "close= snapshots=3".
        /// Invariant culture keeps the number text the same on every locale, so a target of -1 is
        /// always written as "target=-1".
        /// </summary>
        public string ToLogString(string closeReason)
        {
            return "session=" + SessionId.ToString("N") + " target=" + TargetEntityId.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " close=" + (closeReason ?? string.Empty)
                + " snapshots=" + SnapshotBuilds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " equalSkips=" + ContentEqualSkips.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " renderCommits=" + RenderCommits.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " changedComponents=" + ChangedComponents.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " intents=" + Intents.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " duplicateSuppressed=" + DuplicateIntentsSuppressed.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " results=" + Results.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " rejected=" + RejectedResults.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " stale=" + StaleResults.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " timeout=" + TimeoutResults.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " targetSwitches=" + TargetSwitches.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " viewBuilds=" + ViewBuilds.ToString(System.Globalization.CultureInfo.InvariantCulture)
                + " longestPendingMs=" + LongestPendingMilliseconds.ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
