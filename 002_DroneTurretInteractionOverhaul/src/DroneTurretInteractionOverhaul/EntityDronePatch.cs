/*
 * After each EntityDrone.OnUpdateEntity call, passes the updated drone to the base-logistics
 * runtime to maintain its reserved state once per update.
 */
using System.Runtime.CompilerServices;
using Audio;
using HarmonyLib;
using Platform;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    [HarmonyPatch(typeof(EntityDrone), "OnUpdateEntity")]
    public static class Patch_DTIODroneBaseLogistics_EntityDrone_OnUpdateEntity
    {
        [HarmonyPostfix]
        public static void Postfix(EntityDrone __instance)
        {
            DTIODroneBaseLogisticsRuntime.MaintainReservedDrone(__instance);
        }
    }
}
