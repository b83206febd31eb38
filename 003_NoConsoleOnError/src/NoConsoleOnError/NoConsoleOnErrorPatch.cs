/*
 * Keeps the game console from opening by skipping every call to GUIWindowConsole.openConsole
 * through a Harmony prefix applied at mod load.
 */
using HarmonyLib;
using System.Reflection;

namespace EVTATRO.SevenDaysToDie.Mods.NoConsoleOnError {
    [HarmonyPatch(typeof(GUIWindowConsole), "openConsole")]
    public class NoConsoleOnErrorPatch {
        public static bool Prefix() {
            // Returning false tells Harmony to skip the original openConsole body.
            return false;
        }
    }

    class NoConsoleOnError : IModApi {
        public void InitMod(Mod _modInstance) {
            Harmony harmony = new Harmony(GetType().ToString());
            Log.Out("NoConsoleOnError: Patching...");
            // PatchAll applies the attributed patch classes found in this assembly.
            harmony.PatchAll(Assembly.GetExecutingAssembly());
        }
    }
}
