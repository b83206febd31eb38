/*
 * Keeps per-session counters for the operation panel and writes its lifecycle events to the log.
 * BeginSession creates the metrics for a session id. TryRecordIntent accepts an intent only for a
 * live session and records it as pending under its operation id. RecordResult resolves that
 * pending entry, updates counts and latency, and advances any batch registered by
 * RecordBatchDispatch. TryEndSession removes the metrics and logs a summary. All collections are
 * shared and touched only under one lock. A bounded window of finished operation ids makes
 * replayed intents count as duplicates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIOOperationPanelDiagnostics
    {
        /// <summary>
        /// Size of the duplicate-suppression window. Once 256 newer results have been remembered,
        /// an old operation id is forgotten, and an intent reusing it would be accepted again.
        /// </summary>
        private const int CompletedOperationCapacity = 256;
        /// <summary>
        /// One lock guards all five collections, so a result updates the pending, session, batch
        /// and completed state together.
        /// </summary>
        private static readonly object Sync = new object();
        private static readonly Dictionary<Guid, MutableSessionMetrics> Sessions = new Dictionary<Guid, MutableSessionMetrics>();
        private static readonly Dictionary<Guid, PendingOperation> PendingOperations = new Dictionary<Guid, PendingOperation>();
        private static readonly Dictionary<Guid, PendingBatch> PendingBatches = new Dictionary<Guid, PendingBatch>();
        /// <summary>
        /// The set answers "already completed?" quickly, and the queue below keeps the insertion
        /// order used for eviction. RememberCompletedOperation keeps the two in step.
        /// </summary>
        private static readonly HashSet<Guid> CompletedOperationIds = new HashSet<Guid>();
        private static readonly Queue<Guid> CompletedOperationOrder = new Queue<Guid>();

        public static void BeginSession(Guid sessionId, int targetEntityId)
        {
            if (sessionId == Guid.Empty) return;
            lock (Sync)
            {
                // Beginning a session with an id already in use replaces its metrics, so every
                // counter starts again from zero.
                Sessions[sessionId] = new MutableSessionMetrics(sessionId, targetEntityId);
            }
            DTIOLog.OperationPanel("session-begin",
                "session=" + sessionId.ToString("N") + " target=" + targetEntityId.ToString(CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Calls for an unknown or already-ended session are ignored without any error.
        /// </summary>
        public static void RecordSnapshotBuild(Guid sessionId, bool contentEqualSkip)
        {
            lock (Sync)
            {
                if (Sessions.TryGetValue(sessionId, out MutableSessionMetrics metrics))
                {
                    metrics.SnapshotBuilds++;
                    if (contentEqualSkip) metrics.ContentEqualSkips++;
                }
            }
        }

        public static void RecordRenderCommit(Guid sessionId, int changedComponents)
        {
            lock (Sync)
            {
                if (Sessions.TryGetValue(sessionId, out MutableSessionMetrics metrics))
                {
                    metrics.RenderCommits++;
                    // Negative change counts are clamped, so -3 adds nothing to ChangedComponents.
                    metrics.ChangedComponents += Math.Max(0, changedComponents);
                }
            }
        }

        public static bool TryRecordIntent(DTIOOperationPanelIntent intent)
        {
            if (intent == null || !intent.IsValid) return false;
            lock (Sync)
            {
                // An intent for a session that was never begun, or has already ended, is rejected
                // and not counted anywhere.
                if (!Sessions.TryGetValue(intent.SessionId, out MutableSessionMetrics metrics)) return false;
                // An id still pending, or among the recently completed ids, counts as a duplicate.
                // It is tallied on the session and not recorded again.
                if (PendingOperations.ContainsKey(intent.OperationId) || CompletedOperationIds.Contains(intent.OperationId))
                {
                    metrics.DuplicateIntentsSuppressed++;
                    return false;
                }
                metrics.Intents++;
                // The UTC tick count stored here is what RecordResult later subtracts to measure
                // how long the operation waited.
                PendingOperations[intent.OperationId] = new PendingOperation(
                    intent.SessionId,
                    intent.BatchId,
                    intent.TargetEntityId,
                    intent.CommandType,
                    intent.ExpectedAuthorityRevision,
                    DateTime.UtcNow.Ticks);
                DTIOLog.OperationPanel("intent",
                    "session=" + intent.SessionId.ToString("N") +
                    " operation=" + intent.OperationId.ToString("N") +
                    " batch=" + intent.BatchId.ToString("N") +
                    " target=" + intent.TargetEntityId +
                    " command=" + intent.CommandType +
                    " sequence=" + intent.ClientSequence +
                    " expectedRevision=" + intent.ExpectedAuthorityRevision);
                return true;
            }
        }

        public static void RecordBatchDispatch(Guid sessionId, Guid batchId, DTIOOperationPanelCommandType commandType, int expectedResults)
        {
            // An empty id, or a non-positive expected count, never creates a batch, so results
            // carrying that batch id are not tallied. Dispatching an existing batch id again
            // replaces its tally.
            if (sessionId == Guid.Empty || batchId == Guid.Empty || expectedResults <= 0) return;
            lock (Sync)
            {
                PendingBatches[batchId] = new PendingBatch(sessionId, batchId, commandType, expectedResults);
            }
            DTIOLog.OperationPanel("batch-begin",
                "session=" + sessionId.ToString("N") +
                " batch=" + batchId.ToString("N") +
                " command=" + commandType +
                " expected=" + expectedResults.ToString(CultureInfo.InvariantCulture));
        }

        public static void RecordResult(DTIOOperationPanelResult result)
        {
            if (result == null || result.OperationId == Guid.Empty) return;
            lock (Sync)
            {
                // When no pending entry matches, pending keeps its default. This happens when the
                // intent was never recorded or its result already arrived. Its CommandType then
                // drives the orphan marker in the log line.
                PendingOperation pending = default(PendingOperation);
                if (PendingOperations.TryGetValue(result.OperationId, out pending))
                {
                    PendingOperations.Remove(result.OperationId);
                    if (Sessions.TryGetValue(pending.SessionId, out MutableSessionMetrics metrics))
                    {
                        metrics.Results++;
                        if (!result.Accepted) metrics.RejectedResults++;
                        if (result.ResultCode == DTIOOperationPanelResultCode.StaleRevision) metrics.StaleResults++;
                        if (result.ResultCode == DTIOOperationPanelResultCode.TimeoutUnknown) metrics.TimeoutResults++;
                        // The tick difference is clamped to zero and then divided by 10,000 ticks
                        // per millisecond. For example, 25,000 ticks gives 2 ms. Only the largest
                        // wait is kept.
                        long elapsedMilliseconds = Math.Max(0L, DateTime.UtcNow.Ticks - pending.StartedAtTicks) / TimeSpan.TicksPerMillisecond;
                        metrics.LongestPendingMilliseconds = Math.Max(metrics.LongestPendingMilliseconds, elapsedMilliseconds);
                    }
                }

                // This line is logged for every result, including orphans and results whose
                // session has already ended.
                DTIOLog.OperationPanel("result",
                    "operation=" + result.OperationId.ToString("N") +
                    " target=" + result.TargetEntityId +
                    " result=" + result.ResultCode +
                    " revision=" + result.AuthorityStamp.AuthorityRevision +
                    " reason=" + result.LocalizedReasonKey +
                    " consumedItem=" + result.ConsumedInventoryItemName +
                    " consumedCount=" + result.ConsumedInventoryItemCount +
                    " returnedItem=" + result.ReturnedInventoryItemName +
                    " returnedQuality=" + result.ReturnedInventoryItemQuality +
                    " returnedCount=" + result.ReturnedInventoryItemCount +
                    (pending.CommandType != DTIOOperationPanelCommandType.None
                        ? " command=" + pending.CommandType + " expectedRevision=" + pending.ExpectedRevision
                        : " orphan=true"));

                // The batch tally does not depend on finding a pending entry, so orphan results
                // with a known batch id still count. The batch summary is logged once, on the
                // result that completes it, and the batch is then dropped.
                if (result.BatchId != Guid.Empty && PendingBatches.TryGetValue(result.BatchId, out PendingBatch batch))
                {
                    batch.Record(result.ResultCode);
                    if (batch.Complete)
                    {
                        DTIOLog.OperationPanel("batch-summary", batch.ToLogString());
                        PendingBatches.Remove(result.BatchId);
                    }
                }
                // Every result id is remembered, orphans included, so a later intent reusing that
                // id is suppressed.
                RememberCompletedOperation(result.OperationId);
            }
        }

        public static void RecordTargetSwitch(Guid sessionId, int fromEntityId, int toEntityId)
        {
            lock (Sync)
            {
                // The switch is logged even when the session is unknown. Only the counter depends
                // on the session existing.
                if (Sessions.TryGetValue(sessionId, out MutableSessionMetrics metrics)) metrics.TargetSwitches++;
            }
            DTIOLog.OperationPanel("target-switch",
                "session=" + sessionId.ToString("N") +
                " from=" + fromEntityId.ToString() +
                " to=" + toEntityId.ToString());
        }

        public static void RecordViewBuild(Guid sessionId, int width, int height, string mode)
        {
            lock (Sync)
            {
                if (Sessions.TryGetValue(sessionId, out MutableSessionMetrics metrics)) metrics.ViewBuilds++;
            }
            DTIOLog.OperationPanel("view-layout",
                "session=" + sessionId.ToString("N") +
                " screen=" + width.ToString() + "x" + height.ToString() +
                " mode=" + (mode ?? string.Empty));
        }

        /// <summary>
        /// The summary is built under the lock and logged outside it. A second call for the same id
        /// returns false. Pending operations of the ended session are not cleared, so their later
        /// results are still logged but not counted.
        /// </summary>
        public static bool TryEndSession(Guid sessionId, string closeReason, out DTIOOperationPanelSessionSummary summary)
        {
            summary = default(DTIOOperationPanelSessionSummary);
            if (sessionId == Guid.Empty) return false;
            lock (Sync)
            {
                if (!Sessions.TryGetValue(sessionId, out MutableSessionMetrics metrics)) return false;
                Sessions.Remove(sessionId);
                summary = metrics.ToSummary();
            }
            DTIOLog.OperationPanel("summary", summary.ToLogString(closeReason));
            return true;
        }

        /// <summary>
        /// Clears the duplicate window too, so operation ids seen before the reset are accepted
        /// again.
        /// </summary>
        public static void Reset()
        {
            lock (Sync)
            {
                Sessions.Clear();
                PendingOperations.Clear();
                PendingBatches.Clear();
                CompletedOperationIds.Clear();
                CompletedOperationOrder.Clear();
            }
        }

        private static void RememberCompletedOperation(Guid operationId)
        {
            // Add returns false for an id already in the window, which keeps duplicates out of the
            // queue and keeps the queue and set the same size.
            if (!CompletedOperationIds.Add(operationId)) return;
            CompletedOperationOrder.Enqueue(operationId);
            // Evicts the oldest ids first. For example, remembering the 257th id dequeues the
            // first one and removes it from the set.
            while (CompletedOperationOrder.Count > CompletedOperationCapacity)
            {
                CompletedOperationIds.Remove(CompletedOperationOrder.Dequeue());
            }
        }

        /// <summary>
        /// Counters are mutated in place while Sync is held. ToSummary copies them into a summary
        /// value when the session ends.
        /// </summary>
        private sealed class MutableSessionMetrics
        {
            internal readonly Guid SessionId;
            internal readonly int TargetEntityId;
            internal int SnapshotBuilds;
            internal int ContentEqualSkips;
            internal int RenderCommits;
            internal int ChangedComponents;
            internal int Intents;
            internal int DuplicateIntentsSuppressed;
            internal int Results;
            internal int RejectedResults;
            internal int StaleResults;
            internal int TimeoutResults;
            internal int TargetSwitches;
            internal int ViewBuilds;
            internal long LongestPendingMilliseconds;

            internal MutableSessionMetrics(Guid sessionId, int targetEntityId)
            {
                SessionId = sessionId;
                TargetEntityId = targetEntityId;
            }

            internal DTIOOperationPanelSessionSummary ToSummary()
            {
                return new DTIOOperationPanelSessionSummary(
                    SessionId,
                    TargetEntityId,
                    SnapshotBuilds,
                    ContentEqualSkips,
                    RenderCommits,
                    ChangedComponents,
                    Intents,
                    DuplicateIntentsSuppressed,
                    Results,
                    RejectedResults,
                    StaleResults,
                    TimeoutResults,
                    TargetSwitches,
                    ViewBuilds,
                    LongestPendingMilliseconds);
            }
        }

        private struct PendingOperation
        {
            internal readonly Guid SessionId;
            internal readonly Guid BatchId;
            internal readonly int TargetEntityId;
            internal readonly DTIOOperationPanelCommandType CommandType;
            internal readonly long ExpectedRevision;
            internal readonly long StartedAtTicks;

            internal PendingOperation(
                Guid sessionId,
                Guid batchId,
                int targetEntityId,
                DTIOOperationPanelCommandType commandType,
                long expectedRevision,
                long startedAtTicks)
            {
                SessionId = sessionId;
                BatchId = batchId;
                TargetEntityId = targetEntityId;
                CommandType = commandType;
                ExpectedRevision = expectedRevision;
                StartedAtTicks = startedAtTicks;
            }
        }

        /// <summary>
        /// A class rather than a struct, so the instance returned by TryGetValue is the stored one,
        /// and Record updates the dictionary entry directly.
        /// </summary>
        private sealed class PendingBatch
        {
            internal readonly Guid SessionId;
            internal readonly Guid BatchId;
            internal readonly DTIOOperationPanelCommandType CommandType;
            internal readonly int ExpectedResults;
            internal int Results;
            internal int Accepted;
            internal int Rejected;
            internal int Stale;
            internal int Timeout;

            /// <summary>
            /// Uses &gt;= so a batch still completes if more results arrive than were expected.
            /// </summary>
            internal bool Complete => Results >= ExpectedResults;

            internal PendingBatch(Guid sessionId, Guid batchId, DTIOOperationPanelCommandType commandType, int expectedResults)
            {
                SessionId = sessionId;
                BatchId = batchId;
                CommandType = commandType;
                ExpectedResults = expectedResults;
            }

            /// <summary>
            /// Any code other than Accepted counts as rejected. Stale and timeout results are
            /// counted inside rejected as well, so Stale + Timeout never exceeds Rejected.
            /// </summary>
            internal void Record(DTIOOperationPanelResultCode resultCode)
            {
                Results++;
                if (resultCode == DTIOOperationPanelResultCode.Accepted) Accepted++;
                else Rejected++;
                if (resultCode == DTIOOperationPanelResultCode.StaleRevision) Stale++;
                if (resultCode == DTIOOperationPanelResultCode.TimeoutUnknown) Timeout++;
            }

            /// <summary>
            /// partial is true only when both outcomes occurred. For example, three expected
            /// results with two accepted and one stale log accepted=2 rejected=1 stale=1
            /// partial=True.
            /// </summary>
            internal string ToLogString()
            {
                return "session=" + SessionId.ToString("N") +
                    " batch=" + BatchId.ToString("N") +
                    " command=" + CommandType +
                    " expected=" + ExpectedResults +
                    " results=" + Results +
                    " accepted=" + Accepted +
                    " rejected=" + Rejected +
                    " stale=" + Stale +
                    " timeout=" + Timeout +
                    " partial=" + (Accepted > 0 && Rejected > 0);
            }
        }
    }
}
