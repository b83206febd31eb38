/*
 * Defines two movement rules for airspace cells and portals, one for drones and one for players.
 * They differ in which open flag a cell must carry and in their costs. Both reject hazard cells
 * and accept a portal only when it exists and is Open or ConditionalOpen. Both write a cost even
 * when the move is refused.
 */
using System;

namespace DroneTurretInteractionOverhaul
{
    internal sealed class DTIODroneMovementProfile : IDTIOAirspaceMovementProfile
    {
        public DTIOAirspaceMovementProfileKind Kind
        {
            get { return DTIOAirspaceMovementProfileKind.Drone; }
        }

        public bool IsCellLegal(DTIOAirspaceCell cell)
        {
            return cell.IsOpenForDrone &&
                (cell.Flags & DTIOAirspaceCellFlags.Hazard) == 0;
        }

        public bool IsOpenNeighborLegal(DTIOAirspaceCell from,
            DTIOAirspaceCell to, byte direction, out float cost)
        {
            // Directions numbered 4 and up cost 2.4 instead of 1.
            cost = direction >= 4 ? 2.4f : 1f;
            if (!this.IsCellLegal(from) || !this.IsCellLegal(to))
                return false;

            // A move in one of those directions is refused when neither cell has any of the low
            // four neighbour bits (mask & 15) set.
            if (direction >= 4 &&
                (from.OpenNeighborMask & 15) == 0 &&
                (to.OpenNeighborMask & 15) == 0)
            {
                return false;
            }

            // Touching a Partial cell adds 0.35, so a direction-5 move into one costs 2.75.
            if ((from.Flags & DTIOAirspaceCellFlags.Partial) != 0 ||
                (to.Flags & DTIOAirspaceCellFlags.Partial) != 0)
            {
                cost += 0.35f;
            }
            return true;
        }

        public bool IsPortalLegal(DTIOAirspacePortalDescriptor portal,
            DTIOAirspacePortalState portalState, out float cost)
        {
            // Open portals cost 1.1 and ConditionalOpen ones 3.5; other states also get a cost but
            // return false.
            cost = portalState == DTIOAirspacePortalState.Open ? 1.1f : 3.5f;
            return portal != null && (portalState ==
                DTIOAirspacePortalState.Open ||
                portalState == DTIOAirspacePortalState.ConditionalOpen);
        }
    }

    internal sealed class DTIOPlayerMovementProfile : IDTIOAirspaceMovementProfile
    {
        public DTIOAirspaceMovementProfileKind Kind
        {
            get { return DTIOAirspaceMovementProfileKind.Player; }
        }

        public bool IsCellLegal(DTIOAirspaceCell cell)
        {
            return cell.IsOpenForPlayer &&
                (cell.Flags & DTIOAirspaceCellFlags.Hazard) == 0;
        }

        public bool IsOpenNeighborLegal(DTIOAirspaceCell from,
            DTIOAirspaceCell to, byte direction, out float cost)
        {
            // Players pay 2.8 for directions 4 and up, with no low-bit rule and no Partial
            // surcharge.
            cost = direction >= 4 ? 2.8f : 1f;
            return this.IsCellLegal(from) && this.IsCellLegal(to);
        }

        public bool IsPortalLegal(DTIOAirspacePortalDescriptor portal,
            DTIOAirspacePortalState portalState, out float cost)
        {
            // ConditionalOpen portals cost players 4 rather than the drone's 3.5.
            cost = portalState == DTIOAirspacePortalState.Open ? 1.1f : 4f;
            return portal != null && (portalState ==
                DTIOAirspacePortalState.Open ||
                portalState == DTIOAirspacePortalState.ConditionalOpen);
        }
    }
}
