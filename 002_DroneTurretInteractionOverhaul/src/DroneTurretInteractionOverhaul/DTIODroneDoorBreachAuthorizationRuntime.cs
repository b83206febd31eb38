/*
 * Decides whether a combat drone may open or break one specific closed door that stands between it
 * and its target, and on each hit checks again that the damage is still allowed.
 * TryFindTargetCavityBarrier flood-fills the horizontal layer of open cells around the target,
 * bounded by the smallest sleeper volume that holds it. Closed-door cells met on the way become
 * contacts, the contacts become barriers, and the barrier nearest the drone is stored as that
 * drone's selection. ActivateBreachAuthorization then grants a short-lived authorization, which
 * PermitsExactDoorDamage re-checks before each damage event. All of this state is static and
 * shared: a pool of eight observations, per-drone authorization, selection and breach-log
 * dictionaries, a cache of targets with no door, and a per-frame build budget, with InvalidateAt
 * and Clear resetting it.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Xml.Linq;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static partial class DTIODroneDoorBreachAuthorizationRuntime
    {
        /// <summary>
        /// ActivateBreachAuthorization sets the expiry to now plus this value. Once it passes,
        /// PermitsExactDoorDamage and TryGetAuthorizedDoorAimPoint refuse, so the caller has to
        /// renew the authorization while the breach goes on.
        /// </summary>
        private const float AuthorizationLifetimeSeconds = 1.25f;
        /// <summary>
        /// An observation stays reusable this long after it is built. The no-door cache entries
        /// written by RememberNoDoorConstraint use the same lifetime.
        /// </summary>
        private const float CavityObservationLifetimeSeconds = 0.50f;
        private const float DoorHoldClearance = 0.90f;
        private const float DoorPassageClearance = 0.90f;
        /// <summary>
        /// Once Visited holds this many cells and the flood fill finds one more passable cell, the
        /// build fails with CavityNodeLimit. The value also sets the Frontier queue's starting
        /// capacity.
        /// </summary>
        private const int CavityNodeMax = 512;
        /// <summary>
        /// Caps distinct cells read from the world during one build. Repeat lookups come from the
        /// Probes cache and do not count.
        /// </summary>
        private const int CavityProbeBudget = 768;
        /// <summary>
        /// AddDoorContact refuses a new door/interior pair once this many exist, and the build then
        /// fails with DoorContactLimit.
        /// </summary>
        private const int DoorContactMax = 64;
        /// <summary>
        /// BuildDoorBarriers stops after this many distinct door positions, even if more contacts
        /// remain.
        /// </summary>
        private const int MaxDoorCandidates = 4;
        /// <summary>
        /// Number of pooled observation slots. AcquireObservationSlot evicts the least recently
        /// used one when all are live.
        /// </summary>
        private const int MaxActiveCavities = 8;
        /// <summary>
        /// At most this many cavity builds per Time.frameCount. Callers over the limit get
        /// BuildDeferred, and the result is not cached as a no-door constraint.
        /// </summary>
        private const int MaxCavityBuildsPerServerFrame = 2;
        /// <summary>
        /// Size of both overlap buffers. A query that fills the buffer is treated as saturated,
        /// because more hits may have been dropped.
        /// </summary>
        private const int ExteriorOverlapBufferSize = 8;
        /// <summary>
        /// Grows the sleeper-volume box by one cell on every side before the flood fill. A box from
        /// (10,5,10) to (20,9,20) becomes (9,4,9) to (21,10,21), max exclusive.
        /// </summary>
        private const int CavityVolumePadding = 1;
        /// <summary>
        /// Exterior hold-point search offsets are step times this distance. Steps 0 through
        /// ExteriorClearanceStepMax give 0, 0.35, 0.7, 1.05 and 1.4 units out from the door.
        /// </summary>
        private const float ExteriorClearanceStep = 0.35f;
        private const int ExteriorClearanceStepMax = 4;
        /// <summary>
        /// Radius of the sphere used to test whether the drone's body fits at a candidate point.
        /// </summary>
        private const float DroneClearanceRadius = 0.38f;
        /// <summary>
        /// A door can be breached only while its remaining health is between 1 and this value,
        /// inclusive.
        /// </summary>
        internal const int MaximumDirectDoorBreachRemainingHealth = 1000;
        /// <summary>
        /// With BreachProgressLogDamageStep, throttles progress log lines to one per second or one
        /// per 100 points of health lost, whichever comes first.
        /// </summary>
        private const float BreachProgressLogIntervalSeconds = 1f;
        private const int BreachProgressLogDamageStep = 100;
        /// <summary>
        /// Tag placed in front of every door-breach-record log line so that these lines can be
        /// filtered as one group.
        /// </summary>
        private const string DoorBreachRecordSession = "DTIO-DOOR-BREACH-1.1.72-20260729";

        /// <summary>
        /// The flood fill moves only along these four horizontal steps, so an observation never
        /// leaves the seed cell's y layer.
        /// </summary>
        private static readonly Vector3i[] HorizontalDirections =
        {
            new Vector3i(1, 0, 0),
            new Vector3i(-1, 0, 0),
            new Vector3i(0, 0, 1),
            new Vector3i(0, 0, -1)
        };

        private static readonly int StructuralLayerMask = 1353252865;
        /// <summary>
        /// Live breach authorizations keyed by drone entity id. They are written only by
        /// ActivateBreachAuthorization and removed by ClearForDrone or Clear.
        /// </summary>
        private static readonly Dictionary<int, Authorization> AuthorizationByDrone =
            new Dictionary<int, Authorization>();
        /// <summary>
        /// Last barrier chosen for each drone. It expires together with the observation it came
        /// from, and TryGetSelectedDoor reads it back.
        /// </summary>
        private static readonly Dictionary<int, DoorSelection> SelectionByDrone =
            new Dictionary<int, DoorSelection>();
        /// <summary>
        /// Breach log record for each drone. It is used only to emit decision, authorized,
        /// progress, completed and cancelled log lines.
        /// </summary>
        private static readonly Dictionary<int, DoorBreachRecord> BreachRecordByDrone =
            new Dictionary<int, DoorBreachRecord>();
        /// <summary>
        /// Recent negative results keyed by target entity id. They let repeated scans for a target
        /// that has not moved skip the volume lookup and flood fill.
        /// </summary>
        private static readonly Dictionary<int, NoDoorConstraintCacheEntry> NoDoorConstraintByTarget =
            new Dictionary<int, NoDoorConstraintCacheEntry>(64);
        /// <summary>
        /// Fixed pool of observations that is reused. An inactive slot is free; it is never removed
        /// or replaced.
        /// </summary>
        private static readonly CavityObservation[] Observations = CreateObservations();
        /// <summary>
        /// Scratch buffers for sphere overlaps: one for exterior hold-point checks, one for
        /// HasDroneBodyClearance. Their contents hold only until the next query on the same buffer.
        /// </summary>
        private static readonly Collider[] ExteriorOverlaps = new Collider[ExteriorOverlapBufferSize];
        private static readonly Collider[] StationOverlaps = new Collider[ExteriorOverlapBufferSize];
        /// <summary>
        /// Revisions start at 1 and only go up, and Clear does not reset them. Because
        /// FindObservationByRevision treats values at or below 0 as none, a stale revision held by
        /// a caller can never match a newer observation.
        /// </summary>
        private static long nextObservationRevision = 1;
        /// <summary>
        /// The frame number and the count of builds spent in it, used by TryClaimBuildBudget.
        /// </summary>
        private static int buildFrame = -1;
        private static int buildsThisFrame;

        /// <summary>
        /// Measures how far a drone can travel from the target along a horizontal direction while
        /// staying inside the cached cavity. It casts three parallel rays (centre and plus or minus
        /// lateralClearance) and keeps the shortest. It returns false when no live observation
        /// holds the target's cell or the direction is degenerate. The revision and seed it outputs
        /// let callers later confirm, through TryObservationContainsStationTarget, that the same
        /// observation is still valid.
        /// </summary>
        internal static bool TryResolveStationReach(
            Vector3 targetWorld, Vector3 directionWorld, float maxDistance,
            float lateralClearance, out float maxReach, out long observationRevision,
            out Vector3i seedCell)
        {
            maxReach = 0f;
            observationRevision = 0L;
            seedCell = Vector3i.zero;
            Vector3i targetCell = World.worldToBlockPos(targetWorld);
            // Only an observation that some earlier TryFindTargetCavityBarrier built can answer.
            // This method never starts a build.
            CavityObservation observation = FindReusableObservation(targetCell);
            if (observation == null || observation.ExpiresAt < Time.time)
            {
                return false;
            }
            // Visited holds only cells on the seed's layer, so the target's y is replaced before
            // the membership test.
            targetCell.y = observation.SeedCell.y;
            if (!observation.Visited.Contains(targetCell))
            {
                return false;
            }
            // The vertical part of the direction is dropped. A straight-up direction leaves a
            // near-zero vector and the method returns false.
            Vector3 forward = new Vector3(directionWorld.x, 0f, directionWorld.z);
            if (forward.sqrMagnitude <= 0.0001f || maxDistance <= 0f)
            {
                return false;
            }
            forward.Normalize();
            // Rotates forward 90 degrees in the XZ plane. For example, forward (1,0,0) gives right
            // (0,0,1), so the side rays sit at z offsets of plus and minus the clearance.
            Vector3 right = new Vector3(-forward.z, 0f, forward.x);
            // Reach is capped at 20 world units no matter how large maxDistance is.
            float observedLimit = Mathf.Min(20f, maxDistance);
            Vector3 origin = targetWorld;
            // Rays start at the vertical centre of the seed layer. This height does not affect
            // which cells they test, because the walk uses only x and z.
            origin.y = observation.SeedCell.y + 0.5f;
            // A negative clearance is clamped to zero, which makes all three rays the same as the
            // centre ray.
            float clearance = Mathf.Max(0f, lateralClearance);
            float centerReach = WalkObservationSupercover(
                observation, origin, forward, observedLimit);
            float rightReach = WalkObservationSupercover(
                observation, origin + right * clearance, forward, observedLimit);
            float leftReach = WalkObservationSupercover(
                observation, origin - right * clearance, forward, observedLimit);
            // The narrowest of the three rays limits the result, so a wall that clips only one
            // side of the corridor still shortens the reach.
            maxReach = Mathf.Min(centerReach, Mathf.Min(rightReach, leftReach));
            observationRevision = observation.Revision;
            seedCell = observation.SeedCell;
            return true;
        }

        /// <summary>
        /// Walks a 2D grid ray across the XZ cells of the seed layer. It returns the distance along
        /// the direction at which the ray first enters a cell outside Visited, or limit if no such
        /// cell comes first. Distances are in world units only because the caller passes a
        /// normalized direction. It returns 0 when the starting cell itself is outside the cavity.
        /// </summary>
        private static float WalkObservationSupercover(
            CavityObservation observation, Vector3 origin, Vector3 direction, float limit)
        {
            int cellX = Mathf.FloorToInt(origin.x);
            int cellZ = Mathf.FloorToInt(origin.z);
            Vector3i cell = new Vector3i(cellX, observation.SeedCell.y, cellZ);
            if (!observation.Visited.Contains(cell))
            {
                return 0f;
            }
            int stepX = direction.x > 0f ? 1 : direction.x < 0f ? -1 : 0;
            int stepZ = direction.z > 0f ? 1 : direction.z < 0f ? -1 : 0;
            // World distance along the ray needed to cross one whole cell on each axis. An axis
            // the ray does not move along gets infinity, so that axis is never chosen.
            float deltaX = stepX == 0 ? float.PositiveInfinity : Mathf.Abs(1f / direction.x);
            float deltaZ = stepZ == 0 ? float.PositiveInfinity : Mathf.Abs(1f / direction.z);
            // Grid line the ray crosses first on each axis. For example, origin x 3.25 moving in
            // +x gives boundary 4, nextX 0.75 and deltaX 1, so later x crossings fall at 1.75,
            // 2.75 and so on.
            float boundaryX = stepX > 0 ? cellX + 1f : cellX;
            float boundaryZ = stepZ > 0 ? cellZ + 1f : cellZ;
            // Distance to the first crossing. It is clamped at zero so that an origin sitting
            // exactly on a boundary cannot produce a negative step.
            float nextX = stepX == 0
                ? float.PositiveInfinity
                : Mathf.Max(0f, (boundaryX - origin.x) / direction.x);
            float nextZ = stepZ == 0
                ? float.PositiveInfinity
                : Mathf.Max(0f, (boundaryZ - origin.z) / direction.z);
            for (float travelled = 0f; travelled < limit;)
            {
                // Both flags can be true when the two crossings lie within 0.0001 of each other,
                // which means the ray passes through a cell corner.
                bool stepsX = nextX <= nextZ + 0.0001f;
                bool stepsZ = nextZ <= nextX + 0.0001f;
                float next = Mathf.Min(nextX, nextZ);
                // The next crossing is past the limit, so the ray ends inside the current visited
                // cell and the full limit is reachable.
                if (next > limit)
                {
                    return limit;
                }
                // At a corner crossing, both side-neighbour cells must also be in the cavity.
                // Otherwise the ray would slip diagonally between two blocked cells, so the reach
                // stops at the corner.
                if (stepsX && stepsZ)
                {
                    Vector3i xNeighbor = new Vector3i(cellX + stepX, observation.SeedCell.y, cellZ);
                    Vector3i zNeighbor = new Vector3i(cellX, observation.SeedCell.y, cellZ + stepZ);
                    if (!observation.Visited.Contains(xNeighbor)
                        || !observation.Visited.Contains(zNeighbor))
                    {
                        return next;
                    }
                }
                if (stepsX)
                {
                    cellX += stepX;
                    nextX += deltaX;
                }
                if (stepsZ)
                {
                    cellZ += stepZ;
                    nextZ += deltaZ;
                }
                Vector3i nextCell = new Vector3i(cellX, observation.SeedCell.y, cellZ);
                // Entering a non-cavity cell ends the walk at the boundary just crossed, which is
                // the reach in world units.
                if (!observation.Visited.Contains(nextCell))
                {
                    return next;
                }
                travelled = next;
            }
            return limit;
        }

        /// <summary>
        /// Lets a caller confirm that a revision it got earlier still names a live, unexpired
        /// observation, and reports whether a position lies on that observation's layer footprint.
        /// It returns false when the revision was evicted, reset or expired. In that case contains
        /// stays false and the caller should ask again for a fresh result.
        /// </summary>
        internal static bool TryObservationContainsStationTarget(
            long observationRevision, Vector3 targetWorld, out bool contains)
        {
            contains = false;
            CavityObservation observation = FindObservationByRevision(observationRevision);
            if (observation == null || observation.ExpiresAt < Time.time)
            {
                return false;
            }
            contains = observation.ContainsTarget(targetWorld);
            return true;
        }

        /// <summary>
        /// Tests whether a sphere of the drone's clearance radius at the point touches any
        /// structural collider. The point is shifted by Origin.position into physics space. A full
        /// buffer is treated as blocked, since hits beyond the buffer cannot be inspected.
        /// </summary>
        internal static bool HasDroneBodyClearance(Vector3 candidateWorld)
        {
            int count = Physics.OverlapSphereNonAlloc(
                candidateWorld - Origin.position,
                DroneClearanceRadius,
                StationOverlaps,
                StructuralLayerMask,
                QueryTriggerInteraction.Ignore);
            if (count >= StationOverlaps.Length)
            {
                return false;
            }
            for (int i = 0; i < count; i++)
            {
                if (IsStructuralCollider(StationOverlaps[i]))
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Main scan. It resolves or builds the cavity observation around the target's chest cell,
        /// then selects the barrier nearest this drone and stores it as the drone's selection.
        /// Negative results from the volume lookup and the build are cached per target for a short
        /// time. The build budget can defer the scan to a later frame. Diagnostics always describe
        /// why the scan failed, or give the probe and contact counts on success.
        /// </summary>
        internal static bool TryFindTargetCavityBarrier(
            World world,
            EntityDrone drone,
            EntityAlive target,
            out DTIODirectDoorBarrier barrier,
            out DTIODirectDoorScanDiagnostics scanDiagnostics)
        {
            barrier = default(DTIODirectDoorBarrier);
            scanDiagnostics = CreateScanDiagnostics(
                DTIODirectDoorScanRejectReason.InvalidContext, 0, 0, false, Vector3i.zero);
            // An invalid context returns without touching this drone's stored selection or
            // authorization.
            if (world == null || drone == null || target == null
                || target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }
            Vector3i targetCell = World.worldToBlockPos(target.getChestPosition());
            NoDoorConstraintCacheEntry noDoorConstraint;
            // A recent negative result for the same target in the same cell skips all world reads.
            // The drone's stored state is cleared so that a stale door is not reused.
            if (TryGetNoDoorConstraint(target.entityId, targetCell, out noDoorConstraint))
            {
                scanDiagnostics = CreateScanDiagnostics(
                    noDoorConstraint.Reason, 0, 0, false, Vector3i.zero);
                ClearForDrone(drone);
                return false;
            }
            // Any live observation that holds the target's cell is reused, whichever drone or
            // target first caused it to be built.
            CavityObservation observation = FindReusableObservation(targetCell);
            if (observation == null)
            {
                int volumeId;
                Vector3i volumeMin;
                Vector3i volumeMax;
                // A target outside every sleeper volume is cached as NoContainingVolume, so later
                // scans within the next half second skip the chunk lookup.
                if (!TryFindContainingSleeperVolume(
                    world, targetCell, out volumeId, out volumeMin, out volumeMax))
                {
                    RememberNoDoorConstraint(
                        target.entityId, targetCell,
                        DTIODirectDoorScanRejectReason.NoContainingVolume);
                    scanDiagnostics = CreateScanDiagnostics(
                        DTIODirectDoorScanRejectReason.NoContainingVolume,
                        0, 0, false, Vector3i.zero);
                    ClearForDrone(drone);
                    return false;
                }
                // The target is inside a volume now, so any cached negative entry for it, perhaps
                // for another cell, is dropped before the build.
                NoDoorConstraintByTarget.Remove(target.entityId);
                // When the per-frame budget is spent, the scan returns BuildDeferred and caches
                // nothing. The drone keeps its current state, and a call on a later frame can
                // build.
                if (!TryClaimBuildBudget())
                {
                    scanDiagnostics = CreateScanDiagnostics(
                        DTIODirectDoorScanRejectReason.BuildDeferred,
                        0, 0, false, Vector3i.zero);
                    return false;
                }
                // When all slots are live, this evicts the least recently used observation.
                // Selections and authorizations that refer to its revision then fail their lookup.
                observation = AcquireObservationSlot();
                DTIODirectDoorScanRejectReason buildReject;
                if (!BuildObservation(
                    world, observation, targetCell, volumeId, volumeMin, volumeMax, out buildReject))
                {
                    // Diagnostics and the build log read the partial counts first, because Reset
                    // below wipes them.
                    scanDiagnostics = CreateScanDiagnostics(
                        buildReject, observation.ProbeCount, observation.Contacts.Count,
                        observation.Contacts.Count > 0,
                        observation.Contacts.Count > 0
                            ? observation.Contacts[0].ContactCell : Vector3i.zero);
                    LogObservationBuild(observation, buildReject);
                    observation.Reset();
                    ClearForDrone(drone);
                    // BuildDeferred is excluded from the negative cache, so only a definite reject
                    // blocks retries for the cache lifetime.
                    if (buildReject != DTIODirectDoorScanRejectReason.BuildDeferred)
                    {
                        RememberNoDoorConstraint(target.entityId, targetCell, buildReject);
                    }
                    return false;
                }
                // Barriers are built only right after a successful flood fill. A reused
                // observation serves the barriers it already holds.
                BuildDoorBarriers(world, observation);
                LogObservationBuild(observation, DTIODirectDoorScanRejectReason.None);
            }
            else
            {
                // Updates the LRU timestamp that AcquireObservationSlot uses. The reuse log is
                // throttled to one line per second per observation.
                observation.LastUsedAt = Time.time;
                if (Time.time >= observation.NextReuseLogAt)
                {
                    observation.NextReuseLogAt = Time.time + 1f;
                    DTIOLog.Combat(
                        "cavity-observation-reused",
                        "revision=" + observation.Revision.ToString()
                        + " cavityKey=" + observation.CavityKey.ToString()
                        + " volume=" + observation.VolumeId.ToString()
                        + " visited=" + observation.Visited.Count.ToString()
                        + " probes=" + observation.ProbeCount.ToString()
                        + " contacts=" + observation.Contacts.Count.ToString()
                        + " barriers=" + observation.Barriers.Count.ToString());
                }
            }
            // Selection depends on where this drone is, so two drones sharing an observation can
            // select different doors.
            bool selected = TrySelectBarrier(observation, drone, out barrier, out scanDiagnostics);
            if (selected)
            {
                SelectionByDrone[drone.entityId] = new DoorSelection(
                    target.entityId, barrier, observation.ExpiresAt);
                RecordDoorBreachDecision(drone, target, barrier);
            }
            else
            {
                // TrySelectBarrier has already cleared all of this drone's state on failure. This
                // line only makes sure the selection entry is gone.
                SelectionByDrone.Remove(drone.entityId);
            }
            return selected;
        }

        /// <summary>
        /// Re-checks a previously chosen barrier. It returns true with state None when the door is
        /// gone, open or no longer confines the target, and true with a refreshed barrier when a
        /// rescan still finds a usable door. It returns false with HardBlocked when context is
        /// invalid or the rescan fails for any other reason.
        /// </summary>
        internal static bool TryRevalidateBarrier(
            World world,
            EntityDrone drone,
            EntityAlive target,
            DTIODirectDoorBarrier current,
            out DTIODirectDoorBarrier barrier)
        {
            barrier = current;
            // Unlike the scan, an invalid context here also clears the drone's state.
            // ClearForDrone does nothing for a null drone.
            if (world == null || drone == null || target == null
                || target.IsDead() || target.IsMarkedForUnload())
            {
                ClearForDrone(drone);
                barrier = current.WithState(
                    DTIODirectDoorBarrierState.HardBlocked,
                    "target-cavity-revalidation-invalid");
                return false;
            }
            BlockValue doorValue = world.GetBlock(current.DoorPosition);
            Vector3i doorMaster;
            BlockValue masterValue;
            // A door block that no longer resolves, a master that is air, or a door that is now
            // open all count as passable.
            if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world, current.DoorPosition, doorValue, out doorMaster, out masterValue)
                || masterValue.isair
                || DTIODoorTraversalAuthority.IsDoorOpen(world, doorMaster, masterValue))
            {
                // Logs completion only if the breach record was authorized, then drops this
                // drone's state because no door stands in the way any more.
                CompleteDoorBreachRecord(drone, target, "door-passable");
                ClearForDrone(drone);
                barrier = current.WithState(
                    DTIODirectDoorBarrierState.None,
                    "target-cavity-door-passable");
                return true;
            }
            DTIODirectDoorScanDiagnostics diagnostics;
            DTIODirectDoorBarrier refreshed;
            // A full rescan that may reuse a live observation. It can also be deferred by the
            // build budget, which ends up HardBlocked with reason BuildDeferred.
            if (!TryFindTargetCavityBarrier(world, drone, target, out refreshed, out diagnostics))
            {
                ClearForDrone(drone);
                // A ready observation with zero closed-door candidates means the target is no
                // longer walled in by a door, so the breach is finished rather than blocked.
                if (diagnostics.IsObservationReady && diagnostics.ClosedDoorCandidateCount == 0)
                {
                    CompleteDoorBreachRecord(drone, target, "door-constraint-cleared");
                    barrier = current.WithState(
                        DTIODirectDoorBarrierState.None,
                        "target-cavity-no-longer-door-constrained");
                    return true;
                }
                barrier = current.WithState(
                    DTIODirectDoorBarrierState.HardBlocked,
                    "target-cavity-refresh-rejected reason="
                    + diagnostics.RejectReason.ToString());
                return false;
            }
            barrier = refreshed;
            // The refreshed barrier is passed out even when it is HardBlocked, but the result is
            // false in that case.
            return refreshed.State != DTIODirectDoorBarrierState.HardBlocked;
        }

        /// <summary>
        /// Grants a breach authorization. The barrier must be BreachAuthorized, its observation
        /// revision must still be live, the target must be inside that cavity and the drone must be
        /// outside it. On success it stores a 1.25 second authorization for this drone and logs the
        /// authorized event once per breach record. Any failed check clears all of the drone's
        /// state.
        /// </summary>
        internal static bool ActivateBreachAuthorization(
            EntityDrone drone, EntityAlive target, DTIODirectDoorBarrier barrier)
        {
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            CavityObservation observation =
                FindObservationByRevision(barrier.ObservationRevision);
            if (world == null || drone == null || target == null
                || barrier.State != DTIODirectDoorBarrierState.BreachAuthorized
                || observation == null || observation.ExpiresAt < Time.time
                || !observation.ContainsTarget(target.getChestPosition())
                || observation.ContainsDrone(drone.position))
            {
                ClearForDrone(drone);
                return false;
            }
            // Overwrites any earlier authorization for the drone, so calling again extends the
            // expiry and can switch doors.
            AuthorizationByDrone[drone.entityId] = new Authorization(
                drone.entityId, target.entityId,
                barrier.DoorPosition, barrier.DoorAimPointWorld,
                barrier.ObservationRevision,
                Time.time + AuthorizationLifetimeSeconds);
            RecordDoorBreachAuthorization(drone, target, barrier);
            return true;
        }

        /// <summary>
        /// Opens a door whose barrier was classified OpenAuthorized. It repeats the cavity side
        /// checks and then re-reads the door: the barrier position must be the door's master, the
        /// door must not be powered, locked or need lockpicking, and CanOpen must succeed without
        /// needing a key. It does not use or require a stored authorization, and it leaves drone
        /// state alone on failure.
        /// </summary>
        internal static bool TryOpenAuthorizedDoor(
            World world,
            EntityDrone drone,
            EntityAlive target,
            DTIODirectDoorBarrier barrier,
            out string diagnostics)
        {
            diagnostics = "target-cavity-door-open-invalid";
            CavityObservation observation =
                FindObservationByRevision(barrier.ObservationRevision);
            if (world == null || drone == null || target == null
                || barrier.State != DTIODirectDoorBarrierState.OpenAuthorized
                || observation == null || observation.ExpiresAt < Time.time
                || !observation.ContainsTarget(target.getChestPosition())
                || observation.ContainsDrone(drone.position))
            {
                return false;
            }
            BlockValue value = world.GetBlock(barrier.DoorPosition);
            Vector3i master;
            BlockValue masterValue;
            // The barrier must carry the master position itself. Passing any other cell of a
            // multi-block door is rejected.
            if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world, barrier.DoorPosition, value, out master, out masterValue)
                || master != barrier.DoorPosition
                || masterValue.Block is BlockPoweredDoor)
            {
                diagnostics = "target-cavity-door-open-revalidation-rejected";
                return false;
            }
            Vector3i composite;
            BlockValue compositeValue;
            TileEntityComposite tileEntity;
            TEFeatureDoor door;
            if (!DTIODoorTraversalAuthority.TryGetCompositeDoor(
                    world, master, masterValue, out composite, out compositeValue,
                    out tileEntity, out door)
                || door == null
                || (door.lockFeature != null && door.lockFeature.IsLocked())
                || (door.lockpickFeature != null && door.lockpickFeature.NeedsLockpicking()))
            {
                diagnostics = "target-cavity-door-open-revalidation-rejected";
                return false;
            }
            bool needsKey;
            if (!door.CanOpen(out needsKey) || needsKey)
            {
                diagnostics = "target-cavity-door-open-capability-rejected";
                return false;
            }
            door.SetOpen(true, true);
            diagnostics = "target-cavity-door-open-requested block=" + master.ToString();
            return true;
        }

        /// <summary>
        /// Returns the stored aim point only when an unexpired authorization exists for this
        /// target. PermitsExactDoorDamage must also pass for the block now at the authorized
        /// position, so this call can also write progress log lines.
        /// </summary>
        internal static bool TryGetAuthorizedDoorAimPoint(
            EntityDrone drone, EntityAlive target, World world,
            out Vector3i doorPosition, out Vector3 aimPoint)
        {
            doorPosition = Vector3i.zero;
            aimPoint = Vector3.zero;
            Authorization authorization;
            if (drone == null || target == null || world == null
                || !AuthorizationByDrone.TryGetValue(drone.entityId, out authorization)
                || authorization.ExpiresAt < Time.time
                || authorization.TargetEntityId != target.entityId)
            {
                return false;
            }
            BlockValue value = world.GetBlock(authorization.DoorPosition);
            string unused;
            if (!PermitsExactDoorDamage(drone, target, world, authorization.DoorPosition,
                value, out unused))
            {
                return false;
            }
            doorPosition = authorization.DoorPosition;
            aimPoint = authorization.DoorAimPointWorld;
            return true;
        }

        /// <summary>
        /// Returns the cached selection while it is for the same target, has not expired and its
        /// observation revision still occupies a slot. It never rescans.
        /// </summary>
        internal static bool TryGetSelectedDoor(
            EntityDrone drone, EntityAlive target, out DTIODirectDoorBarrier barrier)
        {
            barrier = default(DTIODirectDoorBarrier);
            DoorSelection selection;
            if (drone == null || target == null
                || !SelectionByDrone.TryGetValue(drone.entityId, out selection)
                || selection.TargetEntityId != target.entityId
                || selection.ExpiresAt < Time.time
                || FindObservationByRevision(selection.Barrier.ObservationRevision) == null)
            {
                return false;
            }
            barrier = selection.Barrier;
            return true;
        }

        /// <summary>
        /// Checked before each damage event. In order, it needs an unexpired authorization for this
        /// target, a live observation with the target inside and the drone outside, a combat fleet
        /// directive on the same target, a block that resolves to the authorized still-closed door,
        /// and a locked, non-powered door with remaining health from 1 to 1000. The diagnostics
        /// string names the first check that failed.
        /// </summary>
        internal static bool PermitsExactDoorDamage(
            EntityDrone drone,
            EntityAlive target,
            World world,
            Vector3i blockPosition,
            BlockValue blockValue,
            out string diagnostics)
        {
            diagnostics = "target-cavity-door-breach-not-authorized";
            if (drone == null || target == null || world == null)
            {
                return false;
            }
            Authorization authorization;
            if (!AuthorizationByDrone.TryGetValue(drone.entityId, out authorization)
                || authorization.ExpiresAt < Time.time
                || authorization.TargetEntityId != target.entityId)
            {
                return false;
            }
            CavityObservation observation =
                FindObservationByRevision(authorization.ObservationRevision);
            if (observation == null || observation.ExpiresAt < Time.time
                || !observation.ContainsTarget(target.getChestPosition())
                || observation.ContainsDrone(drone.position))
            {
                diagnostics = "target-cavity-door-side-or-revision-mismatch";
                return false;
            }
            // The fleet coordinator must currently have this drone on a combat task aimed at the
            // same target. An authorization alone is not enough.
            DTIOFleetDirective directive;
            if (!DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out directive)
                || directive.Family != DTIOFleetTaskFamily.Combat
                || directive.SubjectEntityId != target.entityId)
            {
                diagnostics = "target-cavity-door-directive-mismatch";
                return false;
            }
            Vector3i resolved;
            BlockValue master;
            // blockPosition may be any cell of a multi-block door. It is resolved to the master
            // and compared with the authorized position.
            if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(
                    world, blockPosition, blockValue, out resolved, out master)
                || resolved != authorization.DoorPosition
                || DTIODoorTraversalAuthority.IsDoorOpen(world, resolved, master))
            {
                diagnostics = "target-cavity-door-position-or-state-mismatch";
                return false;
            }
            Block block = master.Block;
            Vector3i composite;
            BlockValue compositeValue;
            TileEntityComposite tileEntity;
            TEFeatureDoor door;
            bool hasDoor = DTIODoorTraversalAuthority.TryGetCompositeDoor(
                world, resolved, master, out composite, out compositeValue,
                out tileEntity, out door);
            // The closet-lock tag counts as locked even when the door has no lock feature.
            bool closetLocked = block != null && block.HasTag(BlockTags.Door_Locked);
            bool locked = hasDoor && door != null
                && ((door.lockFeature != null && door.lockFeature.IsLocked())
                    || (door.lockpickFeature != null && door.lockpickFeature.NeedsLockpicking()));
            int remainingHealth = GetRemainingHealth(master);
            // A door that has become unlocked since authorization is refused. For example,
            // MaxDamage 1500 with damage 600 leaves 900 and is allowed, while damage 400 leaves
            // 1100 and gets the health-cap message.
            if (block is BlockPoweredDoor || (!locked && !closetLocked)
                    || remainingHealth <= 0
                    || remainingHealth > MaximumDirectDoorBreachRemainingHealth)
            {
                diagnostics = remainingHealth > MaximumDirectDoorBreachRemainingHealth
                    ? "target-cavity-door-breach-health-cap-rejected block="
                        + resolved.ToString()
                        + " remainingHealth=" + remainingHealth.ToString()
                        + " maximum=" + MaximumDirectDoorBreachRemainingHealth.ToString()
                    : "target-cavity-door-breach-revalidation-rejected";
                // The health-cap refusal is logged at most once per breach record.
                if (remainingHealth > MaximumDirectDoorBreachRemainingHealth)
                {
                    RecordDoorBreachHealthCapRejection(
                        drone, target, resolved, block, remainingHealth);
                }
                return false;
            }
            // Logging of progress is throttled inside RecordDoorBreachProgress, so calling it on
            // every permitted hit is fine.
            RecordDoorBreachProgress(
                drone, target, resolved, block, remainingHealth);
            diagnostics = "target-cavity-door-exact-authorized block=" + resolved.ToString()
                + " remainingHealth=" + remainingHealth.ToString()
                + " observation=" + authorization.ObservationRevision.ToString();
            return true;
        }

        /// <summary>
        /// Overload that uses the drone's current attack target. A null drone gives a null target
        /// and returns false.
        /// </summary>
        internal static bool PermitsExactDoorDamage(
            EntityDrone drone,
            World world,
            Vector3i blockPosition,
            BlockValue blockValue,
            out string diagnostics)
        {
            EntityAlive target = drone != null ? drone.GetAttackTarget() : null;
            return PermitsExactDoorDamage(
                drone, target, world, blockPosition, blockValue, out diagnostics);
        }

        /// <summary>
        /// Resets every active observation that probed this exact cell or recorded it as a door
        /// master, so the next scan rebuilds. Authorizations and selections that hold the reset
        /// revision then fail lookup. Cells the flood fill never probed do not invalidate anything.
        /// </summary>
        internal static void InvalidateAt(Vector3i position)
        {
            for (int i = 0; i < Observations.Length; i++)
            {
                CavityObservation observation = Observations[i];
                if (!observation.Active)
                {
                    continue;
                }
                if (observation.Probes.ContainsKey(position)
                    || observation.DoorMasterPositions.Contains(position))
                {
                    observation.Reset();
                }
            }
        }

        /// <summary>
        /// Logs a cancel line when the drone's breach record was authorized, then removes its
        /// authorization, selection and record. Observations and the no-door cache are shared and
        /// are left alone.
        /// </summary>
        internal static void ClearForDrone(EntityDrone drone)
        {
            if (drone != null)
            {
                CancelDoorBreachRecord(
                    drone.entityId, "authorization-or-selection-cleared");
                AuthorizationByDrone.Remove(drone.entityId);
                SelectionByDrone.Remove(drone.entityId);
                BreachRecordByDrone.Remove(drone.entityId);
            }
        }

        /// <summary>
        /// Drops all per-drone state, the no-door cache and the build budget, and returns every
        /// observation slot to the pool. The revision counter keeps counting so that old revisions
        /// stay invalid.
        /// </summary>
        internal static void Clear()
        {
            AuthorizationByDrone.Clear();
            SelectionByDrone.Clear();
            BreachRecordByDrone.Clear();
            NoDoorConstraintByTarget.Clear();
            for (int i = 0; i < Observations.Length; i++)
            {
                Observations[i].Reset();
            }
            buildFrame = -1;
            buildsThisFrame = 0;
        }

        /// <summary>
        /// Chooses the barrier whose exterior hold point is nearest the drone by squared distance.
        /// Distances within 0.0001 are ties, which go to the lexicographically smaller door
        /// position. For example, distances 9 and 9.00005 tie, and the door with the lower x wins.
        /// On failure it clears the drone's state.
        /// </summary>
        private static bool TrySelectBarrier(
            CavityObservation observation,
            EntityDrone drone,
            out DTIODirectDoorBarrier barrier,
            out DTIODirectDoorScanDiagnostics diagnostics)
        {
            barrier = default(DTIODirectDoorBarrier);
            bool hasFirstCandidate = observation.Contacts.Count > 0;
            Vector3i firstCandidatePosition = hasFirstCandidate
                ? observation.Contacts[0].ContactCell : Vector3i.zero;
            float bestDistance = float.MaxValue;
            for (int i = 0; i < observation.Barriers.Count; i++)
            {
                DTIODirectDoorBarrier candidate = observation.Barriers[i];
                float distance =
                    (candidate.ExteriorHoldPointWorld - drone.position).sqrMagnitude;
                // No tie can happen on the first candidate, because bestDistance is still
                // MaxValue. So the default barrier used in the tie comparison never wins.
                if (distance < bestDistance - 0.0001f
                    || (Mathf.Abs(distance - bestDistance) <= 0.0001f
                        && IsLexicographicallyBefore(
                            candidate.DoorPosition, barrier.DoorPosition)))
                {
                    bestDistance = distance;
                    barrier = candidate;
                }
            }
            if (observation.Barriers.Count > 0)
            {
                diagnostics = CreateScanDiagnostics(
                    DTIODirectDoorScanRejectReason.None,
                    observation.ProbeCount,
                    observation.Contacts.Count,
                    hasFirstCandidate,
                    firstCandidatePosition);
                return true;
            }
            // With no contacts the reason is NoDoorCandidate. With contacts but no barriers, it is
            // the first rejection recorded while building barriers, or NoDoorCandidate if none was
            // recorded.
            DTIODirectDoorScanRejectReason rejection =
                observation.Contacts.Count == 0
                    ? DTIODirectDoorScanRejectReason.NoDoorCandidate
                    : observation.DoorBuildReject != DTIODirectDoorScanRejectReason.None
                        ? observation.DoorBuildReject
                        : DTIODirectDoorScanRejectReason.NoDoorCandidate;
            diagnostics = CreateScanDiagnostics(
                rejection,
                observation.ProbeCount,
                observation.Contacts.Count,
                hasFirstCandidate,
                firstCandidatePosition);
            ClearForDrone(drone);
            return false;
        }

        /// <summary>
        /// Turns contacts into barriers in the order the flood fill found them, stopping at
        /// MaxDoorCandidates. Several contacts can hit the same door from different interior cells,
        /// so barriers with an existing DoorPosition are dropped. Only the first failed contact's
        /// reason is kept, for diagnostics.
        /// </summary>
        private static void BuildDoorBarriers(World world, CavityObservation observation)
        {
            observation.Barriers.Clear();
            observation.DoorBuildReject = DTIODirectDoorScanRejectReason.None;
            for (int i = 0;
                 i < observation.Contacts.Count && observation.Barriers.Count < MaxDoorCandidates;
                 i++)
            {
                DTIODirectDoorBarrier barrier;
                DTIODirectDoorScanRejectReason rejection;
                if (!TryBuildBarrierFromContact(
                        world, observation, observation.Contacts[i], out barrier, out rejection))
                {
                    SetFirstRejection(ref observation.DoorBuildReject, rejection);
                    continue;
                }
                bool duplicate = false;
                for (int j = 0; j < observation.Barriers.Count; j++)
                {
                    if (observation.Barriers[j].DoorPosition == barrier.DoorPosition)
                    {
                        duplicate = true;
                        break;
                    }
                }
                if (!duplicate)
                {
                    observation.Barriers.Add(barrier);
                }
            }
        }

        /// <summary>
        /// Searches outward from the door for a point where the drone can wait. A candidate must be
        /// off the cavity's layer footprint, in a loaded chunk, not a door cell, not
        /// movement-blocking, and its clearance sphere may touch no structural collider except the
        /// master door's own. Overlap saturation aborts at once. Other failures move on to the next
        /// step.
        /// </summary>
        private static bool TryResolveExteriorHoldPoint(
            World world,
            CavityObservation observation,
            Vector3i masterDoorPosition,
            Vector3 initialPoint,
            Vector3 exteriorDirection,
            out Vector3 exteriorPoint,
            out DTIODirectDoorScanRejectReason rejectionReason)
        {
            exteriorPoint = initialPoint;
            // The final reason is ExteriorColliderBlocked if any step hit a foreign collider, and
            // ExteriorBlocked otherwise. Later skipped steps do not overwrite it.
            rejectionReason = DTIODirectDoorScanRejectReason.ExteriorBlocked;
            for (int step = 0; step <= ExteriorClearanceStepMax; step++)
            {
                Vector3 candidate = initialPoint + exteriorDirection
                    * (ExteriorClearanceStep * step);
                Vector3i candidateCell = World.worldToBlockPos(candidate);
                // A candidate inside the cavity would be on the target's side of the door, so it
                // cannot serve as an exterior hold point.
                if (observation.ContainsCellOnSeedLayer(candidateCell)
                    || !IsLoadedCell(world, candidateCell))
                {
                    continue;
                }
                BlockValue candidateValue = world.GetBlock(candidateCell);
                Vector3i doorMaster;
                BlockValue doorMasterValue;
                // Any door cell is skipped, open or closed, including other doors near the one
                // being breached.
                if (DTIODoorTraversalAuthority.TryResolveDoorBlock(
                        world, candidateCell, candidateValue,
                        out doorMaster, out doorMasterValue))
                {
                    continue;
                }
                if (IsMovementBlocked(world, candidateCell, candidateValue))
                {
                    continue;
                }
                int count = Physics.OverlapSphereNonAlloc(
                    candidate - Origin.position,
                    DroneClearanceRadius,
                    ExteriorOverlaps,
                    StructuralLayerMask,
                    QueryTriggerInteraction.Ignore);
                if (count >= ExteriorOverlaps.Length)
                {
                    rejectionReason = DTIODirectDoorScanRejectReason.ExteriorOverlapSaturated;
                    return false;
                }
                bool collidesWithOtherDoor = false;
                for (int i = 0; i < count; i++)
                {
                    Collider collider = ExteriorOverlaps[i];
                    if (!IsStructuralCollider(collider))
                    {
                        continue;
                    }
                    // ClosestPoint works in physics space, so the result is shifted back to world
                    // coordinates before the door-from-collider lookup.
                    Vector3 closest = collider.ClosestPoint(
                        candidate - Origin.position) + Origin.position;
                    Vector3i colliderDoor;
                    BlockValue colliderDoorValue;
                    bool colliderBelongsToMasterDoor =
                        DTIODoorTraversalAuthority.TryResolveDoorFromColliderHit(
                            world, collider, exteriorDirection, closest,
                            out colliderDoor, out colliderDoorValue)
                        && colliderDoor == masterDoorPosition;
                    // The door being breached naturally overlaps a point right next to it, so its
                    // own colliders are allowed.
                    if (colliderBelongsToMasterDoor)
                    {
                        continue;
                    }
                    collidesWithOtherDoor = true;
                    break;
                }
                if (collidesWithOtherDoor)
                {
                    rejectionReason =
                        DTIODirectDoorScanRejectReason.ExteriorColliderBlocked;
                    continue;
                }
                exteriorPoint = candidate;
                rejectionReason = DTIODirectDoorScanRejectReason.None;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Flood-fills the layer from the seed cell across passable cells inside the padded
        /// sleeper-volume box. It records the cavity's cells, the cell probes, each closed-door
        /// cell reached and the interior cell it was reached from. Any probe failure or limit hit
        /// aborts the whole build. Revision and expiry are assigned only when the fill finishes.
        /// </summary>
        private static bool BuildObservation(
            World world,
            CavityObservation observation,
            Vector3i seedCell,
            int volumeId,
            Vector3i volumeMin,
            Vector3i volumeMax,
            out DTIODirectDoorScanRejectReason rejectionReason)
        {
            observation.Reset();
            observation.Active = true;
            observation.VolumeId = volumeId;
            observation.SeedCell = seedCell;
            // The volume max is exclusive, just as in TryFindContainingSleeperVolume, and both
            // corners are padded by CavityVolumePadding.
            observation.VolumeMin = volumeMin - new Vector3i(
                CavityVolumePadding, CavityVolumePadding, CavityVolumePadding);
            observation.VolumeMaxExclusive = volumeMax + new Vector3i(
                CavityVolumePadding, CavityVolumePadding, CavityVolumePadding);
            CellProbe seedProbe;
            // The seed must probe as a passable cell that is not a closed door. Without a more
            // specific probe reason, the failure is reported as InvalidContext.
            if (!TryProbeCell(world, observation, seedCell, out seedProbe, out rejectionReason)
                || seedProbe.IsClosedDoor || !seedProbe.IsPassable)
            {
                rejectionReason = rejectionReason == DTIODirectDoorScanRejectReason.None
                    ? DTIODirectDoorScanRejectReason.InvalidContext : rejectionReason;
                return false;
            }
            observation.Visited.Add(seedCell);
            observation.Frontier.Enqueue(seedCell);
            Vector3i cavityKey = seedCell;
            while (observation.Frontier.Count > 0)
            {
                Vector3i current = observation.Frontier.Dequeue();
                for (int i = 0; i < HorizontalDirections.Length; i++)
                {
                    Vector3i neighbor = current + HorizontalDirections[i];
                    // Closed-door and blocked cells are never added to Visited, so they can be
                    // reached again from other interior cells. The Probes cache makes the repeat
                    // reads free, and AddDoorContact skips repeated pairs.
                    if (!ContainsExclusive(observation.VolumeMin,
                            observation.VolumeMaxExclusive, neighbor)
                        || observation.Visited.Contains(neighbor))
                    {
                        continue;
                    }
                    CellProbe probe;
                    if (!TryProbeCell(world, observation, neighbor,
                            out probe, out rejectionReason))
                    {
                        return false;
                    }
                    // A closed door is recorded as a contact with the interior cell it was reached
                    // from and is not expanded, so the cavity stops at doors.
                    if (probe.IsClosedDoor)
                    {
                        if (!AddDoorContact(observation, neighbor, current))
                        {
                            rejectionReason = DTIODirectDoorScanRejectReason.DoorContactLimit;
                            return false;
                        }
                        continue;
                    }
                    if (!probe.IsPassable)
                    {
                        continue;
                    }
                    // The check comes before the add, so Visited never grows past CavityNodeMax
                    // cells.
                    if (observation.Visited.Count >= CavityNodeMax)
                    {
                        rejectionReason = DTIODirectDoorScanRejectReason.CavityNodeLimit;
                        return false;
                    }
                    observation.Visited.Add(neighbor);
                    observation.Frontier.Enqueue(neighbor);
                    // CavityKey becomes the smallest visited cell in x-then-y-then-z order. Every
                    // seed inside the same cavity gives the same key.
                    if (IsLexicographicallyBefore(neighbor, cavityKey))
                    {
                        cavityKey = neighbor;
                    }
                }
            }
            observation.CavityKey = cavityKey;
            observation.Revision = nextObservationRevision++;
            observation.ExpiresAt = Time.time + CavityObservationLifetimeSeconds;
            observation.LastUsedAt = Time.time;
            observation.NextReuseLogAt = 0f;
            rejectionReason = DTIODirectDoorScanRejectReason.None;
            return true;
        }

        /// <summary>
        /// Reads a cell once per observation and caches the result. It fails when the probe budget
        /// is spent or the chunk is not loaded. A cell is a closed door if it resolves to a door
        /// that is not open, and passable if it is neither a closed door nor movement-blocking.
        /// Open doors therefore fall through to the movement-block test. Masters of closed doors
        /// are kept so that InvalidateAt can react to changes at them.
        /// </summary>
        private static bool TryProbeCell(
            World world,
            CavityObservation observation,
            Vector3i position,
            out CellProbe probe,
            out DTIODirectDoorScanRejectReason rejectionReason)
        {
            if (observation.Probes.TryGetValue(position, out probe))
            {
                rejectionReason = DTIODirectDoorScanRejectReason.None;
                return true;
            }
            if (observation.ProbeCount >= CavityProbeBudget)
            {
                rejectionReason = DTIODirectDoorScanRejectReason.RawProbeLimit;
                return false;
            }
            if (!IsLoadedCell(world, position))
            {
                rejectionReason = DTIODirectDoorScanRejectReason.ChunkUnavailable;
                return false;
            }
            BlockValue value = world.GetBlock(position);
            Vector3i master;
            BlockValue masterValue;
            bool isDoor = DTIODoorTraversalAuthority.TryResolveDoorBlock(
                              world, position, value, out master, out masterValue)
                          && !DTIODoorTraversalAuthority.IsDoorOpen(world, master, masterValue);
            bool isPassable = !isDoor && !IsMovementBlocked(world, position, value);
            probe = new CellProbe(value, isDoor, isPassable);
            observation.Probes.Add(position, probe);
            observation.ProbeCount++;
            if (isDoor)
            {
                observation.DoorMasterPositions.Add(master);
            }
            rejectionReason = DTIODirectDoorScanRejectReason.None;
            return true;
        }

        /// <summary>
        /// The same door/interior pair is accepted again without being added. The same door cell
        /// reached from a different interior cell counts as a new contact. It returns false only
        /// when a new pair would exceed DoorContactMax.
        /// </summary>
        private static bool AddDoorContact(
            CavityObservation observation, Vector3i contactCell, Vector3i interiorCell)
        {
            for (int i = 0; i < observation.Contacts.Count; i++)
            {
                DoorContact contact = observation.Contacts[i];
                if (contact.ContactCell == contactCell && contact.InteriorCell == interiorCell)
                {
                    return true;
                }
            }
            if (observation.Contacts.Count >= DoorContactMax)
            {
                return false;
            }
            observation.Contacts.Add(new DoorContact(contactCell, interiorCell));
            return true;
        }

        /// <summary>
        /// Among the sleeper volumes listed on the target's chunk, picks the one with the smallest
        /// box volume that holds the cell, with max exclusive. Each axis size is clamped to at
        /// least 1 and multiplied as a long. For example, boxes of 10x5x10 and 4x3x4 give 500 and
        /// 48, so the second wins. Ties keep the first listed, and volumes whose lookup throws are
        /// skipped.
        /// </summary>
        private static bool TryFindContainingSleeperVolume(
            World world,
            Vector3i targetCell,
            out int volumeId,
            out Vector3i volumeMin,
            out Vector3i volumeMax)
        {
            volumeId = -1;
            volumeMin = Vector3i.zero;
            volumeMax = Vector3i.zero;
            Chunk chunk = world.GetChunkFromWorldPos(targetCell) as Chunk;
            if (chunk == null || !chunk.IsInitialized)
            {
                return false;
            }
            List<int> volumeIds = chunk.GetSleeperVolumes();
            if (volumeIds == null)
            {
                return false;
            }
            long bestVolume = long.MaxValue;
            for (int i = 0; i < volumeIds.Count; i++)
            {
                SleeperVolume volume;
                try
                {
                    volume = world.GetSleeperVolume(volumeIds[i]);
                }
                catch
                {
                    continue;
                }
                if (volume == null || !ContainsExclusive(volume.BoxMin, volume.BoxMax, targetCell))
                {
                    continue;
                }
                Vector3i size = volume.BoxMax - volume.BoxMin;
                long area = (long)Math.Max(1, size.x)
                    * (long)Math.Max(1, size.y)
                    * Math.Max(1, size.z);
                if (area < bestVolume)
                {
                    bestVolume = area;
                    volumeId = volumeIds[i];
                    volumeMin = volume.BoxMin;
                    volumeMax = volume.BoxMax;
                }
            }
            return volumeId >= 0;
        }

        /// <summary>
        /// Maps a door's rotated forward vector to the world X or Z axis, without sign. The vector
        /// must be nearly horizontal, with |y| at most 0.05, or the result is NonVerticalDoor. Its
        /// larger horizontal component must be at least 0.98 after normalizing, or the result is
        /// DiagonalDoor. For example, (0.995,0,0.1) maps to X, while (0.7,0,0.7) is rejected as
        /// diagonal.
        /// </summary>
        private static bool TryResolveUnsignedDoorAxis(
            BlockValue doorValue,
            out Vector3i unsignedAxis,
            out DTIODirectDoorScanRejectReason rejectionReason)
        {
            unsignedAxis = Vector3i.zero;
            rejectionReason = DTIODirectDoorScanRejectReason.NonVerticalDoor;
            Block block = doorValue.Block;
            if (block == null || block.shape == null)
            {
                return false;
            }
            Vector3 forward = block.shape.GetRotation(doorValue) * Vector3.forward;
            if (Mathf.Abs(forward.y) > 0.05f)
            {
                return false;
            }
            forward.y = 0f;
            if (forward.sqrMagnitude <= 0.001f)
            {
                return false;
            }
            forward.Normalize();
            if (Mathf.Max(Mathf.Abs(forward.x), Mathf.Abs(forward.z)) < 0.98f)
            {
                rejectionReason = DTIODirectDoorScanRejectReason.DiagonalDoor;
                return false;
            }
            unsignedAxis = Mathf.Abs(forward.x) >= Mathf.Abs(forward.z)
                ? new Vector3i(1, 0, 0) : new Vector3i(0, 0, 1);
            rejectionReason = DTIODirectDoorScanRejectReason.None;
            return true;
        }

        /// <summary>
        /// Classifies a resolved door as OpenAuthorized, BreachAuthorized or HardBlocked, and
        /// builds a one-line evidence string. When a composite door is found, the classification
        /// uses its master block. breachRoleEligible means not powered and locked in some way,
        /// whatever the door's health.
        /// </summary>
        private static DTIODirectDoorBarrierState ClassifyDoor(
            World world,
            Vector3i resolvedPosition,
            BlockValue resolvedValue,
            out string evidence,
            out bool breachRoleEligible)
        {
            Block block = resolvedValue.Block;
            TileEntityComposite composite;
            TEFeatureDoor door;
            Vector3i masterPosition;
            BlockValue masterValue;
            bool hasDoor = DTIODoorTraversalAuthority.TryGetCompositeDoor(
                world, resolvedPosition, resolvedValue,
                out masterPosition, out masterValue, out composite, out door);
            if (hasDoor)
            {
                resolvedPosition = masterPosition;
                resolvedValue = masterValue;
                block = resolvedValue.Block;
            }
            bool powered = block is BlockPoweredDoor;
            bool closetLocked = block != null && block.HasTag(BlockTags.Door_Locked);
            bool locked = hasDoor && door != null && door.lockFeature != null && door.lockFeature.IsLocked();
            bool needsLockpicking = hasDoor && door != null && door.lockpickFeature != null
                                    && door.lockpickFeature.NeedsLockpicking();
            int remainingHealth = GetRemainingHealth(resolvedValue);
            breachRoleEligible = !powered && (locked || needsLockpicking || closetLocked);
            evidence = "target-cavity-door-classified block=" + resolvedPosition.ToString()
                + " blockName=" + (block != null ? block.GetBlockName() : "unknown")
                + " remainingHealth=" + remainingHealth.ToString()
                + " breachHealthPolicy=remaining-health-1.."
                + MaximumDirectDoorBreachRemainingHealth.ToString()
                + " locked=" + locked.ToString()
                + " needsLockpicking=" + needsLockpicking.ToString()
                + " closet=" + closetLocked.ToString()
                + " powered=" + powered.ToString()
                + " composite=" + hasDoor.ToString();
            bool canOpen;
            // OpenAuthorized needs a non-powered composite door with no active lock or lockpick
            // need, where CanOpen succeeds and its out flag is false. The closet-lock tag is not
            // part of this test.
            if (!powered && hasDoor && door != null && !locked && !needsLockpicking
                && door.CanOpen(out canOpen) && !canOpen)
            {
                return DTIODirectDoorBarrierState.OpenAuthorized;
            }
            // An eligible door whose health is outside 1 to 1000 falls through to HardBlocked, and
            // so does a powered door.
            if (breachRoleEligible && remainingHealth > 0
                && remainingHealth <= MaximumDirectDoorBreachRemainingHealth)
            {
                return DTIODirectDoorBarrierState.BreachAuthorized;
            }
            return DTIODirectDoorBarrierState.HardBlocked;
        }

        /// <summary>
        /// Air and blocks that cannot be resolved never block movement. Other blocks decide through
        /// their own IsMovementBlocked with no particular face.
        /// </summary>
        private static bool IsMovementBlocked(World world, Vector3i position, BlockValue value)
        {
            Block block = value.Block;
            return block != null && !value.isair && block.IsMovementBlocked(
                world, position, value, BlockFace.None);
        }

        /// <summary>
        /// A cell counts as loaded only when its chunk exists and is initialized. Reading an
        /// unloaded cell would not reflect the real block.
        /// </summary>
        private static bool IsLoadedCell(World world, Vector3i position)
        {
            Chunk chunk = world.GetChunkFromWorldPos(position) as Chunk;
            return chunk != null && chunk.IsInitialized;
        }

        /// <summary>
        /// Decides whether a collider counts as world geometry for the clearance tests. Disabled,
        /// trigger and entity-owned colliders never count. Colliders on the listed layers, block or
        /// terrain colliders, and the two layer-and-tag combinations do.
        /// </summary>
        private static bool IsStructuralCollider(Collider collider)
        {
            if (collider == null || !collider.enabled || collider.isTrigger
                || collider.GetComponentInParent<Entity>() != null)
            {
                return false;
            }
            int layer = collider.gameObject.layer;
            if (layer == 16 || layer == 23 || layer == 28 || layer == 30)
            {
                return true;
            }
            if (GameUtils.IsBlockOrTerrain(collider))
            {
                return true;
            }
            return layer == 21 && collider.CompareTag("Physics")
                   || layer == 19 && collider.CompareTag("LargeEntityBlocker");
        }

        /// <summary>
        /// Counts builds per Time.frameCount. The first call on a new frame resets the count, so up
        /// to MaxCavityBuildsPerServerFrame builds succeed each frame.
        /// </summary>
        private static bool TryClaimBuildBudget()
        {
            int frame = Time.frameCount;
            if (buildFrame != frame)
            {
                buildFrame = frame;
                buildsThisFrame = 0;
            }
            if (buildsThisFrame >= MaxCavityBuildsPerServerFrame)
            {
                return false;
            }
            buildsThisFrame++;
            return true;
        }

        /// <summary>
        /// A cache hit needs an unexpired entry for the same cell. A target that has moved to
        /// another cell is scanned again at once.
        /// </summary>
        private static bool TryGetNoDoorConstraint(
            int targetEntityId,
            Vector3i targetCell,
            out NoDoorConstraintCacheEntry entry)
        {
            return NoDoorConstraintByTarget.TryGetValue(targetEntityId, out entry)
                && entry.ExpiresAt >= Time.time
                && entry.TargetCell == targetCell;
        }

        /// <summary>
        /// When the cache is full and a new target arrives, it is emptied entirely rather than
        /// trimmed. Updating an existing target never triggers this.
        /// </summary>
        private static void RememberNoDoorConstraint(
            int targetEntityId,
            Vector3i targetCell,
            DTIODirectDoorScanRejectReason reason)
        {
            if (NoDoorConstraintByTarget.Count >= 64
                && !NoDoorConstraintByTarget.ContainsKey(targetEntityId))
            {
                NoDoorConstraintByTarget.Clear();
            }
            NoDoorConstraintByTarget[targetEntityId] = new NoDoorConstraintCacheEntry(
                targetCell, Time.time + CavityObservationLifetimeSeconds, reason);
        }

        /// <summary>
        /// Returns the first live, unexpired slot, in array order, whose layer footprint holds the
        /// cell.
        /// </summary>
        private static CavityObservation FindReusableObservation(Vector3i targetCell)
        {
            for (int i = 0; i < Observations.Length; i++)
            {
                CavityObservation observation = Observations[i];
                if (observation.Active
                    && observation.ExpiresAt >= Time.time
                    && observation.ContainsCellOnSeedLayer(targetCell))
                {
                    return observation;
                }
            }
            return null;
        }

        /// <summary>
        /// Revisions at or below zero never match, so a default barrier or an unset authorization
        /// cannot find a slot.
        /// </summary>
        private static CavityObservation FindObservationByRevision(long revision)
        {
            if (revision <= 0L)
            {
                return null;
            }
            for (int i = 0; i < Observations.Length; i++)
            {
                CavityObservation observation = Observations[i];
                if (observation.Active && observation.Revision == revision)
                {
                    return observation;
                }
            }
            return null;
        }

        /// <summary>
        /// Hands out the first inactive or expired slot. If every slot is live, it hands out the
        /// one with the smallest LastUsedAt, starting the comparison from slot 0. The chosen slot
        /// is always reset before it is returned.
        /// </summary>
        private static CavityObservation AcquireObservationSlot()
        {
            CavityObservation oldest = Observations[0];
            for (int i = 0; i < Observations.Length; i++)
            {
                CavityObservation observation = Observations[i];
                if (!observation.Active || observation.ExpiresAt < Time.time)
                {
                    observation.Reset();
                    return observation;
                }
                if (observation.LastUsedAt < oldest.LastUsedAt)
                {
                    oldest = observation;
                }
            }
            oldest.Reset();
            return oldest;
        }

        private static CavityObservation[] CreateObservations()
        {
            CavityObservation[] values = new CavityObservation[MaxActiveCavities];
            for (int i = 0; i < values.Length; i++)
            {
                values[i] = new CavityObservation();
            }
            return values;
        }

        /// <summary>
        /// Half-open box test: the minimum is inclusive and the maximum exclusive on all three
        /// axes.
        /// </summary>
        private static bool ContainsExclusive(
            Vector3i minimum, Vector3i maximumExclusive, Vector3i position)
        {
            return position.x >= minimum.x && position.y >= minimum.y && position.z >= minimum.z
                && position.x < maximumExclusive.x && position.y < maximumExclusive.y
                && position.z < maximumExclusive.z;
        }

        /// <summary>
        /// True only for (±1,0,0) and (0,0,±1).
        /// </summary>
        private static bool IsHorizontalUnitAxis(Vector3i value)
        {
            return value.y == 0 && Math.Abs(value.x) + Math.Abs(value.z) == 1;
        }

        /// <summary>
        /// Compares only the magnitudes of x and z, so (0,0,-1) is parallel to (0,0,1) and y is
        /// ignored.
        /// </summary>
        private static bool IsParallelAxis(Vector3i signedAxis, Vector3i unsignedAxis)
        {
            return Math.Abs(signedAxis.x) == Math.Abs(unsignedAxis.x)
                   && Math.Abs(signedAxis.z) == Math.Abs(unsignedAxis.z);
        }

        /// <summary>
        /// Strict order by x, then y, then z. Equal vectors are not before each other, which keeps
        /// tie-breaks stable.
        /// </summary>
        private static bool IsLexicographicallyBefore(Vector3i candidate, Vector3i current)
        {
            if (candidate.x != current.x)
            {
                return candidate.x < current.x;
            }
            if (candidate.y != current.y)
            {
                return candidate.y < current.y;
            }
            return candidate.z < current.z;
        }

        private static DTIODirectDoorScanDiagnostics CreateScanDiagnostics(
            DTIODirectDoorScanRejectReason rejectionReason,
            int rawProbeCount, int doorCandidateCount,
            bool hasFirstCandidate, Vector3i firstCandidatePosition)
        {
            return new DTIODirectDoorScanDiagnostics(
                rejectionReason, rawProbeCount, doorCandidateCount,
                hasFirstCandidate, firstCandidatePosition);
        }

        /// <summary>
        /// Keeps the first rejection recorded. Later calls cannot overwrite it unless it is still
        /// None.
        /// </summary>
        private static void SetFirstRejection(
            ref DTIODirectDoorScanRejectReason current,
            DTIODirectDoorScanRejectReason candidate)
        {
            if (current == DTIODirectDoorScanRejectReason.None)
            {
                current = candidate;
            }
        }

        /// <summary>
        /// Remaining health is MaxDamage, clamped to at least 1, minus the current damage clamped
        /// to [0, MaxDamage]. For example, MaxDamage 800 with damage 950 gives 0. A null block
        /// gives int.MaxValue, which always fails the breach health cap.
        /// </summary>
        private static int GetRemainingHealth(BlockValue blockValue)
        {
            Block block = blockValue.Block;
            if (block == null)
            {
                return int.MaxValue;
            }
            int maxDamage = Math.Max(1, block.MaxDamage);
            int currentDamage = Math.Max(0, Math.Min(
                maxDamage, blockValue.damage));
            return Math.Max(0, maxDamage - currentDamage);
        }

        /// <summary>
        /// Writes a decision log line only for breach-eligible barriers. Selecting the same target,
        /// door and state again does nothing, so repeated scans do not spam the log. A different
        /// decision replaces the record, first logging a cancel if the old one was authorized.
        /// </summary>
        private static void RecordDoorBreachDecision(
            EntityDrone drone,
            EntityAlive target,
            DTIODirectDoorBarrier barrier)
        {
            if (drone == null || target == null || !barrier.BreachRoleEligible)
            {
                return;
            }
            DoorBreachRecord current;
            if (BreachRecordByDrone.TryGetValue(drone.entityId, out current))
            {
                if (current.TargetEntityId == target.entityId
                    && current.DoorPosition == barrier.DoorPosition
                    && current.DecisionState == barrier.State)
                {
                    return;
                }
                CancelDoorBreachRecord(drone.entityId, "door-or-target-reassigned");
            }
            DoorBreachRecord record = new DoorBreachRecord(
                target.entityId,
                barrier.DoorPosition,
                barrier.DoorBlockName,
                barrier.DoorRemainingHealth,
                barrier.State);
            BreachRecordByDrone[drone.entityId] = record;
            // The outcome label shows why an eligible door was not authorized: health above the
            // cap or some other block reason.
            string outcome = barrier.State == DTIODirectDoorBarrierState.BreachAuthorized
                ? "breach-candidate"
                : barrier.DoorRemainingHealth > MaximumDirectDoorBreachRemainingHealth
                    ? "health-cap-rejected"
                    : "hard-blocked";
            LogDoorBreachRecord(
                "decision", drone.entityId, target.entityId, barrier.DoorPosition,
                barrier.DoorBlockName, barrier.DoorRemainingHealth,
                "outcome=" + outcome + " state=" + barrier.State.ToString());
        }

        /// <summary>
        /// Makes sure the drone's record matches this target and door, replacing it if needed. It
        /// then flags the record as authorized and logs that once, however often authorization is
        /// renewed.
        /// </summary>
        private static void RecordDoorBreachAuthorization(
            EntityDrone drone,
            EntityAlive target,
            DTIODirectDoorBarrier barrier)
        {
            DoorBreachRecord record;
            if (!BreachRecordByDrone.TryGetValue(drone.entityId, out record)
                || record.TargetEntityId != target.entityId
                || record.DoorPosition != barrier.DoorPosition)
            {
                CancelDoorBreachRecord(
                    drone.entityId, "door-or-target-reassigned");
                record = new DoorBreachRecord(
                    target.entityId,
                    barrier.DoorPosition,
                    barrier.DoorBlockName,
                    barrier.DoorRemainingHealth,
                    barrier.State);
                BreachRecordByDrone[drone.entityId] = record;
            }
            if (record.Authorized)
            {
                return;
            }
            record.Authorized = true;
            // The first time-based progress line waits one interval after authorization.
            record.NextProgressLogAt = Time.time + BreachProgressLogIntervalSeconds;
            LogDoorBreachRecord(
                "authorized", drone.entityId, target.entityId, barrier.DoorPosition,
                barrier.DoorBlockName, barrier.DoorRemainingHealth,
                "outcome=exact-door-damage-enabled observation="
                    + barrier.ObservationRevision.ToString());
        }

        /// <summary>
        /// Logs breach progress for the authorized door when health has dropped by at least 100
        /// since the last line, or when a second has passed and it has dropped at all. For example,
        /// with the last line at 900, a reading of 850 after 0.4 s logs nothing, while a reading of
        /// 780 logs delta 120.
        /// </summary>
        private static void RecordDoorBreachProgress(
            EntityDrone drone,
            EntityAlive target,
            Vector3i doorPosition,
            Block block,
            int remainingHealth)
        {
            DoorBreachRecord record;
            if (drone == null || target == null
                || !BreachRecordByDrone.TryGetValue(drone.entityId, out record)
                || !record.Authorized
                || record.TargetEntityId != target.entityId
                || record.DoorPosition != doorPosition)
            {
                return;
            }
            // The last observed health is always updated, even without a log line, so completion
            // and cancel totals stay current.
            record.LastObservedRemainingHealth = remainingHealth;
            int damageSinceLoggedProgress =
                record.LastLoggedRemainingHealth - remainingHealth;
            // Health that is unchanged or higher, such as after a repair, never produces a
            // progress line.
            if (damageSinceLoggedProgress <= 0)
            {
                return;
            }
            bool progressCheckpoint =
                damageSinceLoggedProgress >= BreachProgressLogDamageStep;
            bool timingElapsed = Time.time >= record.NextProgressLogAt;
            if (!progressCheckpoint && !timingElapsed)
            {
                return;
            }
            int previousLoggedHealth = record.LastLoggedRemainingHealth;
            record.LastLoggedRemainingHealth = remainingHealth;
            record.NextProgressLogAt = Time.time + BreachProgressLogIntervalSeconds;
            string blockName = block != null ? block.GetBlockName() : record.BlockName;
            LogDoorBreachRecord(
                "progress", drone.entityId, target.entityId, doorPosition, blockName,
                remainingHealth,
                "previousHealth=" + previousLoggedHealth.ToString()
                + " delta=" + damageSinceLoggedProgress.ToString()
                + " totalDamage="
                + (record.InitialRemainingHealth - remainingHealth).ToString());
        }

        /// <summary>
        /// Logs the health-cap refusal once per record, using the record's block name when the
        /// block is null.
        /// </summary>
        private static void RecordDoorBreachHealthCapRejection(
            EntityDrone drone,
            EntityAlive target,
            Vector3i doorPosition,
            Block block,
            int remainingHealth)
        {
            DoorBreachRecord record;
            if (drone == null || target == null
                || !BreachRecordByDrone.TryGetValue(drone.entityId, out record)
                || record.HealthCapRejected)
            {
                return;
            }
            record.HealthCapRejected = true;
            string blockName = block != null ? block.GetBlockName() : record.BlockName;
            LogDoorBreachRecord(
                "rejected", drone.entityId, target.entityId, doorPosition, blockName,
                remainingHealth, "outcome=health-cap-revalidation");
        }

        /// <summary>
        /// Logs a completed line with total damage from the first to the last observed health, then
        /// drops the record. Unauthorized records or records for another target are left as they
        /// are.
        /// </summary>
        private static void CompleteDoorBreachRecord(
            EntityDrone drone, EntityAlive target, string outcome)
        {
            DoorBreachRecord record;
            if (drone == null || target == null
                || !BreachRecordByDrone.TryGetValue(drone.entityId, out record)
                || !record.Authorized
                || record.TargetEntityId != target.entityId)
            {
                return;
            }
            LogDoorBreachRecord(
                "completed", drone.entityId, target.entityId, record.DoorPosition,
                record.BlockName, record.LastObservedRemainingHealth,
                "outcome=" + outcome + " totalDamage="
                + (record.InitialRemainingHealth
                    - record.LastObservedRemainingHealth).ToString());
            BreachRecordByDrone.Remove(drone.entityId);
        }

        /// <summary>
        /// Logs only. The record stays in the dictionary, so callers remove or overwrite it
        /// afterwards.
        /// </summary>
        private static void CancelDoorBreachRecord(int droneEntityId, string outcome)
        {
            DoorBreachRecord record;
            if (!BreachRecordByDrone.TryGetValue(droneEntityId, out record)
                || !record.Authorized)
            {
                return;
            }
            LogDoorBreachRecord(
                "cancelled", droneEntityId, record.TargetEntityId, record.DoorPosition,
                record.BlockName, record.LastObservedRemainingHealth,
                "outcome=" + outcome + " totalDamage="
                + (record.InitialRemainingHealth
                    - record.LastObservedRemainingHealth).ToString());
        }

        /// <summary>
        /// Single format shared by every door-breach-record log line, with null names and details
        /// replaced.
        /// </summary>
        private static void LogDoorBreachRecord(
            string eventName,
            int droneEntityId,
            int targetEntityId,
            Vector3i doorPosition,
            string blockName,
            int remainingHealth,
            string details)
        {
            DTIOLog.Combat(
                "door-breach-record",
                "session=" + DoorBreachRecordSession + " event=" + eventName
                + " drone=" + droneEntityId.ToString()
                + " target=" + targetEntityId.ToString()
                + " door=" + doorPosition.ToString()
                + " blockName=" + (blockName ?? "unknown")
                + " remainingHealth=" + remainingHealth.ToString()
                + " maximum="
                + MaximumDirectDoorBreachRemainingHealth.ToString()
                + " " + (details ?? string.Empty));
        }

        /// <summary>
        /// Summary of one flood-fill attempt. On failure it is written before Reset, so the partial
        /// counts are still visible.
        /// </summary>
        private static void LogObservationBuild(
            CavityObservation observation, DTIODirectDoorScanRejectReason result)
        {
            DTIOLog.Combat(
                "cavity-bfs-executed",
                "result=" + result.ToString()
                + " revision=" + observation.Revision.ToString()
                + " cavityKey=" + observation.CavityKey.ToString()
                + " volume=" + observation.VolumeId.ToString()
                + " seed=" + observation.SeedCell.ToString()
                + " visited=" + observation.Visited.Count.ToString()
                + " probes=" + observation.ProbeCount.ToString()
                + " contacts=" + observation.Contacts.Count.ToString()
                + " barriers=" + observation.Barriers.Count.ToString()
                + " barrierReject=" + observation.DoorBuildReject.ToString());
        }

        /// <summary>
        /// Cached result of reading one cell. IsClosedDoor and IsPassable are never both true.
        /// </summary>
        private struct CellProbe
        {
            internal readonly BlockValue Value;
            internal readonly bool IsClosedDoor;
            internal readonly bool IsPassable;

            internal CellProbe(BlockValue value, bool isClosedDoor, bool isPassable)
            {
                Value = value;
                IsClosedDoor = isClosedDoor;
                IsPassable = isPassable;
            }
        }

        /// <summary>
        /// A closed-door cell and the interior cavity cell next to it from which the fill reached
        /// it. The two differ by one horizontal unit step.
        /// </summary>
        private struct DoorContact
        {
            internal readonly Vector3i ContactCell;
            internal readonly Vector3i InteriorCell;

            internal DoorContact(Vector3i contactCell, Vector3i interiorCell)
            {
                ContactCell = contactCell;
                InteriorCell = interiorCell;
            }
        }

        /// <summary>
        /// One pooled flood-fill result. Active false marks a free slot. Reset clears every field
        /// but keeps the collection instances for reuse.
        /// </summary>
        private sealed class CavityObservation
        {
            internal bool Active;
            internal int VolumeId;
            internal Vector3i VolumeMin;
            internal Vector3i VolumeMaxExclusive;
            internal Vector3i SeedCell;
            internal Vector3i CavityKey;
            internal int ProbeCount;
            internal long Revision;
            internal float ExpiresAt;
            internal float LastUsedAt;
            internal float NextReuseLogAt;
            internal DTIODirectDoorScanRejectReason DoorBuildReject;

            /// <summary>
            /// The argument's y is replaced by the seed's y. Any cell directly above or below a
            /// cavity cell therefore counts as inside.
            /// </summary>
            internal bool ContainsCellOnSeedLayer(Vector3i cell)
            {
                cell.y = SeedCell.y;
                return Visited.Contains(cell);
            }

            internal bool ContainsTarget(Vector3 targetWorld)
            {
                return ContainsCellOnSeedLayer(World.worldToBlockPos(targetWorld));
            }

            /// <summary>
            /// Uses the same projection as ContainsTarget, so a drone hovering above the cavity
            /// counts as inside it.
            /// </summary>
            internal bool ContainsDrone(Vector3 droneWorld)
            {
                return ContainsCellOnSeedLayer(World.worldToBlockPos(droneWorld));
            }

            internal void Reset()
            {
                Active = false;
                VolumeId = -1;
                VolumeMin = Vector3i.zero;
                VolumeMaxExclusive = Vector3i.zero;
                SeedCell = Vector3i.zero;
                CavityKey = Vector3i.zero;
                ProbeCount = 0;
                Revision = 0;
                ExpiresAt = 0f;
                LastUsedAt = 0f;
                NextReuseLogAt = 0f;
                DoorBuildReject = DTIODirectDoorScanRejectReason.None;
                Frontier.Clear();
                Visited.Clear();
                Probes.Clear();
                Contacts.Clear();
                Barriers.Clear();
                DoorMasterPositions.Clear();
            }

            internal readonly Queue<Vector3i> Frontier = new Queue<Vector3i>(CavityNodeMax);
            internal readonly HashSet<Vector3i> Visited = new HashSet<Vector3i>();
            internal readonly Dictionary<Vector3i, CellProbe> Probes =
                new Dictionary<Vector3i, CellProbe>(CavityProbeBudget);
            internal readonly List<DoorContact> Contacts = new List<DoorContact>(DoorContactMax);
            internal readonly List<DTIODirectDoorBarrier> Barriers =
                new List<DTIODirectDoorBarrier>(MaxDoorCandidates);
            internal readonly HashSet<Vector3i> DoorMasterPositions = new HashSet<Vector3i>();
        }

        /// <summary>
        /// Per-drone log state for one door breach. The immutable fields describe the decision, and
        /// the mutable ones track authorization, the last observed health and log throttling.
        /// </summary>
        private sealed class DoorBreachRecord
        {
            internal readonly int TargetEntityId;
            internal readonly Vector3i DoorPosition;
            internal readonly string BlockName;
            internal readonly int InitialRemainingHealth;
            internal readonly DTIODirectDoorBarrierState DecisionState;
            internal int LastObservedRemainingHealth;
            internal int LastLoggedRemainingHealth;
            internal float NextProgressLogAt;
            internal bool Authorized;
            internal bool HealthCapRejected;

            internal DoorBreachRecord(
                int targetEntityId,
                Vector3i doorPosition,
                string blockName,
                int initialRemainingHealth,
                DTIODirectDoorBarrierState decisionState)
            {
                TargetEntityId = targetEntityId;
                DoorPosition = doorPosition;
                BlockName = blockName ?? "unknown";
                InitialRemainingHealth = initialRemainingHealth;
                DecisionState = decisionState;
                LastObservedRemainingHealth = initialRemainingHealth;
                LastLoggedRemainingHealth = initialRemainingHealth;
                NextProgressLogAt = 0f;
                Authorized = false;
                HealthCapRejected = false;
            }
        }

        /// <summary>
        /// Door breach permission for one drone and one target, tied to an observation revision.
        /// PermitsExactDoorDamage re-checks all of it before each damage event.
        /// </summary>
        private struct Authorization
        {
            internal readonly int DroneEntityId;
            internal readonly int TargetEntityId;
            internal readonly Vector3i DoorPosition;
            internal readonly Vector3 DoorAimPointWorld;
            internal readonly long ObservationRevision;
            internal readonly float ExpiresAt;

            internal Authorization(
                int droneEntityId, int targetEntityId, Vector3i doorPosition,
                Vector3 doorAimPointWorld, long observationRevision, float expiresAt)
            {
                DroneEntityId = droneEntityId;
                TargetEntityId = targetEntityId;
                DoorPosition = doorPosition;
                DoorAimPointWorld = doorAimPointWorld;
                ObservationRevision = observationRevision;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// A drone's chosen barrier for a target, kept until the source observation's expiry at
        /// selection time.
        /// </summary>
        private struct DoorSelection
        {
            internal readonly int TargetEntityId;
            internal readonly DTIODirectDoorBarrier Barrier;
            internal readonly float ExpiresAt;

            internal DoorSelection(
                int targetEntityId, DTIODirectDoorBarrier barrier, float expiresAt)
            {
                TargetEntityId = targetEntityId;
                Barrier = barrier;
                ExpiresAt = expiresAt;
            }
        }

        /// <summary>
        /// Negative scan result for a target at one cell, with the reason reported back in scan
        /// diagnostics while it lasts.
        /// </summary>
        private struct NoDoorConstraintCacheEntry
        {
            internal readonly Vector3i TargetCell;
            internal readonly float ExpiresAt;
            internal readonly DTIODirectDoorScanRejectReason Reason;

            internal NoDoorConstraintCacheEntry(
                Vector3i targetCell,
                float expiresAt,
                DTIODirectDoorScanRejectReason reason)
            {
                TargetCell = targetCell;
                ExpiresAt = expiresAt;
                Reason = reason;
            }
        }
    }
}
