/*
 * Finds the one weapon module among a drone's item mods. From its properties, the built-in name
 * table or the external weapon registry, it derives the weapon kind, ammo list, tactical ammo
 * capacity and range. After vanilla LoadMods it rebuilds the drone's installed weapons, so the
 * list holds a single primary combat weapon and the gun model shows while a module is fitted. Ammo
 * checks wrap the virtual store, and rounds are consumed only when IsServerAuthority holds.
 * Per-drone caches cover active attackers, client mod signatures, gun visibility and tuning
 * signatures. OnGameUpdate prunes them at most once per MaintenanceInterval, and world or game
 * shutdown first shuts down every external adapter and then resets all of this state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // The drone's weapon mod, its installed gun, its virtual ammo and its attack state.
    // The weapon mod is the one module that carries DTIODroneWeaponType (a built-in gun),
    // DTIOExternalWeaponId (an external weapon provider) or the exclusive weapon slot tag.
    public static partial class DTIODroneGunRuntime
    {
        /// <summary>
        /// External never comes from parsed text; TryParseWeaponKind rejects it, and only a module
        /// with an external weapon id yields it. MachineGun is the fallback whenever nothing else
        /// matches.
        /// </summary>
        public enum DroneWeaponKind
        {
            MachineGun = 0,
            SubmachineGun,
            Shotgun,
            Sniper,
            Launcher,
            Laser,
            External
        }

        // One shot's tuning: the base cooldown scaled by the installed gun kits.
        public struct DroneGunTuning
        {
            public float BaseCooldown;
            public float CooldownMult;
            public float FinalCooldown;
            public float DamageMult;
            public float SpreadMult;
            public float IncendiaryChance;
            public float ShockChance;
            public float ImpactChance;
            public float ImpactForce;
            public string Modules;

            /// <summary>
            /// The cooldown is floored at MinimumCooldown, so Base(0.02f) gives 0.05 for both
            /// BaseCooldown and FinalCooldown. The multipliers start at 1, and the chance and force
            /// fields stay at 0.
            /// </summary>
            public static DroneGunTuning Base(float baseCooldown)
            {
                float cooldown = Mathf.Max(MinimumCooldown, baseCooldown);
                DroneGunTuning tuning = new DroneGunTuning();
                tuning.BaseCooldown = cooldown;
                tuning.CooldownMult = 1f;
                tuning.FinalCooldown = cooldown;
                tuning.DamageMult = 1f;
                tuning.SpreadMult = 1f;
                tuning.Modules = string.Empty;
                return tuning;
            }

            /// <summary>
            /// Numbers are formatted with the invariant culture, so 0.1234 always prints as "0.123"
            /// whatever the machine's locale.
            /// </summary>
            internal string Describe()
            {
                return "cooldown=" + FinalCooldown.ToCultureInvariantString("0.###")
                    + " base=" + BaseCooldown.ToCultureInvariantString("0.###")
                    + " cooldownMult=" + CooldownMult.ToCultureInvariantString("0.###")
                    + " damageMult=" + DamageMult.ToCultureInvariantString("0.###")
                    + " spreadMult=" + SpreadMult.ToCultureInvariantString("0.###")
                    + " incendiary=" + IncendiaryChance.ToCultureInvariantString("0.###")
                    + " shock=" + ShockChance.ToCultureInvariantString("0.###")
                    + " impact=" + ImpactChance.ToCultureInvariantString("0.###")
                    + "/" + ImpactForce.ToCultureInvariantString("0.#")
                    + " modules=[" + (Modules ?? string.Empty) + "]";
            }
        }

        // Where a shot leaves the drone. LocalPosition is in Unity scene space,
        // WorldPosition in game world space (LocalPosition + Origin.position).
        public struct GunMuzzleData
        {
            public Vector3 LocalPosition;
            public Vector3 WorldPosition;
            public Quaternion Rotation;
            public Transform Parent;
            public string Source;
        }

        private enum GunKitKind
        {
            None,
            RapidCycler,
            Stabilizer,
            HeavyBarrel,
            Incendiary,
            ImpactDriver,
            Shock
        }

        public const string WeaponTypeProperty = "DTIODroneWeaponType";
        public const string AmmoItemsProperty = "DTIODroneAmmoItems";
        public const string TacticalAmmoCapacityProperty = "DTIODroneTacticalAmmoCapacity";
        private const string CooldownMultiplierProperty = "DTIODroneGunCooldownMultiplier";
        private const string DamageMultiplierProperty = "DTIODroneGunDamageMultiplier";
        private const string SpreadMultiplierProperty = "DTIODroneGunSpreadMultiplier";
        private const string IncendiaryChanceProperty = "DTIODroneGunIncendiaryChance";
        private const string ShockChanceProperty = "DTIODroneGunShockChance";
        private const string ImpactChanceProperty = "DTIODroneGunImpactChance";
        private const string ImpactForceProperty = "DTIODroneGunImpactForce";
        /// <summary>
        /// Child transform name searched under the drone by SetGunVisuals.
        /// </summary>
        private const string GunModelTransformName = "machineGun";
        private const float MinimumCooldown = 0.05f;
        private const float MaintenanceInterval = 1f;
        /// <summary>
        /// When NextLogAt reaches this many keys, ShouldLog clears it entirely, resetting every
        /// rate limit at once.
        /// </summary>
        private const int MaximumLogKeys = 1024;

        /// <summary>
        /// A modifier carrying this tag counts as a weapon module even without a weapon property or
        /// a built-in name.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> ExclusiveWeaponSlotTags =
            FastTags<TagGroup.Global>.Parse("dtioDroneExclusiveWeaponSlot");
        /// <summary>
        /// Tags passed to EffectManager when a module's MaxRange is read in
        /// TryResolveCombatWeaponRange.
        /// </summary>
        private static readonly FastTags<TagGroup.Global> GunEffectTags =
            FastTags<TagGroup.Global>.Parse("weapon,ranged,gun,perkMachineGunner");

        // The six built-in weapon mods (the names DTIODroneWeaponRegistryV1 reserves).
        private static readonly Dictionary<string, DroneWeaponKind> BuiltInWeaponMods =
            new Dictionary<string, DroneWeaponKind>(StringComparer.OrdinalIgnoreCase)
            {
                { "modDTIODroneMachineGunWeaponMod", DroneWeaponKind.MachineGun },
                { "modDTIODroneSMGWeaponMod", DroneWeaponKind.SubmachineGun },
                { "modDTIODroneShotgunWeaponMod", DroneWeaponKind.Shotgun },
                { "modDTIODroneSniperWeaponMod", DroneWeaponKind.Sniper },
                { "modDTIODroneLauncherWeaponMod", DroneWeaponKind.Launcher },
                { "modDTIODroneLaserWeaponMod", DroneWeaponKind.Laser }
            };

        /// <summary>
        /// Default ammo lists used when a built-in module declares no DTIODroneAmmoItems; Sniper
        /// and MachineGun share the 7.62mm list.
        /// </summary>
        private static readonly string[] Ammo762 =
            { "ammo762mmBulletBall", "ammo762mmBulletHP", "ammo762mmBulletAP" };
        private static readonly string[] Ammo9mm =
            { "ammo9mmBulletBall", "ammo9mmBulletHP", "ammo9mmBulletAP" };
        private static readonly string[] AmmoShotgun =
            { "ammoShotgunShell", "ammoShotgunSlug", "ammoShotgunBreachingSlug" };
        private static readonly string[] AmmoRocket =
            { "ammoRocketHE", "ammoRocketFrag" };
        private static readonly string[] AmmoLaser =
            { "ammoJunkTurretRegular" };

        /// <summary>
        /// Ids of drones currently attacking; maintenance drops ids whose drone is gone, dead or
        /// unloading.
        /// </summary>
        private static readonly HashSet<int> ActiveAttackDrones = new HashSet<int>();
        private static readonly List<int> PruneBuffer = new List<int>();
        /// <summary>
        /// Client-only record of the mod signature last loaded per drone; the server never writes
        /// here.
        /// </summary>
        private static readonly Dictionary<int, string> ClientModLoadSignatures = new Dictionary<int, string>();
        /// <summary>
        /// Last gun-model visibility applied per drone, so repeated SetGunVisuals calls with the
        /// same value skip the transform search.
        /// </summary>
        private static readonly Dictionary<int, bool> GunVisualStates = new Dictionary<int, bool>();
        private static readonly Dictionary<int, string> TuningSignatures = new Dictionary<int, string>();
        private static readonly Dictionary<string, float> NextLogAt = new Dictionary<string, float>();
        /// <summary>
        /// Scratch list for HasDroneAmmo; it is cleared on each use by ReadAmmoItems.
        /// </summary>
        private static readonly List<string> AmmoBuffer = new List<string>();
        /// <summary>
        /// Zero means the first game update runs maintenance immediately.
        /// </summary>
        private static float nextMaintenanceAt;

        /// <summary>
        /// Scans the drone item's mods in slot order and returns the first that IsWeaponMod
        /// accepts; with two weapon modules, the earlier slot wins. When none is found, weaponMod
        /// is ItemValue.None.
        /// </summary>
        public static bool TryGetInstalledWeaponMod(EntityDrone drone, out ItemValue weaponMod)
        {
            weaponMod = ItemValue.None;
            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods())
            {
                return false;
            }

            ItemValue[] mods = drone.OriginalItemValue.Modifications;
            if (mods == null)
            {
                return false;
            }

            for (int i = 0; i < mods.Length; i++)
            {
                if (IsWeaponMod(mods[i]))
                {
                    weaponMod = mods[i];
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// The checks run in a fixed order: external id, then the declared DTIODroneWeaponType,
        /// then the built-in name table, then keywords in the item name. For example, a declared
        /// "SMG" gives SubmachineGun, and an undeclared "modDTIODroneShotgunWeaponMod" matches the
        /// table as Shotgun.
        /// </summary>
        public static DroneWeaponKind ReadWeaponKind(ItemValue weaponMod)
        {
            if (weaponMod == null || weaponMod.IsEmpty() || weaponMod.ItemClass == null)
            {
                return DroneWeaponKind.MachineGun;
            }

            if (!string.IsNullOrEmpty(ReadExternalWeaponId(weaponMod)))
            {
                return DroneWeaponKind.External;
            }

            string declared = ReadStringProperty(weaponMod, WeaponTypeProperty);
            DroneWeaponKind kind;
            if (TryParseWeaponKind(declared, out kind))
            {
                return kind;
            }

            string itemName = weaponMod.ItemClass.GetItemName() ?? string.Empty;
            if (BuiltInWeaponMods.TryGetValue(itemName, out kind))
            {
                return kind;
            }

            return TryParseWeaponKind(itemName, out kind) ? kind : DroneWeaponKind.MachineGun;
        }

        // Fills output with the ammo item names the weapon mod fires; a module that is
        // not a weapon leaves it empty. The list is cleared first, so callers reuse buffers.
        public static void ReadAmmoItems(ItemValue weaponMod, List<string> output)
        {
            if (output == null)
            {
                return;
            }

            output.Clear();
            if (!IsWeaponMod(weaponMod))
            {
                return;
            }

            // For an external module, only the provider's descriptor is used; if the id does not
            // resolve, the list stays empty instead of falling back to defaults.
            string externalId = ReadExternalWeaponId(weaponMod);
            if (!string.IsNullOrEmpty(externalId))
            {
                DTIODroneWeaponRegistryEntryV1 entry;
                if (DTIODroneWeaponApiV1.TryResolveExternal(externalId, weaponMod.ItemClass.GetItemName(), out entry)
                    && entry.Descriptor != null
                    && entry.Descriptor.CompatibleAmmoItems != null)
                {
                    for (int i = 0; i < entry.Descriptor.CompatibleAmmoItems.Count; i++)
                    {
                        AddAmmoName(output, entry.Descriptor.CompatibleAmmoItems[i]);
                    }
                }
                return;
            }

            string declared = ReadStringProperty(weaponMod, AmmoItemsProperty);
            if (!string.IsNullOrEmpty(declared))
            {
                // A declared value such as "ammo9mmBulletBall, ammo9mmBulletHP" is split on
                // commas; AddAmmoName trims each name and drops blanks and repeats.
                string[] names = declared.Split(',');
                for (int i = 0; i < names.Length; i++)
                {
                    AddAmmoName(output, names[i]);
                }
                return;
            }

            string[] defaults = GetDefaultAmmo(ReadWeaponKind(weaponMod));
            for (int i = 0; i < defaults.Length; i++)
            {
                AddAmmoName(output, defaults[i]);
            }
        }

        /// <summary>
        /// Reads the property through the module quality runtime, so the value can depend on the
        /// module's quality tier.
        /// </summary>
        public static float ReadFloatProperty(ItemValue itemValue, string key, float defaultValue)
        {
            return DTIOModuleQualityRuntime.ReadTieredFloatProperty(itemValue, key, defaultValue);
        }

        /// <summary>
        /// Never throws: null, empty, missing class and failure cases return fixed labels, and an
        /// item without a class reports its numeric type as "type#" plus the number.
        /// </summary>
        public static string SafeItemName(ItemValue itemValue)
        {
            try
            {
                if (itemValue == null)
                {
                    return "null";
                }
                if (itemValue.IsEmpty())
                {
                    return "empty";
                }
                return itemValue.ItemClass != null
                    ? itemValue.ItemClass.GetItemName()
                    : "type#" + itemValue.type;
            }
            catch
            {
                return "invalid";
            }
        }

        // The virtual ammo capacity the tactical panel measures against.
        public static int GetTacticalAmmoReferenceCapacity(ItemValue weaponMod)
        {
            // Non-weapon modules report 0. External modules report the registry descriptor's
            // capacity floored at 0, or 0 when the id does not resolve.
            if (!IsWeaponMod(weaponMod))
            {
                return 0;
            }

            string externalId = ReadExternalWeaponId(weaponMod);
            if (!string.IsNullOrEmpty(externalId))
            {
                DTIODroneWeaponRegistryEntryV1 entry;
                return DTIODroneWeaponApiV1.TryResolveExternal(externalId, weaponMod.ItemClass.GetItemName(), out entry)
                    && entry.Descriptor != null
                    ? Math.Max(0, entry.Descriptor.TacticalAmmoReferenceCapacity)
                    : 0;
            }

            int fallback;
            // Fallbacks: SMG 600, Shotgun 100 rounds less at 120, Sniper 100, Launcher 12, and 500
            // for MachineGun and Laser.
            switch (ReadWeaponKind(weaponMod))
            {
                case DroneWeaponKind.SubmachineGun:
                    fallback = 600;
                    break;
                case DroneWeaponKind.Shotgun:
                    fallback = 120;
                    break;
                case DroneWeaponKind.Sniper:
                    fallback = 100;
                    break;
                case DroneWeaponKind.Launcher:
                    fallback = 12;
                    break;
                default:
                    fallback = 500;
                    break;
            }

            // The property overrides the fallback and is rounded then floored at 0, so a value of
            // 250.6 becomes 251.
            return Math.Max(0, Mathf.RoundToInt(ReadFloatProperty(weaponMod, TacticalAmmoCapacityProperty, fallback)));
        }

        public static bool TryResolveCombatWeaponRange(
            EntityDrone drone,
            out float range,
            out ItemValue weaponMod,
            out string resolver)
        {
            range = 0f;
            resolver = "no-drone";
            if (!TryGetInstalledWeaponMod(drone, out weaponMod))
            {
                weaponMod = ItemValue.None;
                if (drone != null)
                {
                    resolver = "no-weapon-module";
                }
                return false;
            }

            // The runtime weapon's own Range wins when positive; otherwise the module's MaxRange
            // passive, read with a base of 0, is used. The resolver string names which source
            // supplied the range.
            DroneWeapons.Weapon weapon = GetPrimaryCombatWeapon(drone);
            if (weapon != null && weapon.Range > 0f)
            {
                range = weapon.Range;
                resolver = weapon is DTIOExternalDroneWeaponAdapter ? "external-weapon" : "runtime-weapon";
                return true;
            }

            float moduleRange = EffectManager.GetValue(
                PassiveEffects.MaxRange,
                weaponMod,
                0f,
                null,
                null,
                GunEffectTags);
            if (moduleRange > 0f)
            {
                range = moduleRange;
                resolver = "module-max-range";
                return true;
            }

            resolver = "no-runtime-weapon";
            return false;
        }

        // Vanilla LoadMods runs on the server every time; a client skips a reload whose
        // modules are the ones it already loaded, so its weapons are not rebuilt per sync.
        public static bool ShouldRunVanillaLoadMods(EntityDrone drone)
        {
            if (drone == null || IsServerAuthority())
            {
                return true;
            }

            // The client's stored signature is compared with one rebuilt from the module types and
            // qualities now installed; any slot change makes them differ and allows the reload.
            string recorded;
            if (ClientModLoadSignatures.TryGetValue(drone.entityId, out recorded)
                && string.Equals(recorded, BuildModSignature(drone), StringComparison.Ordinal))
            {
                DebugLog("loadmods-skip-client-unchanged drone=" + drone.entityId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Called on a client after a reload so the next ShouldRunVanillaLoadMods can detect an
        /// unchanged module set; on the server it does nothing, so vanilla LoadMods always runs
        /// there.
        /// </summary>
        public static void RecordClientModLoad(EntityDrone drone)
        {
            if (drone == null || IsServerAuthority())
            {
                return;
            }

            ClientModLoadSignatures[drone.entityId] = BuildModSignature(drone);
        }

        /// <summary>
        /// Drops every per-drone cache, including the visibility state, so the next SetGunVisuals
        /// call for a reused id acts on the model again.
        /// </summary>
        public static void ForgetClientModLoad(EntityDrone drone)
        {
            if (drone == null)
            {
                return;
            }

            ClientModLoadSignatures.Remove(drone.entityId);
            GunVisualStates.Remove(drone.entityId);
            TuningSignatures.Remove(drone.entityId);
        }

        // After vanilla LoadMods: one DTIO gun (or one external adapter, server only)
        // for the installed weapon mod, none when the mod is gone.
        public static void EnsureGunWeaponInstalled(EntityDrone drone)
        {
            if (drone == null)
            {
                return;
            }

            List<DroneWeapons.Weapon> installed = drone.GetInstalledWeapons();
            if (installed == null)
            {
                DebugLog("install-skip reason=no-weapon-list drone=" + drone.entityId);
                return;
            }

            // Every built-in DTIO gun is removed before a fresh one is built. The loop runs
            // backwards so RemoveAt does not skip entries. External adapters stay in the list, and
            // InstallExternalWeapon reuses an operational one.
            for (int i = installed.Count - 1; i >= 0; i--)
            {
                DTIODroneMachineGunWeapon stale = installed[i] as DTIODroneMachineGunWeapon;
                if (stale != null)
                {
                    installed.RemoveAt(i);
                    if (drone.activeWeapon == stale)
                    {
                        drone.SetActiveWeapon(null);
                    }
                }
            }

            ItemValue weaponMod;
            if (!TryGetInstalledWeaponMod(drone, out weaponMod))
            {
                // With no weapon module, no gun is rebuilt and the model is hidden.
                SetGunVisuals(drone, false);
                DebugLog("install-none drone=" + drone.entityId);
                return;
            }

            string externalId = ReadExternalWeaponId(weaponMod);
            if (!string.IsNullOrEmpty(externalId))
            {
                // A client builds no adapter but still shows the gun model for the external
                // module.
                if (IsServerAuthority())
                {
                    InstallExternalWeapon(drone, installed, weaponMod, externalId);
                }
                SetGunVisuals(drone, true);
                return;
            }

            // The gun is initialized before the module's properties are applied, and it is added
            // to the list only after both steps.
            DTIODroneMachineGunWeapon gun = new DTIODroneMachineGunWeapon(drone);
            gun.Init();
            gun.SetModProps(weaponMod);
            installed.Add(gun);
            SetGunVisuals(drone, true);
            DebugLog("install-gun drone=" + drone.entityId
                + " mod=" + SafeItemName(weaponMod)
                + " quality=" + weaponMod.Quality
                + " kind=" + ReadWeaponKind(weaponMod)
                + " range=" + gun.Range.ToCultureInvariantString("0.##"));
        }

        // Keeps the drone's weapon list consistent for the gun task: no empty entries,
        // one DTIO combat weapon (the primary one), an active weapon that is still installed.
        public static void NormalizeWeaponTaskRegistry(EntityDrone drone)
        {
            if (drone == null)
            {
                return;
            }

            List<DroneWeapons.Weapon> installed = drone.GetInstalledWeapons();
            if (installed == null)
            {
                return;
            }

            // The primary is chosen before pruning. Null entries and every other combat weapon are
            // removed, and any external adapter among them is shut down.
            DroneWeapons.Weapon primary = GetPrimaryCombatWeapon(drone);
            int removed = 0;
            for (int i = installed.Count - 1; i >= 0; i--)
            {
                DroneWeapons.Weapon weapon = installed[i];
                if (weapon == null || (IsCombatWeapon(weapon) && weapon != primary))
                {
                    installed.RemoveAt(i);
                    removed++;
                    DTIOExternalDroneWeaponAdapter adapter = weapon as DTIOExternalDroneWeaponAdapter;
                    if (adapter != null)
                    {
                        adapter.Shutdown(DTIODroneWeaponLifecycleReasonV1.WeaponRemoved);
                    }
                }
            }

            DroneWeapons.Weapon active = drone.activeWeapon;
            // The heal weapon may stay active without being in the list; any other active weapon
            // that was removed is cleared.
            if (active != null && active != drone.healWeapon && !installed.Contains(active))
            {
                drone.SetActiveWeapon(null);
            }

            // Logged only when something was removed or a primary exists.
            if (removed > 0 || primary != null)
            {
                DebugLog("weapon-registry drone=" + drone.entityId
                    + " weapons=" + installed.Count
                    + " removed=" + removed
                    + " primary=" + (primary != null ? primary.ItemName : "none"));
            }
        }

        /// <summary>
        /// Returns the installed weapon named exactly like the module if it is a combat weapon.
        /// Otherwise it looks for a combat weapon with that name compared case-insensitively, and
        /// failing that, takes the first combat weapon in the list. A non-operational adapter never
        /// qualifies, and the result is null when no module is fitted.
        /// </summary>
        public static DroneWeapons.Weapon GetPrimaryCombatWeapon(EntityDrone drone)
        {
            ItemValue weaponMod;
            if (!TryGetInstalledWeaponMod(drone, out weaponMod))
            {
                return null;
            }

            string itemName = weaponMod.ItemClass.GetItemName();
            DroneWeapons.Weapon exact = drone.GetInstalledWeapon(itemName);
            if (IsCombatWeapon(exact))
            {
                return exact;
            }

            List<DroneWeapons.Weapon> installed = drone.GetInstalledWeapons();
            if (installed == null)
            {
                return null;
            }

            DroneWeapons.Weapon fallback = null;
            for (int i = 0; i < installed.Count; i++)
            {
                DroneWeapons.Weapon weapon = installed[i];
                if (!IsCombatWeapon(weapon))
                {
                    continue;
                }
                if (string.Equals(weapon.ItemName, itemName, StringComparison.OrdinalIgnoreCase))
                {
                    return weapon;
                }
                if (fallback == null)
                {
                    fallback = weapon;
                }
            }

            return fallback;
        }

        // True while the drone carries a DTIO weapon that its gun task fires. A client
        // only needs the module: external adapters are built on the server.
        public static bool HasDedicatedGunWeapon(EntityDrone drone)
        {
            ItemValue weaponMod;
            if (!TryGetInstalledWeaponMod(drone, out weaponMod))
            {
                return false;
            }

            // On a client the module alone is enough, because adapters exist only on the server.
            return GetPrimaryCombatWeapon(drone) != null || !IsServerAuthority();
        }

        // Shows the drone's gun model while a weapon mod is installed.
        public static void SetGunVisuals(EntityDrone drone, bool visible)
        {
            if (drone == null || drone.transform == null)
            {
                return;
            }

            bool current;
            // The cache is written even when the model transform is missing, so a later call with
            // the same value will not search again.
            if (GunVisualStates.TryGetValue(drone.entityId, out current) && current == visible)
            {
                return;
            }

            GunVisualStates[drone.entityId] = visible;
            Transform gunModel = drone.transform.FindInChilds(GunModelTransformName, false);
            if (gunModel != null)
            {
                gunModel.gameObject.SetActive(visible);
            }
        }

        public static bool HasDroneAmmo(EntityDrone drone, DroneWeapons.Weapon weapon)
        {
            if (drone == null || weapon == null)
            {
                return false;
            }

            // Built-in guns and adapters answer with their own ammo check; any other weapon falls
            // back to its module's ammo list counted in the virtual store.
            DTIODroneMachineGunWeapon gun = weapon as DTIODroneMachineGunWeapon;
            if (gun != null)
            {
                return gun.HasSupportedAmmo(drone);
            }

            DTIOExternalDroneWeaponAdapter adapter = weapon as DTIOExternalDroneWeaponAdapter;
            if (adapter != null)
            {
                return adapter.HasSupportedAmmo(drone);
            }

            ReadAmmoItems(weapon.modItem, AmmoBuffer);
            return AmmoBuffer.Count > 0 && CountDroneAmmo(drone, AmmoBuffer) > 0;
        }

        public static int CountDroneAmmo(EntityDrone drone, IList<string> allowedAmmo)
        {
            // An empty or null allowed list yields 0 without querying the store.
            if (drone == null || allowedAmmo == null || allowedAmmo.Count == 0)
            {
                return 0;
            }

            return DTIODroneVirtualStoreRuntime.CountAmmo(drone, allowedAmmo);
        }

        // Finds a compatible round in the drone's virtual ammo; with consume it is taken.
        public static bool TryFindDroneAmmo(
            EntityDrone drone,
            bool consume,
            IList<string> allowedAmmo,
            out ItemValue selected)
        {
            selected = ItemValue.None;
            if (drone == null || allowedAmmo == null || allowedAmmo.Count == 0)
            {
                return false;
            }

            // The store's entry index and counts are required outputs that this method does not
            // use.
            string realAmmoName;
            int entryIndex;
            int beforeCount;
            int afterCount;
            if (consume)
            {
                // Consuming is server-only; on a client this returns false and selected stays
                // ItemValue.None. Peeking works on either side.
                return IsServerAuthority()
                    && DTIODroneVirtualStoreRuntime.TryConsumeCompatibleRound(
                        drone, allowedAmmo, out selected, out realAmmoName,
                        out entryIndex, out beforeCount, out afterCount);
            }

            return DTIODroneVirtualStoreRuntime.TryPeekCompatibleRound(
                drone, allowedAmmo, out selected, out realAmmoName,
                out entryIndex, out beforeCount, out afterCount);
        }

        // Takes one round from the virtual ammo (server only). reserveBefore is every
        // compatible round before the shot, loadedBefore the chosen ammo's count,
        // chamberCapacity the drone's virtual ammo capacity.
        public static bool ConsumeDroneAmmo(
            EntityDrone drone,
            IList<string> allowedAmmo,
            out ItemValue ammoItemValue,
            out string realAmmoName,
            out int reserveBefore,
            out int loadedBefore,
            out int chamberCapacity)
        {
            ammoItemValue = ItemValue.None;
            realAmmoName = string.Empty;
            reserveBefore = 0;
            loadedBefore = 0;
            chamberCapacity = 0;
            if (!IsServerAuthority() || drone == null || allowedAmmo == null || allowedAmmo.Count == 0)
            {
                return false;
            }

            // The reserve is counted before the round is taken; loadedBefore comes from the
            // store's own count before consumption.
            reserveBefore = CountDroneAmmo(drone, allowedAmmo);
            chamberCapacity = DTIODroneVirtualStoreRuntime.GetAmmoCapacity(drone);
            int entryIndex;
            int afterCount;
            if (!DTIODroneVirtualStoreRuntime.TryConsumeCompatibleRound(
                    drone, allowedAmmo, out ammoItemValue, out realAmmoName,
                    out entryIndex, out loadedBefore, out afterCount))
            {
                // On failure, reserveBefore and chamberCapacity keep the values already read.
                return false;
            }

            return true;
        }

        // The item actions, not the ammo items, carry vanilla bullet damage; these
        // multipliers restore the ball/HP/AP spread the drone's ammo would have.
        public static float GetExpected762EntityDamage(string realAmmoName, int entityDamage)
        {
            // Names without "762" return the damage unchanged. "ammo762mmBulletHP" with 40 returns
            // 50, an AP name returns 44, and ball ammo returns 40.
            if (string.IsNullOrEmpty(realAmmoName)
                || realAmmoName.IndexOf("762", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return entityDamage;
            }

            return entityDamage * GetAmmoGradeMultiplier(realAmmoName);
        }

        public static float GetExpected9mmEntityDamageMultiplier(string realAmmoName)
        {
            // Non-9mm names give a multiplier of 1, and 9mm names use the same HP/AP grades as
            // 7.62mm.
            if (string.IsNullOrEmpty(realAmmoName)
                || realAmmoName.IndexOf("9mm", StringComparison.OrdinalIgnoreCase) < 0)
            {
                return 1f;
            }

            return GetAmmoGradeMultiplier(realAmmoName);
        }

        public static void SetActiveAttack(EntityDrone drone, bool active)
        {
            if (drone == null)
            {
                return;
            }

            // The set makes repeated calls harmless; a log line is written only when the state
            // actually changes.
            if (active)
            {
                if (ActiveAttackDrones.Add(drone.entityId))
                {
                    DebugLog("attack-active drone=" + drone.entityId);
                }
                return;
            }

            if (ActiveAttackDrones.Remove(drone.entityId))
            {
                DebugLog("attack-inactive drone=" + drone.entityId);
            }
        }

        public static bool IsActivelyAttacking(EntityDrone drone)
        {
            // A dead drone reports false even before maintenance removes its id.
            return drone != null
                && ActiveAttackDrones.Contains(drone.entityId)
                && !drone.IsDead();
        }

        public static void ClearActiveAttacks()
        {
            ActiveAttackDrones.Clear();
        }

        public static void DebugLog(string message)
        {
            DTIOLog.Combat("gun", message);
        }

        private static bool IsWeaponMod(ItemValue mod)
        {
            if (mod == null || mod.IsEmpty() || mod.ItemClass == null)
            {
                return false;
            }

            // A module counts as a weapon through a weapon-type or external-id property, a
            // built-in name, or the exclusive slot tag on a modifier, checked in that order.
            if (mod.ItemClass.Properties != null
                && (mod.ItemClass.Properties.Values.ContainsKey(WeaponTypeProperty)
                    || mod.ItemClass.Properties.Values.ContainsKey(DTIODroneWeaponApiV1.ExternalWeaponIdProperty)))
            {
                return true;
            }

            if (BuiltInWeaponMods.ContainsKey(mod.ItemClass.GetItemName() ?? string.Empty))
            {
                return true;
            }

            ItemClassModifier modifier = mod.ItemClass as ItemClassModifier;
            return modifier != null && modifier.HasAnyTags(ExclusiveWeaponSlotTags);
        }

        private static bool IsCombatWeapon(DroneWeapons.Weapon weapon)
        {
            // Any built-in DTIO gun qualifies; an adapter qualifies only while operational; null
            // and vanilla weapons never do.
            if (weapon is DTIODroneMachineGunWeapon)
            {
                return true;
            }

            DTIOExternalDroneWeaponAdapter adapter = weapon as DTIOExternalDroneWeaponAdapter;
            return adapter != null && adapter.IsOperational;
        }

        private static string ReadExternalWeaponId(ItemValue mod)
        {
            string value = ReadStringProperty(mod, DTIODroneWeaponApiV1.ExternalWeaponIdProperty);
            // The id is trimmed, and a missing property yields the empty string, which callers
            // treat as not external.
            return value != null ? value.Trim() : string.Empty;
        }

        private static string ReadStringProperty(ItemValue itemValue, string key)
        {
            if (itemValue == null || itemValue.ItemClass == null || itemValue.ItemClass.Properties == null
                || !itemValue.ItemClass.Properties.Values.ContainsKey(key))
            {
                return string.Empty;
            }

            // A missing property and a null value both come back as the empty string.
            return itemValue.ItemClass.Properties.Values[key] ?? string.Empty;
        }

        private static bool TryParseWeaponKind(string text, out DroneWeaponKind kind)
        {
            kind = DroneWeaponKind.MachineGun;
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }

            string value = text.Trim();
            // Enum.TryParse also accepts numbers, so "3" yields Sniper; IsDefined rejects
            // undefined numbers such as "99", and External is excluded.
            if (Enum.TryParse(value, true, out kind) && Enum.IsDefined(typeof(DroneWeaponKind), kind)
                && kind != DroneWeaponKind.External)
            {
                return true;
            }

            // Keywords are tested in order; Submachine is tested before MachineGun, so
            // "SubMachineGunMk2" gives SubmachineGun and "HeavyMachineGun" gives MachineGun.
            if (value.IndexOf("SMG", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Submachine", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = DroneWeaponKind.SubmachineGun;
                return true;
            }
            if (value.IndexOf("Shotgun", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = DroneWeaponKind.Shotgun;
                return true;
            }
            if (value.IndexOf("Sniper", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = DroneWeaponKind.Sniper;
                return true;
            }
            if (value.IndexOf("Launcher", StringComparison.OrdinalIgnoreCase) >= 0
                || value.IndexOf("Rocket", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = DroneWeaponKind.Launcher;
                return true;
            }
            if (value.IndexOf("Laser", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = DroneWeaponKind.Laser;
                return true;
            }
            if (value.IndexOf("MachineGun", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                kind = DroneWeaponKind.MachineGun;
                return true;
            }

            kind = DroneWeaponKind.MachineGun;
            return false;
        }

        private static string[] GetDefaultAmmo(DroneWeaponKind kind)
        {
            switch (kind)
            {
                case DroneWeaponKind.SubmachineGun:
                    return Ammo9mm;
                case DroneWeaponKind.Shotgun:
                    return AmmoShotgun;
                case DroneWeaponKind.Launcher:
                    return AmmoRocket;
                case DroneWeaponKind.Laser:
                    return AmmoLaser;
                case DroneWeaponKind.External:
                    // External modules take their ammo from the registry, so no defaults apply; a
                    // new empty array is returned each call.
                    return new string[0];
                default:
                    return Ammo762;
            }
        }

        private static void AddAmmoName(List<string> output, string name)
        {
            // Names are trimmed, blanks are skipped, and a case-insensitive repeat keeps the first
            // spelling added.
            string trimmed = name != null ? name.Trim() : string.Empty;
            if (trimmed.Length == 0)
            {
                return;
            }

            for (int i = 0; i < output.Count; i++)
            {
                if (string.Equals(output[i], trimmed, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            output.Add(trimmed);
        }

        private static float GetAmmoGradeMultiplier(string realAmmoName)
        {
            // Only the name's ending decides: HP gives 1.25, AP gives 1.1, and anything else gives
            // 1.
            if (realAmmoName.EndsWith("HP", StringComparison.OrdinalIgnoreCase))
            {
                return 1.25f;
            }
            if (realAmmoName.EndsWith("AP", StringComparison.OrdinalIgnoreCase))
            {
                return 1.1f;
            }

            return 1f;
        }

        private static string BuildModSignature(EntityDrone drone)
        {
            if (drone == null || drone.OriginalItemValue == null || !drone.OriginalItemValue.HasMods()
                || drone.OriginalItemValue.Modifications == null)
            {
                return string.Empty;
            }

            // Each slot adds "type:quality;", and an empty slot adds "-;". A type 57 module at
            // quality 3 followed by an empty slot gives "57:3;-;", so a slot change or quality
            // change alters the string.
            StringBuilder signature = new StringBuilder(64);
            ItemValue[] mods = drone.OriginalItemValue.Modifications;
            for (int i = 0; i < mods.Length; i++)
            {
                ItemValue mod = mods[i];
                if (mod == null || mod.IsEmpty())
                {
                    signature.Append("-;");
                    continue;
                }
                signature.Append(mod.type).Append(':').Append(mod.Quality).Append(';');
            }

            return signature.ToString();
        }

        private static bool IsServerAuthority()
        {
            ConnectionManager connectionManager = SingletonMonoBehaviour<ConnectionManager>.Instance;
            // Without a ConnectionManager instance the code behaves as the server.
            return connectionManager == null || connectionManager.IsServer;
        }

        // Rate limit for the gun's diagnostics, one entry per key.
        private static bool ShouldLog(string key, float interval)
        {
            // The first call for a key returns true and blocks that key until now plus interval.
            // With interval 5 at time 10, calls return false until 15.
            float now = Time.time;
            float next;
            if (NextLogAt.TryGetValue(key, out next) && now < next)
            {
                return false;
            }

            if (NextLogAt.Count >= MaximumLogKeys)
            {
                NextLogAt.Clear();
            }
            NextLogAt[key] = now + interval;
            return true;
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // Maintenance runs at most once per MaintenanceInterval and skips that tick while no
            // world exists.
            if (Time.time < nextMaintenanceAt)
            {
                return;
            }

            nextMaintenanceAt = Time.time + MaintenanceInterval;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            if (world == null)
            {
                return;
            }

            PruneBuffer.Clear();
            // Ids are gathered first and removed afterwards, because removing from the HashSet
            // during its foreach would throw.
            foreach (int droneId in ActiveAttackDrones)
            {
                EntityDrone drone = world.GetEntity(droneId) as EntityDrone;
                if (drone == null || drone.IsDead() || drone.IsMarkedForUnload())
                {
                    PruneBuffer.Add(droneId);
                }
            }
            for (int i = 0; i < PruneBuffer.Count; i++)
            {
                ActiveAttackDrones.Remove(PruneBuffer[i]);
            }

            PruneLauncherShots();
            PruneExternalWeapons(world);
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            // Adapters are shut down before ResetState clears the tracking dictionaries; the
            // reverse order would drop them without a Shutdown call.
            ShutdownAllExternalWeapons(DTIODroneWeaponLifecycleReasonV1.WorldShuttingDown);
            ResetState();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            ShutdownAllExternalWeapons(DTIODroneWeaponLifecycleReasonV1.GameShutdown);
            ResetState();
        }

        private static void ResetState()
        {
            ActiveAttackDrones.Clear();
            ClientModLoadSignatures.Clear();
            GunVisualStates.Clear();
            TuningSignatures.Clear();
            NextLogAt.Clear();
            RecentLauncherShots.Clear();
            PendingExternalAuthorizations.Clear();
            TrackedExternalWeapons.Clear();
            // Resetting the timer makes the first update after a new world run maintenance at
            // once.
            nextMaintenanceAt = 0f;
        }
    }
}
