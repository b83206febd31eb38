/*
 * Weapon capabilities as long-backed bit flags, one bit each from 0 to 7, combined with OR; None
 * means no capability.
 */
namespace DroneTurretInteractionOverhaul
{
    [System.Flags]
    public enum DTIODroneWeaponCapabilitiesV1 : long
    {
        None = 0,
        TargetingProfile = 1L << 0,
        OneShot = 1L << 1,
        ContinuousSession = 1L << 2,
        HitscanDelivery = 1L << 3,
        ProjectileDelivery = 1L << 4,
        BeamDelivery = 1L << 5,
        ExactAmmoCost = 1L << 6,
        PresentationProfile = 1L << 7
    }
}
