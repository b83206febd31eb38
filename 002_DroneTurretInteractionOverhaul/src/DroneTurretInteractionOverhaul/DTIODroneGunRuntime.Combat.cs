/*
 * Decides whether a drone's gun may fire and what its rounds and launcher explosions may hurt, and
 * turns installed gun kits into a tuning record. ResolveGunMuzzle supplies the muzzle point that
 * the range check, the launcher splash distances and block-damage authorization all measure from.
 * IsTargetWithinWeaponRange and TryEvaluateFireCorridor combine in PermitsFireNow, while
 * CanCommitCombatFire runs an ordered server-side gate list that ends with a fresh aim solve.
 * Launcher shots are stamped in item metadata and in a timed shared list, so later explosion
 * damage can be traced back to the drone and owner. BuildGunTuning's output is what
 * ApplyOnHitEffects rolls against, and most log helpers are throttled per key.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // The gun's combat gates: fire only through a clear corridor at a target the
    // policy allows, no friendly fire, no launcher splash on the drone or its side;
    // the gun kits' tuning and on-hit effects; the gun task's diagnostics.
    public static partial class DTIODroneGunRuntime
    {
        /// <summary>
        /// Metadata keys written onto the launcher's ItemValue by MarkLauncherExplosionSource and
        /// read back when explosion damage arrives.
        /// </summary>
        private const string LauncherDroneMetadataKey = "DTIODroneLauncherDroneId";
        private const string LauncherOwnerMetadataKey = "DTIODroneLauncherOwnerId";
        /// <summary>
        /// Item property for the launcher's splash radius. CanCommitCombatFire uses
        /// DefaultLauncherSafeRadius both when this property is absent and when it is 0.5 or less.
        /// </summary>
        private const string LauncherRadiusProperty = "DTIODroneLauncherRadius";
        private const float DefaultLauncherSafeRadius = 4f;
        /// <summary>
        /// How long a launcher shot record stays matchable after firing, measured against
        /// Time.time.
        /// </summary>
        private const float LauncherExplosionWindowSeconds = 12f;
        private const string IncendiaryBuffName = "buffBurningMolotov";
        private const string ShockBuffName = "buffShocked";
        /// <summary>
        /// Seconds of ragdoll applied by the impact-driver effect.
        /// </summary>
        private const float ImpactRagdollTime = 0.5f;
        /// <summary>
        /// Minimum seconds between repeats of the same log key, used by every throttled log in this
        /// file.
        /// </summary>
        private const float GateLogInterval = 2f;

        /// <summary>
        /// Fallback trace of one launcher shot, for explosion damage whose item carries no drone
        /// metadata. It is matched on AttackerId plus ProjectileType, and only while ExpiresAt is
        /// not yet past.
        /// </summary>
        private struct LauncherShotRecord
        {
            public int DroneId;
            public int OwnerId;
            public int AttackerId;
            public int ProjectileType;
            public float ExpiresAt;
        }

        /// <summary>
        /// Shared across all drones and only ever appended to by MarkLauncherExplosionSource. Only
        /// PruneLauncherShots removes entries.
        /// </summary>
        private static readonly List<LauncherShotRecord> RecentLauncherShots = new List<LauncherShotRecord>();

        /// <summary>
        /// Maps kit item names to their kind, ignoring case. Basic and Advanced variants share a
        /// kind, and BuildGunTuning tells them apart by the substring "Advanced" in the name. Any
        /// mod name absent here resolves to GunKitKind.None.
        /// </summary>
        private static readonly Dictionary<string, GunKitKind> GunKits =
            new Dictionary<string, GunKitKind>(StringComparer.OrdinalIgnoreCase)
            {
                { "modDTIODroneGunRapidCyclerKit", GunKitKind.RapidCycler },
                { "modDTIODroneGunAdvancedRapidCyclerKit", GunKitKind.RapidCycler },
                { "modDTIODroneGunStabilizerKit", GunKitKind.Stabilizer },
                { "modDTIODroneGunAdvancedStabilizerKit", GunKitKind.Stabilizer },
                { "modDTIODroneGunHeavyBarrelKit", GunKitKind.HeavyBarrel },
                { "modDTIODroneGunAdvancedHeavyBarrelKit", GunKitKind.HeavyBarrel },
                { "modDTIODroneGunIncendiaryKit", GunKitKind.Incendiary },
                { "modDTIODroneGunImpactDriverKit", GunKitKind.ImpactDriver },
                { "modDTIODroneGunShockKit", GunKitKind.Shock }
            };

        /// <summary>
        /// Chooses the muzzle from the weapon joint, else the drone's transform, else the drone's
        /// world position. The transform branches treat Unity positions as offset by
        /// Origin.position, and the last branch subtracts Origin so all three share that space.
        /// Adding Origin back then gives WorldPosition. The rotation points at the current aim
        /// point, or at the chest when there is none.
        /// </summary>
        public static GunMuzzleData ResolveGunMuzzle(EntityDrone drone, Transform weaponJoint, EntityAlive target)
        {
            GunMuzzleData muzzle = new GunMuzzleData();
            if (weaponJoint != null)
            {
                muzzle.LocalPosition = weaponJoint.position;
                muzzle.Parent = weaponJoint;
                muzzle.Source = weaponJoint.name;
            }
            else if (drone != null && drone.transform != null)
            {
                muzzle.LocalPosition = drone.transform.position;
                muzzle.Parent = drone.transform;
                muzzle.Source = "drone-root";
            }
            else
            {
                muzzle.LocalPosition = (drone != null ? drone.position : Vector3.zero) - Origin.position;
                muzzle.Source = "drone-position";
            }

            muzzle.WorldPosition = muzzle.LocalPosition + Origin.position;
            Vector3 aimPoint;
            if (target == null
                || !DTIODroneAimSolutionRuntime.TryGetCurrentAimPoint(drone, target, out aimPoint))
            {
                // With no target, the aim point equals the muzzle. The zero-length direction then
                // selects the joint rotation or identity below.
                aimPoint = target != null ? target.getChestPosition() : muzzle.WorldPosition;
            }

            Vector3 direction = aimPoint - muzzle.WorldPosition;
            // A squared length of 0.0001 means the aim point is within 0.01 of the muzzle, too
            // close for LookRotation to give a stable direction.
            muzzle.Rotation = direction.sqrMagnitude > 0.0001f
                ? Quaternion.LookRotation(direction.normalized)
                : weaponJoint != null ? weaponJoint.rotation : Quaternion.identity;
            return muzzle;
        }

        /// <summary>
        /// Measures from the resolved muzzle to the target's chest, never the head or a planned
        /// breach point. For example, with Range 20 a chest 19.9 away passes, since 396.01 is at
        /// most 400.
        /// </summary>
        public static bool IsTargetWithinWeaponRange(EntityDrone drone, DroneWeapons.Weapon weapon, EntityAlive target)
        {
            if (drone == null || weapon == null || target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }

            // The range is floored at 0.1 so that a zero or negative weapon Range still yields a
            // tiny radius instead of a negative one.
            float range = Mathf.Max(0.1f, weapon.Range);
            Vector3 origin = ResolveGunMuzzle(drone, weapon.WeaponJoint, target).WorldPosition;
            return (target.getChestPosition() - origin).sqrMagnitude <= range * range;
        }

        // The corridor at the point the aim solution would use: an authorized door,
        // the weak-entry block being fired at, else the chest, else the head when only it is clear.
        internal static bool TryEvaluateFireCorridor(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            out DTIODroneFireCorridorResult corridor)
        {
            // The default result is returned on every false path, so callers must check the return
            // value before reading the corridor.
            corridor = default(DTIODroneFireCorridorResult);
            if (drone == null || weapon == null || target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                return false;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            Vector3i plannedBlock;
            Vector3 plannedPoint;
            // A door or weak-entry plan point takes precedence, and its result is returned as is,
            // with no head fallback. The door check runs first, so an authorized door wins over a
            // weak-entry point.
            if (DTIODroneDoorBreachAuthorizationRuntime.TryGetAuthorizedDoorAimPoint(
                    drone, target, world, out plannedBlock, out plannedPoint)
                || DTIODroneWeakEntryRadarRuntime.TryGetFireAimPoint(
                    drone, target, out plannedPoint, out plannedBlock))
            {
                return DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                    drone, weapon, target, plannedPoint, out corridor);
            }

            if (!DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                    drone, weapon, target, target.getChestPosition(), out corridor))
            {
                return false;
            }

            // A chest corridor that is blocked is replaced only by a head corridor that is fully
            // Clear. Otherwise the blocked chest result is kept and the method still returns true,
            // leaving PermitsFire to decide.
            if (corridor.State != DTIODroneFireCorridorState.Clear)
            {
                DTIODroneFireCorridorResult headCorridor;
                if (DTIODroneFireCorridorRuntime.TryEvaluateAtPoint(
                        drone, weapon, target, target.getHeadPosition(), out headCorridor)
                    && headCorridor.State == DTIODroneFireCorridorState.Clear)
                {
                    corridor = headCorridor;
                }
            }

            return true;
        }

        /// <summary>
        /// A quick check used outside the commit path: range first, then the corridor. Unlike
        /// CanCommitCombatFire, it skips the battery, policy, friendly and launcher splash checks.
        /// </summary>
        public static bool PermitsFireNow(EntityDrone drone, DroneWeapons.Weapon weapon, EntityAlive target)
        {
            if (!IsTargetWithinWeaponRange(drone, weapon, target))
            {
                return false;
            }

            DTIODroneFireCorridorResult corridor;
            return TryEvaluateFireCorridor(drone, weapon, target, out corridor) && corridor.PermitsFire;
        }

        /// <summary>
        /// A friendly target chosen by the policy search is turned into null and logged, so the
        /// caller sees no target at all instead of a target it must not shoot.
        /// </summary>
        public static EntityAlive FindGunTarget(EntityDrone drone, DroneWeapons.Weapon weapon)
        {
            EntityAlive target = DTIODroneCombatPolicyRuntime.FindTarget(drone, weapon);
            if (target != null && ShouldSkipFriendlyGunHit(drone, drone.Owner, target))
            {
                LogFriendlySkip(drone, target);
                return null;
            }

            return target;
        }

        // The last gate before a round leaves: a fresh aim solution, not the one the
        // task saw a tick ago ("fire=fresh-commit").
        public static bool CanCommitCombatFire(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            out string reason)
        {
            // Each rejection overwrites reason with a distinct tag, and the checks run in a fixed
            // order. The cheap authority, validity and battery checks come before policy,
            // friendliness, entry correction, range and finally the aim solve.
            reason = "fire-commit-invalid";
            if (!IsServerAuthority())
            {
                reason = "fire-commit-not-server";
                return false;
            }
            if (drone == null || weapon == null || target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                reason = "fire-commit-target-invalid";
                return false;
            }
            if (!DTIODroneBatteryRuntime.IsOperational(drone))
            {
                reason = "fire-commit-battery-empty";
                return false;
            }
            if (!DTIODroneCombatPolicyRuntime.IsTargetAllowedForPolicy(drone, target))
            {
                reason = "fire-commit-policy-rejected target=" + target.entityId;
                return false;
            }
            if (ShouldSkipFriendlyGunHit(drone, drone.Owner, target))
            {
                reason = "fire-commit-friendly-target target=" + target.entityId;
                return false;
            }
            if (DTIODronePursuitExecutor.SuppressesCombatFireForEntryCorrection(drone, target.entityId))
            {
                reason = "fire-commit-entry-correction target=" + target.entityId;
                return false;
            }
            if (!IsTargetWithinWeaponRange(drone, weapon, target))
            {
                reason = "fire-commit-out-of-range target=" + target.entityId;
                return false;
            }

            DTIOAimSolution aim;
            if (!DTIODroneAimSolutionRuntime.TrySolve(drone, weapon, target, out aim) || !aim.PermitsFire)
            {
                // When TrySolve fails, its out value still supplies State for the reason text. The
                // rejection also happens when the solve succeeds but the solution does not permit
                // fire.
                reason = "fire-commit-aim-" + aim.State + " target=" + target.entityId;
                return false;
            }

            // Launcher-only splash gates compare against the authorized aim point rather than the
            // target's position. The aim point must lie strictly beyond the safe radius from both
            // the muzzle and the owner's chest.
            if (ReadWeaponKind(weapon.modItem) == DroneWeaponKind.Launcher)
            {
                float safeRadius = ReadFloatProperty(
                    weapon.modItem, LauncherRadiusProperty, DefaultLauncherSafeRadius);
                // A radius of 0.5 or less is replaced by the default. For example, a configured
                // 0.3 becomes 4.
                if (safeRadius <= 0.5f)
                {
                    safeRadius = DefaultLauncherSafeRadius;
                }
                Vector3 muzzle = ResolveGunMuzzle(drone, weapon.WeaponJoint, target).WorldPosition;
                // Squared distances are compared. With a radius of 4, an aim point 3 m from the
                // muzzle gives 9 ≤ 16 and is rejected, while one 4.1 m away gives 16.81 and
                // passes.
                if ((aim.AuthorizedAimPointWorld - muzzle).sqrMagnitude <= safeRadius * safeRadius)
                {
                    reason = "fire-commit-launcher-self-splash radius=" + safeRadius.ToCultureInvariantString("0.##");
                    return false;
                }
                EntityAlive owner = drone.Owner;
                if (owner != null
                    && (owner.getChestPosition() - aim.AuthorizedAimPointWorld).sqrMagnitude <= safeRadius * safeRadius)
                {
                    reason = "fire-commit-launcher-owner-splash radius=" + safeRadius.ToCultureInvariantString("0.##");
                    return false;
                }
            }

            reason = "fire-commit-authorized aim=" + aim.State;
            return true;
        }

        // Aggressive pursuit: a door between the drone and its target comes before the shot.
        public static bool TryPrioritizeDoorBeforeFire(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            out bool shouldYield,
            out string reason)
        {
            // Returning true means a door outranks the shot. Only an active door action sets
            // shouldYield, while an openable-door plan or a closed door in the corridor return
            // true with shouldYield left false. The checks run in that order, and the first match
            // decides the reason.
            shouldYield = false;
            reason = string.Empty;
            if (drone == null || weapon == null || target == null)
            {
                return false;
            }

            if (DTIODroneDoorTraversalRuntime.HasActiveCombatDoorAction(drone, target.entityId))
            {
                shouldYield = true;
                reason = "door-before-fire:active-door-action target=" + target.entityId;
                return true;
            }

            if (DTIODroneWeakEntryRadarRuntime.HasActiveOpenableDoorPlan(drone, target.entityId))
            {
                reason = "door-before-fire:openable-door-plan target=" + target.entityId;
                return true;
            }

            DTIODroneFireCorridorResult corridor;
            // The door is seen only when the corridor evaluation itself succeeds. A failed
            // evaluation falls through to false.
            if (TryEvaluateFireCorridor(drone, weapon, target, out corridor)
                && corridor.State == DTIODroneFireCorridorState.ClosedDoor)
            {
                reason = "door-before-fire:closed-door block=" + corridor.DoorPosition
                    + " target=" + target.entityId;
                return true;
            }

            return false;
        }

        // A round may only damage a block that is an authorized breach: the selected
        // cavity door, the weak-entry block being fired at, or a clearable obstacle.
        public static bool PermitsCombatBlockDamage(
            EntityDrone drone,
            World world,
            WorldRayHitInfo hitInfo,
            out string reason)
        {
            // Authorization is tied to the drone's current attack target, so block hits while it
            // has no live target are always refused.
            reason = "block-damage-invalid";
            if (drone == null || world == null || hitInfo == null)
            {
                return false;
            }

            EntityAlive target = drone.GetAttackTarget();
            if (target == null || target.IsDead() || target.IsMarkedForUnload())
            {
                reason = "block-damage-no-target";
                return false;
            }

            Vector3i blockPosition = hitInfo.hit.blockPos;
            BlockValue blockValue = hitInfo.hit.blockValue;
            // When the hit record carries no block, the block is read from the world at the hit
            // position.
            if (blockValue.Block == null)
            {
                blockValue = world.GetBlock(blockPosition);
            }
            // The collider layer is -1 when the hit has no collider, and the weak-entry and
            // obstacle policies receive it as is.
            int colliderLayer = hitInfo.hitCollider != null ? hitInfo.hitCollider.gameObject.layer : -1;

            string doorReason;
            if (DTIODroneDoorBreachAuthorizationRuntime.PermitsExactDoorDamage(
                    drone, target, world, blockPosition, blockValue, out doorReason))
            {
                reason = "door-breach-authorized " + doorReason;
                return true;
            }

            bool hasActiveFirePlan;
            string weakEntryReason;
            if (DTIODroneWeakEntryRadarRuntime.TryAuthorizePlannedBlockDamage(
                    drone, target, world, blockPosition, blockValue, colliderLayer,
                    out hasActiveFirePlan, out weakEntryReason))
            {
                reason = "weak-entry-authorized " + weakEntryReason;
                return true;
            }
            // Once a weak-entry fire plan is active, a block outside that plan is refused
            // outright, without falling through to the obstacle policy.
            if (hasActiveFirePlan)
            {
                reason = "block-damage-rejected " + weakEntryReason;
                return false;
            }

            string breachReason;
            bool clearable;
            // In simple direct combat the obstacle check is given the shot line, from the muzzle
            // (or the drone position with no primary weapon) to the aim point or chest. Otherwise
            // only the block and layer are judged.
            if (DTIODroneFireCorridorRuntime.IsSimpleDirectCombat(drone, target))
            {
                DroneWeapons.Weapon weapon = GetPrimaryCombatWeapon(drone);
                Vector3 origin = weapon != null
                    ? ResolveGunMuzzle(drone, weapon.WeaponJoint, target).WorldPosition
                    : drone.position;
                Vector3 aimPoint;
                if (!DTIODroneAimSolutionRuntime.TryGetCurrentAimPoint(drone, target, out aimPoint))
                {
                    aimPoint = target.getChestPosition();
                }
                clearable = DTIODroneObstacleBreachPolicyRuntime.TryAuthorizeDirect(
                    drone, target, world, origin, aimPoint, blockPosition, blockValue,
                    colliderLayer, out breachReason);
            }
            else
            {
                clearable = DTIODroneObstacleBreachPolicyRuntime.TryAuthorize(
                    drone, blockValue, colliderLayer, out breachReason);
            }

            // The policy's own reason is appended in both the accepted and the rejected case.
            reason = (clearable ? "clearable-obstacle-authorized " : "block-damage-rejected ") + breachReason;
            return clearable;
        }

        // The gun task steps aside while the drone heals (vanilla heal state) or while
        // the owner's manual heal request waits for the heal weapon.
        public static bool ShouldYieldToVanillaHealing(EntityDrone drone, out string reason)
        {
            // An active heal operation wins first. A manual heal request yields only when the
            // drone has a heal weapon to serve it.
            reason = string.Empty;
            if (drone == null)
            {
                return false;
            }

            if (DTIODroneMedicRuntime.IsHealOperationActive(drone))
            {
                reason = "heal-state";
                return true;
            }

            if (drone.healWeapon != null && DTIODroneMedicRuntime.IsManualHealPriorityActive(drone))
            {
                reason = "manual-heal-priority";
                return true;
            }

            return false;
        }

        // Rounds pass through the drone, its owner, players (drones never harm players),
        // drones and turrets.
        public static bool ShouldSkipFriendlyGunHit(EntityDrone drone, EntityAlive owner, EntityAlive hitEntity)
        {
            // A null hit is not skipped. The checks cover the drone itself, the passed owner, and
            // the drone's belongsPlayerId, which still matches when no owner entity is given.
            // After that, every player, drone and turret is skipped by type.
            if (hitEntity == null)
            {
                return false;
            }

            if (drone != null && hitEntity.entityId == drone.entityId)
            {
                return true;
            }
            if (owner != null && hitEntity.entityId == owner.entityId)
            {
                return true;
            }
            if (drone != null && hitEntity.entityId == drone.belongsPlayerId)
            {
                return true;
            }
            if (hitEntity is EntityPlayer || hitEntity is EntityDrone)
            {
                return true;
            }

            return hitEntity is EntityTurret;
        }

        public static void MarkLauncherExplosionSource(ItemValue launcherValue, EntityDrone drone, EntityAlive owner)
        {
            // Both metadata stamping and the record list are used, so a damage source whose item
            // lost its metadata can still be matched by attacker and item type. The owner id falls
            // back to belongsPlayerId when no owner entity is passed.
            if (launcherValue == null || drone == null)
            {
                return;
            }

            int ownerId = owner != null ? owner.entityId : drone.belongsPlayerId;
            launcherValue.SetMetadata(LauncherDroneMetadataKey, drone.entityId);
            launcherValue.SetMetadata(LauncherOwnerMetadataKey, ownerId);
            LauncherShotRecord record = new LauncherShotRecord();
            record.DroneId = drone.entityId;
            record.OwnerId = ownerId;
            // AttackerId must match what the explosion's DamageSource reports for
            // TryFindRecentLauncherShot to succeed. It is the owner's id, or the drone's id when
            // the drone fires without an owner entity.
            record.AttackerId = owner != null ? owner.entityId : drone.entityId;
            record.ProjectileType = launcherValue.type;
            record.ExpiresAt = Time.time + LauncherExplosionWindowSeconds;
            RecentLauncherShots.Add(record);
        }

        // The launcher's explosion does not hurt the drone that fired it, its owner or
        // anything the gun would not shoot.
        public static bool ShouldSkipLauncherExplosionFriendlyDamage(EntityAlive victim, DamageSource damageSource)
        {
            // Damage is traced to a drone through item metadata first and through a recent shot
            // record second. If both fail, the damage is not skipped.
            if (victim == null || damageSource == null)
            {
                return false;
            }

            ItemValue attackingItem = damageSource.AttackingItem;
            if (attackingItem == null || attackingItem.IsEmpty())
            {
                return false;
            }

            int droneId;
            int ownerId;
            if (!attackingItem.TryGetMetadata(LauncherDroneMetadataKey, out droneId))
            {
                if (!TryFindRecentLauncherShot(damageSource.getEntityId(), attackingItem.type, out droneId, out ownerId))
                {
                    return false;
                }
            }
            else if (!attackingItem.TryGetMetadata(LauncherOwnerMetadataKey, out ownerId))
            {
                // With the drone key present but no owner key, the owner is treated as absent
                // (-1), so only the drone id and the generic friendly rules protect the victim.
                ownerId = -1;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityDrone drone = world != null ? world.GetEntity(droneId) as EntityDrone : null;
            EntityAlive owner = world != null && ownerId >= 0 ? world.GetEntity(ownerId) as EntityAlive : null;
            // The raw id comparisons also cover a drone or owner that can no longer be resolved as
            // an entity in the world.
            bool skip = victim.entityId == droneId
                || victim.entityId == ownerId
                || ShouldSkipFriendlyGunHit(drone, owner, victim);
            // The log is throttled per drone and victim pair, at most once every 2 seconds.
            if (skip && ShouldLog("launcher-splash:" + droneId + ":" + victim.entityId, GateLogInterval))
            {
                DTIOLog.Combat("gun-launcher-splash-skip",
                    "drone=" + droneId + " owner=" + ownerId + " victim=" + victim.entityId);
            }

            return skip;
        }

        public static DroneGunTuning BuildGunTuning(EntityDrone drone, float baseCooldown)
        {
            // With no drone, item or mods, the base tuning is returned unchanged.
            DroneGunTuning tuning = DroneGunTuning.Base(baseCooldown);
            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods()
                || drone.OriginalItemValue.Modifications == null)
            {
                return tuning;
            }

            float cooldownMult = 1f;
            float damageMult = 1f;
            float spreadMult = 1f;
            float incendiaryMiss = 1f;
            float shockMiss = 1f;
            float impactMiss = 1f;
            float impactForce = 0f;
            string modules = string.Empty;
            ItemValue[] mods = drone.OriginalItemValue.Modifications;
            // Weapon mods are skipped. Every other mod that is a known kit, or whose item
            // properties change a factor, multiplies in. Cooldown, damage and spread multiply
            // directly, while the proc chances combine as independent misses.
            for (int i = 0; i < mods.Length; i++)
            {
                ItemValue mod = mods[i];
                if (mod == null || mod.IsEmpty() || mod.ItemClass == null || IsWeaponMod(mod))
                {
                    continue;
                }

                string itemName = mod.ItemClass.GetItemName() ?? string.Empty;
                GunKitKind kit;
                if (!GunKits.TryGetValue(itemName, out kit))
                {
                    kit = GunKitKind.None;
                }
                bool advanced = itemName.IndexOf("Advanced", StringComparison.OrdinalIgnoreCase) >= 0;
                // tierStep is zero at the minimum quality tier and rises by one for each tier
                // above it. Each kit default below shifts linearly with tierStep.
                int tierStep = DTIOModuleQualityRuntime.GetTier(mod) - DTIOModuleQualityRuntime.MinimumTier;

                // The kit defaults are only fallbacks passed to ReadFloatProperty. For example, an
                // Advanced RapidCycler at tierStep 2 defaults to 0.80 − 0.04 = 0.76.
                float cooldown = ReadFloatProperty(mod, CooldownMultiplierProperty,
                    kit == GunKitKind.RapidCycler ? (advanced ? 0.80f : 0.92f) - 0.02f * tierStep
                    : kit == GunKitKind.HeavyBarrel ? (advanced ? 1.08f : 1.05f)
                    : 1f);
                float damage = ReadFloatProperty(mod, DamageMultiplierProperty,
                    kit == GunKitKind.HeavyBarrel ? (advanced ? 1.25f : 1.10f) + (advanced ? 0.04f : 0.03f) * tierStep : 1f);
                float spread = ReadFloatProperty(mod, SpreadMultiplierProperty,
                    kit == GunKitKind.Stabilizer ? (advanced ? 0.60f : 0.80f) - 0.04f * tierStep : 1f);
                float incendiary = ReadFloatProperty(mod, IncendiaryChanceProperty,
                    kit == GunKitKind.Incendiary ? 0.08f + 0.03f * tierStep : 0f);
                float shock = ReadFloatProperty(mod, ShockChanceProperty,
                    kit == GunKitKind.Shock ? 0.06f + 0.03f * tierStep : 0f);
                float impact = ReadFloatProperty(mod, ImpactChanceProperty,
                    kit == GunKitKind.ImpactDriver ? 0.10f + 0.03f * tierStep : 0f);
                float force = ReadFloatProperty(mod, ImpactForceProperty,
                    kit == GunKitKind.ImpactDriver ? 20f + 4f * tierStep : 0f);

                // Any non-kit mod with no factor set contributes nothing, and it also stays out of
                // the Modules summary.
                bool contributes = kit != GunKitKind.None
                    || cooldown != 1f || damage != 1f || spread != 1f
                    || incendiary > 0f || shock > 0f || impact > 0f;
                if (!contributes)
                {
                    continue;
                }

                cooldownMult *= Mathf.Max(0.05f, cooldown);
                damageMult *= Mathf.Max(0f, damage);
                spreadMult *= Mathf.Max(0.05f, spread);
                // Chances stack as 1 − Π(1 − p). Two incendiary kits at 0.08 each give misses of
                // 0.92 × 0.92 = 0.8464, so the chance is 0.1536, not 0.16.
                incendiaryMiss *= 1f - Mathf.Clamp01(incendiary);
                shockMiss *= 1f - Mathf.Clamp01(shock);
                impactMiss *= 1f - Mathf.Clamp01(impact);
                // Impact force takes the strongest kit instead of summing the kits.
                impactForce = Mathf.Max(impactForce, force);
                // The summary lists itemName@quality, where the quality shown is tierStep + 1.
                modules += (modules.Length > 0 ? "|" : string.Empty) + itemName + "@" + (tierStep + 1);
            }

            // The final values are clamped: cooldown multiplier to 0.35–3, with the result floored
            // at MinimumCooldown; damage and spread to 0.1–3; every proc chance to at most 0.9.
            tuning.CooldownMult = Mathf.Clamp(cooldownMult, 0.35f, 3f);
            tuning.FinalCooldown = Mathf.Max(MinimumCooldown, tuning.BaseCooldown * tuning.CooldownMult);
            tuning.DamageMult = Mathf.Clamp(damageMult, 0.1f, 3f);
            tuning.SpreadMult = Mathf.Clamp(spreadMult, 0.1f, 3f);
            tuning.IncendiaryChance = Mathf.Clamp(1f - incendiaryMiss, 0f, 0.9f);
            tuning.ShockChance = Mathf.Clamp(1f - shockMiss, 0f, 0.9f);
            tuning.ImpactChance = Mathf.Clamp(1f - impactMiss, 0f, 0.9f);
            tuning.ImpactForce = impactForce;
            tuning.Modules = modules;
            return tuning;
        }

        // The gun kits' on-hit effects on an entity the round hit (server only).
        public static void ApplyOnHitEffects(
            EntityDrone drone,
            EntityAlive owner,
            EntityAlive hitEntity,
            Vector3 hitPosition,
            Vector3 direction,
            DroneGunTuning tuning)
        {
            // Friendly entities never receive procs, even if a round reached them.
            if (!IsServerAuthority() || drone == null || hitEntity == null || hitEntity.IsDead()
                || ShouldSkipFriendlyGunHit(drone, owner, hitEntity))
            {
                return;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
            {
                return;
            }

            GameRandom random = world.GetGameRandom();
            // Each effect rolls independently on the world's GameRandom, so one hit can apply
            // incendiary, shock and impact together.
            if (tuning.IncendiaryChance > 0f && hitEntity.Buffs != null && random.RandomFloat < tuning.IncendiaryChance)
            {
                hitEntity.Buffs.AddBuff(IncendiaryBuffName);
                LogOnHit(drone, hitEntity, "incendiary");
            }

            if (tuning.ShockChance > 0f && hitEntity.Buffs != null && random.RandomFloat < tuning.ShockChance)
            {
                hitEntity.Buffs.AddBuff(ShockBuffName);
                LogOnHit(drone, hitEntity, "shock");
            }

            // Impact needs both a chance and a force, since a kit property could set one without
            // the other.
            if (tuning.ImpactChance > 0f && tuning.ImpactForce > 0f && hitEntity.emodel != null
                && random.RandomFloat < tuning.ImpactChance)
            {
                // A mounted or attached entity is detached first, so the ragdoll push acts on it
                // directly.
                if (hitEntity.AttachedToEntity != null)
                {
                    hitEntity.Detach();
                }

                // A near-zero direction falls back to world forward, so the push never becomes NaN
                // from normalizing a zero vector.
                Vector3 push = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
                hitEntity.emodel.DoRagdoll(
                    EModelBase.RagdollMode.Shot,
                    ImpactRagdollTime,
                    EnumBodyPartHit.Torso,
                    push * tuning.ImpactForce,
                    hitPosition,
                    false);
                LogOnHit(drone, hitEntity, "impact");
            }
        }

        /// <summary>
        /// The drone body turns toward the aim point from the drone's position, not from the
        /// muzzle.
        /// </summary>
        public static void RotateDroneTowardTarget(EntityDrone drone, EntityAlive target)
        {
            if (drone == null || target == null || target.IsDead())
            {
                return;
            }

            Vector3 aimPoint;
            if (!DTIODroneAimSolutionRuntime.TryGetCurrentAimPoint(drone, target, out aimPoint))
            {
                aimPoint = target.getChestPosition();
            }

            // A direction of 0.01 or less is ignored, so the drone keeps its current facing.
            Vector3 direction = aimPoint - drone.position;
            if (direction.sqrMagnitude > 0.0001f)
            {
                drone.RotateTo(direction.normalized);
            }
        }

        // Feeds the owner's HUD: firing, route confirmed or still searching.
        public static void PublishCombatPresentation(
            EntityDrone drone,
            DroneWeapons.Weapon weapon,
            EntityAlive target,
            bool firePermittedNow)
        {
            if (drone == null || target == null)
            {
                return;
            }

            // Firing implies a confirmed route. Otherwise the route counts as confirmed if either
            // the weak-entry radar or the pursuit executor reports one for this target.
            bool firing = weapon != null && firePermittedNow;
            bool routeConfirmed = firing
                || DTIODroneWeakEntryRadarRuntime.HasConfirmedCombatRoute(drone, target.entityId)
                || DTIODronePursuitExecutor.HasConfirmedCombatFireRoute(drone, target.entityId);
            bool openableDoorRoute = DTIODroneWeakEntryRadarRuntime.HasActiveOpenableDoorPlan(
                drone, target.entityId);
            DTIODroneCombatPresentationSyncRuntime.ObserveCombatReadiness(
                drone, target, firing, routeConfirmed, openableDoorRoute);
        }

        public static void LogGunTaskGate(EntityDrone drone, string phase, string reason)
        {
            // The throttle key includes the phase and the reason, so each distinct gate outcome
            // logs on its own 2-second schedule.
            int droneId = drone != null ? drone.entityId : -1;
            if (!ShouldLog("gate:" + droneId + ":" + phase + ":" + reason, GateLogInterval))
            {
                return;
            }

            DTIOLog.Combat("gun-gate",
                "drone=" + droneId + " phase=" + (phase ?? string.Empty) + " reason=" + (reason ?? string.Empty));
        }

        public static void LogGunTaskStart(EntityDrone drone, DroneWeapons.Weapon weapon, EntityAlive target)
        {
            DTIOLog.Combat("gun-task-start",
                "drone=" + (drone != null ? drone.entityId : -1)
                + " weapon=" + (weapon != null ? weapon.ItemName : "none")
                + " kind=" + (weapon != null ? ReadWeaponKind(weapon.modItem).ToString() : "none")
                + " range=" + (weapon != null ? weapon.Range.ToCultureInvariantString("0.##") : "0")
                + " target=" + (target != null ? target.entityId : -1)
                + " policy=" + (drone != null ? DTIODroneCombatPolicyRuntime.GetPolicy(drone).ToString() : "none"));
        }

        /// <summary>
        /// Logs only when a drone's tuning signature differs from the last one stored for that
        /// drone, so repeated identical tunings stay silent.
        /// </summary>
        public static void LogGunTuning(EntityDrone drone, DroneGunTuning tuning)
        {
            if (drone == null)
            {
                return;
            }

            string signature = tuning.Describe();
            string previous;
            if (TuningSignatures.TryGetValue(drone.entityId, out previous)
                && string.Equals(previous, signature, StringComparison.Ordinal))
            {
                return;
            }

            TuningSignatures[drone.entityId] = signature;
            DTIOLog.Combat("gun-tuning", "drone=" + drone.entityId + " " + signature);
        }

        public static void LogFriendlySkip(EntityDrone drone, EntityAlive entity)
        {
            int droneId = drone != null ? drone.entityId : -1;
            int entityId = entity != null ? entity.entityId : -1;
            if (!ShouldLog("friendly:" + droneId + ":" + entityId, GateLogInterval))
            {
                return;
            }

            DTIOLog.Combat("gun-friendly-skip",
                "drone=" + droneId + " entity=" + entityId
                + " type=" + (entity != null ? entity.GetType().Name : "none"));
        }

        public static void LogMuzzleEffect(
            EntityDrone drone,
            Transform weaponJoint,
            GunMuzzleData muzzle,
            string flashParticle,
            string smokeParticle,
            string sound,
            float lifetime)
        {
            int droneId = drone != null ? drone.entityId : -1;
            // Throttled per drone alone, so at most one muzzle-effect line per drone every 2
            // seconds, whatever the effect.
            if (!ShouldLog("muzzle:" + droneId, GateLogInterval))
            {
                return;
            }

            DTIOLog.Combat("gun-muzzle-effect",
                "drone=" + droneId
                + " joint=" + (weaponJoint != null ? weaponJoint.name : "none")
                + " source=" + (muzzle.Source ?? string.Empty)
                + " world=" + muzzle.WorldPosition.ToCultureInvariantString("0.##")
                + " flash=" + (flashParticle ?? string.Empty)
                + " smoke=" + (smokeParticle ?? string.Empty)
                + " sound=" + (sound ?? string.Empty)
                + " lifetime=" + lifetime.ToCultureInvariantString("0.###"));
        }

        /// <summary>
        /// Dereferences drone and hitEntity without null checks. ApplyOnHitEffects, its only caller
        /// here, has already returned early for either being null.
        /// </summary>
        private static void LogOnHit(EntityDrone drone, EntityAlive hitEntity, string effect)
        {
            if (ShouldLog("onhit:" + drone.entityId + ":" + hitEntity.entityId + ":" + effect, GateLogInterval))
            {
                DTIOLog.Combat("gun-on-hit",
                    "drone=" + drone.entityId + " entity=" + hitEntity.entityId + " effect=" + effect);
            }
        }

        /// <summary>
        /// Scans newest first, so the latest matching shot wins. A record still matches at the
        /// exact second it expires, because the comparison is inclusive. On failure, both outputs
        /// stay -1.
        /// </summary>
        private static bool TryFindRecentLauncherShot(int attackerId, int projectileType, out int droneId, out int ownerId)
        {
            droneId = -1;
            ownerId = -1;
            float now = Time.time;
            for (int i = RecentLauncherShots.Count - 1; i >= 0; i--)
            {
                LauncherShotRecord record = RecentLauncherShots[i];
                if (record.ExpiresAt >= now && record.AttackerId == attackerId && record.ProjectileType == projectileType)
                {
                    droneId = record.DroneId;
                    ownerId = record.OwnerId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Removes every record whose expiry has passed, walking backward so RemoveAt does not
        /// shift the indices still to be visited.
        /// </summary>
        private static void PruneLauncherShots()
        {
            float now = Time.time;
            for (int i = RecentLauncherShots.Count - 1; i >= 0; i--)
            {
                if (RecentLauncherShots[i].ExpiresAt < now)
                {
                    RecentLauncherShots.RemoveAt(i);
                }
            }
        }
    }
}
