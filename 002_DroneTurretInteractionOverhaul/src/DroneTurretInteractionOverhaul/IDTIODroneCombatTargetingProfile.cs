/*
 * A profile that gives a drone weapon's acquisition range and says whether it may acquire a
 * target.
 */
namespace DroneTurretInteractionOverhaul
{
    public interface IDTIODroneCombatTargetingProfile
    {
        float GetTargetAcquisitionRange(EntityDrone drone, DroneWeapons.Weapon weapon);
        bool CanAcquireTarget(EntityDrone drone, DroneWeapons.Weapon weapon, EntityAlive target);
    }
}
