/*
 * Visual states a drone can show, numbered implicitly from Loaded at 0.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIODroneVisualState
    {
        Loaded,
        Scavenging,
        Attacking,
        NoPower,
        Critical,
        Unloaded
    }
}
