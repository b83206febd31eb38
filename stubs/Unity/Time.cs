// Stand-in for the Unity engine: the real-time clock and the frame count.
using System.Diagnostics;

namespace UnityEngine
{
    public static partial class Time
    {
        private static readonly Stopwatch clock = Stopwatch.StartNew();

        // Real seconds since the game started, however the ticks go.
        public static float realtimeSinceStartup => (float)clock.Elapsed.TotalSeconds;

        // Each tick moves time on by deltaTime, so the frames passed are the game time in ticks.
        public static int frameCount => (int)System.Math.Round(time / deltaTime);
    }
}
