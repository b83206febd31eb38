/*
 * Runs a drone's gun. Init reads default stats from the entity's properties, and SetModProps
 * layers an attached mod item's values on top of them. On each server-side Fire the gun checks its
 * gates, builds a tuning from the base cooldown, consumes one round and resolves the shot.
 * Launcher kinds spawn a rocket projectile. Every other kind traces spread rays that can pierce
 * entities, step past friendly or proxy hits and damage permitted blocks, and shotgun hits get a
 * ragdoll pass once all rays finish. Weapon kind, allowed ammo and the shotgun ammo stats are only
 * filled by SetModProps.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Holds both the entity-level defaults and the mod-derived stats, and keeps per-ammo variants
    /// side by side so each shot can pick the set that matches the round it consumed.
    /// </summary>
    public class DTIODroneMachineGunWeapon : DroneWeapons.Weapon
    {
        /// <summary>
        /// Caps how many target or friendly proxy colliders one ray may step through before it is
        /// abandoned; the ninth skip stops that ray.
        /// </summary>
        private const int MaxEntityProxySkips = 8;
        /// <summary>
        /// Used only as a damage scale for slug and breaching rounds, so that a single-ray slug
        /// carries roughly the total of a ten-pellet shell.
        /// </summary>
        private const int StandardBuckshotRayCount = 10;
        /// <summary>
        /// These names are compared ordinally against the consumed ammo's item name, so a
        /// differently named round falls back to the generic weapon stats.
        /// </summary>
        private const string ShotgunShellAmmo = "ammoShotgunShell";
        private const string ShotgunSlugAmmo = "ammoShotgunSlug";
        private const string ShotgunBreachingAmmo = "ammoShotgunBreachingSlug";
        /// <summary>
        /// Passed to every EffectManager query so that passives tagged for guns or the machine
        /// gunner perk apply to the drone's shots.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> GunEffectTags =
            FastTags<TagGroup.Global>.Parse("weapon,ranged,gun,perkMachineGunner");
        /// <summary>
        /// Filled from the mod item in ConfigureFromMod; ammo lookups and consumption only consider
        /// items named here.
        /// </summary>
        private readonly List<string> allowedAmmo = new List<string>();

        /// <summary>
        /// Kept as a float because it is the base value handed to the RoundRayCount passive, whose
        /// result is then truncated to an int.
        /// </summary>
        private float rayCount = 1f;
        private Vector2 spreadHorizontal;
        private Vector2 spreadVertical;
        /// <summary>
        /// Base spread ranges are what ray firing actually scales. They start as the entity
        /// RaySpread and may be replaced by the mod's DTIODroneRaySpread.
        /// </summary>
        private Vector2 baseSpreadHorizontal;
        private Vector2 baseSpreadVertical;
        /// <summary>
        /// Untuned cooldown. Each shot builds its tuning from this value rather than from cooldown,
        /// so tuned cooldowns never compound from shot to shot.
        /// </summary>
        private float baseCooldown = 0.3f;
        private int entityDamage = 47;
        private int blockDamage = 8;
        private float launcherRadius;
        private int launcherParticleIndex = 2;
        private int launcherBlastPower = 80;
        /// <summary>
        /// Applied to non-breaching block damage after the passive lookup and clamped to zero or
        /// more when read.
        /// </summary>
        private float weaponBlockDamageMultiplier = 1f;
        private Vector2 buckshotSpreadHorizontal;
        private Vector2 buckshotSpreadVertical;
        /// <summary>
        /// True only when the mod supplies a non-negative buckshot spread; otherwise standard
        /// shells use the base spread.
        /// </summary>
        private bool hasBuckshotSpread;
        private int weaponEntityPenetrationCount;
        private float weaponDismemberChance;
        /// <summary>
        /// Slug and breaching ray counts are rounded and clamped to at least 1 when read, so the
        /// per-ray damage division never divides by zero.
        /// </summary>
        private int shotgunSlugRayCount = 1;
        private float shotgunSlugEntityDamageMultiplier = 1f;
        private int shotgunSlugEntityPenetrationCount;
        private float shotgunSlugDismemberChance;
        private float shotgunSlugRagdollForce;
        private int shotgunBreachingRayCount = 1;
        /// <summary>
        /// A value of -1 means "not set". Only a value of zero or more switches breaching rounds to
        /// their own spread.
        /// </summary>
        private float shotgunBreachingRaySpread = -1f;
        private float shotgunBreachingEntityDamageMultiplier = 1f;
        /// <summary>
        /// A value of -1 means "not set". Only a value of zero or more makes breaching block damage
        /// a fixed total split across the rays instead of the passive-based value.
        /// </summary>
        private float shotgunBreachingBlockBaseTotal = -1f;
        private float shotgunBreachingBlockDamageMultiplier = 1f;
        private int shotgunBreachingEntityPenetrationCount;
        private float shotgunBreachingDismemberChance;
        private float shotgunBreachingRagdollForce;
        private float weaponRagdollForce;
        private float weaponRagdollTime;
        /// <summary>
        /// Chooses the firing path (launcher or rays), the damage formula, the hit count base, the
        /// spread and the effects.
        /// </summary>
        private DTIODroneGunRuntime.DroneWeaponKind weaponKind;
        private DamageMultiplier damageMultiplier;
        private List<string> buffActions;
        /// <summary>
        /// Scratch tag set rebuilt in GetDamageBlock for each block hit by combining the gun tags
        /// with the block's tags.
        /// </summary>
        private FastTags<TagGroup.Global> tmpTag;
        /// <summary>
        /// Tuning from the last committed shot; SetModProps resets it to the base tuning built from
        /// baseCooldown.
        /// </summary>
        private DTIODroneGunRuntime.DroneGunTuning activeTuning;

        public DTIODroneMachineGunWeapon(EntityAlive entity) : base(entity)
        {
        }

        /// <summary>
        /// Reads entity-level defaults. Any key that is missing leaves the field's initial value,
        /// and values parsed with int.Parse throw on non-integer text.
        /// </summary>
        public override void Init()
        {
            damageMultiplier = new DamageMultiplier(entityProperties);
            // Picks the first named joint found under the entity, falling back to the entity root,
            // so WeaponJoint is non-null here whenever the entity has a transform.
            WeaponJoint = FindPreferredWeaponJoint(entity.transform);

            if (entityProperties.Values.ContainsKey("MaxDistance"))
            {
                range = StringParsers.ParseFloat(entityProperties.Values["MaxDistance"]);
            }

            // Defaults to ±1 degree. A RaySpread property is a full width: for example, 4 becomes
            // the range (-2, 2).
            spreadHorizontal = new Vector2(-1f, 1f);
            spreadVertical = new Vector2(-1f, 1f);
            if (entityProperties.Values.ContainsKey("RaySpread"))
            {
                float spread = StringParsers.ParseFloat(entityProperties.Values["RaySpread"]) * 0.5f;
                spreadHorizontal = new Vector2(-spread, spread);
                spreadVertical = new Vector2(-spread, spread);
            }

            if (entityProperties.Values.ContainsKey("RayCount"))
            {
                rayCount = int.Parse(entityProperties.Values["RayCount"]);
            }

            // Snapshotted after RaySpread is applied; ConfigureFromMod may later overwrite these
            // base values, but not spreadHorizontal or spreadVertical.
            baseSpreadHorizontal = spreadHorizontal;
            baseSpreadVertical = spreadVertical;

            actionTime = 0f;
            if (entityProperties.Values.ContainsKey("CooldownTime"))
            {
                cooldown = StringParsers.ParseFloat(entityProperties.Values["CooldownTime"]);
            }

            if (entityProperties.Values.ContainsKey("EntityDamage"))
            {
                entityDamage = int.Parse(entityProperties.Values["EntityDamage"]);
            }

            if (entityProperties.Values.ContainsKey("BlockDamage"))
            {
                blockDamage = int.Parse(entityProperties.Values["BlockDamage"]);
            }

            buffActions = new List<string>();
            // The buff list has its spaces stripped and is split on commas, so "a, b" yields ["a",
            // "b"]. It is passed as-is to every hit.
            if (entityProperties.Values.ContainsKey("Buff"))
            {
                string[] buffStrings = entityProperties.Values["Buff"]
                    .Replace(" ", string.Empty)
                    .Split(',');
                buffActions.AddRange(buffStrings);
            }
        }

        /// <summary>
        /// Order matters. The base call runs first, then the mod values are applied, then the
        /// cooldown is read. A cooldown of zero or less from any source is forced to 0.3 before it
        /// becomes the base cooldown.
        /// </summary>
        public override void SetModProps(ItemValue itemValue)
        {
            base.SetModProps(itemValue);
            actionTime = 0f;
            ConfigureFromMod(itemValue);
            if (cooldown <= 0f)
            {
                cooldown = 0.3f;
            }
            baseCooldown = cooldown;
            activeTuning = DTIODroneGunRuntime.DroneGunTuning.Base(baseCooldown);
        }

        /// <summary>
        /// Only looks for matching ammo without consuming it (the false argument); consumption
        /// happens later in FireSingleRound.
        /// </summary>
        public bool HasSupportedAmmo(EntityDrone drone)
        {
            ItemValue selected;
            return DTIODroneGunRuntime.TryFindDroneAmmo(drone, false, allowedAmmo, out selected);
        }

        public override void Update()
        {
            base.Update();
        }

        /// <summary>
        /// Clients return at once; only the server resolves shots. A shot is committed only if the
        /// cooldown allows, allowed ammo exists and the combat gate passes. The gate's rejection
        /// reason is logged.
        /// </summary>
        public override void Fire(EntityAlive targetEntity)
        {
            if (!SingletonMonoBehaviour<ConnectionManager>.Instance.IsServer)
            {
                return;
            }

            EntityDrone dtioDrone = entity as EntityDrone;
            if (!canFire() || !HasSupportedAmmo(dtioDrone))
            {
                return;
            }
            string fireRejectReason;
            if (!DTIODroneGunRuntime.CanCommitCombatFire(
                    dtioDrone,
                    this,
                    targetEntity,
                    out fireRejectReason))
            {
                DTIODroneGunRuntime.LogGunTaskGate(dtioDrone, "fire", fireRejectReason);
                return;
            }

            // The tuned cooldown is stored before RefreshCooldown runs, and target is set before
            // FireSingleRound, which reads it.
            activeTuning = DTIODroneGunRuntime.BuildGunTuning(dtioDrone, baseCooldown);
            cooldown = activeTuning.FinalCooldown;
            target = targetEntity;
            RefreshCooldown();
            DTIODroneGunRuntime.LogGunTuning(dtioDrone, activeTuning);
            FireSingleRound(activeTuning);
            // Runs right after FireSingleRound returns, even if that round aborted for a dead
            // target or missing ammo.
            DTIODronePursuitExecutor.NotifyCombatShotCommitted(dtioDrone, targetEntity);
        }

        public override void OnFireComplete()
        {
            base.OnFireComplete();
        }

        /// <summary>
        /// Reads every mod-driven stat. Damage and range go through passives using the current
        /// values as bases. The remaining custom float properties fall back to the given default
        /// when absent. Counts are floored or rounded, and multipliers and chances are clamped to
        /// zero or more.
        /// </summary>
        private void ConfigureFromMod(ItemValue itemValue)
        {
            weaponKind = DTIODroneGunRuntime.ReadWeaponKind(itemValue);
            // Cleared first so that switching mods replaces the ammo list instead of adding to it.
            allowedAmmo.Clear();
            DTIODroneGunRuntime.ReadAmmoItems(itemValue, allowedAmmo);
            entityDamage = Mathf.RoundToInt(
                EffectManager.GetValue(PassiveEffects.EntityDamage, itemValue, entityDamage, null, null, GunEffectTags));
            blockDamage = Mathf.RoundToInt(
                EffectManager.GetValue(PassiveEffects.BlockDamage, itemValue, blockDamage, null, null, GunEffectTags));
            float modRange = EffectManager.GetValue(
                PassiveEffects.MaxRange,
                itemValue,
                range,
                null,
                null,
                GunEffectTags);
            // A passive result of zero or less keeps the previous range instead of disabling the
            // gun.
            if (modRange > 0f)
            {
                range = modRange;
            }
            launcherRadius = DTIODroneGunRuntime.ReadFloatProperty(
                itemValue,
                "DTIODroneLauncherRadius",
                launcherRadius);
            launcherParticleIndex = Mathf.RoundToInt(DTIODroneGunRuntime.ReadFloatProperty(
                itemValue,
                "DTIODroneLauncherParticleIndex",
                launcherParticleIndex));
            launcherBlastPower = Mathf.RoundToInt(DTIODroneGunRuntime.ReadFloatProperty(
                itemValue,
                "DTIODroneLauncherBlastPower",
                launcherBlastPower));
            weaponBlockDamageMultiplier = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneBlockDamageMultiplier",
                    1f));
            float buckshotSpread = DTIODroneGunRuntime.ReadFloatProperty(
                itemValue,
                "DTIODroneBuckshotRaySpread",
                -1f);
            // A buckshot spread of 6 gives the range (-3, 3) degrees, used on both axes. Ray
            // angles go through Quaternion.Euler, so these values are degrees.
            hasBuckshotSpread = buckshotSpread >= 0f;
            if (hasBuckshotSpread)
            {
                buckshotSpreadHorizontal = new Vector2(-buckshotSpread * 0.5f, buckshotSpread * 0.5f);
                buckshotSpreadVertical = buckshotSpreadHorizontal;
            }
            // Penetration counts are floored and clamped at 0; for example, 2.7 becomes 2 extra
            // entity hits.
            weaponEntityPenetrationCount = Mathf.Max(0, Mathf.FloorToInt(
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneEntityPenetrationCount",
                    0f)));
            weaponDismemberChance = Mathf.Max(0f, DTIODroneGunRuntime.ReadFloatProperty(
                itemValue,
                "DTIODroneDismemberChance",
                0f));
            shotgunSlugRayCount = Mathf.Max(1, Mathf.RoundToInt(
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneSlugRayCount",
                    1f)));
            shotgunSlugEntityDamageMultiplier = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneSlugEntityDamageMultiplier",
                    1f));
            shotgunSlugEntityPenetrationCount = Mathf.Max(0, Mathf.FloorToInt(
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneSlugEntityPenetrationCount",
                    0f)));
            shotgunSlugDismemberChance = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneSlugDismemberChance",
                    0f));
            shotgunSlugRagdollForce = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneSlugRagdollForce",
                    0f));
            shotgunBreachingRayCount = Mathf.Max(1, Mathf.RoundToInt(
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneBreachingRayCount",
                    1f)));
            // Left unclamped so that a negative value can keep meaning "use the other spreads".
            shotgunBreachingRaySpread = DTIODroneGunRuntime.ReadFloatProperty(
                itemValue,
                "DTIODroneBreachingRaySpread",
                -1f);
            shotgunBreachingEntityDamageMultiplier = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneBreachingEntityDamageMultiplier",
                    1f));
            // Also unclamped, for the same reason: a negative value falls back to the
            // passive-based block damage.
            shotgunBreachingBlockBaseTotal = DTIODroneGunRuntime.ReadFloatProperty(
                itemValue,
                "DTIODroneBreachingBlockBaseTotal",
                -1f);
            shotgunBreachingBlockDamageMultiplier = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneBreachingBlockDamageMultiplier",
                    1f));
            shotgunBreachingEntityPenetrationCount = Mathf.Max(0, Mathf.FloorToInt(
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneBreachingEntityPenetrationCount",
                    0f)));
            shotgunBreachingDismemberChance = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneBreachingDismemberChance",
                    0f));
            shotgunBreachingRagdollForce = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneBreachingRagdollForce",
                    0f));
            weaponRagdollForce = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneRagdollForce",
                    0f));
            weaponRagdollTime = Mathf.Max(
                0f,
                DTIODroneGunRuntime.ReadFloatProperty(
                    itemValue,
                    "DTIODroneRagdollTime",
                    0f));
            float droneRaySpread = DTIODroneGunRuntime.ReadFloatProperty(
                itemValue,
                "DTIODroneRaySpread",
                -1f);
            // Only a non-negative value overrides the base spread taken from the entity's
            // RaySpread.
            if (droneRaySpread >= 0f)
            {
                baseSpreadHorizontal = new Vector2(-droneRaySpread * 0.5f, droneRaySpread * 0.5f);
                baseSpreadVertical = baseSpreadHorizontal;
            }
        }

        /// <summary>
        /// Every early abort calls InvokeFireComplete. On success the launcher path and the ray
        /// path each take over, and effects are spawned only when the round actually produced
        /// something.
        /// </summary>
        private void FireSingleRound(DTIODroneGunRuntime.DroneGunTuning tuning)
        {
            EntityDrone dtioDrone = entity as EntityDrone;
            // Checked after Fire has already refreshed the cooldown, so a target that died in
            // between still costs the cooldown but no ammo.
            if (dtioDrone == null || target == null || target.IsDead() || WeaponJoint == null)
            {
                InvokeFireComplete();
                return;
            }

            ItemValue ammoItemValue;
            string realAmmoName;
            int reserveBefore;
            int loadedBefore;
            int chamberCapacity;
            // Takes one round and reports which ammo item was used. Its name later picks the slug,
            // breaching or standard shell behaviour.
            if (!DTIODroneGunRuntime.ConsumeDroneAmmo(
                    dtioDrone,
                    allowedAmmo,
                    out ammoItemValue,
                    out realAmmoName,
                    out reserveBefore,
                    out loadedBefore,
                    out chamberCapacity))
            {
                DTIODroneGunRuntime.DebugLog("fire-abort reason=no-ammo weapon=" + weaponKind + " drone=" + dtioDrone.entityId);
                InvokeFireComplete();
                return;
            }
            // Shots are credited to the drone's owning player. The cast yields null if that entity
            // is missing or not an EntityAlive, and later code accepts a null owner.
            EntityAlive owner = GameManager.Instance.World.GetEntity(dtioDrone.belongsPlayerId) as EntityAlive;

            var muzzleData = DTIODroneGunRuntime.ResolveGunMuzzle(dtioDrone, WeaponJoint, target);
            DTIODroneGunRuntime.SetGunVisuals(dtioDrone, true);

            // Launcher rounds skip the ray logic entirely; FireLauncherRound spawns its own
            // effects or calls InvokeFireComplete itself.
            if (weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Launcher)
            {
                FireLauncherRound(dtioDrone, owner, ammoItemValue, muzzleData, tuning);
                return;
            }

            bool didImpact = FireRayRounds(
                dtioDrone,
                owner,
                ammoItemValue,
                realAmmoName,
                muzzleData,
                tuning);
            // Lasers get their own cyan flash; other ray weapons get the effects for their kind
            // and ammo, and a round that hit nothing shows none.
            if (didImpact && weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Laser)
            {
                SpawnLaserEffects(dtioDrone, muzzleData);
            }
            else if (didImpact)
            {
                SpawnShotEffects(dtioDrone, muzzleData, realAmmoName);
            }
        }

        /// <summary>
        /// Resolves one round as rayCountToUse independent rays. Each ray walks up to maxHits hits,
        /// stepping past friendly, repeated and allowed proxy hits without spending a hit. Returns
        /// true if any ray applied damage. Shotgun ragdolls are applied once, after every ray.
        /// </summary>
        private bool FireRayRounds(
            EntityDrone entityDrone,
            EntityAlive owner,
            ItemValue ammoItemValue,
            string realAmmoName,
            DTIODroneGunRuntime.GunMuzzleData muzzleData,
            DTIODroneGunRuntime.DroneGunTuning tuning)
        {
            bool didImpact = false;
            bool weakEntryRecorded = false;
            // The muzzle and target are compared in origin-relative space. Origin.position is
            // added back when the ray is built, because Voxel.Raycast works in world coordinates.
            Vector3 startPosition = muzzleData.LocalPosition;
            Vector3 targetPosition;
            if (!DTIODroneAimSolutionRuntime.TryGetCurrentAimPoint(
                    entityDrone,
                    target,
                    out targetPosition))
            {
                targetPosition = target.getChestPosition();
            }

            Vector3 localTargetPosition = targetPosition - Origin.position;
            GameRandom gameRandom = GameManager.Instance.World.GetGameRandom();
            bool isShotgunSlug = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Shotgun
                && string.Equals(realAmmoName, ShotgunSlugAmmo, StringComparison.Ordinal);
            bool isShotgunBreaching = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Shotgun
                && string.Equals(realAmmoName, ShotgunBreachingAmmo, StringComparison.Ordinal);
            // Lasers always fire one ray. Other kinds let ammo passives change the base rayCount,
            // and the float result is truncated to an int.
            int ammoRayCount = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Laser
                ? 1
                : (int)EffectManager.GetValue(
                    PassiveEffects.RoundRayCount,
                    ammoItemValue,
                    rayCount,
                    owner,
                    null,
                    GunEffectTags,
                    true,
                    false);
            // Slug and breaching rounds ignore the ammo's ray count and use their own
            // mod-configured counts, which are at least 1.
            int rayCountToUse = isShotgunSlug
                ? shotgunSlugRayCount
                : isShotgunBreaching ? shotgunBreachingRayCount : ammoRayCount;
            // Range comes from the mod item's own tags and MaxRange passive with the owner, and
            // may differ from the range stored at configure time.
            float rangeToUse = EffectManager.GetValue(
                PassiveEffects.MaxRange,
                modItem,
                range,
                owner,
                null,
                modItem.ItemClass.ItemTags,
                true,
                false);
            float effectDamage;
            float damageEntity = GetDamageEntity(
                ammoItemValue,
                realAmmoName,
                owner,
                tuning,
                out effectDamage);
            // Slug damage per ray equals the shell total divided by the ray count. For example,
            // entityDamage 20, multiplier 1, 1 ray and DamageMult 1 gives 20*10*1/1*1 = 200. The
            // float multiplier comes before the division, so the division is not an integer one.
            if (isShotgunSlug)
            {
                damageEntity = entityDamage
                    * StandardBuckshotRayCount
                    * shotgunSlugEntityDamageMultiplier
                    / rayCountToUse
                    * tuning.DamageMult;
            }
            else if (isShotgunBreaching)
            {
                damageEntity = entityDamage
                    * StandardBuckshotRayCount
                    * shotgunBreachingEntityDamageMultiplier
                    / rayCountToUse
                    * tuning.DamageMult;
            }
            // Spread priority: a set breaching spread wins, then the buckshot spread for plain
            // shells, then the base spread. Lasers ignore all of them and fire straight.
            bool useStandardBuckshotSpread = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Shotgun
                && hasBuckshotSpread
                && string.Equals(realAmmoName, ShotgunShellAmmo, StringComparison.Ordinal);
            bool useBreachingRaySpread = isShotgunBreaching
                && shotgunBreachingRaySpread >= 0f;
            Vector2 breachingRaySpread = useBreachingRaySpread
                ? new Vector2(
                    -shotgunBreachingRaySpread * 0.5f,
                    shotgunBreachingRaySpread * 0.5f)
                : Vector2.zero;
            Vector2 sourceSpreadHorizontal = useBreachingRaySpread
                ? breachingRaySpread
                : useStandardBuckshotSpread
                    ? buckshotSpreadHorizontal
                    : baseSpreadHorizontal;
            Vector2 sourceSpreadVertical = useBreachingRaySpread
                ? breachingRaySpread
                : useStandardBuckshotSpread
                    ? buckshotSpreadVertical
                    : baseSpreadVertical;
            Vector2 raySpreadHorizontal = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Laser
                ? Vector2.zero
                : ScaleSpread(sourceSpreadHorizontal, tuning.SpreadMult);
            Vector2 raySpreadVertical = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Laser
                ? Vector2.zero
                : ScaleSpread(sourceSpreadVertical, tuning.SpreadMult);
            // Penetration, dismember chance and ragdoll force all follow the same slug, breaching,
            // generic order as the damage above.
            int impactPenetrationCount = isShotgunSlug
                ? shotgunSlugEntityPenetrationCount
                : isShotgunBreaching
                    ? shotgunBreachingEntityPenetrationCount
                    : weaponEntityPenetrationCount;
            float impactDismemberChance = isShotgunSlug
                ? shotgunSlugDismemberChance
                : isShotgunBreaching
                    ? shotgunBreachingDismemberChance
                    : weaponDismemberChance;
            float impactRagdollForce = isShotgunSlug
                ? shotgunSlugRagdollForce
                : isShotgunBreaching
                    ? shotgunBreachingRagdollForce
                    : weaponRagdollForce;
            // Only shotguns collect impacts. Other kinds pass null, which makes
            // ApplyShotgunRagdollImpacts return at once.
            var shotgunImpacts = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Shotgun
                ? new Dictionary<int, ShotgunImpact>()
                : null;

            for (int i = 0; i < rayCountToUse; i++)
            {
                // Recomputed for every ray from the same two points, so each ray differs only by
                // its random Euler offsets, which are drawn in degrees.
                Vector3 rayDirection = (localTargetPosition - startPosition).normalized;
                var spreadDirection = Quaternion.Euler(
                        gameRandom.RandomRange(raySpreadHorizontal.x, raySpreadHorizontal.y),
                        gameRandom.RandomRange(raySpreadVertical.x, raySpreadVertical.y),
                        0f) * rayDirection;
                Ray ray = new Ray(startPosition + Origin.position, spreadDirection);
                // Works out to Max(floor(ammo penetration), impactPenetrationCount) + 1. For
                // example, with no ammo passives and impactPenetrationCount 2, a non-sniper gets
                // max(0, 2) + 1 = 3 hits. A sniper's base of 1 guarantees at least 2 hits.
                int maxHits = Mathf.Max((weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Sniper
                    ? Mathf.FloorToInt(EffectManager.GetValue(
                        PassiveEffects.EntityPenetrationCount,
                        ammoItemValue,
                        1f,
                        owner,
                        null,
                        GunEffectTags,
                        true,
                        false)) + 1
                    : Mathf.FloorToInt(EffectManager.GetValue(
                        PassiveEffects.EntityPenetrationCount,
                        ammoItemValue,
                        0f,
                        owner,
                        null,
                        GunEffectTags,
                        true,
                        false)) + 1)
                    - 1, impactPenetrationCount) + 1;
                // Used below to turn a block's MaxDamage into hit slots consumed, so a higher
                // factor lets the ray pass more blocks.
                int blockPenetrationFactor = Mathf.FloorToInt(EffectManager.GetValue(
                    PassiveEffects.BlockPenetrationFactor,
                    ammoItemValue,
                    1f,
                    owner,
                    null,
                    GunEffectTags,
                    true,
                    false));
                EntityAlive previousPenetratedEntity = null;
                int entityProxySkips = 0;
                // Each pass casts the ray once. Skips move the ray's origin 0.1 past the hit point
                // and undo the increment with j--, so skipped colliders don't use up a hit.
                for (int j = 0; j < maxHits; j++)
                {
                    if (Voxel.Raycast(
                        GameManager.Instance.World,
                        ray,
                        rangeToUse,
                        -538751005,
                        8,
                        0f))
                    {
                        // Copied because the next raycast in this loop reuses the shared result
                        // that Voxel keeps.
                        WorldRayHitInfo worldRayHitInfo = Voxel.voxelRayHitInfo.Clone();
                        EntityAlive entityAlive = null;
                        bool structuralHit = false;
                        string structuralDamageReason = string.Empty;
                        Vector3i structuralBlockPos = Vector3i.zero;
                        DTIOCombatRayHitIdentity hitIdentity =
                            DTIOCombatRayHitIdentityRuntime.Classify(worldRayHitInfo);
                        if (hitIdentity.Kind == DTIOCombatRayHitKind.CanonicalEntity)
                        {
                            entityAlive = hitIdentity.Entity;
                            // The owner's allies are never damaged. The ray moves past them and
                            // keeps its hit budget.
                            if (DTIODroneGunRuntime.ShouldSkipFriendlyGunHit(
                                    entityDrone,
                                    owner,
                                    entityAlive))
                            {
                                DTIODroneGunRuntime.LogFriendlySkip(entityDrone, entityAlive);
                                ray.origin = worldRayHitInfo.hit.pos + (ray.direction * 0.1f);
                                j--;
                                continue;
                            }
                            // The ray origin is not moved after a real entity hit, so the next
                            // pass re-hits the same entity and this check steps past it.
                            // Penetration through an entity works through this path.
                            if (previousPenetratedEntity == entityAlive)
                            {
                                ray.origin = worldRayHitInfo.hit.pos + (ray.direction * 0.1f);
                                j--;
                                continue;
                            }
                            previousPenetratedEntity = entityAlive;
                        }
                        else if (hitIdentity.Kind == DTIOCombatRayHitKind.EntityProxy)
                        {
                            entityAlive = hitIdentity.Entity;
                            bool targetEntityProxySkip = entityAlive == target;
                            bool friendlyEntityProxySkip = DTIODroneGunRuntime.ShouldSkipFriendlyGunHit(
                                entityDrone,
                                owner,
                                entityAlive);
                            // A proxy that belongs to neither the target nor a friendly entity
                            // stops the whole ray, so rays don't hit through a proxy of some other
                            // entity.
                            if (!targetEntityProxySkip && !friendlyEntityProxySkip)
                            {
                                DTIODroneGunRuntime.LogGunTaskGate(
                                    entityDrone,
                                    "ray",
                                    "fire-ray-other-entity-proxy-blocked " + hitIdentity.Describe());
                                break;
                            }

                            entityProxySkips++;
                            // Limits proxy stepping per ray; after 8 skips the ray ends without a
                            // hit.
                            if (entityProxySkips > MaxEntityProxySkips)
                            {
                                DTIODroneGunRuntime.LogGunTaskGate(
                                    entityDrone,
                                    "ray",
                                    "fire-ray-entity-proxy-skip-limit " + hitIdentity.Describe());
                                break;
                            }

                            ray.origin = worldRayHitInfo.hit.pos + (ray.direction * 0.1f);
                            j--;
                            continue;
                        }
                        else if (hitIdentity.Kind == DTIOCombatRayHitKind.StructuralBlock)
                        {
                            string blockFailureReason;
                            // Blocks the gate refuses stop the ray, with the reason logged. A
                            // permitted block keeps the gate's reason string for the weak-entry
                            // record.
                            if (!DTIODroneGunRuntime.PermitsCombatBlockDamage(
                                    entityDrone,
                                    GameManager.Instance.World,
                                    worldRayHitInfo,
                                    out blockFailureReason))
                            {
                                DTIODroneGunRuntime.LogGunTaskGate(
                                    entityDrone,
                                    "ray",
                                    blockFailureReason);
                                break;
                            }

                            structuralHit = true;
                            structuralDamageReason = blockFailureReason;
                            structuralBlockPos = worldRayHitInfo.hit.blockPos;
                            // Tough blocks eat the remaining hit budget. For example, MaxDamage
                            // 500 with factor 1 adds 500 to j and ends the ray after this hit;
                            // MaxDamage 500 with factor 250 uses 2 extra slots.
                            j += Mathf.FloorToInt(
                                ItemActionAttack.GetBlockHit(
                                    GameManager.Instance.World,
                                    worldRayHitInfo).Block.MaxDamage
                                / (float)Math.Max(1, blockPenetrationFactor));
                        }
                        else
                        {
                            DTIODroneGunRuntime.LogGunTaskGate(
                                entityDrone,
                                "ray",
                                "fire-ray-unknown-hit-suppressed " + hitIdentity.Describe());
                            break;
                        }

                        didImpact = true;
                        var attackHitInfo = new ItemActionAttack.AttackHitInfo
                        {
                            WeaponTypeTag = ItemActionAttack.RangedTag
                        };
                        EnumDamageTypes damageType = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Laser
                            ? EnumDamageTypes.Electrical
                            : EnumDamageTypes.Piercing;
                        string damageSource = weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Laser
                            ? "electric"
                            : "bullet";
                        float damageBlock = GetDamageBlock(
                            ammoItemValue,
                            ItemActionAttack.GetBlockHit(GameManager.Instance.World, worldRayHitInfo),
                            owner,
                            isShotgunBreaching);

                        // Damage is credited to the owning player's id and scaled by the drone
                        // item's remaining durability. The drone's entity id and the consumed ammo
                        // are passed along with it.
                        ItemActionAttack.Hit(
                            worldRayHitInfo,
                            entityDrone.belongsPlayerId,
                            damageType,
                            damageBlock,
                            damageEntity,
                            1f,
                            entityDrone.OriginalItemValue.PercentUsesLeft,
                            0f,
                            impactDismemberChance,
                            damageSource,
                            damageMultiplier,
                            buffActions,
                            attackHitInfo,
                            1,
                            0,
                            0f,
                            null,
                            null,
                            ItemActionAttack.EnumAttackMode.RealAndHarvesting,
                            null,
                            entityDrone.entityId,
                            ammoItemValue);

                        // Only the first hit on each entity is kept, so several pellets on one
                        // zombie give it one ragdoll with the first pellet's position and
                        // direction.
                        if (shotgunImpacts != null
                            && entityAlive != null
                            && !shotgunImpacts.ContainsKey(entityAlive.entityId))
                        {
                            shotgunImpacts.Add(
                                entityAlive.entityId,
                                new ShotgunImpact(
                                    entityAlive,
                                    worldRayHitInfo.hit.pos,
                                    ray.direction));
                        }

                        // At most one structural hit per round is recorded for weak-entry
                        // tracking, even if several rays hit blocks; the flag is set only when
                        // recording succeeds.
                        if (structuralHit
                            && !weakEntryRecorded
                            && DTIODroneWeakEntryRadarRuntime.RecordCommittedFallbackBlockShot(
                                entityDrone,
                                target,
                                structuralBlockPos,
                                structuralDamageReason))
                        {
                            weakEntryRecorded = true;
                        }

                        DTIODroneGunRuntime.ApplyOnHitEffects(
                            entityDrone,
                            owner,
                            entityAlive,
                            worldRayHitInfo.hit.pos,
                            ray.direction,
                            tuning);
                    }
                }
            }
            // Ragdoll force follows the ammo kind, but ragdoll time always comes from the generic
            // weapon setting.
            ApplyShotgunRagdollImpacts(shotgunImpacts, impactRagdollForce, weaponRagdollTime);

            if (!didImpact)
            {
                DTIODroneGunRuntime.DebugLog(
                    "fire-ray-no-valid-impact drone=" + entityDrone.entityId
                    + " target=" + (target != null ? target.entityId : -1));
            }

            return didImpact;
        }

        /// <summary>
        /// Ragdolls each recorded shotgun victim once. It returns early if the gun isn't a shotgun,
        /// nothing was hit or the force is zero or less, and it skips entities without a model.
        /// </summary>
        private static void ApplyShotgunRagdollImpacts(
            Dictionary<int, ShotgunImpact> impacts,
            float ragdollForce,
            float ragdollTime)
        {
            if (impacts == null || impacts.Count == 0 || ragdollForce <= 0f)
            {
                return;
            }

            foreach (var impact in impacts.Values)
            {
                EntityAlive entity = impact.Entity;
                if (entity == null || entity.emodel == null)
                {
                    continue;
                }

                // Attached entities are detached first; a ragdoll is only applied to a free entity
                // here.
                if (entity.AttachedToEntity != null)
                {
                    entity.Detach();
                }

                // A near-zero direction cannot be normalised reliably, so Vector3.forward is used
                // instead.
                Vector3 direction = impact.Direction.sqrMagnitude > 0.001f
                    ? impact.Direction.normalized
                    : Vector3.forward;
                entity.emodel.DoRagdoll(
                    EModelBase.RagdollMode.Shot,
                    ragdollTime,
                    EnumBodyPartHit.Torso,
                    direction * ragdollForce,
                    impact.HitPosition,
                    false);
            }
        }

        /// <summary>
        /// Aims at the same point as the ray path, with the chest as fallback. On a failed spawn
        /// the shot is completed at once, with no effects or log.
        /// </summary>
        private void FireLauncherRound(
            EntityDrone entityDrone,
            EntityAlive owner,
            ItemValue ammoItemValue,
            DTIODroneGunRuntime.GunMuzzleData muzzleData,
            DTIODroneGunRuntime.DroneGunTuning tuning)
        {
            Vector3 launcherTargetPoint;
            if (!DTIODroneAimSolutionRuntime.TryGetCurrentAimPoint(
                    entityDrone,
                    target,
                    out launcherTargetPoint))
            {
                launcherTargetPoint = target.getChestPosition();
            }
            // Unlike the ray path, the direction is computed in world space from the muzzle's
            // world position.
            Vector3 launchDirection = (launcherTargetPoint - muzzleData.WorldPosition).normalized;
            if (!SpawnVanillaRocketProjectile(
                    entityDrone,
                    owner,
                    ammoItemValue,
                    muzzleData,
                    launchDirection,
                    tuning))
            {
                InvokeFireComplete();
                return;
            }
            // A null ammo name is passed, so the shotgun ammo checks never match. The launcher
            // kind also falls through to the generic flash and smoke.
            SpawnShotEffects(entityDrone, muzzleData, null);
            DTIODroneGunRuntime.DebugLog(
                "launcher-projectile-fired drone=" + entityDrone.entityId
                + " ammo=" + DTIODroneGunRuntime.SafeItemName(ammoItemValue)
                + " start=" + muzzleData.WorldPosition.ToCultureInvariantString("0.##")
                + " dir=" + launchDirection.ToCultureInvariantString("0.###")
                + " damageMult=" + tuning.DamageMult.ToCultureInvariantString("0.###"));
        }

        /// <summary>
        /// Builds and launches a rocket from the consumed ammo item. Each failure point logs a
        /// reason and returns false without spawning anything.
        /// </summary>
        private bool SpawnVanillaRocketProjectile(
            EntityDrone entityDrone,
            EntityAlive owner,
            ItemValue ammoItemValue,
            DTIODroneGunRuntime.GunMuzzleData muzzleData,
            Vector3 direction,
            DTIODroneGunRuntime.DroneGunTuning tuning)
        {
            if (entityDrone == null || ammoItemValue == null || ammoItemValue.IsEmpty()
                || direction.sqrMagnitude <= 0.001f)
            {
                DTIODroneGunRuntime.DebugLog(
                    "launcher-projectile-abort reason=bad-input drone="
                    + (entityDrone != null ? entityDrone.entityId : -1));
                return false;
            }

            ItemClass projectileClass = ItemClass.GetForId(ammoItemValue.type);
            if (projectileClass == null)
            {
                DTIODroneGunRuntime.DebugLog(
                    "launcher-projectile-abort reason=no-projectile-class ammoType=" + ammoItemValue.type);
                return false;
            }

            ItemActionProjectile projectileAction = null;
            if (projectileClass.Actions != null)
            {
                // Uses the first ItemActionProjectile among the ammo's actions and ignores any
                // later ones.
                for (int actionIndex = 0; actionIndex < projectileClass.Actions.Length; actionIndex++)
                {
                    projectileAction = projectileClass.Actions[actionIndex] as ItemActionProjectile;
                    if (projectileAction != null)
                    {
                        break;
                    }
                }
            }
            if (projectileAction == null)
            {
                DTIODroneGunRuntime.DebugLog(
                    "launcher-projectile-abort reason=no-projectile-action ammo="
                    + DTIODroneGunRuntime.SafeItemName(ammoItemValue));
                return false;
            }

            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
            {
                DTIODroneGunRuntime.DebugLog(
                    "launcher-projectile-abort reason=no-world ammo="
                    + DTIODroneGunRuntime.SafeItemName(ammoItemValue));
                return false;
            }

            // Separate clones keep the projectile's own value apart from the launcher value, which
            // alone is marked with the drone and owner as the explosion source.
            ItemValue projectileValue = ammoItemValue.Clone();
            ItemValue launcherValue = projectileValue.Clone();
            DTIODroneGunRuntime.MarkLauncherExplosionSource(launcherValue, entityDrone, owner);
            Transform projectileModel = projectileClass.CloneModel(
                world,
                projectileValue,
                Vector3.zero,
                null,
                BlockShape.MeshPurpose.World,
                default(TextureFullArray));
            if (!projectileModel)
            {
                DTIODroneGunRuntime.DebugLog(
                    "launcher-projectile-abort reason=clone-model-null ammo="
                    + DTIODroneGunRuntime.SafeItemName(ammoItemValue));
                return false;
            }

            projectileModel.parent = null;
            // The transform is placed in origin-relative space, while Fire below receives the
            // world position, in line with the Origin convention used elsewhere here.
            projectileModel.position = muzzleData.WorldPosition - Origin.position;
            projectileModel.rotation = Quaternion.LookRotation(direction.normalized);
            projectileModel.localScale = Vector3.one;
            Utils.SetLayerRecursively(projectileModel.gameObject, 0);
            ProjectileMoveScript projectileMove = projectileModel.gameObject
                .GetComponent<ProjectileMoveScript>();
            // Reuses the model's move script if the model has one and adds one otherwise, so the
            // fields set below always have a target.
            if (projectileMove == null)
            {
                projectileMove = projectileModel.gameObject.AddComponent<ProjectileMoveScript>();
            }

            projectileMove.itemProjectile = projectileClass;
            projectileMove.itemValueProjectile = projectileValue;
            projectileMove.itemValueLauncher = launcherValue;
            projectileMove.itemActionProjectile = projectileAction;
            // Ownership goes to the player when one was found, otherwise to the drone itself.
            projectileMove.ProjectileOwnerID = owner != null ? owner.entityId : entityDrone.entityId;
            projectileMove.actionData = CreateLauncherActionData(
                entityDrone,
                projectileClass,
                launcherValue);
            // Activated only after all projectile fields are set, then launched from the muzzle.
            projectileModel.gameObject.SetActive(true);
            projectileMove.Fire(
                muzzleData.WorldPosition,
                direction.normalized,
                entityDrone,
                0,
                0f,
                false);
            return true;
        }

        /// <summary>
        /// Builds launcher action data for the projectile, holding a one-item stack of a launcher
        /// value clone (or an empty stack) as if the drone held it in inventory slot 0. Strain is
        /// always set to full.
        /// </summary>
        private static ItemActionLauncher.ItemActionDataLauncher CreateLauncherActionData(
            EntityDrone entityDrone,
            ItemClass projectileClass,
            ItemValue launcherValue)
        {
            ItemStack itemStack = launcherValue != null && !launcherValue.IsEmpty()
                ? new ItemStack(launcherValue.Clone(), 1)
                : ItemStack.Empty;
            var inventoryData = new ItemInventoryData(
                projectileClass,
                itemStack,
                GameManager.Instance,
                entityDrone,
                0);
            ItemActionLauncher.ItemActionDataLauncher actionData = null;
            // The normal constructor can throw in this drone context; the exception's type name is
            // logged and the fallback below takes over.
            try
            {
                actionData = new ItemActionLauncher.ItemActionDataLauncher(inventoryData, 0);
            }
            catch (Exception exception)
            {
                DTIODroneGunRuntime.DebugLog(
                    "launcher-action-data-fallback drone="
                    + (entityDrone != null ? entityDrone.entityId : -1)
                    + " error=" + exception.GetType().Name);
            }
            // The fallback instance is created without running any constructor. Only the fields
            // set below are filled, and every other field keeps its type default.
            if (actionData == null)
            {
                actionData = (ItemActionLauncher.ItemActionDataLauncher)System.Runtime.Serialization
                    .FormatterServices.GetUninitializedObject(
                        typeof(ItemActionLauncher.ItemActionDataLauncher));
                actionData.invData = inventoryData;
                actionData.indexInEntityOfAction = 0;
                actionData.ActionTags = FastTags<TagGroup.Global>.Parse("primary");
                actionData.EventParms = new MinEventParams();
                actionData.hitInfo = new WorldRayHitInfo();
                actionData.projectileJointT = null;
                actionData.projectileTs = new List<Transform>();
            }
            actionData.strainPercent = 1f;
            actionData.lastAttackStrainPercent = 1f;
            return actionData;
        }

        /// <summary>
        /// Picks entity damage per weapon kind and always applies the tuning's DamageMult. The out
        /// value reports the ammo passive result, or for SMGs the expected 9mm value.
        /// </summary>
        private float GetDamageEntity(
            ItemValue ammoItemValue,
            string realAmmoName,
            EntityAlive owner,
            DTIODroneGunRuntime.DroneGunTuning tuning,
            out float effectDamage)
        {
            effectDamage = EffectManager.GetValue(
                PassiveEffects.EntityDamage,
                ammoItemValue,
                entityDamage,
                owner,
                null,
                GunEffectTags,
                true,
                false);
            // Lasers ignore ammo passives entirely.
            if (weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Laser)
            {
                return entityDamage * tuning.DamageMult;
            }
            // SMG damage is fixed by ammo name. For example, entityDamage 20 with a multiplier of
            // 1.5 gives 30 before tuning.
            if (weaponKind == DTIODroneGunRuntime.DroneWeaponKind.SubmachineGun)
            {
                effectDamage = entityDamage
                    * DTIODroneGunRuntime.GetExpected9mmEntityDamageMultiplier(realAmmoName);
                return effectDamage * tuning.DamageMult;
            }
            // Shotguns take whichever is larger, the configured damage or the ammo passive; slug
            // and breaching values are replaced afterwards in FireRayRounds.
            if (weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Shotgun)
            {
                return Mathf.Max(entityDamage, effectDamage) * tuning.DamageMult;
            }
            float expected762Damage = DTIODroneGunRuntime.GetExpected762EntityDamage(
                realAmmoName,
                entityDamage);
            // Other kinds take the largest of three values. For example, 47, 40 and 55 with
            // DamageMult 1.2 gives 55*1.2 = 66.
            return Mathf.Max(new[] { entityDamage, effectDamage, expected762Damage }) * tuning.DamageMult;
        }

        /// <summary>
        /// The multiplier is clamped to 0.05 through 5 before scaling. For example, (-2, 2) with
        /// multiplier 10 becomes (-10, 10), and with 0.01 becomes (-0.1, 0.1).
        /// </summary>
        private static Vector2 ScaleSpread(Vector2 source, float multiplier)
        {
            float clampedMultiplier = Mathf.Clamp(multiplier, 0.05f, 5f);
            return new Vector2(source.x * clampedMultiplier, source.y * clampedMultiplier);
        }

        /// <summary>
        /// Returns per-ray block damage. Every branch is capped by the block material's
        /// MaxIncomingDamage.
        /// </summary>
        private float GetDamageBlock(
            ItemValue ammoItemValue,
            BlockValue blockValue,
            EntityAlive owner,
            bool isShotgunBreaching)
        {
            // A breaching total splits across the configured ray count. For example, a total of
            // 400 over 4 rays with multiplier 1.5 gives 150 per ray before the cap.
            if (isShotgunBreaching && shotgunBreachingBlockBaseTotal >= 0f)
            {
                float perRayDamage = shotgunBreachingBlockBaseTotal / Mathf.Max(1, shotgunBreachingRayCount);
                perRayDamage *= shotgunBreachingBlockDamageMultiplier;
                return Utils.FastMin(blockValue.Block.blockMaterial.MaxIncomingDamage, perRayDamage);
            }
            // Adding the block's own tags lets block-specific BlockDamage passives apply to this
            // hit.
            tmpTag = GunEffectTags | blockValue.Block.Tags;
            float blockEffect = EffectManager.GetValue(
                PassiveEffects.BlockDamage,
                ammoItemValue,
                blockDamage,
                owner,
                null,
                tmpTag,
                true,
                false);
            // The configured block damage acts as a floor under the passive result, before the
            // weapon multiplier scales it.
            float result = Mathf.Max(blockDamage, blockEffect);
            result *= weaponBlockDamageMultiplier;
            return Utils.FastMin(blockValue.Block.blockMaterial.MaxIncomingDamage, result);
        }

        /// <summary>
        /// Chooses the muzzle flash and sound by weapon kind, and for shotguns by ammo. Each branch
        /// logs what it spawned and returns.
        /// </summary>
        private void SpawnShotEffects(
            EntityDrone entityDrone,
            DTIODroneGunRuntime.GunMuzzleData muzzleData,
            string realAmmoName)
        {
            if (weaponKind == DTIODroneGunRuntime.DroneWeaponKind.Shotgun)
            {
                string soundName = "pump_shotgun_fire";
                float soundFraction = 0.5f;
                if (string.Equals(realAmmoName, ShotgunSlugAmmo, StringComparison.Ordinal))
                {
                    soundName = "sniperrifle_fire";
                    soundFraction = 0.45f;
                }
                else if (string.Equals(realAmmoName, ShotgunBreachingAmmo, StringComparison.Ordinal))
                {
                    soundName = "shotgundb_fire";
                    soundFraction = 0.4f;
                }
                // The sound fraction also shortens the effect lifetime; for example, breaching
                // uses 0.2*0.4 = 0.08 seconds.
                float shotLifetime = 0.2f * soundFraction;
                FireControllerUtils.SpawnParticleEffect(
                    new ParticleEffect(
                        "gunfire_SG_pump",
                        muzzleData.WorldPosition,
                        muzzleData.Rotation,
                        1f,
                        Color.white,
                        soundName,
                        muzzleData.Parent,
                        shotLifetime,
                        string.Empty));
                DTIODroneGunRuntime.LogMuzzleEffect(
                    entityDrone,
                    WeaponJoint,
                    muzzleData,
                    "gunfire_SG_pump",
                    "none",
                    soundName,
                    shotLifetime);
                return;
            }
            if (weaponKind == DTIODroneGunRuntime.DroneWeaponKind.SubmachineGun)
            {
                float shotLifetime = 0.2f * 0.6f;
                FireControllerUtils.SpawnParticleEffect(
                    new ParticleEffect(
                        "gunfire_MG_SMG",
                        muzzleData.WorldPosition,
                        muzzleData.Rotation,
                        1f,
                        Color.white,
                        "smg_fire",
                        muzzleData.Parent,
                        shotLifetime,
                        string.Empty));
                DTIODroneGunRuntime.LogMuzzleEffect(
                    entityDrone,
                    WeaponJoint,
                    muzzleData,
                    "gunfire_MG_SMG",
                    "none",
                    "smg_fire",
                    shotLifetime);
                return;
            }
            // Every kind other than shotgun and SMG, launcher included, gets this flash plus
            // smoke.
            FireControllerUtils.SpawnParticleEffect(
                new ParticleEffect(
                    "nozzleflashuzi",
                    muzzleData.WorldPosition,
                    muzzleData.Rotation,
                    1f,
                    Color.white,
                    "Electricity/Turret/turret_fire",
                    muzzleData.Parent,
                    0.2f,
                    string.Empty));
            // Smoke brightness is half the light level at the drone's block, so smoke looks darker
            // in dark places.
            float brightness = GameManager.Instance.World.GetLightBrightness(
                World.worldToBlockPos(entity.position)) / 2f;
            FireControllerUtils.SpawnParticleEffect(
                new ParticleEffect(
                    "nozzlesmokeuzi",
                    muzzleData.WorldPosition,
                    brightness,
                    new Color(1f, 1f, 1f, 0.3f),
                    null,
                    muzzleData.Parent,
                    false,
                    1f,
                    string.Empty));
            DTIODroneGunRuntime.LogMuzzleEffect(
                entityDrone,
                WeaponJoint,
                muzzleData,
                "nozzleflashuzi",
                "nozzlesmokeuzi",
                "Electricity/Turret/turret_fire",
                0.2f);
        }

        /// <summary>
        /// Laser shots get a smaller cyan flash with a lifetime of 0.2*0.6 = 0.12 seconds and no
        /// separate smoke effect.
        /// </summary>
        private void SpawnLaserEffects(EntityDrone entityDrone, DTIODroneGunRuntime.GunMuzzleData muzzleData)
        {
            FireControllerUtils.SpawnParticleEffect(
                new ParticleEffect(
                    "nozzleflashuzi",
                    muzzleData.WorldPosition,
                    muzzleData.Rotation,
                    0.65f,
                    Color.cyan,
                    "Electricity/Turret/turret_fire",
                    muzzleData.Parent,
                    0.2f * 0.6f,
                    string.Empty));
            DTIODroneGunRuntime.LogMuzzleEffect(
                entityDrone,
                WeaponJoint,
                muzzleData,
                "nozzleflashuzi",
                "nozzlesmokeuzi",
                "Electricity/Turret/turret_fire",
                0.2f);
        }

        /// <summary>
        /// Searches the listed names in order and returns the first child found, so "WristRight"
        /// wins over "Muzzle" when both exist. Falls back to the root itself.
        /// </summary>
        private static Transform FindPreferredWeaponJoint(Transform root)
        {
            string[] preferredJointNames = new[] {
                "WristRight",
                "ElbowRight",
                "Muzzle",
                "Muzzle_R",
                "muzzle",
                "machineGun"
            };
            for (int i = 0; i < preferredJointNames.Length; i++)
            {
                Transform preferred = root.FindInChilds(preferredJointNames[i]);
                if (preferred)
                {
                    return preferred;
                }
            }

            return root;
        }

        /// <summary>
        /// First recorded hit on one entity during a shotgun round, with the hit point and ray
        /// direction that ApplyShotgunRagdollImpacts turns into a ragdoll push.
        /// </summary>
        private struct ShotgunImpact
        {
            public EntityAlive Entity;
            public Vector3 HitPosition;
            public Vector3 Direction;

            public ShotgunImpact(EntityAlive entity, Vector3 hitPosition, Vector3 direction)
            {
                Entity = entity;
                HitPosition = hitPosition;
                Direction = direction;
            }
        }
    }
}
