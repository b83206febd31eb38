/*
 * Draws the owner view's cells and portals near a probe point into coloured buckets and counts
 * each kind drawn. A cell is bucketed by priority: the portal-transit flag first, then open for a
 * player, then open for a drone only; cells open to neither are skipped and not counted. Cell
 * drawing stops after MaximumRenderedCells counted cells, while portals have no cap.
 */
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    // The ultrasound observer's view of the owner's published airspace: the
    // cells near the probe by who may use them, and each portal by the
    // owner's permission on it.
    internal static partial class DTIOAirspaceUltrasoundDebugVisualRuntime
    {
        private static void DrawSnapshot(
            DTIOAirspaceOwnerView view,
            Vector3 probeWorld,
            out int airOnly,
            out int player,
            out int transit,
            out int portals)
        {
            airOnly = 0;
            player = 0;
            transit = 0;
            portals = 0;
            // All four counts stay 0 when there is no view or snapshot.
            DTIOAirspaceSnapshot snapshot = view != null ? view.Snapshot : null;
            if (snapshot == null)
                return;

            int rendered = 0;
            for (int index = 0; index < snapshot.CellCount && rendered < MaximumRenderedCells; index++)
            {
                DTIOAirspaceCell cell = snapshot.GetCell(index);
                // The distance test uses the drone centre of the cell, with its offset, in world
                // space; Origin is subtracted only when drawing.
                Vector3 center = cell.Position.ToVector3() + Vector3.one * 0.5f + cell.DroneCenterOffset;
                if ((center - probeWorld).sqrMagnitude > CellOverlayRadiusSq)
                    continue;

                BucketKind kind;
                if ((cell.Flags & DTIOAirspaceCellFlags.PlayerPortalTransit) != 0)
                {
                    kind = BucketKind.PlayerPortalTransit;
                    transit++;
                }
                else if (cell.IsOpenForPlayer)
                {
                    kind = BucketKind.PlayerCell;
                    player++;
                }
                else if (cell.IsOpenForDrone)
                {
                    kind = BucketKind.AirOnlyCell;
                    airOnly++;
                }
                else
                {
                    continue;
                }

                Buckets[(int)kind].AddCross(center - Origin.position, 0.08f);
                rendered++;
            }

            for (int portalId = 0; portalId < snapshot.PortalCount; portalId++)
            {
                DTIOAirspacePortalDescriptor portal = snapshot.GetPortal(portalId);
                if (portal == null || (portal.TraversalPoint - probeWorld).sqrMagnitude > CellOverlayRadiusSq)
                    continue;

                DTIOAirspacePortalState state = view.GetPortalState(portalId);
                // Every state other than Open and ConditionalOpen, including UnknownHardBoundary,
                // is drawn as blocked.
                BucketKind kind = state == DTIOAirspacePortalState.Open
                    ? BucketKind.PortalOpen
                    : state == DTIOAirspacePortalState.ConditionalOpen
                        ? BucketKind.PortalConditional
                        : BucketKind.PortalBlocked;
                // A line joins the centres of the two side cells, and a larger cross marks the
                // traversal point.
                Vector3 sideA = portal.SideA.ToVector3() + Vector3.one * 0.5f - Origin.position;
                Vector3 sideB = portal.SideB.ToVector3() + Vector3.one * 0.5f - Origin.position;
                VisualBucket bucket = Buckets[(int)kind];
                bucket.AddLine(sideA, sideB);
                bucket.AddCross(portal.TraversalPoint - Origin.position, 0.22f);
                portals++;
            }
        }
    }
}
