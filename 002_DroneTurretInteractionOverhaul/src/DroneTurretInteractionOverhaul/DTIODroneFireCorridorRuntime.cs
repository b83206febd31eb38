/*
 * Decides whether a drone weapon may fire along the straight segment from its muzzle to a target
 * point, and reports a corridor state with the blocking block and a diagnostic string.
 * TryEvaluateAtPoint resolves the muzzle and hands off to TryEvaluateFromOrigin, which computes
 * the simple-direct-combat flag once and calls the recursive core. The core checks range, then
 * door barriers, unless simple direct combat applies, then casts a voxel ray and classifies what
 * it hits. Friendly hits and target proxies are stepped past by recursing from just beyond the
 * hit, at most eight times. Doors and other blocks go through breach authorization before they
 * count as clearable.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Outcome of one corridor evaluation. DoorPosition holds the position of whatever blocked or
    /// was authorized, a door or any other block, and is zero when no block is involved.
    /// </summary>
    internal struct DTIODroneFireCorridorResult
    {
        internal readonly DTIODroneFireCorridorState State;
        internal readonly Vector3 FireOrigin;
        internal readonly Vector3 TargetPoint;
        internal readonly Vector3i DoorPosition;
        internal readonly uint BlockRawData;
        internal readonly int BlockDamage;
        internal readonly string Diagnostics;

        /// <summary>
        /// This constructor is used for results with no block data; raw data and damage are zero.
        /// </summary>
        internal DTIODroneFireCorridorResult(
            DTIODroneFireCorridorState state,
            Vector3 fireOrigin,
            Vector3 targetPoint,
            Vector3i doorPosition,
            string diagnostics)
        {
            State = state;
            FireOrigin = fireOrigin;
            TargetPoint = targetPoint;
            DoorPosition = doorPosition;
            BlockRawData = 0u;
            BlockDamage = 0;
            Diagnostics = diagnostics ?? string.Empty;
        }

        /// <summary>
        /// Copies rawData and damage from the block value, so callers know which block state was
        /// evaluated.
        /// </summary>
        internal DTIODroneFireCorridorResult(
            DTIODroneFireCorridorState state,
            Vector3 fireOrigin,
            Vector3 targetPoint,
            Vector3i blockPosition,
            BlockValue blockValue,
            string diagnostics)
        {
            State = state;
            FireOrigin = fireOrigin;
            TargetPoint = targetPoint;
            DoorPosition = blockPosition;
            BlockRawData = blockValue.rawData;
            BlockDamage = blockValue.damage;
            Diagnostics = diagnostics ?? string.Empty;
        }

        internal DTIODroneFireCorridorResult(
            DTIODroneFireCorridorState state,
            Vector3 fireOrigin,
            Vector3 targetPoint,
            Vector3i blockPosition,
            uint blockRawData,
            int blockDamage,
            string diagnostics)
        {
            State = state;
            FireOrigin = fireOrigin;
            TargetPoint = targetPoint;
            DoorPosition = blockPosition;
            BlockRawData = blockRawData;
            BlockDamage = blockDamage;
            Diagnostics = diagnostics ?? string.Empty;
        }

        internal bool PermitsFire
        {
            get
            {
                // Fire is allowed only on a clear line or on an obstacle that breach policy
                // authorized. OutOfRange, ClosedDoor, OpenDoorBlocked, SolidBlocked and Invalid
                // all deny it.
                return State == DTIODroneFireCorridorState.Clear ||
                       State == DTIODroneFireCorridorState.ClearableObstacle;
            }
        }
    }

    // Evaluates the fire corridor from the weapon muzzle to the target point.
    // Doors and breachable blocks go through the breach policies; other voxels
    // and foreign entities block fire.
    internal static class DTIODroneFireCorridorRuntime
    {
        /// <summary>
        /// Cap on how many entity hits one evaluation may step past. Counting starts at 0, so eight
        /// entities can be skipped, and a ninth skippable hit turns the result into SolidBlocked.
        /// </summary>
        private const int MaxEntityCorridorSkips = 8;

        /// <summary>
        /// Returns false only for a null drone, weapon or target, or a dead or unloading target.
        /// Otherwise it returns true, and the verdict is in result.State.
        /// </summary>
        internal static bool TryEvaluateAtPoint(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            Vector3 targetPoint,
            out DTIODroneFireCorridorResult result)
        {
            // Assigned first so the out value is defined on the early false return.
            result = new DTIODroneFireCorridorResult(
                DTIODroneFireCorridorState.Invalid,
                Vector3.zero,
                targetPoint,
                Vector3i.zero,
                "fire-corridor-invalid");
            if (drone == null || weapon == null || target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }
            // The muzzle is resolved against the target, and its world position becomes the
            // corridor origin.
            DTIODroneGunRuntime.GunMuzzleData muzzle =
                DTIODroneGunRuntime.ResolveGunMuzzle(drone, weapon.WeaponJoint, target);
            return TryEvaluateFromOrigin(drone, weapon, target, muzzle.WorldPosition, targetPoint, out result);
        }

        internal static bool TryEvaluateFromOrigin(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            Vector3 fireOrigin,
            Vector3 targetPoint,
            out DTIODroneFireCorridorResult result)
        {
            // The simple-direct-combat flag is computed here once. Every recursive step after an
            // entity skip uses the same value.
            return TryEvaluateFromOriginCore(drone, weapon, target, fireOrigin, targetPoint, 0, IsSimpleDirectCombat(drone, target), out result);
        }

        /// <summary>
        /// friendlySkipCount is the number of entity hits already stepped past on this evaluation.
        /// Each recursion restarts from a point further along the same line toward targetPoint.
        /// </summary>
        private static bool TryEvaluateFromOriginCore(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            Vector3 fireOrigin,
            Vector3 targetPoint,
            int friendlySkipCount,
            bool simpleDirectCombat,
            out DTIODroneFireCorridorResult result)
        {
            result = new DTIODroneFireCorridorResult(
                DTIODroneFireCorridorState.Invalid,
                fireOrigin,
                targetPoint,
                Vector3i.zero,
                "fire-corridor-explicit-origin-invalid");
            if (drone == null || weapon == null || target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }

            // The range is floored at 0.1. With a weapon range of 0 and a target 0.2 away, 0.04 >
            // 0.01 gives OutOfRange. Squared lengths avoid a square root.
            float range = Mathf.Max(0.1f, weapon.Range);
            Vector3 directDelta = targetPoint - fireOrigin;
            if (directDelta.sqrMagnitude > range * range)
            {
                result = new DTIODroneFireCorridorResult(
                    DTIODroneFireCorridorState.OutOfRange,
                    fireOrigin,
                    targetPoint,
                    Vector3i.zero,
                    "fire-corridor-out-of-range");
                return true;
            }
            // A target within about 0.03 units (squared distance 0.001) is clear. This also keeps
            // the normalization below from dividing by zero.
            if (directDelta.sqrMagnitude <= 0.001f)
            {
                result = new DTIODroneFireCorridorResult(
                    DTIODroneFireCorridorState.Clear,
                    fireOrigin,
                    targetPoint,
                    Vector3i.zero,
                    "fire-corridor-clear-zero");
                return true;
            }

            // With no world, the door checks are skipped, and the raycast branch below reports the
            // line as clear.
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            float voxelDistance = directDelta.magnitude;
            Ray voxelRay = new Ray(fireOrigin, directDelta / voxelDistance);
            DTIODirectDoorBarrier directCavityDoor;
            // A door selected for the target takes precedence over every ray test. The result is
            // returned whether or not the segment actually crosses that door. The door counts as
            // clearable only if its barrier state is BreachAuthorized and exact door damage is
            // permitted there.
            if (!simpleDirectCombat && world != null &&
                DTIODroneDoorBreachAuthorizationRuntime.TryGetSelectedDoor(
                    drone,
                    target,
                    out directCavityDoor))
            {
                BlockValue cavityDoorBlock = world.GetBlock(directCavityDoor.DoorPosition);
                // Initialized because short-circuiting can skip the call that would set it. When
                // breach is not authorized, the diagnostic prints "not-authorized" rather than
                // this reason.
                string cavityDoorBreachReason = "target-cavity-door-breach-not-authorized";
                bool cavityDoorBreachAuthorized =
                    directCavityDoor.State == DTIODirectDoorBarrierState.BreachAuthorized &&
                    DTIODroneDoorBreachAuthorizationRuntime.PermitsExactDoorDamage(
                        drone,
                        target,
                        world,
                        directCavityDoor.DoorPosition,
                        cavityDoorBlock,
                        out cavityDoorBreachReason);
                result = new DTIODroneFireCorridorResult(
                    cavityDoorBreachAuthorized
                        ? DTIODroneFireCorridorState.ClearableObstacle
                        : DTIODroneFireCorridorState.ClosedDoor,
                    fireOrigin,
                    targetPoint,
                    directCavityDoor.DoorPosition,
                    "fire-corridor-shared-cavity-door state=" + directCavityDoor.State +
                    " block=" + directCavityDoor.DoorPosition +
                    " observation=" + directCavityDoor.ObservationRevision +
                    " breach=" + (cavityDoorBreachAuthorized
                        ? cavityDoorBreachReason
                        : "not-authorized"));
                return true;
            }
            DTIODoorTraversalHandle directDoor;
            // A closed door lying on the segment decides the result in the same way, using the
            // exact-door permission alone. Here the breach reason is logged whether or not breach
            // was authorized.
            if (!simpleDirectCombat && world != null &&
                DTIODroneDoorTraversalRuntime.TryFindClosedDoorOnSegment(
                    world,
                    fireOrigin,
                    targetPoint,
                    out directDoor))
            {
                string directBreachReason = "direct-door-breach-not-authorized";
                bool directBreachAuthorized =
                    DTIODroneDoorBreachAuthorizationRuntime.PermitsExactDoorDamage(
                        drone,
                        target,
                        world,
                        directDoor.Position,
                        directDoor.BlockValue,
                        out directBreachReason);
                result = new DTIODroneFireCorridorResult(
                    directBreachAuthorized
                        ? DTIODroneFireCorridorState.ClearableObstacle
                        : DTIODroneFireCorridorState.ClosedDoor,
                    fireOrigin,
                    targetPoint,
                    directDoor.Position,
                    "fire-corridor-" +
                    (directBreachAuthorized
                        ? "door-breach-authorized"
                        : "closed-door-capability") +
                    " block=" + directDoor.Position +
                    " blockName=" +
                    (directDoor.BlockValue.Block != null
                        ? directDoor.BlockValue.Block.GetBlockName()
                        : "unknown") +
                    " breach=" + directBreachReason);
                return true;
            }
            // The ray reaches 0.05 beyond the target point, so a surface exactly at the target
            // still registers. No hit means a clear line.
            if (world == null || !Voxel.Raycast(world, voxelRay, voxelDistance + 0.05f, -538751005, 8, 0f))
            {
                result = new DTIODroneFireCorridorResult(
                    DTIODroneFireCorridorState.Clear,
                    fireOrigin,
                    targetPoint,
                    Vector3i.zero,
                    "fire-corridor-clear-voxel");
                return true;
            }

            // The hit is copied out of the static voxelRayHitInfo field, so this evaluation works
            // on its own snapshot.
            WorldRayHitInfo hitInfo = Voxel.voxelRayHitInfo != null ? Voxel.voxelRayHitInfo.Clone() : null;
            // A raycast that reports a hit but leaves no valid hit info is treated as clear.
            if (hitInfo == null || !hitInfo.bHitValid)
            {
                result = new DTIODroneFireCorridorResult(
                    DTIODroneFireCorridorState.Clear,
                    fireOrigin,
                    targetPoint,
                    Vector3i.zero,
                    "fire-corridor-clear-voxel-invalid");
                return true;
            }

            string tag = hitInfo.tag ?? string.Empty;
            DTIOCombatRayHitIdentity rayIdentity =
                DTIOCombatRayHitIdentityRuntime.Classify(hitInfo);
            // Entity hits are resolved here and never reach the block and door logic below.
            if (rayIdentity.Kind == DTIOCombatRayHitKind.CanonicalEntity ||
                rayIdentity.Kind == DTIOCombatRayHitKind.EntityProxy)
            {
                EntityAlive hitEntity = rayIdentity.Entity;
                bool hitsTarget = hitEntity == target;
                EntityAlive friendlyOwner = drone.Owner;
                // The gun runtime decides, against the drone's owner, whether this entity is one
                // the gun should pass over.
                bool skipFriendly =
                    DTIODroneGunRuntime.ShouldSkipFriendlyGunHit(drone, friendlyOwner, hitEntity);
                bool canonicalTarget =
                    rayIdentity.Kind == DTIOCombatRayHitKind.CanonicalEntity && hitsTarget;
                bool proxyTargetOrFriendly =
                    rayIdentity.Kind == DTIOCombatRayHitKind.EntityProxy &&
                    (hitsTarget || skipFriendly);
                // Only a canonical hit on the target itself clears the line immediately. A proxy
                // hit on the target is stepped past, so the line is clear only if nothing else
                // blocks before the target.
                if (canonicalTarget)
                {
                    result = new DTIODroneFireCorridorResult(
                        DTIODroneFireCorridorState.Clear,
                        fireOrigin,
                        targetPoint,
                        Vector3i.zero,
                        "fire-corridor-clear-target-entity " + rayIdentity.Describe());
                    return true;
                }
                // This branch is reached for a proxy of the target, or for any friendly hit the
                // gun runtime says to skip, whether canonical or proxy.
                if (proxyTargetOrFriendly || skipFriendly)
                {
                    if (rayIdentity.Kind == DTIOCombatRayHitKind.EntityProxy)
                    {
                        // Only proxy skips are logged, and each distinct combination is logged
                        // once.
                        LogProxyEvidence(
                            drone,
                            target,
                            rayIdentity,
                            hitsTarget ? "skip-target-proxy" : "skip-friendly-proxy");
                    }
                    if (friendlySkipCount >= MaxEntityCorridorSkips)
                    {
                        result = new DTIODroneFireCorridorResult(
                            DTIODroneFireCorridorState.SolidBlocked,
                            fireOrigin,
                            targetPoint,
                            Vector3i.zero,
                            "fire-corridor-entity-skip-limit " + rayIdentity.Describe() +
                            " skips=" + friendlySkipCount);
                        return true;
                    }
                    // The evaluation restarts 0.1 units past the hit along the ray. For a hit 3
                    // units out, the new origin is 3.1 units out, and range is checked again from
                    // there.
                    Vector3 continuedOrigin =
                        hitInfo.hit.pos + voxelRay.direction * 0.1f;
                    // If restarting would not move the origin, the line is reported as blocked so
                    // the recursion cannot loop in place.
                    if ((continuedOrigin - fireOrigin).sqrMagnitude <= 0.0001f)
                    {
                        result = new DTIODroneFireCorridorResult(
                            DTIODroneFireCorridorState.SolidBlocked,
                            fireOrigin,
                            targetPoint,
                            Vector3i.zero,
                            "fire-corridor-entity-no-progress " + rayIdentity.Describe() +
                            " skips=" + friendlySkipCount);
                        return true;
                    }
                    // The skip count grows by one per step. Door checks run again from the new
                    // origin unless simple direct combat applies.
                    return TryEvaluateFromOriginCore(
                        drone,
                        weapon,
                        target,
                        continuedOrigin,
                        targetPoint,
                        friendlySkipCount + 1,
                        simpleDirectCombat,
                        out result);
                }

                // Any remaining entity blocks fire: a canonical non-target that is not a skippable
                // friendly, or a proxy of some other non-friendly entity.
                result = new DTIODroneFireCorridorResult(
                    DTIODroneFireCorridorState.SolidBlocked,
                    fireOrigin,
                    targetPoint,
                    Vector3i.zero,
                    "fire-corridor-other-entity-blocker " + rayIdentity.Describe());
                return true;
            }
            // Unknown colliders and invalid identities block fire. Only StructuralBlock hits
            // continue past this point.
            if (rayIdentity.Kind == DTIOCombatRayHitKind.UnknownCollider ||
                rayIdentity.Kind == DTIOCombatRayHitKind.Invalid)
            {
                result = new DTIODroneFireCorridorResult(
                    DTIODroneFireCorridorState.SolidBlocked,
                    fireOrigin,
                    targetPoint,
                    Vector3i.zero,
                    "fire-corridor-unknown-hit " + rayIdentity.Describe());
                return true;
            }

            Vector3i blockPosition = hitInfo.hit.blockPos;
            BlockValue blockValue = hitInfo.hit.blockValue;
            // When the hit carries no block, the block is read from the world at the hit cell.
            if (blockValue.Block == null && world != null)
            {
                blockValue = world.GetBlock(blockPosition);
            }
            Collider hitCollider = hitInfo.hitCollider;
            string colliderName = hitCollider != null
                ? hitCollider.name
                : hitInfo.transform != null ? hitInfo.transform.name : "unknown";
            int colliderLayer = hitCollider != null ? hitCollider.gameObject.layer : -1;

            // A door is found first from the hit block, then from the collider using the ray
            // direction and hit point. This also covers hits on door parts whose cell is not the
            // door's own block.
            Vector3i resolvedDoorPosition;
            BlockValue resolvedDoorValue;
            bool directDoorResolved = DTIODoorTraversalAuthority.TryResolveDoorBlock(
                world,
                blockPosition,
                blockValue,
                out resolvedDoorPosition,
                out resolvedDoorValue);
            if (!directDoorResolved)
            {
                directDoorResolved = DTIODoorTraversalAuthority.TryResolveDoorFromColliderHit(
                    world,
                    hitCollider,
                    voxelRay.direction,
                    hitInfo.hit.pos,
                    out resolvedDoorPosition,
                    out resolvedDoorValue);
            }

            if (directDoorResolved)
            {
                bool doorOpen = DTIODoorTraversalAuthority.IsDoorOpen(
                    world,
                    resolvedDoorPosition,
                    resolvedDoorValue);
                string doorBreachReason = "direct-door-breach-not-authorized";
                // An open door is never authorized. Simple direct combat uses the direct obstacle
                // policy, which sees the segment and the collider layer; otherwise the exact-door
                // permission decides.
                bool directDoorResolvedBreachAuthorized = !doorOpen &&
                    (simpleDirectCombat
                        ? DTIODroneObstacleBreachPolicyRuntime.TryAuthorizeDirect(
                            drone,
                            target,
                            world,
                            fireOrigin,
                            targetPoint,
                            resolvedDoorPosition,
                            resolvedDoorValue,
                            colliderLayer,
                            out doorBreachReason)
                        : DTIODroneDoorBreachAuthorizationRuntime.PermitsExactDoorDamage(
                            drone,
                            target,
                            world,
                            resolvedDoorPosition,
                            resolvedDoorValue,
                            out doorBreachReason));
                // The state is ClearableObstacle when breach is authorized. Otherwise an open door
                // gives OpenDoorBlocked and a closed door gives ClosedDoor.
                DTIODroneFireCorridorState resolvedDoorState =
                    directDoorResolvedBreachAuthorized
                        ? DTIODroneFireCorridorState.ClearableObstacle
                        : doorOpen
                            ? DTIODroneFireCorridorState.OpenDoorBlocked
                            : DTIODroneFireCorridorState.ClosedDoor;
                result = new DTIODroneFireCorridorResult(
                    resolvedDoorState,
                    fireOrigin,
                    targetPoint,
                    resolvedDoorPosition,
                    resolvedDoorValue,
                    "fire-corridor-" +
                    (directDoorResolvedBreachAuthorized
                        ? "door-breach-authorized"
                        : doorOpen ? "open-door-blocked" : "closed-door") +
                    " block=" + resolvedDoorPosition +
                    " collider=" + colliderName +
                    " breach=" + (directDoorResolvedBreachAuthorized
                        ? doorBreachReason
                        : "not-authorized"));
                return true;
            }

            string blockName = blockValue.Block != null ? blockValue.Block.GetBlockName() : string.Empty;
            string breachReason;
            // Non-door blocks go through the same split: the direct policy in simple direct
            // combat, and the general block policy otherwise.
            bool clearableObstacle = simpleDirectCombat
                ? DTIODroneObstacleBreachPolicyRuntime.TryAuthorizeDirect(
                    drone,
                    target,
                    world,
                    fireOrigin,
                    targetPoint,
                    blockPosition,
                    blockValue,
                    colliderLayer,
                    out breachReason)
                : DTIODroneObstacleBreachPolicyRuntime.TryAuthorize(
                    drone,
                    blockValue,
                    colliderLayer,
                    out breachReason);

            if (clearableObstacle)
            {
                result = new DTIODroneFireCorridorResult(
                    DTIODroneFireCorridorState.ClearableObstacle,
                    fireOrigin,
                    targetPoint,
                    blockPosition,
                    blockValue,
                    "fire-corridor-clearable-obstacle block=" + blockPosition +
                    " blockName=" + blockName +
                    " collider=" + colliderName +
                    " breach=" + breachReason);
                return true;
            }

            // Any non-door block the policy does not authorize blocks fire. Its full details go
            // into the diagnostics.
            result = new DTIODroneFireCorridorResult(
                DTIODroneFireCorridorState.SolidBlocked,
                fireOrigin,
                targetPoint,
                blockPosition,
                blockValue,
                "fire-corridor-solid collider=" +
                colliderName + " layer=" + colliderLayer +
                " block=" + blockPosition + " blockName=" + blockName +
                " tag=" + tag +
                " breach=" + breachReason);
            return true;
        }

        /// <summary>
        /// Keys of proxy-skip events already logged. It is shared across all drones for the
        /// lifetime of the static class.
        /// </summary>
        private static readonly HashSet<string> ProxyEvidenceKeys = new HashSet<string>();

        private static void LogProxyEvidence(
            EntityDrone drone,
            EntityAlive target,
            DTIOCombatRayHitIdentity identity,
            string action)
        {
            // For drone 12, target 40, tag "E_X", layer 5 and action skip-target-proxy, the key is
            // "12:40:E_X:5:skip-target-proxy". Any of these values changing produces a new log
            // line.
            string sessionKey =
                (drone != null ? drone.entityId : -1) + ":" +
                (target != null ? target.entityId : -1) + ":" +
                identity.Tag + ":" + identity.ColliderLayer + ":" + action;
            // Add returns false for a key that is already present, which suppresses the repeat
            // log.
            if (!ProxyEvidenceKeys.Add(sessionKey))
            {
                return;
            }
            DTIOLog.Combat(
                "fire-corridor-hit-identity",
                "session=DTIO-COMBAT-RAY-IDENTITY-1.1.106-20260802 drone=" +
                (drone != null ? drone.entityId : -1) +
                " target=" + (target != null ? target.entityId : -1) +
                " action=" + action + " " + identity.Describe());
        }

        /// <summary>
        /// The Normal policy qualifies when the target is allowed for that policy. The Aggressive
        /// policy qualifies only when the fleet directive is a Combat task whose subject is this
        /// target. Any other policy does not qualify.
        /// </summary>
        internal static bool IsSimpleDirectCombat(EntityDrone drone, EntityAlive target)
        {
            if (drone == null || target == null)
            {
                return false;
            }
            DTIODroneCombatPolicy policy = DTIODroneCombatPolicyRuntime.GetPolicy(drone);
            if (policy == DTIODroneCombatPolicy.Normal)
            {
                return DTIODroneCombatPolicyRuntime.IsTargetAllowedForPolicy(drone, target);
            }
            if (policy != DTIODroneCombatPolicy.Aggressive)
            {
                return false;
            }
            DTIOFleetDirective directive;
            return DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out directive) &&
                   directive != null &&
                   directive.Family == DTIOFleetTaskFamily.Combat &&
                   directive.SubjectEntityId == target.entityId;
        }

    }
}
