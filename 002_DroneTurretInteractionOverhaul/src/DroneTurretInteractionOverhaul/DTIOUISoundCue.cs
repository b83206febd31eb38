/*
 * UI sound cues, byte-backed and numbered implicitly from None at 0, so inserting a cue renumbers
 * every cue after it.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIOUISoundCue : byte
    {
        None,
        Click,
        Select,
        ToggleOn,
        ToggleOff,
        PanelOpen,
        PanelClose,
        CommandSent,
        Success,
        Rejected,
        Error,
        AmmoLoad,
        AmmoUnload,
        ModuleInstall,
        ModuleRemove,
        Repair,
        CoreInstall,
        CoreRemove,
        RenameSave,
        RulesApply
    }
}
