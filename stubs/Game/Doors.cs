// Stand-in for 7 Days to Die: doors (the composite door feature and powered doors), block tags, multi-block parents and block collision boxes.
using System;
using System.Collections.Generic;
using UnityEngine;

[Flags]
public enum BlockTags
{
    DoorTag = 1 << 0,
    WindowDoor = 1 << 1,
    Door = 1 << 2,
    DoorRotated = 1 << 3,
    Door_Locked = 1 << 4,
    Container = 1 << 5,
    Field = 1 << 6
}

// Bit 0 of a door block's meta says whether it is open.
public partial class TEFeatureDoor : TEFeatureAbs
{
    public TEFeatureDoor(TileEntityComposite _parent, DynamicProperties _props) : base(_parent)
    {
    }

    public bool IsOpen()
    {
        return BlockPoweredDoor.IsDoorOpen(Parent.blockValue.meta);
    }
}

public partial class BlockPoweredDoor : Block
{
    public static bool IsDoorOpen(byte _metadata)
    {
        return (_metadata & 1) != 0;
    }
}

// The cells of a multi-block; a child cell stores the offset to its parent.
public partial class MultiBlockArray
{
    public Vector3i GetParentPos(Vector3i _childPos, BlockValue _blockValue)
    {
        return _childPos + _blockValue.parent;
    }
}

public partial struct BlockValue
{
    public bool ischild => parent != Vector3i.zero;
}

public partial class Block
{
    private MultiBlockArray multiBlockArray;

    // Set for a block with a MultiBlockDim property; null for a single-cell block.
    public MultiBlockArray multiBlockPos
    {
        get
        {
            if (multiBlockArray == null && Properties.GetString("MultiBlockDim").Length > 0)
            {
                multiBlockArray = new MultiBlockArray();
            }
            return multiBlockArray;
        }
    }

    public bool isMultiBlock => multiBlockPos != null;

    // The tags are the comma-separated BlockTags names of the BlockTag property.
    public bool HasTag(BlockTags _tag)
    {
        foreach (string name in Properties.GetString("BlockTag").Split(','))
        {
            if (Enum.TryParse(name.Trim(), true, out BlockTags tag) && (tag & _tag) != 0)
            {
                return true;
            }
        }
        return false;
    }

    // A block fills its whole cell; air has no collision box.
    public virtual void GetCollisionAABB(BlockValue _blockValue, int _x, int _y, int _z, float _distortedAddY, List<Bounds> _result)
    {
        if (_blockValue.isair)
        {
            return;
        }
        _result.Add(new Bounds(new Vector3(_x + 0.5f, _y + 0.5f + _distortedAddY, _z + 0.5f), Vector3.one));
    }
}

public partial class BlockCompositeTileEntity
{
    public bool TryGetTileEntity(Vector3i _blockPos, BlockValue _blockValue, out TileEntityComposite _te)
    {
        _te = GameManager.Instance.World.GetTileEntity(_blockPos) as TileEntityComposite;
        return _te != null;
    }
}

public static partial class TileEntityExtensions
{
    // The tile entity itself when it is a T, else its feature of type T.
    public static bool TryGetSelfOrFeature<T>(this TileEntity _te, out T _typedTe) where T : class
    {
        _typedTe = _te as T ?? (_te as TileEntityComposite)?.GetFeature<T>();
        return _typedTe != null;
    }
}
