// Stand-in for 7 Days to Die: powered tile entities, power sources (generators) with their slots and fuel, and their owners.
using System;
using System.Collections.Generic;

// A block in the power network.
public partial class PowerItem
{
    public ushort BlockID;
    public TileEntityPowered TileEntity;
    public ushort RequiredPower;
}

// A block that makes power from what is installed in its slots.
public partial class PowerSource : PowerItem
{
    public bool IsOn;
    public ushort MaxOutput;
    public ushort MaxPower;
    public ItemStack[] Stacks = ItemStack.CreateArray(0);

    // The slots that hold something (engines, panels, batteries).
    public byte SlotCount
    {
        get
        {
            int n = 0;
            foreach (ItemStack s in Stacks)
            {
                if (s != null && !s.IsEmpty())
                {
                    n++;
                }
            }
            return (byte)n;
        }
    }

    public void SetSlots(ItemStack[] _stacks)
    {
        Stacks = _stacks;
        RefreshPowerStats();
    }

    // Output grows with the filled slots: the block's OutputPerStack property for each.
    protected virtual void RefreshPowerStats()
    {
        Block block = BlockID < Block.list.Count ? Block.list[BlockID] : null;
        int perStack = block != null && int.TryParse(block.Properties.GetString("OutputPerStack"), out int n) ? n : 0;
        MaxOutput = (ushort)Math.Min(ushort.MaxValue, perStack * SlotCount);
        MaxPower = MaxOutput;
    }
}

// A generator that burns fuel.
public partial class PowerGenerator : PowerSource
{
    public ushort CurrentFuel;
}

public partial class TileEntityPowered : TileEntity
{
    protected PowerItem PowerItem;
    private PlatformUserIdentifierAbs ownerID;
    public bool syncNeeded;

    public TileEntityPowered(Chunk _chunk) : base(_chunk)
    {
    }

    public PowerItem GetPowerItem()
    {
        return PowerItem;
    }

    public void SetPowerItem(PowerItem _powerItem)
    {
        PowerItem = _powerItem;
        _powerItem.TileEntity = this;
    }

    public PlatformUserIdentifierAbs GetOwner()
    {
        return ownerID;
    }

    public void SetOwner(PlatformUserIdentifierAbs _userIdentifier)
    {
        ownerID = _userIdentifier;
        SetModified();
    }

    public bool IsOwner(PlatformUserIdentifierAbs _userIdentifier)
    {
        return ownerID != null && ownerID.Equals(_userIdentifier);
    }
}

public partial class TileEntityPowerSource : TileEntityPowered
{
    public TileEntityPowerSource(Chunk _chunk) : base(_chunk)
    {
    }

    public bool IsOn => PowerItem is PowerSource source && source.IsOn;

    // The power the source gives now: its maximum output while on.
    public ushort LastOutput => PowerItem is PowerSource source && source.IsOn ? source.MaxOutput : (ushort)0;

    // The fuel of the generator behind it; zero for sources that burn none.
    public ushort CurrentFuel
    {
        get => PowerItem is PowerGenerator generator ? generator.CurrentFuel : (ushort)0;
        set
        {
            if (PowerItem is PowerGenerator generator)
            {
                generator.CurrentFuel = value;
                syncNeeded = true;
            }
        }
    }
}

// A block that makes power: placing it adds its tile entity with a generator of the block's Slots property (6 when unset) slots.
public partial class BlockPowerSource : Block
{
    public override void OnBlockAdded(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        base.OnBlockAdded(_world, _chunk, _blockPos, _blockValue);
        var te = new TileEntityPowerSource(_chunk) { localChunkPos = World.toBlock(_blockPos), blockValue = _blockValue };
        int slots = int.TryParse(Properties.GetString("Slots"), out int n) ? n : 6;
        te.SetPowerItem(new PowerGenerator { BlockID = (ushort)blockID, Stacks = ItemStack.CreateArray(slots) });
        _chunk.AddTileEntity(te);
    }

    public override void OnBlockRemoved(WorldBase _world, Chunk _chunk, Vector3i _blockPos, BlockValue _blockValue)
    {
        base.OnBlockRemoved(_world, _chunk, _blockPos, _blockValue);
        _chunk.RemoveTileEntityAt(World.toBlock(_blockPos));
    }
}
