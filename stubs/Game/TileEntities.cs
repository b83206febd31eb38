// Stand-in for 7 Days to Die: tile entities and the composite storage feature.
using System.Collections.Generic;

public partial class TileEntity
{
    protected Chunk chunk;
    public Vector3i localChunkPos;
    public BlockValue blockValue;
    public bool modified;

    public TileEntity(Chunk _chunk)
    {
        chunk = _chunk;
    }

    public Chunk GetChunk()
    {
        return chunk;
    }

    public Vector3i ToWorldPos()
    {
        return chunk == null ? localChunkPos : chunk.ToWorldPos(localChunkPos);
    }

    public void SetModified()
    {
        modified = true;
    }

    public virtual void UpdateTick(World _world)
    {
    }

    public virtual void OnDestroy()
    {
    }
}

public abstract partial class TEFeatureAbs
{
    public TileEntityComposite Parent;

    protected TEFeatureAbs(TileEntityComposite _parent)
    {
        Parent = _parent;
    }

    public virtual void UpdateTick(World _world)
    {
    }
}

public partial class TileEntityComposite : TileEntity
{
    private readonly List<TEFeatureAbs> features = new List<TEFeatureAbs>();

    public TileEntityComposite(Chunk _chunk, Vector3i _worldPos, BlockValue _blockValue) : base(_chunk)
    {
        localChunkPos = World.toBlock(_worldPos);
        blockValue = _blockValue;
    }

    public void AddFeature(TEFeatureAbs _feature)
    {
        features.Add(_feature);
    }

    public T GetFeature<T>() where T : class
    {
        foreach (TEFeatureAbs f in features)
        {
            if (f is T t)
            {
                return t;
            }
        }
        return null;
    }

    public override void UpdateTick(World _world)
    {
        foreach (TEFeatureAbs f in features)
        {
            f.UpdateTick(_world);
        }
    }

    // Each feature in turn is offered the activation command; true once one takes it.
    public bool OnBlockActivated(string _commandName, WorldBase _world, Vector3i _blockPos, BlockValue _blockValue, EntityPlayerLocal _player)
    {
        foreach (TEFeatureAbs f in features)
        {
            if (f.OnBlockActivated(_commandName, _world, _blockPos, _blockValue, _player))
            {
                return true;
            }
        }
        return false;
    }
}

public partial class TEFeatureStorage : TEFeatureAbs
{
    public ItemStack[] items;

    public TEFeatureStorage(TileEntityComposite _parent, DynamicProperties _props) : base(_parent)
    {
        // As many slots as the Slots property says, else as the grid of its loot list, else 24.
        LootContainer lootList = LootContainer.GetLootContainer(_props?.GetString("LootList"), false);
        int slots = int.TryParse(_props?.GetString("Slots"), out int n) ? n : lootList != null ? lootList.size.x * lootList.size.y : 24;
        items = ItemStack.CreateArray(slots);
    }

    public bool IsEmpty()
    {
        foreach (ItemStack s in items)
        {
            if (s != null && !s.IsEmpty())
            {
                return false;
            }
        }
        return true;
    }

    public override void UpdateTick(World _world)
    {
    }
}
