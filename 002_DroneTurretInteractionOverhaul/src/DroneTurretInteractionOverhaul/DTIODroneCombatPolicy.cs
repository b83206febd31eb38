/*
 * Declares drone behavior owners spaced by ten from 10 to 100, and byte-backed combat policies
 * with Unspecified at zero.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIODroneBehaviorOwner
    {
        OrderRecovery = 10,
        Comfort = 20,
        Battery = 30,
        AutoLoot = 40,
        BaseLogistics = 50,
        Combat = 60,
        PlayerInteraction = 70,
        Medical = 80,
        PlayerCommand = 90,
        DamageShutdown = 100
    }

    public enum DTIODroneCombatPolicy : byte
    {
        Unspecified = 0,
        Normal = 1,
        Aggressive = 2,
        Silent = 3
    }
}
