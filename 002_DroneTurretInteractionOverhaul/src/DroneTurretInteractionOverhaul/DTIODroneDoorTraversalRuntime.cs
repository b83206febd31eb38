/*
 * Runs a per-drone state machine on every call to TryHandleUpcomingDoor. The drone approaches,
 * opens the door, waits for the swing, traverses, and bypasses the door after a timeout. Sessions
 * are keyed by drone entity id and removed lazily by GetLiveSession when not updated for 1.5
 * seconds. The finders and TryHandleUpcomingDoor share one closed-door scan that samples the
 * segment every 0.2 m into a static buffer, which each scan overwrites. Door resolution, open
 * checks and passage tests go through DTIODoorTraversalAuthority, and lock rights are checked
 * against the owner's user id.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Carries a drone through the doors on its route. It finds the closed doors that a
    /// segment crosses, tells the owner-openable ones from the others (the traversal
    /// provider of the owner's route decides), opens an openable door when the drone is
    /// within reach, waits for its leaf to swing, lets the drone traverse the portal, and
    /// moves the drone past a door that it was allowed to open but that never opened.
    /// One door session is kept per drone; the fleet capture and the combat policy read it.
    /// </summary>
    internal static class DTIODroneDoorTraversalRuntime
    {
        internal const string EvidenceSession = "DTIO-DOOR-TRAVERSAL-1.2.6.4";

        /// <summary>
        /// Step between samples along a segment; smaller steps find doors more reliably at the cost
        /// of more block reads.
        /// </summary>
        private const float SegmentSampleSpacing = 0.2f;
        /// <summary>
        /// A door must be at most this far along the segment before an open request is made; it is
        /// also the passage padding for conditional doors.
        /// </summary>
        private const float DoorInteractionReach = 2.4f;
        /// <summary>
        /// While approaching, the drone holds this far short of the door.
        /// </summary>
        private const float ApproachStandOff = 1.1f;
        /// <summary>
        /// After an open request, the drone keeps waiting this long even if the door already reads
        /// open.
        /// </summary>
        private const float DoorSwingSettleSeconds = 0.45f;
        /// <summary>
        /// Minimum time between repeated open requests.
        /// </summary>
        private const float DoorReopenIntervalSeconds = 1.25f;
        /// <summary>
        /// Measured from the first open request; after it, the drone bypasses the door.
        /// </summary>
        private const float DoorOpenTimeoutSeconds = 4.0f;
        /// <summary>
        /// Upper limit on open requests within one session.
        /// </summary>
        private const int MaximumOpenRequests = 3;
        /// <summary>
        /// How far beyond the door the bypass point lies.
        /// </summary>
        private const float BypassDepth = 0.9f;
        /// <summary>
        /// The segment must reach at least this far past the door for the bypass point to stay on
        /// the segment.
        /// </summary>
        private const float MinimumBypassClearance = 0.6f;
        /// <summary>
        /// Padding for the "drone is inside the door passage" test while traversing.
        /// </summary>
        private const float PassagePadding = 0.6f;
        /// <summary>
        /// A session not updated for longer than this is discarded by GetLiveSession.
        /// </summary>
        private const float SessionStaleSeconds = 1.5f;
        /// <summary>
        /// Distance past the door centre at which the interior endpoint is placed.
        /// </summary>
        private const float InteriorEndpointDepth = 1.1f;
        /// <summary>
        /// Together with the maximum lift, clamps the door centre height to between 0.45 and 1.55
        /// above the door's base block.
        /// </summary>
        private const float DoorPassageMinimumLift = 0.45f;
        private const float DoorPassageMaximumLift = 1.55f;

        /// <summary>
        /// State of one drone's dealings with one door; a new session is made whenever the task,
        /// subject or door changes.
        /// </summary>
        private sealed class DoorSession
        {
            internal readonly int DroneEntityId;
            internal readonly DTIONavigationTaskKind TaskKind;
            internal readonly int SubjectId;
            internal readonly Vector3i DoorPosition;
            internal readonly float StartedAt;
            internal DTIODoorTraversalExecutionState Phase;
            /// <summary>
            /// The timeout runs from FirstOpenRequestedAt; the reopen interval and swing wait run
            /// from OpenRequestedAt.
            /// </summary>
            internal float FirstOpenRequestedAt;
            internal float OpenRequestedAt;
            internal int OpenRequests;
            internal float LastUpdatedAt;

            internal DoorSession(
                int droneEntityId,
                DTIONavigationTaskKind taskKind,
                int subjectId,
                Vector3i doorPosition,
                float now)
            {
                DroneEntityId = droneEntityId;
                TaskKind = taskKind;
                SubjectId = subjectId;
                DoorPosition = doorPosition;
                StartedAt = now;
                Phase = DTIODoorTraversalExecutionState.Approaching;
                FirstOpenRequestedAt = 0f;
                OpenRequestedAt = 0f;
                OpenRequests = 0;
                LastUpdatedAt = now;
            }
        }

        /// <summary>
        /// At most one session per drone, keyed by entity id.
        /// </summary>
        private static readonly Dictionary<int, DoorSession> Sessions = new Dictionary<int, DoorSession>();
        /// <summary>
        /// Next allowed log time per throttle key; emptied only by Clear.
        /// </summary>
        private static readonly Dictionary<string, float> NextEvidenceAt = new Dictionary<string, float>();
        /// <summary>
        /// Shared scan output; each CollectClosedDoors call clears and refills it.
        /// </summary>
        private static readonly List<DTIODoorTraversalHandle> ClosedDoorBuffer = new List<DTIODoorTraversalHandle>(4);
        private static bool registered;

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

        /// <summary>Steps the door on the segment from the drone to its next waypoint.</summary>
        internal static DTIODoorTraversalExecutionState TryHandleUpcomingDoor(
            EntityDrone drone,
            EntityPlayer owner,
            DTIONavigationTaskKind taskKind,
            int subjectId,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 dronePosition,
            Vector3 targetWaypoint,
            bool hasConditionalDoor,
            Vector3i conditionalDoorPosition,
            out Vector3 waypoint,
            out Vector3i doorDestinationBlock,
            out string reason)
        {
            // By default the waypoint is unchanged and the result is Clear.
            waypoint = targetWaypoint;
            doorDestinationBlock = Vector3i.zero;
            reason = "door-clear";
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            // A missing drone, owner or world yields Clear, not Blocked.
            if (drone == null || owner == null || world == null)
            {
                reason = "door-invalid-context";
                return DTIODoorTraversalExecutionState.Clear;
            }

            float now = Time.time;
            // Reading the session also drops it if it has gone stale.
            DoorSession session = GetLiveSession(drone.entityId, now);
            // A session held for another task or subject is released, so the steps below start
            // fresh.
            if (session != null && (session.TaskKind != taskKind || session.SubjectId != subjectId))
            {
                Release(drone, "door-task-changed");
                session = null;
            }

            DTIODoorTraversalHandle door;
            // The geometric scan comes first; the conditional door is used only when the segment
            // shows no closed door, and only while the drone is within reach of its passage.
            bool closedDoorAhead = TryFindClosedDoorOnSegment(world, dronePosition, targetWaypoint, out door);
            if (!closedDoorAhead && hasConditionalDoor)
            {
                closedDoorAhead = TryResolveClosedConditionalDoor(
                    world,
                    conditionalDoorPosition,
                    dronePosition,
                    out door);
            }

            // No closed door ahead: an existing session either keeps waiting for the swing,
            // reports traversal, or is released, in that order.
            if (!closedDoorAhead)
            {
                if (session != null)
                {
                    // Example: open requested at 10.0 and the door reads open at 10.3; 0.3 < 0.45,
                    // so the drone still waits.
                    if ((session.Phase == DTIODoorTraversalExecutionState.Opening
                            || session.Phase == DTIODoorTraversalExecutionState.Waiting)
                        && now - session.OpenRequestedAt < DoorSwingSettleSeconds)
                    {
                        session.Phase = DTIODoorTraversalExecutionState.Waiting;
                        session.LastUpdatedAt = now;
                        reason = "door-waiting-swing block=" + session.DoorPosition
                            + " elapsed=" + Format(now - session.OpenRequestedAt);
                        return DTIODoorTraversalExecutionState.Waiting;
                    }

                    // While the door is open and the drone is in its passage, or its segment still
                    // crosses the door, the session stays alive.
                    if (IsTraversalInProgress(world, session.DoorPosition, dronePosition, targetWaypoint))
                    {
                        if (session.Phase != DTIODoorTraversalExecutionState.Traversing)
                        {
                            Log("traversing", Describe(drone, session) + " position=" + dronePosition);
                        }

                        session.Phase = DTIODoorTraversalExecutionState.Traversing;
                        session.LastUpdatedAt = now;
                        doorDestinationBlock = session.DoorPosition;
                        reason = "door-traversing block=" + session.DoorPosition;
                        return DTIODoorTraversalExecutionState.Traversing;
                    }

                    // Reached when the door is open and the drone is neither in the passage nor
                    // about to cross it.
                    Release(drone, "door-traversal-complete");
                }

                // An open conditional door being crossed reports Traversing without creating a
                // session.
                if (hasConditionalDoor
                    && IsTraversalInProgress(world, conditionalDoorPosition, dronePosition, targetWaypoint))
                {
                    doorDestinationBlock = conditionalDoorPosition;
                    reason = "door-conditional-open block=" + conditionalDoorPosition;
                    return DTIODoorTraversalExecutionState.Traversing;
                }

                return DTIODoorTraversalExecutionState.Clear;
            }

            // A null provider means no door is authorized, so the drone is blocked.
            bool authorized = traversalProvider != null
                && traversalProvider.IsAuthorizedDoorBlock(door.Position, door.BlockValue);
            if (!authorized)
            {
                if (session != null)
                {
                    // Any held session is dropped, even one for a different door.
                    Release(drone, "door-unauthorized");
                }

                reason = "door-unauthorized block=" + door.Position
                    + " blockName=" + GetBlockName(door.BlockValue)
                    + " distance=" + Format(door.DistanceAlongSegment);
                // Logged at most once every 1.5 seconds per drone and door.
                LogThrottled("unauthorized", drone.entityId + ":" + door.Position,
                    "drone=" + drone.entityId + " task=" + taskKind + " subject=" + subjectId + " " + reason, 1.5f);
                return DTIODoorTraversalExecutionState.Blocked;
            }

            // A new session starts when there is none or when the nearest closed door differs from
            // the session's door.
            if (session == null || session.DoorPosition != door.Position)
            {
                if (session != null)
                {
                    Release(drone, "door-switched");
                }

                session = new DoorSession(drone.entityId, taskKind, subjectId, door.Position, now);
                Sessions[drone.entityId] = session;
                Log("session-start", Describe(drone, session)
                    + " blockName=" + GetBlockName(door.BlockValue)
                    + " distance=" + Format(door.DistanceAlongSegment));
            }

            session.LastUpdatedAt = now;
            // The direction is the segment's direction, or, for a near-zero segment, the way from
            // the drone to the door centre, or forward if that is also near zero.
            Vector3 segment = targetWaypoint - dronePosition;
            float segmentLength = segment.magnitude;
            Vector3 direction = segmentLength > 0.001f
                ? segment / segmentLength
                : DoorCenter(door.Position, dronePosition.y) - dronePosition;
            if (segmentLength <= 0.001f)
            {
                direction = direction.sqrMagnitude > 0.0001f ? direction.normalized : Vector3.forward;
            }

            // Example: requests at 0, 1.25 and 2.5 use up the three allowed; once more than 4.0 s
            // have passed since the first, the drone bypasses instead of waiting.
            if (session.OpenRequests > 0 && now - session.FirstOpenRequestedAt > DoorOpenTimeoutSeconds)
            {
                // The owner may open this door, but its leaf never swung open: pass it.
                waypoint = ResolveBypassPoint(
                    world,
                    dronePosition,
                    targetWaypoint,
                    direction,
                    segmentLength,
                    door.DistanceAlongSegment);
                session.Phase = DTIODoorTraversalExecutionState.Bypassing;
                reason = "door-timeout-bypass block=" + door.Position
                    + " waited=" + Format(now - session.FirstOpenRequestedAt)
                    + " requests=" + session.OpenRequests
                    + " destination=" + waypoint;
                Log("bypass", Describe(drone, session) + " " + reason);
                return DTIODoorTraversalExecutionState.Bypassing;
            }

            // Example: a door 3.0 along the segment is out of reach, so the drone holds at 3.0 -
            // 1.1 = 1.9 along its direction; the hold distance never drops below 0.
            if (door.DistanceAlongSegment > DoorInteractionReach)
            {
                session.Phase = DTIODoorTraversalExecutionState.Approaching;
                float holdDistance = Mathf.Max(0f, door.DistanceAlongSegment - ApproachStandOff);
                waypoint = dronePosition + direction * holdDistance;
                reason = "door-approaching block=" + door.Position
                    + " distance=" + Format(door.DistanceAlongSegment);
                return DTIODoorTraversalExecutionState.Approaching;
            }

            // An open is due on the first request, or when fewer than three have been made and
            // 1.25 s have passed since the last.
            bool openDue = session.OpenRequests == 0
                || (session.OpenRequests < MaximumOpenRequests
                    && now - session.OpenRequestedAt >= DoorReopenIntervalSeconds);
            if (openDue)
            {
                string openDiagnostics;
                // A refused open ends the session; a door that is already open counts as a
                // successful request.
                if (!TryRequestDoorOpen(world, owner, door, out openDiagnostics))
                {
                    reason = "door-open-rejected block=" + door.Position + " " + openDiagnostics;
                    Log("open-rejected", Describe(drone, session) + " " + openDiagnostics);
                    Release(drone, "door-open-rejected");
                    return DTIODoorTraversalExecutionState.Blocked;
                }

                if (session.OpenRequests == 0)
                {
                    session.FirstOpenRequestedAt = now;
                }

                session.OpenRequests++;
                session.OpenRequestedAt = now;
                session.Phase = DTIODoorTraversalExecutionState.Opening;
                reason = "door-opening block=" + door.Position + " request=" + session.OpenRequests;
                Log("opening", Describe(drone, session) + " " + openDiagnostics);
                return DTIODoorTraversalExecutionState.Opening;
            }

            // Between requests the drone waits; the elapsed time is reported from the first
            // request.
            session.Phase = DTIODoorTraversalExecutionState.Waiting;
            reason = "door-waiting-open block=" + door.Position
                + " elapsed=" + Format(now - session.FirstOpenRequestedAt);
            return DTIODoorTraversalExecutionState.Waiting;
        }

        /// <summary>Finds the first closed door, owner-openable or not, that the segment crosses.</summary>
        internal static bool TryFindClosedDoorOnSegment(
            World world,
            Vector3 startWorld,
            Vector3 endWorld,
            out DTIODoorTraversalHandle door)
        {
            door = default(DTIODoorTraversalHandle);
            if (!CollectClosedDoors(world, startWorld, endWorld, ClosedDoorBuffer))
            {
                return false;
            }

            // Samples run from start to end, so the first buffered door is the nearest one along
            // the segment.
            door = ClosedDoorBuffer[0];
            return true;
        }

        /// <summary>
        /// True when the first closed door on the segment is one the owner may open and no
        /// door that the owner may not open stands before it.
        /// </summary>
        internal static bool TryFindClosedAuthorizedDoor(
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld,
            Vector3 endWorld,
            out DTIODoorTraversalHandle door)
        {
            door = default(DTIODoorTraversalHandle);
            if (traversalProvider == null || !CollectClosedDoors(world, startWorld, endWorld, ClosedDoorBuffer))
            {
                return false;
            }

            // Only the nearest closed door is checked, so an authorized door behind an
            // unauthorized one is not returned.
            DTIODoorTraversalHandle first = ClosedDoorBuffer[0];
            if (!traversalProvider.IsAuthorizedDoorBlock(first.Position, first.BlockValue))
            {
                return false;
            }

            door = first;
            return true;
        }

        /// <summary>Finds the first closed door on the segment that the owner may not open.</summary>
        internal static bool TryFindBlockingUnauthorizedDoor(
            World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld,
            Vector3 endWorld,
            out Vector3i doorPosition,
            out string doorBlockName)
        {
            doorPosition = Vector3i.zero;
            doorBlockName = string.Empty;
            if (!CollectClosedDoors(world, startWorld, endWorld, ClosedDoorBuffer))
            {
                return false;
            }

            for (int i = 0; i < ClosedDoorBuffer.Count; i++)
            {
                DTIODoorTraversalHandle candidate = ClosedDoorBuffer[i];
                // With a null provider every closed door counts as unauthorized, and the nearest
                // is returned.
                if (traversalProvider != null
                    && traversalProvider.IsAuthorizedDoorBlock(candidate.Position, candidate.BlockValue))
                {
                    continue;
                }

                doorPosition = candidate.Position;
                doorBlockName = GetBlockName(candidate.BlockValue);
                return true;
            }

            return false;
        }

        /// <summary>
        /// From the live state of an open door, computes the point just inside it, on the far
        /// side from the exterior point along the passage direction.
        /// </summary>
        internal static bool TryComputeOpenDoorInteriorEndpoint(
            World world,
            Vector3i doorPosition,
            Vector3 exteriorPoint,
            Vector3 passageDirection,
            out Vector3i resolvedDoorPosition,
            out Vector3 interiorPoint,
            out string reason)
        {
            resolvedDoorPosition = doorPosition;
            interiorPoint = Vector3.zero;
            reason = "door-interior-invalid-context";
            if (world == null)
            {
                return false;
            }

            BlockValue resolvedValue;
            if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world,
                    doorPosition,
                    world.GetBlock(doorPosition),
                    out resolvedDoorPosition,
                    out resolvedValue))
            {
                reason = "door-interior-door-unresolved block=" + doorPosition;
                return false;
            }

            if (!DTIODoorTraversalAuthority.IsDoorOpen(world, resolvedDoorPosition, resolvedValue))
            {
                reason = "door-interior-door-closed block=" + resolvedDoorPosition;
                return false;
            }

            // The door centre is taken at the exterior point's height, clamped into the passage,
            // and every direction is flattened to the horizontal.
            Vector3 doorCenter = DoorCenter(resolvedDoorPosition, exteriorPoint.y);
            Vector3 inward = doorCenter - exteriorPoint;
            inward.y = 0f;
            Vector3 direction = new Vector3(passageDirection.x, 0f, passageDirection.z);
            if (direction.sqrMagnitude < 0.0001f)
            {
                direction = inward;
            }

            if (direction.sqrMagnitude < 0.0001f)
            {
                reason = "door-interior-direction-unresolved block=" + resolvedDoorPosition;
                return false;
            }

            direction.Normalize();
            // Example: exterior at x - 1 of the door centre with passage direction (-1, 0, 0): the
            // dot with inward is negative, so the direction flips to +x and the endpoint is the
            // centre plus 1.1 on x.
            if (inward.sqrMagnitude > 0.0001f && Vector3.Dot(direction, inward) < 0f)
            {
                direction = -direction;
            }

            interiorPoint = doorCenter + direction * InteriorEndpointDepth;
            reason = "door-interior-endpoint block=" + resolvedDoorPosition
                + " depth=" + Format(InteriorEndpointDepth)
                + " blockName=" + GetBlockName(resolvedValue);
            return true;
        }

        internal static bool HasActiveCombatDoorAction(EntityDrone drone)
        {
            // -1 matches a door action held for any target.
            return HasActiveCombatDoorAction(drone, -1);
        }

        /// <summary>True while a combat or raid route holds a door action for this drone (and target, if given).</summary>
        internal static bool HasActiveCombatDoorAction(EntityDrone drone, int targetEntityId)
        {
            if (drone == null)
            {
                return false;
            }

            DoorSession session = GetLiveSession(drone.entityId, Time.time);
            // Any task other than fixed container looting and following the owner counts as
            // combat.
            return session != null
                && IsCombatTask(session.TaskKind)
                && IsActivePhase(session.Phase)
                && (targetEntityId < 0 || session.SubjectId == targetEntityId);
        }

        internal static void PopulateCaptureAuthority(EntityDrone drone, DTIOFleetDroneSnapshot snapshot)
        {
            if (snapshot == null)
            {
                return;
            }

            // Left empty when there is no drone or no live session in an active phase.
            snapshot.DoorActionPhase = string.Empty;
            if (drone == null)
            {
                return;
            }

            DoorSession session = GetLiveSession(drone.entityId, Time.time);
            if (session != null && IsActivePhase(session.Phase))
            {
                snapshot.DoorActionPhase = session.Phase.ToString();
            }
        }

        /// <summary>
        /// Removes the drone's session and logs the release only when a non-null session was
        /// stored.
        /// </summary>
        internal static void Release(EntityDrone drone, string reason)
        {
            if (drone == null)
            {
                return;
            }

            DoorSession session;
            if (!Sessions.TryGetValue(drone.entityId, out session))
            {
                return;
            }

            Sessions.Remove(drone.entityId);
            if (session != null)
            {
                Log("released", Describe(drone, session) + " reason=" + (reason ?? string.Empty));
            }
        }

        /// <summary>
        /// Fills the output with each distinct closed door met along the segment, nearest first,
        /// and returns whether any was found.
        /// </summary>
        private static bool CollectClosedDoors(
            World world,
            Vector3 startWorld,
            Vector3 endWorld,
            List<DTIODoorTraversalHandle> output)
        {
            output.Clear();
            if (world == null)
            {
                return false;
            }

            float length = Vector3.Distance(startWorld, endWorld);
            // Example: a 1.0 m segment gives ceil(1.0 / 0.2) = 5 intervals and six samples at t =
            // 0, 0.2, …, 1.0; a zero-length segment still gives two samples.
            int sampleCount = Mathf.Max(1, Mathf.CeilToInt(length / SegmentSampleSpacing));
            bool hasPrevious = false;
            Vector3i previousCell = Vector3i.zero;
            for (int i = 0; i <= sampleCount; i++)
            {
                float t = i / (float)sampleCount;
                Vector3i cell = World.worldToBlockPos(Vector3.Lerp(startWorld, endWorld, t));
                // Consecutive samples in the same cell are read only once.
                if (hasPrevious && cell == previousCell)
                {
                    continue;
                }

                hasPrevious = true;
                previousCell = cell;
                BlockValue blockValue = world.GetBlock(cell);
                if (blockValue.isair)
                {
                    continue;
                }

                Vector3i doorPosition;
                BlockValue doorValue;
                // Cells of one multi-block door resolve to the same master position, so
                // ContainsDoor keeps each door once.
                if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(world, cell, blockValue, out doorPosition, out doorValue)
                    || DTIODoorTraversalAuthority.IsDoorOpen(world, doorPosition, doorValue)
                    || ContainsDoor(output, doorPosition))
                {
                    continue;
                }

                // The stored distance is length × t of the first sample that hit the door.
                output.Add(CreateHandle(world, doorPosition, doorValue, length * t));
            }

            return output.Count > 0;
        }

        /// <summary>
        /// The distance for a conditional door is the straight line from the drone to the door
        /// centre, not a position along the segment.
        /// </summary>
        private static bool TryResolveClosedConditionalDoor(
            World world,
            Vector3i conditionalDoorPosition,
            Vector3 dronePosition,
            out DTIODoorTraversalHandle door)
        {
            door = default(DTIODoorTraversalHandle);
            Vector3i doorPosition;
            BlockValue doorValue;
            if (world == null
                || !DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world,
                    conditionalDoorPosition,
                    world.GetBlock(conditionalDoorPosition),
                    out doorPosition,
                    out doorValue)
                || DTIODoorTraversalAuthority.IsDoorOpen(world, doorPosition, doorValue)
                || !DTIODoorTraversalAuthority.IsPointWithinDoorPassage(world, doorPosition, dronePosition, DoorInteractionReach))
            {
                return false;
            }

            door = CreateHandle(
                world,
                doorPosition,
                doorValue,
                Vector3.Distance(dronePosition, DoorCenter(doorPosition, dronePosition.y)));
            return true;
        }

        /// <summary>
        /// The door feature in the handle is null when no composite door is found.
        /// </summary>
        private static DTIODoorTraversalHandle CreateHandle(
            World world,
            Vector3i doorPosition,
            BlockValue doorValue,
            float distanceAlongSegment)
        {
            Vector3i compositePosition;
            BlockValue compositeValue;
            TileEntityComposite tileEntity;
            TEFeatureDoor doorFeature;
            if (!DTIODoorTraversalAuthority.TryGetCompositeDoor(
                    world,
                    doorPosition,
                    doorValue,
                    out compositePosition,
                    out compositeValue,
                    out tileEntity,
                    out doorFeature))
            {
                doorFeature = null;
            }

            return new DTIODoorTraversalHandle(doorPosition, doorValue, doorFeature, distanceAlongSegment);
        }

        private static bool ContainsDoor(List<DTIODoorTraversalHandle> doors, Vector3i position)
        {
            for (int i = 0; i < doors.Count; i++)
            {
                if (doors[i].Position == position)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks run in order: powered doors are refused, a composite door feature is required, an
        /// already open door succeeds, a door needing lockpicking is refused, a locked door needs
        /// the owner allowed, and an unlocked one must open without a key.
        /// </summary>
        private static bool TryRequestDoorOpen(
            World world,
            EntityPlayer owner,
            DTIODoorTraversalHandle handle,
            out string diagnostics)
        {
            diagnostics = "door-open-invalid";
            Vector3i master;
            BlockValue masterValue;
            if (world == null
                || !DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world,
                    handle.Position,
                    world.GetBlock(handle.Position),
                    out master,
                    out masterValue))
            {
                diagnostics = "door-open-unresolved";
                return false;
            }

            if (masterValue.Block is BlockPoweredDoor)
            {
                diagnostics = "door-open-powered-door";
                return false;
            }

            Vector3i composite;
            BlockValue compositeValue;
            TileEntityComposite tileEntity;
            TEFeatureDoor door;
            if (!DTIODoorTraversalAuthority.TryGetCompositeDoor(
                    world, master, masterValue, out composite, out compositeValue,
                    out tileEntity, out door)
                || door == null)
            {
                diagnostics = "door-open-composite-unresolved";
                return false;
            }

            if (door.IsOpen())
            {
                diagnostics = "door-open-already-open";
                return true;
            }

            if (door.lockpickFeature != null && door.lockpickFeature.NeedsLockpicking())
            {
                diagnostics = "door-open-lockpick-required";
                return false;
            }

            bool locked = door.lockFeature != null && door.lockFeature.IsLocked();
            if (locked)
            {
                PlatformUserIdentifierAbs ownerUserId = owner != null
                    ? DTIOPlayerNavigationCore.ResolveOwnerUserId(owner, world)
                    : null;
                if (ownerUserId == null || !door.lockFeature.IsUserAllowed(ownerUserId))
                {
                    diagnostics = "door-open-locked-owner-not-allowed";
                    return false;
                }
            }
            else
            {
                bool needsKey;
                if (!door.CanOpen(out needsKey) || needsKey)
                {
                    diagnostics = "door-open-capability-rejected";
                    return false;
                }
            }

            door.SetOpen(true, true);
            diagnostics = "door-open-requested block=" + master + " lockedOwnerAllowed=" + locked;
            return true;
        }

        /// <summary>
        /// True only for an open door that the drone is in (with 0.6 padding) or that its segment
        /// to the waypoint still passes through.
        /// </summary>
        private static bool IsTraversalInProgress(
            World world,
            Vector3i doorPosition,
            Vector3 dronePosition,
            Vector3 targetWaypoint)
        {
            Vector3i resolvedPosition;
            BlockValue resolvedValue;
            if (world == null
                || !DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world,
                    doorPosition,
                    world.GetBlock(doorPosition),
                    out resolvedPosition,
                    out resolvedValue)
                || !DTIODoorTraversalAuthority.IsDoorOpen(world, resolvedPosition, resolvedValue))
            {
                return false;
            }

            if (DTIODoorTraversalAuthority.IsPointWithinDoorPassage(world, resolvedPosition, dronePosition, PassagePadding))
            {
                return true;
            }

            float length = Vector3.Distance(dronePosition, targetWaypoint);
            int sampleCount = Mathf.Max(1, Mathf.CeilToInt(length / SegmentSampleSpacing));
            for (int i = 0; i <= sampleCount; i++)
            {
                Vector3i cell = World.worldToBlockPos(Vector3.Lerp(dronePosition, targetWaypoint, i / (float)sampleCount));
                Vector3i sampledDoor;
                BlockValue sampledValue;
                if (DTIODoorTraversalAuthority.TryResolveDoorBlock(world, cell, world.GetBlock(cell), out sampledDoor, out sampledValue)
                    && sampledDoor == resolvedPosition)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Example: segment 3.0, door at 1.5: 3.0 ≥ 2.1, so the point is at min(3.0, 2.4) = 2.4.
        /// With segment 1.8 the point at 2.4 lies past the end; it is used when its block does not
        /// block movement, otherwise the target waypoint is used.
        /// </summary>
        private static Vector3 ResolveBypassPoint(
            World world,
            Vector3 dronePosition,
            Vector3 targetWaypoint,
            Vector3 direction,
            float segmentLength,
            float doorDistance)
        {
            if (segmentLength >= doorDistance + MinimumBypassClearance)
            {
                return dronePosition + direction * Mathf.Min(segmentLength, doorDistance + BypassDepth);
            }

            Vector3 beyond = dronePosition + direction * (doorDistance + BypassDepth);
            Block beyondBlock = world != null ? world.GetBlock(World.worldToBlockPos(beyond)).Block : null;
            return beyondBlock == null || !beyondBlock.IsCollideMovement ? beyond : targetWaypoint;
        }

        /// <summary>
        /// Example: door base y = 10 and reference height 12 give a centre at y = 11.55.
        /// </summary>
        private static Vector3 DoorCenter(Vector3i doorPosition, float referenceHeight)
        {
            Vector3 doorBase = doorPosition.ToVector3();
            return new Vector3(
                doorBase.x + 0.5f,
                Mathf.Clamp(referenceHeight, doorBase.y + DoorPassageMinimumLift, doorBase.y + DoorPassageMaximumLift),
                doorBase.z + 0.5f);
        }

        /// <summary>
        /// Stale sessions are removed here on read; no timer removes them elsewhere.
        /// </summary>
        private static DoorSession GetLiveSession(int droneEntityId, float now)
        {
            DoorSession session;
            if (!Sessions.TryGetValue(droneEntityId, out session) || session == null)
            {
                return null;
            }

            if (now - session.LastUpdatedAt > SessionStaleSeconds)
            {
                Sessions.Remove(droneEntityId);
                Log("expired", "drone=" + droneEntityId + " door=" + session.DoorPosition + " phase=" + session.Phase);
                return null;
            }

            return session;
        }

        private static bool IsCombatTask(DTIONavigationTaskKind taskKind)
        {
            return taskKind != DTIONavigationTaskKind.FixedContainerLoot
                && taskKind != DTIONavigationTaskKind.FollowOwner;
        }

        private static bool IsActivePhase(DTIODoorTraversalExecutionState phase)
        {
            return phase == DTIODoorTraversalExecutionState.Approaching
                || phase == DTIODoorTraversalExecutionState.Opening
                || phase == DTIODoorTraversalExecutionState.Waiting
                || phase == DTIODoorTraversalExecutionState.Traversing
                || phase == DTIODoorTraversalExecutionState.Bypassing;
        }

        private static string GetBlockName(BlockValue blockValue)
        {
            Block block = blockValue.Block;
            return block == null ? "null" : block.GetBlockName();
        }

        private static string Describe(EntityDrone drone, DoorSession session)
        {
            return "drone=" + (drone != null ? drone.entityId : session.DroneEntityId)
                + " task=" + session.TaskKind
                + " subject=" + session.SubjectId
                + " door=" + session.DoorPosition
                + " phase=" + session.Phase
                + " requests=" + session.OpenRequests
                + " age=" + Format(Time.time - session.StartedAt);
        }

        /// <summary>
        /// Invariant culture keeps the decimal point the same in every log.
        /// </summary>
        private static string Format(float value)
        {
            return value.ToString("0.###", CultureInfo.InvariantCulture);
        }

        private static void Log(string phase, string message)
        {
            DTIOLog.Combat("door-traversal-" + phase,
                "session=" + EvidenceSession + " " + (message ?? string.Empty));
        }

        private static void LogThrottled(string phase, string key, string message, float repeatSeconds)
        {
            // Throttling is per phase and key pair.
            string throttleKey = phase + ":" + key;
            float nextAt;
            if (NextEvidenceAt.TryGetValue(throttleKey, out nextAt) && Time.time < nextAt)
            {
                return;
            }

            NextEvidenceAt[throttleKey] = Time.time + repeatSeconds;
            Log(phase, message);
        }

        /// <summary>
        /// Drops all sessions, throttle times and the scan buffer on world or game shutdown.
        /// </summary>
        private static void Clear()
        {
            Sessions.Clear();
            NextEvidenceAt.Clear();
            ClosedDoorBuffer.Clear();
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data) { Clear(); }
        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data) { Clear(); }
    }
}
