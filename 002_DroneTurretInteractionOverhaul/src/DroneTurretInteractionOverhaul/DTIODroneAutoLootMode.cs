/*
 * Byte-backed auto-loot modes and auto-loot message type tags.
 */
namespace DroneTurretInteractionOverhaul
{
    public enum DTIODroneAutoLootMode : byte
    {
        Conservative = 0,
        Invasive = 1,
        Spoils = 2
    }

    public enum DTIODroneAutoLootMessageType : byte
    {
        /// <summary>
        /// Implicit values count from 0 in order, so inserting a member renumbers every later tag.
        /// </summary>
        RequestState,
        BroadcastState,
        HudMessage,
        LootStatus,
        RequestMode,
        BroadcastMode,
        RequestInteraction,
        BroadcastInteraction,
        BatteryRepair,
        BroadcastInteractionHold,
        RequestOwnerLootInteractionPreLock,
        ProspectorQuestState,
        ProspectorCoins
    }
}
