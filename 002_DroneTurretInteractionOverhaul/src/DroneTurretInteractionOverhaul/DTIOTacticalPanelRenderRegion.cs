/*
 * Render regions as bit flags for the header, three drone cards, auto-loot and the footer; All ORs
 * these six bits, which gives 63.
 */
using System;

namespace DroneTurretInteractionOverhaul
{
    [Flags]
    public enum DTIOTacticalPanelRenderRegion
    {
        None = 0,
        Header = 1 << 0,
        DroneCard0 = 1 << 1,
        DroneCard1 = 1 << 2,
        DroneCard2 = 1 << 3,
        AutoLoot = 1 << 4,
        Footer = 1 << 5,
        All = Header | DroneCard0 | DroneCard1 | DroneCard2 | AutoLoot | Footer
    }
}
