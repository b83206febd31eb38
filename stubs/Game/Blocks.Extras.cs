// Stand-in for 7 Days to Die: block rotation and packed raw data, block faces, block tags for effects, model and hazard blocks, material damage limits and the block list's length.
using System;
using System.Collections.Generic;
using UnityEngine;

public enum BlockFace
{
    Top,
    Bottom,
    North,
    West,
    South,
    East,
    Middle,
    None
}

public static partial class BlockFaces
{
    public static Vector3 GetNormal(BlockFace _face)
    {
        switch (_face)
        {
            case BlockFace.Top:
                return new Vector3(0f, 1f, 0f);
            case BlockFace.Bottom:
                return new Vector3(0f, -1f, 0f);
            case BlockFace.North:
                return new Vector3(0f, 0f, 1f);
            case BlockFace.South:
                return new Vector3(0f, 0f, -1f);
            case BlockFace.West:
                return new Vector3(-1f, 0f, 0f);
            case BlockFace.East:
                return new Vector3(1f, 0f, 0f);
            default:
                return Vector3.zero;
        }
    }
}

// Texture ids of a block's faces.
public partial struct TextureFullArray
{
    public long[] values;
}

public partial struct BlockValue
{
    // Type, rotation and meta packed as the game saves them: type in bits 0-15, rotation in 16-20, meta in 21-24.
    public uint rawData => (uint)(type & 0xFFFF) | ((uint)(rotation & 31) << 16) | ((uint)(meta & 15) << 21);
}

public partial class BlockShape
{
    public enum MeshPurpose
    {
        World,
        Drop,
        Hold,
        Preview,
        Local
    }

    // The block's rotation as a quaternion: quarter turns about the vertical axis.
    public Quaternion GetRotation(BlockValue _blockValue)
    {
        return Quaternion.Euler(0f, 90f * (_blockValue.rotation & 3), 0f);
    }
}

// A block shown by a model instead of cube faces.
public partial class BlockShapeModelEntity : BlockShape
{
    public string modelName;

    public Transform CloneModel(BlockValue _blockValue, Transform _parent)
    {
        var go = new GameObject(modelName ?? "model");
        go.transform.SetParent(_parent, false);
        go.transform.localRotation = GetRotation(_blockValue);
        return go.transform;
    }
}

public partial class MaterialBlock
{
    // No single hit does more damage than this to a block of the material.
    public float MaxIncomingDamage = float.MaxValue;
}

public partial class Block
{
    public static BlockValue GetBlockValue(string _name, bool _caseInsensitive)
    {
        return GetBlockValue(_name);
    }

    public FastTags<TagGroup.Global> Tags => FastTags<TagGroup.Global>.Parse(Properties.GetString("Tags"));

    public bool HasTileEntity => this is BlockCompositeTileEntity;

    // Grass, plants and other blocks that building replaces.
    public bool CanBlocksReplaceOrGroundCover()
    {
        return Properties.GetString("CanBlocksReplace") == "true" || Properties.GetString("IsGroundCover") == "true";
    }

    public virtual bool IsMovementBlocked(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, BlockFace _face)
    {
        return IsCollideMovement && shape.IsSolidSpace;
    }
}

// Blocks that hurt what touches them (fire, electric fences) while switched on; bit 1 of meta says on.
public partial class BlockHazard : Block
{
    public bool IsHazardOn(WorldBase _world, Vector3i _blockPos, BlockValue _blockValue)
    {
        return (_blockValue.meta & 2) != 0;
    }
}

// The blocks by id; the game keeps them in an array, so the count is also its Length.
public partial class BlockList : List<Block>
{
    public int Length => Count;
}
