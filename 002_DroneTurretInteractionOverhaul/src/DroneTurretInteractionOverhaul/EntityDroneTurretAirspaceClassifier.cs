/*
 * Defines immutable value records for an airspace cell sample, a door portal and a block's
 * collision semantics, plus a classifier that turns a BlockValue into such semantics. The
 * classifier caches its result per block type id, so repeated lookups for a type skip reading the
 * Block definition; air never enters the cache.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DroneTurretInteractionOverhaul
{
    internal struct DTIOAirspaceCellSample
    {
        internal readonly Vector3i Position;
        internal readonly DTIOAirspaceCellState State;
        internal readonly DTIOAirspaceCellFlags Flags;
        internal readonly DTIOAirspaceBoundaryKind BoundaryKind;
        internal readonly DTIOAirspacePortalBuildDescriptor Portal;
        internal readonly string Diagnostics;

        internal DTIOAirspaceCellSample(
            Vector3i position,
            DTIOAirspaceCellState state,
            DTIOAirspaceCellFlags flags,
            DTIOAirspaceBoundaryKind boundaryKind,
            DTIOAirspacePortalBuildDescriptor portal,
            string diagnostics)
        {
            Position = position;
            State = state;
            Flags = flags;
            BoundaryKind = boundaryKind;
            Portal = portal;
            // A null diagnostic is stored as empty; a default-initialised struct still holds null,
            // because no constructor runs for it.
            Diagnostics = diagnostics ?? string.Empty;
        }
    }

    internal struct DTIOAirspacePortalBuildDescriptor
    {
        internal readonly bool IsValid;
        internal readonly Vector3i DoorPosition;
        internal readonly Vector3i TraversalCell;
        internal readonly Vector3i SideA;
        internal readonly Vector3i SideB;
        internal readonly Vector3 TraversalPoint;
        internal readonly string BlockName;
        internal readonly bool IsPoweredDoor;
        internal readonly bool HasCompositeCapability;
        internal readonly bool IsOpen;

        internal DTIOAirspacePortalBuildDescriptor(
            bool isValid,
            Vector3i doorPosition,
            Vector3i traversalCell,
            Vector3i sideA,
            Vector3i sideB,
            Vector3 traversalPoint,
            string blockName,
            bool isPoweredDoor,
            bool hasCompositeCapability,
            bool isOpen)
        {
            IsValid = isValid;
            DoorPosition = doorPosition;
            TraversalCell = traversalCell;
            SideA = sideA;
            SideB = sideB;
            TraversalPoint = traversalPoint;
            // As with the other records here, null text becomes empty when built through the
            // constructor.
            BlockName = blockName ?? string.Empty;
            IsPoweredDoor = isPoweredDoor;
            HasCompositeCapability = hasCompositeCapability;
            IsOpen = isOpen;
        }
    }

    internal struct DTIOBlockSemantic
    {
        internal readonly bool IsAir;
        internal readonly bool BlocksMovement;
        internal readonly bool BlocksSight;
        internal readonly bool BlocksBullets;
        internal readonly bool IsSolidSpace;
        internal readonly bool IsGlass;
        internal readonly bool IsPartial;
        internal readonly string BlockName;

        internal DTIOBlockSemantic(
            bool isAir,
            bool blocksMovement,
            bool blocksSight,
            bool blocksBullets,
            bool isSolidSpace,
            bool isGlass,
            bool isPartial,
            string blockName)
        {
            IsAir = isAir;
            BlocksMovement = blocksMovement;
            BlocksSight = blocksSight;
            BlocksBullets = blocksBullets;
            IsSolidSpace = isSolidSpace;
            IsGlass = isGlass;
            IsPartial = isPartial;
            BlockName = blockName ?? string.Empty;
        }
    }

    internal sealed class DTIOBlockSemanticClassifier
    {
        /// <summary>
        /// Keyed by block type id alone, so every BlockValue of one type, whatever its other data,
        /// gets the semantic first computed for that type.
        /// </summary>
        private readonly Dictionary<int, DTIOBlockSemantic> cache = new Dictionary<int, DTIOBlockSemantic>();

        internal DTIOBlockSemantic Classify(BlockValue value)
        {
            // Air, or a value whose Block is null, yields the fixed air semantic and is never
            // cached.
            if (value.isair || value.Block == null)
            {
                return new DTIOBlockSemantic(true, false, false, false, false, false, false, "air");
            }

            int type = value.type;
            DTIOBlockSemantic cached;
            if (cache.TryGetValue(type, out cached))
            {
                return cached;
            }

            Block block = value.Block;
            string blockName = block.GetBlockName() ?? string.Empty;
            string materialCategory = block.blockMaterial == null
                ? string.Empty
                : block.blockMaterial.SurfaceCategory ?? string.Empty;
            // A block counts as glass if its material surface category equals glass or its name
            // contains glass anywhere, both case-insensitive, so glass as part of a longer word in
            // the name still matches.
            bool isGlass = string.Equals(materialCategory, "glass", StringComparison.OrdinalIgnoreCase)
                || blockName.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isSolidSpace = block.shape != null && block.shape.IsSolidSpace;
            // IsPartial marks blocks that collide with movement but whose shape is not solid
            // space; a block with no shape counts as not solid space, so a colliding block without
            // a shape is partial.
            cached = new DTIOBlockSemantic(
                false,
                block.IsCollideMovement,
                block.IsCollideSight,
                block.IsCollideBullets,
                isSolidSpace,
                isGlass,
                block.IsCollideMovement && !isSolidSpace,
                blockName);
            cache[type] = cached;
            return cached;
        }

        /// <summary>
        /// After Clear, the next Classify for each type recomputes from the Block definition.
        /// </summary>
        internal void Clear()
        {
            cache.Clear();
        }
    }
}
