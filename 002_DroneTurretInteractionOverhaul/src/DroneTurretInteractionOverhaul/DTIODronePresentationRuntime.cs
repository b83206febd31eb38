using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // Client-side presentation of the local player's drones: on GameUpdate it collects
    // one HUD snapshot per owned drone from the roster (DTIODroneHudStateProvider.Collect,
    // which also drives the combat dialogue), lays the active speech bubbles over them, and
    // feeds the fleet visuals (threat scan, attack preview). The Unity HUD copies the
    // snapshots from here.
    public static class DTIODronePresentationRuntime
    {
        private const float RefreshInterval = 0.25f;

        private static readonly List<DTIODroneHudSnapshot> Snapshots = new List<DTIODroneHudSnapshot>();
        private static bool registered;
        private static bool hasPresentation;
        private static float nextRefreshAt;

        public static void Register()
        {
            // Registering twice would add each handler again, so every GameUpdate would collect
            // and apply the snapshots twice.
            if (registered)
            {
                return;
            }

            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
            registered = true;
        }

        // Fills output with the snapshots of the last refresh; output is cleared first.
        public static void CopySnapshots(List<DTIODroneHudSnapshot> output)
        {
            if (output == null)
            {
                return;
            }

            output.Clear();
            output.AddRange(Snapshots);
        }

        // The next GameUpdate collects again without waiting for the refresh interval.
        internal static void RequestRefresh()
        {
            nextRefreshAt = 0f;
        }

        // Drops the collected snapshots and the fleet visuals built from them.
        internal static void ClearPresentation()
        {
            Snapshots.Clear();
            // While the runtime is disabled this runs every frame; the flag clears the visuals
            // once after they were last fed, not every frame.
            if (hasPresentation)
            {
                DTIODroneThreatScanVisualRuntime.Clear();
                DTIODroneAttackPreviewVisualRuntime.Clear();
                hasPresentation = false;
            }
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            // A dedicated server has no local player or HUD to present for.
            if (GameManager.IsDedicatedServer)
            {
                return;
            }

            if (!DTIOEnvironment.RuntimeEnabled)
            {
                ClearPresentation();
                return;
            }

            // Unscaled time keeps the 0.25 s cadence while the game's time scale is zero; at 10.0
            // the next collect waits until 10.25.
            float now = Time.unscaledTime;
            if (now < nextRefreshAt)
            {
                return;
            }

            // The deadline is set before the player check, so a missing or dead player is retried
            // only every 0.25 s.
            nextRefreshAt = now + RefreshInterval;
            World world = GameManager.Instance != null ? GameManager.Instance.World : null;
            EntityPlayerLocal player = world != null ? world.GetPrimaryPlayer() : null;
            if (player == null || player.IsDead())
            {
                ClearPresentation();
                return;
            }

            DTIODroneHudStateProvider.Collect(player, Snapshots);
            for (int i = 0; i < Snapshots.Count; i++)
            {
                DTIODroneSpeechBubbleRuntime.Apply(Snapshots[i]);
            }

            DTIODroneThreatScanVisualRuntime.UpdateFleet(Snapshots);
            DTIODroneAttackPreviewVisualRuntime.UpdateFleet(Snapshots);
            hasPresentation = true;
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            Clear();
        }

        private static void Clear()
        {
            Snapshots.Clear();
            DTIODroneThreatScanVisualRuntime.Clear();
            DTIODroneAttackPreviewVisualRuntime.Clear();
            // Unlike ClearPresentation, this also resets the dialogue state, bubbles and timer, so
            // the next world collects on its first update.
            DTIODroneHudStateProvider.Reset();
            DTIODroneSpeechBubbleRuntime.Clear();
            hasPresentation = false;
            nextRefreshAt = 0f;
        }
    }
}
