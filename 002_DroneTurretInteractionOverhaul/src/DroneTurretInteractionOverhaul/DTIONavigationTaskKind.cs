/*
 * Navigation task kinds with fixed values 0 to 4.
 */
namespace DroneTurretInteractionOverhaul
{
    internal enum DTIONavigationTaskKind : byte
    {
        Combat = 0,
        FixedContainerLoot = 1,
        SleeperRaid = 2,
        FollowOwner = 3,
        RoadRaid = 4
    }
}
