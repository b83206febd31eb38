/*
 * Decides at load time whether the standalone runtime runs, and installs this assembly's Harmony
 * patches. DTIOEnvironment.Detect scans the loaded assemblies for marker names and types and turns
 * RuntimeEnabled off when the robotics layer is present; IsCafCoreLoaded repeats the core scan
 * lazily. DTIOHarmonyBootstrap patches once, and PatchAll picks up both patch classes here: a
 * GetTypeWithPrefix prefix that maps one MinEvent action name to this assembly's type unless the
 * core is loaded, and a DetectUsScale postfix that multiplies by the scale from
 * DTIOVanillaStealthSuppression. Both patches catch exceptions, log a warning and leave the
 * vanilla result.
 */
using HarmonyLib;
using System;
using System.Reflection;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// DTIO owns exactly one environment contract:
    /// - standalone DTIO with no CAF Robotics → runtime enabled;
    /// - standalone DTIO with CAF Robotics → runtime disabled.
    /// </summary>
    internal static class DTIOEnvironment
    {
        /// <summary>
        /// Set by Detect; CafCorePresent can later flip from false to true through IsCafCoreLoaded,
        /// but never back.
        /// </summary>
        public static bool CafCorePresent    { get; private set; }
        public static bool CafRoboticsPresent { get; private set; }
        public static bool RuntimeEnabled    { get; private set; }

        public static void Detect(Mod self)
        {
            CafCorePresent = DetectCafCoreAssembly();
            CafRoboticsPresent = DetectCafRoboticsAssembly();
            // Enablement depends only on the robotics layer; core presence alone does not disable
            // anything.
            RuntimeEnabled = !CafRoboticsPresent;

            if (CafRoboticsPresent)
            {
                Log.Out(
                    "[DTIO Ownership] Legacy CAF robotics runtime detected; standalone " +
                    "DTIO runtime is SILENT. Harmony, ModEvents, networking, and entity " +
                    "runtime ownership belong to the legacy CAF robotics layer.");
                // Returns before the debug log, so a disabled runtime writes only the ownership
                // message.
                return;
            }

            DTIOLog.DebugLog(
                "Runtime enabled; no legacy CAF robotics runtime was detected. CAF core " +
                "present=" + CafCorePresent + ". CAF core coexistence is supported.");
        }

        /// <summary>
        /// Scans again only while the flag is false, so an assembly loaded after Detect is found on
        /// a later call; each false result repeats the full scan.
        /// </summary>
        public static bool IsCafCoreLoaded()
        {
            if (!CafCorePresent)
                CafCorePresent = DetectCafCoreAssembly();
            return CafCorePresent;
        }

        private static bool DetectCafCoreAssembly()
        {
            // Matches either the simple assembly name, ignoring case, or a known type; a throw
            // from GetName or GetType is swallowed so one bad assembly does not end the scan.
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (string.Equals(loaded.GetName().Name, "CustomAoeParticleEffect", StringComparison.OrdinalIgnoreCase)
                        || loaded.GetType("CustomAoeParticleEffect.CAFVanillaCriticalBridge", false) != null)
                        return true;
                }
                catch
                {
                }
            }

            return false;
        }

        private static bool DetectCafRoboticsAssembly()
        {
            foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
            {
                try
                {
                    if (string.Equals(loaded.GetName().Name, "CAFRobotics", StringComparison.OrdinalIgnoreCase)
                        || loaded.GetType("CAFRobotics.CAFRoboticsBootstrap", false) != null)
                        return true;

                    // A drone gun type inside the core assembly also counts as the robotics layer
                    // and disables the runtime.
                    if (loaded.GetType("CustomAoeParticleEffect.CAFDroneGunRuntime", false) != null)
                        return true;
                }
                catch
                {
                    // Ignore dynamic or inaccessible assemblies.
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Registers this assembly's Harmony patches once.
    /// </summary>
    internal static class DTIOHarmonyBootstrap
    {
        /// <summary>
        /// Plain static flag with no locking.
        /// </summary>
        private static bool patched;

        public static void EnsurePatched()
        {
            if (patched)
                return;

            // PatchAll applies every HarmonyPatch-attributed class in this assembly, including the
            // two below.
            new Harmony("com.dtio.robotics").PatchAll(typeof(DTIOHarmonyBootstrap).Assembly);

            // Set only after PatchAll returns, so if patching throws, a later call tries again.
            patched = true;
            DTIOLog.Out("Harmony patches registered.");
        }
    }

    /// <summary>
    /// Resolves the VPCLoseEnemyTargets MinEvent action to DTIO's own type when CAF core
    /// is not loaded.
    /// </summary>
    [HarmonyPatch(typeof(ReflectionHelpers), "GetTypeWithPrefix")]
    [HarmonyAfter("com.caf.framework.runtime")]
    public static class Patch_DTIOReflectionHelpers_GetTypeWithPrefix
    {
        /// <summary>
        /// Returning false skips the original method and uses __result; returning true lets the
        /// original resolve the type. Only the "MinEventAction" prefix is handled here.
        /// </summary>
        private static bool Prefix(string _prefix, string _name, ref Type __result)
        {
            try
            {
                if (!string.Equals(_prefix, "MinEventAction", StringComparison.Ordinal))
                    return true;

                // When CAF core owns these actions, preserve its handlers.
                if (DTIOEnvironment.IsCafCoreLoaded())
                    return true;

                string name = _name ?? string.Empty;

                // Drops everything after the first comma, then trims, e.g. "VPCLoseEnemyTargets,
                // Assembly" becomes "VPCLoseEnemyTargets".
                int comma = name.IndexOf(',');
                if (comma >= 0)
                    name = name.Substring(0, comma);

                name = name.Trim();

                // Accepts the bare name or the fully prefixed name, in any case.
                if (string.Equals(name, "VPCLoseEnemyTargets", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(name, "MinEventActionVPCLoseEnemyTargets", StringComparison.OrdinalIgnoreCase))
                {
                    __result = typeof(MinEventActionVPCLoseEnemyTargets);
                    return false;
                }
            }
            catch (Exception ex)
            {
                DTIOLog.Warn(
                    "MinEvent action type resolver failed: " + ex.Message);
            }

            // Reached when there is no match or an exception occurred; either way the original
            // resolver runs.
            return true;
        }
    }

    /// <summary>
    /// Multiplies the player's computed detection scale by any active DTIO stealth suppression.
    /// </summary>
    [HarmonyPatch(typeof(EntityPlayer), "DetectUsScale")]
    public static class Patch_DTIOEntityPlayer_DetectUsScale
    {
        /// <summary>
        /// Runs after vanilla has computed the scale and multiplies only when a suppression is
        /// active, e.g. 0.8 with multiplier 0.5 gives 0.4.
        /// </summary>
        private static void Postfix(EntityPlayer __instance, ref float __result)
        {
            try
            {
                float multiplier;
                if (DTIOVanillaStealthSuppression.TryGetDetectScale(__instance, out multiplier))
                    __result *= multiplier;
            }
            catch (Exception ex)
            {
                DTIOLog.Warn(
                    "DetectUsScale stealth suppression failed: " + ex.Message);
            }
        }
    }
}
