// Stand-in for 7 Days to Die: points of interest (prefab instances), their sleeper and trigger volumes, the world's volume lists and each chunk's share of them.
using System;
using System.Collections.Generic;
using UnityEngine;

// One placed point of interest: its box and the sleeper and trigger volumes inside it.
public partial class PrefabInstance
{
    public string name;
    public Vector3i boundingBoxPosition;
    public Vector3i boundingBoxSize;
    public readonly List<SleeperVolume> sleeperVolumes = new List<SleeperVolume>();
    public readonly List<TriggerVolume> triggerVolumes = new List<TriggerVolume>();

    public bool Contains(Vector3 _pos)
    {
        Vector3i max = boundingBoxPosition + boundingBoxSize;
        return _pos.x >= boundingBoxPosition.x && _pos.x < max.x && _pos.y >= boundingBoxPosition.y && _pos.y < max.y && _pos.z >= boundingBoxPosition.z && _pos.z < max.z;
    }
}

// A box of sleepers in a point of interest; a player touching it (or a trigger it listens to) spawns them.
public partial class SleeperVolume
{
    // How far outside its box a player already touches a volume.
    public static readonly Vector3i triggerPaddingMin = new Vector3i(1, 1, 1);
    public static readonly Vector3i triggerPaddingMax = new Vector3i(1, 1, 1);

    public Vector3i BoxMin;
    public Vector3i BoxMax;
    public short groupId;
    public bool isPriority;
    public bool isSpawned;
    public bool isSpawning;
    public bool wasCleared;
    public ulong respawnTime;
    public PrefabInstance prefabInstance;
    public EntityPlayer playerTouchedToUpdate;

    // Sleeper entity id to its entity class, for sleepers that respawn.
    public readonly Dictionary<int, int> respawnMap = new Dictionary<int, int>();
    public readonly List<Vector3i> spawnPointList = new List<Vector3i>();

    // The trigger layers that wake this volume.
    public readonly List<byte> TriggeredByIndices = new List<byte>();

    // A volume that waits for a trigger does not wake by touch and does not respawn.
    public bool IsTriggerAndNoRespawn => TriggeredByIndices.Count > 0;

    // Whether a point is inside the padded box, faces included, of a volume that a touch still wakes.
    public bool CheckTrigger(World _world, Vector3 _pos)
    {
        if (IsTriggerAndNoRespawn || isSpawned || isSpawning)
        {
            return false;
        }
        Vector3 min = (BoxMin - triggerPaddingMin).ToVector3();
        Vector3 max = (BoxMax + triggerPaddingMax).ToVector3();
        return _pos.x >= min.x && _pos.x <= max.x && _pos.y >= min.y && _pos.y <= max.y && _pos.z >= min.z && _pos.z <= max.z;
    }

    // The player touches this volume and, when it has a group, every volume of its group in the same point of interest.
    public void TouchGroup(World _world, EntityPlayer _player, bool _setActive)
    {
        if (groupId == 0 || prefabInstance == null)
        {
            Touch(_player);
            return;
        }
        foreach (SleeperVolume v in prefabInstance.sleeperVolumes)
        {
            if (v.groupId == groupId)
            {
                v.Touch(_player);
            }
        }
    }

    internal void Touch(EntityPlayer _player)
    {
        if (!isSpawned && !isSpawning)
        {
            playerTouchedToUpdate = _player;
            isSpawning = true;
        }
    }
}

// A box in a point of interest that, once a player enters it, wakes the sleeper volumes on its trigger layers.
public partial class TriggerVolume
{
    public Vector3i BoxMin;
    public Vector3i BoxMax;
    public bool isTriggered;
    public PrefabInstance PrefabInstance;
    public readonly List<byte> TriggersIndices = new List<byte>();

    public bool HasAnyTriggers()
    {
        return TriggersIndices.Count > 0;
    }

    public void Touch(World _world, EntityPlayer _player)
    {
        if (isTriggered)
        {
            return;
        }
        isTriggered = true;
        if (PrefabInstance == null)
        {
            return;
        }
        foreach (SleeperVolume v in PrefabInstance.sleeperVolumes)
        {
            if (v.TriggeredByIndices.Exists(i => TriggersIndices.Contains(i)))
            {
                v.Touch(_player);
            }
        }
    }
}

// Keeps every point of interest placed in the world.
public partial class DynamicPrefabDecorator
{
    public readonly List<PrefabInstance> allPrefabs = new List<PrefabInstance>();

    // The first point of interest whose box holds the position and that the filter takes, skipping the one excluded.
    public PrefabInstance GetPrefabAtPosition(Vector3 _position, Predicate<PrefabInstance> _filter, PrefabInstance _exclude)
    {
        foreach (PrefabInstance p in allPrefabs)
        {
            if (p != _exclude && p.Contains(_position) && (_filter == null || _filter(p)))
            {
                return p;
            }
        }
        return null;
    }
}

public partial class Chunk
{
    private readonly List<int> sleeperVolumeIds = new List<int>();

    public long Key => WorldChunkCache.MakeChunkKey(X, Z);

    // A stand-in chunk is made whole when it is first touched, so it is initialized and available from then on.
    public bool IsInitialized => true;

    public bool GetAvailable()
    {
        return IsInitialized;
    }

    public List<int> GetSleeperVolumes()
    {
        return sleeperVolumeIds;
    }

    internal void AddSleeperVolumeId(int _id)
    {
        if (!sleeperVolumeIds.Contains(_id))
        {
            sleeperVolumeIds.Add(_id);
        }
    }

    public DictionaryList<Vector3i, TileEntity> GetTileEntities()
    {
        var result = new DictionaryList<Vector3i, TileEntity>();
        foreach (TileEntity te in TileEntities)
        {
            result.Add(te.localChunkPos, te);
        }
        return result;
    }
}

public partial class World
{
    private readonly List<SleeperVolume> sleeperVolumes = new List<SleeperVolume>();
    private readonly List<TriggerVolume> triggerVolumes = new List<TriggerVolume>();

    // Adds a sleeper volume; every chunk its box covers lists it. The result is its id.
    public int AddSleeperVolume(SleeperVolume _volume)
    {
        sleeperVolumes.Add(_volume);
        int id = sleeperVolumes.Count - 1;
        for (int x = toChunkXZ(_volume.BoxMin.x); x <= toChunkXZ(_volume.BoxMax.x); x++)
        {
            for (int z = toChunkXZ(_volume.BoxMin.z); z <= toChunkXZ(_volume.BoxMax.z); z++)
            {
                GetOrCreateChunk(new Vector3i(x * Chunk.Size, 0, z * Chunk.Size)).AddSleeperVolumeId(id);
            }
        }
        return id;
    }

    public int AddTriggerVolume(TriggerVolume _volume)
    {
        triggerVolumes.Add(_volume);
        return triggerVolumes.Count - 1;
    }

    public SleeperVolume GetSleeperVolume(int _id)
    {
        return sleeperVolumes[_id];
    }

    public TriggerVolume GetTriggerVolume(int _id)
    {
        return triggerVolumes[_id];
    }

    public int FindSleeperVolume(Vector3i _min, Vector3i _max)
    {
        return sleeperVolumes.FindIndex(v => v.BoxMin == _min && v.BoxMax == _max);
    }

    public int FindTriggerVolume(Vector3i _min, Vector3i _max)
    {
        return triggerVolumes.FindIndex(v => v.BoxMin == _min && v.BoxMax == _max);
    }

    // The loaded chunk at chunk coordinates, or null when none is there yet.
    public IChunk GetChunkSync(int _chunkX, int _chunkZ)
    {
        return chunks.TryGetValue((_chunkX, _chunkZ), out Chunk c) ? c : null;
    }

    public PrefabInstance GetPOIAtPosition(Vector3 _position)
    {
        return GameManager.Instance.GetDynamicPrefabDecorator().GetPrefabAtPosition(_position, null, null);
    }
}
