/*
 * Makes power sources that the logistics runtime recognises as charging stations report the
 * runtime's wattage, both in their stored power stats and in the power-source stats window. A
 * postfix on RefreshPowerStats overwrites the game's computed output, capacity and requirement. A
 * prefix on the stats controller's binding lookup answers two custom bindings for every source,
 * and three stock bindings for charging stations only. Both patches change nothing while
 * DTIOEnvironment.RuntimeEnabled is false, so the game's own behaviour stands.
 */
using System.Globalization;
using HarmonyLib;

namespace DroneTurretInteractionOverhaul
{
    [HarmonyPatch(typeof(PowerSource), "RefreshPowerStats")]
    public static class Patch_DTIOChargingStation_PowerSource_RefreshPowerStats
    {
        /// <summary>
        /// As a postfix, these writes replace whatever the original refresh just set.
        /// </summary>
        [HarmonyPostfix]
        public static void Postfix(PowerSource __instance)
        {
            if (!DTIOEnvironment.RuntimeEnabled || !DTIODroneBaseLogisticsRuntime.IsChargingStationPowerSource(__instance))
            {
                return;
            }

            // One value feeds all three stats, so output, max power and required power stay equal.
            ushort watts = DTIODroneBaseLogisticsRuntime.GetChargingStationWatts(__instance);
            __instance.MaxOutput = watts;
            __instance.MaxPower = watts;
            __instance.RequiredPower = watts;
        }
    }

    [HarmonyPatch(typeof(XUiC_PowerSourceStats), "GetBindingValueInternal")]
    public static class Patch_DTIOChargingStation_XUiC_PowerSourceStats_GetBindingValueInternal
    {
        /// <summary>
        /// Returning false skips the game's lookup and makes __result its return value; returning
        /// true lets the original resolve the binding.
        /// </summary>
        [HarmonyPrefix]
        public static bool Prefix(XUiC_PowerSourceStats __instance, ref string value, string bindingName, ref bool __result)
        {
            // Null when the controller or its tile entity is missing, or when the power item is
            // not a PowerSource.
            PowerSource powerSource = __instance != null && __instance.TileEntity != null
                ? ((TileEntityPowered)__instance.TileEntity).GetPowerItem() as PowerSource
                : null;

            if (!DTIOEnvironment.RuntimeEnabled)
            {
                return true;
            }

            bool isChargingStation = DTIODroneBaseLogisticsRuntime.IsChargingStationPowerSource(powerSource);
            // The custom bindings are answered for every power source: charging stations show an
            // engine multiplier, and other sources show max output, or 0w when no source resolved.
            if (bindingName == "dtio_primary_power_stat")
            {
                if (isChargingStation)
                {
                    int engines = DTIODroneBaseLogisticsRuntime.GetChargingStationEngineCount(powerSource);
                    value = DTIOLocalization.Get("dtioChargingSpeedLabel") + ": [DECEA3]×" + engines.ToString(CultureInfo.InvariantCulture) + "[-]";
                }
                else
                {
                    value = Localization.Get("xuiMaxOutput", false) + ": [DECEA3]" + (powerSource != null ? powerSource.MaxOutput.ToString(CultureInfo.InvariantCulture) : "0") + "w[-]";
                }

                __result = true;
                return false;
            }

            if (bindingName == "dtio_secondary_power_stat")
            {
                if (isChargingStation)
                {
                    float seconds = DTIODroneBaseLogisticsRuntime.GetChargingStationFullChargeSeconds(powerSource);
                    // Zero or negative time shows "--"; otherwise 12.34 seconds formats as
                    // "12.3s".
                    value = DTIOLocalization.Get("dtioChargingFullTimeLabel") + ": [DECEA3]" + (seconds > 0f ? seconds.ToString("0.#", CultureInfo.InvariantCulture) + "s" : "--") + "[-]";
                }
                else
                {
                    value = Localization.Get("xuiPower", false) + ": [DECEA3]" + (__instance != null && __instance.TileEntity != null ? __instance.TileEntity.LastOutput.ToString(CultureInfo.InvariantCulture) : "0") + "w[-]";
                }

                __result = true;
                return false;
            }

            // Stock bindings are replaced only for charging stations; other sources keep the
            // game's values.
            if (!isChargingStation)
            {
                return true;
            }

            ushort watts = DTIODroneBaseLogisticsRuntime.GetChargingStationWatts(powerSource);
            if (bindingName == "maxoutput")
            {
                value = watts.ToString(CultureInfo.InvariantCulture);
                __result = true;
                return false;
            }

            if (bindingName == "power")
            {
                // A switched-off station reports 0 power and an empty fill bar, while maxoutput
                // still shows its wattage.
                value = (powerSource.IsOn ? watts : (ushort)0).ToString(CultureInfo.InvariantCulture);
                __result = true;
                return false;
            }

            if (bindingName == "powerfill")
            {
                value = powerSource.IsOn && watts > 0 ? "1" : "0";
                __result = true;
                return false;
            }

            // Any other stock binding falls through to the original, even for charging stations.
            return true;
        }
    }
}
