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
    }
}
