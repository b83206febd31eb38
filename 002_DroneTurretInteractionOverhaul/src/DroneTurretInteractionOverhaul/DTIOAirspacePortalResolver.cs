/*
 * Turns a door block met while mapping airspace into a portal snapshot, and later decides whether
 * that portal lets the owner through. TryDescribePortal resolves the real door cell, merges its
 * collision boxes, picks the two cells on either side of the door's thin axis, and records the
 * name, powered, stable and open flags. ResolveOwnerAccess re-reads the world against a stored
 * portal descriptor. It ranks the portal as Open, ConditionalOpen, Blocked or UnknownHardBoundary.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal sealed class DTIOAirspacePortalResolver : IDTIOPortalCapabilityResolver
    {
        /// <summary>
        /// Radius handed to the player navigation provider built in ResolveOwnerAccess.
        /// </summary>
        private const float OwnerAccessRadius = 20f;
        /// <summary>
        /// Static scratch list shared by every call and cleared before each fill, so its contents
        /// are only valid until the next GetCollisionAABB call.
        /// </summary>
        private static readonly List<Bounds> BoundsBuffer = new List<Bounds>(8);

        public bool TryDescribePortal(World world, Vector3i traversalCell, BlockValue blockValue, out DTIOAirspacePortalBuildDescriptor descriptor)
        {
            // Assigned first so the out parameter holds an empty descriptor on every false return.
            descriptor = new DTIOAirspacePortalBuildDescriptor();
            if (world == null || blockValue.isair || blockValue.Block == null)
            {
                return false;
            }

            Vector3i doorCell;
            BlockValue doorBlock;
            // The traversal cell need not be the door's own cell; the resolver returns the actual
            // door cell and block, and everything below uses those.
            if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(world, traversalCell, blockValue, out doorCell, out doorBlock) || doorBlock.Block == null)
            {
                return false;
            }

            BoundsBuffer.Clear();
            doorBlock.Block.GetCollisionAABB(doorBlock, doorCell.x, doorCell.y, doorCell.z, 0.0f, BoundsBuffer);
            // Fallback is a unit cube centred on the door cell, used when the block reports no
            // collision boxes.
            Bounds bounds = new Bounds(doorCell.ToVector3() + Vector3.one * 0.5f, Vector3.one);
            if (BoundsBuffer.Count > 0)
            {
                // Merges all boxes into one, so a door with several parts is treated as a single
                // box.
                bounds = BoundsBuffer[0];
                for (int index = 1; index < BoundsBuffer.Count; index++)
                {
                    bounds.Encapsulate(BoundsBuffer[index]);
                }
            }

            // The side axis is the thinner horizontal one. A door 0.2 deep in x and 1.0 wide in z
            // gives sides at center minus and plus x. A tie also picks x.
            Vector3i sideAxis = bounds.size.x <= bounds.size.z ? new Vector3i(1, 0, 0) : new Vector3i(0, 0, 1);
            Vector3i center = World.worldToBlockPos(bounds.center);
            Vector3i firstSide = center - sideAxis;
            Vector3i secondSide = center + sideAxis;
            TileEntityComposite composite;
            TEFeatureDoor feature;
            // The out arguments can replace doorCell and doorBlock, so the open check and the
            // descriptor both use what this call returns. Its result is stored only as the stable
            // flag and does not stop the method.
            bool stable = DTIODoorTraversalAuthority.TryGetCompositeDoor(world, doorCell, doorBlock, out doorCell, out doorBlock, out composite, out feature);
            bool open = DTIODoorTraversalAuthority.IsDoorOpen(world, doorCell, doorBlock);
            descriptor = new DTIOAirspacePortalBuildDescriptor(true, doorCell, traversalCell, firstSide, secondSide, bounds.center, doorBlock.Block.GetBlockName(), doorBlock.Block is BlockPoweredDoor, stable, open);
            return true;
        }

        public DTIOAirspacePortalState ResolveOwnerAccess(World world, EntityPlayer owner, DTIOAirspacePortalDescriptor descriptor, out string diagnostics)
        {
            if (world == null || owner == null || descriptor == null)
            {
                diagnostics = "unresolved world=" + (world != null) + " owner=" + (owner != null) + " portal=" + (descriptor != null);
                return DTIOAirspacePortalState.UnknownHardBoundary;
            }

            string portal = "portal=" + descriptor.PortalId + " door=" + descriptor.DoorPosition;
            // A door cell that is now air counts as Open, because nothing is left to block
            // passage.
            BlockValue current = world.GetBlock(descriptor.DoorPosition);
            if (current.isair)
            {
                diagnostics = portal + " door-removed";
                return DTIOAirspacePortalState.Open;
            }

            Vector3i doorPosition;
            BlockValue doorValue;
            if (!DTIODoorTraversalAuthority.TryResolveDoorBlock(world, descriptor.DoorPosition, current, out doorPosition, out doorValue) || doorValue.Block == null)
            {
                diagnostics = portal + " door-unresolved block=" + (current.Block != null ? current.Block.GetBlockName() : "null");
                return DTIOAirspacePortalState.UnknownHardBoundary;
            }

            string blockName = doorValue.Block.GetBlockName();
            // An ordinal name mismatch means a different block now sits where the snapshot was
            // taken, so it is treated as a hard boundary rather than re-evaluated.
            if (!string.Equals(blockName, descriptor.BlockName, System.StringComparison.Ordinal))
            {
                diagnostics = portal + " door-identity-changed snapshot=" + descriptor.BlockName + " current=" + blockName;
                return DTIOAirspacePortalState.UnknownHardBoundary;
            }

            if (DTIODoorTraversalAuthority.IsDoorOpen(world, doorPosition, doorValue))
            {
                diagnostics = portal + " open block=" + blockName;
                return DTIOAirspacePortalState.Open;
            }

            // A closed door is passable only when the owner could open it himself.
            DTIOPlayerNavigationTraversalProvider provider = new DTIOPlayerNavigationTraversalProvider(
                world,
                owner.position - Origin.position,
                Origin.position,
                OwnerAccessRadius,
                DTIOPlayerNavigationCore.ResolveOwnerUserId(owner, world),
                null);
            // Only an owner-authorized closed door yields ConditionalOpen; any other closed door
            // falls through to Blocked.
            if (provider.IsAuthorizedDoorBlock(doorPosition, doorValue))
            {
                diagnostics = portal + " closed-owner-authorized block=" + blockName;
                return DTIOAirspacePortalState.ConditionalOpen;
            }

            diagnostics = portal + " closed-owner-unauthorized block=" + blockName + " powered=" + descriptor.IsPoweredDoor;
            return DTIOAirspacePortalState.Blocked;
        }
    }
}
