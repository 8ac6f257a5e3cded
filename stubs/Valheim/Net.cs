// Stand-in for the game's network objects: ZNet, its peers, ZPackage, ZNetView and the ZDO each networked object keeps (Valheim can't be had here).
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Jotunn.Managers;
using UnityEngine;

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static readonly long s_uid = new System.Random().NextInt64(1, long.MaxValue);
    // Stand-in: set by the host; single player is server and client at once.
    public bool m_isServer = true;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();

    public void Awake() => instance = this;
    public static long GetUID() => s_uid;
    public bool IsServer() => m_isServer;

    // Stand-in only: the network of two host examples on loopback. A server listens on the port (0: any free one, returned).
    public int StartServer(int port)
    {
        TcpListener listener = new TcpListener(IPAddress.Loopback, port);
        listener.Start();
        new Thread(() => { while (true) { TcpClient client = listener.AcceptTcpClient(); Serve(client.GetStream()); } }) { IsBackground = true }.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    // Stand-in only: a client connects to the server on that port.
    public void Connect(int port)
    {
        m_isServer = false;
        TcpClient client = new TcpClient();
        client.Connect(IPAddress.Loopback, port);
        Serve(client.GetStream());
    }

    // Stand-in only: both sides send their UID first; the other side then becomes a peer (a server sends it the initial
    // synchronization) and each message it sends is handed to the game loop, on a thread of its own.
    void Serve(Stream stream)
    {
        new BinaryWriter(stream).Write(GetUID());
        new Thread(() =>
        {
            ZNetPeer peer = new ZNetPeer { m_stream = stream };
            try { peer.m_uid = new BinaryReader(stream).ReadInt64(); }
            catch (IOException) { return; }
            EngineLoop.Enqueue(() => { m_peers.Add(peer); if (IsServer()) SynchronizationManager.Instance.PeerJoined(peer); });
            Receive(peer, stream);
        }) { IsBackground = true }.Start();
    }

    // Stand-in only: reads the peer's messages until its connection ends, each handled in the game loop; then the peer leaves.
    public void Receive(ZNetPeer peer, Stream stream)
    {
        BinaryReader reader = new BinaryReader(stream);
        try
        {
            while (true)
            {
                string rpc = reader.ReadString();
                ZPackage package = new ZPackage(reader.ReadBytes(reader.ReadInt32()));
                EngineLoop.Enqueue(() => NetworkManager.Instance.Receive(peer.m_uid, rpc, package));
            }
        }
        catch (IOException) { }
        EngineLoop.Enqueue(() => m_peers.Remove(peer));
    }
}

public class ZNetPeer
{
    public long m_uid;
    // Stand-in only: the connection to this peer.
    public Stream m_stream;

    // Stand-in only: one message is the RPC's name, then the package's bytes after their length.
    public void Send(string rpc, ZPackage package)
    {
        byte[] data = package.GetArray();
        BinaryWriter writer = new BinaryWriter(m_stream);
        writer.Write(rpc);
        writer.Write(data.Length);
        writer.Write(data);
        writer.Flush();
    }
}

// A binary message: values are written one after another and read back in the same order.
public class ZPackage
{
    readonly MemoryStream m_stream = new MemoryStream();
    readonly BinaryWriter m_writer;
    readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Write(string value) => m_writer.Write(value);
    public void Write(int value) => m_writer.Write(value);
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public byte[] GetArray() => m_stream.ToArray();
}

public class ZNetView : MonoBehaviour
{
    public bool m_persistent;
    ZDO m_zdo;

    public ZDO GetZDO() => m_zdo ??= new ZDO();
}

// A networked object's saved values, by the hash of their name.
public class ZDO
{
    readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(int hash, object value) => m_values[hash] = value;
    T Get<T>(int hash, T defaultValue) => m_values.TryGetValue(hash, out object value) && value is T found ? found : defaultValue;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
}

public static class ZDOVars
{
    public static readonly int s_spawnOre = "SpawnOre".GetStableHashCode(), s_spawnAmount = "SpawnAmount".GetStableHashCode(), s_fuel = "fuel".GetStableHashCode();
}
