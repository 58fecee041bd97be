// Stand-in for the game's network layer: packages, object data (ZDO), views, the scene and routed RPCs, all in one process.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using UnityEngine;

public static partial class StringExtensionMethods
{
    // Two interleaved djb2 lanes; every prefab, ZDO key and RPC name is looked up by this hash.
    public static int GetStableHashCode(this string value)
    {
        int hash0 = 5381, hash1 = 5381;
        for (int i = 0; i < value.Length && value[i] != 0; i += 2)
        {
            hash0 = ((hash0 << 5) + hash0) ^ value[i];
            if (i == value.Length - 1 || value[i + 1] == 0) break;
            hash1 = ((hash1 << 5) + hash1) ^ value[i + 1];
        }
        return hash0 + hash1 * 1566083941;
    }
}

public static partial class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name.Substring(0, clone) : name).TrimEnd();
    }
}

public static partial class ZDOVars
{
    public static readonly int s_itemData = "itemData".GetStableHashCode();
    public static readonly int s_item = "item".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
}

public partial class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        Load(data);
    }

    public ZPackage(string base64) : this()
    {
        if (!string.IsNullOrEmpty(base64)) Load(Convert.FromBase64String(base64));
    }

    public void Load(byte[] data)
    {
        Clear();
        m_stream.Write(data, 0, data.Length);
        m_stream.Position = 0;
    }

    public void Clear()
    {
        m_writer.Flush();
        m_stream.SetLength(0);
        m_stream.Position = 0;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public string GetBase64() => Convert.ToBase64String(GetArray());
    public int Size() { m_writer.Flush(); return (int)m_stream.Length; }

    public void Write(int value) => m_writer.Write(value);
    public void Write(long value) => m_writer.Write(value);
    public void Write(float value) => m_writer.Write(value);
    public void Write(bool value) => m_writer.Write(value);
    public void Write(string value) => m_writer.Write(value ?? "");
    public void Write(ZDOID id) { m_writer.Write(id.UserID); m_writer.Write(id.ID); }
    public void Write(Vector2i value) { m_writer.Write(value.x); m_writer.Write(value.y); }

    public int ReadInt() => m_reader.ReadInt32();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public bool ReadBool() => m_reader.ReadBoolean();
    public string ReadString() => m_reader.ReadString();

    public ZDOID ReadZDOID() => new ZDOID(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector2i ReadVector2i() => new Vector2i(m_reader.ReadInt32(), m_reader.ReadInt32());
}

public readonly partial struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public bool IsNone() => UserID == 0L && ID == 0u;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID * 397;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

// One networked object's data: typed values by key hash, an owner peer and a position.
public partial class ZDO
{
    public ZDOID m_uid;
    private long m_owner;
    private int m_prefab;
    private Vector3 m_position;
    private Quaternion m_rotation = Quaternion.identity;
    private readonly Dictionary<int, int> m_ints = new Dictionary<int, int>();
    private readonly Dictionary<int, long> m_longs = new Dictionary<int, long>();
    private readonly Dictionary<int, float> m_floats = new Dictionary<int, float>();
    private readonly Dictionary<int, string> m_strings = new Dictionary<int, string>();
    private readonly Dictionary<int, byte[]> m_byteArrays = new Dictionary<int, byte[]>();
    public uint DataRevision;
    internal bool m_destroyed;

    public ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
    }

    public bool IsValid() => !m_destroyed;
    public long GetOwner() => m_owner;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public void SetOwner(long owner) { m_owner = owner; DataRevision++; }
    public void SetPrefab(int prefab) => m_prefab = prefab;
    public void SetRotation(Quaternion rotation) => m_rotation = rotation;

    private void Put<T>(Dictionary<int, T> map, int hash, T value) { map[hash] = value; DataRevision++; }
    private static T Take<T>(Dictionary<int, T> map, int hash, T defaultValue) => map.TryGetValue(hash, out T value) ? value : defaultValue;

    public void Set(int hash, int value) => Put(m_ints, hash, value);
    public void Set(int hash, long value) => Put(m_longs, hash, value);
    public void Set(int hash, float value) => Put(m_floats, hash, value);
    public void Set(int hash, string value) => Put(m_strings, hash, value ?? "");
    public void Set(int hash, bool value) => Put(m_ints, hash, value ? 1 : 0);
    public void Set(int hash, byte[] value) => Put(m_byteArrays, hash, value);
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value);
    public void Set(string name, byte[] value) => Set(name.GetStableHashCode(), value);

    public int GetInt(int hash, int defaultValue = 0) => Take(m_ints, hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Take(m_longs, hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Take(m_floats, hash, defaultValue);
    public string GetString(int hash, string defaultValue = "") => Take(m_strings, hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Take(m_ints, hash, defaultValue ? 1 : 0) != 0;
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Take(m_byteArrays, hash, defaultValue);
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
}

public partial class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private uint m_nextUid = 1;
    private readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDO zdo = new ZDO(new ZDOID(s_sessionID, m_nextUid++), position);
        zdo.SetPrefab(prefabHash);
        zdo.SetOwner(s_sessionID);
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    /// <summary>
    /// Marks the object invalid and removes it at once, whoever owns it. The game's ZDOMan only
    /// queues a destroy when this peer owns the object.
    /// </summary>
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_destroyed = true;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

public partial class ZNet : MonoBehaviour
{
    public static ZNet instance;
    public long m_worldUID;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }
    public long GetWorldUID() => m_worldUID;
    /// <summary>
    /// Returns Unity's Time.time, the seconds since this play session started. The game's ZNet
    /// returns its own network time instead, which is kept with the world and carries over between
    /// sessions.
    /// </summary>
    public double GetTimeSeconds() => Time.time;
}

// Shared delivery for view and routed RPCs: arguments travel as they would over the wire (packages are re-read
// from the start, types with Serialize/Deserialize(ref ZPackage) arrive as fresh copies), handler errors are logged.
internal static class RpcDelivery
{
    internal static void Invoke(Delegate handler, string method, long sender, object[] args)
    {
        args ??= Array.Empty<object>();
        object[] call = new object[args.Length + 1];
        call[0] = sender;
        for (int i = 0; i < args.Length; i++) call[i + 1] = Carry(args[i]);
        try { handler.DynamicInvoke(call); }
        catch (TargetInvocationException error) { Debug.LogError("RPC " + method + " failed: " + (error.InnerException ?? error)); }
        catch (ArgumentException error) { Debug.LogError("RPC " + method + " called with wrong arguments: " + error.Message); }
    }

    /// <summary>
    /// Any other argument, including arrays and other reference types, reaches the handler as the
    /// very object that was passed. The game's RPCs serialize each argument, so there the handler
    /// gets its own copy.
    /// </summary>
    private static object Carry(object value)
    {
        if (value is ZPackage package) return new ZPackage(package.GetArray());
        if (value == null) return null;
        Type type = value.GetType();
        Type byRef = typeof(ZPackage).MakeByRefType();
        MethodInfo write = type.GetMethod("Serialize", new[] { byRef });
        MethodInfo read = type.GetMethod("Deserialize", new[] { byRef });
        if (write == null || read == null || type.GetConstructor(Type.EmptyTypes) == null) return value;
        object[] sent = { new ZPackage() };
        write.Invoke(value, sent);
        object copy = Activator.CreateInstance(type);
        read.Invoke(copy, new object[] { new ZPackage(((ZPackage)sent[0]).GetArray()) });
        return copy;
    }
}

public partial class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    private readonly long m_id;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(long id)
    {
        m_id = id;
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f) => m_functions[name.GetStableHashCode()] = f;

    // Only this process's peer exists: calls for it or for everybody run here, calls for another peer are dropped.
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (targetPeerID != Everybody && targetPeerID != m_id) return;
        if (m_functions.TryGetValue(methodName.GetStableHashCode(), out Delegate handler)) RpcDelivery.Invoke(handler, methodName, m_id, parameters);
    }
}

public partial class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    [NonSerialized] private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.SetRotation(transform.rotation);
        if (ZNetScene.instance) ZNetScene.instance.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null && ZNetScene.instance) ZNetScene.instance.RemoveInstance(m_zdo);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;

    // A name is registered once per view; registering it again throws.
    public void Register<T>(string name, Action<long, T> f) => m_functions.Add(name.GetStableHashCode(), f);
    public void Register<T, U>(string name, Action<long, T, U> f) => m_functions.Add(name.GetStableHashCode(), f);

    // Sends to the object's owner; every object lives in this process, so the handler registered here runs.
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) Receive(method, ZDOMan.GetSessionID(), parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid() && (targetID == Everybody || targetID == ZDOMan.GetSessionID())) Receive(method, ZDOMan.GetSessionID(), parameters);
    }

    internal void Receive(string method, long sender, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate handler)) RpcDelivery.Invoke(handler, method, sender, parameters);
    }

    public void Destroy()
    {
        if (ZNetScene.instance) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    private Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();

    private void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        foreach (GameObject prefab in m_nonNetViewPrefabs) if (prefab) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy() { if (ReferenceEquals(instance, this)) instance = null; }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;
    internal void RemoveInstance(ZDO zdo) => m_instances.Remove(zdo);
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView view) && view ? view : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view = FindInstance(ZDOMan.instance?.GetZDO(id));
        return view ? view.gameObject : null;
    }

    public void Destroy(GameObject go)
    {
        if (!go) return;
        ZNetView view = go.GetComponent<ZNetView>();
        ZDO zdo = view ? view.GetZDO() : null;
        if (zdo != null)
        {
            view.ResetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
}
