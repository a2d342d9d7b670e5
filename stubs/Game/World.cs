// Stand-in for the game's world objects and network, which are not on this machine: objects with
// their keyed values, the prefabs, packages, and routed calls that are delivered in this process
// to this peer, to everybody, or to the server when this peer is the server. Nothing else answers.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public static class StringExtensionMethods
{
    // FNV-1a over the characters, the same on every run and platform.
    public static int GetStableHashCode(this string s)
    {
        uint hash = 2166136261;
        foreach (char c in s)
        {
            hash = (hash ^ c) * 16777619;
        }
        return unchecked((int)hash);
    }
}

public class ZDO
{
    private readonly Dictionary<int, object> _values = new Dictionary<int, object>();
    private readonly int _prefab;

    public ZDO(long uid, int prefab)
    {
        m_uid = uid;
        _prefab = prefab;
    }

    public long m_uid { get; }

    public int GetPrefab() => _prefab;

    public void Set(string name, long value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, int value) => _values[name.GetStableHashCode()] = value;
    public void Set(string name, string value) => _values[name.GetStableHashCode()] = value;

    public long GetLong(string name, long defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(string name, int defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue) => Get(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue) => Get(hash, defaultValue);

    private T Get<T>(int hash, T defaultValue) => _values.TryGetValue(hash, out object value) && value is T t ? t : defaultValue;
}

// The objects of the world that is open; a new world starts with a new one.
public class ZDOMan
{
    public static ZDOMan instance;

    private readonly Dictionary<long, ZDO> m_objectsByID = new Dictionary<long, ZDO>();

    public ZDOMan()
    {
        instance = this;
    }

    public ZDO CreateNewZDO(int prefab)
    {
        var zdo = new ZDO(m_objectsByID.Count + 1, prefab);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(long id) => m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
}

public class ZNetScene
{
    public static ZNetScene instance;

    public readonly List<GameObject> m_prefabs = new List<GameObject>();

    public ZNetScene()
    {
        instance = this;
    }

    public GameObject GetPrefab(int hash) => m_prefabs.Find(p => p.name.GetStableHashCode() == hash);

    public GameObject GetPrefab(string name) => m_prefabs.Find(p => p.name == name);
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage()
    {
        _writer = new BinaryWriter(_stream);
        _reader = new BinaryReader(_stream);
    }

    public ZPackage(string base64) : this()
    {
        _writer.Write(Convert.FromBase64String(base64));
        _stream.Position = 0;
    }

    public void Write(int value) => _writer.Write(value);
    public void Write(long value) => _writer.Write(value);
    public void Write(string value) => _writer.Write(value);

    public int ReadInt() => _reader.ReadInt32();
    public long ReadLong() => _reader.ReadInt64();
    public string ReadString() => _reader.ReadString();

    public string GetBase64() => Convert.ToBase64String(_stream.ToArray());
}

public class ZNetPeer
{
    public long m_characterID;
}

// A world open in this process, as its server (the hosting player) or as a player who joined.
public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private readonly string _worldName;
    private readonly bool _server;
    private readonly List<ZNetPeer> _peers = new List<ZNetPeer>();

    public ZNet(string worldName, bool server)
    {
        _worldName = worldName;
        _server = server;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        ZRoutedRpc.instance = new ZRoutedRpc(_server);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => _server;

    // The host is always a player, never a dedicated server.
    public bool IsDedicated() => false;

    public string GetWorldName() => _worldName;

    public List<ZNetPeer> GetPeers() => _peers;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;

    private const long Everybody = 0L;
    private const long ServerID = 1L;
    private const long ClientID = 2L;

    private readonly Dictionary<string, Action<long, ZPackage>> _handlers = new Dictionary<string, Action<long, ZPackage>>();
    private readonly long _id;

    public ZRoutedRpc(bool server)
    {
        _id = server ? ServerID : ClientID;
    }

    public void Register<T>(string name, Action<long, T> handler) where T : ZPackage => _handlers[name] = (from, pkg) => handler(from, (T)pkg);

    // The receiver reads its own copy, from the start, as it would after the network.
    public void InvokeRoutedRPC(long target, string name, params object[] parameters)
    {
        if ((target == Everybody || target == _id) && _handlers.TryGetValue(name, out Action<long, ZPackage> handler))
        {
            handler(_id, new ZPackage(((ZPackage)parameters[0]).GetBase64()));
        }
    }

    private long GetServerPeerID() => ServerID;
}
