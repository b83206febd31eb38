/*
 * Panel capabilities as ushort bit flags, one bit per feature from bit 0 to bit 10, combined with
 * bitwise OR; None means no capability.
 */
using System;

namespace DroneTurretInteractionOverhaul
{
    [Flags]
    public enum DTIODronePanelCapability : ushort
    {
        None = 0,
        CombatPolicy = 1 << 0,
        Repair = 1 << 1,
        Reload = 1 << 2,
        BackpackPreview = 1 << 3,
        BackpackMutation = 1 << 4,
        AutoLoot = 1 << 5,
        Recall = 1 << 6,
        Take = 1 << 7,
        Rename = 1 << 8,
        Modules = 1 << 9,
        EmergencyRecovery = 1 << 10
    }
}
