// Stand-in for the Unity engine: the real-time clock and the frame count.
namespace UnityEngine
{
    public static partial class Time
    {
        // The stand-in's ticks are the game's frames and take no time of their own: real time since
        // start-up is the time the ticks have run, so that what the mods time runs the same on any machine.
        public static float realtimeSinceStartup => time;

        // Each tick moves time on by deltaTime, so the frames passed are the game time in ticks.
        public static int frameCount => (int)System.Math.Round(time / deltaTime);
    }
}
