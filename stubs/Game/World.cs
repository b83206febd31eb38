// Stand-in for 7 Days to Die: a world of 16x16 chunk columns that stores blocks and tile entities, and ticks them.
using System;
using System.Collections.Generic;

public interface IChunk
{
}

public partial class Chunk : IChunk
{
    public const int Size = 16;

    public readonly int X;
    public readonly int Z;
    private readonly Dictionary<Vector3i, BlockValue> blocks = new Dictionary<Vector3i, BlockValue>();
    private readonly Dictionary<Vector3i, TileEntity> tileEntities = new Dictionary<Vector3i, TileEntity>();

    public Chunk(int _x, int _z)
    {
        X = _x;
        Z = _z;
    }

    public Vector3i ToWorldPos(Vector3i _local)
    {
        return new Vector3i(X * Size + _local.x, _local.y, Z * Size + _local.z);
    }

    public BlockValue GetBlock(Vector3i _local)
    {
        return blocks.TryGetValue(_local, out BlockValue bv) ? bv : BlockValue.Air;
    }

    public void SetBlock(Vector3i _local, BlockValue _bv)
    {
        if (_bv.isair)
        {
            blocks.Remove(_local);
        }
        else
        {
            blocks[_local] = _bv;
        }
        if (tileEntities.TryGetValue(_local, out TileEntity te))
        {
            te.blockValue = _bv;
        }
    }

    public void AddTileEntity(TileEntity _te)
    {
        tileEntities[_te.localChunkPos] = _te;
    }

    public TileEntity GetTileEntity(Vector3i _local)
    {
        return tileEntities.TryGetValue(_local, out TileEntity te) ? te : null;
    }

    public void RemoveTileEntityAt(Vector3i _local)
    {
        if (tileEntities.Remove(_local, out TileEntity te))
        {
            te.OnDestroy();
        }
    }

    public IEnumerable<TileEntity> TileEntities => tileEntities.Values;
}

public abstract partial class WorldBase
{
    public abstract BlockValue GetBlock(Vector3i _pos);

    public abstract void SetBlockRPC(Vector3i _pos, BlockValue _bv);

    public abstract TileEntity GetTileEntity(Vector3i _pos);

    public abstract IChunk GetChunkFromWorldPos(Vector3i _pos);
}

public partial class World : WorldBase
{
    private readonly Dictionary<(int, int), Chunk> chunks = new Dictionary<(int, int), Chunk>();
    private EntityPlayerLocal primaryPlayer;

    // The local player joins: the game keeps persistent data (land claims, friends) for every player, the local one under the local user id.
    public void AddLocalPlayer(EntityPlayerLocal _player)
    {
        primaryPlayer = _player;
        SpawnEntityInWorld(_player);
        PlatformUserIdentifierAbs userId = Platform.PlatformManager.InternalLocalUserIdentifier;
        GameManager.Instance.GetPersistentPlayerList().Players[userId] = new PersistentPlayerData { PrimaryId = userId, EntityId = _player.entityId };
    }

    public EntityPlayerLocal GetPrimaryPlayer()
    {
        return primaryPlayer;
    }

    public static Vector3i toBlock(Vector3i _pos)
    {
        return new Vector3i(Mod16(_pos.x), _pos.y, Mod16(_pos.z));
    }

    private static int Mod16(int _v)
    {
        return ((_v % Chunk.Size) + Chunk.Size) % Chunk.Size;
    }

    public static int toChunkXZ(int _v)
    {
        return (int)Math.Floor(_v / (double)Chunk.Size);
    }

    /// <summary>
    /// The game returns null here for a chunk that is not loaded; this stub makes an empty chunk at
    /// that position instead, so it never gives null, and a later GetBlock there reads air from
    /// that empty chunk.
    /// </summary>
    public override IChunk GetChunkFromWorldPos(Vector3i _pos)
    {
        return GetOrCreateChunk(_pos);
    }

    private Chunk GetOrCreateChunk(Vector3i _pos)
    {
        var key = (toChunkXZ(_pos.x), toChunkXZ(_pos.z));
        if (!chunks.TryGetValue(key, out Chunk c))
        {
            c = new Chunk(key.Item1, key.Item2);
            chunks[key] = c;
        }
        return c;
    }

    public override BlockValue GetBlock(Vector3i _pos)
    {
        return GetOrCreateChunk(_pos).GetBlock(toBlock(_pos));
    }

    // Places, changes or removes a block; a block type change adds or removes its tile entity.
    public override void SetBlockRPC(Vector3i _pos, BlockValue _bv)
    {
        Chunk chunk = GetOrCreateChunk(_pos);
        BlockValue old = chunk.GetBlock(toBlock(_pos));
        if (old.type != _bv.type && !old.isair)
        {
            old.Block.OnBlockRemoved(this, chunk, _pos, old);
        }
        chunk.SetBlock(toBlock(_pos), _bv);
        if (old.type != _bv.type && !_bv.isair)
        {
            _bv.Block.OnBlockAdded(this, chunk, _pos, _bv);
        }
    }

    public override TileEntity GetTileEntity(Vector3i _pos)
    {
        return GetOrCreateChunk(_pos).GetTileEntity(toBlock(_pos));
    }

    public void TickTileEntities()
    {
        foreach (Chunk chunk in new List<Chunk>(chunks.Values))
        {
            foreach (TileEntity te in new List<TileEntity>(chunk.TileEntities))
            {
                te.UpdateTick(this);
            }
        }
    }
}
