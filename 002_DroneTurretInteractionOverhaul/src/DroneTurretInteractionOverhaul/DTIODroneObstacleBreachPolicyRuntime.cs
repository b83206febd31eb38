/*
 * Decides whether a drone may deal with a block in its way by opening it as a door, breaching it
 * directly, or clearing it cheaply, and returns a bool plus a diagnostics string that names the
 * verdict. TryClassifyWeakEntryCandidate resolves the block, computes its remaining health and
 * prefers a closed door the owner can open. Otherwise it defers to the private TryAuthorizeDirect,
 * whose checks run in a fixed order: aggressive policy, target distance, tile entity, door state,
 * health cap, collision and land claim. TryAuthorize is a separate low-cost path limited to glass
 * or aggressive drones. DTIOWeakEntryDirective is an immutable value that carries an action,
 * destination, face point, arrival distance and reason.
 */
using System;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Keeps the low-cost "cut through a cheap obstacle" path separate from
    /// unrestricted protected-structure destruction.
    /// </summary>
    internal static class DTIODroneObstacleBreachPolicyRuntime
    {
        /// <summary>
        /// Cap for TryAuthorize: remaining health must lie in 1..100 inclusive, so a block with
        /// MaxDamage 250 and damage 180 (remaining 70) passes.
        /// </summary>
        internal const int MaximumClearableRemainingHealth = 100;
        /// <summary>
        /// Cap for TryAuthorizeDirect, ten times the low-cost cap; remaining health must lie in
        /// 1..1000.
        /// </summary>
        internal const int MaximumDirectClearableRemainingHealth = 1000;
        /// <summary>
        /// Compared squared (100) against the actor-to-target-point distance, not the distance to
        /// the block.
        /// </summary>
        internal const float MaximumDirectClearableTargetDistance = 10f;

        /// <summary>
        /// Returns true either with openableDoor set for a closed door the owner can open, or when
        /// the direct breach checks pass; remainingHealth is filled before that choice, so it is
        /// reported in both cases.
        /// </summary>
        internal static bool TryClassifyWeakEntryCandidate(
            EntityDrone drone,
            EntityAlive target,
            World world,
            Vector3 actorPosition,
            Vector3 candidateAimPoint,
            Vector3i blockPosition,
            BlockValue blockValue,
            int colliderLayer,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            out Vector3i resolvedPosition,
            out BlockValue resolvedValue,
            out bool openableDoor,
            out int remainingHealth,
            out string diagnostics)
        {
            // Every out value is set before the null check, so an early return still hands back
            // the input block and a defined diagnostic.
            resolvedPosition = blockPosition;
            resolvedValue = blockValue;
            openableDoor = false;
            remainingHealth = 0;
            diagnostics = "weak-entry-candidate-invalid";
            if (drone == null || target == null || world == null)
                return false;

            // When this succeeds, its out values replace the block that the caller passed in.
            bool resolvedDoor = DTIODoorTraversalAuthority.TryResolveDoorBlock(
                world,
                blockPosition,
                blockValue,
                out resolvedPosition,
                out resolvedValue);
            if (!resolvedDoor)
            {
                // Restores the caller's block after a failed resolve; if the passed value has no
                // Block, the block is re-read from the world at that position.
                resolvedPosition = blockPosition;
                resolvedValue = blockValue.Block != null
                    ? blockValue
                    : world.GetBlock(blockPosition);
            }
            Block block = resolvedValue.Block;
            if (block == null || resolvedValue.isair)
            {
                diagnostics = "weak-entry-candidate-air-or-missing";
                return false;
            }

            // Damage is clamped to 0..maxDamage and maxDamage is at least 1, so remaining health
            // is never negative: MaxDamage 0 with damage 5 gives 1 - 1 = 0.
            int maxDamage = Math.Max(1, block.MaxDamage);
            remainingHealth = Math.Max(0, maxDamage - Math.Max(0, Math.Min(maxDamage, resolvedValue.damage)));

            // An open door, or a door the owner cannot open, falls through to TryAuthorizeDirect,
            // which rejects open doors and doors the owner can open, so one block never gets both
            // verdicts.
            if (resolvedDoor &&
                !DTIODoorTraversalAuthority.IsDoorOpen(world, resolvedPosition, resolvedValue) &&
                CanOwnerOpenDoor(drone, world, resolvedPosition, resolvedValue, traversalProvider))
            {
                openableDoor = true;
                diagnostics = "weak-entry-openable-door block=" + resolvedPosition;
                return true;
            }

            // The traversal provider is passed on so the door check inside reuses it; the direct
            // diagnostic is then wrapped by the success message below.
            if (!TryAuthorizeDirect(
                    drone,
                    target,
                    world,
                    actorPosition,
                    candidateAimPoint,
                    resolvedPosition,
                    resolvedValue,
                    colliderLayer,
                    traversalProvider,
                    out diagnostics))
            {
                return false;
            }
            diagnostics = "weak-entry-breakable block=" + resolvedPosition +
                          " remainingHealth=" + remainingHealth +
                          " breach=" + diagnostics;
            return true;
        }

        /// <summary>
        /// Overload without a provider, so CanOwnerOpenDoor builds a default one when the door
        /// check needs it.
        /// </summary>
        internal static bool TryAuthorizeDirect(
            EntityDrone drone,
            EntityAlive target,
            World world,
            Vector3 actorPosition,
            Vector3 targetPoint,
            Vector3i blockPosition,
            BlockValue blockValue,
            int colliderLayer,
            out string diagnostics)
        {
            return TryAuthorizeDirect(
                drone,
                target,
                world,
                actorPosition,
                targetPoint,
                blockPosition,
                blockValue,
                colliderLayer,
                null,
                out diagnostics);
        }

        private static bool TryAuthorizeDirect(
            EntityDrone drone,
            EntityAlive target,
            World world,
            Vector3 actorPosition,
            Vector3 targetPoint,
            Vector3i blockPosition,
            BlockValue blockValue,
            int colliderLayer,
            DTIOPlayerNavigationTraversalProvider traversalProvider,
            out string diagnostics)
        {
            diagnostics = "direct-box-breach-invalid";
            if (drone == null || target == null || world == null ||
                DTIODroneCombatPolicyRuntime.GetPolicy(drone) != DTIODroneCombatPolicy.Aggressive)
            {
                return false;
            }

            // Door resolution is repeated here because callers of the public overload enter
            // without TryClassifyWeakEntryCandidate's earlier resolve.
            bool resolvedDoor = DTIODoorTraversalAuthority.TryResolveDoorBlock(
                world,
                blockPosition,
                blockValue,
                out Vector3i resolvedPosition,
                out BlockValue resolvedValue);
            if (!resolvedDoor)
            {
                resolvedPosition = blockPosition;
                resolvedValue = blockValue.Block != null
                    ? blockValue
                    : world.GetBlock(blockPosition);
            }
            Block block = resolvedValue.Block;
            if (block == null || resolvedValue.isair)
            {
                diagnostics = "direct-box-breach-air-or-missing";
                return false;
            }
            // A squared comparison avoids a square root; a target 11 units away gives 121 > 100
            // and is rejected.
            if ((actorPosition - targetPoint).sqrMagnitude >
                MaximumDirectClearableTargetDistance * MaximumDirectClearableTargetDistance)
            {
                diagnostics = "direct-box-breach-target-distance-rejected";
                return false;
            }
            // Blocks that have a tile entity are protected unless they resolved as a door.
            if (!resolvedDoor && block.HasTileEntity)
            {
                diagnostics = "direct-box-breach-tile-entity-protected";
                return false;
            }
            if (resolvedDoor)
            {
                // Open doors and doors the owner can open are refused here, leaving them to the
                // door-opening path of TryClassifyWeakEntryCandidate.
                if (DTIODoorTraversalAuthority.IsDoorOpen(world, resolvedPosition, resolvedValue))
                {
                    diagnostics = "direct-box-breach-open-door-protected";
                    return false;
                }
                if (CanOwnerOpenDoor(
                        drone,
                        world,
                        resolvedPosition,
                        resolvedValue,
                        traversalProvider))
                {
                    diagnostics = "direct-box-breach-openable-door-protected";
                    return false;
                }
            }

            int maxDamage = Math.Max(1, block.MaxDamage);
            int damage = Math.Max(0, Math.Min(maxDamage, resolvedValue.damage));
            int remainingHealth = Math.Max(0, maxDamage - damage);
            // Zero remaining health is rejected as well as values above the cap: an undamaged
            // block with MaxDamage 1500 gives 1500 and fails, while damage 600 leaves 900 and
            // passes.
            if (remainingHealth <= 0 || remainingHealth > MaximumDirectClearableRemainingHealth)
            {
                diagnostics = "direct-box-breach-health-rejected block=" + resolvedPosition +
                              " remainingHealth=" + remainingHealth +
                              " maximum=" + MaximumDirectClearableRemainingHealth;
                return false;
            }
            // The block must block at least one of bullets, sight or movement; a block that blocks
            // none of them is not treated as an obstacle.
            if (!block.IsCollideBullets && !block.IsCollideSight && !block.IsCollideMovement)
            {
                diagnostics = "direct-box-breach-nonblocking";
                return false;
            }
            // A missing player owner, GameManager or persistent data leaves ownerPlayerData null,
            // which is rejected with the same land-claim code as a claimed position.
            EntityPlayer owner = drone.Owner as EntityPlayer;
            PersistentPlayerList persistentPlayerList = GameManager.Instance != null
                ? GameManager.Instance.GetPersistentPlayerList()
                : null;
            PersistentPlayerData ownerPlayerData = owner != null && persistentPlayerList != null
                ? persistentPlayerList.GetPlayerDataFromEntityID(owner.entityId)
                : null;
            // Any land-claim result other than None rejects the breach.
            if (ownerPlayerData == null ||
                world.GetLandClaimOwner(resolvedPosition, ownerPlayerData) != EnumLandClaimOwner.None)
            {
                diagnostics = "direct-box-breach-land-claim-protected block=" + resolvedPosition;
                return false;
            }

            // Distance is formatted culture-invariantly with at most three decimals, so the log
            // text does not depend on locale.
            diagnostics = "direct-box-breach-authorized block=" + resolvedPosition +
                          " remainingHealth=" + remainingHealth +
                          " maximum=" + MaximumDirectClearableRemainingHealth +
                          " distance=" + Vector3.Distance(actorPosition, targetPoint).ToCultureInvariantString("0.###") +
                          " door=" + resolvedDoor +
                          " colliderLayer=" + colliderLayer;
            return true;
        }

        internal static bool CanOwnerOpenDoor(
            EntityDrone drone,
            World world,
            Vector3i blockPosition,
            BlockValue blockValue)
        {
            return CanOwnerOpenDoor(drone, world, blockPosition, blockValue, null);
        }

        internal static bool CanOwnerOpenDoor(
            EntityDrone drone,
            World world,
            Vector3i blockPosition,
            BlockValue blockValue,
            DTIOPlayerNavigationTraversalProvider traversalProvider)
        {
            // A drone with no owner that is an EntityPlayer can open no doors.
            EntityPlayer owner = drone != null ? drone.Owner as EntityPlayer : null;
            if (owner == null || world == null)
                return false;
            if (traversalProvider == null)
            {
                // The default provider is built from the owner's position relative to
                // Origin.position, the fixed 20f value and the owner id from ResolveOwnerUserId.
                traversalProvider = new DTIOPlayerNavigationTraversalProvider(
                    world,
                    owner.position - Origin.position,
                    Origin.position,
                    20f,
                    DTIOPlayerNavigationCore.ResolveOwnerUserId(owner, world),
                    null);
            }
            // The decision rests entirely on the provider's door authorization for this block.
            return traversalProvider.IsAuthorizedDoorBlock(blockPosition, blockValue);
        }

        /// <summary>
        /// The low-cost path ignores target, distance and land claims; drone may be null, in which
        /// case aggressive is false and only glass can pass.
        /// </summary>
        internal static bool TryAuthorize(
            EntityDrone drone,
            BlockValue blockValue,
            int colliderLayer,
            out string diagnostics)
        {
            diagnostics = "low-cost-breach-invalid";
            Block block = blockValue.Block;
            if (block == null || blockValue.isair)
                return false;

            string blockName = block.GetBlockName() ?? string.Empty;
            string surfaceCategory = block.blockMaterial != null
                ? block.blockMaterial.SurfaceCategory ?? string.Empty
                : string.Empty;
            // A block counts as glass when its surface category is "glass" in any case, its name
            // contains "glass", or the collider layer is 30.
            bool glass = string.Equals(surfaceCategory, "glass", StringComparison.OrdinalIgnoreCase) ||
                         blockName.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0 ||
                         colliderLayer == 30;
            int maxDamage = Math.Max(1, block.MaxDamage);
            int damage = Math.Max(0, Math.Min(maxDamage, blockValue.damage));
            int remainingHealth = Math.Max(0, maxDamage - damage);
            bool aggressive = drone != null &&
                              DTIODroneCombatPolicyRuntime.GetPolicy(drone) ==
                              DTIODroneCombatPolicy.Aggressive;
            // This context is appended to every diagnostic from here on, so each rejection logs
            // the same health and mode figures.
            string context =
                " blockName=" + blockName +
                " maxHealth=" + maxDamage +
                " damage=" + damage +
                " remainingHealth=" + remainingHealth +
                " threshold=" + MaximumClearableRemainingHealth +
                " glass=" + glass +
                " aggressive=" + aggressive +
                " tileEntity=" + block.HasTileEntity;

            // Unlike the direct path, doors are never allowed here, and neither are containers or
            // blocks with a tile entity.
            if (block.HasTileEntity ||
                block.HasTag(BlockTags.Door) ||
                block.HasTag(BlockTags.Container))
            {
                diagnostics = "low-cost-breach-interactive-protected" + context;
                return false;
            }

            if (!block.IsCollideBullets && !block.IsCollideSight && !block.IsCollideMovement)
            {
                diagnostics = "low-cost-breach-nonblocking" + context;
                return false;
            }
            // Example: MaxDamage 500 with damage 450 leaves 50 and passes; with damage 0 it leaves
            // 500 and is rejected.
            if (remainingHealth <= 0 ||
                remainingHealth > MaximumClearableRemainingHealth)
            {
                diagnostics = "low-cost-breach-health-rejected" + context;
                return false;
            }
            // Non-glass obstacles need the Aggressive policy; glass passes under any policy.
            if (!glass && !aggressive)
            {
                diagnostics = "low-cost-breach-mode-rejected" + context;
                return false;
            }

            // When a block is glass the result is labeled fragile glass, even if the drone is also
            // aggressive.
            diagnostics = glass
                ? "low-cost-breach-fragile-glass" + context
                : "low-cost-breach-aggressive-obstacle" + context;
            return true;
        }
    }

    /// <summary>
    /// Immutable value: every field is readonly and set only by the constructor.
    /// </summary>
    internal struct DTIOWeakEntryDirective
    {
        internal readonly DTIOWeakEntryAction Action;
        internal readonly Vector3 Destination;
        internal readonly Vector3 FacePoint;
        internal readonly float ArrivalDistance;
        internal readonly string Reason;

        internal DTIOWeakEntryDirective(
            DTIOWeakEntryAction action,
            Vector3 destination,
            Vector3 facePoint,
            float arrivalDistance,
            string reason)
        {
            Action = action;
            Destination = destination;
            FacePoint = facePoint;
            ArrivalDistance = arrivalDistance;
            // A null reason is stored as an empty string, so readers can use Reason without a null
            // check.
            Reason = reason ?? string.Empty;
        }
    }
}
