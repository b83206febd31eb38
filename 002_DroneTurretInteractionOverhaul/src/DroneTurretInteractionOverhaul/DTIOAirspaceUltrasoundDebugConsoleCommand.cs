/*
 * Console command, reachable under two names, that switches the airspace ultrasound debug observer
 * on or off or reports its state. It prints the status report after every recognised argument, so
 * the new state is confirmed at once.
 */
using System;
using System.Collections.Generic;

namespace DroneTurretInteractionOverhaul
{
    public sealed class ConsoleCmdDTIOAirspaceUltrasound : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new[] { "dtiosonar", "dtioultrasound" };
        }

        public override string getDescription()
        {
            return "Toggle the DTIO AIR/player-region ultrasound observer.";
        }

        public override string getHelp()
        {
            return "Usage: dtiosonar on|off|status";
        }

        public override void Execute(List<string> parameters, CommandSenderInfo senderInfo)
        {
            // A null or empty parameter list means status. The first argument is trimmed and
            // lowercased, so " ON " or "True" also match.
            string action = parameters != null && parameters.Count > 0
                ? (parameters[0] ?? string.Empty).Trim().ToLowerInvariant()
                : "status";
            if (action == "on" || action == "1" || action == "true")
            {
                DTIOAirspaceUltrasoundDebugVisualRuntime.SetEnabled(true);
                Output(DTIOAirspaceUltrasoundDebugVisualRuntime.BuildStatusReport());
                return;
            }
            if (action == "off" || action == "0" || action == "false")
            {
                DTIOAirspaceUltrasoundDebugVisualRuntime.SetEnabled(false);
                Output(DTIOAirspaceUltrasoundDebugVisualRuntime.BuildStatusReport());
                return;
            }
            if (action == "status")
            {
                Output(DTIOAirspaceUltrasoundDebugVisualRuntime.BuildStatusReport());
                return;
            }
            // Any other value, including an empty first argument, is echoed back, followed by the
            // usage text.
            Output("Unknown dtiosonar argument: " + action);
            Output(getHelp());
        }
    }
}
