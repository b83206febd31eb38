/*
 * Works out which door block a hit or position refers to and answers traversal questions about it:
 * whether it is open, and whether a point lies inside its passage. Every query first goes through
 * TryResolveDoorBlock, which redirects a multiblock child to its parent and then decides whether
 * the result counts as a door. TryGetCompositeDoor narrows that to tile-entity doors with a door
 * feature. IsDoorOpen reads door state, and the two hit resolvers sample around a hit point until
 * a door resolves.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    /// <summary>
    /// Immutable record of one door met along a segment: its resolved position, block value, door
    /// feature and distance along that segment.
    /// </summary>
    internal struct DTIODoorTraversalHandle
    {
        internal readonly Vector3i Position;
        internal readonly BlockValue BlockValue;
        internal readonly TEFeatureDoor DoorFeature;
        internal readonly float DistanceAlongSegment;

        internal DTIODoorTraversalHandle(Vector3i position, BlockValue blockValue, TEFeatureDoor doorFeature, float distanceAlongSegment)
        {
            Position = position;
            BlockValue = blockValue;
            DoorFeature = doorFeature;
            DistanceAlongSegment = distanceAlongSegment;
        }
    }

    internal static class DTIODoorTraversalAuthority
    {
        /// <summary>
        /// The out values start as the inputs, so callers get them even on false. A door is either
        /// a composite tile entity with a TEFeatureDoor or a block tagged as a window door or door.
        /// </summary>
        internal static bool TryResolveDoorBlock(World world, Vector3i blockPosition, BlockValue blockValue, out Vector3i resolvedPosition, out BlockValue resolvedValue)
        {
            resolvedPosition = blockPosition;
            resolvedValue = blockValue;
            if (world == null)
                return false;

            var block = resolvedValue.Block;
            if (block != null && block.isMultiBlock && resolvedValue.ischild)
            {
                // The parent position is computed from the child's position and value, and the
                // parent's value is then read from the world so that later checks see the parent
                // block.
                resolvedPosition = block.multiBlockPos.GetParentPos(blockPosition, blockValue);
                resolvedValue = world.GetBlock(resolvedPosition);
                block = resolvedValue.Block;
            }

            // The composite door-feature check runs first. The tag check below covers doors that
            // are not composite tile entities.
            if (block is BlockCompositeTileEntity composite
                && composite.TryGetTileEntity(resolvedPosition, resolvedValue, out var tileEntity)
                && tileEntity != null
                && tileEntity.TryGetSelfOrFeature<TEFeatureDoor>(out var doorFeature)
                && doorFeature != null)
                return true;

            if (block == null)
                return false;

            return block.HasTag(BlockTags.WindowDoor) || block.HasTag(BlockTags.DoorTag);
        }

        /// <summary>
        /// Tag-only doors pass TryResolveDoorBlock but return false here, with null tile entity and
        /// feature, though the resolved position and value are still set.
        /// </summary>
        internal static bool TryGetCompositeDoor(World world, Vector3i blockPosition, BlockValue blockValue, out Vector3i resolvedPosition, out BlockValue resolvedValue, out TileEntityComposite tileEntity, out TEFeatureDoor doorFeature)
        {
            tileEntity = null;
            doorFeature = null;
            if (!TryResolveDoorBlock(world, blockPosition, blockValue, out resolvedPosition, out resolvedValue))
                return false;

            if (!(resolvedValue.Block is BlockCompositeTileEntity composite)
                || !composite.TryGetTileEntity(resolvedPosition, resolvedValue, out tileEntity)
                || tileEntity == null
                || !tileEntity.TryGetSelfOrFeature<TEFeatureDoor>(out doorFeature)
                || doorFeature == null)
                return false;

            return true;
        }

        internal static bool IsDoorOpen(World world, Vector3i blockPosition, BlockValue blockValue)
        {
            if (!TryResolveDoorBlock(world, blockPosition, blockValue, out var resolvedPosition, out var resolvedValue))
                return false;

            // Powered doors keep their open state in the block's meta bits, so they are checked
            // before the composite path. Tag-only doors that are neither powered nor composite
            // report closed.
            if (resolvedValue.Block is BlockPoweredDoor)
                return BlockPoweredDoor.IsDoorOpen(resolvedValue.meta);

            return TryGetCompositeDoor(world, resolvedPosition, resolvedValue, out resolvedPosition, out resolvedValue, out _, out var doorFeature)
                && doorFeature.IsOpen();
        }

        internal static bool TryResolveDoorAtHit(World world, Vector3 hitWorld, Vector3 direction, out Vector3i blockPosition, out BlockValue blockValue)
        {
            blockPosition = Vector3i.zero;
            blockValue = BlockValue.Air;
            if (world == null)
                return false;

            // A direction with squared length up to 0.001 is replaced by forward rather than
            // normalized.
            var normalizedDirection = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            // Samples five points along the direction at offsets -0.36, -0.18, 0, 0.18 and 0.36
            // from the hit. The first one that resolves wins, so points behind the hit take
            // priority.
            for (var i = -2; i <= 2; i++)
            {
                var sample = World.worldToBlockPos(hitWorld + (normalizedDirection * (i * 0.18f)));
                var sampledBlock = world.GetBlock(sample);
                if (TryResolveDoorBlock(world, sample, sampledBlock, out var resolvedPosition, out var resolvedValue))
                {
                    blockPosition = resolvedPosition;
                    blockValue = resolvedValue;
                    return true;
                }
            }

            // Falls back to the 3x3x3 block neighbourhood of the hit block, scanning y outermost
            // so lower layers are tried first.
            var origin = World.worldToBlockPos(hitWorld);
            for (var dy = -1; dy <= 1; dy++)
            {
                for (var dz = -1; dz <= 1; dz++)
                {
                    for (var dx = -1; dx <= 1; dx++)
                    {
                        var sample = origin + new Vector3i(dx, dy, dz);
                        var sampledBlock = world.GetBlock(sample);
                        if (TryResolveDoorBlock(world, sample, sampledBlock, out var resolvedPosition, out var resolvedValue))
                        {
                            blockPosition = resolvedPosition;
                            blockValue = resolvedValue;
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        internal static bool TryResolveDoorFromColliderHit(World world, Collider collider, Vector3 direction, Vector3 hitWorld, out Vector3i blockPosition, out BlockValue blockValue)
        {
            blockPosition = Vector3i.zero;
            blockValue = BlockValue.Air;
            if (world == null)
                return false;

            // Colliders tagged T_Block belong to block models and are mapped back to their master
            // block. If that fails or the block is not a door, position sampling is used instead.
            if (collider != null && collider.CompareTag("T_Block"))
            {
                var hitInfo = new WorldRayHitInfo();
                if (GameUtils.FindMasterBlockForEntityModelBlock(world, direction, collider.tag, hitWorld, collider.transform, hitInfo))
                {
                    var hitPosition = hitInfo.hit.blockPos;
                    var hitValue = world.GetBlock(hitPosition);
                    if (TryResolveDoorBlock(world, hitPosition, hitValue, out blockPosition, out blockValue))
                        return true;
                }
            }

            return TryResolveDoorAtHit(world, hitWorld, direction, out blockPosition, out blockValue);
        }

        internal static bool IsPointWithinDoorPassage(World world, Vector3i doorPosition, Vector3 pointWorld, float padding)
        {
            // A null world passes Air, but TryResolveDoorBlock rejects a null world anyway.
            if (!TryResolveDoorBlock(world, doorPosition, world != null ? world.GetBlock(doorPosition) : BlockValue.Air, out var resolvedPosition, out var resolvedValue))
                return false;

            // The shared list is cleared before each fill so that only this door's boxes are
            // tested.
            PassageBounds.Clear();
            resolvedValue.Block.GetCollisionAABB(resolvedValue, resolvedPosition.x, resolvedPosition.y, resolvedPosition.z, 0f, PassageBounds);

            // Comparing squared distances avoids a square root. With zero padding, the point must
            // lie inside or on a box.
            var padSqr = padding * padding;
            for (var i = 0; i < PassageBounds.Count; i++)
            {
                if (PassageBounds[i].SqrDistance(pointWorld) <= padSqr)
                    return true;
            }

            // Fallback box around the block centre: ±(0.75+padding) horizontally, ±(1.5+padding)
            // vertically. With padding 0.25, an offset of (1.0, 1.6, 0) is inside because 1.0 ≤
            // 1.0 and 1.6 ≤ 1.75.
            var blockCenter = resolvedPosition.ToVector3() + (Vector3.one * 0.5f);
            var delta = pointWorld - blockCenter;
            var absoluteOffset = new Vector3(Mathf.Abs(delta.x), Mathf.Abs(delta.y), Mathf.Abs(delta.z));
            return absoluteOffset.x <= 0.75f + padding && absoluteOffset.z <= 0.75f + padding && absoluteOffset.y <= 1.5f + padding;
        }

        /// <summary>
        /// Scratch list reused across calls and refilled on each one, with room for four bounds.
        /// </summary>
        private static readonly List<UnityEngine.Bounds> PassageBounds = new List<UnityEngine.Bounds>(4);
    }
}
