/*
 * Default loot verdict; Reject is 0, so the default value rejects.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIOLootDefaultBehavior : byte
    {
        Reject,
        Accept
    }
}
