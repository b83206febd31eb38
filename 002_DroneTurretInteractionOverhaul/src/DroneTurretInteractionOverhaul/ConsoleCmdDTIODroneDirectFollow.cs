/*
 * Adds a console command that turns the direct-follow debug mode of DTIODroneDirectFollowRuntime
 * on or off or reports its status, and a Harmony prefix on EntityDrone.followState that lets that
 * runtime take over follow behavior. The command only changes the shared Enabled flag. The prefix
 * asks the runtime on every followState call and skips the game's own follow logic whenever the
 * runtime reports that it handled the drone.
 */
using Audio;
using HarmonyLib;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    public class ConsoleCmdDTIODroneDirectFollow : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "cafdronefollow" };
        }

        public override string getDescription()
        {
            return "Toggle DORTALIX drone direct no-path follow debug mode.";
        }

        public override string getHelp()
        {
            return "Usage: cafdronefollow on|off|status";
        }

        public override void Execute(List<string> _params, CommandSenderInfo _senderInfo)
        {
            // A null or empty argument list falls back to status, and lowercasing lets inputs such
            // as ON or True match the accepted spellings.
            string mode = _params != null && _params.Count > 0 ? _params[0].ToLowerInvariant() : "status";
            if (mode == "on" || mode == "1" || mode == "true")
            {
                DTIODroneDirectFollowRuntime.Enabled = true;
                Output(DTIODroneDirectFollowRuntime.BuildStatusReport());
                return;
            }

            if (mode == "off" || mode == "0" || mode == "false")
            {
                DTIODroneDirectFollowRuntime.Enabled = false;
                // Turning the mode off also calls Clear before building the report, so the printed
                // status comes after that reset.
                DTIODroneDirectFollowRuntime.Clear();
                Output(DTIODroneDirectFollowRuntime.BuildStatusReport());
                return;
            }

            if (mode == "status")
            {
                Output(DTIODroneDirectFollowRuntime.BuildStatusReport());
                return;
            }

            Output("Unknown cafdronefollow argument: " + mode);
            Output(getHelp());
        }
    }

    [HarmonyPatch(typeof(EntityDrone), "followState")]
    public static class Patch_DTIODroneDirectFollow_EntityDrone_FollowState
    {
        static bool Prefix(EntityDrone __instance)
        {
            // Harmony skips the original followState when a prefix returns false, so a true result
            // from TryHandleFollowState replaces the game's follow step for this call.
            return !DTIODroneDirectFollowRuntime.TryHandleFollowState(__instance, "Follow");
        }
    }

}
