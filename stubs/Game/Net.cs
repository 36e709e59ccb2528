// Stand-in for the game's network and helper classes (not the game): one peer that owns all it creates.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

/// <summary>
/// Lets one process act as its only network peer: values set on a ZDO stay in its local dictionary,
/// every valid ZNetView counts as its own owner, and routed calls reach this process's handlers at
/// once.
/// </summary>
public static class StringExtensionMethods
{
    // A fixed hash (FNV-1a), the same on every run.
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            uint hash = 2166136261;
            foreach (char ch in str) hash = (hash ^ ch) * 16777619;
            return (int)hash;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public static class ZDOVars
{
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_pregnant = "pregnant".GetStableHashCode();
    public static readonly int s_tameLastFeeding = "TameLastFeeding".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_customData = "customData".GetStableHashCode();
}

// The object's synced values, kept by key hash.
public class ZDO
{
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public void Set(int hash, int value, bool okForNotOwner = false) { m_values[hash] = value; }
    public void Set(int hash, long value) { m_values[hash] = value; }
    public void Set(int hash, bool value) { m_values[hash] = value; }
    public void Set(int hash, string value) { m_values[hash] = value; }
    public int GetInt(int hash, int defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is int i ? i : defaultValue;
    public long GetLong(int hash, long defaultValue = 0) => m_values.TryGetValue(hash, out object v) && v is long l ? l : defaultValue;
    public bool GetBool(int hash, bool defaultValue = false) => m_values.TryGetValue(hash, out object v) && v is bool b ? b : defaultValue;
    public string GetString(int hash, string defaultValue = "") => m_values.TryGetValue(hash, out object v) && v is string s ? s : defaultValue;
}

public class ZNetView : MonoBehaviour
{
    private ZDO m_zdo;

    private void Awake() { m_zdo = new ZDO(); }

    public bool IsValid() => m_zdo != null && this != null;
    // This peer owns every object it creates.
    public bool IsOwner() => IsValid();
    public ZDO GetZDO() => m_zdo;

    public void Destroy()
    {
        m_zdo = null;
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    private void Awake() { instance = this; }

    /// <summary>
    /// Gives wall-clock UTC time, not the game's network time.
    /// </summary>
    public DateTime GetTime() => DateTime.UtcNow;

    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) { }
    public static void ResetServerHost() { }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    private void Awake() { instance = this; }

    public GameObject GetPrefab(string name)
    {
        if (m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out GameObject named)) return named;
        return m_prefabs.Find(p => p != null && p.name == name);
    }

    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.IsValid()) view.Destroy();
        else UnityEngine.Object.Destroy(go);
    }
}

// Routed calls: this process is the only peer, so a call to everybody reaches its own handlers.
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private readonly Dictionary<string, Action<long, ZPackage>> m_functions = new Dictionary<string, Action<long, ZPackage>>();
    private readonly long m_id;

    public ZRoutedRpc(bool server)
    {
        m_id = server ? 1 : 2;
        instance = this;
    }

    public void Register(string name, Action<long, ZPackage> f) { m_functions[name] = f; }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        // targetPeerID is ignored, and only a leading ZPackage reaches the handler while any other
        // parameters are dropped; the game's router sends to the given peer and serializes every
        // parameter.
        if (!m_functions.TryGetValue(methodName, out Action<long, ZPackage> f)) return;
        // Each receiver reads its own copy of the package.
        var package = parameters.Length > 0 && parameters[0] is ZPackage p ? new ZPackage(p.GetArray()) : new ZPackage();
        f(m_id, package);
    }
}

public class ZPackage
{
    private readonly MemoryStream m_stream;
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage() : this(new byte[0]) { }

    public ZPackage(byte[] data)
    {
        m_stream = new MemoryStream();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public byte[] GetArray() => m_stream.ToArray();

    public void Write(Vector3 v) { m_writer.Write(v.x); m_writer.Write(v.y); m_writer.Write(v.z); }
    public void Write(string s) => m_writer.Write(s);
    public void Write(int i) => m_writer.Write(i);
    public void Write(bool b) => m_writer.Write(b);
    public void Write(long l) => m_writer.Write(l);

    public Vector3 ReadVector3() => new Vector3(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
    public string ReadString() => m_reader.ReadString();
    public int ReadInt() => m_reader.ReadInt32();
    public bool ReadBool() => m_reader.ReadBoolean();
    public long ReadLong() => m_reader.ReadInt64();
}

public static class Utils
{
    public static string GetPrefabName(GameObject go) => GetPrefabName(go.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return clone < 0 ? name : name.Substring(0, clone);
    }

    public static void SetSaveDataPath(string path) { }

    public static float DistanceXZ(Vector3 a, Vector3 b) => Mathf.Sqrt((a.x - b.x) * (a.x - b.x) + (a.z - b.z) * (a.z - b.z));

    public static Camera GetMainCamera() => Camera.main;
}
