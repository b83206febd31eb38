/*
 * Builds and checks walking routes sized to a player's body, then stores them as immutable
 * records. DTIOPlayerRouteClearanceValidator samples each route segment and, at every sample,
 * tests a body cylinder against the block grid's collision boxes and a capsule against active
 * hazard colliders. DTIOUnitySceneColliderAuthority asks Unity physics the same question with an
 * overlap sphere at the start and a sphere-cast along the segment. In both checks, authorized
 * doors are the traversable exception. Positions are world coordinates and are shifted by
 * Origin.position into and out of Unity scene space around every physics query. The collider
 * authority keeps static result buffers, so IsStartOverlapCollider only holds meaning inside the
 * TryValidateCore call that just filled StartOverlaps.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Immutable record of one validated route: request and entity ids, key endpoints, the body
    /// profile and traversal provider used, timing values, and a private copy of the waypoints.
    /// </summary>
    internal sealed class DTIORouteProof
    {
        /// <summary>
        /// Kept private and read only through GetPoint and CopyWorldPoints, so no holder of the
        /// proof can change the waypoints after TotalLength has been computed from them.
        /// </summary>
        private readonly Vector3[] worldPoints;
        internal readonly int RequestId;
        internal readonly int DroneEntityId;
        internal readonly int OwnerEntityId;
        internal readonly int SubjectId;
        internal readonly DTIONavigationTaskKind TaskKind;
        internal readonly Vector3 RouteStartWorld;
        internal readonly Vector3 OwnerReferenceWorld;
        internal readonly Vector3 PlayerEndpointWorld;
        internal readonly Vector3 FlightEndpointWorld;
        internal readonly DTIOPlayerBodyProfile BodyProfile;
        internal readonly DTIOPlayerNavigationTraversalProvider TraversalProvider;
        /// <summary>
        /// CreatedAt and ExpiresAt are stored exactly as given; this class never compares them or
        /// checks that they are in order.
        /// </summary>
        internal readonly float CreatedAt;
        internal readonly float ExpiresAt;
        /// <summary>
        /// Sum of the straight segment lengths between consecutive waypoints. For example, (0,0,0),
        /// (3,0,0), (3,4,0) gives 3 + 4 = 7, and fewer than two points gives 0.
        /// </summary>
        internal readonly float TotalLength;
        internal readonly string Diagnostics;

        internal int PointCount { get { return worldPoints.Length; } }

        internal DTIORouteProof(int requestId, int droneEntityId, int ownerEntityId, int subjectId, DTIONavigationTaskKind taskKind,
            Vector3 routeStartWorld, Vector3 ownerReferenceWorld, Vector3 playerEndpointWorld, Vector3 flightEndpointWorld,
            DTIOPlayerBodyProfile bodyProfile, DTIOPlayerNavigationTraversalProvider traversalProvider,
            List<Vector3> points, float createdAt, float expiresAt, string diagnostics)
        {
            RequestId = requestId;
            DroneEntityId = droneEntityId;
            OwnerEntityId = ownerEntityId;
            SubjectId = subjectId;
            TaskKind = taskKind;
            RouteStartWorld = routeStartWorld;
            OwnerReferenceWorld = ownerReferenceWorld;
            PlayerEndpointWorld = playerEndpointWorld;
            FlightEndpointWorld = flightEndpointWorld;
            BodyProfile = bodyProfile;
            TraversalProvider = traversalProvider;
            CreatedAt = createdAt;
            ExpiresAt = expiresAt;
            // A null diagnostics string is stored as empty, so readers never need a null check.
            Diagnostics = diagnostics ?? string.Empty;
            // ToArray copies the caller's list, so later edits to that list do not reach the
            // proof. A null list becomes an empty array with PointCount 0.
            worldPoints = points != null ? points.ToArray() : new Vector3[0];
            float total = 0f;
            for (var idx = 1; idx < this.worldPoints.Length; idx++) total += Vector3.Distance(this.worldPoints[idx - 1], this.worldPoints[idx]);
            TotalLength = total;
        }

        /// <summary>
        /// No extra bounds check is made; an index outside 0..PointCount-1 throws from the array
        /// access.
        /// </summary>
        internal Vector3 GetPoint(int index) { return worldPoints[index]; }
        /// <summary>
        /// Returns a fresh list on each call, so the caller may edit it freely without touching the
        /// stored points.
        /// </summary>
        internal List<Vector3> CopyWorldPoints() { return new List<Vector3>(worldPoints); }
    }

    /// <summary>
    /// Immutable record of a connecting segment from StartWorld to EndWorld that joins the route
    /// with RouteRequestId at EntryWaypointIndex. Its door and start-overlap flags hold the same
    /// kinds of values that the collider authority's TryValidate and TryValidateEntryEscape take.
    /// </summary>
    internal sealed class DTIORouteJoinProof
    {
        internal readonly int RouteRequestId;
        internal readonly int EntryWaypointIndex;
        internal readonly Vector3 StartWorld;
        internal readonly Vector3 EndWorld;
        internal readonly float Length;
        internal readonly string Diagnostics;
        internal readonly bool HasConditionalDoor;
        internal readonly Vector3i ConditionalDoorPosition;
        internal readonly bool AllowsStartOverlapEscape;
        internal readonly bool AllowsFinalGhostEntry;

        /// <summary>
        /// The shorter constructors chain down to the full one, with no conditional door, a zero
        /// door position and both escape flags false.
        /// </summary>
        internal DTIORouteJoinProof(int routeRequestId, int entryWaypointIndex, Vector3 startWorld, Vector3 endWorld, string diagnostics)
            : this(routeRequestId, entryWaypointIndex, startWorld, endWorld, diagnostics, false, Vector3i.zero, false)
        {
        }

        internal DTIORouteJoinProof(int routeRequestId, int entryWaypointIndex, Vector3 startWorld, Vector3 endWorld, string diagnostics,
            bool hasConditionalDoor, Vector3i conditionalDoorPosition, bool allowsStartOverlapEscape)
            : this(routeRequestId, entryWaypointIndex, startWorld, endWorld, diagnostics,
            hasConditionalDoor, conditionalDoorPosition, allowsStartOverlapEscape, false)
        {
        }

        internal DTIORouteJoinProof(int routeRequestId, int entryWaypointIndex, Vector3 startWorld, Vector3 endWorld, string diagnostics,
            bool hasConditionalDoor, Vector3i conditionalDoorPosition, bool allowsStartOverlapEscape, bool allowsFinalGhostEntry)
        {
            RouteRequestId = routeRequestId;
            EntryWaypointIndex = entryWaypointIndex;
            StartWorld = startWorld;
            EndWorld = endWorld;
            // Length is the straight-line chord between the two ends, not the length of any path
            // between them.
            Length = Vector3.Distance(startWorld, endWorld);
            Diagnostics = diagnostics ?? string.Empty;
            HasConditionalDoor = hasConditionalDoor;
            ConditionalDoorPosition = conditionalDoorPosition;
            AllowsStartOverlapEscape = allowsStartOverlapEscape;
            AllowsFinalGhostEntry = allowsFinalGhostEntry;
        }
    }

    /// <summary>
    /// Player body size used for clearance sampling, with each dimension forced into a fixed range
    /// when it is built.
    /// </summary>
    internal struct DTIOPlayerBodyProfile
    {
        internal readonly float Radius;
        internal readonly float Height;
        internal readonly float FlightHeight;

        internal DTIOPlayerBodyProfile(float radius, float height)
        {
            // The radius is clamped to 0.22..0.55 whatever the player reports.
            Radius = Mathf.Clamp(radius, 0.22f, 0.55f);
            // The height is raised to at least the body's diameter plus 0.05. For example, radius
            // 0.5 with height 0.9 becomes 1.05.
            Height = Mathf.Max(Radius * 2f + 0.05f, height);
            // 62% of the height, clamped to 0.72..1.3. For example, height 1.8 gives 1.116, while
            // height 2.5 gives 1.55, which is capped at 1.3.
            FlightHeight = Mathf.Clamp(Height * 0.62f, 0.72f, 1.3f);
        }

        /// <summary>
        /// Without an owner the profile falls back to 0.3 and 1.8. When a character controller
        /// exists, its radius and height replace the entity's own values, and the constructor then
        /// clamps them.
        /// </summary>
        internal static DTIOPlayerBodyProfile FromPlayer(EntityPlayer owner)
        {
            float radius = owner != null ? owner.radius : 0.3f;
            float height = owner != null ? owner.height : 1.8f;
            if (owner != null && owner.m_characterController != null)
            {
                radius = owner.m_characterController.GetRadius();
                height = owner.m_characterController.GetHeight();
            }
            return new DTIOPlayerBodyProfile(radius, height);
        }
    }

    /// <summary>
    /// Block-grid clearance check for a whole waypoint list, with a Unity hazard overlap test at
    /// every sample point.
    /// </summary>
    internal static class DTIOPlayerRouteClearanceValidator
    {
        /// <summary>
        /// Largest gap between body samples along a segment; a shorter gap gives more samples and
        /// more block lookups.
        /// </summary>
        private const float SampleSpacing = 0.24f;
        // Walkable bodies may rest on the floor plane, which is zero
        // penetration rather than a blocker.
        private const float FloorEpsilon = 0.06f;

        /// <summary>
        /// bodyProfile is always set, even on failure. The method returns false with
        /// "invalid-route" when owner, contract or world is missing, or when there are fewer than
        /// two points. Otherwise it stops at the first sample that is blocked or hazardous.
        /// </summary>
        internal static bool TryValidate(EntityPlayer owner, DTIOPlayerNavigationPathContract contract, List<Vector3> worldPoints,
            out DTIOPlayerBodyProfile bodyProfile, out string diagnostics)
        {
            bodyProfile = DTIOPlayerBodyProfile.FromPlayer(owner);
            diagnostics = "invalid-route";
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (owner == null || contract == null || world == null || worldPoints == null || worldPoints.Count < 2)
            {
                return false;
            }

            int samples = 0;
            // One scratch list is shared by every sample. IsPlayerBodyClear clears it before each
            // block, so nothing carries over between samples.
            List<Bounds> collisionBounds = new List<Bounds>(4);
            for (var index = 1; index < worldPoints.Count; index++)
            {
                Vector3 start = worldPoints[index - 1];
                Vector3 end = worldPoints[index];
                float length = Vector3.Distance(start, end);
                // Number of sub-steps for this segment. For example, a 1.0 m segment needs
                // ceil(1.0 / 0.24) = 5 steps, giving 6 samples. A zero-length segment still takes
                // 1 step, so both of its (equal) ends are tested.
                int steps = Mathf.Max(1, Mathf.CeilToInt(length / SampleSpacing));
                // The loop bound includes step == steps, so both ends of every segment are
                // sampled. Each inner waypoint is therefore tested, and counted in samples, twice.
                for (var step = 0; step <= steps; step++)
                {
                    Vector3 feet = Vector3.Lerp(start, end, (float)step / steps);
                    samples++;
                    Vector3i blocker;
                    string blockerName;
                    if (!IsPlayerBodyClear(world, contract.TraversalProvider, feet, bodyProfile,
                        collisionBounds, out blocker, out blockerName))
                    {
                        // segment is the index of the segment's end waypoint, and sample is the
                        // running count over all earlier segments, not the position within this
                        // one.
                        diagnostics = "clearance-blocked segment=" + index +
                            " sample=" + samples + " block=" + blocker +
                            " blockName=" + blockerName +
                            " radius=" + bodyProfile.Radius.ToCultureInvariantString("0.###") +
                            " height=" + bodyProfile.Height.ToCultureInvariantString("0.###");
                        return false;
                    }
                    // The hazard test runs only after the block test has passed at the same point.
                    if (IntersectsActiveHazard(feet, bodyProfile, out string hazardName))
                    {
                        diagnostics = "active-hazard segment=" + index + " sample=" + samples + " hazard=" + hazardName;
                        return false;
                    }
                }
            }

            diagnostics = "clearance-approved samples=" + samples +
                " radius=" + bodyProfile.Radius.ToCultureInvariantString("0.###") +
                " height=" + bodyProfile.Height.ToCultureInvariantString("0.###");
            return true;
        }

        /// <summary>
        /// Models the body as a vertical cylinder of Radius around feet, trimmed by FloorEpsilon at
        /// both ends. Every block cell touched by the cylinder's bounding box is scanned, and each
        /// colliding box that overlaps it in height and comes within Radius horizontally blocks the
        /// body. The first such block is reported.
        /// </summary>
        internal static bool IsPlayerBodyClear(World world, DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 feet, DTIOPlayerBodyProfile bodyProfile, List<Bounds> collisionBounds,
            out Vector3i blocker, out string blockerName)
        {
            blocker = Vector3i.zero;
            blockerName = string.Empty;
            // Both ends are trimmed, so a floor whose top sits exactly at feet.y, or within 0.06
            // above it, is skipped. For example, feet at y 10.0 gives bodyMin 10.06, and a floor
            // box topping out at 10.0 fails the height-overlap test.
            float bodyMin = feet.y + FloorEpsilon;
            float bodyMax = feet.y + bodyProfile.Height - FloorEpsilon;
            // The cell range covers the body's square footprint. For example, feet.x 5.7 with
            // radius 0.3 spans 5.4..6.0, which is cells 5 and 6.
            int minX = Mathf.FloorToInt(feet.x - bodyProfile.Radius);
            int maxX = Mathf.FloorToInt(feet.x + bodyProfile.Radius);
            int minY = Mathf.FloorToInt(bodyMin);
            int maxY = Mathf.FloorToInt(bodyMax);
            int minZ = Mathf.FloorToInt(feet.z - bodyProfile.Radius);
            int maxZ = Mathf.FloorToInt(feet.z + bodyProfile.Radius);
            for (var y = minY; y <= maxY; y++)
            {
                for (var z = minZ; z <= maxZ; z++)
                {
                    for (var x = minX; x <= maxX; x++)
                    {
                        Vector3i blockPosition = new Vector3i(x, y, z);
                        BlockValue value = world.GetBlock(blockPosition);
                        Block block = value.Block;
                        // Blocks that are missing or do not collide with movement never block,
                        // whatever their boxes are.
                        if (block == null || !block.IsCollideMovement)
                        {
                            continue;
                        }
                        // A door-tagged block that the provider authorizes is skipped whether it
                        // is open or closed. The provider is only called for door blocks.
                        if ((block.HasTag(BlockTags.Door) || block.HasTag(BlockTags.DoorRotated)) &&
                            traversalProvider.IsAuthorizedDoorBlock(blockPosition, value))
                        {
                            continue;
                        }
                        // Cleared before each block, so only the current block's collision boxes
                        // are tested in the loop below.
                        collisionBounds.Clear();
                        block.GetCollisionAABB(value, x, y, z, 0f, collisionBounds);
                        for (var boundIndex = 0; boundIndex < collisionBounds.Count; boundIndex++)
                        {
                            Bounds bounds = collisionBounds[boundIndex];
                            // The comparisons are strict, so a box that only touches the trimmed
                            // body's top or bottom is not an overlap.
                            if (bounds.max.y <= bodyMin || bounds.min.y >= bodyMax)
                            {
                                continue;
                            }
                            // Clamping the feet to the box's XZ rectangle gives the nearest point
                            // of the box. The body is blocked only if that point is closer than
                            // Radius. For example, feet.x 5.7 against a box starting at x 6 gives
                            // dx -0.3; with radius 0.3, 0.09 < 0.09 is false, so touching is
                            // allowed.
                            float nearestX = Mathf.Clamp(feet.x, bounds.min.x, bounds.max.x);
                            float nearestZ = Mathf.Clamp(feet.z, bounds.min.z, bounds.max.z);
                            float dx = feet.x - nearestX;
                            float dz = feet.z - nearestZ;
                            if (dx * dx + dz * dz < bodyProfile.Radius * bodyProfile.Radius)
                            {
                                blocker = blockPosition;
                                blockerName = block.GetBlockName();
                                return false;
                            }
                        }
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Overlaps a capsule the size of the body with every collider on all layers, triggers
        /// included. It reports the first one that has, or has a parent with, an active
        /// HazardDamageController.
        /// </summary>
        private static bool IntersectsActiveHazard(Vector3 feet, DTIOPlayerBodyProfile bodyProfile, out string hazardName)
        {
            hazardName = string.Empty;
            // Physics queries run in scene space, so the world position is shifted by
            // Origin.position first.
            Vector3 localFeet = feet - Origin.position;
            // The capsule's end spheres sit Radius above the feet and Radius below the top. The
            // Max keeps the upper center from falling below the lower one.
            Vector3 point1 = localFeet + Vector3.up * bodyProfile.Radius;
            Vector3 point2 = localFeet + Vector3.up * Mathf.Max(bodyProfile.Radius, bodyProfile.Height - bodyProfile.Radius);
            Collider[] colliders = Physics.OverlapCapsule(point1, point2, bodyProfile.Radius, ~0,
                QueryTriggerInteraction.Collide);
            for (var colliderIndex = 0; colliderIndex < colliders.Length; colliderIndex++)
            {
                Collider collider = colliders[colliderIndex];
                if (collider == null)
                {
                    continue;
                }
                HazardDamageController hazard = collider.GetComponent<HazardDamageController>();
                if (hazard == null)
                {
                    hazard = collider.GetComponentInParent<HazardDamageController>();
                }
                if (hazard != null && hazard.IsActive)
                {
                    // The name reported is the overlapped collider's, which may be a child of the
                    // object that owns the hazard component.
                    hazardName = collider.name;
                    return true;
                }
            }
            return false;
        }
    }

    /// <summary>
    /// An obstacle's axis-aligned box in world coordinates, paired with a readable identity of the
    /// collider it came from.
    /// </summary>
    internal struct DTIOUnityObstacleBounds
    {
        internal readonly Bounds WorldBounds;
        internal readonly string Diagnostics;

        internal DTIOUnityObstacleBounds(Bounds worldBounds, string diagnostics)
        {
            WorldBounds = worldBounds;
            Diagnostics = diagnostics ?? string.Empty;
        }
    }
    /// <summary>
    /// Native Unity collider authority for player route clearance.
    ///
    /// The existing graph provider remains the semantic layer: it understands
    /// authorized doors, block types, stairs, and graph identity. This class
    /// deliberately answers a narrower physical question that graph lookup can
    /// miss, namely whether any real Unity collider lies inside or along the
    /// player-body sweep. It treats doors as the only traversable exception
    /// and leaves trigger and entity colliders out.
    /// </summary>
    internal static class DTIOUnitySceneColliderAuthority
    {
        /// <summary>
        /// All three buffers are static and are overwritten by each query. A result count equal to
        /// a buffer's capacity is treated as possibly cut short, and the call fails.
        /// </summary>
        const int HitBufferSize = 96;
        const int TopologyBufferSize = 2048;
        static readonly RaycastHit[] SegmentHits = new RaycastHit[HitBufferSize];
        static readonly Collider[] StartOverlaps = new Collider[HitBufferSize];
        static readonly Collider[] TopologyOverlaps = new Collider[TopologyBufferSize];

        /// <summary>
        /// Only these layers are queried, and IsStructuralCollider filters the results again.
        /// Layers 19 and 21 need a tag to pass, and layer 0 passes only through
        /// GameUtils.IsBlockOrTerrain.
        /// </summary>
        static readonly int StructuralLayerMask =
            (1 << 0) |   // terrain, map edge, and default structural colliders
            (1 << 16) |  // LargeStructure; excludes tiny Props/gun props
            (1 << 19) |  // large-entity blockers
            (1 << 21) |  // Terrain
            (1 << 23) |  // Block
            (1 << 28) |  // BlockOther
            (1 << 30);   // Block2

        /// <summary>
        /// Same as the full overload, without a conditional door and without start-overlap escape.
        /// </summary>
        internal static bool TryValidate(World world, DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld, Vector3 endWorld, float radius, bool allowClosedAuthorizedDoors,
            out string diagnostics)
        {
            return TryValidate(world, traversalProvider, startWorld, endWorld, radius,
                allowClosedAuthorizedDoors, false, Vector3i.zero, out diagnostics);
        }

        /// <summary>
        /// Measures the distance to the nearest structural collider along a ray.
        /// Uses the same layer mask as the segment validator. Caller subtracts body radius.
        /// </summary>
        internal static bool TryMeasureStructuralClearDistance(Vector3 startWorld, Vector3 directionWorld,
            float maxDistance, out float clearDistance)
        {
            clearDistance = 0f;
            // A near-zero direction or a non-positive range returns false with clearDistance 0.
            if (directionWorld.sqrMagnitude <= 0.001f || maxDistance <= 0f)
            {
                return false;
            }
            Vector3 direction = directionWorld.normalized;
            int hitCount = Physics.RaycastNonAlloc(startWorld - Origin.position, direction,
                SegmentHits, maxDistance, StructuralLayerMask, QueryTriggerInteraction.Ignore);
            // A full buffer may have dropped the nearest hit, so no distance is reported.
            if (hitCount >= SegmentHits.Length)
            {
                return false;
            }
            // Starts at maxDistance and keeps the smallest structural hit distance. For example,
            // with max 5 and hits at 3.2 and 1.4, the result is 1.4; with no structural hit it
            // stays 5.
            clearDistance = maxDistance;
            for (var i = 0; i < hitCount; i++)
            {
                RaycastHit hit = SegmentHits[i];
                if (!IsStructuralCollider(hit.collider))
                {
                    continue;
                }
                if (hit.distance < clearDistance)
                {
                    clearDistance = Mathf.Max(0f, hit.distance);
                }
            }
            return true;
        }

        /// <summary>
        /// Strict segment check: any structural collider overlapping the start or crossed by the
        /// sphere sweep blocks, unless it is a traversable or conditional door.
        /// </summary>
        internal static bool TryValidate(World world, DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld, Vector3 endWorld, float radius, bool allowClosedAuthorizedDoors,
            bool hasConditionalDoor, Vector3i conditionalDoorPosition, out string diagnostics)
        {
            return TryValidateCore(world, traversalProvider, startWorld, endWorld, radius,
                allowClosedAuthorizedDoors, hasConditionalDoor, conditionalDoorPosition, false, out diagnostics);
        }

        /// <summary>
        /// Same check, but a collider the body already overlaps at the start may be left behind, as
        /// long as it does not resolve to a door.
        /// </summary>
        internal static bool TryValidateEntryEscape(World world, DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld, Vector3 endWorld, float radius, bool allowClosedAuthorizedDoors,
            bool hasConditionalDoor, Vector3i conditionalDoorPosition, out string diagnostics)
        {
            return TryValidateCore(world, traversalProvider, startWorld, endWorld, radius,
                allowClosedAuthorizedDoors, hasConditionalDoor, conditionalDoorPosition, true, out diagnostics);
        }

        /// <summary>
        /// Runs two phases that share StartOverlaps. First an overlap sphere at the start, then,
        /// for a non-zero chord, a sphere-cast to the end that reports the nearest blocking hit.
        /// The first phase must fill the buffer before IsStartOverlapCollider is used in the
        /// second.
        /// </summary>
        static bool TryValidateCore(World world, DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 startWorld, Vector3 endWorld, float radius, bool allowClosedAuthorizedDoors,
            bool hasConditionalDoor, Vector3i conditionalDoorPosition, bool allowStartOverlapEscape,
            out string diagnostics)
        {
            // Missing inputs or a non-positive radius fail with this diagnostic before any physics
            // query runs.
            diagnostics = "invalid-unity-collider-authority";
            if (world == null || traversalProvider == null || radius <= 0f)
            {
                return false;
            }

            Vector3 startLocal = startWorld - Origin.position;
            Vector3 chord = endWorld - startWorld;
            float distance = chord.magnitude;
            // A zero-length chord still needs a direction for door resolution, so forward is used.
            // That case is approved once the start overlap check passes.
            Vector3 direction = distance > 0.001f ? chord / distance : Vector3.forward;
            int overlapCount = Physics.OverlapSphereNonAlloc(startLocal, radius, StartOverlaps,
                StructuralLayerMask, QueryTriggerInteraction.Ignore);
            if (overlapCount >= StartOverlaps.Length)
            {
                diagnostics = "unity-collider-buffer-full phase=start count=" + overlapCount;
                return false;
            }
            for (var index = 0; index < overlapCount; index++)
            {
                Collider collider = StartOverlaps[index];
                if (!IsStructuralCollider(collider))
                {
                    continue;
                }
                // ClosestPoint works in scene space. The result is shifted back to world space for
                // the door checks and the diagnostics.
                Vector3 hitWorld = collider.ClosestPoint(startLocal) + Origin.position;
                // A start overlap blocks only when it is neither a traversable nor a conditional
                // door. In escape mode it must also resolve to a door; an overlapped non-door
                // collider is tolerated, while an unauthorized door still blocks.
                if (!IsTraversableDoorCollider(world, traversalProvider, collider, direction, hitWorld, allowClosedAuthorizedDoors) &&
                    !IsConditionalDoorCollider(world, traversalProvider, hitWorld, radius, hasConditionalDoor, conditionalDoorPosition) &&
                    (!allowStartOverlapEscape || IsResolvedDoorCollider(world, collider, direction, hitWorld)))
                {
                    diagnostics = DescribeBlocker(world, collider, "start-overlap", hitWorld, 0f);
                    return false;
                }
            }
            if (distance <= 0.001f)
            {
                diagnostics = "unity-collider-approved distance=0";
                return true;
            }

            int hitCount = Physics.SphereCastNonAlloc(startLocal, radius, direction, SegmentHits, distance,
                StructuralLayerMask, QueryTriggerInteraction.Ignore);
            if (hitCount >= SegmentHits.Length)
            {
                diagnostics = "unity-collider-buffer-full phase=segment count=" + hitCount;
                return false;
            }
            Collider nearestCollider = null;
            Vector3 nearestWorld = Vector3.zero;
            float nearestDistance = float.MaxValue;
            // Of the hits that remain blocking after the door and escape exemptions, the one with
            // the smallest distance is kept for the diagnostic.
            for (var hitIndex = 0; hitIndex < hitCount; hitIndex++)
            {
                RaycastHit hit = SegmentHits[hitIndex];
                Collider collider = hit.collider;
                if (!IsStructuralCollider(collider))
                {
                    continue;
                }
                Vector3 hitWorld = hit.point + Origin.position;
                // In escape mode a hit is ignored if it lies within radius + 0.08 of the start,
                // was also seen in the start overlap, and is not a door. For example, with radius
                // 0.4, such hits up to 0.48 away are skipped.
                if (!IsTraversableDoorCollider(world, traversalProvider, collider, direction, hitWorld, allowClosedAuthorizedDoors) &&
                    !IsConditionalDoorCollider(world, traversalProvider, hitWorld, radius, hasConditionalDoor, conditionalDoorPosition) &&
                    !(allowStartOverlapEscape && hit.distance <= radius + 0.08f && IsStartOverlapCollider(collider, overlapCount) &&
                    !IsResolvedDoorCollider(world, collider, direction, hitWorld)) &&
                    hit.distance < nearestDistance)
                {
                    nearestCollider = collider;
                    nearestWorld = hitWorld;
                    nearestDistance = hit.distance;
                }
            }
            if (nearestCollider != null)
            {
                diagnostics = DescribeBlocker(world, nearestCollider, "sphere-cast", nearestWorld, nearestDistance);
                return false;
            }
            // The hit count in the diagnostic includes non-structural and exempted hits, not just
            // blockers.
            diagnostics = "unity-collider-approved hits=" + hitCount + " startEscape=" + allowStartOverlapEscape +
                " distance=" + distance.ToCultureInvariantString("0.###");
            return true;
        }

        /// <summary>
        /// Checks against the StartOverlaps contents left by the current TryValidateCore call. The
        /// Min keeps the scan inside the buffer.
        /// </summary>
        static bool IsStartOverlapCollider(Collider collider, int overlapCount)
        {
            if (collider == null)
            {
                return false;
            }
            int count = Mathf.Min(overlapCount, StartOverlaps.Length);
            for (var index = 0; index < count; index++)
            {
                if (ReferenceEquals(StartOverlaps[index], collider))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Any exception while resolving the door is treated as "not a door".
        /// </summary>
        static bool IsResolvedDoorCollider(World world, Collider collider, Vector3 direction, Vector3 hitWorld)
        {
            try
            {
                return DTIODoorTraversalAuthority.TryResolveDoorFromColliderHit(
                    world, collider, direction, hitWorld,
                    out Vector3i ignoredSeed, out BlockValue ignoredBlock);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Clears obstacles, then fills it with the world-space bounds of structural colliders
        /// within radius of the center. Tagged terrain and city mesh colliders and authorized
        /// doors, open or closed, are left out. On a full buffer it returns false with the list
        /// left empty.
        /// </summary>
        internal static bool TryCaptureTopologyObstacles(World world,
            DTIOPlayerNavigationTraversalProvider traversalProvider, Vector3 centerWorld, float radius,
            List<DTIOUnityObstacleBounds> obstacles, out string diagnostics)
        {
            diagnostics = "unity-topology-capture-invalid";
            if (world == null || traversalProvider == null || obstacles == null || radius <= 0f)
            {
                return false;
            }
            obstacles.Clear();
            int overlapCount = Physics.OverlapSphereNonAlloc(centerWorld - Origin.position, radius,
                TopologyOverlaps, StructuralLayerMask, QueryTriggerInteraction.Ignore);
            // TopologyBufferSize is 2048; reaching it counts as a possibly truncated result and
            // the whole capture fails.
            if (overlapCount >= TopologyOverlaps.Length)
            {
                diagnostics = "unity-topology-buffer-full count=" + overlapCount +
                    " capacity=" + TopologyOverlaps.Length;
                return false;
            }
            int ignoredMeshColliders = 0;
            for (var index = 0; index < overlapCount; index++)
            {
                Collider collider = TopologyOverlaps[index];
                if (!IsStructuralCollider(collider))
                {
                    continue;
                }

                // Large terrain/city mesh colliders are left to the graph;
                // all other collider identities are captured by their bounds.
                string exactMeshKind = collider.tag;
                if (collider is MeshCollider && (exactMeshKind == "B_Mesh" ||
                    exactMeshKind == "T_Mesh" || exactMeshKind == "T_Mesh_B"))
                {
                    ignoredMeshColliders++;
                    continue;
                }

                Bounds bounds = collider.bounds;
                // With no real hit available, the box center and a forward direction stand in as
                // the door-resolution input.
                Vector3 hitWorld = bounds.center + Origin.position;
                if (IsTraversableDoorCollider(world, traversalProvider, collider, Vector3.forward, hitWorld, true))
                {
                    continue;
                }
                // Bounds is a struct, so this shifts only the local copy into world space before
                // it is stored.
                bounds.center += Origin.position;
                obstacles.Add(new DTIOUnityObstacleBounds(bounds, DescribeColliderIdentity(collider)));
            }
            diagnostics = "unity-topology-captured queried=" + overlapCount + " obstacles=" + obstacles.Count +
                " graphOwnedMeshes=" + ignoredMeshColliders + " mask=" +
                StructuralLayerMask.ToString();
            return true;
        }

        /// <summary>
        /// Rejects null, disabled and trigger colliders, and any collider under an Entity. Block
        /// layers pass directly; other layers need GameUtils.IsBlockOrTerrain or the tag checks
        /// below.
        /// </summary>
        static bool IsStructuralCollider(Collider collider)
        {
            if (collider == null || !collider.enabled || collider.isTrigger)
            {
                return false;
            }
            if (collider.GetComponentInParent<Entity>() != null)
            {
                return false;
            }
            int layer = collider.gameObject.layer;
            if (layer == 16 || layer == 23 || layer == 28 ||
                layer == 30)
            {
                return true;
            }
            if (GameUtils.IsBlockOrTerrain(collider))
            {
                return true;
            }
            // Terrain fallback: require the Physics tag on layer 21.
            if (layer == 21 && collider.CompareTag("Physics"))
            {
                return true;
            }
            // Collidable blocks may live on non-Block layers while using
            // the LargeEntityBlocker tag.
            return layer == 19 && collider.CompareTag("LargeEntityBlocker");
        }

        /// <summary>
        /// True only when the hit resolves to a door block that the provider authorizes and that
        /// door is open, or closed doors are allowed. Any exception gives false, so the collider
        /// counts as a blocker.
        /// </summary>
        static bool IsTraversableDoorCollider(World world, DTIOPlayerNavigationTraversalProvider traversalProvider,
            Collider collider, Vector3 direction, Vector3 hitWorld, bool allowClosedAuthorizedDoors)
        {
            if (collider == null)
            {
                return false;
            }
            try
            {
                if (!DTIODoorTraversalAuthority.TryResolveDoorFromColliderHit(world, collider, direction, hitWorld,
                    out Vector3i blockPosition, out BlockValue value))
                {
                    return false;
                }
                if (!traversalProvider.IsAuthorizedDoorBlock(blockPosition, value))
                {
                    return false;
                }
                return allowClosedAuthorizedDoors ||
                    DTIODoorTraversalAuthority.IsDoorOpen(world, blockPosition, value);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Exempts a hit only when a conditional door is set, the block at its position is
        /// authorized, and the hit lies within that door's passage with a margin of radius + 0.32.
        /// The block is read from the world on every call.
        /// </summary>
        static bool IsConditionalDoorCollider(World world, DTIOPlayerNavigationTraversalProvider traversalProvider,
            Vector3 hitWorld, float radius, bool hasConditionalDoor, Vector3i conditionalDoorPosition)
        {
            if (!hasConditionalDoor || world == null || traversalProvider == null)
            {
                return false;
            }
            BlockValue conditionalBlock = world.GetBlock(conditionalDoorPosition);
            return traversalProvider.IsAuthorizedDoorBlock(conditionalDoorPosition, conditionalBlock) &&
                DTIODoorTraversalAuthority.IsPointWithinDoorPassage(world, conditionalDoorPosition, hitWorld,
                    radius + 0.32f);
        }

        /// <summary>
        /// Builds the failure text from the collider's layer, tag and type, and from the block that
        /// contains the hit point.
        /// </summary>
        static string DescribeBlocker(World world, Collider collider, string phase, Vector3 hitWorld, float distance)
        {
            int layer = collider.gameObject.layer;
            string layerName = LayerMask.LayerToName(layer);
            Vector3i nearest = World.worldToBlockPos(hitWorld);
            BlockValue nearestBlock = world.GetBlock(nearest);
            Block block = nearestBlock.Block;
            string blockName = block != null ? block.GetBlockName() : "null";
            return "unity-collider-blocked phase=" + phase +
                " collider=" + collider.name +
                " layer=" + layer + ":" + (string.IsNullOrEmpty(layerName) ? "unnamed" : layerName) +
                " tag=" + collider.tag +
                " type=" + collider.GetType().Name +
                " trigger=" + collider.isTrigger +
                " hit=" + hitWorld +
                " distance=" + distance.ToCultureInvariantString("0.###") +
                " nearestBlock=" + nearest +
                " nearestBlockName=" + blockName;
        }

        static string DescribeColliderIdentity(Collider collider)
        {
            int layer = collider.gameObject.layer;
            string layerName = LayerMask.LayerToName(layer);
            return "collider=" + collider.name +
                " layer=" + layer + ":" + (string.IsNullOrEmpty(layerName) ? "unnamed" : layerName) +
                " tag=" + collider.tag +
                " type=" + collider.GetType().Name;
        }
    }
}
