/*
 * Classifies what a combat ray hit; zero, the default, is Invalid.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIOCombatRayHitKind : byte
    {
        Invalid = 0,
        CanonicalEntity = 1,
        EntityProxy,
        StructuralBlock,
        UnknownCollider
    }
}
