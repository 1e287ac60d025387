// Stand-in for the game's networking, in one process with one peer: ZDOs hold an object's shared state by
// stable hash, ZNetView binds an object to its ZDO and delivers RPCs serialized through ZPackage, ZRoutedRpc
// delivers routed RPCs, ZNetScene holds the prefabs, finds the object of a ZDO, destroys objects with their
// ZDO and re-creates the object of a ZDO that has none (a zone waking, a ghost-spawned object), and ZNet keeps
// the world clock.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public readonly record struct Vector2i(int x, int y);

public readonly record struct Vector2s(short x, short y)
{
    public Vector2i ToVector2i() => new(x, y);
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every process: 32-bit FNV-1a over the UTF-16 code units.</summary>
    public static int GetStableHashCode(this string text)
    {
        unchecked
        {
            var hash = 2166136261u;
            foreach (var c in text)
            {
                hash = (hash ^ c) * 16777619u;
            }
            return (int)hash;
        }
    }
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        var clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
        return (clone >= 0 ? name[..clone] : name).Trim();
    }
}

public static class ZDOVars
{
    public static readonly int s_tamedName = "TamedName".GetStableHashCode();
    public static readonly int s_tamedNameAuthor = "TamedNameAuthor".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_patrol = "patrol".GetStableHashCode();
    public static readonly int s_patrolPoint = "patrolPoint".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_emote = "emote".GetStableHashCode();
    public static readonly int s_despawnInDay = "DespawnInDay".GetStableHashCode();
    public static readonly int s_eventCreature = "EventCreature".GetStableHashCode();
    public static readonly int s_stack = "stack".GetStableHashCode();
    public static readonly int s_quality = "quality".GetStableHashCode();
    public static readonly int s_variant = "variant".GetStableHashCode();
    public static readonly int s_dataCount = "dataCount".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_addedDefaultItems = "addedDefaultItems".GetStableHashCode();
}

/// <summary>A byte package: what an RPC carries over the wire.</summary>
public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(Array.Empty<byte>())
    {
    }

    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public void Write(int value) => writer.Write(value);
    public void Write(long value) => writer.Write(value);
    public void Write(bool value) => writer.Write(value);
    public void Write(string value) => writer.Write(value);
    public void Write(byte[] value)
    {
        writer.Write(value.Length);
        writer.Write(value);
    }
    public void Write(ZPackage package) => Write(package.GetArray());

    public int ReadInt() => reader.ReadInt32();
    public long ReadLong() => reader.ReadInt64();
    public bool ReadBool() => reader.ReadBoolean();
    public string ReadString() => reader.ReadString();
    public byte[] ReadByteArray()
    {
        var length = reader.ReadInt32();
        var bytes = reader.ReadBytes(length);
        return bytes.Length == length ? bytes : throw new EndOfStreamException();
    }
    public ZPackage ReadPackage() => new(ReadByteArray());

    public byte[] GetArray() => stream.ToArray();

    public void SetPos(int position) => stream.Position = position;

    /// <summary>Writes RPC arguments by their types.</summary>
    internal void WriteObjects(object[] values)
    {
        foreach (var value in values)
        {
            switch (value)
            {
                case long v: Write(v); break;
                case bool v: Write(v); break;
                case string v: Write(v); break;
                case ZPackage v: Write(v); break;
                default: throw new ArgumentException($"Cannot send {value?.GetType().Name ?? "null"}");
            }
        }
    }

    /// <summary>Reads RPC arguments back by the handler's parameter types.</summary>
    internal object ReadObject(Type type) =>
        type == typeof(long) ? ReadLong()
        : type == typeof(bool) ? ReadBool()
        : type == typeof(string) ? ReadString()
        : type == typeof(ZPackage) ? ReadPackage()
        : throw new ArgumentException($"Cannot receive {type.Name}");
}

/// <summary>Registered RPC handlers by name; a call is serialized and read back as the wire would.</summary>
internal sealed class RpcTable
{
    private readonly Dictionary<int, Delegate> handlers = new();

    public void Register(string name, Delegate handler) => handlers[name.GetStableHashCode()] = handler;

    public void Invoke(long sender, string name, object[] args)
    {
        var package = new ZPackage();
        package.WriteObjects(args);
        if (!handlers.TryGetValue(name.GetStableHashCode(), out var handler))
        {
            return;
        }
        package.SetPos(0);
        var parameters = handler.Method.GetParameters().Skip(1).Select(p => package.ReadObject(p.ParameterType));
        handler.DynamicInvoke(new object[] { sender }.Concat(parameters).ToArray());
    }
}

/// <summary>An object's shared state, owned by one peer.</summary>
public sealed class ZDO
{
    public enum ObjectType
    {
        Default,
        Prioritized,
    }

    private readonly Dictionary<int, object> values = new();
    internal long owner;
    internal Vector3 position;
    internal Quaternion rotation = Quaternion.identity;
    internal int prefab;

    public bool Persistent { get; internal set; }

    public long GetOwner() => owner;
    public void SetOwner(long uid) => owner = uid;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public Vector3 GetPosition() => position;

    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public void Set(int hash, byte[] value) => values[hash] = value;

    private T Get<T>(int hash, T defaultValue) => values.TryGetValue(hash, out var value) && value is T typed ? typed : defaultValue;

    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
}

public sealed class ZDOMan
{
    private static long s_sessionID;
    internal readonly List<ZDO> objects = new();

    public static ZDOMan instance { get; private set; }

    internal ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { owner = s_sessionID, position = position, prefab = prefabHash };
        objects.Add(zdo);
        return zdo;
    }

    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo);

    /// <summary>Adds the stored objects of a zone, once per search.</summary>
    private void FindObjects(Vector2s sector, List<ZDO> sectorObjects, HashSet<ZoneSystem.SectorIndex> visited)
    {
        if (visited.Add(new ZoneSystem.SectorIndex(sector)))
        {
            sectorObjects.AddRange(objects.Where(zdo => ZoneSystem.GetZone(zdo.position) == sector));
        }
    }
}

[DefaultExecutionOrder(-100)]
public sealed class ZNetView : MonoBehaviour
{
    private static bool s_ghostInit;
    internal static ZDO s_initZDO;

    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;

    private ZDO m_zdo;
    private bool m_ghost;
    private readonly RpcTable m_functions = new();

    public static void StartGhostInit() => s_ghostInit = true;

    public static void FinishGhostInit() => s_ghostInit = false;

    private void Awake()
    {
        if (ZDOMan.instance == null)
        {
            return;
        }
        m_zdo = s_initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        m_zdo.Persistent = m_persistent;
        m_zdo.rotation = transform.rotation;
        // A ghost only writes its ZDO; the object that others see is made from it.
        m_ghost = s_ghostInit;
        if (!m_ghost)
        {
            ZNetScene.instance?.AddInstance(m_zdo, this);
        }
    }

    private void OnDestroy()
    {
        if (m_zdo != null && !m_ghost)
        {
            ZNetScene.instance?.RemoveInstance(m_zdo, this);
        }
    }

    public bool IsValid() => m_zdo != null && this != null;

    public ZDO GetZDO() => m_zdo;

    public bool IsOwner() => IsValid() && m_zdo.IsOwner();

    public void ClaimOwnership() => m_zdo.SetOwner(ZDOMan.GetSessionID());

    public void Register(string name, Action<long> handler) => m_functions.Register(name, handler);

    public void Register<T>(string name, Action<long, T> handler) => m_functions.Register(name, handler);

    /// <summary>Reaches the handler on the owner's object; here every peer is this one.</summary>
    public void InvokeRPC(string method, params object[] parameters) => m_functions.Invoke(ZDOMan.GetSessionID(), method, parameters);

    /// <summary>
    /// targetID is ignored and the handler runs on this object, unlike the game, which sends the
    /// call to the peer with that ID.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters) => InvokeRPC(method, parameters);
}

public sealed class ZRoutedRpc
{
    public const long Everybody = 0;
    private readonly RpcTable m_functions = new();

    public static ZRoutedRpc instance { get; internal set; }

    public void Register<T>(string name, Action<long, T> handler) => m_functions.Register(name, handler);

    /// <summary>
    /// targetPeerID is ignored, so a call addressed to Everybody or to any single peer runs the
    /// handler once here; the game routes the call to that peer or to every peer.
    /// </summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) =>
        m_functions.Invoke(ZDOMan.GetSessionID(), methodName, parameters);
}

[DefaultExecutionOrder(-300)]
public sealed class ZNet : MonoBehaviour
{
    private double m_netTime = 2400;

    public static ZNet instance { get; private set; }

    private void Awake()
    {
        instance = this;
        _ = new ZDOMan(System.Random.Shared.NextInt64(1, long.MaxValue));
        ZRoutedRpc.instance = new ZRoutedRpc();
    }

    private void Update() => m_netTime += Time.deltaTime;

    public double GetTimeSeconds() => m_netTime;

    public void SetNetTime(double time) => m_netTime = time;
}

[DefaultExecutionOrder(-200)]
public sealed class ZNetScene : MonoBehaviour
{
    public List<GameObject> m_prefabs = new();
    internal readonly Dictionary<int, GameObject> m_namedPrefabs = new();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new();

    public static ZNetScene instance { get; private set; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (var prefab in m_prefabs)
        {
            m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
        }
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => m_instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (m_instances.TryGetValue(zdo, out var current) && current == view)
        {
            m_instances.Remove(zdo);
        }
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out var prefab) ? prefab : null;

    /// <summary>The object made from the ZDO, or null while it has none.</summary>
    public GameObject FindInstance(ZDO zdo) => m_instances.TryGetValue(zdo, out var view) && view != null ? view.gameObject : null;

    /// <summary>Destroys an object and, where this peer owns it, its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        var view = go.GetComponent<ZNetView>();
        if (view != null && view.IsOwner())
        {
            ZDOMan.instance.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    /// <summary>
    /// Keeps owned objects' ZDO positions current, and makes the object of every ZDO that has none.
    /// </summary>
    private void Update()
    {
        foreach (var (zdo, view) in m_instances.ToArray())
        {
            if (view != null && zdo.IsOwner())
            {
                zdo.position = view.transform.position;
                zdo.rotation = view.transform.rotation;
            }
        }
        foreach (var zdo in ZDOMan.instance.objects.Where(z => !m_instances.ContainsKey(z)).ToArray())
        {
            var prefab = GetPrefab(zdo.prefab);
            if (prefab == null)
            {
                continue;
            }
            ZNetView.s_initZDO = zdo;
            try
            {
                Instantiate(prefab, zdo.position, zdo.rotation);
            }
            finally
            {
                ZNetView.s_initZDO = null;
            }
        }
    }
}
