/*
 * Drives the distance triggers. Register hooks the game update and shutdown events once. On each
 * update, while the mod is enabled and the dispatcher has entries, it measures how far each living
 * player walked since that player's previous update and passes the result to the dispatcher.
 * Per-player state is kept by entity id and cleared when the world or the game shuts down. Each
 * player's state holds one TimingState per entry key.
 */
using System;
using System.Collections.Generic;

namespace DroneTurretInteractionOverhaul
{
    internal static class DTIOMedicalMovementTriggerRuntime
    {
        private static readonly Dictionary<int, PlayerMovementState> States = new Dictionary<int, PlayerMovementState>();
        private static bool registered;

        internal static void Register()
        {
            if (registered)
            {
                return;
            }

            // Set before registering, so repeated calls never attach the handlers twice.
            registered = true;
            ModEvents.GameUpdate.RegisterHandler(OnGameUpdate);
            ModEvents.WorldShuttingDown.RegisterHandler(OnWorldShuttingDown);
            ModEvents.GameShutdown.RegisterHandler(OnGameShutdown);
        }

        private static void OnGameUpdate(ref ModEvents.SGameUpdateData data)
        {
            if (!DTIOEnvironment.RuntimeEnabled || !DTIOMedicalMovementTriggerDispatcher.HasEntries)
            {
                return;
            }

            var world = GameManager.Instance != null ? GameManager.Instance.World : null;
            var players = world != null ? world.GetPlayers() : null;
            if (players == null)
            {
                return;
            }

            for (int i = 0; i < players.Count; i++)
            {
                EntityPlayer player = players[i];
                if (player == null || player.IsDead())
                {
                    continue;
                }

                // State is created on a player's first live tick and kept across later ticks,
                // including ticks skipped while the player is dead.
                if (!States.TryGetValue(player.entityId, out PlayerMovementState state))
                {
                    state = new PlayerMovementState();
                    States[player.entityId] = state;
                }

                // Must run before UpdatePlayer, which reads the delta set here.
                state.Update(player);
                DTIOMedicalMovementTriggerDispatcher.UpdatePlayer(player, state);
            }
        }

        private static void OnWorldShuttingDown(ref ModEvents.SWorldShuttingDownData data)
        {
            States.Clear();
        }

        private static void OnGameShutdown(ref ModEvents.SGameShutdownData data)
        {
            States.Clear();
        }

        internal sealed class PlayerMovementState
        {
            private bool initialized;
            private float lastDistanceWalked;
            internal float LastDistanceDelta;
            private readonly Dictionary<string, TimingState> timings = new Dictionary<string, TimingState>(StringComparer.Ordinal);

            /// <summary>
            /// The first call only records a baseline, so distance walked before tracking began is
            /// not counted. Later calls give the rise since the previous call: 100 to 103.5 gives
            /// 3.5. A drop is clamped to 0.
            /// </summary>
            internal void Update(EntityPlayer player)
            {
                float current = player.distanceWalked;
                if (!initialized)
                {
                    initialized = true;
                    lastDistanceWalked = current;
                    LastDistanceDelta = 0.0f;
                    return;
                }

                LastDistanceDelta = Math.Max(0.0f, current - lastDistanceWalked);
                lastDistanceWalked = current;
            }

            /// <summary>
            /// Creates zeroed state on first request; the dispatcher then sets its first mark from
            /// the entry threshold.
            /// </summary>
            internal TimingState GetTiming(string key)
            {
                if (!timings.TryGetValue(key, out TimingState state))
                {
                    state = new TimingState();
                    timings[key] = state;
                }

                return state;
            }
        }

        internal sealed class TimingState
        {
            internal float DistanceAccumulated;
            internal float NextDistanceFire;
            internal bool Fired;

            /// <summary>
            /// Clears progress and re-arms a non-repeating entry; a negative threshold is stored as
            /// 0.
            /// </summary>
            internal void Reset(float threshold)
            {
                DistanceAccumulated = 0.0f;
                NextDistanceFire = Math.Max(0.0f, threshold);
                Fired = false;
            }
        }
    }
}
