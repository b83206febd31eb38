/*
 * Harmony patches that route the game's drone weapon handling through the mod's own gun weapon.
 * Type lookups for either gun class name resolve to DTIODroneItemModGunWeapon. The LoadMods prefix
 * decides whether the vanilla reload runs and passes that decision to the postfix, which installs
 * the gun only when the reload ran. Unloading shuts the external weapons down, the heal AI stands
 * aside while a gun is fitted, and IsWeaponAttached counts the gun as a weapon.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    [HarmonyPatch(typeof(EAIManager), "GetType", new Type[] { typeof(string) })]
    public static class Patch_DTIODroneGun_EAIManager_GetType
    {
        // The name match ignores case, and both names resolve to the same type; returning false
        // skips the original lookup so the game builds the mod's class instead.
        private static bool Prefix(string _className, ref Type __result)
        {
            if (string.Equals(_className, "DroneItemModGunWeapon", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(_className, "DTIODroneItemModGunWeapon", StringComparison.OrdinalIgnoreCase))
            {
                __result = typeof(DTIODroneItemModGunWeapon);
                return false;
            }

            return true;
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.LoadMods))]
    public static class Patch_DTIODroneGun_EntityDrone_LoadMods
    {
        /// <summary>
        /// Priority.First makes this decision before other prefixes on LoadMods run.
        /// </summary>
        [HarmonyPrefix]
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(EntityDrone __instance, out bool __state)
        {
            // __state carries the decision to the postfix; when it is false the original LoadMods
            // and the whole postfix are skipped.
            __state = DTIODroneGunRuntime.ShouldRunVanillaLoadMods(__instance);
            if (__state)
            {
                DTIODroneGunRuntime.RemoveExternalWeaponsBeforeVanillaReload(__instance);
            }
            return __state;
        }

        private static void Postfix(EntityDrone __instance, bool __state)
        {
            if (!__state)
            {
                return;
            }

            // A failure is logged as a warning instead of escaping LoadMods, so a broken install
            // leaves the vanilla load intact.
            try
            {
                // The gun is installed first so that the registry normalization and the recorded
                // load see it.
                DTIODroneGunRuntime.EnsureGunWeaponInstalled(__instance);
                DTIODroneGunRuntime.NormalizeWeaponTaskRegistry(__instance);
                DTIODroneGunRuntime.RecordClientModLoad(__instance);
            }
            catch (Exception ex)
            {
                DTIOLog.Warn("Drone gun install failed: " + ex.Message);
            }
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.OnEntityUnload))]
    public static class Patch_DTIODroneGun_EntityDrone_OnEntityUnload
    {
        private static void Postfix(EntityDrone __instance)
        {
            DTIODroneGunRuntime.ShutdownExternalWeapons(__instance, DTIODroneWeaponLifecycleReasonV1.EntityUnloaded);
            DTIODroneGunRuntime.ForgetClientModLoad(__instance);
        }
    }

    [HarmonyPatch(typeof(EAIDroneItemModHealWeapon), "CanExecute")]
    public static class Patch_DTIODroneGun_HealWeapon_CanExecute
    {
        private static bool Prefix(
            EAIDroneItemModHealWeapon __instance,
            ref bool __result,
            out int __state)
        {
            // Zero means no heal authorization was taken, so the postfix has nothing to release.
            __state = 0;
            var drone = __instance != null ? __instance.drone : null;
            if (drone == null)
            {
                return true;
            }

            // While a dedicated gun is fitted, the heal task reports it cannot execute and the
            // original check is skipped.
            if (DTIODroneGunRuntime.HasDedicatedGunWeapon(drone))
            {
                __result = false;
                return false;
            }

            var nearestHealTargetInRange = drone.GetNearestHealTargetInRange(__instance.healTargetRange);
            __state = DTIODroneMedicRuntime.BeginAuthorizedHealTarget(
                drone,
                nearestHealTargetInRange,
                "vanilla-heal-ai");
            return true;
        }

        private static void Postfix(
            EAIDroneItemModHealWeapon __instance,
            ref bool __result,
            int __state)
        {
            // The authorization is released only when vanilla rejected the task and a non-zero
            // handle was taken; an accepted task keeps it.
            if (!__result && __state != 0)
            {
                DTIODroneMedicRuntime.EndAuthorizedHealTarget(
                    __instance.drone,
                    __state,
                    "vanilla-heal-ai-rejected");
            }
        }
    }

    [HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.IsWeaponAttached), MethodType.Getter)]
    public static class Patch_DTIODroneGun_EntityDrone_IsWeaponAttached
    {
        private static void Postfix(EntityDrone __instance, ref bool __result)
        {
            // This only turns false into true; a vanilla true is never overridden.
            if (__result || __instance == null)
            {
                return;
            }

            __result = DTIODroneGunRuntime.HasDedicatedGunWeapon(__instance);
        }
    }

    [HarmonyPatch(typeof(EntityAlive), nameof(EntityAlive.DamageEntity))]
    public static class Patch_DTIODroneGun_EntityAlive_DamageEntity
    {
        private static bool Prefix(EntityAlive __instance, DamageSource _damageSource, ref int __result)
        {
            if (DTIODroneGunRuntime.ShouldSkipLauncherExplosionFriendlyDamage(__instance, _damageSource))
            {
                // -1 is returned and the original damage handling is skipped for launcher
                // explosions judged friendly.
                __result = -1;
                return false;
            }

            return true;
        }
    }
}
