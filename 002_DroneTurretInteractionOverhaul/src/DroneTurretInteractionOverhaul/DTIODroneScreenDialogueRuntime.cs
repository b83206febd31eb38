namespace DroneTurretInteractionOverhaul
{
    // The on-screen side of the drones' dialogue: the lines that DTIODroneAutoLootRuntime
    // keeps per drone (auto-loot reports, DTIODroneCombatDialogueRuntime's combat lines,
    // condition alerts) reach the screen through DTIODronePresentationRuntime's snapshots
    // and the Unity HUD's bubble. Ensure is called each time a line is posted locally,
    // Shutdown when the auto-loot runtime drops its lines.
    internal static class DTIODroneScreenDialogueRuntime
    {
        private static bool active;

        // Makes the presentation (registered by InitMod) collect at once, so that the new
        // line does not wait for its next refresh.
        internal static void Ensure()
        {
            if (GameManager.IsDedicatedServer)
            {
                return;
            }

            if (!active)
            {
                active = true;
                DTIOLog.DebugLog("[DTIO.ScreenDialogue] active");
            }

            DTIODronePresentationRuntime.RequestRefresh();
        }

        // Drops every line already on screen: the collected snapshots (and their bubbles),
        // the pending combat lines and the speech bubbles.
        internal static void Shutdown()
        {
            DTIODronePresentationRuntime.ClearPresentation();
            DTIODroneSpeechBubbleRuntime.Clear();
            DTIODroneCombatDialogueRuntime.Reset();
            if (active)
            {
                active = false;
                DTIOLog.DebugLog("[DTIO.ScreenDialogue] shut down");
            }
        }
    }
}
