/*
 * Samples enemy state around a player for the sampling recorder and separately answers whether
 * combat is still going on after a hit. Observe runs only while the recorder is active. It gathers
 * live enemies within a 20-unit sphere, sorts them by entity id and reads the player's
 * reachability field diagnostics once. It then builds one observation per enemy from its targets,
 * path state, sleeper state and sleeper volume, and hands the batch to the recorder under a
 * decision id. Both entry points reuse static lists that are cleared at the start of each call, so
 * the list given to the recorder is emptied on the next call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOTacticalProximityObservationRuntime
    {
        /// <summary>
        /// Used both as the half-size of the search box and as the true radius filter, so entities
        /// in the box corners, beyond 20 units, are dropped.
        /// </summary>
        internal const float ObservationRadius = 20f;
        /// <summary>
        /// A path's endpoint must lie within this many units of the chased entity, compared squared
        /// as 16, for the path to count as fresh.
        /// </summary>
        private const float PathEndpointTolerance = 4f;
        /// <summary>
        /// Together with the half-angle below, the post-hit check covers 50 units ahead within a
        /// cone 90 degrees wide.
        /// </summary>
        private const float PostHitViewRange = 50f;
        private const float PostHitViewHalfAngle = 45f;
        /// <summary>
        /// Shared scratch buffers that are cleared before each use, so nothing carries over between
        /// calls.
        /// </summary>
        private static readonly List<EntityAlive> Candidates = new List<EntityAlive>();
        private static readonly List<Entity> CombatGateCandidates = new List<Entity>(32);
        private static readonly List<DTIOTacticalProximityObservation> Observations =
            new List<DTIOTacticalProximityObservation>();

        /// <summary>
        /// Returns true if the original target is still an active enemy. Otherwise returns true if
        /// any active enemy's chest lies within 50 units of the owner's eyes and inside the view
        /// cone. Returns false for a missing world, a missing or dead owner, or when neither the
        /// look vector nor the forward vector has usable length.
        /// </summary>
        internal static bool HasPostHitCombatEvidence(World world,
            EntityPlayer owner, int originalTargetEntityId)
        {
            if (world == null || owner == null || owner.IsDead())
                return false;

            EntityAlive originalTarget =
                world.GetEntity(originalTargetEntityId) as EntityAlive;
            if (IsActiveEnemy(originalTarget))
                return true;

            // Falls back to the forward vector when the look vector is near zero, because the cone
            // test needs a unit direction.
            Vector3 lookDirection = owner.GetLookVector();
            if (lookDirection.sqrMagnitude <= 0.0001f)
                lookDirection = owner.GetForwardVector();
            if (lookDirection.sqrMagnitude <= 0.0001f)
                return false;
            lookDirection.Normalize();

            CombatGateCandidates.Clear();
            // Bounds take a full width, so 50 * 2 = 100 gives a cube reaching 50 units each way,
            // matching the range checked below.
            Bounds searchBounds = new Bounds(owner.position,
                Vector3.one * PostHitViewRange * 2f);
            world.GetEntitiesInBounds(typeof(Entity), searchBounds,
                CombatGateCandidates);
            Vector3 eyePosition = owner.getHeadPosition();
            float viewRangeSqr = PostHitViewRange * PostHitViewRange;
            // cos(45°) ≈ 0.707; a unit direction whose dot product with the look direction is at
            // least this lies inside the cone.
            float minimumDot = Mathf.Cos(
                PostHitViewHalfAngle * Mathf.Deg2Rad);
            for (int index = 0; index < CombatGateCandidates.Count; index++)
            {
                EntityAlive candidate = CombatGateCandidates[index]
                    as EntityAlive;
                if (!IsActiveEnemy(candidate))
                    continue;

                Vector3 toCandidate = candidate.getChestPosition() - eyePosition;
                float distanceSqr = toCandidate.sqrMagnitude;
                // Skips an enemy at the eye position, where the direction is undefined, and
                // anything farther than 50 units (2500 squared).
                if (distanceSqr <= 0.0001f || distanceSqr > viewRangeSqr)
                    continue;
                // Normalizes with the length already computed instead of measuring the vector
                // again.
                toCandidate /= Mathf.Sqrt(distanceSqr);
                if (Vector3.Dot(lookDirection, toCandidate) >= minimumDot)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// An enemy counts as active if it is a live EntityEnemy that is not marked for unload and
        /// whose class is flagged as an enemy. It also must not be both a sleeper and currently
        /// asleep, so a sleeper that has woken still counts.
        /// </summary>
        private static bool IsActiveEnemy(EntityAlive candidate)
        {
            EntityEnemy enemy = candidate as EntityEnemy;
            return enemy != null && !enemy.IsDead() && !enemy.IsMarkedForUnload() &&
                enemy.EntityClass != null && enemy.EntityClass.bIsEnemyEntity &&
                (!enemy.IsSleeper || !enemy.IsSleeping);
        }

        internal static void Observe(World world, EntityPlayer owner,
            IList<EntityDrone> fleetDrones, long decisionId)
        {
            // Does nothing, not even clearing the buffers, unless a recording is active.
            if (!DTIOSamplingRecorderRuntime.IsActive || world == null ||
                owner == null || owner.IsDead() || fleetDrones == null)
                return;

            Bounds bounds = new Bounds(owner.position,
                new Vector3(ObservationRadius * 2f, ObservationRadius * 2f,
                    ObservationRadius * 2f));
            // The box query comes first, and the squared-distance check below trims the result to
            // a sphere. For example, an offset of (15, 0, 15) is inside the 40-unit box, but 450 >
            // 400, so that enemy is skipped.
            List<EntityAlive> candidates = world.GetLivingEntitiesInBounds(owner, bounds);
            Candidates.Clear();
            float radiusSqr = ObservationRadius * ObservationRadius;
            for (int index = 0; index < candidates.Count; index++)
            {
                EntityEnemy candidate = candidates[index] as EntityEnemy;
                if (candidate == null || candidate.IsDead() ||
                    candidate.IsMarkedForUnload() || candidate.EntityClass == null ||
                    !candidate.EntityClass.bIsEnemyEntity)
                    continue;
                if ((candidate.position - owner.position).sqrMagnitude > radiusSqr)
                    continue;
                Candidates.Add(candidate);
            }

            // Sorting by entity id gives the records a fixed order regardless of the order the
            // query returns them in.
            Candidates.Sort(CompareEntityId);
            DTIOPlayerReachabilityState fieldState;
            int fieldNodeCount;
            Vector3 fieldOrigin;
            float fieldAgeSeconds;
            // When diagnostics are unavailable, every observation is tagged Unknown with zero
            // nodes and zero age; fieldOrigin is not used afterwards.
            if (!DTIOPlayerReachabilityFieldRuntime.TryGetDiagnostics(owner,
                    out fieldState, out fieldNodeCount, out fieldOrigin,
                    out fieldAgeSeconds))
            {
                fieldState = DTIOPlayerReachabilityState.Unknown;
                fieldNodeCount = 0;
                fieldAgeSeconds = 0f;
            }
            Observations.Clear();
            for (int index = 0; index < Candidates.Count; index++)
            {
                EntityAlive candidate = Candidates[index];
                DTIOTacticalProximityObservation observation =
                    BuildObservation(world, owner, fleetDrones, candidate, fieldState,
                        fieldNodeCount, fieldAgeSeconds);
                Observations.Add(observation);
            }
            // The recorder receives the shared Observations list itself.
            DTIOSamplingRecorderRuntime.RecordTacticalObservationV1(decisionId,
                owner.entityId, ObservationRadius, Observations);
        }

        /// <summary>
        /// Builds one record for an enemy. The path is judged only against a target that is the
        /// owner or one of the fleet drones, and the attack target is preferred over the revenge
        /// target. The nearest reachable seed is looked up only for sleeper or sleeping enemies,
        /// and only when the field state is Reachable.
        /// </summary>
        private static DTIOTacticalProximityObservation BuildObservation(World world,
            EntityPlayer owner, IList<EntityDrone> fleetDrones, EntityAlive candidate,
            DTIOPlayerReachabilityState fieldState, int fieldNodeCount,
            float fieldAgeSeconds)
        {
            EntityAlive attackTarget = candidate.GetAttackTarget();
            EntityAlive revengeTarget = candidate.GetRevengeTarget();
            string attackRelation = ResolveRelation(attackTarget, owner, fleetDrones);
            string revengeRelation = ResolveRelation(revengeTarget, owner, fleetDrones);
            // For example, if the attack target resolves to Other and the revenge target is a
            // fleet drone, the path is checked against the drone.
            EntityAlive pathTarget =
                (attackRelation == "Owner" || attackRelation == "FleetDrone") ?
                attackTarget :
                (revengeRelation == "Owner" || revengeRelation == "FleetDrone" ?
                    revengeTarget : null);

            DTIOTacticalPathFreshness pathFreshness;
            int pathNodeCount;
            float endpointDistanceSqr;
            ObservePath(candidate, pathTarget, out pathFreshness, out pathNodeCount,
                out endpointDistanceSqr);

            bool hasNearestReachableNode = false;
            // -1 means the seed was not looked up or not found; a found seed distance of 3 is
            // stored squared as 9, matching the other squared distances.
            float nearestReachableDomainDistanceSqr = -1f;
            if ((candidate.IsSleeper || candidate.IsSleeping) &&
                fieldState == DTIOPlayerReachabilityState.Reachable)
            {
                Vector3 seedPosition;
                float seedDistance;
                hasNearestReachableNode =
                    DTIOPlayerReachabilityFieldRuntime.TryGetNearestReachableRouteSeed(
                        owner, candidate.position, out seedPosition, out seedDistance);
                if (hasNearestReachableNode)
                    nearestReachableDomainDistanceSqr = seedDistance * seedDistance;
            }

            int sleeperVolumeId;
            SleeperVolume sleeperVolume;
            bool resolvedSleeperVolume =
                TryResolveSleeperVolume(world, candidate, out sleeperVolumeId,
                    out sleeperVolume);

            // The offset gives both the squared 3D distance to the owner and the absolute height
            // difference.
            Vector3 offset = candidate.position - owner.position;
            // A missing target is recorded as id -1. An unresolved sleeper volume gives id -1,
            // group 0, not spawned or spawning, and zero bounds. Blocked time is 0 when there is
            // no move helper.
            DTIOTacticalProximityObservation observation =
                new DTIOTacticalProximityObservation
                {
                    EntityId = candidate.entityId,
                    IsSleeper = candidate.IsSleeper,
                    IsSleeping = candidate.IsSleeping,
                    SleepingOrWakingUp = candidate.sleepingOrWakingUp,
                    AttackTargetEntityId = attackTarget != null ?
                        attackTarget.entityId : -1,
                    AttackRelation = attackRelation,
                    RevengeTargetEntityId = revengeTarget != null ?
                        revengeTarget.entityId : -1,
                    RevengeRelation = revengeRelation,
                    OwnerDistanceSqr = offset.sqrMagnitude,
                    VerticalDistance = Mathf.Abs(offset.y),
                    PathFreshness = pathFreshness,
                    PathNodeCount = pathNodeCount,
                    PathEndpointDistanceSqr = endpointDistanceSqr,
                    IsBreakingBlocks = candidate.IsBreakingBlocks,
                    IsBreakingDoors = candidate.IsBreakingDoors,
                    BlockedTime = candidate.moveHelper != null ?
                        candidate.moveHelper.BlockedTime : 0f,
                    ReachabilityFieldState = fieldState,
                    ReachabilityNodeCount = fieldNodeCount,
                    ReachabilityFieldAgeSeconds = fieldAgeSeconds,
                    HasNearestReachableNode = hasNearestReachableNode,
                    NearestReachableDomainDistanceSqr =
                        nearestReachableDomainDistanceSqr,
                    SleeperVolumeId = resolvedSleeperVolume ? sleeperVolumeId : -1,
                    SleeperGroupId = resolvedSleeperVolume ?
                        sleeperVolume.groupId : 0,
                    SleeperVolumeSpawned = resolvedSleeperVolume &&
                        sleeperVolume.isSpawned,
                    SleeperVolumeSpawning = resolvedSleeperVolume &&
                        sleeperVolume.isSpawning,
                    SleeperVolumeMinimum = resolvedSleeperVolume ?
                        sleeperVolume.BoxMin : Vector3i.zero,
                    SleeperVolumeMaximum = resolvedSleeperVolume ?
                        sleeperVolume.BoxMax : Vector3i.zero
                };
            return observation;
        }

        /// <summary>
        /// Classifies the path in a fixed order: no threat target, no navigator, still planning, no
        /// path or no points, finished, endpoint too far from the target, otherwise fresh. The
        /// endpoint distance is filled in once an unfinished path exists, but the node count stays
        /// -1 unless the result is Fresh.
        /// </summary>
        private static void ObservePath(EntityAlive candidate, EntityAlive pathTarget,
            out DTIOTacticalPathFreshness freshness, out int nodeCount,
            out float endpointDistanceSqr)
        {
            nodeCount = -1;
            endpointDistanceSqr = -1f;
            if (pathTarget == null)
            {
                freshness = DTIOTacticalPathFreshness.NotThreat;
                return;
            }
            GamePath.PathNavigate navigator = candidate.getNavigator();
            if (navigator == null)
            {
                freshness = DTIOTacticalPathFreshness.NoNavigator;
                return;
            }
            if (navigator.isPlanningPath())
            {
                freshness = DTIOTacticalPathFreshness.Planning;
                return;
            }
            GamePath.PathEntity path = navigator.getPath();
            if (path == null || !path.HasPoints())
            {
                freshness = DTIOTacticalPathFreshness.Missing;
                return;
            }
            if (path.isFinished())
            {
                freshness = DTIOTacticalPathFreshness.Finished;
                return;
            }
            // Example: an endpoint 3 units from the target gives 9 ≤ 16 and counts as Fresh; one 5
            // units away gives 25 and counts as EndpointMismatch, with 25 still reported.
            endpointDistanceSqr = (path.GetEndPos() -
                pathTarget.position).sqrMagnitude;
            if (endpointDistanceSqr >
                PathEndpointTolerance * PathEndpointTolerance)
            {
                freshness = DTIOTacticalPathFreshness.EndpointMismatch;
                return;
            }
            freshness = DTIOTacticalPathFreshness.Fresh;
            nodeCount = path.NodeCountRemaining();
        }

        /// <summary>
        /// Compares by reference. The owner check comes before the drone list, and any other
        /// non-null target is Other.
        /// </summary>
        private static string ResolveRelation(EntityAlive target,
            EntityPlayer owner, IList<EntityDrone> fleetDrones)
        {
            if (target == null)
                return "None";
            if (target == owner)
                return "Owner";
            for (int index = 0; index < fleetDrones.Count; index++)
            {
                if (target == fleetDrones[index])
                    return "FleetDrone";
            }
            return "Other";
        }

        /// <summary>
        /// Picks the first volume of the POI at the enemy's position whose respawn map holds the
        /// enemy's id, then finds that volume's world index from its box corners. Success requires
        /// an index of zero or more. If that lookup fails, the volume is still set, but the method
        /// returns false and the caller ignores it.
        /// </summary>
        private static bool TryResolveSleeperVolume(World world, EntityAlive candidate,
            out int volumeId, out SleeperVolume volume)
        {
            volumeId = -1;
            volume = null;
            if (world == null || candidate == null || !candidate.IsSleeper)
                return false;

            PrefabInstance prefab = world.GetPOIAtPosition(candidate.position);
            if (prefab == null || prefab.sleeperVolumes == null)
                return false;

            for (int index = 0; index < prefab.sleeperVolumes.Count; index++)
            {
                SleeperVolume candidateVolume = prefab.sleeperVolumes[index];
                if (candidateVolume == null || candidateVolume.respawnMap == null ||
                    !candidateVolume.respawnMap.ContainsKey(candidate.entityId))
                    continue;

                volume = candidateVolume;
                volumeId = world.FindSleeperVolume(candidateVolume.BoxMin,
                    candidateVolume.BoxMax);
                return volumeId >= 0;
            }

            return false;
        }

        /// <summary>
        /// A null entry is treated as int.MaxValue, so it sorts last.
        /// </summary>
        private static int CompareEntityId(EntityAlive left, EntityAlive right)
        {
            int leftValue = left != null ? left.entityId : int.MaxValue;
            int rightValue = right != null ? right.entityId : int.MaxValue;
            return leftValue.CompareTo(rightValue);
        }
    }
}
