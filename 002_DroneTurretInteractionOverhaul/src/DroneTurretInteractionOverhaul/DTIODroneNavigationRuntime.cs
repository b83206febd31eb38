/*
 * Drives server-side drone movement along routes planned for the owning player. Each call to
 * NavigatePlayerRoute does one of three things: it starts an asynchronous A* request, reports that
 * the request is still pending, or moves the drone one tick toward the next waypoint of an
 * approved route proof. A finished path is turned back into world coordinates, checked for
 * player-body clearance and drone-segment clearance, raised to flight height and stored as a
 * DTIORouteProof on the drone's NavigationSession. Fixed-container loot requests with matching
 * inputs share one path computation. Loot rejections that are clearance-blocked are remembered for
 * a short time, so a matching request is refused at once without replanning. All state is held in
 * static collections keyed by drone entity id and is cleared on world or game shutdown. Request
 * ids let late A* callbacks for replaced sessions be ignored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Pathfinding;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Static, so one set of sessions, shared requests and rejection memories covers every drone.
    /// Register must run once so that the shutdown events clear this state between worlds.
    /// </summary>
    internal static class DTIODroneNavigationRuntime
    {
        /// <summary>
        /// Tag placed in every log line through Log and Describe, and in the request-exception
        /// error line, so all navigation evidence can be grouped.
        /// </summary>
        internal const string EvidenceSession = "DTIO-DRONE-NAVIGATION-APPLICATION-1.1.48-20260721";
        /// <summary>
        /// Tag added to log lines for shared loot-route requests, both when a request starts as
        /// leader and when another session joins one.
        /// </summary>
        internal const string SharedLootRouteEvidenceSession = "DTIO-LOOT-ROUTE-SHARE-1.1.57.1-20260723";
        /// <summary>
        /// Tag added to the log line written when a loot request is answered from the rejection
        /// memory instead of being planned.
        /// </summary>
        internal const string LootRouteNegativeMemoryEvidenceSession = "DTIO-LOOT-ROUTE-NEGATIVE-MEMORY-1.1.57.3-20260723";

        /// <summary>
        /// State for one drone's current navigation request and its execution. StartRequest builds
        /// a new instance for every request and replaces the dictionary entry. The readonly fields
        /// record the request inputs; the mutable fields track the A* outcome, the route join and
        /// progress along the route.
        /// </summary>
        private sealed class NavigationSession
        {
            internal readonly int RequestId;
            internal readonly int DroneEntityId;
            internal readonly int OwnerEntityId;
            internal readonly int SubjectId;
            internal readonly DTIONavigationTaskKind TaskKind;
            internal readonly DTIODroneBehaviorOwner BehaviorOwner;
            internal readonly Vector3 DroneStartWorld;
            /// <summary>
            /// The A* start point. It is the owner position for ordinary tasks, or the nearest
            /// reachable route seed found for the drone on raid tasks.
            /// </summary>
            internal readonly Vector3 RouteStartWorld;
            /// <summary>
            /// Owner position when the request was made. Loot rejection memory and shared-request
            /// matching compare against it.
            /// </summary>
            internal readonly Vector3 OwnerReferenceWorld;
            /// <summary>
            /// Target handed to A* and appended as the last ground point of the raw route.
            /// </summary>
            internal readonly Vector3 PlayerEndpointWorld;
            /// <summary>
            /// Appended unchanged as the final flight point. Arrival is measured against the
            /// proof's copy of this point.
            /// </summary>
            internal readonly Vector3 FlightEndpointWorld;
            /// <summary>
            /// True from construction until CompleteRequest, a request exception or a cache hit
            /// clears it. While it is true, NavigatePlayerRoute only reports route-pending.
            /// </summary>
            internal bool InFlight;
            internal DTIORouteProof Proof;
            internal DTIORouteJoinProof JoinProof;
            internal string RejectionReason;
            /// <summary>
            /// Game time from which NavigatePlayerRoute may replan after a rejection. It is set
            /// from GetRetrySeconds, or to the expiry of the rejection memory on a cache hit.
            /// </summary>
            internal float RetryAt;
            /// <summary>
            /// -1 means the drone has not yet joined the route. TryCreateRouteJoinProof or the
            /// final ghost join sets it to the chosen entry waypoint.
            /// </summary>
            internal int WaypointIndex;
            internal float LastProgressAt;
            internal float LastDistanceToWaypoint;
            /// <summary>
            /// Zero means not blocked. StartRequest carries this over when the new request has the
            /// same task and subject, so the owner-recovery timer keeps running across replans.
            /// </summary>
            internal float FirstBlockedAt;
            /// <summary>
            /// Zero means not blocked. It always starts at zero in a new session, so the
            /// 1.10-second replan timer restarts after each replan.
            /// </summary>
            internal float SegmentBlockedSince;
            internal bool ArrivalLogged;
            /// <summary>
            /// Set once the conditional door recorded in the join proof has been traversed or
            /// bypassed, so the door runtime is told about that door only once.
            /// </summary>
            internal bool JoinDoorGateConsumed;
            /// <summary>
            /// Time at which a raid task first failed a strict route join. Once
            /// FinalGhostJoinDelaySeconds have passed, the relaxed final ghost join is tried.
            /// </summary>
            internal float GhostJoinCandidateSince;
            /// <summary>
            /// True only when TryPeekOwnerRevisions succeeded. Without it the two revision fields
            /// are not used, and the loot rejection memory neither records nor matches the session.
            /// </summary>
            internal bool HasOwnerRevisions;
            internal long TopologyRevision;
            internal long PermissionRevision;

            internal NavigationSession(
                int requestId,
                int droneEntityId,
                int ownerEntityId,
                int subjectId,
                DTIONavigationTaskKind taskKind,
                DTIODroneBehaviorOwner behaviorOwner,
                Vector3 droneStartWorld,
                Vector3 routeStartWorld,
                Vector3 ownerReferenceWorld,
                Vector3 playerEndpointWorld,
                Vector3 flightEndpointWorld)
            {
                RequestId = requestId;
                DroneEntityId = droneEntityId;
                OwnerEntityId = ownerEntityId;
                SubjectId = subjectId;
                TaskKind = taskKind;
                BehaviorOwner = behaviorOwner;
                DroneStartWorld = droneStartWorld;
                RouteStartWorld = routeStartWorld;
                OwnerReferenceWorld = ownerReferenceWorld;
                PlayerEndpointWorld = playerEndpointWorld;
                FlightEndpointWorld = flightEndpointWorld;
                // A new session starts waiting for its A* result. NavigatePlayerRoute keeps
                // returning Pending until a completion or failure path clears this flag.
                InFlight = true;
                Proof = null;
                JoinProof = null;
                RejectionReason = string.Empty;
                RetryAt = 0.0f;
                WaypointIndex = -1;
                // Seeded with the creation time so the no-progress timer counts from here and not
                // from zero.
                LastProgressAt = Time.time;
                LastDistanceToWaypoint = float.MaxValue;
                FirstBlockedAt = 0.0f;
                SegmentBlockedSince = 0.0f;
                ArrivalLogged = false;
                JoinDoorGateConsumed = false;
                GhostJoinCandidateSince = 0.0f;
                HasOwnerRevisions = false;
                TopologyRevision = 0L;
                PermissionRevision = 0L;
            }
        }

        /// <summary>
        /// Snapshot of one clearance-blocked loot request, kept for LootRouteNegativeMemorySeconds.
        /// A matching new request is then refused without starting another A* search.
        /// </summary>
        private sealed class LootRouteRejectionMemory
        {
            internal readonly int SourceRequestId;
            internal readonly int OwnerEntityId;
            internal readonly int SubjectId;
            internal readonly Vector3 OwnerReferenceWorld;
            internal readonly Vector3 PlayerEndpointWorld;
            internal readonly Vector3 FlightEndpointWorld;
            internal readonly Vector3 ContractCenterWorld;
            internal readonly Vector3 ContractOriginAtCreation;
            internal readonly float ContractRadius;
            internal readonly int ContractEnabledTags;
            internal readonly DTIOPlayerTopologySnapshot TopologySnapshot;
            internal readonly long TopologyRevision;
            internal readonly long PermissionRevision;
            internal readonly string Reason;
            internal readonly float ExpiresAt;

            internal LootRouteRejectionMemory(
                NavigationSession session,
                DTIOPlayerNavigationPathContract contract,
                string reason,
                float expiresAt)
            {
                SourceRequestId = session.RequestId;
                OwnerEntityId = session.OwnerEntityId;
                SubjectId = session.SubjectId;
                OwnerReferenceWorld = session.OwnerReferenceWorld;
                PlayerEndpointWorld = session.PlayerEndpointWorld;
                FlightEndpointWorld = session.FlightEndpointWorld;
                ContractCenterWorld = contract.CenterWorld;
                ContractOriginAtCreation = contract.OriginAtCreation;
                ContractRadius = contract.Radius;
                ContractEnabledTags = contract.EnabledTags;
                TopologySnapshot = contract.TopologySnapshot;
                TopologyRevision = session.TopologyRevision;
                PermissionRevision = session.PermissionRevision;
                Reason = reason;
                ExpiresAt = expiresAt;
            }

            /// <summary>
            /// Matches exactly on task, owner, subject, revisions, snapshot instance and tags.
            /// Radius may differ by up to 0.001, and each point by up to 0.01 units, because a
            /// squared tolerance of 0.0001 equals 0.01 squared. For example, centers 0.005 apart
            /// give 0.000025 and match, while centers 0.02 apart give 0.0004 and do not.
            /// RouteStartWorld is not compared, so a rejection applies whatever planner start a
            /// later request has.
            /// </summary>
            internal bool Matches(NavigationSession session, DTIOPlayerNavigationPathContract contract)
            {
                return session != null
                    && contract != null
                    && session.TaskKind == DTIONavigationTaskKind.FixedContainerLoot
                    && session.OwnerEntityId == OwnerEntityId
                    && session.SubjectId == SubjectId
                    && session.HasOwnerRevisions
                    && session.TopologyRevision == TopologyRevision
                    && session.PermissionRevision == PermissionRevision
                    && ReferenceEquals(contract.TopologySnapshot, TopologySnapshot)
                    && contract.EnabledTags == ContractEnabledTags
                    && Mathf.Abs(contract.Radius - ContractRadius) <= 0.001f
                    && (contract.CenterWorld - ContractCenterWorld).sqrMagnitude <= SharedLootRouteMatchToleranceSq
                    && (contract.OriginAtCreation - ContractOriginAtCreation).sqrMagnitude <= SharedLootRouteMatchToleranceSq
                    && (session.OwnerReferenceWorld - OwnerReferenceWorld).sqrMagnitude <= SharedLootRouteMatchToleranceSq
                    && (session.PlayerEndpointWorld - PlayerEndpointWorld).sqrMagnitude <= SharedLootRouteMatchToleranceSq
                    && (session.FlightEndpointWorld - FlightEndpointWorld).sqrMagnitude <= SharedLootRouteMatchToleranceSq;
            }
        }

        /// <summary>
        /// The ids a shared path result needs to reach one session. CompleteRequest later checks
        /// the stored request id against the drone's current session.
        /// </summary>
        private sealed class SharedLootRouteSubscriber
        {
            internal readonly int RequestId;
            internal readonly int DroneEntityId;
            internal readonly int OwnerEntityId;
            internal readonly DTIOPlayerNavigationPathContract Contract;

            internal SharedLootRouteSubscriber(NavigationSession session, DTIOPlayerNavigationPathContract contract)
            {
                RequestId = session.RequestId;
                DroneEntityId = session.DroneEntityId;
                OwnerEntityId = session.OwnerEntityId;
                Contract = contract;
            }
        }

        /// <summary>
        /// One pending A* computation for a loot route. Its first subscriber is the session that
        /// started it, and later sessions with matching inputs add themselves as subscribers
        /// instead of planning again.
        /// </summary>
        private sealed class SharedLootRouteRequest
        {
            internal readonly int LeaderRequestId;
            internal readonly int OwnerEntityId;
            internal readonly int SubjectId;
            internal readonly Vector3 RouteStartWorld;
            internal readonly Vector3 OwnerReferenceWorld;
            internal readonly Vector3 PlayerEndpointWorld;
            internal readonly Vector3 FlightEndpointWorld;
            internal readonly Vector3 ContractCenterWorld;
            internal readonly Vector3 ContractOriginAtCreation;
            internal readonly float ContractRadius;
            internal readonly int ContractEnabledTags;
            internal readonly DTIOPlayerTopologySnapshot TopologySnapshot;
            internal readonly List<SharedLootRouteSubscriber> Subscribers;

            internal SharedLootRouteRequest(NavigationSession session, DTIOPlayerNavigationPathContract contract)
            {
                LeaderRequestId = session.RequestId;
                OwnerEntityId = session.OwnerEntityId;
                SubjectId = session.SubjectId;
                RouteStartWorld = session.RouteStartWorld;
                OwnerReferenceWorld = session.OwnerReferenceWorld;
                PlayerEndpointWorld = session.PlayerEndpointWorld;
                FlightEndpointWorld = session.FlightEndpointWorld;
                ContractCenterWorld = contract.CenterWorld;
                ContractOriginAtCreation = contract.OriginAtCreation;
                ContractRadius = contract.Radius;
                ContractEnabledTags = contract.EnabledTags;
                TopologySnapshot = contract.TopologySnapshot;
                // The leader is added as the first subscriber, so the completion and failure loops
                // handle it just like every joiner.
                Subscribers = new List<SharedLootRouteSubscriber>(3) { new SharedLootRouteSubscriber(session, contract) };
            }

            /// <summary>
            /// Unlike the rejection memory, this also requires the same RouteStartWorld, because
            /// that point is the A* start and fixes the shared path. It does not compare owner
            /// revisions. Points must lie within 0.01 units.
            /// </summary>
            internal bool Matches(NavigationSession session, DTIOPlayerNavigationPathContract contract)
            {
                const float pointTolerance = 0.0001f;
                return session != null
                    && contract != null
                    && session.TaskKind == DTIONavigationTaskKind.FixedContainerLoot
                    && session.OwnerEntityId == OwnerEntityId
                    && session.SubjectId == SubjectId
                    && ReferenceEquals(contract.TopologySnapshot, TopologySnapshot)
                    && contract.EnabledTags == ContractEnabledTags
                    && Mathf.Abs(contract.Radius - ContractRadius) <= 0.001f
                    && (contract.CenterWorld - ContractCenterWorld).sqrMagnitude <= pointTolerance
                    && (contract.OriginAtCreation - ContractOriginAtCreation).sqrMagnitude <= pointTolerance
                    && (session.RouteStartWorld - RouteStartWorld).sqrMagnitude <= pointTolerance
                    && (session.OwnerReferenceWorld - OwnerReferenceWorld).sqrMagnitude <= pointTolerance
                    && (session.PlayerEndpointWorld - PlayerEndpointWorld).sqrMagnitude <= pointTolerance
                    && (session.FlightEndpointWorld - FlightEndpointWorld).sqrMagnitude <= pointTolerance;
            }
        }

        /// <summary>
        /// Radius passed to every segment validation for drone movement.
        /// </summary>
        private const float DroneRadius = 0.32f;
        /// <summary>
        /// Distance at which a waypoint counts as reached. It is compared against the full 3D
        /// distance, or used as the vertical threshold in IsWaypointReached.
        /// </summary>
        private const float WaypointArrivalDistance = 0.42f;
        /// <summary>
        /// Looser vertical reach allowed when the drone is almost straight above or below the
        /// waypoint.
        /// </summary>
        private const float VerticalWaypointArrivalDistance = 0.62f;
        private const float VerticalWaypointHorizontalTolerance = 0.42f;
        /// <summary>
        /// Squared value of 0.8 units. Endpoints that move less than this keep the current session.
        /// </summary>
        private const float RequestEndpointToleranceSq = 0.64f;
        /// <summary>
        /// Squared value of 2.5 units. For non-raid tasks the route is replanned once the owner
        /// moves this far from where the proof was planned.
        /// </summary>
        private const float OwnerReplanDistanceSq = 6.25f;
        private const float SegmentBlockedReplanSeconds = 1.10f;
        private const float NoProgressReplanSeconds = 1.75f;
        private const float StalledWaypointSoftCaptureDistance = 0.75f;
        /// <summary>
        /// After this many seconds of continuous blocking, a drone more than 10 units (the root of
        /// OwnerRecoveryDistanceSq) from its owner is moved to the player anchor.
        /// </summary>
        private const float OwnerRecoverySeconds = 5.0f;
        private const float OwnerRecoveryDistanceSq = 100.0f;
        /// <summary>
        /// How long a raid task must fail strict route joins before the relaxed final ghost join is
        /// tried.
        /// </summary>
        private const float FinalGhostJoinDelaySeconds = 1.75f;
        /// <summary>
        /// The final ghost join accepts only waypoints within this many units of the drone.
        /// </summary>
        private const float FinalGhostJoinMaximumDistance = 0.90f;
        private const float SharedLootRouteMatchToleranceSq = 0.0001f;
        /// <summary>
        /// Cap on the number of stored rejections. When it is exceeded, the oldest entries at the
        /// front of the list are dropped.
        /// </summary>
        private const int MaximumLootRouteRejectionMemories = 64;
        private const float LootRouteNegativeMemorySeconds = 0.5f;

        /// <summary>
        /// One session per drone entity id. A new request overwrites the previous one, which is how
        /// stale callbacks end up ignored.
        /// </summary>
        private static readonly Dictionary<int, NavigationSession> Sessions = new Dictionary<int, NavigationSession>();
        /// <summary>
        /// Shared loot requests still waiting on A*. An entry is removed before its result or
        /// failure is delivered.
        /// </summary>
        private static readonly List<SharedLootRouteRequest> SharedLootRouteRequests = new List<SharedLootRouteRequest>();
        private static readonly List<LootRouteRejectionMemory> LootRouteRejectionMemories = new List<LootRouteRejectionMemory>();
        /// <summary>
        /// Next allowed time for each throttle key of LogThrottled. It grows by one entry per key
        /// and is emptied only by Clear.
        /// </summary>
        private static readonly Dictionary<string, float> NextEvidenceAt = new Dictionary<string, float>();
        private static bool registered;
        /// <summary>
        /// Pre-incremented in StartRequest, so the first request id after a Clear is 1.
        /// </summary>
        private static int nextRequestId;

        /// <summary>
        /// Idempotent: the flag stops the shutdown handlers from being registered twice.
        /// </summary>
        internal static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            Log("registered", "enabled=True");
        }

        /// <summary>
        /// Called every tick by a behavior to make progress toward the player route. Checks run in
        /// order: context, behavior ownership, raid policy, need for a new request, pending state,
        /// rejection retry, proof expiry, motion lease, arrival, route join, waypoint advance,
        /// doors, segment validation, stall handling, and finally the movement step.
        /// </summary>
        internal static DTIONavigationExecutionState NavigatePlayerRoute(
            EntityDrone drone,
            EntityPlayer owner,
            DTIONavigationTaskKind taskKind,
            int subjectId,
            Vector3 playerEndpointWorld,
            Vector3 flightEndpointWorld,
            DTIODroneBehaviorOwner behaviorOwner,
            float speed,
            float arrivalDistance,
            Vector3 facePoint,
            out string reason)
        {
            // Default reason. It stays in place only when the context checks below fail, and the
            // blocked-route path replaces it later if it is still present.
            reason = "invalid-context";
            var connection = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Navigation runs only on the server while an A* graph is active and the owner is
            // alive.
            if (drone == null || owner == null || owner.IsDead()
                || AstarPath.active == null || connection == null || !connection.IsServer)
            {
                return DTIONavigationExecutionState.Rejected;
            }

            // Another behavior holds the drone, so report Blocked without touching the session.
            if (!DTIODroneBehaviorCoordinator.CanRunBehavior(drone, behaviorOwner, out var ownerDenial))
            {
                reason = ownerDenial;
                return DTIONavigationExecutionState.Blocked;
            }

            // Raid tasks need the Aggressive combat policy. Without it, the session, door state
            // and lease are released and the task is rejected.
            if (IsAggressiveNavigationTask(taskKind)
                && DTIODroneCombatPolicyRuntime.GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive)
            {
                reason = "aggressive-policy-required";
                Release(drone, behaviorOwner, reason);
                return DTIONavigationExecutionState.Rejected;
            }

            Sessions.TryGetValue(drone.entityId, out var session);
            // A changed task, subject, endpoint or owner (see NeedsNewRequest) starts a fresh
            // request. Success, including joining a shared request, is reported as Pending.
            if (NeedsNewRequest(session, drone, owner, taskKind, subjectId,
                playerEndpointWorld, flightEndpointWorld))
            {
                if (!StartRequest(drone, owner, taskKind, subjectId,
                    playerEndpointWorld, flightEndpointWorld, behaviorOwner, out reason))
                {
                    return DTIONavigationExecutionState.Rejected;
                }

                return DTIONavigationExecutionState.Pending;
            }

            if (session == null)
            {
                reason = "session-unavailable";
                return DTIONavigationExecutionState.Pending;
            }

            // The A* callback has not arrived yet.
            if (session.InFlight)
            {
                reason = "route-pending";
                return DTIONavigationExecutionState.Pending;
            }

            // The last request was rejected. Once RetryAt has passed, a new request starts
            // whatever its outcome. Before that, raid tasks wait as Pending while other tasks
            // report Rejected.
            if (session.Proof == null)
            {
                reason = session.RejectionReason;
                if (Time.time >= session.RetryAt)
                {
                    StartRequest(drone, owner, taskKind, subjectId,
                        playerEndpointWorld, flightEndpointWorld, behaviorOwner, out reason);
                    return DTIONavigationExecutionState.Pending;
                }

                if (IsAggressiveNavigationTask(taskKind))
                {
                    reason = "route-retry-wait:" + session.RejectionReason;
                    return DTIONavigationExecutionState.Pending;
                }

                return DTIONavigationExecutionState.Rejected;
            }

            // Proofs expire after 4.5 seconds on raid tasks and 8 seconds otherwise, which forces
            // a fresh plan against current terrain.
            if (Time.time >= session.Proof.ExpiresAt)
            {
                StartRequest(drone, owner, taskKind, subjectId,
                    playerEndpointWorld, flightEndpointWorld, behaviorOwner, out reason);
                return DTIONavigationExecutionState.Pending;
            }

            // The lease is tied to the request id, so movement below only happens while this
            // behavior holds the drone's motion.
            if (!DTIODroneBehaviorCoordinator.TryAcquireMotionLease(drone, behaviorOwner,
                session.RequestId, taskKind.ToString(), "navigation-executor"))
            {
                reason = "motion-lease-blocked";
                return DTIONavigationExecutionState.Blocked;
            }

            // Arrival radius has a floor of 0.2. For example, a requested 0.1 becomes 0.2, checked
            // as a squared distance of 0.04.
            float acceptedArrivalDistance = Mathf.Max(0.2f, arrivalDistance);
            if ((drone.position - session.Proof.FlightEndpointWorld).sqrMagnitude
                <= acceptedArrivalDistance * acceptedArrivalDistance)
            {
                DTIOPlayerReachabilityDebugVisualRuntime.HideExecutionProof(drone.entityId);
                reason = "arrived";
                // The flag is per session, so each new request logs its own arrival once.
                if (!session.ArrivalLogged)
                {
                    session.ArrivalLogged = true;
                    Log("route-arrived", Describe(session, drone) + " position=" + drone.position.ToString());
                }

                return DTIONavigationExecutionState.Arrived;
            }

            // The route has not been joined. The nearest waypoint whose entry segment validates
            // becomes the starting waypoint.
            if (session.WaypointIndex < 0)
            {
                var world = GameManager.Instance != null ? GameManager.Instance.World : null;
                if (TryCreateRouteJoinProof(world, drone, session.Proof,
                    out var joinProof, out var joinReason))
                {
                    session.JoinProof = joinProof;
                    // Movement starts at the entry waypoint instead of waypoint 0, so points
                    // already behind the drone are skipped.
                    session.WaypointIndex = joinProof.EntryWaypointIndex;
                    session.LastProgressAt = Time.time;
                    session.LastDistanceToWaypoint = float.MaxValue;
                    DTIOPlayerReachabilityDebugVisualRuntime.ShowExecutionProof(
                        owner,
                        session.Proof,
                        joinProof);
                    Log(joinProof.AllowsFinalGhostEntry
                        ? "route-ghost-join-ready"
                        : "route-join-ready",
                        Describe(session, drone) + " entryWaypoint=" + joinProof.EntryWaypointIndex +
                        " joinLength=" + joinProof.Length.ToString("0.###", CultureInfo.InvariantCulture) +
                        " startOverlapEscape=" + joinProof.AllowsStartOverlapEscape +
                        " finalGhostEntry=" + joinProof.AllowsFinalGhostEntry +
                        " diagnostics=" + joinProof.Diagnostics);
                }
                else
                {
                    // The strict join failed. Raid tasks start the ghost-join timer once and keep
                    // the start time across replans through StartRequest.
                    if (IsAggressiveNavigationTask(taskKind))
                    {
                        if (session.GhostJoinCandidateSince <= 0.0f)
                        {
                            session.GhostJoinCandidateSince = Time.time;
                            Log(
                                "route-ghost-join-candidate",
                                Describe(session, drone)
                                + " delay=" + FinalGhostJoinDelaySeconds.ToString("0.###", CultureInfo.InvariantCulture)
                                + " maxDistance=" + FinalGhostJoinMaximumDistance.ToString("0.###", CultureInfo.InvariantCulture)
                                + " strictReason=" + joinReason);
                        }

                        // For example, a first failure at t=10 makes the ghost join due from
                        // t=11.75.
                        bool ghostJoinDue = Time.time - session.GhostJoinCandidateSince
                            >= FinalGhostJoinDelaySeconds;
                        if (ghostJoinDue
                            && TryCreateFinalGhostRouteJoinProof(
                                world,
                                drone,
                                session.Proof,
                                out joinProof,
                                out joinReason))
                        {
                            session.JoinProof = joinProof;
                            session.WaypointIndex = joinProof.EntryWaypointIndex;
                            session.LastProgressAt = Time.time;
                            session.LastDistanceToWaypoint = float.MaxValue;
                            DTIOPlayerReachabilityDebugVisualRuntime.ShowExecutionProof(
                                owner,
                                session.Proof,
                                joinProof);
                            Log(
                                "route-ghost-join-ready",
                                Describe(session, drone)
                                + " entryWaypoint=" + joinProof.EntryWaypointIndex
                                + " joinLength="
                                + joinProof.Length.ToString(
                                    "0.###",
                                    CultureInfo.InvariantCulture)
                                + " startOverlapEscape="
                                + joinProof.AllowsStartOverlapEscape
                                + " finalGhostEntry="
                                + joinProof.AllowsFinalGhostEntry
                                + " diagnostics="
                                + joinProof.Diagnostics);
                        }
                        else
                        {
                            reason = joinReason;
                        }
                    }
                    else
                    {
                        reason = joinReason;
                    }
                }
            }

            // The join failed or the index is out of range, so the blocked-route timers decide
            // between waiting, replanning and owner recovery.
            if (session.WaypointIndex < 0 || session.WaypointIndex >= session.Proof.PointCount)
            {
                // Replaces a leftover default reason so the blocked log shows a route cause.
                if (string.IsNullOrEmpty(reason) || reason == "invalid-context")
                {
                    reason = "no-clear-route-entry";
                }

                return HandleBlockedRoute(drone, owner, session, behaviorOwner, reason,
                    playerEndpointWorld, flightEndpointWorld);
            }

            int preAdvanceWaypointIndex = session.WaypointIndex;
            var worldAdvance = GameManager.Instance != null ? GameManager.Instance.World : null;
            // Skips every reached waypoint in a row during one tick but never moves past the last
            // point. A closed door between the drone and a reached waypoint stops the advance.
            while (session.WaypointIndex < session.Proof.PointCount - 1
                   && CanAdvanceReachedWaypoint(worldAdvance, drone, session.Proof.GetPoint(session.WaypointIndex)))
            {
                session.WaypointIndex++;
            }

            // Advancing counts as progress and restarts the distance tracking for the new
            // waypoint.
            if (session.WaypointIndex != preAdvanceWaypointIndex)
            {
                session.LastProgressAt = Time.time;
                session.LastDistanceToWaypoint = float.MaxValue;
            }

            var targetWaypoint = session.Proof.GetPoint(session.WaypointIndex);
            var waypoint = targetWaypoint;
            var joinProofForDoor = session.JoinProof;
            // The door runtime may replace the movement target through the waypoint out parameter.
            // The conditional-door hint from the join proof is passed only until it has been used.
            var doorOutcome = DTIODroneDoorTraversalRuntime.TryHandleUpcomingDoor(
                drone,
                owner,
                taskKind,
                subjectId,
                session.Proof.TraversalProvider,
                drone.position,
                targetWaypoint,
                joinProofForDoor != null && joinProofForDoor.HasConditionalDoor && !session.JoinDoorGateConsumed,
                joinProofForDoor != null ? joinProofForDoor.ConditionalDoorPosition : Vector3i.zero,
                out waypoint,
                out var doorDestinationBlock,
                out var doorReason);
            // Waiting for a door to open counts as progress. Blocked timers and the no-progress
            // timer are reset so waiting does not trigger a replan.
            if (doorOutcome == DTIODoorTraversalExecutionState.Opening
                || doorOutcome == DTIODoorTraversalExecutionState.Waiting)
            {
                DTIOPlayerReachabilityDebugVisualRuntime.RefreshExecutionProof(
                    owner,
                    session.Proof);
                session.FirstBlockedAt = 0.0f;
                session.SegmentBlockedSince = 0.0f;
                session.LastProgressAt = Time.time;
                reason = doorReason;
                return DTIONavigationExecutionState.Pending;
            }

            if (doorOutcome == DTIODoorTraversalExecutionState.Blocked)
            {
                reason = doorReason;
                return HandleBlockedRoute(drone, owner, session, behaviorOwner, reason,
                    playerEndpointWorld, flightEndpointWorld);
            }

            // A door that timed out is bypassed by placing the drone straight at the returned
            // waypoint, with the same no-clip setup as a normal step, and then releasing the door
            // state.
            if (doorOutcome == DTIODoorTraversalExecutionState.Bypassing)
            {
                session.JoinDoorGateConsumed = true;
                drone.transitionState = EntityDrone.State.MovingToPosition;
                drone.setNoClip(true);
                drone.clearCurrentPath();
                drone.currentSpeedFlying = speed;
                drone.motion = Vector3.zero;
                drone.SetPosition(waypoint);
                DTIODroneDoorTraversalRuntime.Release(drone, "door-timeout-bypass-complete");
                session.FirstBlockedAt = 0.0f;
                session.SegmentBlockedSince = 0.0f;
                session.LastProgressAt = Time.time;
                session.LastDistanceToWaypoint = float.MaxValue;
                reason = doorReason;
                return DTIONavigationExecutionState.Moving;
            }

            // While passing through a closed door, the segment validators are told so and given
            // the door destination block.
            bool traversingClosedDoor = doorOutcome == DTIODoorTraversalExecutionState.Traversing;
            if (traversingClosedDoor)
            {
                session.JoinDoorGateConsumed = true;
            }
            var worldMovement = GameManager.Instance != null ? GameManager.Instance.World : null;
            // True only while the drone heads for the waypoint chosen when the route was joined.
            // The start-overlap and ghost allowances apply only to that first segment.
            bool plannedJoinWaypoint = session.JoinProof != null
                && session.WaypointIndex == session.JoinProof.EntryWaypointIndex;
            bool startOverlapEscape = session.JoinProof != null
                && session.JoinProof.AllowsStartOverlapEscape
                && plannedJoinWaypoint;
            // A ghost join approved by TryCreateFinalGhostRouteJoinProof skips segment validation
            // on its entry segment, but only while the policy is still Aggressive and no closed
            // door is being crossed.
            bool finalGhostEntry = session.JoinProof != null
                && session.JoinProof.AllowsFinalGhostEntry
                && plannedJoinWaypoint
                && !traversingClosedDoor
                && IsAggressiveNavigationTask(taskKind)
                && DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive;
            // After the join, raid tasks under Aggressive policy skip strict collider validation
            // on each segment, except while crossing a closed door.
            bool aggressiveNavigation = !plannedJoinWaypoint
                && !traversingClosedDoor
                && IsAggressiveNavigationTask(taskKind)
                && DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive;
            string segmentDiagnostics;
            bool segmentValid;
            if (finalGhostEntry)
            {
                segmentDiagnostics = "final-ghost-entry-authorized distance="
                    + Vector3.Distance(drone.position, waypoint)
                        .ToString("0.###", CultureInfo.InvariantCulture);
                segmentValid = true;
                LogThrottled(
                    "route-ghost-join-moving",
                    drone.entityId.ToString() + ":" + taskKind,
                    Describe(session, drone) + " " + segmentDiagnostics,
                    1.0f);
            }
            else if (aggressiveNavigation)
            {
                segmentDiagnostics = "player-flood-route-authorized strictColliderValidation=False";
                segmentValid = true;
            }
            else
            {
                // An entry approved as a start-overlap escape is checked with the escape
                // validator, which lets the drone begin inside geometry. Every other segment uses
                // the strict validator.
                segmentValid = (startOverlapEscape
                        ? DTIODroneRouteSegmentAuthority.TryValidateEntryEscape(
                            worldMovement,
                            session.Proof.TraversalProvider,
                            drone.position,
                            waypoint,
                            DroneRadius,
                            false,
                            traversingClosedDoor,
                            doorDestinationBlock,
                            out segmentDiagnostics)
                        : DTIODroneRouteSegmentAuthority.TryValidate(
                            worldMovement,
                            session.Proof.TraversalProvider,
                            drone.position,
                            waypoint,
                            DroneRadius,
                            false,
                            traversingClosedDoor,
                            doorDestinationBlock,
                            out segmentDiagnostics));
            }

            // An invalid segment feeds the blocked-route timers instead of moving the drone.
            if (!segmentValid)
            {
                reason = segmentDiagnostics;
                return HandleBlockedRoute(drone, owner, session, behaviorOwner, reason,
                    playerEndpointWorld, flightEndpointWorld);
            }

            DTIOPlayerReachabilityDebugVisualRuntime.RefreshExecutionProof(
                owner,
                session.Proof);
            // A valid segment ends any blocked period, so both timers restart the next time the
            // drone is blocked.
            session.FirstBlockedAt = 0.0f;
            session.SegmentBlockedSince = 0.0f;
            float distanceToWaypoint = Vector3.Distance(drone.position, waypoint);
            // Progress needs an improvement of more than 0.03. For example, with a last distance
            // of 2.00, a new 1.98 gives 2.01, which is not below 2.00, so it does not count. Only
            // after NoProgressReplanSeconds without such progress does the stall branch run.
            if (distanceToWaypoint + 0.03f < session.LastDistanceToWaypoint)
            {
                session.LastDistanceToWaypoint = distanceToWaypoint;
                session.LastProgressAt = Time.time;
            }
            else if (Time.time - session.LastProgressAt > NoProgressReplanSeconds)
            {
                // Raid tasks that stall within 0.75 units of a waypoint skip to the next waypoint,
                // if the segment to it has no closed door and passes the escape validator.
                var stalledWorld = GameManager.Instance != null ? GameManager.Instance.World : null;
                // Do not replan the same corner forever: soft-capture the next
                // waypoint only when it is close and its segment is otherwise clear.
                if (IsAggressiveNavigationTask(taskKind)
                    && DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive
                    && distanceToWaypoint <= StalledWaypointSoftCaptureDistance
                    && session.WaypointIndex < session.Proof.PointCount - 1)
                {
                    var nextWaypoint = session.Proof.GetPoint(session.WaypointIndex + 1);
                    if (stalledWorld != null
                        && !DTIODroneDoorTraversalRuntime.TryFindClosedDoorOnSegment(
                            stalledWorld,
                            drone.position,
                            nextWaypoint,
                            out _)
                        && DTIODroneRouteSegmentAuthority.TryValidateEntryEscape(
                            stalledWorld,
                            session.Proof.TraversalProvider,
                            drone.position,
                            nextWaypoint,
                            DroneRadius,
                            false,
                            false,
                            Vector3i.zero,
                            out string recoveryValidation))
                    {
                        var residualDelta = waypoint - drone.position;
                        Log(
                            "route-waypoint-soft-capture",
                            Describe(session, drone)
                            + " waypoint=" + session.WaypointIndex
                            + " distance=" + distanceToWaypoint.ToString("0.###", CultureInfo.InvariantCulture)
                            + " horizontal="
                            + new Vector2(residualDelta.x, residualDelta.z).magnitude
                                .ToString("0.###", CultureInfo.InvariantCulture)
                            + " vertical="
                            + Mathf.Abs(residualDelta.y).ToString("0.###", CultureInfo.InvariantCulture)
                            + " residualMotion=" + drone.motion.ToString()
                            + " recoveryValidation={" + recoveryValidation + "}");
                        // Skipping the waypoint and zeroing residual motion restarts progress
                        // tracking. The next tick steers toward the following waypoint.
                        session.WaypointIndex++;
                        session.LastProgressAt = Time.time;
                        session.LastDistanceToWaypoint = float.MaxValue;
                        drone.motion = Vector3.zero;
                        reason = "waypoint-soft-captured";
                        return DTIONavigationExecutionState.Pending;
                    }
                }

                // No soft capture was possible. The lease is released and the route replanned from
                // the drone's current position.
                LogThrottled(
                    "route-no-progress",
                    drone.entityId.ToString() + ":" + taskKind,
                    Describe(session, drone)
                    + " waypoint=" + session.WaypointIndex
                    + " distance=" + distanceToWaypoint.ToString("0.###", CultureInfo.InvariantCulture)
                    + " position=" + drone.position.ToString()
                    + " target=" + waypoint.ToString()
                    + " residualMotion=" + drone.motion.ToString(),
                    1.5f);
                // The lease is given up before StartRequest so the new request does not run while
                // this behavior still holds motion.
                DTIODroneBehaviorCoordinator.ReleaseMotionLease(drone, behaviorOwner,
                    "navigation-no-progress");
                StartRequest(drone, owner, taskKind, subjectId,
                    playerEndpointWorld, flightEndpointWorld, behaviorOwner, out _);
                reason = "replan-no-progress";
                return DTIONavigationExecutionState.Pending;
            }

            // Step time is clamped to 0.05–0.25 seconds and speed has a floor of 1. For example, a
            // 0.016 frame becomes 0.05, and at speed 4 the drone moves 0.2 units this tick, never
            // past the waypoint.
            float deltaTime = Mathf.Clamp(Mathf.Max(Time.deltaTime, 0.05f), 0.05f, 0.25f);
            Vector3 nextPosition = Vector3.MoveTowards(
                drone.position, waypoint, Mathf.Max(1.0f, speed) * deltaTime);
            // The drone faces the caller's face point. When that point coincides with the drone,
            // it faces the waypoint instead.
            Vector3 facing = facePoint - drone.position;
            if (facing.sqrMagnitude <= 0.001f)
            {
                facing = waypoint - drone.position;
            }

            // The drone is moved directly. No-clip, a cleared path and zero motion stop its own
            // movement from fighting the SetPosition step.
            drone.transitionState = EntityDrone.State.MovingToPosition;
            drone.setNoClip(true);
            drone.clearCurrentPath();
            drone.currentSpeedFlying = speed;
            drone.motion = Vector3.zero;
            if (facing.sqrMagnitude > 0.001f)
            {
                drone.RotateTo(facing.normalized);
            }

            drone.SetPosition(nextPosition);
            reason = "moving-waypoint-" + session.WaypointIndex;
            return DTIONavigationExecutionState.Moving;
        }

        /// <summary>
        /// A reached waypoint is passed only when no closed door lies between the drone and it, so
        /// door handling still runs for that waypoint.
        /// </summary>
        private static bool CanAdvanceReachedWaypoint(
            World world,
            EntityDrone drone,
            Vector3 waypoint)
        {
            if (world == null || drone == null || !IsWaypointReached(drone.position, waypoint))
            {
                return false;
            }

            return !DTIODroneDoorTraversalRuntime.TryFindClosedDoorOnSegment(
                world, drone.position, waypoint, out _);
        }

        /// <summary>
        /// Uses a vertical test when the drone is nearly above or below the waypoint. For example,
        /// horizontal 0.1 and vertical 0.5 passes because 0.5 ≤ 0.62, although a 3D check against
        /// 0.42 would fail. Otherwise it is a 3D check: horizontal 0.5 and vertical 0.3 gives 0.34
        /// &gt; 0.1764, which is not reached.
        /// </summary>
        private static bool IsWaypointReached(Vector3 position, Vector3 waypoint)
        {
            Vector3 delta = waypoint - position;
            float horizontalDistance = new Vector2(delta.x, delta.z).magnitude;
            float verticalDistance = Mathf.Abs(delta.y);
            if (horizontalDistance <= VerticalWaypointHorizontalTolerance
                && verticalDistance > WaypointArrivalDistance)
            {
                return verticalDistance <= VerticalWaypointArrivalDistance;
            }

            return delta.sqrMagnitude <= WaypointArrivalDistance * WaypointArrivalDistance;
        }

        /// <summary>
        /// Removes the session only when the given behavior owns it. Debug visuals, door state and
        /// the motion lease are released in every case.
        /// </summary>
        internal static void Release(EntityDrone drone, DTIODroneBehaviorOwner behaviorOwner, string reason)
        {
            if (drone == null)
            {
                return;
            }

            if (Sessions.TryGetValue(drone.entityId, out var session)
                && session != null && session.BehaviorOwner == behaviorOwner)
            {
                Sessions.Remove(drone.entityId);
            }
            DTIOPlayerReachabilityDebugVisualRuntime.HideExecutionProof(drone.entityId);
            DTIODroneDoorTraversalRuntime.Release(drone, reason);
            DTIODroneBehaviorCoordinator.ReleaseMotionLease(drone, behaviorOwner, reason);
        }

        /// <summary>
        /// Endpoints may move up to 0.8 units without a new request. For non-raid tasks with a
        /// proof, an owner more than 2.5 units from the proof's reference position forces a replan.
        /// </summary>
        private static bool NeedsNewRequest(NavigationSession session, EntityDrone drone, EntityPlayer owner,
            DTIONavigationTaskKind taskKind, int subjectId, Vector3 playerEndpointWorld, Vector3 flightEndpointWorld)
        {
            return session == null
                || session.DroneEntityId != drone.entityId
                || session.OwnerEntityId != owner.entityId
                || session.TaskKind != taskKind
                || session.SubjectId != subjectId
                || (session.PlayerEndpointWorld - playerEndpointWorld).sqrMagnitude > RequestEndpointToleranceSq
                || (session.FlightEndpointWorld - flightEndpointWorld).sqrMagnitude > RequestEndpointToleranceSq
                || (!IsAggressiveNavigationTask(taskKind)
                    && session.Proof != null
                    && (session.Proof.OwnerReferenceWorld - owner.position).sqrMagnitude
                        > OwnerReplanDistanceSq);
        }

        /// <summary>
        /// Builds a new session for the drone and either answers it from rejection memory, joins a
        /// pending shared loot request or starts an A* path. A false return always leaves a reason.
        /// The session stays registered even on a cache hit or exception, so later ticks honour its
        /// RetryAt.
        /// </summary>
        private static bool StartRequest(EntityDrone drone, EntityPlayer owner,
            DTIONavigationTaskKind taskKind, int subjectId,
            Vector3 playerEndpointWorld, Vector3 flightEndpointWorld,
            DTIODroneBehaviorOwner behaviorOwner, out string reason)
        {
            reason = "route-request-failed";
            // Without a route contract there is no origin, tag set or traversal provider for the
            // planner, so nothing is stored.
            if (!DTIOPlayerReachabilityFieldRuntime.TryCreateRouteContract(owner, out var contract))
            {
                reason = "navigation-contract-unavailable";
                return false;
            }

            int requestId = ++nextRequestId;
            Vector3 droneStart = drone.position;
            // Non-raid tasks plan from the owner's position. Raid tasks plan from the reachable
            // seed nearest the drone and fail when none exists.
            Vector3 plannerStart = owner.position;
            float routeSeedDistance = 0.0f;
            bool aggressiveNavigation = IsAggressiveNavigationTask(taskKind);
            if (aggressiveNavigation
                && !DTIOPlayerReachabilityFieldRuntime.TryGetNearestReachableRouteSeed(
                    owner, droneStart, out plannerStart, out routeSeedDistance))
            {
                reason = "reachable-route-seed-unavailable";
                return false;
            }

            Sessions.TryGetValue(drone.entityId, out var previousSession);
            var session = new NavigationSession(requestId, drone.entityId, owner.entityId,
                subjectId, taskKind, behaviorOwner,
                droneStart, plannerStart, owner.position,
                playerEndpointWorld, flightEndpointWorld);
            // The blocked and ghost-join timers survive replans for the same task and subject, so
            // repeated replans cannot postpone owner recovery or the ghost join.
            if (previousSession != null && previousSession.TaskKind == taskKind
                && previousSession.SubjectId == subjectId)
            {
                session.FirstBlockedAt = previousSession.FirstBlockedAt;
                session.GhostJoinCandidateSince = previousSession.GhostJoinCandidateSince;
            }

            // The revisions stay zero when the peek fails. In that case HasOwnerRevisions is false
            // and the rejection memory ignores this session.
            session.HasOwnerRevisions = DTIOAirspaceRuntime.TryPeekOwnerRevisions(
                owner.entityId,
                out long topologyRevision,
                out long permissionRevision);
            session.TopologyRevision = topologyRevision;
            session.PermissionRevision = permissionRevision;

            // Stored before planning so the A* callback and shared-request delivery can find the
            // session by drone id and request id.
            Sessions[drone.entityId] = session;
            // A matching recent clearance rejection makes the session rejected at once. Its retry
            // time is the memory's expiry, so no planning happens before then.
            if (taskKind == DTIONavigationTaskKind.FixedContainerLoot
                && TryUseLootRouteRejectionMemory(session, contract, out var memory))
            {
                session.InFlight = false;
                session.Proof = null;
                session.RejectionReason = "clearance-blocked-cached";
                session.RetryAt = memory.ExpiresAt;
                reason = session.RejectionReason;
                Log(
                    "route-negative-cache-hit",
                    Describe(session, drone)
                    + " negativeMemorySession=" + LootRouteNegativeMemoryEvidenceSession
                    + " sourceRequest=" + memory.SourceRequestId
                    + " reason=" + session.RejectionReason
                    + " cachedReason=" + memory.Reason
                    + " routeSeed=" + plannerStart
                    + " topologyRevision=" + topologyRevision
                    + " permissionRevision=" + permissionRevision
                    + " plannerMode=owner-access"
                    + " playerEndpoint=" + playerEndpointWorld
                    + " flightEndpoint=" + flightEndpointWorld
                    + " cacheExpiresAt=" + memory.ExpiresAt.ToString(
                        "0.###", CultureInfo.InvariantCulture));
                return false;
            }

            SharedLootRouteRequest sharedLootRequest = null;
            if (taskKind == DTIONavigationTaskKind.FixedContainerLoot)
            {
                // A matching pending loot request adds this session as a subscriber and returns
                // success without starting its own path.
                if (TryJoinSharedLootRouteRequest(
                    session,
                    contract,
                    out int sharedLeaderRequestId,
                    out int subscriberCount))
                {
                    reason = "route-request-shared";
                    Log(
                        "route-shared-joined",
                        Describe(session, drone)
                        + " sharedSession=" + SharedLootRouteEvidenceSession
                        + " leaderRequest=" + sharedLeaderRequestId
                        + " sharedSubscribers=" + subscriberCount
                        + " routeSeed=" + plannerStart
                        + " playerEndpoint=" + playerEndpointWorld
                        + " flightEndpoint=" + flightEndpointWorld);
                    return true;
                }

                // This session becomes leader of a new shared request, registered before StartPath
                // so later matching requests can join it.
                sharedLootRequest = new SharedLootRouteRequest(session, contract);
                SharedLootRouteRequests.Add(sharedLootRequest);
            }

            try
            {
                // A* works in coordinates relative to the contract origin, so both ends are
                // shifted here and shifted back in CompleteRequest.
                var path = ABPath.Construct(
                    plannerStart - contract.OriginAtCreation,
                    playerEndpointWorld - contract.OriginAtCreation,
                    completed =>
                    {
                        // The callback routes through the shared request when there is one, so
                        // every subscriber receives the same path. Otherwise it completes only
                        // this request id.
                        if (sharedLootRequest != null)
                        {
                            CompleteSharedLootRouteRequest(
                                sharedLootRequest,
                                completed as ABPath);
                        }
                        else
                        {
                            CompleteRequest(
                                requestId,
                                drone.entityId,
                                owner.entityId,
                                contract,
                                completed as ABPath);
                        }
                    });
                // Only complete paths using the contract's tags and traversal provider are
                // accepted, and block breaking is disabled.
                path.calculatePartial = false;
                path.enabledTags = contract.EnabledTags;
                path.CanBreakBlocks = false;
                path.traversalProvider = contract.TraversalProvider;
                AstarPath.StartPath(path);
                reason = "route-requested";
                Log("route-requested", Describe(session, drone)
                    + " droneStart=" + droneStart
                    + " routeSeed=" + plannerStart
                    + " routeSeedDistance="
                        + routeSeedDistance.ToString("0.###", CultureInfo.InvariantCulture)
                    + " plannerStart=" + plannerStart
                    + " plannerMode=" + (aggressiveNavigation ? "reachable-seed" : "owner-access")
                    + " playerEndpoint=" + playerEndpointWorld
                    + " flightEndpoint=" + flightEndpointWorld
                    + (sharedLootRequest != null
                        ? " sharedSession=" + SharedLootRouteEvidenceSession
                            + " sharedLeader=True sharedSubscribers=1"
                        : string.Empty));
                return true;
            }
            catch (Exception exception)
            {
                // Failure is recorded on the session itself or on every live subscriber of the
                // shared request, with the task's retry delay.
                if (sharedLootRequest != null)
                {
                    // Fail the leader and every attached subscriber together.
                    FailSharedLootRouteRequest(sharedLootRequest, "request-exception");
                }
                else
                {
                    session.InFlight = false;
                    session.RejectionReason = "request-exception";
                    session.RetryAt = Time.time + GetRetrySeconds(taskKind);
                }

                DTIOLog.Error("navigation route request failed session=" + EvidenceSession
                    + " drone=" + drone.entityId + " task=" + taskKind + " error=" + exception);
                return false;
            }
        }

        /// <summary>
        /// Joins the first pending shared request whose Matches accepts this session and contract.
        /// subscriberCount includes the leader.
        /// </summary>
        private static bool TryJoinSharedLootRouteRequest(
            NavigationSession session,
            DTIOPlayerNavigationPathContract contract,
            out int leaderRequestId,
            out int subscriberCount)
        {
            leaderRequestId = 0;
            subscriberCount = 0;
            if (session == null
                || contract == null
                || session.TaskKind != DTIONavigationTaskKind.FixedContainerLoot)
            {
                return false;
            }

            for (int index = 0; index < SharedLootRouteRequests.Count; index++)
            {
                var shared = SharedLootRouteRequests[index];
                if (shared == null || !shared.Matches(session, contract))
                {
                    continue;
                }

                shared.Subscribers.Add(new SharedLootRouteSubscriber(session, contract));
                leaderRequestId = shared.LeaderRequestId;
                subscriberCount = shared.Subscribers.Count;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removed from the pending list before delivery, so no new subscriber can join a request
        /// that has already completed.
        /// </summary>
        private static void CompleteSharedLootRouteRequest(
            SharedLootRouteRequest shared,
            ABPath path)
        {
            if (shared == null)
            {
                return;
            }

            SharedLootRouteRequests.Remove(shared);
            for (int index = 0; index < shared.Subscribers.Count; index++)
            {
                var subscriber = shared.Subscribers[index];
                // Every subscriber receives the same path object. CompleteRequest discards
                // deliveries for sessions that have since been replaced.
                CompleteRequest(
                    subscriber.RequestId,
                    subscriber.DroneEntityId,
                    subscriber.OwnerEntityId,
                    subscriber.Contract,
                    path);
            }
        }

        /// <summary>
        /// Marks each subscriber whose session still has the subscribed request id as rejected.
        /// Superseded subscribers are skipped.
        /// </summary>
        private static void FailSharedLootRouteRequest(
            SharedLootRouteRequest shared,
            string reason)
        {
            if (shared == null)
            {
                return;
            }

            SharedLootRouteRequests.Remove(shared);
            for (int index = 0; index < shared.Subscribers.Count; index++)
            {
                var subscriber = shared.Subscribers[index];
                if (!Sessions.TryGetValue(subscriber.DroneEntityId, out var session)
                    || session == null
                    || session.RequestId != subscriber.RequestId)
                {
                    continue;
                }

                session.InFlight = false;
                session.Proof = null;
                session.RejectionReason = reason ?? "request-exception";
                session.RetryAt = Time.time + GetRetrySeconds(session.TaskKind);
            }
        }

        /// <summary>
        /// A* completion handler. It turns the relative path into world points, validates clearance
        /// and flight segments, and stores the proof. Any failure goes through Reject, which sets
        /// the retry time and may record a loot rejection.
        /// </summary>
        private static void CompleteRequest(int requestId, int droneEntityId, int ownerEntityId,
            DTIOPlayerNavigationPathContract contract, ABPath path)
        {
            // A callback for a request that is no longer the drone's current one, or for a drone
            // with no session, is ignored.
            if (!Sessions.TryGetValue(droneEntityId, out var session)
                || session == null || session.RequestId != requestId)
            {
                return;
            }

            // Cleared before validation, so every outcome below leaves the session no longer
            // pending.
            session.InFlight = false;
            var world = GameManager.Instance != null ? GameManager.Instance.World : null;
            var owner = world?.GetEntity(ownerEntityId) as EntityPlayer;
            // A dead or missing owner, an A* error, a partial result or an empty path all reject.
            // The reason includes the A* state and error log when a path exists.
            if (owner == null || owner.IsDead() || path == null || path.error
                || path.CompleteState != PathCompleteState.Complete
                || path.vectorPath == null || path.vectorPath.Count == 0)
            {
                Reject(session, path != null
                    ? "astar-" + path.CompleteState + "-" + path.errorLog
                    : "astar-null", contract);
                return;
            }

            var rawWorldPoints = new List<Vector3>(path.vectorPath.Count + 2);
            bool aggressiveNavigation = IsAggressiveNavigationTask(session.TaskKind);
            // For non-raid tasks the raw route starts from the planner start. Raid routes begin
            // with the first A* point near the seed.
            if (!aggressiveNavigation)
            {
                AddDistinct(rawWorldPoints, session.RouteStartWorld);
            }
            for (int i = 0; i < path.vectorPath.Count; i++)
            {
                // Pathfinding returns points relative to the contract origin;
                // restore world coordinates before any clearance validation.
                AddDistinct(rawWorldPoints, path.vectorPath[i] + contract.OriginAtCreation);
            }
            // The player endpoint closes the ground route even when A* stopped slightly short of
            // it.
            AddDistinct(rawWorldPoints, session.PlayerEndpointWorld);

            var drone = world?.GetEntity(droneEntityId) as EntityDrone;
            // Raid tasks under Aggressive policy skip both the player-body clearance check and the
            // flight-segment check.
            bool authorizedReachabilityFlood = aggressiveNavigation
                && DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive;
            // The default body profile comes from the owner. A successful clearance validation
            // replaces it through its out parameter.
            DTIOPlayerBodyProfile bodyProfile = DTIOPlayerBodyProfile.FromPlayer(owner);
            string clearanceDiagnostics;
            if (authorizedReachabilityFlood)
            {
                clearanceDiagnostics = "player-flood-clearance-authorized"
                    + " strictPlayerBodyValidation=False"
                    + " radius=" + bodyProfile.Radius.ToString("0.###", CultureInfo.InvariantCulture)
                    + " height=" + bodyProfile.Height.ToString("0.###", CultureInfo.InvariantCulture);
            }
            else if (!DTIOPlayerRouteClearanceValidator.TryValidate(owner, contract,
                rawWorldPoints, out bodyProfile, out clearanceDiagnostics))
            {
                Reject(session, clearanceDiagnostics, contract);
                return;
            }

            // At least two flight points are needed to form a segment to validate and follow.
            var flightPoints = BuildFlightPoints(rawWorldPoints, session.FlightEndpointWorld, bodyProfile);
            if (flightPoints.Count < 2)
            {
                Reject(session, "insufficient-flight-points", contract);
                return;
            }

            bool allowClosedAuthorizedDoors = authorizedReachabilityFlood;
            string segmentDiagnostics;
            if (authorizedReachabilityFlood)
            {
                segmentDiagnostics = "player-flood-route-authorized"
                    + " segments=" + (flightPoints.Count - 1)
                    + " strictColliderValidation=False";
            }
            else if (!TryValidateFlightRoute(world, contract.TraversalProvider,
                flightPoints, allowClosedAuthorizedDoors, out segmentDiagnostics))
            {
                Reject(session, segmentDiagnostics, contract);
                return;
            }

            float now = Time.time;
            // A success clears any stored rejection that matches, so a fresh request is not
            // refused by an older failure.
            ForgetLootRouteRejectionMemory(session, contract);
            session.Proof = new DTIORouteProof(
                requestId, droneEntityId, ownerEntityId, session.SubjectId, session.TaskKind,
                session.RouteStartWorld, session.OwnerReferenceWorld,
                session.PlayerEndpointWorld, session.FlightEndpointWorld, bodyProfile,
                contract.TraversalProvider, flightPoints, now,
                now + GetProofLifetime(session.TaskKind),
                clearanceDiagnostics + " " + segmentDiagnostics + " "
                + contract.TraversalProvider.GetDiagnostics());
            // Each new proof must be joined again, so the drone picks its entry waypoint from its
            // position at that time.
            session.WaypointIndex = -1;
            session.LastProgressAt = now;
            session.LastDistanceToWaypoint = float.MaxValue;
            DTIOPlayerReachabilityDebugVisualRuntime.ShowProof(owner, session.Proof);
            Log("route-ready", Describe(session, null)
                + " points=" + session.Proof.PointCount
                + " length=" + session.Proof.TotalLength.ToString("0.###", CultureInfo.InvariantCulture)
                + " diagnostics=" + session.Proof.Diagnostics);
        }

        /// <summary>
        /// Clears the proof, sets the retry time by task and records clearance-blocked loot
        /// rejections. It leaves the session registered so NavigatePlayerRoute can report the
        /// reason and retry later.
        /// </summary>
        private static void Reject(NavigationSession session, string reason, DTIOPlayerNavigationPathContract contract = null)
        {
            session.Proof = null;
            session.RejectionReason = reason ?? "route-rejected";
            session.RetryAt = Time.time + GetRetrySeconds(session.TaskKind);
            RememberLootRouteRejection(session, contract, session.RejectionReason);
            Log("route-rejected", Describe(session, null) + " reason=" + session.RejectionReason
                + " " + (contract != null ? contract.TraversalProvider.GetDiagnostics() : string.Empty));
        }

        /// <summary>
        /// Records only loot rejections whose reason starts with clearance-blocked
        /// (case-insensitive), and only when the session has owner revisions.
        /// </summary>
        private static void RememberLootRouteRejection(
            NavigationSession session,
            DTIOPlayerNavigationPathContract contract,
            string reason)
        {
            if (session == null
                || contract == null
                || session.TaskKind != DTIONavigationTaskKind.FixedContainerLoot
                || !session.HasOwnerRevisions
                || string.IsNullOrEmpty(reason)
                || !reason.StartsWith("clearance-blocked", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Drops expired entries and any entry matching the same request, so at most one memory
            // exists per matching request.
            for (int index = LootRouteRejectionMemories.Count - 1; index >= 0; index--)
            {
                var candidate = LootRouteRejectionMemories[index];
                if (candidate == null || Time.time > candidate.ExpiresAt || candidate.Matches(session, contract))
                {
                    LootRouteRejectionMemories.RemoveAt(index);
                }
            }

            LootRouteRejectionMemories.Add(new LootRouteRejectionMemory(
                session,
                contract,
                reason,
                Time.time + LootRouteNegativeMemorySeconds));
            // Entries are appended, so removing from index 0 drops the oldest when more than 64
            // are stored.
            while (LootRouteRejectionMemories.Count > MaximumLootRouteRejectionMemories)
            {
                LootRouteRejectionMemories.RemoveAt(0);
            }
        }

        /// <summary>
        /// Searches newest first and prunes expired entries on the way. Task kind is checked inside
        /// Matches.
        /// </summary>
        private static bool TryUseLootRouteRejectionMemory(
            NavigationSession session,
            DTIOPlayerNavigationPathContract contract,
            out LootRouteRejectionMemory matched)
        {
            matched = null;
            if (session == null || contract == null || !session.HasOwnerRevisions)
            {
                return false;
            }

            for (int index = LootRouteRejectionMemories.Count - 1; index >= 0; index--)
            {
                var candidate = LootRouteRejectionMemories[index];
                if (candidate == null || Time.time > candidate.ExpiresAt)
                {
                    LootRouteRejectionMemories.RemoveAt(index);
                    continue;
                }

                if (!candidate.Matches(session, contract))
                {
                    continue;
                }

                matched = candidate;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes matching and expired memories. It is called when a route succeeds.
        /// </summary>
        private static void ForgetLootRouteRejectionMemory(
            NavigationSession session,
            DTIOPlayerNavigationPathContract contract)
        {
            if (session == null || contract == null)
            {
                return;
            }

            for (int index = LootRouteRejectionMemories.Count - 1; index >= 0; index--)
            {
                var candidate = LootRouteRejectionMemories[index];
                if (candidate == null || Time.time > candidate.ExpiresAt || candidate.Matches(session, contract))
                {
                    LootRouteRejectionMemories.RemoveAt(index);
                }
            }
        }

        /// <summary>
        /// Raises each ground point by the owner's flight height. For example, y=10 with
        /// FlightHeight 1.5 becomes 11.5. The flight endpoint is appended as given, and
        /// near-duplicates are dropped.
        /// </summary>
        private static List<Vector3> BuildFlightPoints(
            List<Vector3> rawWorldPoints,
            Vector3 flightEndpointWorld,
            DTIOPlayerBodyProfile bodyProfile)
        {
            var flightPoints = new List<Vector3>(rawWorldPoints.Count + 1);
            for (int i = 0; i < rawWorldPoints.Count; i++)
            {
                AddDistinct(flightPoints, rawWorldPoints[i] + Vector3.up * bodyProfile.FlightHeight);
            }
            AddDistinct(flightPoints, flightEndpointWorld);
            return flightPoints;
        }

        /// <summary>
        /// Validates every consecutive segment. The first failing one is reported by 1-based index
        /// over the total, for example segment=3/5.
        /// </summary>
        private static bool TryValidateFlightRoute(World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            List<Vector3> flightPoints, bool allowClosedAuthorizedDoors, out string diagnostics)
        {
            diagnostics = "flight-route-invalid";
            if (world == null || traversalProvider == null || flightPoints == null || flightPoints.Count < 2)
            {
                return false;
            }

            for (int i = 1; i < flightPoints.Count; i++)
            {
                if (!DTIODroneRouteSegmentAuthority.TryValidate(world, traversalProvider,
                    flightPoints[i - 1], flightPoints[i], DroneRadius,
                    allowClosedAuthorizedDoors, out string segmentDiagnostic))
                {
                    diagnostics = "flight-route-blocked segment=" + i + "/" + (flightPoints.Count - 1)
                        + " " + segmentDiagnostic;
                    return false;
                }
            }

            diagnostics = "flight-route-approved segments=" + (flightPoints.Count - 1);
            return true;
        }

        /// <summary>
        /// Chooses the nearest waypoint the drone can enter. It tries the strict validation first,
        /// then a start-overlap escape on raid tasks, and then the path through an authorized
        /// closed door. A door entry is recorded as conditional so the door runtime handles it
        /// later.
        /// </summary>
        private static bool TryCreateRouteJoinProof(World world,
            EntityDrone drone,
            DTIORouteProof proof,
            out DTIORouteJoinProof joinProof,
            out string reason)
        {
            joinProof = null;
            reason = "no-clear-route-entry";
            if (world == null || drone == null || proof == null || proof.TraversalProvider == null)
            {
                reason = "route-entry-authority-unavailable";
                return false;
            }

            int bestWaypoint = -1;
            float bestDistanceSq = float.MaxValue;
            float bestRejectedDistanceSq = float.MaxValue;
            string bestDiagnostics = string.Empty;
            string bestSegmentDiagnostics = string.Empty;
            bool bestRequiresConditionalDoor = false;
            Vector3i bestConditionalDoorPosition = Vector3i.zero;
            bool bestAllowsStartOverlapEscape = false;
            Vector3 dronePosition = drone.position;
            bool aggressiveNavigation = IsAggressiveNavigationTask(proof.TaskKind)
                && DTIODroneCombatPolicyRuntime.GetPolicy(drone) == DTIODroneCombatPolicy.Aggressive;
            for (int i = 0; i < proof.PointCount; i++)
            {
                Vector3 candidate = proof.GetPoint(i);
                float candidateDistanceSq = (dronePosition - candidate).sqrMagnitude;
                // Skips candidates that are no closer than both the best accepted and the nearest
                // rejected waypoint. They can neither win nor improve the failure diagnostics, and
                // skipping them saves validation calls.
                if (candidateDistanceSq >= bestDistanceSq && candidateDistanceSq >= bestRejectedDistanceSq)
                {
                    continue;
                }

                bool requiresConditionalDoor = false;
                Vector3i conditionalDoorPosition = Vector3i.zero;
                bool allowsStartOverlapEscape = false;
                // Raid tasks under Aggressive policy pass their flag to the strict validator.
                bool entrySegmentClear = DTIODroneRouteSegmentAuthority.TryValidate(
                    world,
                    proof.TraversalProvider,
                    dronePosition,
                    candidate,
                    DroneRadius,
                    aggressiveNavigation,
                    out string segmentDiagnostics);
                // The strict check failed on a raid task, so the escape validator is tried. It
                // accepts a drone that starts overlapping geometry.
                if (!entrySegmentClear && aggressiveNavigation)
                {
                    if (DTIODroneRouteSegmentAuthority.TryValidateEntryEscape(
                        world,
                        proof.TraversalProvider,
                        dronePosition,
                        candidate,
                        DroneRadius,
                        true,
                        false,
                        Vector3i.zero,
                        out string escapeDiagnostics))
                    {
                        entrySegmentClear = true;
                        allowsStartOverlapEscape = true;
                        segmentDiagnostics = "start-overlap-escape-approved " + escapeDiagnostics;
                    }
                    else
                    {
                        segmentDiagnostics = escapeDiagnostics;
                    }
                }

                // The only remaining way in for a raid task is through a closed door it is
                // authorized to open. The segment is revalidated with that door treated as
                // passable.
                if (!entrySegmentClear)
                {
                    DTIODoorTraversalHandle doorHandle = default;
                    string doorDiagnostics = string.Empty;
                    bool authorizedDoor = aggressiveNavigation
                        && DTIODroneDoorTraversalRuntime.TryFindClosedAuthorizedDoor(
                            world,
                            proof.TraversalProvider,
                            dronePosition,
                            candidate,
                            out doorHandle);
                    bool doorSegmentClear = authorizedDoor
                        && DTIODroneRouteSegmentAuthority.TryValidate(
                            world,
                            proof.TraversalProvider,
                            dronePosition,
                            candidate,
                            DroneRadius,
                            true,
                            true,
                            doorHandle.Position,
                            out doorDiagnostics);
                    if (!doorSegmentClear && authorizedDoor)
                    {
                        if (DTIODroneRouteSegmentAuthority.TryValidateEntryEscape(
                            world,
                            proof.TraversalProvider,
                            dronePosition,
                            candidate,
                            DroneRadius,
                            true,
                            true,
                            doorHandle.Position,
                            out string doorEscapeDiagnostics))
                        {
                            doorSegmentClear = true;
                            allowsStartOverlapEscape = true;
                            doorDiagnostics = "start-overlap-escape-approved " + doorEscapeDiagnostics;
                        }
                        else
                        {
                            doorDiagnostics = doorEscapeDiagnostics;
                        }
                    }

                    // Keeps the diagnostics of the nearest rejected candidate so the failure
                    // reason names a concrete cause.
                    if (!doorSegmentClear)
                    {
                        if (candidateDistanceSq < bestRejectedDistanceSq)
                        {
                            bestRejectedDistanceSq = candidateDistanceSq;
                            bestSegmentDiagnostics = segmentDiagnostics;
                        }
                        continue;
                    }

                    segmentDiagnostics =
                        "conditional-door-entry-approved block="
                        + doorHandle.Position
                        + " " + doorDiagnostics;
                    requiresConditionalDoor = true;
                    conditionalDoorPosition = doorHandle.Position;
                }

                // The strict pass, the escape and the door path all compete on distance alone. A
                // door entry closer than a clear entry wins.
                if (candidateDistanceSq < bestDistanceSq)
                {
                    bestDistanceSq = candidateDistanceSq;
                    bestWaypoint = i;
                    bestDiagnostics = segmentDiagnostics;
                    bestRequiresConditionalDoor = requiresConditionalDoor;
                    bestConditionalDoorPosition = conditionalDoorPosition;
                    bestAllowsStartOverlapEscape = allowsStartOverlapEscape;
                }
            }

            if (bestWaypoint < 0)
            {
                if (!string.IsNullOrEmpty(bestSegmentDiagnostics))
                {
                    // Preserve the nearest concrete entry failure.
                    reason = "no-clear-route-entry " + bestSegmentDiagnostics;
                }
                return false;
            }

            var entryWaypoint = proof.GetPoint(bestWaypoint);
            // Records the drone position, entry waypoint, diagnostics, conditional door and escape
            // allowance for the execution steps.
            joinProof = new DTIORouteJoinProof(proof.RequestId, bestWaypoint,
                dronePosition, entryWaypoint, bestDiagnostics,
                bestRequiresConditionalDoor, bestConditionalDoorPosition,
                bestAllowsStartOverlapEscape);
            reason = "route-entry-approved";
            return true;
        }

        /// <summary>
        /// Relaxed join for raid tasks after the ghost-join delay. It takes the nearest waypoint
        /// within 0.9 units that no unauthorized door blocks, and runs no segment clearance
        /// validation.
        /// </summary>
        private static bool TryCreateFinalGhostRouteJoinProof(
            World world,
            EntityDrone drone,
            DTIORouteProof proof,
            out DTIORouteJoinProof joinProof,
            out string reason)
        {
            joinProof = null;
            reason = "final-ghost-entry-unavailable";
            if (world == null
                || drone == null
                || proof == null
                || proof.TraversalProvider == null
                || !IsAggressiveNavigationTask(proof.TaskKind)
                || DTIODroneCombatPolicyRuntime.GetPolicy(drone)
                    != DTIODroneCombatPolicy.Aggressive)
            {
                return false;
            }

            int bestWaypoint = -1;
            // Starts at 0.81, the square of 0.9, so only waypoints within 0.9 units can be chosen.
            float bestDistanceSq = FinalGhostJoinMaximumDistance
                * FinalGhostJoinMaximumDistance;
            bool bestRequiresAuthorizedDoor = false;
            Vector3i bestAuthorizedDoorPosition = Vector3i.zero;
            Vector3 dronePosition = drone.position;
            Vector3i bestBlockingDoorPosition = Vector3i.zero;
            string bestBlockingDoorName = string.Empty;
            bool foundVisionOnlyBlocker = false;

            for (int waypointIndex = 0;
                waypointIndex < proof.PointCount;
                waypointIndex++)
            {
                Vector3 candidate = proof.GetPoint(waypointIndex);
                float distanceSq = (dronePosition - candidate).sqrMagnitude;
                // Uses > instead of >=, so a later waypoint at exactly the current best distance
                // replaces the earlier one.
                if (distanceSq > bestDistanceSq)
                {
                    continue;
                }

                // A waypoint behind an unauthorized door is never chosen. The last such door found
                // is named if no waypoint qualifies.
                if (DTIODroneDoorTraversalRuntime.TryFindBlockingUnauthorizedDoor(
                    world,
                    proof.TraversalProvider,
                    dronePosition,
                    candidate,
                    out var blockingDoorPosition,
                    out var blockingDoorName))
                {
                    bestBlockingDoorPosition = blockingDoorPosition;
                    bestBlockingDoorName = blockingDoorName;
                    foundVisionOnlyBlocker = true;
                    continue;
                }

                // An authorized closed door is noted so execution opens it before entering.
                bool authorizedDoor = DTIODroneDoorTraversalRuntime
                    .TryFindClosedAuthorizedDoor(
                        world,
                        proof.TraversalProvider,
                        dronePosition,
                        candidate,
                        out var doorHandle);

                bestDistanceSq = distanceSq;
                bestWaypoint = waypointIndex;
                bestRequiresAuthorizedDoor = authorizedDoor;
                bestAuthorizedDoorPosition = authorizedDoor
                    ? doorHandle.Position
                    : Vector3i.zero;
            }

            if (bestWaypoint < 0)
            {
                if (foundVisionOnlyBlocker)
                {
                    reason = "final-ghost-entry-unauthorized-door block="
                        + bestBlockingDoorPosition
                        + " blockName=" + bestBlockingDoorName;
                }

                return false;
            }

            var entryWaypoint = proof.GetPoint(bestWaypoint);
            string diagnostics = "final-ghost-entry-approved"
                + " delayed=True"
                + " maxDistance="
                + FinalGhostJoinMaximumDistance.ToString(
                    "0.###",
                    CultureInfo.InvariantCulture)
                + " distance="
                + Mathf.Sqrt(bestDistanceSq).ToString(
                    "0.###",
                    CultureInfo.InvariantCulture)
                + " authorizedDoorFirst="
                + bestRequiresAuthorizedDoor;
            // The last two arguments mark the join as not a start-overlap escape and as a final
            // ghost entry.
            joinProof = new DTIORouteJoinProof(
                proof.RequestId,
                bestWaypoint,
                dronePosition,
                entryWaypoint,
                diagnostics,
                bestRequiresAuthorizedDoor,
                bestAuthorizedDoorPosition,
                false,
                true);
            reason = "final-ghost-entry-approved";
            return true;
        }

        /// <summary>
        /// Two timers decide the outcome. For example, blocked from t=20: at 21.1 the segment timer
        /// replans, and the new session starts its segment timer again but keeps FirstBlockedAt.
        /// From t=25, a drone more than 10 units from its owner is moved to the player anchor.
        /// </summary>
        private static DTIONavigationExecutionState HandleBlockedRoute(EntityDrone drone, EntityPlayer owner,
            NavigationSession session, DTIODroneBehaviorOwner behaviorOwner, string reason,
            Vector3 playerEndpointWorld, Vector3 flightEndpointWorld)
        {
            if (session.FirstBlockedAt <= 0.0f)
            {
                session.FirstBlockedAt = Time.time;
            }

            if (session.SegmentBlockedSince <= 0.0f)
            {
                session.SegmentBlockedSince = Time.time;
            }

            LogThrottled("route-segment-blocked", drone.entityId.ToString() + ":" + session.TaskKind, Describe(session, drone)
                + " reason=" + reason + " blockedFor=" + (Time.time - session.FirstBlockedAt).ToString("0.###", CultureInfo.InvariantCulture), 1.25f);

            if (Time.time - session.FirstBlockedAt >= OwnerRecoverySeconds
                && (drone.position - owner.position).sqrMagnitude > OwnerRecoveryDistanceSq)
            {
                DTIODroneBehaviorCoordinator.ReleaseMotionLease(drone, behaviorOwner,
                    "navigation-owner-recovery");
                var recoveryPosition = DTIODroneRecallRuntime.MoveDroneToPlayerAnchor(
                    drone, owner, "navigation-owner-recovery");
                // With the session removed, the next NavigatePlayerRoute call plans a fresh route
                // from the anchor.
                Sessions.Remove(drone.entityId);
                Log("owner-recovery", "drone=" + drone.entityId + " owner=" + owner.entityId
                    + " task=" + session.TaskKind + " destination=" + recoveryPosition
                    + " reason=" + reason);
                return DTIONavigationExecutionState.Pending;
            }

            if (Time.time - session.SegmentBlockedSince >= SegmentBlockedReplanSeconds)
            {
                DTIODroneBehaviorCoordinator.ReleaseMotionLease(drone, behaviorOwner,
                    "navigation-segment-replan");
                StartRequest(drone, owner, session.TaskKind, session.SubjectId,
                    playerEndpointWorld, flightEndpointWorld, behaviorOwner, out _);
                return DTIONavigationExecutionState.Pending;
            }

            return DTIONavigationExecutionState.Blocked;
        }

        /// <summary>
        /// Drops a point within 0.1 units of the previous one only. Points that are close but not
        /// consecutive are kept.
        /// </summary>
        private static void AddDistinct(List<Vector3> points, Vector3 point)
        {
            if (points.Count == 0 || (points[points.Count - 1] - point).sqrMagnitude > 0.01f)
            {
                points.Add(point);
            }
        }

        /// <summary>
        /// Raid proofs live 4.5 seconds and others 8, which bounds how long a route is followed
        /// before it is replanned.
        /// </summary>
        private static float GetProofLifetime(DTIONavigationTaskKind taskKind)
        {
            return IsAggressiveNavigationTask(taskKind) ? 4.5f : 8.0f;
        }

        /// <summary>
        /// Delay before a rejected request is retried: 0.8 seconds for raid tasks, 1.75 seconds
        /// otherwise.
        /// </summary>
        private static float GetRetrySeconds(DTIONavigationTaskKind taskKind)
        {
            return IsAggressiveNavigationTask(taskKind) ? 0.8f : 1.75f;
        }

        /// <summary>
        /// RoadRaid and SleeperRaid are the aggressive tasks. They use seeded planning, relaxed
        /// validation, ghost joins and shorter proof and retry times.
        /// </summary>
        private static bool IsAggressiveNavigationTask(DTIONavigationTaskKind taskKind)
        {
            return taskKind == DTIONavigationTaskKind.RoadRaid
                || taskKind == DTIONavigationTaskKind.SleeperRaid;
        }

        /// <summary>
        /// The drone state is logged only when a drone is passed. Completion logs pass null and
        /// show unknown.
        /// </summary>
        private static string Describe(NavigationSession session, EntityDrone drone)
        {
            return "session=" + EvidenceSession + " request=" + session.RequestId
                + " drone=" + session.DroneEntityId + " owner=" + session.OwnerEntityId
                + " task=" + session.TaskKind + " subject=" + session.SubjectId
                + " state=" + (drone != null ? drone.GetState().ToString() : "unknown");
        }

        private static void Log(string phase, string message)
        {
            DTIOLog.Combat("navigation-" + phase,
                "session=" + EvidenceSession + " " + (message ?? string.Empty));
        }

        /// <summary>
        /// Logs at most once per repeatSeconds for each phase and key pair. The first call for a
        /// key always logs.
        /// </summary>
        private static void LogThrottled(string phase, string key, string message, float repeatSeconds)
        {
            string throttleKey = phase + ":" + key;
            if (NextEvidenceAt.TryGetValue(throttleKey, out float nextAt) && Time.time < nextAt)
            {
                return;
            }

            NextEvidenceAt[throttleKey] = Time.time + repeatSeconds;
            Log(phase, message);
        }

        /// <summary>
        /// Resets every static collection and the request counter, so no session or callback state
        /// survives into the next world.
        /// </summary>
        private static void Clear()
        {
            Sessions.Clear();
            SharedLootRouteRequests.Clear();
            LootRouteRejectionMemories.Clear();
            NextEvidenceAt.Clear();
            nextRequestId = 0;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) { Clear(); }
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data) { Clear(); }
    }
}
