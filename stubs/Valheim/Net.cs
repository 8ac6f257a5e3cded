// Stand-in for the game's network objects: ZNet, its peers, ZPackage, ZNetView and the ZDO each networked object keeps (Valheim can't be had here).
using System.Collections.Generic;
using System.IO;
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
}

public class ZNetPeer
{
    public long m_uid;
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
