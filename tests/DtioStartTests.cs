/*
 * Starts the test game, finds the main assembly of the mod loaded under the name
 * "DroneTurretInteractionOverhaul", and collects the declaring type of every prefix, postfix,
 * transpiler and finalizer that Harmony has registered. The test fails if any type in that
 * assembly carrying a HarmonyPatch attribute is absent from that set. It then deploys a drone near
 * the player, ticks 40 times while listening to the log, and fails on any error or exception
 * message or any recorded load error.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Xunit;

// 002 DTIO started as the game starts it: InitMod, every patch on its target, game ticks.
public class DtioStartTests
{
    [Fact]
    public void EveryPatchClassIsAppliedAndTicksLogNoError()
    {
        TestGame.Start();
        Assembly dtio = ModManager.LoadedMods.Single(m => m.Name == "DroneTurretInteractionOverhaul").MainAssembly;
        var applied = new HashSet<Type>();
        foreach (MethodBase method in Harmony.GetAllPatchedMethods())
        {
            Patches info = Harmony.GetPatchInfo(method);
            foreach (Patch p in info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
            {
                applied.Add(p.PatchMethod.DeclaringType);
            }
        }
        List<string> missing = dtio.GetTypes()
            .Where(t => t.GetCustomAttributes<HarmonyPatch>().Any() && !applied.Contains(t))
            .Select(t => t.FullName).ToList();
        Assert.Empty(missing);

        var errors = new List<string>();
        Action<string, string, UnityEngine.LogType> onLog = (msg, trace, type) =>
        {
            if (type == UnityEngine.LogType.Error || type == UnityEngine.LogType.Exception)
            {
                errors.Add(msg);
            }
        };
        // The callback is removed in the finally block, so a failed deploy or assertion does not
        // leave it attached to the log for later tests.
        Log.LogCallbacks += onLog;
        try
        {
            EntityDrone drone = DtioWorld.DeployDrone(DtioWorld.Player.position + new UnityEngine.Vector3(3f, 1f, 0f));
            Assert.NotNull(drone);
            TestGame.Tick(40);
        }
        finally
        {
            Log.LogCallbacks -= onLog;
        }
        Assert.Empty(errors);
        Assert.Empty(TestGame.LoadErrors);
    }
}
