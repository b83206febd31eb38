using System;

namespace DroneTurretInteractionOverhaul
{
    // The state machine of one entity inside one turret or drone zone: a pair
    // (zone entry, source, target) goes Enter -> Stay ... -> Exit, and the number of
    // sources covering a target (its layers) is tracked per zone.
    internal static class DTIOTurretZoneLogic
    {
        internal enum PairEvent
        {
            None,
            Enter,
            Stay,
            Exit
        }

        // Timing of one zone entry, read from its triggered_effect element.
        internal sealed class Options
        {
            // Seconds a target must stay inside before Enter fires.
            internal float EnterDelay;

            // Seconds between two Stay events while the target stays inside; 0 fires on every scan.
            internal float StayInterval = 1.0f;
        }

        internal sealed class PairState
        {
            internal bool Entered;
            internal float TimeInside;
            internal float StayTimer;

            internal void Reset()
            {
                Entered = false;
                TimeInside = 0.0f;
                StayTimer = 0.0f;
            }
        }

        internal sealed class LayerState
        {
            internal int Layers;
        }

        /// <summary>
        /// Call once per scan with the time since the last scan; a negative dt counts as 0. Null
        /// options mean no enter delay and a Stay on every scan. Leaving resets all timers, so
        /// re-entry waits the full delay again; Exit fires only after Enter has fired.
        /// </summary>
        internal static PairEvent UpdatePair(Options options, PairState state, bool inside, float dt)
        {
            if (state == null)
            {
                return PairEvent.None;
            }

            float step = dt > 0.0f ? dt : 0.0f;
            float enterDelay = options != null ? Math.Max(0.0f, options.EnterDelay) : 0.0f;
            float stayInterval = options != null ? Math.Max(0.0f, options.StayInterval) : 0.0f;

            if (!inside)
            {
                bool wasInside = state.Entered;
                state.Reset();
                return wasInside ? PairEvent.Exit : PairEvent.None;
            }

            state.TimeInside += step;
            if (!state.Entered)
            {
                // The 0.0001 tolerance lets float sums that land just under the delay still count;
                // ten scans of 0.1 sum to 0.9999999 against a delay of 1.0.
                if (state.TimeInside + 0.0001f < enterDelay)
                {
                    return PairEvent.None;
                }

                state.Entered = true;
                state.StayTimer = 0.0f;
                return PairEvent.Enter;
            }

            if (stayInterval <= 0.0f)
            {
                return PairEvent.Stay;
            }

            state.StayTimer += step;
            if (state.StayTimer + 0.0001f < stayInterval)
            {
                return PairEvent.None;
            }

            // The excess is carried over to hold the average rate: an interval of 1.0 with a timer
            // of 1.3 leaves 0.3.
            state.StayTimer = Math.Max(0.0f, state.StayTimer - stayInterval);
            return PairEvent.Stay;
        }

        /// <summary>
        /// A negative count clamps to 0. The return value says whether the count changed; with a
        /// null state the previous count is 0 and nothing is stored.
        /// </summary>
        internal static bool UpdateLayerCount(LayerState state, int count, out int previousLayers, out int currentLayers)
        {
            previousLayers = state != null ? state.Layers : 0;
            currentLayers = Math.Max(0, count);
            if (state == null)
            {
                return previousLayers != currentLayers;
            }

            state.Layers = currentLayers;
            return previousLayers != currentLayers;
        }

        /// <summary>
        /// A maxLayers of 0 or less means no cap; 5 with a cap of 3 gives 3.
        /// </summary>
        internal static int ApplyMaxLayers(int count, int maxLayers)
        {
            if (count < 0)
            {
                return 0;
            }

            return maxLayers > 0 && count > maxLayers ? maxLayers : count;
        }
    }
}
