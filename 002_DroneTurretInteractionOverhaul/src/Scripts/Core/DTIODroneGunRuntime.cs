using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static class DTIODroneGunRegistration
    {
        private static bool registered;

        public static void Register()
        {
            if (registered)
            {
                return;
            }

            registered = true;
            DTIOLog.DebugLog("Drone gun runtime registered");
        }
    }
}
