/*
 * Holds public POI loot decisions, terminal sleeping actions, an exploration evidence record tied
 * to a sleeper volume, and a turret ammo snapshot. Also declares an internal check for whether a
 * drone may open a locked container for its owner.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIOPoiLootDecision : byte
    {
        Allowed = 0,
        Blocked = 1
    }

    public enum DTIOTerminalSleepingAction : byte
    {
        PendingCombat = 0,
        Yield = 1,
        LoadedSleeperRaid = 2
    }

    public struct DTIOPoiExplorationEvidence
    {
        public string Reason;
        public SleeperVolume Volume;
        public bool PlayerVisited;
        public bool IsPriority;
        public bool WasCleared;
    }

    public struct DTIOTurretAmmoSnapshot
    {
        public int Ammo;
        public int Capacity;
        public int StoredAmmo;
        public bool Reloading;
        public float ReloadProgress;
        public float ReloadDuration;
        public bool NetworkAuthoritative;
    }

    internal interface IDTIOLockedContainerCapabilityProvider
    {
        bool CanOpenLockedContainer(EntityDrone drone, EntityPlayer owner, ITileEntityLootable container);
    }
}
