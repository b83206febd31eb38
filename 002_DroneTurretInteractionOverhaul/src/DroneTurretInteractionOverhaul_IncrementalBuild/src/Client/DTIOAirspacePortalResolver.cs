using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal sealed class DTIOAirspacePortalResolver : IDTIOPortalCapabilityResolver
    {
        private static readonly List<Bounds> BoundsBuffer = new List<Bounds>(8);

        public bool TryDescribePortal(World world, Vector3i traversalCell, BlockValue blockValue, out DTIOAirspacePortalBuildDescriptor descriptor)
        {
            descriptor = new DTIOAirspacePortalBuildDescriptor();
            if (world == null || blockValue.isair || blockValue.Block == null)
            {
                return false;
            }

            Vector3i doorCell;
            BlockValue doorBlock;
            if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(world, traversalCell, blockValue, out doorCell, out doorBlock) || doorBlock.Block == null)
            {
                return false;
            }

            BoundsBuffer.Clear();
            doorBlock.Block.GetCollisionAABB(doorBlock, doorCell.x, doorCell.y, doorCell.z, 0.0f, BoundsBuffer);
            Bounds bounds = new Bounds(doorCell.ToVector3() + Vector3.one * 0.5f, Vector3.one);
            if (BoundsBuffer.Count > 0)
            {
                bounds = BoundsBuffer[0];
                for (int index = 1; index < BoundsBuffer.Count; index++)
                {
                    bounds.Encapsulate(BoundsBuffer[index]);
                }
            }

            Vector3i sideAxis = bounds.size.x <= bounds.size.z ? new Vector3i(1, 0, 0) : new Vector3i(0, 0, 1);
            Vector3i center = World.worldToBlockPos(bounds.center);
            Vector3i firstSide = center - sideAxis;
            Vector3i secondSide = center + sideAxis;
            TileEntityComposite composite;
            TEFeatureDoor feature;
            bool stable = DTIODoorTraversalAuthority.TryGetCompositeDoor(world, doorCell, doorBlock, out doorCell, out doorBlock, out composite, out feature);
            bool open = DTIODoorTraversalAuthority.IsDoorOpen(world, doorCell, doorBlock);
            descriptor = new DTIOAirspacePortalBuildDescriptor(true, doorCell, traversalCell, firstSide, secondSide, bounds.center, doorBlock.Block.GetBlockName(), doorBlock.Block is BlockPoweredDoor, stable, open);
            return true;
        }
    }
}
