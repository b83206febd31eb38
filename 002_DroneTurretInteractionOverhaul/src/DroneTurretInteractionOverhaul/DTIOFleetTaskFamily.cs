/*
 * Fleet task families numbered 0 to 4, from Companion to Raid.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIOFleetTaskFamily : byte
    {
        Companion = 0,
        Loot = 1,
        Logistics = 2,
        Combat = 3,
        Raid = 4
    }
}
