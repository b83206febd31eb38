/*
 * Harmony patches that tie the EntityDrone lifecycle to DTIODroneVirtualStoreRuntime. The store is
 * notified after a drone is added to the world and flushed before the drone rebuilds its item
 * value or writes itself. On unload it is notified before the game's unload code runs and evicted
 * after it.
 */
using System;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    [HarmonyLib.HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.OnAddedToWorld))]
    public static class Patch_DTIODroneVirtualStore_OnAddedToWorld
    {
        /// <summary>
        /// A postfix, so it runs after the game's own OnAddedToWorld has finished.
        /// </summary>
        private static void Postfix(EntityDrone __instance)
        {
            DTIODroneVirtualStoreRuntime.NotifyAddedToWorld(__instance);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.GetUpdatedItemValue))]
    public static class Patch_DTIODroneVirtualStore_GetUpdatedItemValue
    {
        private static void Prefix(EntityDrone __instance)
        {
            DTIODroneVirtualStoreRuntime.Flush(__instance, false);
        }
    }

    /// <summary>
    /// Patches only the Write overload that takes a BinaryWriter and a bool.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.Write), new Type[] { typeof(System.IO.BinaryWriter), typeof(bool) })]
    public static class Patch_DTIODroneVirtualStore_Write
    {
        private static void Prefix(EntityDrone __instance)
        {
            DTIODroneVirtualStoreRuntime.Flush(__instance, false);
        }
    }

    [HarmonyLib.HarmonyPatch(typeof(EntityDrone), nameof(EntityDrone.OnEntityUnload))]
    public static class Patch_DTIODroneVirtualStore_OnEntityUnload
    {
        /// <summary>
        /// Runs before the game's unload code, while the drone is still intact.
        /// </summary>
        private static void Prefix(EntityDrone __instance)
        {
            DTIODroneVirtualStoreRuntime.NotifyEntityUnload(__instance);
        }

        /// <summary>
        /// Eviction waits until the game's unload has completed.
        /// </summary>
        private static void Postfix(EntityDrone __instance)
        {
            DTIODroneVirtualStoreRuntime.Evict(__instance);
        }
    }
}
