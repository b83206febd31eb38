/*
 * HUD combat states and dialogue tones, both byte-backed with explicit values and None at zero.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIODroneHudCombatState : byte
    {
        None = 0,
        ThreatSearching = 1,
        RouteConfirmed = 2,
        Firing = 3,
        RaidConfirmed = 4
    }

    internal enum DTIODroneHudDialogueTone : byte
    {
        None = 0,
        Info = 1,
        Threat = 2,
        Attack = 3,
        Error = 4,
        Critical = 5
    }
}
