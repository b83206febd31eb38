/*
 * Parses a console command and routes start, stop, status and mark actions to the static sampling
 * recorder, printing each message it returns. The first parameter picks the action, and all
 * remaining parameters are joined with spaces into one argument, so a multi-word session name or
 * mark label arrives as a single string.
 */
using System.Collections.Generic;

namespace DroneTurretInteractionOverhaul
{
    public sealed class ConsoleCmdDTIOCapture : ConsoleCmdAbstract
    {
        public override string[] getCommands()
        {
            return new string[] { "dtiocapture" };
        }

        public override string getDescription()
        {
            return "Record a server-authoritative DTIO POI sampling session.";
        }

        public override string getHelp()
        {
            return "Usage: dtiocapture start [name] | stop | status | mark <label>";
        }

        public override void Execute(List<string> parameters, CommandSenderInfo senderInfo)
        {
            // With no parameters the action defaults to status; a null first entry becomes an
            // empty string and ends at the unknown-argument output.
            string action = parameters != null && parameters.Count > 0
                ? (parameters[0] ?? string.Empty).Trim().ToLowerInvariant()
                : "status";
            string argument = parameters != null && parameters.Count > 1
                ? string.Join(" ", parameters.GetRange(1, parameters.Count - 1))
                : string.Empty;
            if (action == "start")
            {
                Output(DTIOSamplingRecorderRuntime.Start(argument));
                return;
            }
            if (action == "stop")
            {
                Output(DTIOSamplingRecorderRuntime.Stop("console"));
                return;
            }
            if (action == "status")
            {
                Output(DTIOSamplingRecorderRuntime.BuildStatus());
                return;
            }
            // A mark with no label is not accepted here and falls through to the unknown-argument
            // output followed by the usage text.
            if (action == "mark" && argument.Length > 0)
            {
                DTIOSamplingRecorderRuntime.Mark(argument);
                Output(DTIOSamplingRecorderRuntime.BuildStatus());
                return;
            }
            Output("Unknown dtiocapture argument: " + action);
            Output(getHelp());
        }
    }
}
