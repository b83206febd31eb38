/*
 * Weapon registration outcomes, byte-backed from Accepted at 1, so zero matches no named status.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIODroneWeaponRegistrationStatusV1 : byte
    {
        Accepted = 1,
        AlreadyRegistered,
        InvalidRegistration,
        IncompatibleApi,
        IncompatibleCapabilities,
        Conflict,
        RegistryFrozen,
        NotRegistered
    }
}
