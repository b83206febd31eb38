/*
 * Records a server-side capture session to disk: periodic entity snapshots, discrete gameplay and
 * decision events, and binary airspace topology dumps. Start creates a session folder under a
 * resolved capture root, writes manifest.json, opens a bounded queue and starts a background
 * writer thread that appends every queued line to events.jsonl and writes each topology to its own
 * .bin file. The game thread produces items through the Record methods and a 5 Hz frame sampler,
 * and each item passes through the priority-aware Enqueue, which drops or briefly waits when the
 * queue fills. Stop closes the queue, joins the writer and writes summary.json with the session
 * counters. Register must run once first so that the capture root is resolved and the update and
 * shutdown handlers are attached.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// All state is static and belongs to a single session at a time; Start resets it and Stop
    /// clears the per-entity and topology tracking.
    /// </summary>
    internal static class DTIOSamplingRecorderRuntime
    {
        /// <summary>
        /// Written into the manifest, the summary and the header of every topology .bin file, so
        /// readers can pick a parser.
        /// </summary>
        internal const int SchemaVersion = 9;
        /// <summary>
        /// Opaque build tag copied into the manifest and the status and registration log lines.
        /// </summary>
        internal const string RecorderBuild = "DTIO-CAPTURE-1.1.83-V31B13-20260731";
        /// <summary>
        /// Highest-priority source for the capture root; when it is blank, the text file in the
        /// user-data folder is tried next.
        /// </summary>
        private const string CaptureRootEnvironmentVariable = "DTIO_CAPTURE_ROOT";
        private const string CaptureRootFileName = "capture-root.txt";
        private const float FrameIntervalSeconds = 0.2f; // 5 Hz sampling.
        /// <summary>
        /// Metres around any player inside which non-player entities are sampled; ShouldCapture
        /// compares squared distances against 65 * 65 = 4225.
        /// </summary>
        private const float CaptureRadius = 65f;
        /// <summary>
        /// Total slots in the write queue; a critical item that finds it full waits up to 50 ms
        /// before being counted as a failure.
        /// </summary>
        private const int QueueCapacity = 8192;
        /// <summary>
        /// Frame rows are refused once 4096 items are queued, which keeps the upper half of the
        /// queue for events.
        /// </summary>
        private const int LowPriorityWatermark = 4096;
        /// <summary>
        /// Log-mirror events are refused at 6144 queued items, so the last 2048 of the 8192 slots
        /// can only be taken by critical items.
        /// </summary>
        private const int MediumPriorityWatermark = 6144;
        /// <summary>
        /// Held by Start and Stop so that two calls cannot both change the session fields or both
        /// create a writer thread.
        /// </summary>
        private static readonly object StateLock = new object();
        /// <summary>
        /// Last observation per entity id from the previous frame; RecordObservationChanges diffs
        /// against it and CaptureFrame removes ids that were not seen again.
        /// </summary>
        private static readonly Dictionary<int, EntityObservation> LastEntityObservations =
            new Dictionary<int, EntityObservation>();
        /// <summary>
        /// Keys of the form owner:topologyRevision:permissionRevision for topologies already queued
        /// in this session, so each combination is written once.
        /// </summary>
        private static readonly HashSet<string> CapturedTopologies = new HashSet<string>();
        private static bool registered;
        /// <summary>
        /// Volatile because the flag is read from whatever thread calls the Record methods, while
        /// Start and Stop change it under the lock.
        /// </summary>
        private static volatile bool active;
        /// <summary>
        /// Time.time at which the next frame may be sampled; Start sets it to 0 so the first update
        /// after starting samples at once.
        /// </summary>
        private static float nextFrameAt;
        private static BlockingCollection<CaptureWriteItem> writeQueue;
        private static Thread writerThread;
        /// <summary>
        /// Shared by frames and events and incremented before enqueuing, so a dropped item still
        /// uses up its number and shows up as a gap in seq.
        /// </summary>
        private static long sequence;
        /// <summary>
        /// Counter behind NextDecisionId; reset by Start, so ids begin at 1 in each session.
        /// </summary>
        private static long decisionSequence;
        private static long frameCount;
        private static long eventCount;
        private static long topologyCount;
        private static long droppedFrames;
        private static long droppedEvents;
        /// <summary>
        /// Counts critical items that could not be queued even after waiting; also part of
        /// droppedEvents.
        /// </summary>
        private static long criticalWriteFailures;
        private static string modPath = string.Empty;
        private static string captureRoot = string.Empty;
        private static string captureRootSource = string.Empty;
        private static string captureRootConfigPath = string.Empty;
        private static string sessionId = string.Empty;
        private static string sessionPath = string.Empty;
        /// <summary>
        /// Set by the writer thread on an I/O failure, or by Stop on a join timeout; reported in
        /// the summary and in the stop message.
        /// </summary>
        private static string writerError = string.Empty;

        internal static bool IsActive => active;
        /// <summary>
        /// Does nothing after the first call. The mod folder comes from the Mod object, or from the
        /// executing assembly's folder when that is missing; it is resolved here only so
        /// ResolveCaptureRoot can refuse roots inside it.
        /// </summary>
        internal static void Register(Mod mod)
        {
            if (registered) return;
            registered = true;
            modPath = mod != null && !string.IsNullOrEmpty(mod.Path)
                ? mod.Path
                : Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            captureRoot = ResolveCaptureRoot(modPath, out captureRootSource, out captureRootConfigPath);
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            if (DTIOLog.DiagnosticLoggingEnabled)
            {
                Log.Out("[DTIO Capture] recorder registered build=" + RecorderBuild
                    + " schema=" + SchemaVersion
                    + " default=off root=" + captureRoot
                    + " rootSource=" + captureRootSource
                    + " rootConfig=" + captureRootConfigPath);
            }
        }
        /// <summary>
        /// Returns a message instead of throwing on the expected refusals: already active, not the
        /// server, or no world yet. The session id is the UTC time in yyyyMMdd_HHmmss form plus "_"
        /// and the sanitized name, or "_poi" when the name sanitizes to empty. An exception from
        /// CreateDirectory or WriteManifest leaves the caller with active still false.
        /// </summary>
        internal static string Start(string requestedName)
        {
            lock (StateLock)
            {
                if (active) return "DTIO capture is already active: " + sessionPath;
                if (!HasServerAuthority()) return "DTIO capture can only start on the server/Host.";
                World world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (world == null) return "DTIO capture cannot start before a world is loaded.";

                string name = SanitizeName(requestedName);
                sessionId = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture)
                    + (string.IsNullOrEmpty(name) ? "_poi" : "_" + name);
                sessionPath = Path.Combine(captureRoot, sessionId);
                Directory.CreateDirectory(sessionPath);
                // Every counter and tracking set is reset before the queue exists, so counts from
                // an earlier session never appear in this one's summary.
                sequence = 0;
                decisionSequence = 0;
                frameCount = 0;
                eventCount = 0;
                topologyCount = 0;
                droppedFrames = 0;
                droppedEvents = 0;
                criticalWriteFailures = 0;
                writerError = string.Empty;
                nextFrameAt = 0f;
                LastEntityObservations.Clear();
                CapturedTopologies.Clear();
                writeQueue = new BlockingCollection<CaptureWriteItem>(new ConcurrentQueue<CaptureWriteItem>(), QueueCapacity);
                // The manifest is written on this thread before the writer starts, so it exists
                // even if the writer later fails.
                WriteManifest(world);

                // Must be set before the thread starts and before the first event, because
                // WriterLoop reads writeQueue and sessionPath directly and EnqueueEvent and
                // Enqueue drop everything while active is false.
                active = true;
                writerThread = new Thread(WriterLoop);
                writerThread.IsBackground = true;
                writerThread.Name = "DTIO Capture Writer";
                writerThread.Start();
                EnqueueEvent("capture_start", "{\"name\":" + Quote(name) + ","
                    + "\"entityDiffSemantics\":\"observed-near-player-not-exact-spawn\"}", CapturePriority.Critical);
                // Lets the fleet coordinator record its backoff baseline once the session can take
                // events.
                DTIODroneFleetCoordinatorRuntime.RecordCaptureStartBackoffBaseline();
                string message = "DTIO capture started: " + sessionPath;
                Log.Out("[DTIO Capture] " + message);
                return message;
            }
        }
        /// <summary>
        /// The stop event is queued while active is still true, since Enqueue refuses items once
        /// the flag drops. CompleteAdding then lets the writer's consuming loop end after it drains
        /// what is already queued.
        /// </summary>
        internal static string Stop(string reason)
        {
            BlockingCollection<CaptureWriteItem> localQueue;
            Thread localThread;
            string localPath;
            lock (StateLock)
            {
                if (!active) return "DTIO capture is not active.";
                EnqueueEvent("capture_stop_requested", "{\"reason\":" + Quote(reason) + "}", CapturePriority.Critical);
                active = false;
                localQueue = writeQueue;
                localThread = writerThread;
                localPath = sessionPath;
                if (localQueue != null && !localQueue.IsAddingCompleted) localQueue.CompleteAdding();
            }
            // Waits at most 5 seconds for the writer outside the lock. A timeout is recorded as
            // writerError and the summary is written anyway, with writerCompleted false.
            bool completed = localThread == null || localThread.Join(5000);
            if (!completed) writerError = "writer-thread-timeout";
            // Runs after the join so that the counters and the events.jsonl length it reports
            // include everything the writer flushed.
            WriteSummary(reason, completed);
            LastEntityObservations.Clear();
            CapturedTopologies.Clear();
            string result = "DTIO capture stopped: " + localPath
                + " frames=" + frameCount
                + " events=" + eventCount
                + " topologies=" + topologyCount
                + " droppedFrames=" + droppedFrames
                + " droppedEvents=" + droppedEvents
                + (string.IsNullOrEmpty(writerError) ? string.Empty : " writerError=" + writerError);
            Log.Out("[DTIO Capture] " + result);
            return result;
        }
        /// <summary>
        /// Reads the fields without the lock, so values may come from a session that is starting or
        /// stopping; the queue reference is copied once so the null check and Count use the same
        /// instance.
        /// </summary>
        internal static string BuildStatus()
        {
            BlockingCollection<CaptureWriteItem> localQueue = writeQueue;
            return "DTIO capture active=" + active
                + " build=" + RecorderBuild
                + " schema=" + SchemaVersion
                + " root=" + captureRoot
                + " rootSource=" + captureRootSource
                + " session=" + (string.IsNullOrEmpty(sessionId) ? "none" : sessionId)
                + " path=" + (string.IsNullOrEmpty(sessionPath) ? "none" : sessionPath)
                + " frames=" + frameCount
                + " events=" + eventCount
                + " topologies=" + topologyCount
                + " queued=" + (localQueue != null ? localQueue.Count : 0)
                + " droppedFrames=" + droppedFrames
                + " droppedEvents=" + droppedEvents
                + " criticalWriteFailures=" + criticalWriteFailures;
        }
        /// <summary>
        /// Lets an operator insert a labelled marker into the event stream; ignored when no session
        /// is active.
        /// </summary>
        internal static void Mark(string label)
        {
            if (!active) return;
            EnqueueEvent("operator_mark", "{\"label\":" + Quote(label) + "}", CapturePriority.Critical);
        }
        /// <summary>
        /// Mirrors mod log lines at Medium priority, so they are the first events dropped when the
        /// queue passes the 6144 watermark.
        /// </summary>
        internal static void RecordLog(string channel, string phase, string message)
        {
            if (!active) return;
            EnqueueEvent("dtio_log", "{\"channel\":" + Quote(channel)
                + ",\"phase\":" + Quote(phase)
                + ",\"message\":" + Quote(message) + "}", CapturePriority.Medium);
        }
        /// <summary>
        /// The payload is inserted as raw JSON without validation; null or empty becomes {}.
        /// </summary>
        internal static void RecordFleetDecisionV2(string payload)
        {
            if (!active) return;
            EnqueueEvent("fleet_decision_v2", string.IsNullOrEmpty(payload) ? "{}" : payload, CapturePriority.Critical);
        }
        /// <summary>
        /// Returns 0 when inactive so callers can tell that no session id was issued; otherwise
        /// Interlocked gives unique, increasing ids even across threads.
        /// </summary>
        internal static long NextDecisionId()
        {
            if (!active) return 0L;
            return Interlocked.Increment(ref decisionSequence);
        }
        /// <summary>
        /// Same raw-JSON pass-through as RecordFleetDecisionV2, with {} for null or empty.
        /// </summary>
        internal static void RecordAuthoritySnapshot(string payload)
        {
            if (!active) return;
            EnqueueEvent("authority_snapshot", string.IsNullOrEmpty(payload) ? "{}" : payload, CapturePriority.Critical);
        }
        /// <summary>
        /// Convenience overload that tags the transition with the "Route" scope.
        /// </summary>
        internal static void RecordBackoffTransition(long decisionId, DTIOCombatRouteBackoffTransition transition)
        {
            RecordBackoffTransition(decisionId, transition, "Route");
        }
        /// <summary>
        /// Builds the payload by hand in fixed key order. The current fingerprint is written as a
        /// JSON null when the transition has none, so readers can tell it apart from an all-zero
        /// fingerprint.
        /// </summary>
        internal static void RecordBackoffTransition(long decisionId, DTIOCombatRouteBackoffTransition transition, string scope)
        {
            if (!active) return;
            StringBuilder payload = new StringBuilder(512);
            payload.Append("{\"decisionId\":").Append(decisionId)
                .Append(",\"scope\":").Append(Quote(scope ?? "Route"))
                .Append(",\"key\":").Append(transition.Key)
                .Append(",\"droneId\":").Append(transition.DroneEntityId)
                .Append(",\"targetId\":").Append(transition.TargetEntityId)
                .Append(",\"action\":").Append(Quote(transition.Action))
                .Append(",\"reason\":").Append(Quote(transition.Reason))
                .Append(",\"observationUnityTime\":").Append(FloatText(transition.ObservationUnityTime))
                .Append(",\"untilUnityTime\":").Append(FloatText(transition.UntilUnityTime))
                .Append(",\"fingerprint\":");
            AppendBackoffFingerprint(payload, transition.Fingerprint);
            payload.Append(",\"currentFingerprint\":");
            if (transition.HasCurrentFingerprint) AppendBackoffFingerprint(payload, transition.CurrentFingerprint);
            else payload.Append("null");
            payload.Append('}');
            EnqueueEvent("backoff_transition", payload.ToString(), CapturePriority.Critical);
        }
        /// <summary>
        /// Writes one fingerprint as a nested object; the target cell becomes a three-element
        /// [x,y,z] array.
        /// </summary>
        private static void AppendBackoffFingerprint(StringBuilder payload, DTIOCombatRouteBackoffFingerprint fingerprint)
        {
            payload.Append("{\"sleeping\":").Append(JsonBool(fingerprint.IsSleeping))
                .Append(",\"priorityTier\":").Append(fingerprint.PriorityTier)
                .Append(",\"cell\":[").Append(fingerprint.TargetCellX).Append(',')
                .Append(fingerprint.TargetCellY).Append(',').Append(fingerprint.TargetCellZ).Append(']')
                .Append(",\"topologyRevision\":").Append(fingerprint.TopologyRevision)
                .Append(",\"permissionRevision\":").Append(fingerprint.PermissionRevision).Append('}');
        }
        /// <summary>
        /// Records the topology the query ran against before the query itself, so the
        /// topology_queued event gets a lower seq than the route_query_v3 that refers to it. With a
        /// null proof, the proof fields are written as zeros, and the expansion count is -1 when
        /// the diagnostics string lacks a parsable "expansions=" number.
        /// </summary>
        internal static void RecordRouteQueryV3(DTIOAirspaceOwnerView ownerView,
                                               DTIOAirspaceRouteRequest request,
                                               DTIOAirspaceRouteState state,
                                               DTIOAirspaceRouteProof proof,
                                               string diagnostics)
        {
            if (!active || ownerView == null || ownerView.Snapshot == null || request == null) return;
            RecordTopology(ownerView.Snapshot, ownerView);
            int expansions = ExtractDiagnosticInt(diagnostics, "expansions=");
            EnqueueEvent("route_query_v3", "{\"requestId\":" + request.RequestId
                + ",\"ownerId\":" + request.OwnerEntityId
                + ",\"droneId\":" + request.DroneEntityId
                + ",\"targetId\":" + request.TargetEntityId
                + ",\"task\":" + Quote(request.TaskKind.ToString())
                + ",\"profile\":" + Quote(request.ProfileKind.ToString())
                + ",\"startWorld\":" + Vector3Json(request.StartWorld)
                + ",\"goalWorld\":" + Vector3Json(request.GoalWorld)
                + ",\"goalSearchRadius\":" + FloatText(request.GoalSearchRadius)
                + ",\"requireExactGoalCell\":" + JsonBool(request.RequireExactGoalCell)
                + ",\"topologyRevision\":" + request.TopologyRevision
                + ",\"permissionRevision\":" + request.PermissionRevision
                + ",\"state\":" + Quote(state.ToString())
                + ",\"proofId\":" + (proof != null ? proof.RouteProofId : 0L)
                + ",\"acceptedGoalWorld\":" + Vector3Json(proof != null ? proof.GoalWorld : Vector3.zero)
                + ",\"totalCost\":" + FloatText(proof != null ? proof.TotalCost : 0f)
                + ",\"pathLengthMeters\":" + FloatText(proof != null ? proof.PathLengthMeters : 0f)
                + ",\"pointCount\":" + (proof != null ? proof.PointCount : 0)
                + ",\"expansions\":" + expansions
                + ",\"diagnostics\":" + Quote(diagnostics) + "}", CapturePriority.Critical);
        }
        /// <summary>
        /// Writes one firing-position candidate per call, with its index and whether it was
        /// selected, so a reader can rebuild the full candidate list for a decision from the events
        /// that share it.
        /// </summary>
        internal static void RecordFiringPositionFallback(int ownerEntityId,
                                                          int droneEntityId,
                                                          int targetEntityId,
                                                          long topologyRevision,
                                                          long permissionRevision,
                                                          string phase,
                                                          int candidateIndex,
                                                          Vector3 desiredWorld,
                                                          Vector3 acceptedWorld,
                                                          string aimState,
                                                          string routeState,
                                                          string corridorState,
                                                          bool selected,
                                                          string diagnostics)
        {
            if (!active) return;
            EnqueueEvent("firing_position_fallback_v2", "{\"ownerId\":" + ownerEntityId
                + ",\"droneId\":" + droneEntityId
                + ",\"targetId\":" + targetEntityId
                + ",\"topologyRevision\":" + topologyRevision
                + ",\"permissionRevision\":" + permissionRevision
                + ",\"phase\":" + Quote(phase)
                + ",\"candidateIndex\":" + candidateIndex
                + ",\"desiredWorld\":" + Vector3Json(desiredWorld)
                + ",\"acceptedWorld\":" + Vector3Json(acceptedWorld)
                + ",\"aimState\":" + Quote(aimState)
                + ",\"routeState\":" + Quote(routeState)
                + ",\"corridorState\":" + Quote(corridorState)
                + ",\"selected\":" + JsonBool(selected)
                + ",\"diagnostics\":" + Quote(diagnostics) + "}", CapturePriority.Critical);
        }
        /// <summary>
        /// Records raw block type and damage before and after, plus the old density, at the given
        /// block position.
        /// </summary>
        internal static void RecordBlockChanged(Vector3i position, BlockValue oldValue, sbyte oldDensity, BlockValue newValue)
        {
            if (!active) return;
            EnqueueEvent("block_changed", "{\"position\":" + Vector3iJson(position)
                + ",\"oldType\":" + oldValue.type
                + ",\"oldDamage\":" + oldValue.damage
                + ",\"oldDensity\":" + oldDensity
                + ",\"newType\":" + newValue.type
                + ",\"newDamage\":" + newValue.damage + "}", CapturePriority.Critical);
        }
        /// <summary>
        /// Logs a chunk being shown or hidden by its chunk coordinates.
        /// </summary>
        internal static void RecordChunkVisible(int chunkX, int chunkZ, bool displayed)
        {
            if (!active) return;
            EnqueueEvent("chunk_visibility", "{\"chunkX\":" + chunkX
                + ",\"chunkZ\":" + chunkZ
                + ",\"displayed\":" + JsonBool(displayed) + "}", CapturePriority.Critical);
        }
        /// <summary>
        /// Payload-free marker that chunk loading has finished.
        /// </summary>
        internal static void RecordChunksFinishedLoading()
        {
            if (active) EnqueueEvent("chunks_finished_loading", "{}", CapturePriority.Critical);
        }
        /// <summary>
        /// Timing and result of one reachability field build; elapsed time is written with
        /// round-trip float formatting.
        /// </summary>
        internal static void RecordReachabilityFieldCost(int ownerEntityId, string phase, float radius,
                                                        bool success, float elapsedMilliseconds, int nodeCount, string result)
        {
            if (!active) return;
            EnqueueEvent("reachability_field_cost", "{\"ownerId\":" + ownerEntityId
                + ",\"phase\":" + Quote(phase)
                + ",\"radius\":" + FloatText(radius)
                + ",\"success\":" + JsonBool(success)
                + ",\"elapsedMilliseconds\":" + FloatText(elapsedMilliseconds)
                + ",\"nodeCount\":" + nodeCount
                + ",\"result\":" + Quote(result) + "}", CapturePriority.Critical);
        }
        /// <summary>
        /// Capacity is estimated at roughly 420 characters per candidate so the builder rarely has
        /// to grow. decisionEffect is always written as false. A null list writes nothing, while an
        /// empty list writes an empty candidates array.
        /// </summary>
        internal static void RecordTacticalObservationV1(long decisionId, int ownerEntityId, float radius,
                                                        IList<DTIOTacticalProximityObservation> observations)
        {
            if (!active || observations == null) return;
            StringBuilder payload = new StringBuilder(512 + observations.Count * 420);
            payload.Append("{\"decisionId\":").Append(decisionId).Append(",\"ownerId\":").Append(ownerEntityId)
                .Append(",\"radius\":").Append(FloatText(radius))
                .Append(",\"decisionEffect\":false")
                .Append(",\"candidates\":[");
            for (int i = 0; i < observations.Count; i++)
            {
                if (i > 0) payload.Append(',');
                DTIOTacticalProximityObservation observation = observations[i];
                payload.Append("{\"entityId\":").Append(observation.EntityId)
                    .Append(",\"isSleeper\":").Append(JsonBool(observation.IsSleeper))
                    .Append(",\"isSleeping\":").Append(JsonBool(observation.IsSleeping))
                    .Append(",\"sleepingOrWakingUp\":").Append(JsonBool(observation.SleepingOrWakingUp))
                    .Append(",\"attackTargetId\":").Append(observation.AttackTargetEntityId)
                    .Append(",\"attackRelation\":").Append(Quote(observation.AttackRelation))
                    .Append(",\"revengeTargetId\":").Append(observation.RevengeTargetEntityId)
                    .Append(",\"revengeRelation\":").Append(Quote(observation.RevengeRelation))
                    .Append(",\"ownerDistanceSq\":").Append(FloatText(observation.OwnerDistanceSqr))
                    .Append(",\"verticalDistance\":").Append(FloatText(observation.VerticalDistance))
                    .Append(",\"pathFreshness\":").Append(Quote(observation.PathFreshness.ToString()))
                    .Append(",\"pathNodeCount\":").Append(observation.PathNodeCount)
                    .Append(",\"pathEndpointDistanceSq\":").Append(FloatText(observation.PathEndpointDistanceSqr))
                    .Append(",\"breakingBlocks\":").Append(JsonBool(observation.IsBreakingBlocks))
                    .Append(",\"breakingDoors\":").Append(JsonBool(observation.IsBreakingDoors))
                    .Append(",\"blockedTime\":").Append(FloatText(observation.BlockedTime))
                    .Append(",\"reachabilityFieldState\":").Append(Quote(observation.ReachabilityFieldState.ToString()))
                    .Append(",\"reachabilityNodeCount\":").Append(observation.ReachabilityNodeCount)
                    .Append(",\"reachabilityFieldAgeSeconds\":").Append(FloatText(observation.ReachabilityFieldAgeSeconds))
                    .Append(",\"hasNearestReachableNode\":").Append(JsonBool(observation.HasNearestReachableNode))
                    .Append(",\"nearestReachableDomainDistanceSq\":").Append(FloatText(observation.NearestReachableDomainDistanceSqr))
                    .Append(",\"sleeperVolumeId\":").Append(observation.SleeperVolumeId)
                    .Append(",\"sleeperGroupId\":").Append(observation.SleeperGroupId)
                    .Append(",\"sleeperVolumeSpawned\":").Append(JsonBool(observation.SleeperVolumeSpawned))
                    .Append(",\"sleeperVolumeSpawning\":").Append(JsonBool(observation.SleeperVolumeSpawning))
                    .Append(",\"sleeperVolumeMinimum\":").Append(Vector3iJson(observation.SleeperVolumeMinimum))
                    .Append(",\"sleeperVolumeMaximum\":").Append(Vector3iJson(observation.SleeperVolumeMaximum))
                    .Append('}');
            }
            payload.Append("]}");
            EnqueueEvent("tactical_observation_v1", payload.ToString(), CapturePriority.Critical);
        }
        /// <summary>
        /// Dedupes on owner, topology revision and permission revision, for example "12:3:7". If
        /// the queue refuses the item, the key is removed again so a later call can retry the same
        /// topology.
        /// </summary>
        internal static void RecordTopology(DTIOAirspaceSnapshot snapshot, DTIOAirspaceOwnerView ownerView)
        {
            if (!active || snapshot == null || ownerView == null) return;
            string key = ownerView.OwnerEntityId + ":" + snapshot.TopologyRevision + ":" + ownerView.PermissionRevision;
            if (!CapturedTopologies.Add(key)) return;
            if (Enqueue(new TopologyWriteItem(snapshot, ownerView), CapturePriority.Critical))
            {
                Interlocked.Increment(ref topologyCount);
                EnqueueEvent("topology_queued", "{\"ownerId\":" + ownerView.OwnerEntityId
                    + ",\"topologyRevision\":" + snapshot.TopologyRevision
                    + ",\"permissionRevision\":" + ownerView.PermissionRevision
                    + ",\"cells\":" + snapshot.CellCount
                    + ",\"boundaries\":" + snapshot.BoundaryFaceCount
                    + ",\"portals\":" + snapshot.PortalCount + "}", CapturePriority.Critical);
            }
            else CapturedTopologies.Remove(key);
        }
        /// <summary>
        /// Limits sampling to one frame per 0.2 s of game time and only on the server. Any
        /// exception from sampling becomes a capture_frame_error event, so one bad entity does not
        /// stop the session or reach the game loop.
        /// </summary>
        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (!active || !HasServerAuthority() || Time.time < nextFrameAt) return;
            nextFrameAt = Time.time + FrameIntervalSeconds;
            try { CaptureFrame(); }
            catch (Exception exception) { EnqueueEvent("capture_frame_error", "{\"error\":" + Quote(exception.ToString()) + "}", CapturePriority.Critical); }
        }
        /// <summary>
        /// Builds one frame row holding every captured entity and, on the way, emits first-seen,
        /// change and lost events. A frame is skipped entirely when there is no world, no entity
        /// list or no player.
        /// </summary>
        private static void CaptureFrame()
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null || world.Entities == null || world.Entities.list == null) return;
            List<EntityPlayer> players = world.GetPlayers();
            if (players == null || players.Count == 0) return;

            HashSet<int> observedIds = new HashSet<int>();
            // Reuses the queue-capacity constant only as the builder's starting character
            // capacity.
            StringBuilder entities = new StringBuilder(QueueCapacity);
            entities.Append('[');
            int count = 0;
            List<Entity> allEntities = world.Entities.list;
            for (int i = 0; i < allEntities.Count; i++)
            {
                EntityAlive entity = allEntities[i] as EntityAlive;
                if (entity == null || !ShouldCapture(entity, players)) continue;
                if (count > 0) entities.Append(',');
                EntityObservation observation = Observe(entity, players);
                AppendEntity(entities, entity, observation);
                observedIds.Add(entity.entityId);
                // Must run before the dictionary is overwritten on the next line, because it diffs
                // the new observation against the previous frame's entry.
                RecordObservationChanges(entity, observation);
                LastEntityObservations[entity.entityId] = observation;
                count++;
            }
            entities.Append(']');
            // Lost ids are gathered first because removing from LastEntityObservations while
            // enumerating its Keys would throw.
            List<int> lostIds = new List<int>();
            foreach (int trackedId in LastEntityObservations.Keys) if (!observedIds.Contains(trackedId)) lostIds.Add(trackedId);
            for (int i = 0; i < lostIds.Count; i++)
            {
                int lostId = lostIds[i];
                // An id counts as lost when it was tracked last frame but not captured this frame,
                // which covers both despawning and leaving the 65 m radius.
                EnqueueEvent("entity_lost", "{\"entityId\":" + lostId + ",\"semantics\":\"despawn-or-left-capture-radius\"}", CapturePriority.Critical);
                LastEntityObservations.Remove(lostId);
            }
            long currentSequence = Interlocked.Increment(ref sequence);
            string line = "{\"seq\":" + currentSequence
                + ",\"kind\":\"frame\",\"unityTime\":" + FloatText(Time.time)
                + ",\"worldTime\":" + world.worldTime
                + ",\"captureRadius\":" + FloatText(CaptureRadius)
                + ",\"entities\":" + entities + "}";
            // Frames use Low priority, so under load they are the first items dropped and are
            // counted in droppedFrames.
            if (Enqueue(new EventWriteItem(line), CapturePriority.Low)) Interlocked.Increment(ref frameCount);
        }
        /// <summary>
        /// Players are always captured. Any other entity is captured when it is within 65 m of at
        /// least one player, using squared distance so no square root is needed.
        /// </summary>
        private static bool ShouldCapture(EntityAlive entity, List<EntityPlayer> players)
        {
            if (entity is EntityPlayer) return true;
            float maxDistanceSq = CaptureRadius * CaptureRadius;
            for (int i = 0; i < players.Count; i++)
            {
                EntityPlayer player = players[i];
                if (player != null && (entity.position - player.position).sqrMagnitude <= maxDistanceSq) return true;
            }
            return false;
        }

        /// <summary>
        /// Uses -1 for a missing attack or revenge target and for a drone without a connected
        /// owner, and an empty state string for non-drones, so equality checks between frames stay
        /// stable.
        /// </summary>
        private static EntityObservation Observe(EntityAlive entity, List<EntityPlayer> players)
        {
            EntityAlive attack = entity.GetAttackTarget();
            EntityAlive revenge = entity.GetRevengeTarget();
            EntityDrone drone = entity as EntityDrone;
            return new EntityObservation
            {
                AttackTargetId = attack != null ? attack.entityId : -1,
                RevengeTargetId = revenge != null ? revenge.entityId : -1,
                IsSleeper = entity.IsSleeper,
                IsSleeping = entity.IsSleeping,
                DroneState = drone != null ? drone.GetState().ToString() : string.Empty,
                DroneOwnerId = drone != null ? FindDroneOwner(drone, players) : -1
            };
        }
        /// <summary>
        /// Only searches the players currently in the world, so a drone whose owner is offline
        /// reports -1.
        /// </summary>
        private static int FindDroneOwner(EntityDrone drone, List<EntityPlayer> players)
        {
            for (int i = 0; i < players.Count; i++)
            {
                EntityPlayer player = players[i];
                if (player != null && drone.belongsToPlayerId(player.entityId)) return player.entityId;
            }
            return -1;
        }
        /// <summary>
        /// The first time an entity is seen it only gets an entity_observed event with its type and
        /// class; change events begin with the second observation. Target, sleeper and drone-state
        /// changes are checked separately, so one frame can produce up to three events for one
        /// entity.
        /// </summary>
        private static void RecordObservationChanges(EntityAlive entity, EntityObservation current)
        {
            EntityObservation previous;
            if (!LastEntityObservations.TryGetValue(entity.entityId, out previous))
            {
                EnqueueEvent("entity_observed", "{\"entityId\":" + entity.entityId
                    + ",\"type\":" + Quote(entity.GetType().Name)
                    + ",\"class\":" + Quote(GetEntityClassName(entity))
                    + ",\"semantics\":\"first-observed-in-capture-radius\"}", CapturePriority.Critical);
                return;
            }
            if (previous.AttackTargetId != current.AttackTargetId || previous.RevengeTargetId != current.RevengeTargetId)
                EnqueueEvent("target_change", "{\"entityId\":" + entity.entityId
                    + ",\"attackTargetId\":" + current.AttackTargetId
                    + ",\"revengeTargetId\":" + current.RevengeTargetId
                    + ",\"samplingHz\":5}", CapturePriority.Critical);
            if (previous.IsSleeper != current.IsSleeper || previous.IsSleeping != current.IsSleeping)
                EnqueueEvent("sleeper_state_change", "{\"entityId\":" + entity.entityId
                    + ",\"isSleeper\":" + JsonBool(current.IsSleeper)
                    + ",\"isSleeping\":" + JsonBool(current.IsSleeping) + "}", CapturePriority.Critical);
            if (previous.DroneState != current.DroneState)
                EnqueueEvent("drone_state_change", "{\"entityId\":" + entity.entityId
                    + ",\"state\":" + Quote(current.DroneState)
                    + ",\"ownerId\":" + current.DroneOwnerId + "}", CapturePriority.Critical);
        }
        /// <summary>
        /// Appends one entity object to the frame. The type is "player", "drone" or "alive",
        /// checked in that order, and droneState and ownerId appear only for drones.
        /// </summary>
        private static void AppendEntity(StringBuilder builder, EntityAlive entity, EntityObservation observation)
        {
            EntityDrone drone = entity as EntityDrone;
            builder.Append("{\"id\":").Append(entity.entityId)
                .Append(",\"type\":").Append(Quote(entity is EntityPlayer ? "player" : drone != null ? "drone" : "alive"))
                .Append(",\"runtimeType\":").Append(Quote(entity.GetType().Name))
                .Append(",\"class\":").Append(Quote(GetEntityClassName(entity))).Append(",\"name\":").Append(Quote(entity.EntityName))
                .Append(",\"position\":").Append(Vector3Json(entity.position))
                .Append(",\"motion\":").Append(Vector3Json(entity.motion))
                .Append(",\"health\":").Append(entity.Health)
                .Append(",\"maxHealth\":").Append(entity.GetMaxHealth())
                .Append(",\"dead\":").Append(JsonBool(entity.IsDead()))
                .Append(",\"isSleeper\":").Append(JsonBool(observation.IsSleeper))
                .Append(",\"isSleeping\":").Append(JsonBool(observation.IsSleeping))
                .Append(",\"attackTargetId\":").Append(observation.AttackTargetId)
                .Append(",\"revengeTargetId\":").Append(observation.RevengeTargetId);
            if (drone != null)
                builder.Append(",\"droneState\":").Append(Quote(observation.DroneState))
                    .Append(",\"ownerId\":").Append(observation.DroneOwnerId);
            builder.Append('}');
        }
        /// <summary>
        /// Any failure in the class-list lookup, such as an out-of-range class index, yields an
        /// empty name instead of an exception inside the frame loop.
        /// </summary>
        private static string GetEntityClassName(Entity entity)
        {
            try { EntityClass entityClass = EntityClass.list[entity.entityClass]; return entityClass != null ? entityClass.entityClassName : string.Empty; }
            catch { return string.Empty; }
        }
        /// <summary>
        /// Wraps a payload in the common envelope of seq, kind, unityTime, worldTime and payload.
        /// worldTime is 0 when no world is loaded, and a null payload becomes {}. eventCount only
        /// rises when the item is actually queued.
        /// </summary>
        private static void EnqueueEvent(string kind, string payload, CapturePriority priority)
        {
            if (!active) return;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            long currentSequence = Interlocked.Increment(ref sequence);
            string line = "{\"seq\":" + currentSequence + ",\"kind\":" + Quote(kind)
                + ",\"unityTime\":" + FloatText(Time.time)
                + ",\"worldTime\":" + (world != null ? world.worldTime : 0UL)
                + ",\"payload\":" + (payload ?? "{}") + "}";
            if (Enqueue(new EventWriteItem(line), priority)) Interlocked.Increment(ref eventCount);
        }
        /// <summary>
        /// Returns false without counting anything when no session is active or the queue is
        /// closing. The Count checks and TryAdd are not atomic, so the watermarks are approximate
        /// under concurrent producers.
        /// </summary>
        private static bool Enqueue(CaptureWriteItem item, CapturePriority priority)
        {
            BlockingCollection<CaptureWriteItem> current = writeQueue;
            if (!active || current == null || current.IsAddingCompleted) return false;
            // Low-priority 5 Hz rows must not consume the critical reserve.
            if (priority == CapturePriority.Low && current.Count >= LowPriorityWatermark)
            {
                Interlocked.Increment(ref droppedFrames);
                return false;
            }
            if (priority == CapturePriority.Medium && current.Count >= MediumPriorityWatermark)
            {
                Interlocked.Increment(ref droppedEvents);
                return false;
            }
            // Critical events wait up to 50 ms for room in the queue.
            bool accepted = priority == CapturePriority.Critical ? current.TryAdd(item, 50) : current.TryAdd(item);
            if (!accepted)
            {
                // A refused frame counts as a dropped frame; a refused event counts as a dropped
                // event, and a refused critical event is also counted as a critical failure.
                if (priority == CapturePriority.Low) Interlocked.Increment(ref droppedFrames);
                else
                {
                    Interlocked.Increment(ref droppedEvents);
                    if (priority == CapturePriority.Critical) Interlocked.Increment(ref criticalWriteFailures);
                }
            }
            return accepted;
        }
        /// <summary>
        /// Runs on the background thread until Stop calls CompleteAdding and the queue is drained.
        /// The JSON lines are flushed every 32 lines and at the end, so a reader of the shared-read
        /// file sees at most 31 unflushed lines.
        /// </summary>
        private static void WriterLoop()
        {
            try
            {
                using (FileStream stream = new FileStream(Path.Combine(sessionPath, "events.jsonl"), FileMode.Create, FileAccess.Write, FileShare.Read))
                using (StreamWriter writer = new StreamWriter(stream, new UTF8Encoding(false), 64 * 1024))
                {
                    int pendingLines = 0;
                    foreach (CaptureWriteItem item in writeQueue.GetConsumingEnumerable())
                    {
                        EventWriteItem eventItem = item as EventWriteItem;
                        if (eventItem != null)
                        {
                            writer.WriteLine(eventItem.Line);
                            pendingLines++;
                        }
                        else
                        {
                            TopologyWriteItem topologyItem = item as TopologyWriteItem;
                            if (topologyItem != null)
                            {
                                // Flushes the pending lines before the topology file is written,
                                // so the events queued before it, including its topology_queued
                                // event, are on disk first.
                                writer.Flush();
                                // A failed topology write is logged and stored in writerError, but
                                // the loop keeps writing events.
                                try { WriteTopology(topologyItem); }
                                catch (Exception exception)
                                {
                                    writerError = exception.ToString();
                                    Log.Error("[DTIO Capture] topology write failed: " + exception);
                                }
                            }
                        }
                        if (pendingLines >= 32) { writer.Flush(); pendingLines = 0; }
                    }
                    writer.Flush();
                }
            }
            catch (Exception exception)
            {
                writerError = exception.ToString();
                Log.Error("[DTIO Capture] writer failed: " + exception);
                // Keep taking items until Stop, so a full queue never holds the game thread.
                foreach (CaptureWriteItem unwritten in writeQueue.GetConsumingEnumerable()) { }
            }
        }
        /// <summary>
        /// Writes a little-endian binary file made of an 8-byte ASCII tag, the schema version, the
        /// owner and revision header, build statistics and then three sections of cells, boundary
        /// faces and portals, each preceded by its count. Strings are written with BinaryWriter's
        /// length prefix, and null strings become empty ones. The file name repeats owner, topology
        /// revision and permission revision, matching the pattern listed in the manifest.
        /// </summary>
        private static void WriteTopology(TopologyWriteItem item)
        {
            DTIOAirspaceSnapshot snapshot = item.Snapshot;
            DTIOAirspaceOwnerView ownerView = item.OwnerView;
            string fileName = "topology_o" + ownerView.OwnerEntityId + "_t" + snapshot.TopologyRevision
                + "_p" + ownerView.PermissionRevision + ".bin";
            using (FileStream stream = new FileStream(Path.Combine(sessionPath, fileName), FileMode.Create, FileAccess.Write, FileShare.Read))
            using (BinaryWriter writer = new BinaryWriter(stream, new UTF8Encoding(false)))
            {
                writer.Write(Encoding.ASCII.GetBytes("DTIOTOP1"));
                writer.Write(SchemaVersion);
                writer.Write(ownerView.OwnerEntityId);
                writer.Write(snapshot.TopologyRevision);
                writer.Write(ownerView.PermissionRevision);
                WriteVector3(writer, snapshot.WindowCenterWorld);
                WriteVector3i(writer, snapshot.StableAnchorCell);
                writer.Write(snapshot.Radius);
                writer.Write(snapshot.CreatedAt);
                writer.Write((byte)snapshot.BuildState);
                writer.Write(snapshot.Statistics.VisitedCells);
                writer.Write(snapshot.Statistics.QueueFrontier);
                writer.Write(snapshot.Statistics.BoundaryFaces);
                writer.Write(snapshot.Statistics.Portals);
                writer.Write(snapshot.Statistics.Components);
                writer.Write(snapshot.Statistics.BuildFrames);
                writer.Write(snapshot.Statistics.BuildMilliseconds);
                writer.Write(snapshot.Statistics.BudgetExceeded);
                writer.Write(snapshot.CellCount);
                for (int i = 0; i < snapshot.CellCount; i++)
                {
                    DTIOAirspaceCell cell = snapshot.GetCell(i);
                    WriteVector3i(writer, cell.Position);
                    // Enum fields are narrowed to a byte or ushort; a reader must use the same
                    // widths to stay aligned.
                    writer.Write((byte)cell.State);
                    writer.Write((ushort)cell.Flags);
                    writer.Write(cell.ComponentId);
                    writer.Write(cell.OpenNeighborMask);
                }
                writer.Write(snapshot.BoundaryFaceCount);
                for (int i = 0; i < snapshot.BoundaryFaceCount; i++)
                {
                    DTIOAirspaceBoundaryFace face = snapshot.GetBoundaryFace(i);
                    WriteVector3i(writer, face.OpenCell);
                    WriteVector3i(writer, face.BlockedCell);
                    writer.Write(face.Direction);
                    writer.Write((byte)face.Kind);
                    writer.Write(face.Diagnostics ?? string.Empty);
                }
                writer.Write(snapshot.PortalCount);
                for (int i = 0; i < snapshot.PortalCount; i++)
                {
                    DTIOAirspacePortalDescriptor portal = snapshot.GetPortal(i);
                    writer.Write(portal.PortalId);
                    WriteVector3i(writer, portal.DoorPosition);
                    WriteVector3i(writer, portal.TraversalCell);
                    WriteVector3i(writer, portal.SideA);
                    WriteVector3i(writer, portal.SideB);
                    WriteVector3(writer, portal.TraversalPoint);
                    writer.Write(portal.BlockName ?? string.Empty);
                    writer.Write(portal.IsPoweredDoor);
                    writer.Write(portal.HasCompositeCapability);
                    writer.Write(portal.IsOpenAtSnapshot);
                    writer.Write(portal.ComponentA);
                    writer.Write(portal.ComponentB);
                    // Portal state comes from the owner view rather than the snapshot, so the same
                    // snapshot can be recorded with different states under different permission
                    // revisions.
                    writer.Write((byte)ownerView.GetPortalState(i));
                }
            }
        }
        /// <summary>
        /// Records the assembly version and a SHA-256 of the mod DLL so a capture can be matched to
        /// the exact binary that produced it. Written as indented JSON without a byte-order mark.
        /// </summary>
        private static void WriteManifest(World world)
        {
            string modDll = Assembly.GetExecutingAssembly().Location;
            string version = Assembly.GetExecutingAssembly().GetName().Version.ToString();
            string sha256 = ComputeSha256(modDll);
            StringBuilder manifest = new StringBuilder();
            manifest.Append("{\n")
                .Append("  \"schemaVersion\": ").Append(SchemaVersion).Append(",\n")
                .Append("  \"recorderBuild\": ").Append(Quote(RecorderBuild)).Append(",\n")
                .Append("  \"sessionId\": ").Append(Quote(sessionId)).Append(",\n")
                .Append("  \"startedUtc\": ").Append(Quote(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))).Append(",\n")
                .Append("  \"assemblyVersion\": ").Append(Quote(version)).Append(",\n")
                .Append("  \"assemblySha256\": ").Append(Quote(sha256)).Append(",\n")
                .Append("  \"worldTimeStart\": ").Append(world != null ? world.worldTime : 0UL).Append(",\n")
                .Append("  \"serverAuthoritative\": true")
                .Append(",\n  \"frameIntervalSeconds\": ").Append(FloatText(FrameIntervalSeconds))
                .Append(",\n  \"captureRadius\": ").Append(FloatText(CaptureRadius))
                .Append(",\n  \"entityDiffSemantics\": ").Append(Quote("observed-near-player-not-exact-spawn"))
                .Append(",\n  \"files\": [\"events.jsonl\", \"topology_o*_t*_p*.bin\", \"summary.json\"]\n")
                .Append("}\n");
            File.WriteAllText(Path.Combine(sessionPath, "manifest.json"), manifest.ToString(), new UTF8Encoding(false));
        }
        /// <summary>
        /// Any exception here is only logged, so Stop still returns its message. eventsBytes is the
        /// size of events.jsonl on disk, or 0 when the file was never created.
        /// </summary>
        private static void WriteSummary(string reason, bool writerCompleted)
        {
            try
            {
                string eventsPath = Path.Combine(sessionPath, "events.jsonl");
                long eventBytes = File.Exists(eventsPath) ? new FileInfo(eventsPath).Length : 0L;
                StringBuilder summary = new StringBuilder();
                summary.Append("{\n")
                    .Append("  \"schemaVersion\": ").Append(SchemaVersion).Append(",\n")
                    .Append("  \"sessionId\": ").Append(Quote(sessionId)).Append(",\n")
                    .Append("  \"endedUtc\": ").Append(Quote(DateTime.UtcNow.ToString("o", CultureInfo.InvariantCulture))).Append(",\n")
                    .Append("  \"reason\": ").Append(Quote(reason)).Append(",\n")
                    .Append("  \"writerCompleted\": ").Append(JsonBool(writerCompleted)).Append(",\n")
                    .Append("  \"frames\": ").Append(frameCount).Append(",\n")
                    .Append("  \"events\": ").Append(eventCount).Append(",\n")
                    .Append("  \"topologies\": ").Append(topologyCount).Append(",\n")
                    .Append("  \"droppedFrames\": ").Append(droppedFrames).Append(",\n")
                    .Append("  \"droppedEvents\": ").Append(droppedEvents).Append(",\n")
                    .Append("  \"criticalWriteFailures\": ").Append(criticalWriteFailures).Append(",\n")
                    .Append("  \"eventsBytes\": ").Append(eventBytes).Append(",\n")
                    .Append("  \"writerError\": ").Append(Quote(writerError)).Append("\n")
                    .Append("}\n");
                File.WriteAllText(Path.Combine(sessionPath, "summary.json"), summary.ToString(), new UTF8Encoding(false));
            }
            catch (Exception exception) { Log.Error("[DTIO Capture] summary write failed: " + exception); }
        }
        /// <summary>
        /// Start refuses and frame sampling is skipped unless the connection manager exists and
        /// reports server mode.
        /// </summary>
        private static bool HasServerAuthority()
        {
            ConnectionManager connections = SingletonMonoBehaviour<ConnectionManager>.Instance;
            return connections != null && connections.IsServer;
        }
        /// <summary>
        /// Returns the hash as 64 uppercase hex characters, or "unavailable:" followed by the
        /// exception type name if the file cannot be read.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            try
            {
                using (SHA256 sha256 = SHA256.Create()) using (FileStream stream = File.OpenRead(path))
                {
                    byte[] hash = sha256.ComputeHash(stream);
                    StringBuilder builder = new StringBuilder(hash.Length * 2);
                    for (int i = 0; i < hash.Length; i++) builder.Append(hash[i].ToString("X2", CultureInfo.InvariantCulture));
                    return builder.ToString();
                }
            }
            catch (Exception exception) { return "unavailable:" + exception.GetType().Name; }
        }
        /// <summary>
        /// Order of precedence: the environment variable, then a non-blank capture-root.txt in the
        /// user-data folder, then a Captures folder next to it. Environment variables inside the
        /// configured value are expanded before GetFullPath. An invalid path, or one inside the mod
        /// folder, falls back to the Captures folder, and source records which branch won.
        /// </summary>
        private static string ResolveCaptureRoot(string currentModPath, out string source, out string configPath)
        {
            string userDataRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "7DaysToDie", "DTIO");
            configPath = Path.Combine(userDataRoot, CaptureRootFileName);
            source = "user-data-fallback";
            string configured = Environment.GetEnvironmentVariable(CaptureRootEnvironmentVariable);
            if (!string.IsNullOrWhiteSpace(configured)) source = "environment:" + CaptureRootEnvironmentVariable;
            else
            {
                try
                {
                    if (File.Exists(configPath))
                    {
                        configured = File.ReadAllText(configPath).Trim();
                        // A blank or whitespace-only config file leaves configured empty, so the
                        // fallback root is used while source stays "user-data-fallback".
                        if (!string.IsNullOrWhiteSpace(configured)) source = "config:" + configPath;
                    }
                }
                catch (Exception exception)
                {
                    Log.Warning("[DTIO Capture] root config read failed path=" + configPath
                        + " error=" + exception.GetType().Name);
                }
            }

            string fallbackRoot = Path.Combine(userDataRoot, "Captures");
            string resolved;
            try
            {
                resolved = Path.GetFullPath(string.IsNullOrWhiteSpace(configured)
                    ? fallbackRoot : Environment.ExpandEnvironmentVariables(configured));
            }
            catch (Exception exception)
            {
                Log.Warning("[DTIO Capture] invalid external root; using user-data fallback error="
                    + exception.GetType().Name);
                resolved = Path.GetFullPath(fallbackRoot);
                source = "user-data-fallback-invalid-config";
            }
            // With the mod at C:\Mods\DTIO, a configured C:\Mods\DTIO\caps is refused and replaced
            // by the user-data Captures folder.
            if (IsPathInside(resolved, currentModPath))
            {
                Log.Warning("[DTIO Capture] external root points inside the MOD; using user-data fallback root="
                    + resolved);
                resolved = Path.GetFullPath(fallbackRoot);
                source = "user-data-fallback-mod-path-rejected";
            }
            return resolved;
        }
        /// <summary>
        /// Compares full paths case-insensitively after trimming trailing separators. Appending a
        /// separator before StartsWith means C:\Mods\DTIO2 is not treated as inside C:\Mods\DTIO.
        /// Blank input or any path error returns false.
        /// </summary>
        private static bool IsPathInside(string path, string parent)
        {
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(parent)) return false;
            try
            {
                string fullPath = Path.GetFullPath(path).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string fullParent = Path.GetFullPath(parent).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                return string.Equals(fullPath, fullParent, StringComparison.OrdinalIgnoreCase) ||
                    fullPath.StartsWith(fullParent + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase);
            }
            catch { return false; }
        }
        /// <summary>
        /// Keeps letters, digits, '-' and '_', turns spaces into '_' and drops everything else,
        /// stopping once 48 characters are kept; "My run #1" becomes "My_run_1". The result is safe
        /// to join into a folder name.
        /// </summary>
        private static string SanitizeName(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            StringBuilder builder = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length && builder.Length < 48; i++)
            {
                char character = value[i];
                if (char.IsLetterOrDigit(character) || character == '-' || character == '_') builder.Append(character);
                else if (character == ' ') builder.Append('_');
            }
            return builder.ToString();
        }
        private static string Quote(string value)
        {
            if (value == null) return "null";
            StringBuilder builder = new StringBuilder(value.Length + 2);
            builder.Append('"');
            for (int i = 0; i < value.Length; i++)
            {
                char character = value[i];
                switch (character)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    default:
                        if (character < 32) builder.Append("\\u").Append(((int)character).ToString("x4", CultureInfo.InvariantCulture));
                        else builder.Append(character);
                        break;
                }
            }
            return builder.Append('"').ToString();
        }
        /// <summary>
        /// The round-trip format with the invariant culture always writes '.' as the decimal
        /// separator and keeps enough digits to read back the same float.
        /// </summary>
        private static string FloatText(float value) { return value.ToString("R", CultureInfo.InvariantCulture); }
        private static string Vector3Json(Vector3 value) { return "[" + FloatText(value.x) + "," + FloatText(value.y) + "," + FloatText(value.z) + "]"; }
        private static string Vector3iJson(Vector3i value) { return "[" + value.x + "," + value.y + "," + value.z + "]"; }
        private static string JsonBool(bool value) { return value ? "true" : "false"; }
        /// <summary>
        /// Reads the run of ASCII digits right after the first occurrence of the marker:
        /// "expansions=123 ms" gives 123. A missing marker, no digits, a minus sign or a value too
        /// large for int gives -1.
        /// </summary>
        private static int ExtractDiagnosticInt(string diagnostics, string marker)
        {
            if (string.IsNullOrEmpty(diagnostics) || string.IsNullOrEmpty(marker)) return -1;
            int start = diagnostics.IndexOf(marker, StringComparison.Ordinal);
            if (start < 0) return -1;
            start += marker.Length;
            int end = start;
            while (end < diagnostics.Length && diagnostics[end] >= '0' && diagnostics[end] <= '9') end++;
            int parsed;
            return end > start && int.TryParse(diagnostics.Substring(start, end - start),
                NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed) ? parsed : -1;
        }
        /// <summary>
        /// Writes three 4-byte floats in x, y, z order; WriteVector3i does the same with ints.
        /// </summary>
        private static void WriteVector3(BinaryWriter writer, Vector3 value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        private static void WriteVector3i(BinaryWriter writer, Vector3i value) { writer.Write(value.x); writer.Write(value.y); writer.Write(value.z); }
        /// <summary>
        /// Both shutdown hooks stop an active session with a reason string, so the summary is
        /// written before the world or game goes away.
        /// </summary>
        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) { if (active) Stop("world-shutdown"); }
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data) { if (active) Stop("game-shutdown"); }
        /// <summary>
        /// Per-entity values compared between frames; only changes in these fields produce change
        /// events.
        /// </summary>
        private struct EntityObservation
        {
            internal int AttackTargetId;
            internal int RevengeTargetId;
            internal bool IsSleeper;
            internal bool IsSleeping;
            internal string DroneState;
            internal int DroneOwnerId;
        }
        /// <summary>
        /// Base type of everything on the write queue; WriterLoop picks the handling by runtime
        /// type, and items of any other type are ignored.
        /// </summary>
        private abstract class CaptureWriteItem { protected CaptureWriteItem() { } }
        private sealed class EventWriteItem : CaptureWriteItem
        {
            internal readonly string Line;
            /// <summary>
            /// A null line is stored as empty, so the writer writes a blank line instead of
            /// failing.
            /// </summary>
            internal EventWriteItem(string line) { Line = line ?? string.Empty; }
        }
        /// <summary>
        /// Holds references to the snapshot and owner view until the writer thread serializes them;
        /// the data is read when the file is written, not when the item is queued.
        /// </summary>
        private sealed class TopologyWriteItem : CaptureWriteItem
        {
            internal readonly DTIOAirspaceSnapshot Snapshot;
            internal readonly DTIOAirspaceOwnerView OwnerView;
            internal TopologyWriteItem(DTIOAirspaceSnapshot snapshot, DTIOAirspaceOwnerView ownerView)
            { Snapshot = snapshot; OwnerView = ownerView; }
        }
        /// <summary>
        /// Low is used for frame rows, Medium for mirrored log lines and Critical for all other
        /// events and topologies; see the watermarks for how each is limited.
        /// </summary>
        private enum CapturePriority { Low, Medium, Critical }
    }
}
