// Stand-in for 7 Days to Die: network packages, their registry, the pooled binary streams they are written with, and the connection manager's sending.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

public enum NetPackageDirection
{
    Both,
    ToServer,
    ToClient
}

public abstract partial class NetPackage
{
    // The client the package came from; null when it was made on this side.
    public ClientInfo Sender;

    public virtual NetPackageDirection PackageDirection => NetPackageDirection.Both;

    public int PackageId => NetPackageManager.GetPackageId(GetType());

    public virtual void read(PooledBinaryReader _reader)
    {
    }

    // The package starts with its id, which the receiving side reads to make the right package.
    public virtual void write(PooledBinaryWriter _writer)
    {
        _writer.Write((ushort)PackageId);
    }

    public abstract void ProcessPackage(World _world, GameManager _callbacks);

    public abstract int GetLength();
}

public static partial class NetPackageManager
{
    // Id -> package class; free ids are null.
    public static Type[] PackageMappings = new Type[512];

    public static Dictionary<Type, int> packageClassToPackageId = new Dictionary<Type, int>();

    public static Dictionary<string, Type> knownPackageTypes = new Dictionary<string, Type>();

    // The game's own package classes (every NetPackage class of its assembly) get the first ids, in name order.
    static NetPackageManager()
    {
        var gamePackages = new List<Type>();
        foreach (Type type in typeof(NetPackage).Assembly.GetTypes())
        {
            if (typeof(NetPackage).IsAssignableFrom(type) && !type.IsAbstract)
            {
                gamePackages.Add(type);
            }
        }
        gamePackages.Sort((a, b) => string.CompareOrdinal(a.FullName, b.FullName));
        for (int i = 0; i < gamePackages.Count; i++)
        {
            AddPackageMapping(i, gamePackages[i]);
        }
    }

    // Throws KeyNotFoundException for a class that has no id.
    public static int GetPackageId(Type _type)
    {
        return packageClassToPackageId[_type];
    }

    public static void AddPackageMapping(int _id, Type _type)
    {
        PackageMappings[_id] = _type;
        packageClassToPackageId[_type] = _id;
        knownPackageTypes[_type.Name] = _type;
    }

    public static T GetPackage<T>() where T : NetPackage, new()
    {
        return new T();
    }

    // Reads the package id from the stream and makes a package of that class, which then reads itself.
    public static NetPackage ParsePackage(PooledBinaryReader _reader, ClientInfo _sender)
    {
        int id = _reader.ReadUInt16();
        Type type = id < PackageMappings.Length ? PackageMappings[id] : null;
        if (type == null)
        {
            throw new KeyNotFoundException("No package class for id " + id);
        }
        NetPackage package = (NetPackage)Activator.CreateInstance(type);
        package.Sender = _sender;
        package.read(_reader);
        return package;
    }
}

public partial class PooledBinaryReader : BinaryReader
{
    public PooledBinaryReader(Stream _stream) : base(_stream, Encoding.UTF8, true)
    {
    }
}

public partial class PooledBinaryWriter : BinaryWriter
{
    public PooledBinaryWriter(Stream _stream) : base(_stream, Encoding.UTF8, true)
    {
    }

    // Writes the value and hands it back, so that one method can serve reading and writing.
    public bool ReadWrite(bool _value)
    {
        Write(_value);
        return _value;
    }

    public byte ReadWrite(byte _value)
    {
        Write(_value);
        return _value;
    }

    public ushort ReadWrite(ushort _value)
    {
        Write(_value);
        return _value;
    }

    public int ReadWrite(int _value)
    {
        Write(_value);
        return _value;
    }

    public long ReadWrite(long _value)
    {
        Write(_value);
        return _value;
    }

    public float ReadWrite(float _value)
    {
        Write(_value);
        return _value;
    }

    public string ReadWrite(string _value)
    {
        Write(_value ?? string.Empty);
        return _value;
    }
}

public static partial class StreamUtils
{
    public static void Write(BinaryWriter _writer, Guid _value)
    {
        _writer.Write(_value.ToByteArray());
    }

    public static Guid ReadGuid(BinaryReader _reader)
    {
        return new Guid(_reader.ReadBytes(16));
    }
}

public partial class ClientInfo
{
    public PlatformUserIdentifierAbs InternalId;

    // The player's data as the client last sent it.
    public PlayerDataFile latestPlayerData;

    // Packages sent to this client and not yet taken by it, oldest first.
    public readonly List<NetPackage> pendingPackages = new List<NetPackage>();

    public void SendPackage(NetPackage _package)
    {
        // Here the package is written and read back, then waits in the client's list; the game
        // sends it over the client's connection instead.
        pendingPackages.Add(NetPackageTransport.RoundTrip(_package, null));
    }
}

public partial class ClientInfoCollection
{
    public readonly List<ClientInfo> List = new List<ClientInfo>();

    public ClientInfo ForEntityId(int _entityId)
    {
        foreach (ClientInfo client in List)
        {
            if (client.entityId == _entityId)
            {
                return client;
            }
        }
        return null;
    }
}

public partial class ConnectionManager
{
    public readonly ClientInfoCollection Clients = new ClientInfoCollection();

    // Packages a client sent while no server runs in this process, oldest first.
    public readonly List<NetPackage> pendingToServer = new List<NetPackage>();

    // On the server (a host, where the local player plays), the package is processed here, as the server
    // does with what reaches it; on a client it waits for the server.
    public void SendToServer(NetPackage _package, bool _flush = false)
    {
        NetPackage received = NetPackageTransport.RoundTrip(_package, null);
        if (IsServer)
        {
            received.ProcessPackage(GameManager.Instance.World, GameManager.Instance);
            return;
        }
        // On a client the package only waits in this list, unlike the game, which sends it to the
        // server over the network.
        pendingToServer.Add(received);
    }

    // Sends the package to every connected client that passes the filters.
    public void SendPackage(NetPackage _package, bool _onlyClientsAttachedToAnEntity = false, int _attachedToEntityId = -1, int _allButAttachedToEntityId = -1, int _entitiesInRangeOfEntity = -1, UnityEngine.Vector3? _entitiesInRangeOfWorldPos = null, int _range = 192, bool _onlyClientsNotAttachedToAnEntity = false)
    {
        foreach (ClientInfo client in Clients.List)
        {
            bool attached = client.entityId != -1;
            if (_onlyClientsAttachedToAnEntity && !attached)
            {
                continue;
            }
            if (_onlyClientsNotAttachedToAnEntity && attached)
            {
                continue;
            }
            if (_attachedToEntityId != -1 && client.entityId != _attachedToEntityId)
            {
                continue;
            }
            if (_allButAttachedToEntityId != -1 && client.entityId == _allButAttachedToEntityId)
            {
                continue;
            }
            if (!IsInRange(client, _entitiesInRangeOfEntity, _entitiesInRangeOfWorldPos, _range))
            {
                continue;
            }
            client.SendPackage(_package);
        }
    }

    // A range filter (around an entity or a world position) keeps the clients whose player is that close.
    private static bool IsInRange(ClientInfo _client, int _entityId, UnityEngine.Vector3? _worldPos, int _range)
    {
        if (_entityId == -1 && !_worldPos.HasValue)
        {
            return true;
        }
        World world = GameManager.Instance.World;
        Entity player = world.GetEntity(_client.entityId);
        Entity center = _entityId != -1 ? world.GetEntity(_entityId) : null;
        UnityEngine.Vector3? origin = center != null ? center.position : _worldPos;
        return player != null && origin.HasValue && (player.position - origin.Value).sqrMagnitude <= (float)_range * _range;
    }
}

internal static partial class NetPackageTransport
{
    // What the wire does: the package is written to bytes, and a new package is read from them.
    public static NetPackage RoundTrip(NetPackage _package, ClientInfo _sender)
    {
        using (var stream = new MemoryStream())
        {
            using (var writer = new PooledBinaryWriter(stream))
            {
                _package.write(writer);
            }
            stream.Position = 0;
            using (var reader = new PooledBinaryReader(stream))
            {
                return NetPackageManager.ParsePackage(reader, _sender);
            }
        }
    }
}
