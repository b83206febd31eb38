/*
 * Hooks the drone gun runtime into the game's update, world-shutdown and game-shutdown events, and
 * does so only once.
 */
using HarmonyLib;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public static partial class DTIODroneGunRuntime
    {
        private static bool registered;

        public static void Register()
        {
            // The registered flag makes repeat calls return early, so the three handlers are never
            // subscribed twice.
            if (registered)
            {
                return;
            }

            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            DTIOLog.DebugLog("Drone gun runtime registered");
        }
    }
}
