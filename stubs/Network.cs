// Stand-in for the game's network and world data: the session (ZNet) with its peers, routed RPCs
// delivered in process, packages of real bytes, and the world's portal objects that the host fills.
// ZNet's Update is empty and the routed RPC's constructor only sets the instance, for the plugin's
// patches.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

public struct ZDOID
{
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }

    public long UserID { get; }
    public uint ID { get; }
    public static ZDOID None => default;
    public bool IsNone() => UserID == 0L && ID == 0u;
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
}

public static class ZDOVars { public static readonly int s_tag = 1; }
public static class ZDOExtraData { public enum ConnectionType { Portal } }

public class ZDO
{
    public ZDOID m_uid;
    private readonly Vector3 _position;
    private readonly Dictionary<int, string> _strings = new Dictionary<int, string>();
    private readonly Dictionary<ZDOExtraData.ConnectionType, ZDOID> _connections = new Dictionary<ZDOExtraData.ConnectionType, ZDOID>();

    public ZDO(ZDOID uid, Vector3 position) { m_uid = uid; _position = position; }

    public Vector3 GetPosition() => _position;
    public void Set(int hash, string value) => _strings[hash] = value;
    public string GetString(int hash, string defaultValue = "") => _strings.TryGetValue(hash, out var value) ? value : defaultValue;
    public void SetConnection(ZDOExtraData.ConnectionType type, ZDOID target) => _connections[type] = target;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) => _connections.TryGetValue(type, out var target) ? target : ZDOID.None;
}

public class ZDOMan
{
    public static ZDOMan instance;
    public readonly List<ZDO> m_portals = new List<ZDO>();

    public ZDOMan() => instance = this;
    public List<ZDO> GetPortalList() => m_portals;
}

public class ZPackage
{
    private readonly MemoryStream _stream = new MemoryStream();
    private readonly BinaryWriter _writer;
    private readonly BinaryReader _reader;

    public ZPackage() { _writer = new BinaryWriter(_stream); _reader = new BinaryReader(_stream); }
    public ZPackage(byte[] data) : this() { _stream.Write(data); _stream.Position = 0; }

    public byte[] GetArray() => _stream.ToArray();
    public void Write(int data) => _writer.Write(data);
    public void Write(string data) => _writer.Write(data);
    public void Write(Vector3 v) { _writer.Write(v.x); _writer.Write(v.y); _writer.Write(v.z); }
    public void Write(ZDOID id) { _writer.Write(id.UserID); _writer.Write(id.ID); }
    public int ReadInt() => _reader.ReadInt32();
    public string ReadString() => _reader.ReadString();
    public Vector3 ReadVector3() => new Vector3(_reader.ReadSingle(), _reader.ReadSingle(), _reader.ReadSingle());
    public ZDOID ReadZDOID() => new ZDOID(_reader.ReadInt64(), _reader.ReadUInt32());
}

public class ZNetPeer { public long m_uid; }

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public bool m_isServer;
    public readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake() => instance = this;
    public bool IsServer() => m_isServer;
    public List<ZNetPeer> GetPeers() => m_peers;

    public void Update() { }
}

public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, List<Action<long, ZPackage>>> _handlers = new Dictionary<string, List<Action<long, ZPackage>>>();

    public ZRoutedRpc(bool server) => instance = this;

    public void Register<T>(string name, Action<long, T> f) where T : ZPackage
    {
        if (!_handlers.TryGetValue(name, out var handlers))
            _handlers[name] = handlers = new List<Action<long, ZPackage>>();
        handlers.Add((sender, package) => f(sender, (T)package));
    }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // This stub ignores the target peer and calls every handler registered in this process at
        // once, each with sender 0 and its own package read from the start of the same bytes; the
        // game sends the call over the network to the target.
        var bytes = ((ZPackage)parameters[0]).GetArray();
        foreach (var handler in _handlers.GetValueOrDefault(methodName) ?? new List<Action<long, ZPackage>>())
            handler(0L, new ZPackage(bytes));
    }
}
