/*
 * Fleet combat readiness, byte-backed: None 0, Pending 1, Ready 2.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIOFleetCombatReadiness : byte
    {
        None = 0,
        Pending = 1,
        Ready = 2
    }
}
