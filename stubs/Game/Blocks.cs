// Stand-in for 7 Days to Die: block definitions (read from Config/blocks.xml), block values and activation commands.
using System;
using System.Collections.Generic;

public partial class DynamicProperties
{
    public readonly Dictionary<string, string> Values = new Dictionary<string, string>();
    public readonly Dictionary<string, DynamicProperties> Classes = new Dictionary<string, DynamicProperties>();

    public string GetString(string _name)
    {
        return Values.TryGetValue(_name, out string v) ? v : string.Empty;
    }
}

public partial class SItemNameCount
{
    public string ItemName;
    public int Count;
}

public partial class BlockShape
{
    public bool isTerrain;

    public bool IsTerrain()
    {
        return isTerrain;
    }
}

public partial struct BlockActivationCommand
{
    public string text;
    public string icon;
    public bool enabled;

    public BlockActivationCommand(string _text, string _icon, bool _enabled)
    {
        text = _text;
        icon = _icon;
        enabled = _enabled;
    }
}

public partial struct BlockValue
{
    public static readonly BlockValue Air = new BlockValue(0);

    public int type;
    public int damage;
    public byte meta;

    // One of the 24 rotations of a block (0..23), a quarter turn about the vertical axis per step for the first four.
    public byte rotation;

    // Offset from a child cell of a multi-block to its parent cell; zero for the parent and for single blocks.
    public Vector3i parent;

    public BlockValue(int _type)
    {
        type = _type;
        damage = 0;
    }

    public bool isair => type == 0;

    public Block Block => type >= 0 && type < Block.list.Count ? Block.list[type] : null;
}

// The position of a block as the damage call sees it.
public partial struct BlockValueRef
{
    public Vector3i pos;

    public static implicit operator BlockValueRef(Vector3i _pos) => new BlockValueRef { pos = _pos };
    public static explicit operator Vector3i(BlockValueRef _ref) => _ref.pos;
}

public partial class Block
{
    public static readonly BlockList list = new BlockList();
    public static readonly Dictionary<string, Block> nameToBlock = new Dictionary<string, Block>(StringComparer.OrdinalIgnoreCase);

    public int blockID;
    public string blockName;
    public DynamicProperties Properties = new DynamicProperties();
    public List<SItemNameCount> RepairItems;
    public List<SItemNameCount> RepairItemsMeshDamage;
    public int MaxDamage = 100;
    public int MaxDamagePlusDowngrades = 100;
    public float ResourceScale = 1f;
    public BlockShape shape = new BlockShape();
    public bool CanPickup;

    public static Block GetBlockByName(string _name)
    {
        return _name != null && nameToBlock.TryGetValue(_name, out Block b) ? b : null;
    }

    public static BlockValue GetBlockValue(string _name)
    {
        Block b = GetBlockByName(_name);
        return b == null ? BlockValue.Air : new BlockValue(b.blockID);
    }

    public string GetBlockName()
    {
        return blockName;
    }

    public virtual void Init()
    {
        CanPickup = Properties.GetString("CanPickup") == "true";
        if (int.TryParse(Properties.GetString("MaxDamage"), out int maxDamage))
        {
            MaxDamage = maxDamage;
            MaxDamagePlusDowngrades = maxDamage;
        }
        shape.isTerrain = Properties.GetString("Shape") == "Terrain";
        if (Properties.Classes.TryGetValue("RepairItems", out DynamicProperties repair))
        {
            RepairItems = new List<SItemNameCount>();
            foreach (var kv in repair.Values)
            {
                RepairItems.Add(new SItemNameCount { ItemName = kv.Key, Count = int.Parse(kv.Value) });
            }
        }
    }

    public virtual void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
    }

    public virtual void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
    }

    // Damages the stored block; a negative amount restores it. Returns the block's new damage.
    public virtual int DamageBlock(WorldBase _world, BlockValueRef _blockValueRef, BlockValue _blockValue, int _damagePoints)
    {
        Vector3i pos = (Vector3i)_blockValueRef;
        BlockValue bv = _world.GetBlock(pos);
        // In this stub the damage just stops at MaxDamage and the block stays in place, while in
        // the game a block whose damage reaches its maximum is downgraded or destroyed.
        bv.damage = Math.Clamp(bv.damage + _damagePoints, 0, MaxDamage);
        _world.SetBlockRPC(pos, bv);
        return bv.damage;
    }

    public virtual BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        // The base block in this stub never offers any activation command; only
        // BlockCompositeTileEntity overrides it here.
        return new BlockActivationCommand[0];
    }

    public virtual bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        return false;
    }
}

public partial class BlockCompositeTileEntity : Block
{
    private static readonly BlockActivationCommand[] cmds =
    {
        new BlockActivationCommand("open", "search", true)
    };

    public override void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        base.OnBlockAdded(_world, _chunk, _blockPos, _blockValue);
        var te = new TileEntityComposite(_chunk, _blockPos, _blockValue);
        if (Properties.Classes.TryGetValue("CompositeFeatures", out DynamicProperties features))
        {
            foreach (string featureName in features.Classes.Keys)
            {
                Type type = Type.GetType(featureName);
                if (type != null)
                {
                    te.AddFeature((TEFeatureAbs)Activator.CreateInstance(type, te, features.Classes[featureName]));
                }
            }
        }
        _chunk.AddTileEntity(te);
    }

    public override void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        base.OnBlockRemoved(_world, _chunk, _blockPos, _blockValue);
        _chunk.RemoveTileEntityAt(World.toBlock(_blockPos));
    }

    public override BlockActivationCommand[] GetBlockActivationCommands(WorldBase _world, BlockValue _blockValue, Vector3i _blockPos, EntityAlive _entityFocusing)
    {
        return (BlockActivationCommand[])cmds.Clone();
    }

    // The block hands its activation command to its tile entity's features.
    public override bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        return _commandName == "open" && _world.GetTileEntity(_blockPos) is TileEntityComposite te && te.OnBlockActivated(_commandName, _world, _blockPos, _blockValue, _player);
    }
}
