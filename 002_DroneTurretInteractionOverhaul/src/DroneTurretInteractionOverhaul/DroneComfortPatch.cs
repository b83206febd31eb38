using HarmonyLib;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// BeforeOnUpdateEntity and AfterOnUpdateEntity bracket each native OnUpdateEntity call, so the
    /// runtime can act before and after one native update tick.
    /// </summary>
    [HarmonyPatch(typeof(EntityDrone), "OnUpdateEntity")]
    public static class Patch_DTIODroneComfort_EntityDrone_OnUpdateEntity
    {
        private static void Prefix(EntityDrone __instance)
        {
            DTIODroneComfortRuntime.BeforeOnUpdateEntity(__instance);
        }

        private static void Postfix(EntityDrone __instance)
        {
            DTIODroneComfortRuntime.AfterOnUpdateEntity(__instance);
        }
    }

    [HarmonyPatch(typeof(EntityDrone), "updateDroneSystems")]
    public static class Patch_DTIODroneComfort_EntityDrone_UpdateDroneSystems
    {
        private static void Postfix(EntityDrone __instance)
        {
            DTIODroneComfortRuntime.AfterUpdateDroneSystems(__instance);
        }
    }

    // For a stationary drone the idle branch is handled here, so it holds position
    // instead of going back to the native idle handling.
    [HarmonyPatch(typeof(EntityDrone), "idleState")]
    public static class Patch_DTIODroneComfort_EntityDrone_IdleState
    {
        private static bool Prefix(EntityDrone __instance)
        {
            // Returning false skips the native idleState. When the runtime did not handle this
            // tick, the native method runs unchanged.
            return !DTIODroneComfortRuntime.TryHandleStationaryIdleState(__instance);
        }
    }
}
