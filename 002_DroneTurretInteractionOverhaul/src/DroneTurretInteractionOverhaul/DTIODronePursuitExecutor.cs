/*
 * Keeps one pursuit session per drone id and moves each drone one bounded noclip step per call
 * toward a follow, combat or raid goal, returning a DTIONavigationExecutionState and a reason
 * string. Each Execute entry point checks its context, gets or replaces the drone's session
 * through EnsureSession, and takes a motion lease under that session's generation. It then either
 * walks an airspace proof with StepAlongProof or flies a straight segment, with door handling and
 * a stall check woven into both. Progress is the best distance to the current goal: if that
 * distance shrinks by less than 0.05 for three seconds, the call reports Blocked. Defensive entry
 * corrections and their cached probes sit in two separate per-drone dictionaries. Once registered,
 * the GameUpdate handler steps the direct follower every tick and, at most once a second, prunes
 * idle sessions and expired corrections; the shutdown events wipe all state.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Carries out the directive that DTIODroneFleetCoordinatorRuntime gives a
    /// drone: companion follow along an airspace proof, direct combat (a
    /// firing station, an approved airspace firing position, the weak-entry
    /// radar's plan for an indoor target, or a straight approach) and direct
    /// raids to a sleeper volume's flight endpoint. It never chooses targets:
    /// it moves the drone, one bounded step per call, by the same noclip
    /// "ghost" motion as the navigation executor, and reports how it went.
    /// It also owns the defensive entry correction: a short direct hop, with
    /// no airspace route, to a nearby point from which the fire corridor to
    /// the target is clear.
    /// </summary>
    internal static class DTIODronePursuitExecutor
    {
        /// <summary>
        /// Passed with every motion lease request this executor makes, and prefixed to every fleet
        /// log line it writes, so those leases and lines can be traced back here.
        /// </summary>
        internal const string EvidenceSession = "DTIO-PURSUIT-EXECUTOR-1.2.6.4";

        /// <summary>
        /// Radius within which StepAlongProof counts an intermediate proof point as reached and
        /// moves on to the next one.
        /// </summary>
        private const float WaypointArrivalDistance = 0.42f;
        /// <summary>
        /// Arrival radius around a follow proof's goal; once inside it, the drone holds and faces
        /// the owner's chest.
        /// </summary>
        private const float FollowArrivalDistance = 0.6f;
        /// <summary>
        /// Arrival radius for the combat proof goal, and also for the computed direct firing
        /// station in StepDirectCombat.
        /// </summary>
        private const float CombatArrivalDistance = 1.05f;
        /// <summary>
        /// Raid arrival radius; it is used for the flight endpoint, for the goal of the raid proof,
        /// and as the tolerance handed to the airspace planner.
        /// </summary>
        private const float RaidArrivalDistance = 0.65f;
        /// <summary>
        /// After each ghost step, a session counts as actively ghost-moving for this long;
        /// HasActiveDirectGhostMotion and ReleaseFollow read that window.
        /// </summary>
        private const float GhostMotionHoldSeconds = 0.35f;
        /// <summary>
        /// Stall window: a session whose best distance has not improved for longer than this
        /// reports Blocked and restarts its stall clock.
        /// </summary>
        private const float NoDisplacementSeconds = 3f;
        /// <summary>
        /// Smallest drop in distance that counts as progress; smaller gains do not refresh
        /// LastProgressAt.
        /// </summary>
        private const float ProgressEpsilon = 0.05f;
        /// <summary>
        /// Length of time a confirmed fire route stays valid for HasConfirmedCombatFireRoute after
        /// it is set or refreshed.
        /// </summary>
        private const float ConfirmedFireRouteSeconds = 3f;
        /// <summary>
        /// Sessions not executed for longer than this are pruned, and TryCopyActiveCombatRoute
        /// ignores them.
        /// </summary>
        private const float SessionIdleSeconds = 5f;
        /// <summary>
        /// Minimum gap between prune passes in OnGameUpdate.
        /// </summary>
        private const float PruneIntervalSeconds = 1f;
        /// <summary>
        /// The direct station's standoff is weapon range × 0.55, clamped to [2.5, 8], and the
        /// station sits 1.1 above the target's chest. For example, a range of 10 gives 5.5, a range
        /// of 3 gives 1.65 raised to 2.5, and a range of 20 gives 11 cut to 8.
        /// </summary>
        private const float DirectStationMinimum = 2.5f;
        private const float DirectStationMaximum = 8f;
        private const float DirectStationRangeFraction = 0.55f;
        private const float DirectStationHeight = 1.1f;
        /// <summary>
        /// Height of the straight-up hop tried when the direct combat segment is blocked.
        /// </summary>
        private const float DirectLiftStep = 1.5f;
        /// <summary>
        /// Entry-correction candidates farther than this from the drone are skipped.
        /// </summary>
        private const float EntryCorrectionMaximumDistance = 2.5f;
        /// <summary>
        /// Entry-correction candidates farther than this from the owner are skipped, so the hop
        /// keeps the drone near its owner.
        /// </summary>
        private const float EntryCorrectionOwnerLeash = 14f;
        /// <summary>
        /// A correction counts as arrived once the drone is within this distance of its point.
        /// </summary>
        private const float EntryCorrectionArrivalDistance = 0.3f;
        /// <summary>
        /// A stored correction lapses this long after it is created, whether or not it was reached.
        /// </summary>
        private const float EntryCorrectionLifetimeSeconds = 4f;
        /// <summary>
        /// Result lifetime for a probe, found or not; repeated checks within this window reuse the
        /// result instead of re-evaluating corridors.
        /// </summary>
        private const float EntryCorrectionProbeCacheSeconds = 0.5f;
        /// <summary>
        /// Floor on step speed in NextStep; entry-correction hops always move at twice this value,
        /// 2 units per second.
        /// </summary>
        private const float MinimumSpeed = 1f;

        /// <summary>
        /// Probed in this order, and the first candidate with a clear fire corridor wins, so lifts
        /// are preferred, then side steps, forward, diagonal lifts, down and back. x runs along the
        /// drone's right, y along world up, and z horizontally toward the target.
        /// </summary>
        private static readonly Vector3[] EntryCorrectionOffsets =
        {
            new Vector3(0f, 1.2f, 0f),
            new Vector3(0f, 2.0f, 0f),
            new Vector3(1.5f, 0f, 0f),
            new Vector3(-1.5f, 0f, 0f),
            new Vector3(0f, 0f, 1.5f),
            new Vector3(1.2f, 1.0f, 0f),
            new Vector3(-1.2f, 1.0f, 0f),
            new Vector3(0f, 1.0f, 1.2f),
            new Vector3(0f, -1.0f, 0f),
            new Vector3(0f, 0f, -1.5f)
        };

        /// <summary>
        /// The kind decides which lease owner a session uses: Follow takes OrderRecovery, while
        /// Combat and Raid both take Combat.
        /// </summary>
        private enum SessionKind : byte
        {
            Follow = 0,
            Combat = 1,
            Raid = 2
        }

        /// <summary>
        /// Mutable per-drone execution state. There is at most one per drone id, so starting a
        /// different kind, subject or owner replaces the old session.
        /// </summary>
        private sealed class Session
        {
            internal readonly int DroneEntityId;
            internal readonly int OwnerEntityId;
            internal readonly SessionKind Kind;
            /// <summary>
            /// The owner's entity id for Follow, the target's entity id for Combat, and the sleeper
            /// volume id for Raid.
            /// </summary>
            internal readonly int SubjectId;
            /// <summary>
            /// Unique per session, drawn from nextGeneration, and used as the generation of the
            /// motion lease.
            /// </summary>
            internal readonly int Generation;
            /// <summary>
            /// The proof being flown. It is null after the direct combat fallback, which makes the
            /// route queries fall back to CurrentGoal.
            /// </summary>
            internal DTIOAirspaceRouteProof Proof;
            /// <summary>
            /// Index of the proof point being flown toward. A raid sets it to PointCount once the
            /// route is finished, so later calls fly only the last leg.
            /// </summary>
            internal int WaypointIndex;
            /// <summary>
            /// Created lazily, once per session, from the owner's position at that moment.
            /// </summary>
            internal DTIOPlayerNavigationTraversalProvider TraversalProvider;
            /// <summary>
            /// HasDirectGoal is true when CurrentGoal is a straight-line target (a station, a radar
            /// destination or a raid endpoint). It is false when CurrentGoal is only the proof's
            /// goal.
            /// </summary>
            internal Vector3 CurrentGoal;
            internal bool HasDirectGoal;
            /// <summary>
            /// Refreshed by EnsureSession on every matching call; pruning and
            /// TryCopyActiveCombatRoute compare it against the idle window.
            /// </summary>
            internal float LastExecutedAt;
            /// <summary>
            /// Stall clock and best distance so far, both driven by TrackProgress and
            /// ResetProgress.
            /// </summary>
            internal float LastProgressAt;
            internal float BestDistance;
            /// <summary>
            /// Ghost steps and PlaceAt push this 0.35 s ahead of the current time.
            /// </summary>
            internal float GhostMotionUntil;
            /// <summary>
            /// Set by a fire station, a weak-entry fire plan, arrival at an approved firing
            /// position, or a committed shot; it is valid only until ConfirmedUntil.
            /// </summary>
            internal bool ConfirmedFireRoute;
            internal float ConfirmedUntil;
            /// <summary>
            /// Shot count, reported in the release log; LastShotAt is only written.
            /// </summary>
            internal int CommittedShots;
            internal float LastShotAt;
            /// <summary>
            /// The reason from the last step, kept on the session for diagnostics.
            /// </summary>
            internal string LastReason;

            /// <summary>
            /// BestDistance starts at float.MaxValue, so the first TrackProgress call always counts
            /// as progress.
            /// </summary>
            internal Session(int droneEntityId, int ownerEntityId, SessionKind kind, int subjectId, int generation)
            {
                DroneEntityId = droneEntityId;
                OwnerEntityId = ownerEntityId;
                Kind = kind;
                SubjectId = subjectId;
                Generation = generation;
                WaypointIndex = 0;
                LastExecutedAt = Time.time;
                LastProgressAt = Time.time;
                BestDistance = float.MaxValue;
                LastReason = string.Empty;
            }

            /// <summary>
            /// Restarts the stall clock and forgets the best distance. Callers use it when the goal
            /// changes or when the drone holds on purpose, so a legitimate wait is not reported as
            /// a stall.
            /// </summary>
            internal void ResetProgress()
            {
                LastProgressAt = Time.time;
                BestDistance = float.MaxValue;
            }
        }

        /// <summary>
        /// The drone's current defensive hop. It stays stored after arrival until it expires, a
        /// committed shot ends it, its segment is found blocked, or Release runs.
        /// </summary>
        private sealed class EntryCorrection
        {
            internal int TargetEntityId;
            internal Vector3 Point;
            internal float ExpiresAt;
            internal bool Arrived;
        }

        /// <summary>
        /// Cached outcome of FindEntryCorrectionPoint for one drone and target, failures included,
        /// with its own expiry.
        /// </summary>
        private sealed class EntryProbe
        {
            internal int TargetEntityId;
            internal bool Found;
            internal Vector3 Point;
            internal string Reason;
            internal float ExpiresAt;
        }

        /// <summary>
        /// Keyed by drone entity id.
        /// </summary>
        private static readonly Dictionary<int, Session> Sessions = new Dictionary<int, Session>();
        /// <summary>
        /// Corrections and probes are keyed by drone entity id and carry the target id inside, so a
        /// change of target invalidates them.
        /// </summary>
        private static readonly Dictionary<int, EntryCorrection> EntryCorrections = new Dictionary<int, EntryCorrection>();
        private static readonly Dictionary<int, EntryProbe> EntryProbes = new Dictionary<int, EntryProbe>();
        /// <summary>
        /// Scratch list reused by SelectCombatProof; its indices match the directive's
        /// approved-position indices.
        /// </summary>
        private static readonly List<DTIOApprovedCandidateSelectionFact> CandidateBuffer =
            new List<DTIOApprovedCandidateSelectionFact>(8);
        /// <summary>
        /// Scratch list reused by both prune loops, because a dictionary cannot be changed while it
        /// is being enumerated.
        /// </summary>
        private static readonly List<int> StaleDroneIds = new List<int>();
        /// <summary>
        /// Next allowed log time for each "phase:key" pair; only Clear empties it.
        /// </summary>
        private static readonly Dictionary<string, float> NextLogAt = new Dictionary<string, float>();
        private static bool registered;
        /// <summary>
        /// Incremented before use, so the first generation is 1; Clear does not reset it, so
        /// generations keep rising across worlds.
        /// </summary>
        private static int nextGeneration;
        private static float nextPruneAt;

        /// <summary>
        /// Idempotent: the first call subscribes the per-tick step and prune handler and the two
        /// shutdown handlers, and later calls do nothing.
        /// </summary>
        internal static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.Fleet("pursuit-executor-registered", "session=" + EvidenceSession);
        }

        /// <summary>
        /// Drops every session, correction, probe and throttle entry, without releasing leases or
        /// zeroing drone motion; the shutdown events use it.
        /// </summary>
        internal static void Clear()
        {
            Sessions.Clear();
            EntryCorrections.Clear();
            EntryProbes.Clear();
            CandidateBuffer.Clear();
            StaleDroneIds.Clear();
            NextLogAt.Clear();
            nextPruneAt = 0f;
        }

        // ---------------------------------------------------------------
        // Companion follow
        // ---------------------------------------------------------------

        internal static DTIONavigationExecutionState ExecuteFollow(
            EntityDrone drone,
            EntityPlayer owner,
            DTIOAirspaceRouteProof proof,
            float speed,
            out string reason)
        {
            // The default reason covers the rejection below, where the drone, the server context
            // or the owner fails.
            reason = "follow-context-invalid";
            if (!IsExecutable(drone) || owner == null || owner.IsDead())
            {
                return DTIONavigationExecutionState.Rejected;
            }
            // The proof must name this drone and owner and be current for the owner's airspace;
            // otherwise the call rejects before any session is created.
            if (proof == null ||
                proof.DroneEntityId != drone.entityId ||
                proof.OwnerEntityId != owner.entityId ||
                !DTIOAirspaceRuntime.IsProofCurrent(owner, proof))
            {
                reason = "follow-proof-not-current";
                return DTIONavigationExecutionState.Rejected;
            }

            // The subject is the owner id. Any combat or raid session on this drone is replaced
            // here, and its lease is released.
            Session session = EnsureSession(drone, owner, SessionKind.Follow, owner.entityId);
            // A refused lease returns Blocked before the proof is adopted, so the session keeps
            // its previous proof and waypoint.
            if (!DTIODroneBehaviorCoordinator.TryAcquireMotionLease(
                    drone,
                    DTIODroneBehaviorOwner.OrderRecovery,
                    session.Generation,
                    "airspace-follow",
                    EvidenceSession))
            {
                reason = "follow-motion-lease-blocked";
                return DTIONavigationExecutionState.Blocked;
            }

            // Passing the same proof again keeps the current waypoint and progress; only a new
            // proof id restarts at its first waypoint.
            AdoptProof(session, proof);
            // The drone faces the owner's chest while flying the route and while holding.
            DTIONavigationExecutionState state = StepAlongProof(
                session,
                drone,
                owner,
                DTIONavigationTaskKind.FollowOwner,
                owner.entityId,
                speed,
                FollowArrivalDistance,
                owner.getChestPosition(),
                out reason);
            if (state == DTIONavigationExecutionState.Blocked &&
                reason.StartsWith("route-no-displacement", System.StringComparison.Ordinal))
            {
                // A stalled follow proof is rejected so that the route runtime replans.
                state = DTIONavigationExecutionState.Rejected;
            }
            // Stored on the session for diagnostics; after a stall, it holds the original
            // "route-no-displacement" text even though the state was changed to Rejected.
            session.LastReason = reason;
            return state;
        }

        /// <summary>
        /// Acts only on a Follow session, and leaves combat and raid sessions untouched. Motion is
        /// zeroed only if a ghost step ran in the last 0.35 s; the OrderRecovery lease is then
        /// released.
        /// </summary>
        internal static void ReleaseFollow(EntityDrone drone, string reason)
        {
            Session session;
            if (drone == null ||
                !Sessions.TryGetValue(drone.entityId, out session) ||
                session == null ||
                session.Kind != SessionKind.Follow)
            {
                return;
            }

            Sessions.Remove(drone.entityId);
            if (session.GhostMotionUntil > Time.time)
            {
                drone.motion = Vector3.zero;
            }
            DTIODroneBehaviorCoordinator.ReleaseMotionLease(drone, DTIODroneBehaviorOwner.OrderRecovery, reason);
            // Throttled to one line per drone per second.
            LogThrottled("follow-released", drone.entityId.ToString(),
                "drone=" + drone.entityId + " reason=" + (reason ?? string.Empty), 1f);
        }

        /// <summary>
        /// Forgets the follow route session only: the direct follower has
        /// taken the drone's motion over, so neither motion nor lease is touched.
        /// </summary>
        internal static void ReleaseFollowRouteSession(EntityDrone drone, string reason)
        {
            // Unlike ReleaseFollow, this only removes the dictionary entry.
            Session session;
            if (drone != null &&
                Sessions.TryGetValue(drone.entityId, out session) &&
                session != null &&
                session.Kind == SessionKind.Follow)
            {
                Sessions.Remove(drone.entityId);
                LogThrottled("follow-route-session-released", drone.entityId.ToString(),
                    "drone=" + drone.entityId + " reason=" + (reason ?? string.Empty), 1f);
            }
        }

        // ---------------------------------------------------------------
        // Direct combat
        // ---------------------------------------------------------------

        internal static DTIONavigationExecutionState ExecuteDirectCombat(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            bool corridorEvaluated,
            DTIODroneFireCorridorResult currentCorridor,
            float speed,
            out string reason)
        {
            // Rejects when the drone, server context or owner is invalid, or when the target is
            // dead, unloading or null, or when there is no weapon.
            reason = "direct-combat-context-invalid";
            if (!IsExecutable(drone) || owner == null || owner.IsDead() ||
                target == null || target.IsDead() || target.IsMarkedForUnload() || weapon == null)
            {
                return DTIONavigationExecutionState.Rejected;
            }

            // The fleet coordinator must currently hold a combat directive for this drone on this
            // exact target. Otherwise the call rejects before a session exists, so a stale target
            // never gets a lease.
            DTIOFleetDirective directive;
            if (!DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out directive) ||
                directive.Family != DTIOFleetTaskFamily.Combat ||
                directive.SubjectEntityId != target.entityId)
            {
                reason = "direct-combat-directive-missing";
                return DTIONavigationExecutionState.Rejected;
            }

            // A different target gives a new session and a new generation, and the old session's
            // lease is released.
            Session session = EnsureSession(drone, owner, SessionKind.Combat, target.entityId);
            if (!DTIODroneBehaviorCoordinator.TryAcquireMotionLease(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    session.Generation,
                    "direct-combat",
                    EvidenceSession))
            {
                reason = "direct-combat-motion-lease-blocked";
                return DTIONavigationExecutionState.Blocked;
            }

            // No null check is needed here, because IsExecutable has already confirmed that
            // GameManager.Instance and its World exist.
            World world = GameManager.Instance.World;
            Vector3 targetPoint = target.getChestPosition();
            DTIONavigationExecutionState state;

            // An indoor target behind a blocked corridor belongs to the weak-entry
            // radar: it finds the way in (door, weak block or observation point)
            // and this executor flies its plan.
            if (corridorEvaluated)
            {
                DTIOWeakEntryDirective weakEntry;
                // The radar returns true when it has a directive for this target; its plan then
                // takes the step in place of every later branch.
                if (DTIODroneWeakEntryRadarRuntime.TryStep(
                        drone,
                        owner,
                        target,
                        weapon,
                        currentCorridor,
                        out weakEntry))
                {
                    state = ApplyWeakEntryDirective(session, drone, weakEntry, speed, out reason);
                    // Re-read on every call, so the confirmation lasts only while the radar holds
                    // an active fire plan for this target.
                    session.ConfirmedFireRoute = DTIODroneWeakEntryRadarRuntime.HasActiveFirePlan(
                        drone, target.entityId);
                    if (session.ConfirmedFireRoute)
                    {
                        session.ConfirmedUntil = Time.time + ConfirmedFireRouteSeconds;
                    }
                    session.LastReason = reason;
                    return state;
                }

                // Only when the radar declined: the evaluated corridor already allows fire, so the
                // drone holds facing the chest, reports Arrived, confirms the route for 3 s, and
                // drops any direct goal.
                if (currentCorridor.PermitsFire)
                {
                    HoldStation(drone, targetPoint);
                    session.HasDirectGoal = false;
                    session.ConfirmedFireRoute = true;
                    session.ConfirmedUntil = Time.time + ConfirmedFireRouteSeconds;
                    session.ResetProgress();
                    reason = "direct-combat-fire-station corridor=" + currentCorridor.State;
                    session.LastReason = reason;
                    return DTIONavigationExecutionState.Arrived;
                }
            }

            // The fleet already certified an airspace route (or a set of approved
            // firing positions) for this target: fly it while it stays current.
            string proofReason;
            // Returns null when there is no usable current proof; proofReason records which path
            // was chosen.
            DTIOAirspaceRouteProof proof = SelectCombatProof(session, drone, owner, directive, out proofReason);
            if (proof != null)
            {
                AdoptProof(session, proof);
                state = StepAlongProof(
                    session,
                    drone,
                    owner,
                    DTIONavigationTaskKind.Combat,
                    target.entityId,
                    speed,
                    CombatArrivalDistance,
                    targetPoint,
                    out reason);
                // Only an approved firing position confirms the fire route on arrival; reaching
                // the goal of a plain fleet route proof does not.
                if (directive.ApprovedFiringPositionCount > 0 && state == DTIONavigationExecutionState.Arrived)
                {
                    session.ConfirmedFireRoute = true;
                    session.ConfirmedUntil = Time.time + ConfirmedFireRouteSeconds;
                }
                // Unlike follow, a stalled combat route stays Blocked; only the reason is
                // rewritten.
                if (state == DTIONavigationExecutionState.Blocked &&
                    reason.StartsWith("route-no-displacement", System.StringComparison.Ordinal))
                {
                    reason = "direct-combat-liveness-terminal-no-displacement:" + reason;
                }
                // The proof choice is prefixed, for example
                // "approved-firing-position-2:route-moving waypoint=…".
                reason = proofReason + ":" + reason;
                session.LastReason = reason;
                return state;
            }

            // Only when the fleet offered a proof or positions but none was current; the drone
            // keeps closing in below in the meantime.
            if (directive.RouteProof != null || directive.ApprovedFiringPositionCount > 0)
            {
                // The fleet's proof went stale; ask for a fresh plan and keep closing in.
                DTIODroneFleetCoordinatorRuntime.RequestRefresh();
            }

            // The straight station approach is used when no current proof exists.
            state = StepDirectCombat(session, world, drone, owner, target, weapon, speed, out reason);
            session.LastReason = reason;
            return state;
        }

        private static DTIONavigationExecutionState ApplyWeakEntryDirective(
            Session session,
            EntityDrone drone,
            DTIOWeakEntryDirective weakEntry,
            float speed,
            out string reason)
        {
            // The radar supplies the face point for every action, so the drone keeps looking where
            // the radar wants even while it moves.
            Vector3 face = weakEntry.FacePoint;
            switch (weakEntry.Action)
            {
                case DTIOWeakEntryAction.Recover:
                    // The recovery hold after a failed owner link: the drone holds, and the radar's
                    // next scan for this target no longer requires the owner link.
                    HoldStation(drone, face);
                    session.ResetProgress();
                    DTIODroneWeakEntryRadarRuntime.MarkConnectionRecoveryApplied(drone, session.SubjectId);
                    reason = "weak-entry-recover:" + weakEntry.Reason;
                    return DTIONavigationExecutionState.Pending;
                case DTIOWeakEntryAction.Move:
                    // The arrival radius is floored at 0.2, so a zero or negative value from the
                    // radar can still be satisfied.
                    float arrival = Mathf.Max(0.2f, weakEntry.ArrivalDistance);
                    if ((drone.position - weakEntry.Destination).sqrMagnitude <= arrival * arrival)
                    {
                        HoldStation(drone, face);
                        session.ResetProgress();
                        reason = "weak-entry-arrived:" + weakEntry.Reason;
                        return DTIONavigationExecutionState.Arrived;
                    }
                    // Progress is measured toward the current waypoint: a new one starts the count again.
                    if (!session.HasDirectGoal || (session.CurrentGoal - weakEntry.Destination).sqrMagnitude > 0.0025f)
                    {
                        session.ResetProgress();
                    }
                    session.CurrentGoal = weakEntry.Destination;
                    session.HasDirectGoal = true;
                    TrackProgress(session, Vector3.Distance(drone.position, weakEntry.Destination));
                    // A stall here also asks the radar for a recovery scan, so its next directive
                    // can choose another way in.
                    if (Time.time - session.LastProgressAt > NoDisplacementSeconds)
                    {
                        HoldStation(drone, face);
                        session.ResetProgress();
                        DTIODroneWeakEntryRadarRuntime.RequestCombatRecoveryScan(
                            drone, session.SubjectId, "pursuit-no-displacement");
                        reason = "direct-combat-radar-terminal-no-displacement:" + weakEntry.Reason;
                        return DTIONavigationExecutionState.Blocked;
                    }
                    StepToward(session, drone, weakEntry.Destination, face, speed);
                    reason = "weak-entry-move:" + weakEntry.Reason;
                    return DTIONavigationExecutionState.Moving;
                case DTIOWeakEntryAction.Hold:
                    HoldStation(drone, face);
                    session.ResetProgress();
                    reason = "weak-entry-hold:" + weakEntry.Reason;
                    return DTIONavigationExecutionState.Pending;
                // Any other action holds in place without resetting progress.
                default:
                    HoldStation(drone, face);
                    reason = "weak-entry-none:" + weakEntry.Reason;
                    return DTIONavigationExecutionState.Pending;
            }
        }

        /// <summary>
        /// Two modes. With no approved firing positions, the directive's own route proof is
        /// returned if it is current. Otherwise one selection fact is built per approved position,
        /// and DTIOApprovedCandidateSelector picks one, given the retained proof id so it can keep
        /// the route already being flown.
        /// </summary>
        private static DTIOAirspaceRouteProof SelectCombatProof(
            Session session,
            EntityDrone drone,
            EntityPlayer owner,
            DTIOFleetDirective directive,
            out string reason)
        {
            reason = "no-fleet-proof";
            if (directive.ApprovedFiringPositionCount == 0)
            {
                if (directive.RouteProof != null &&
                    DTIOAirspaceRuntime.IsProofCurrent(owner, directive.RouteProof))
                {
                    reason = "fleet-route-proof";
                    return directive.RouteProof;
                }
                return null;
            }

            // 0 when the session has no proof yet.
            long retainedProofId = session.Proof != null ? session.Proof.RouteProofId : 0L;
            CandidateBuffer.Clear();
            for (int index = 0; index < directive.ApprovedFiringPositionCount; index++)
            {
                DTIOApprovedFiringPosition candidate = directive.GetApprovedFiringPosition(index);
                // A null candidate becomes a fact with index int.MaxValue, proof id 0, distance
                // float.MaxValue and IsCurrent false. Distance is measured from the drone to each
                // flight endpoint.
                CandidateBuffer.Add(new DTIOApprovedCandidateSelectionFact
                {
                    CandidateIndex = candidate != null ? candidate.CandidateIndex : int.MaxValue,
                    RouteProofId = candidate != null ? candidate.RouteProofId : 0L,
                    DistanceSqr = candidate != null
                        ? (candidate.FlightEndpointWorld - drone.position).sqrMagnitude
                        : float.MaxValue,
                    IsCurrent = candidate != null &&
                        candidate.RouteProof != null &&
                        DTIOAirspaceRuntime.IsProofCurrent(owner, candidate.RouteProof)
                });
            }

            // The returned value indexes the directive's approved list directly, because the
            // buffer was filled in the same order; a negative value means no candidate was
            // selected.
            int selectedIndex = DTIOApprovedCandidateSelector.Select(CandidateBuffer, retainedProofId);
            if (selectedIndex < 0)
            {
                reason = "approved-set-exhausted-or-stale";
                return null;
            }

            DTIOApprovedFiringPosition selected = directive.GetApprovedFiringPosition(selectedIndex);
            // If the retained proof is kept, the reason says so; a switch names the candidate's
            // own index.
            reason = selected.RouteProofId == retainedProofId
                ? "retained-current-proof"
                : "approved-firing-position-" + selected.CandidateIndex;
            return selected.RouteProof;
        }

        private static DTIONavigationExecutionState StepDirectCombat(
            Session session,
            World world,
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            float speed,
            out string reason)
        {
            // The station direction is the horizontal line from the target to the drone. If the
            // drone is directly above or below, the owner's direction is used; if that also
            // collapses, world forward is used. For example, with a drone due east and weapon
            // range 10, the station is 5.5 east of the chest and 1.1 above it.
            Vector3 targetPoint = target.getChestPosition();
            Vector3 away = drone.position - targetPoint;
            away.y = 0f;
            if (away.sqrMagnitude <= 0.01f)
            {
                away = owner.position - targetPoint;
                away.y = 0f;
            }
            if (away.sqrMagnitude <= 0.01f)
            {
                away = Vector3.forward;
            }
            away.Normalize();
            float standoff = Mathf.Clamp(
                Mathf.Max(0.1f, weapon.Range) * DirectStationRangeFraction,
                DirectStationMinimum,
                DirectStationMaximum);
            Vector3 station = targetPoint + away * standoff + Vector3.up * DirectStationHeight;
            // Dropping the proof makes TryCopyActiveCombatRoute and TryGetActiveCombatRouteProofId
            // describe the direct goal and no proof.
            session.Proof = null;
            session.CurrentGoal = station;
            session.HasDirectGoal = true;

            float distance = Vector3.Distance(drone.position, station);
            // At the station, LastProgressAt is not refreshed. A hold of more than 3 s in which
            // the gun may not fire therefore reports Blocked once and restarts the clock; a
            // committed shot resets that clock.
            if (distance <= CombatArrivalDistance)
            {
                HoldStation(drone, targetPoint);
                if (Time.time - session.LastProgressAt > NoDisplacementSeconds &&
                    !DTIODroneGunRuntime.PermitsFireNow(drone, weapon, target))
                {
                    session.ResetProgress();
                    reason = "direct-combat-no-firing-station station=" + station;
                    return DTIONavigationExecutionState.Blocked;
                }
                reason = "direct-combat-station-hold";
                return DTIONavigationExecutionState.Arrived;
            }

            // The stall check runs before the door and segment checks, so repeated Pending holds
            // from a blocked segment turn into Blocked after 3 s.
            TrackProgress(session, distance);
            if (Time.time - session.LastProgressAt > NoDisplacementSeconds)
            {
                HoldStation(drone, targetPoint);
                session.ResetProgress();
                reason = "direct-combat-liveness-terminal-no-displacement station=" + station;
                return DTIONavigationExecutionState.Blocked;
            }

            if (session.TraversalProvider == null)
            {
                session.TraversalProvider = CreateTraversalProvider(world, owner);
            }

            Vector3 waypoint;
            Vector3i doorDestinationBlock;
            string doorReason;
            // There is no conditional door here, and the handler may return a waypoint other than
            // the station, such as a point at a door.
            DTIODoorTraversalExecutionState doorState = DTIODroneDoorTraversalRuntime.TryHandleUpcomingDoor(
                drone,
                owner,
                DTIONavigationTaskKind.Combat,
                target.entityId,
                session.TraversalProvider,
                drone.position,
                station,
                false,
                Vector3i.zero,
                out waypoint,
                out doorDestinationBlock,
                out doorReason);
            DTIONavigationExecutionState doorStep;
            // While a door opens or waits, and when it blocks, the drone faces the target.
            if (TryApplyDoorStep(session, drone, doorState, doorReason, waypoint, targetPoint, targetPoint, speed, "direct-door-", out doorStep, out reason))
            {
                return doorStep;
            }

            bool traversingDoor = doorState == DTIODoorTraversalExecutionState.Traversing;
            Vector3 step = NextStep(drone.position, waypoint, speed);
            // The clearance check is skipped while a door is being traversed; otherwise the next
            // bounded step must be a clear segment.
            if (!traversingDoor && !DTIODroneWeakEntryRadarRuntime.IsMovementSegmentClear(world, drone.position, step))
            {
                // Climb over a low obstacle before giving up on the straight line.
                Vector3 lifted = drone.position + Vector3.up * DirectLiftStep;
                // A straight lift of 1.5 is tried only when the direct segment is blocked.
                if (DTIODroneWeakEntryRadarRuntime.IsMovementSegmentClear(world, drone.position, lifted))
                {
                    StepToward(session, drone, lifted, targetPoint, speed);
                    reason = "direct-combat-lift station=" + station;
                    return DTIONavigationExecutionState.Moving;
                }

                // This returns Pending rather than Blocked; the stall clock above decides when it
                // becomes terminal.
                HoldStation(drone, targetPoint);
                reason = "direct-combat-segment-blocked station=" + station;
                return DTIONavigationExecutionState.Pending;
            }

            StepToward(session, drone, waypoint, targetPoint, speed);
            reason = (traversingDoor ? "direct-door-traversing:" + doorReason : "direct-combat-approach") +
                " station=" + station;
            return DTIONavigationExecutionState.Moving;
        }

        // ---------------------------------------------------------------
        // Direct raid
        // ---------------------------------------------------------------

        internal static DTIONavigationExecutionState ExecuteDirectRaid(
            EntityDrone drone,
            EntityPlayer owner,
            int volumeId,
            Vector3 flightEndpointWorld,
            float speed,
            out string reason)
        {
            // A negative volume id is rejected. The subject is the volume id, and the lease is
            // taken under the Combat owner, like direct combat.
            reason = "direct-raid-context-invalid";
            if (!IsExecutable(drone) || owner == null || owner.IsDead() || volumeId < 0)
            {
                return DTIONavigationExecutionState.Rejected;
            }

            Session session = EnsureSession(drone, owner, SessionKind.Raid, volumeId);
            if (!DTIODroneBehaviorCoordinator.TryAcquireMotionLease(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    session.Generation,
                    "direct-raid",
                    EvidenceSession))
            {
                reason = "direct-raid-motion-lease-blocked";
                return DTIONavigationExecutionState.Blocked;
            }

            Vector3 face = flightEndpointWorld;
            // The drone is within 0.65 of the flight endpoint: it holds facing the endpoint, and
            // no route is consulted.
            if ((drone.position - flightEndpointWorld).sqrMagnitude <= RaidArrivalDistance * RaidArrivalDistance)
            {
                HoldStation(drone, face);
                reason = "raid-endpoint-arrived volume=" + volumeId;
                return DTIONavigationExecutionState.Arrived;
            }

            DTIOAirspaceRouteProof proof = session.Proof;
            // The session's proof is reused while it is current and its goal lies within 1.3 of
            // the endpoint, since the squared limit is 0.65² × 4. Otherwise the fleet's raid proof
            // or a fresh plan replaces it.
            if (proof == null ||
                (proof.GoalWorld - flightEndpointWorld).sqrMagnitude > RaidArrivalDistance * RaidArrivalDistance * 4f ||
                !DTIOAirspaceRuntime.IsProofCurrent(owner, proof))
            {
                DTIOFleetDirective directive;
                // The fleet's raid directive is preferred when it targets this volume and its
                // proof is current.
                if (DTIODroneFleetCoordinatorRuntime.TryGetRaidDirective(drone, out directive) &&
                    directive.SubjectEntityId == volumeId &&
                    directive.RouteProof != null &&
                    DTIOAirspaceRuntime.IsProofCurrent(owner, directive.RouteProof))
                {
                    proof = directive.RouteProof;
                }
                else
                {
                    string planDiagnostics;
                    DTIOAirspaceRouteState planState = DTIOAirspaceRuntime.TryPlanDroneRoute(
                        owner,
                        drone,
                        volumeId,
                        DTIOAirspaceRouteTaskKind.SleeperRaid,
                        flightEndpointWorld,
                        RaidArrivalDistance,
                        out proof,
                        out planDiagnostics);
                    // While the planner is busy or its topology is stale, the drone holds and
                    // waits.
                    if (planState == DTIOAirspaceRouteState.Pending ||
                        planState == DTIOAirspaceRouteState.StaleRevision)
                    {
                        HoldStation(drone, face);
                        reason = "raid-route-pending:" + planDiagnostics;
                        return DTIONavigationExecutionState.Pending;
                    }
                    // Any other outcome keeps the planner's diagnostics in the reason and falls
                    // through to the straight approach.
                    if (planState != DTIOAirspaceRouteState.Approved || proof == null)
                    {
                        proof = null;
                        reason = "raid-route-" + planState + ":" + planDiagnostics;
                    }
                }
            }

            if (proof != null)
            {
                AdoptProof(session, proof);
                // The route ends at its last cell's centre; from there (its waypoint index past the end) the last leg flies to the flight endpoint.
                if (session.WaypointIndex < proof.PointCount)
                {
                    // StepAlongProof arrives once the drone is within 0.65 of the proof's goal;
                    // every other state is returned as it is.
                    DTIONavigationExecutionState routeState = StepAlongProof(
                        session,
                        drone,
                        owner,
                        DTIONavigationTaskKind.SleeperRaid,
                        volumeId,
                        speed,
                        RaidArrivalDistance,
                        face,
                        out reason);
                    session.LastReason = reason;
                    if (routeState != DTIONavigationExecutionState.Arrived)
                    {
                        return routeState;
                    }
                    // Setting the index past the end skips the route on later calls, so only the
                    // last leg is flown.
                    session.WaypointIndex = proof.PointCount;
                }
            }

            // No airspace route, or its last leg: a straight approach while the segment is clear.
            World world = GameManager.Instance.World;
            // Marks a direct goal so route queries and progress refer to the endpoint.
            session.HasDirectGoal = true;
            session.CurrentGoal = flightEndpointWorld;
            float distance = Vector3.Distance(drone.position, flightEndpointWorld);
            // The stall clock is shared with the route steps above; arriving on the route reset
            // it, so the last leg starts with a fresh clock.
            TrackProgress(session, distance);
            Vector3 step = NextStep(drone.position, flightEndpointWorld, speed);
            // Blocked when there has been no progress for 3 s or the next bounded step is not
            // clear. The reason wraps whatever an earlier step left in it.
            if (Time.time - session.LastProgressAt > NoDisplacementSeconds ||
                !DTIODroneWeakEntryRadarRuntime.IsMovementSegmentClear(world, drone.position, step))
            {
                HoldStation(drone, face);
                reason = "direct-raid-blocked:" + reason;
                session.LastReason = reason;
                return DTIONavigationExecutionState.Blocked;
            }

            StepToward(session, drone, flightEndpointWorld, face, speed);
            reason = "direct-raid-approach volume=" + volumeId;
            session.LastReason = reason;
            return DTIONavigationExecutionState.Moving;
        }

        /// <summary>
        /// Ends the drone's combat or raid execution (policy change, trigger,
        /// terminal block): its motion lease, door action and weak-entry plan go too.
        /// </summary>
        internal static void Release(EntityDrone drone, string reason)
        {
            // Corrections and probes are dropped for any drone, even one with no combat or raid
            // session. A follow session is left alone.
            if (drone == null)
            {
                return;
            }

            EntryCorrections.Remove(drone.entityId);
            EntryProbes.Remove(drone.entityId);
            Session session;
            if (!Sessions.TryGetValue(drone.entityId, out session) ||
                session == null ||
                session.Kind == SessionKind.Follow)
            {
                return;
            }

            // Motion is zeroed unconditionally here, unlike ReleaseFollow. The Combat lease and
            // the door action are released, and the weak-entry plan is cleared for combat only.
            Sessions.Remove(drone.entityId);
            drone.motion = Vector3.zero;
            DTIODroneBehaviorCoordinator.ReleaseMotionLease(drone, DTIODroneBehaviorOwner.Combat, reason);
            DTIODroneDoorTraversalRuntime.Release(drone, reason);
            if (session.Kind == SessionKind.Combat)
            {
                DTIODroneWeakEntryRadarRuntime.ClearForDrone(drone, reason);
            }
            DTIOLog.Fleet(
                "pursuit-released",
                "session=" + EvidenceSession +
                " drone=" + drone.entityId +
                " kind=" + session.Kind +
                " subject=" + session.SubjectId +
                " shots=" + session.CommittedShots +
                " reason=" + (reason ?? string.Empty));
        }

        // ---------------------------------------------------------------
        // Queries
        // ---------------------------------------------------------------

        internal static bool HasActiveDirectGhostMotion(EntityDrone drone)
        {
            // True for a combat or raid session with a ghost step in the last 0.35 s, or for an
            // unexpired correction not yet reached. Follow sessions never count.
            if (drone == null)
            {
                return false;
            }

            Session session;
            if (Sessions.TryGetValue(drone.entityId, out session) &&
                session != null &&
                session.Kind != SessionKind.Follow &&
                Time.time <= session.GhostMotionUntil)
            {
                return true;
            }

            EntryCorrection correction;
            return EntryCorrections.TryGetValue(drone.entityId, out correction) &&
                correction != null &&
                !correction.Arrived &&
                Time.time < correction.ExpiresAt;
        }

        /// <summary>
        /// Requires a live combat session on this target, with confirmation set and not yet
        /// expired.
        /// </summary>
        internal static bool HasConfirmedCombatFireRoute(EntityDrone drone, int targetEntityId)
        {
            Session session;
            return drone != null &&
                Sessions.TryGetValue(drone.entityId, out session) &&
                session != null &&
                session.Kind == SessionKind.Combat &&
                session.SubjectId == targetEntityId &&
                session.ConfirmedFireRoute &&
                Time.time <= session.ConfirmedUntil;
        }

        /// <summary>
        /// Checks only the proof's own ExpiresAt, not whether it is still current for the airspace.
        /// </summary>
        internal static bool TryGetActiveCombatRouteProofId(EntityDrone drone, int targetEntityId, out long routeProofId)
        {
            routeProofId = 0L;
            Session session;
            if (drone == null ||
                !Sessions.TryGetValue(drone.entityId, out session) ||
                session == null ||
                session.Kind != SessionKind.Combat ||
                session.SubjectId != targetEntityId ||
                session.Proof == null ||
                Time.time > session.Proof.ExpiresAt)
            {
                return false;
            }

            routeProofId = session.Proof.RouteProofId;
            return true;
        }

        /// <summary>
        /// Builds a polyline: the drone's position, then the proof points still ahead, or the
        /// single direct goal. Points within 0.1 of the previous one are merged, and the call
        /// returns true only when at least two points remain; for example, a drone already at its
        /// direct goal yields false.
        /// </summary>
        internal static bool TryCopyActiveCombatRoute(EntityDrone drone, int targetEntityId, List<Vector3> output)
        {
            if (output == null)
            {
                return false;
            }

            output.Clear();
            Session session;
            if (drone == null ||
                !Sessions.TryGetValue(drone.entityId, out session) ||
                session == null ||
                session.Kind != SessionKind.Combat ||
                session.SubjectId != targetEntityId ||
                Time.time - session.LastExecutedAt > SessionIdleSeconds)
            {
                return false;
            }

            AppendPoint(output, drone.position);
            if (session.Proof != null && Time.time <= session.Proof.ExpiresAt)
            {
                // Mathf.Max guards against a negative index; an index at or past PointCount adds
                // no proof points.
                for (int index = Mathf.Max(0, session.WaypointIndex); index < session.Proof.PointCount; index++)
                {
                    AppendPoint(output, session.Proof.GetPoint(index));
                }
            }
            else if (session.HasDirectGoal)
            {
                AppendPoint(output, session.CurrentGoal);
            }
            return output.Count >= 2;
        }

        internal static void NotifyCombatShotCommitted(EntityDrone drone, EntityAlive target)
        {
            if (drone == null || target == null)
            {
                return;
            }

            EntryCorrection correction;
            // Only a correction aimed at this same target ends here.
            if (EntryCorrections.TryGetValue(drone.entityId, out correction) &&
                correction != null &&
                correction.TargetEntityId == target.entityId)
            {
                // A committed shot proves the corrected line: the hop is over.
                EntryCorrections.Remove(drone.entityId);
            }

            Session session;
            if (!Sessions.TryGetValue(drone.entityId, out session) ||
                session == null ||
                session.Kind != SessionKind.Combat ||
                session.SubjectId != target.entityId)
            {
                return;
            }

            // A shot also resets the stall clock, so a drone that is firing is never reported as
            // stalled.
            session.CommittedShots++;
            session.LastShotAt = Time.time;
            session.ConfirmedFireRoute = true;
            session.ConfirmedUntil = Time.time + ConfirmedFireRouteSeconds;
            session.ResetProgress();
        }

        // ---------------------------------------------------------------
        // Defensive entry correction
        // ---------------------------------------------------------------

        internal static bool CanApplyDefensiveCombatEntryCorrection(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon)
        {
            // Answers whether a correction could run, without storing one. An unexpired correction
            // for this target answers yes; otherwise the answer comes from the probe, which is
            // cached for 0.5 s.
            if (!IsExecutable(drone) || owner == null || target == null || weapon == null ||
                target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }

            EntryCorrection active;
            if (EntryCorrections.TryGetValue(drone.entityId, out active) &&
                active != null &&
                active.TargetEntityId == target.entityId &&
                Time.time < active.ExpiresAt)
            {
                return true;
            }

            Vector3 point;
            string reason;
            return TryProbeEntryCorrection(drone, owner, target, weapon, out point, out reason);
        }

        internal static bool TryApplyDefensiveCombatEntryCorrection(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            out string reason)
        {
            // Rejects when the drone, server context, owner, target or weapon is invalid, or when
            // the target is dead or unloading.
            reason = "entry-correction-context-invalid";
            if (!IsExecutable(drone) || owner == null || target == null || weapon == null ||
                target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }

            EntryCorrection correction;
            // An unexpired correction for the same target is reused. Otherwise a probe runs: a
            // failure removes any old correction, and a success stores a new one with a 4 s
            // lifetime.
            if (!EntryCorrections.TryGetValue(drone.entityId, out correction) ||
                correction == null ||
                correction.TargetEntityId != target.entityId ||
                Time.time >= correction.ExpiresAt)
            {
                Vector3 point;
                string probeReason;
                if (!TryProbeEntryCorrection(drone, owner, target, weapon, out point, out probeReason))
                {
                    EntryCorrections.Remove(drone.entityId);
                    reason = "entry-correction-none:" + probeReason;
                    return false;
                }

                correction = new EntryCorrection();
                correction.TargetEntityId = target.entityId;
                correction.Point = point;
                correction.ExpiresAt = Time.time + EntryCorrectionLifetimeSeconds;
                EntryCorrections[drone.entityId] = correction;
            }

            // The correction has no session, so it takes generation 0, the same value as
            // DTIODroneMotionPriority.Movement. The correction is stored before the lease is
            // tried, so a refused lease leaves it in place.
            if (!DTIODroneBehaviorCoordinator.TryAcquireMotionLease(
                    drone,
                    DTIODroneBehaviorOwner.Combat,
                    0,
                    "defensive-entry-correction",
                    EvidenceSession))
            {
                reason = "entry-correction-motion-lease-blocked";
                return false;
            }

            Vector3 targetPoint = target.getChestPosition();
            // Once reached, Arrived is set and the drone holds facing the chest. Later calls keep
            // holding there until the correction expires or is removed.
            if ((drone.position - correction.Point).sqrMagnitude <=
                EntryCorrectionArrivalDistance * EntryCorrectionArrivalDistance)
            {
                correction.Arrived = true;
                HoldStation(drone, targetPoint);
                reason = "entry-correction-arrived point=" + correction.Point;
                return true;
            }

            World world = GameManager.Instance.World;
            Vector3 step = NextStep(drone.position, correction.Point, MinimumSpeed * 2f);
            // A blocked hop drops both the correction and its cached probe, so the next attempt
            // re-probes from the new position.
            if (!DTIODroneWeakEntryRadarRuntime.IsMovementSegmentClear(world, drone.position, step))
            {
                EntryCorrections.Remove(drone.entityId);
                EntryProbes.Remove(drone.entityId);
                reason = "entry-correction-segment-blocked point=" + correction.Point;
                return false;
            }

            correction.Arrived = false;
            // This calls MoveGhost directly, not StepToward, so no session window is touched;
            // HasActiveDirectGhostMotion sees the hop through the correction entry instead.
            MoveGhost(drone, step, targetPoint, MinimumSpeed * 2f);
            reason = "entry-correction-moving point=" + correction.Point;
            return true;
        }

        /// <summary>
        /// Fire is held back only while a hop toward this target is under way: not yet reached and
        /// not yet expired.
        /// </summary>
        internal static bool SuppressesCombatFireForEntryCorrection(EntityDrone drone, int targetEntityId)
        {
            EntryCorrection correction;
            return drone != null &&
                EntryCorrections.TryGetValue(drone.entityId, out correction) &&
                correction != null &&
                correction.TargetEntityId == targetEntityId &&
                !correction.Arrived &&
                Time.time < correction.ExpiresAt;
        }

        private static bool TryProbeEntryCorrection(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            out Vector3 point,
            out string reason)
        {
            point = Vector3.zero;
            EntryProbe cached;
            // The cache matches only the same target and an unexpired entry, and returns failures
            // as well as successes.
            if (EntryProbes.TryGetValue(drone.entityId, out cached) &&
                cached != null &&
                cached.TargetEntityId == target.entityId &&
                Time.time < cached.ExpiresAt)
            {
                point = cached.Point;
                reason = cached.Reason;
                return cached.Found;
            }

            bool found = FindEntryCorrectionPoint(drone, owner, target, weapon, out point, out reason);
            EntryProbe probe = new EntryProbe();
            probe.TargetEntityId = target.entityId;
            probe.Found = found;
            probe.Point = point;
            probe.Reason = reason;
            probe.ExpiresAt = Time.time + EntryCorrectionProbeCacheSeconds;
            EntryProbes[drone.entityId] = probe;
            return found;
        }

        private static bool FindEntryCorrectionPoint(
            EntityDrone drone,
            EntityPlayer owner,
            EntityAlive target,
            DroneWeapons.Weapon weapon,
            out Vector3 point,
            out string reason)
        {
            // The target must be within weapon range of the drone's current position before any
            // candidate is tried.
            point = Vector3.zero;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
            {
                reason = "world-unavailable";
                return false;
            }
            if (!DTIODroneGunRuntime.IsTargetWithinWeaponRange(drone, weapon, target))
            {
                reason = "target-out-of-range";
                return false;
            }

            Vector3 targetPoint = target.getChestPosition();
            Vector3 forward = targetPoint - drone.position;
            forward.y = 0f;
            if (forward.sqrMagnitude <= 0.01f)
            {
                forward = Vector3.forward;
            }
            forward.Normalize();
            // (z, 0, −x) turns the horizontal forward vector a quarter turn to the drone's right;
            // for example, forward (0,0,1) gives right (1,0,0).
            Vector3 right = new Vector3(forward.z, 0f, -forward.x);
            // The muzzle's offset from the drone body is added to each candidate, so the corridor
            // is tested from where the gun would be after the hop.
            Vector3 muzzleOffset = DTIODroneGunRuntime
                .ResolveGunMuzzle(drone, weapon.WeaponJoint, target)
                .WorldPosition - drone.position;
            float leashSq = EntryCorrectionOwnerLeash * EntryCorrectionOwnerLeash;
            float rangeSq = Mathf.Max(0.1f, weapon.Range) * Mathf.Max(0.1f, weapon.Range);
            int tested = 0;
            for (int index = 0; index < EntryCorrectionOffsets.Length; index++)
            {
                Vector3 offset = EntryCorrectionOffsets[index];
                Vector3 candidate = drone.position + right * offset.x + Vector3.up * offset.y + forward * offset.z;
                // A candidate is skipped if it lies more than 2.5 from the drone, more than 14
                // from the owner, or beyond weapon range (floored at 0.1) of the chest.
                if ((candidate - drone.position).sqrMagnitude >
                        EntryCorrectionMaximumDistance * EntryCorrectionMaximumDistance ||
                    (candidate - owner.position).sqrMagnitude > leashSq ||
                    (targetPoint - candidate).sqrMagnitude > rangeSq)
                {
                    continue;
                }
                if (!DTIODroneWeakEntryRadarRuntime.IsMovementSegmentClear(world, drone.position, candidate))
                {
                    continue;
                }

                // Counts only candidates that passed every filter and had a corridor evaluated.
                tested++;
                DTIODroneFireCorridorResult corridor;
                // The return value is ignored; only a resulting state of Clear accepts the
                // candidate.
                DTIODroneFireCorridorRuntime.TryEvaluateFromOrigin(
                    drone,
                    weapon,
                    target,
                    candidate + muzzleOffset,
                    targetPoint,
                    out corridor);
                if (corridor.State == DTIODroneFireCorridorState.Clear)
                {
                    point = candidate;
                    reason = "entry-correction-found candidate=" + index + " point=" + candidate;
                    return true;
                }
            }

            reason = "entry-correction-exhausted tested=" + tested;
            return false;
        }

        // ---------------------------------------------------------------
        // Route stepping
        // ---------------------------------------------------------------

        private static DTIONavigationExecutionState StepAlongProof(
            Session session,
            EntityDrone drone,
            EntityPlayer owner,
            DTIONavigationTaskKind taskKind,
            int subjectId,
            float speed,
            float arrivalDistance,
            Vector3 facePoint,
            out string reason)
        {
            // The session must already hold a proof, because callers run AdoptProof first. Arrival
            // is judged against the proof's GoalWorld, not its last point.
            DTIOAirspaceRouteProof proof = session.Proof;
            if ((drone.position - proof.GoalWorld).sqrMagnitude <= arrivalDistance * arrivalDistance)
            {
                HoldStation(drone, facePoint);
                session.ResetProgress();
                reason = "route-arrived proof=" + proof.RouteProofId;
                return DTIONavigationExecutionState.Arrived;
            }

            // Skips every waypoint already within 0.42, but never past the last point, and each
            // skip restarts the stall clock. For example, a drone sitting on points 1 and 2 of a
            // five-point proof moves straight to index 3.
            while (session.WaypointIndex < proof.PointCount - 1 &&
                   (drone.position - proof.GetPoint(session.WaypointIndex)).sqrMagnitude <=
                   WaypointArrivalDistance * WaypointArrivalDistance)
            {
                session.WaypointIndex++;
                session.ResetProgress();
            }

            Vector3 targetWaypoint = proof.GetPoint(session.WaypointIndex);
            // The goal is recorded for diagnostics, but progress below is measured to the current
            // waypoint.
            session.CurrentGoal = proof.GoalWorld;
            session.HasDirectGoal = false;
            TrackProgress(session, Vector3.Distance(drone.position, targetWaypoint));
            if (Time.time - session.LastProgressAt > NoDisplacementSeconds)
            {
                HoldStation(drone, facePoint);
                session.ResetProgress();
                reason = "route-no-displacement waypoint=" + session.WaypointIndex +
                    " proof=" + proof.RouteProofId;
                return DTIONavigationExecutionState.Blocked;
            }

            World world = GameManager.Instance.World;
            if (session.TraversalProvider == null)
            {
                session.TraversalProvider = CreateTraversalProvider(world, owner);
            }

            bool conditionalDoor;
            Vector3i conditionalDoorPosition;
            ResolveConditionalPortal(owner, proof, session.WaypointIndex, out conditionalDoor, out conditionalDoorPosition);
            Vector3 waypoint;
            Vector3i doorDestinationBlock;
            string doorReason;
            // The handler gets the conditional-door flag for the segment being flown, and may
            // return an adjusted waypoint.
            DTIODoorTraversalExecutionState doorState = DTIODroneDoorTraversalRuntime.TryHandleUpcomingDoor(
                drone,
                owner,
                taskKind,
                subjectId,
                session.TraversalProvider,
                drone.position,
                targetWaypoint,
                conditionalDoor,
                conditionalDoorPosition,
                out waypoint,
                out doorDestinationBlock,
                out doorReason);
            DTIONavigationExecutionState doorStep;
            // Opening or waiting doors make the drone face the waypoint, while a blocked door
            // makes it face the route's face point.
            if (TryApplyDoorStep(session, drone, doorState, doorReason, waypoint, waypoint, facePoint, speed, "route-door-", out doorStep, out reason))
            {
                return doorStep;
            }

            StepToward(session, drone, waypoint, facePoint, speed);
            reason = "route-moving waypoint=" + session.WaypointIndex + "/" + proof.PointCount +
                " proof=" + proof.RouteProofId +
                (doorState == DTIODoorTraversalExecutionState.Traversing ? " door=" + doorReason : string.Empty);
            return DTIONavigationExecutionState.Moving;
        }

        private static void ResolveConditionalPortal(
            EntityPlayer owner,
            DTIOAirspaceRouteProof proof,
            int waypointIndex,
            out bool conditionalDoor,
            out Vector3i doorPosition)
        {
            // Reports a door only for a ConditionalPortal segment with a valid portal id, and only
            // when the owner's airspace view is current for the proof's topology revision.
            conditionalDoor = false;
            doorPosition = Vector3i.zero;
            // Segment i ends at point i + 1; the waypoint being flown to is the
            // end of segment waypointIndex - 1.
            int segmentIndex = waypointIndex - 1;
            if (segmentIndex < 0 || segmentIndex >= proof.SegmentCount)
            {
                return;
            }

            DTIOAirspaceRouteSegment segment = proof.GetSegment(segmentIndex);
            if (segment.Kind != DTIOAirspaceRouteSegmentKind.ConditionalPortal || segment.PortalId < 0)
            {
                return;
            }

            DTIOAirspaceOwnerView view;
            DTIOAirspaceBuildState buildState;
            string diagnostics;
            if (!DTIOAirspaceRuntime.TryGetOwnerView(owner, out view, out buildState, out diagnostics) ||
                view == null ||
                view.Snapshot == null ||
                view.TopologyRevision != proof.TopologyRevision)
            {
                return;
            }

            // The door position is returned whenever the portal exists; the flag is true only when
            // the portal is ConditionalOpen.
            DTIOAirspacePortalDescriptor portal = view.Snapshot.GetPortal(segment.PortalId);
            if (portal == null)
            {
                return;
            }

            conditionalDoor = view.GetPortalState(segment.PortalId) == DTIOAirspacePortalState.ConditionalOpen;
            doorPosition = portal.DoorPosition;
        }

        private static void AdoptProof(Session session, DTIOAirspaceRouteProof proof)
        {
            // The same proof id keeps the current waypoint and progress.
            if (session.Proof != null && session.Proof.RouteProofId == proof.RouteProofId)
            {
                return;
            }

            session.Proof = proof;
            // A new proof starts at point 1 when it has more than one point; a one-point proof
            // starts at 0.
            session.WaypointIndex = proof.PointCount > 1 ? 1 : 0;
            session.ResetProgress();
        }

        private static void TrackProgress(Session session, float distance)
        {
            // For example, with a best distance of 5.0, a reading of 4.97 is not progress but 4.9
            // is.
            if (distance + ProgressEpsilon < session.BestDistance)
            {
                session.BestDistance = distance;
                session.LastProgressAt = Time.time;
            }
        }

        // ---------------------------------------------------------------
        // Motion
        // ---------------------------------------------------------------

        private static Vector3 NextStep(Vector3 from, Vector3 to, float speed)
        {
            // The frame time is clamped to [0.05, 0.25] and the speed floored at 1. MoveTowards
            // never overshoots; for example, speed 6 at a 0.016 s frame moves 6 × 0.05 = 0.3.
            float deltaTime = Mathf.Clamp(Mathf.Max(Time.deltaTime, 0.05f), 0.05f, 0.25f);
            return Vector3.MoveTowards(from, to, Mathf.Max(MinimumSpeed, speed) * deltaTime);
        }

        private static void StepToward(Session session, EntityDrone drone, Vector3 destination, Vector3 facePoint, float speed)
        {
            // Each step opens a new 0.35 s ghost-motion window on the session.
            MoveGhost(drone, NextStep(drone.position, destination, speed), facePoint, speed);
            session.GhostMotionUntil = Time.time + GhostMotionHoldSeconds;
        }

        // A door on the way: hold while it opens (or stay put when it is shut to the owner), or pass a door
        // that timed out. False when the door leaves the step to go on as planned.
        private static bool TryApplyDoorStep(Session session, EntityDrone drone, DTIODoorTraversalExecutionState doorState, string doorReason,
            Vector3 waypoint, Vector3 pendingFacePoint, Vector3 blockedFacePoint, float speed, string reasonPrefix,
            out DTIONavigationExecutionState state, out string reason)
        {
            if (doorState == DTIODoorTraversalExecutionState.Opening ||
                doorState == DTIODoorTraversalExecutionState.Waiting)
            {
                HoldStation(drone, pendingFacePoint);
                session.ResetProgress();
                // The lower-cased door state is inserted, for example "route-door-opening:…".
                reason = reasonPrefix + doorState.ToString().ToLowerInvariant() + ":" + doorReason;
                state = DTIONavigationExecutionState.Pending;
                return true;
            }
            if (doorState == DTIODoorTraversalExecutionState.Blocked)
            {
                HoldStation(drone, blockedFacePoint);
                reason = "direct-door-fail-closed:" + doorReason;
                state = DTIONavigationExecutionState.Blocked;
                return true;
            }
            if (doorState == DTIODoorTraversalExecutionState.Bypassing)
            {
                // A timed-out door is passed by placing the drone directly at the handler's
                // waypoint and then releasing the door action.
                PlaceAt(session, drone, waypoint, speed);
                DTIODroneDoorTraversalRuntime.Release(drone, "door-timeout-bypass-complete");
                session.ResetProgress();
                reason = reasonPrefix + "bypass:" + doorReason;
                state = DTIONavigationExecutionState.Moving;
                return true;
            }
            // Returning false leaves reason null; each caller overwrites it.
            state = DTIONavigationExecutionState.Moving;
            reason = null;
            return false;
        }

        private static void PlaceAt(Session session, EntityDrone drone, Vector3 position, float speed)
        {
            // Puts the drone in the same noclip state as MoveGhost, but does not rotate it.
            drone.transitionState = EntityDrone.State.MovingToPosition;
            drone.setNoClip(true);
            drone.clearCurrentPath();
            drone.currentSpeedFlying = speed;
            drone.motion = Vector3.zero;
            drone.SetPosition(position);
            session.GhostMotionUntil = Time.time + GhostMotionHoldSeconds;
        }

        private static void MoveGhost(EntityDrone drone, Vector3 nextPosition, Vector3 facePoint, float speed)
        {
            // The drone faces the face point; if that point sits on the drone, it faces the
            // direction of travel instead. Physics motion is zeroed and the position is set
            // outright, so each step is a noclip placement.
            Vector3 facing = facePoint - drone.position;
            if (facing.sqrMagnitude <= 0.001f)
            {
                facing = nextPosition - drone.position;
            }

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
        }

        private static void HoldStation(EntityDrone drone, Vector3 facePoint)
        {
            // Stops the drone and turns it toward the face point, leaving noclip and transition
            // state as they are.
            drone.motion = Vector3.zero;
            drone.clearCurrentPath();
            Vector3 facing = facePoint - drone.position;
            if (facing.sqrMagnitude > 0.001f)
            {
                drone.RotateTo(facing.normalized);
            }
        }

        // ---------------------------------------------------------------
        // Sessions
        // ---------------------------------------------------------------

        private static bool IsExecutable(EntityDrone drone)
        {
            // Execution runs only on the server, for a live drone that is not unloading, with a
            // world present.
            if (drone == null || drone.IsDead() || drone.IsMarkedForUnload())
            {
                return false;
            }

            ConnectionManager connection = ConnectionManager.Instance;
            return connection != null && connection.IsServer &&
                GameManager.Instance != null && GameManager.Instance.World != null;
        }

        private static Session EnsureSession(EntityDrone drone, EntityPlayer owner, SessionKind kind, int subjectId)
        {
            Session session;
            // A match needs the same kind, subject and owner; only a match refreshes
            // LastExecutedAt, and a new session sets it in its constructor.
            if (Sessions.TryGetValue(drone.entityId, out session) &&
                session != null &&
                session.Kind == kind &&
                session.SubjectId == subjectId &&
                session.OwnerEntityId == owner.entityId)
            {
                session.LastExecutedAt = Time.time;
                return session;
            }

            // The replaced session's lease is released under the owner that matches its kind;
            // motion, the door action and the radar plan are left alone here.
            if (session != null)
            {
                DTIODroneBehaviorCoordinator.ReleaseMotionLease(
                    drone,
                    session.Kind == SessionKind.Follow
                        ? DTIODroneBehaviorOwner.OrderRecovery
                        : DTIODroneBehaviorOwner.Combat,
                    "pursuit-session-replaced");
            }

            // Every new session gets a fresh generation, so a lease held by a replaced session can
            // be told apart.
            session = new Session(drone.entityId, owner.entityId, kind, subjectId, ++nextGeneration);
            Sessions[drone.entityId] = session;
            // Throttled per drone and kind, to at most one line a second.
            LogThrottled("session-started", drone.entityId + ":" + kind,
                "drone=" + drone.entityId + " owner=" + owner.entityId +
                " kind=" + kind + " subject=" + subjectId + " generation=" + session.Generation, 1f);
            return session;
        }

        private static DTIOPlayerNavigationTraversalProvider CreateTraversalProvider(World world, EntityPlayer owner)
        {
            // Anchored at the owner's position offset by Origin.position, within the default
            // topology radius, and scoped to the owner's resolved user id.
            return new DTIOPlayerNavigationTraversalProvider(
                world,
                owner.position - Origin.position,
                Origin.position,
                DTIOAirspaceBudget.DefaultTopologyRadius,
                DTIOPlayerNavigationCore.ResolveOwnerUserId(owner, world),
                null);
        }

        private static void AppendPoint(List<Vector3> output, Vector3 point)
        {
            // A point within 0.1 of the last appended point is dropped, so the polyline never
            // repeats a position.
            if (output.Count == 0 || (output[output.Count - 1] - point).sqrMagnitude > 0.01f)
            {
                output.Add(point);
            }
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // The direct follower's ghost sessions step at their own 30 Hz cadence from the same tick.
            DTIODroneDirectFollowRuntime.StepContinuousSessions(GameManager.Instance != null ? GameManager.Instance.World : null);
            // Pruning runs at most once a second, and only when there is something to prune; the
            // direct follower above still steps every tick.
            if (Time.time < nextPruneAt || (Sessions.Count == 0 && EntryCorrections.Count == 0))
            {
                return;
            }
            nextPruneAt = Time.time + PruneIntervalSeconds;

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            StaleDroneIds.Clear();
            // A session is stale if its value is null, its drone is missing or dead, or it has not
            // run for more than 5 s.
            foreach (KeyValuePair<int, Session> pair in Sessions)
            {
                EntityDrone drone = world != null ? world.GetEntity(pair.Key) as EntityDrone : null;
                if (pair.Value == null || drone == null || drone.IsDead() ||
                    Time.time - pair.Value.LastExecutedAt > SessionIdleSeconds)
                {
                    StaleDroneIds.Add(pair.Key);
                }
            }
            for (int index = 0; index < StaleDroneIds.Count; index++)
            {
                int droneId = StaleDroneIds[index];
                Session session = Sessions[droneId];
                Sessions.Remove(droneId);
                EntityDrone drone = world != null ? world.GetEntity(droneId) as EntityDrone : null;
                // The lease is released only when the drone still exists; motion, the door action
                // and the radar plan are not touched here.
                if (drone != null && session != null)
                {
                    DTIODroneBehaviorCoordinator.ReleaseMotionLease(
                        drone,
                        session.Kind == SessionKind.Follow
                            ? DTIODroneBehaviorOwner.OrderRecovery
                            : DTIODroneBehaviorOwner.Combat,
                        "pursuit-session-idle");
                }
            }

            StaleDroneIds.Clear();
            // Expired corrections are removed together with their probes; a probe whose drone has
            // no correction is not pruned here.
            foreach (KeyValuePair<int, EntryCorrection> pair in EntryCorrections)
            {
                if (pair.Value == null || Time.time >= pair.Value.ExpiresAt)
                {
                    StaleDroneIds.Add(pair.Key);
                }
            }
            for (int index = 0; index < StaleDroneIds.Count; index++)
            {
                EntryCorrections.Remove(StaleDroneIds[index]);
                EntryProbes.Remove(StaleDroneIds[index]);
            }
        }

        private static void LogThrottled(string phase, string key, string message, float repeatSeconds)
        {
            // Lines with the same phase and key are suppressed until repeatSeconds have passed
            // since the last one written.
            string throttleKey = phase + ":" + key;
            float nextAt;
            if (NextLogAt.TryGetValue(throttleKey, out nextAt) && Time.time < nextAt)
            {
                return;
            }
            NextLogAt[throttleKey] = Time.time + repeatSeconds;
            DTIOLog.Fleet(phase, "session=" + EvidenceSession + " " + message);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            // Shutdown discards all executor state through Clear.
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            // Game shutdown discards state the same way as world shutdown.
            Clear();
        }
    }
}
