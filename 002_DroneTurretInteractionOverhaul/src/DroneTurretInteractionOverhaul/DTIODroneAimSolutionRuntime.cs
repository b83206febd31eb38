/*
 * Picks a world-space aim point for a drone weapon against a living target and caches the result
 * per drone. TrySolve tries sources in a fixed order: an authorized door-breach point, then a
 * weak-entry point, then a still-current cached solution, then the chest, then the head, then
 * sphere-cast hits on the target's own colliders. If all of these fail, it stores a "blocked"
 * chest solution. Every outcome except the early null/dead rejection goes through Remember, which
 * overwrites the per-drone cache and throttles logging and diagnostics per drone, target and
 * phase. TryGetCurrentAimPoint only reads that cache. All state is static and keyed by entity id,
 * and InvalidateForDrone and Clear are the only ways to drop it.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIODroneAimSolutionRuntime
    {
        internal const string EvidenceSession =
            "DTIO-NONALLOC-AIM-SOLUTION-1.1.56-20260722";
        /// <summary>
        /// Size of the shared hit buffer. A cast that fills every slot is treated as possibly
        /// truncated, and TrySolve returns a "nonalloc-buffer-full" solution instead of searching
        /// the hits.
        /// </summary>
        private const int HitBufferSize = 64;
        /// <summary>
        /// Caps how many hits that really belong to the target are tested for a firing corridor.
        /// Hits rejected by the collider and entity checks do not count toward it.
        /// </summary>
        private const int MaxCandidateChecks = 10;
        /// <summary>
        /// Every solution is stamped with an expiry 0.08 s after Time.time, so a cached solution is
        /// reused for only a few frames before TrySolve recomputes it.
        /// </summary>
        private const float SolutionLifetime = 0.08f;
        /// <summary>
        /// One static buffer reused by every SphereCastNonAlloc call. Its contents are only
        /// meaningful until the next cast.
        /// </summary>
        private static readonly RaycastHit[] HitBuffer =
            new RaycastHit[HitBufferSize];
        /// <summary>
        /// Last solution per drone entity id, whatever target it was for. Callers check IsCurrent
        /// with the target id before using an entry.
        /// </summary>
        private static readonly Dictionary<int, DTIOAimSolution> Solutions =
            new Dictionary<int, DTIOAimSolution>();
        /// <summary>
        /// Layer mask per target entity id. The entity reference is kept so that a reused id
        /// belonging to a different object forces a rebuild.
        /// </summary>
        private static readonly Dictionary<int, LayerCache> LayersByTarget =
            new Dictionary<int, LayerCache>();
        /// <summary>
        /// Log key mapped to the Time.time before which Remember stays silent for that key.
        /// </summary>
        private static readonly Dictionary<string, float> NextLogAt =
            new Dictionary<string, float>();
        private sealed class LayerCache
        {
            internal readonly EntityAlive Target;
            internal readonly int LayerMask;
            internal LayerCache(EntityAlive target, int layerMask)
            {
                Target = target;
                LayerMask = layerMask;
            }
        }
        /// <summary>
        /// Returns false only for missing, dead or unloading inputs. Every other path returns true,
        /// including blocked and buffer-full results, so callers must read the solution's state
        /// rather than the return value.
        /// </summary>
        internal static bool TrySolve(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            out DTIOAimSolution solution)
        {
            solution = default(DTIOAimSolution);
            if (drone == null || weapon == null || target == null
                || target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }
            // When no GameManager exists, world stays null and is passed on as-is. A cached door
            // aim then cannot be revalidated (see below).
            World world = GameManager.Instance != null
                ? GameManager.Instance.World
                : null;
            Vector3i breachDoorPosition;
            Vector3 breachPoint;
            // A door-breach point wins over everything, including the cache. Its corridor is
            // evaluated only to fill in the solution's state; the point is used even when the
            // corridor does not permit fire.
            if (DTIODroneDoorBreachAuthorizationRuntime
                    .TryGetAuthorizedDoorAimPoint(
                        drone,
                        target,
                        world,
                        out breachDoorPosition,
                        out breachPoint))
            {
                DTIODroneFireCorridorResult breachCorridor;
                DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                    drone,
                    weapon,
                    target,
                    breachPoint,
                    out breachCorridor);
                solution = Create(
                    target.entityId,
                    breachPoint,
                    breachCorridor,
                    "direct-door-aim:" + breachDoorPosition);
                Remember(drone, solution, "direct-door");
                return true;
            }
            Vector3i weakEntryPosition;
            Vector3 weakEntryPoint;
            // Checked only when no door-breach point exists. Like the door path, the point is used
            // whatever its corridor reports.
            if (DTIODroneWeakEntryRadarRuntime.TryGetFireAimPoint(
                    drone, target, out weakEntryPoint, out weakEntryPosition))
            {
                DTIODroneFireCorridorResult weakEntryCorridor;
                DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(drone, weapon,
                    target, weakEntryPoint, out weakEntryCorridor);
                solution = Create(target.entityId, weakEntryPoint,
                    weakEntryCorridor,
                    "weak-entry-aim:" + weakEntryPosition);
                Remember(drone, solution, "weak-entry");
                return true;
            }
            DTIOAimSolution cached;
            // The cache is consulted only after both point sources have failed, so a newly
            // available breach or weak-entry point always replaces a cached chest or head
            // solution.
            if (Solutions.TryGetValue(drone.entityId, out cached)
                && cached.IsCurrent(target.entityId))
            {
                string rejection;
                // Since && binds tighter than ||, non-door solutions are reused as they are. A
                // cached door aim is reused only if the world exists and the block now at its door
                // position still passes the exact-damage permission.
                if (!cached.Diagnostics.StartsWith("direct-door-aim:")
                    || world != null
                    && DTIODroneDoorBreachAuthorizationRuntime
                        .PermitsExactDoorDamage(
                            drone,
                            target,
                            world,
                            cached.DoorPosition,
                            world.GetBlock(cached.DoorPosition),
                            out rejection))
                {
                    solution = cached;
                    return true;
                }
                // A cached door aim that fails revalidation is dropped, and solving continues from
                // the chest.
                Solutions.Remove(drone.entityId);
            }
            // The chest corridor is kept after this point because the final "blocked" fallback
            // reports it.
            Vector3 chest = target.getChestPosition();
            DTIODroneFireCorridorResult corridor;
            DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                drone,
                weapon,
                target,
                chest,
                out corridor);
            if (corridor.PermitsFire)
            {
                solution = Create(target.entityId, chest, corridor, "chest");
                Remember(drone, solution, "chest");
                return true;
            }
            Vector3 head = target.getHeadPosition();
            DTIODroneFireCorridorResult headCorridor;
            DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                drone,
                weapon,
                target,
                head,
                out headCorridor);
            if (headCorridor.PermitsFire)
            {
                solution = Create(target.entityId, head, headCorridor, "head");
                Remember(drone, solution, "head");
                return true;
            }
            // Edge search: when chest and head are both blocked, it sweeps a sphere from the
            // muzzle toward the chest and tries surface points on the target's own colliders.
            DTIODroneGunRuntime.GunMuzzleData gun =
                DTIODroneGunRuntime.ResolveGunMuzzle(
                    drone,
                    weapon.WeaponJoint,
                    target);
            Vector3 toward = chest - gun.WorldPosition;
            // Sweep length is the muzzle-to-chest distance plus 0.75, capped by weapon range and
            // never below 0.1. Example: range 30 with the chest 10 away gives min(30, 10.75) =
            // 10.75; range 0 gives 0.1.
            float distance = Mathf.Min(
                Mathf.Max(0.1f, weapon.Range),
                toward.magnitude + 0.75f);
            // Skips the cast when the muzzle practically sits on the chest, since normalizing a
            // near-zero vector gives no usable direction.
            if (toward.sqrMagnitude > 0.001f)
            {
                // Restricting the cast to the target's own collider layers keeps unrelated
                // geometry from filling the buffer.
                int mask = ResolveTargetLayerMask(target);
                int hitCount = Physics.SphereCastNonAlloc(
                    gun.WorldPosition,
                    0.24f,
                    toward.normalized,
                    HitBuffer,
                    distance,
                    mask,
                    QueryTriggerInteraction.Ignore);
                // A full buffer may have dropped hits. A zero point with NoTargetCollider is
                // cached instead, while the chest corridor's state and door data are still copied
                // in.
                if (hitCount >= HitBufferSize)
                {
                    solution = new DTIOAimSolution(
                        target.entityId,
                        Vector3.zero,
                        DTIOAimSolutionState.NoTargetCollider,
                        corridor.State,
                        corridor.DoorPosition,
                        corridor.BlockRawData,
                        corridor.BlockDamage,
                        Time.time,
                        Time.time + SolutionLifetime,
                        "nonalloc-buffer-full");
                    Remember(drone, solution, "buffer-full");
                    return true;
                }
                int checkedCandidates = 0;
                for (int i = 0; i < hitCount && checkedCandidates
                    < MaxCandidateChecks; i++)
                {
                    Collider collider = HitBuffer[i].collider;
                    // Hits on triggers, disabled colliders or colliders owned by another entity
                    // are skipped before they count toward the limit.
                    if (!IsAuthorizedTargetCollider(collider, target))
                    {
                        continue;
                    }
                    EntityAlive actualTarget =
                        collider.GetComponentInParent<EntityAlive>();
                    // The parent lookup is repeated to guard against the target dying or unloading
                    // between checks.
                    if (actualTarget != target || actualTarget.IsDead()
                        || actualTarget.IsMarkedForUnload())
                    {
                        continue;
                    }
                    checkedCandidates++;
                    // Hits are tried in buffer order, and the first surface point whose own
                    // corridor permits fire wins.
                    Vector3 point = HitBuffer[i].point;
                    DTIODroneFireCorridorResult candidate;
                    DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                        drone,
                        weapon,
                        target,
                        point,
                        out candidate);
                    if (candidate.PermitsFire)
                    {
                        solution = Create(
                            target.entityId,
                            point,
                            candidate,
                            "nonalloc-edge");
                        Remember(drone, solution, "nonalloc-edge");
                        return true;
                    }
                }
            }
            // Fallback when nothing permits fire: the chest point with the chest corridor. The log
            // phase is "door" when a closed door blocked it and "solid" otherwise.
            solution = Create(
                target.entityId,
                chest,
                corridor,
                "blocked");
            Remember(
                drone,
                solution,
                corridor.State == DTIODroneFireCorridorState.ClosedDoor
                    ? "door"
                    : "solid");
            return true;
        }
        /// <summary>
        /// Never solves. aimPoint defaults to the chest (or zero when target is null), so callers
        /// get a point even on false. Returns true only for a cached, current, fire-permitting
        /// solution for this exact target.
        /// </summary>
        internal static bool TryGetCurrentAimPoint(
            EntityDrone drone,
            EntityAlive target,
            out Vector3 aimPoint)
        {
            aimPoint = target != null ? target.getChestPosition() : Vector3.zero;
            if (drone == null || target == null)
            {
                return false;
            }
            DTIOAimSolution solution;
            if (!Solutions.TryGetValue(drone.entityId, out solution)
                || !solution.IsCurrent(target.entityId)
                || !solution.PermitsFire)
            {
                return false;
            }
            aimPoint = solution.AuthorizedAimPointWorld;
            return true;
        }
        /// <summary>
        /// Drops only the drone's cached solution. Layer masks and log throttles stay.
        /// </summary>
        internal static void InvalidateForDrone(EntityDrone drone)
        {
            if (drone != null)
            {
                Solutions.Remove(drone.entityId);
            }
        }
        /// <summary>
        /// Resets every cache, including layer masks and log throttles.
        /// </summary>
        internal static void Clear()
        {
            Solutions.Clear();
            LayersByTarget.Clear();
            NextLogAt.Clear();
        }
        /// <summary>
        /// Builds the union of layers from every qualifying collider under the target, inactive
        /// ones included. Example: colliders on layers 0 and 9 give 1 | 512 = 513. The result is
        /// cached until Clear, so later layer changes on the same entity are not seen.
        /// </summary>
        private static int ResolveTargetLayerMask(EntityAlive target)
        {
            LayerCache cached;
            if (LayersByTarget.TryGetValue(
                    target.entityId,
                    out cached)
                && cached != null
                && cached.Target == target)
            {
                return cached.LayerMask;
            }
            int mask = 0;
            Collider[] colliders =
                target.GetComponentsInChildren<Collider>(true);
            for (int i = 0; i < colliders.Length; i++)
            {
                if (IsPotentialTargetHitCollider(colliders[i]))
                {
                    mask |= 1 << colliders[i].gameObject.layer;
                }
            }
            // With no qualifying collider, it uses the target object's own layer. It falls back to
            // -1, which sets every layer bit, only when there is no game object.
            if (mask == 0)
            {
                mask = target.gameObject != null
                    ? 1 << target.gameObject.layer
                    : -1;
            }
            LayersByTarget[target.entityId] = new LayerCache(target, mask);
            return mask;
        }
        private static bool IsAuthorizedTargetCollider(
            Collider collider,
            EntityAlive target)
        {
            return IsPotentialTargetHitCollider(collider)
                && collider.GetComponentInParent<EntityAlive>() == target;
        }
        /// <summary>
        /// Rejects null, disabled and trigger colliders. Accepts untagged colliders and
        /// entity-style tags (the E_BP_ and L_ prefixes and three exact E_ tags). Every other tag
        /// is refused.
        /// </summary>
        private static bool IsPotentialTargetHitCollider(Collider collider)
        {
            if (collider == null || !collider.enabled || collider.isTrigger)
            {
                return false;
            }
            string tag = collider.tag;
            if (string.IsNullOrEmpty(tag) || tag == "Untagged")
            {
                return true;
            }
            return tag.StartsWith("E_BP_")
                || tag == "E_Mesh"
                || tag == "E_Enemy"
                || tag == "E_Animal"
                || tag == "E_Player"
                || tag.StartsWith("L_");
        }
        /// <summary>
        /// Maps five corridor states one-to-one and treats any other corridor state as
        /// SolidBlocked. The diagnostics string becomes "label:corridorDiagnostics", which is why
        /// the cache check tests for the "direct-door-aim:" prefix.
        /// </summary>
        private static DTIOAimSolution Create(
            int targetEntityId,
            Vector3 point,
            DTIODroneFireCorridorResult corridor,
            string diagnostics)
        {
            DTIOAimSolutionState state;
            switch (corridor.State)
            {
                case DTIODroneFireCorridorState.Clear:
                    state = DTIOAimSolutionState.Clear;
                    break;
                case DTIODroneFireCorridorState.ClearableObstacle:
                    state = DTIOAimSolutionState.ClearableObstacle;
                    break;
                case DTIODroneFireCorridorState.ClosedDoor:
                    state = DTIOAimSolutionState.ClosedDoor;
                    break;
                case DTIODroneFireCorridorState.OpenDoorBlocked:
                    state = DTIOAimSolutionState.OpenDoorBlocked;
                    break;
                case DTIODroneFireCorridorState.OutOfRange:
                    state = DTIOAimSolutionState.OutOfRange;
                    break;
                default:
                    state = DTIOAimSolutionState.SolidBlocked;
                    break;
            }
            return new DTIOAimSolution(
                targetEntityId,
                point,
                state,
                corridor.State,
                corridor.DoorPosition,
                corridor.BlockRawData,
                corridor.BlockDamage,
                Time.time,
                Time.time + SolutionLifetime,
                diagnostics + ":" + corridor.Diagnostics);
        }
        /// <summary>
        /// Writes the cache before the throttle check, so throttling only suppresses logging and
        /// diagnostics, never caching. Keys look like "12:345:chest", one per drone, target and
        /// phase.
        /// </summary>
        private static void Remember(
            EntityDrone drone,
            DTIOAimSolution solution,
            string phase)
        {
            Solutions[drone.entityId] = solution;
            string key = drone.entityId + ":" + solution.TargetEntityId
                + ":" + phase;
            float next;
            if (NextLogAt.TryGetValue(key, out next)
                && Time.time < next)
            {
                return;
            }
            // Allows at most one log per key every 1.25 s.
            NextLogAt[key] = Time.time + 1.25f;
            if (DTIOLog.DiagnosticLoggingEnabled)
            {
                DTIOLog.Airspace(
                    "[DTIO Aim] phase=" + phase
                    + " session=" + EvidenceSession
                    + " drone=" + drone.entityId
                    + " target=" + solution.TargetEntityId
                    + " state=" + solution.State
                    + " corridor=" + solution.CorridorState
                    + " point=" + solution.AuthorizedAimPointWorld
                    + " diagnostics=" + solution.Diagnostics);
            }
            // The trace uses the owning player's id when Owner is an EntityPlayer and
            // belongsPlayerId otherwise. Revision and proof ids stay 0 when the drone has no fleet
            // directive.
            EntityPlayer owner = drone.Owner as EntityPlayer;
            DTIOFleetDirective directive;
            long topologyRevision = 0;
            long permissionRevision = 0;
            long routeProofId = 0;
            long routeCoordinatorGenerationId = 0;
            if (DTIODroneFleetCoordinatorRuntime.TryGetDirective(drone, out directive)
                && directive != null)
            {
                topologyRevision = directive.TopologyRevision;
                permissionRevision = directive.PermissionRevision;
                routeProofId = directive.RouteProofId;
                routeCoordinatorGenerationId = directive.RouteProof != null
                    ? directive.RouteProof.RequestId : 0;
            }
            string trace = DTIOAirspaceDiagnostics.BuildTrace(
                owner != null ? owner.entityId : drone.belongsPlayerId,
                drone.entityId,
                solution.TargetEntityId,
                topologyRevision,
                permissionRevision,
                routeCoordinatorGenerationId,
                routeProofId);
            // The diagnostics record is given the same 1.25 s window used for the local throttle.
            DTIOAirspaceDiagnostics.Record(
                "aim",
                phase,
                drone.entityId + ":" + solution.TargetEntityId,
                trace,
                "state=" + solution.State
                + " corridor=" + solution.CorridorState
                + " point=" + solution.AuthorizedAimPointWorld
                + " diagnostics=" + solution.Diagnostics,
                1.25f);
        }
    }
}
