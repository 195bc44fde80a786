// Stand-in for the game Valheim: its network layer (ZDO, ZDOMan, ZNetView, ZNetScene, ZNet, ZRoutedRpc) as one local peer that is the server.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Runs the game's network layer as one local peer that is also the server. ZNetView.Awake either
/// creates a ZDO through ZDOMan or takes the one ZNetScene.CreateObject hands over in s_initZDO,
/// then registers itself with ZNetScene. RPCs are delivered at once on this peer and dispatched to
/// their handlers by reflection. Every tenth of a second, ZNetScene.Update copies transforms into
/// their ZDOs, recreates objects for ZDOs near the player and unloads the rest.
/// </summary>
public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = default;
    public long UserID;
    public uint ID;
    public ZDOID(long user, uint id) { UserID = user; ID = id; }
    public bool IsNone() => UserID == 0 && ID == 0;
    public bool Equals(ZDOID o) => UserID == o.UserID && ID == o.ID;
    public override bool Equals(object o) => o is ZDOID z && Equals(z);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_inUse = "InUse".GetStableHashCode();
}

/// <summary>A networked object's data: typed values kept by the hash of their name.</summary>
public class ZDO
{
    public ZDOID m_uid;
    public bool Distant;
    internal int m_prefab;
    internal long m_owner;
    internal Vector3 m_position;
    internal Quaternion m_rotation = Quaternion.identity;
    internal bool m_valid = true, m_created;
    /// <summary>
    /// All value types share this one table keyed by name hash. Setting a name with another type
    /// therefore replaces the earlier value, and a typed get of it then yields the default. The
    /// game keeps a separate table per type, where both values would stay.
    /// </summary>
    private readonly Dictionary<int, object> m_values = new Dictionary<int, object>();

    public bool IsValid() => m_valid;
    public bool IsOwner() => m_owner == ZDOMan.GetSessionID();
    public bool HasOwner() => m_owner != 0L;
    public long GetOwner() => m_owner;
    public void SetOwner(long uid) => m_owner = uid;
    public int GetPrefab() => m_prefab;
    public Vector3 GetPosition() => m_position;
    public Quaternion GetRotation() => m_rotation;

    private void Put(int hash, object v) => m_values[hash] = v;
    private T Get<T>(int hash, T def) => m_values.TryGetValue(hash, out object v) && v is T t ? t : def;

    public void Set(int hash, int value, bool okForNotOwner = false) => Put(hash, value);
    public void Set(string name, int value, bool okForNotOwner = false) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Put(hash, value);
    public void Set(string name, long value) => Put(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Put(hash, value);
    public void Set(string name, float value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, bool value) => Put(name.GetStableHashCode(), value);
    public void Set(string name, string value) => Put(name.GetStableHashCode(), value);

    public int GetInt(int hash, int def = 0) => Get(hash, def);
    public int GetInt(string name, int def = 0) => Get(name.GetStableHashCode(), def);
    public long GetLong(int hash, long def = 0L) => Get(hash, def);
    public long GetLong(string name, long def = 0L) => Get(name.GetStableHashCode(), def);
    public float GetFloat(int hash, float def = 0f) => Get(hash, def);
    public float GetFloat(string name, float def = 0f) => Get(name.GetStableHashCode(), def);
    public bool GetBool(string name, bool def = false) => Get(name.GetStableHashCode(), def);
    public string GetString(string name, string def = "") => Get(name.GetStableHashCode(), def);
    public override string ToString() => "ZDO " + m_uid;
}

/// <summary>Keeps every ZDO of the world; this peer owns all of them.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    internal static long s_sessionID = 1L;
    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 1;

    public ZDOMan() { instance = this; }
    public static long GetSessionID() => s_sessionID;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO { m_uid = new ZDOID(s_sessionID, m_nextUid++), m_owner = s_sessionID, m_position = position, m_prefab = prefabHash };
        m_objectsByID[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => !id.IsNone() && m_objectsByID.TryGetValue(id, out ZDO z) ? z : null;

    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null) return;
        zdo.m_valid = false;
        m_objectsByID.Remove(zdo.m_uid);
    }
}

/// <summary>The network view of an object: its ZDO and its RPCs.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    internal static ZDO s_initZDO;
    public bool m_persistent = true;
    public bool m_distant;
    public int m_type;
    public bool m_syncInitialScale;
    private ZDO m_zdo;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    private void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null) return;
        if (s_initZDO != null) { m_zdo = s_initZDO; s_initZDO = null; }
        else
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
            m_zdo.Distant = m_distant;
            m_zdo.m_rotation = transform.rotation;
        }
        ZNetScene.instance?.AddInstance(m_zdo, this);
    }

    private void OnDestroy()
    {
        if (m_zdo != null) ZNetScene.instance?.RemoveInstance(m_zdo, this);
    }

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && m_zdo.IsValid();
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public void ClaimOwnership() { if (IsValid()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() => m_zdo = null;

    /// <summary>Destroys the object and its ZDO, as the owner does.</summary>
    public void Destroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }

    private void Add(string name, Delegate d) => m_functions[name.GetStableHashCode()] = d;
    public void Register(string name, Action<long> f) => Add(name, f);
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);
    public void Register<T, U, V, B, A>(string name, Action<long, T, U, V, B, A> f) => Add(name, f);

    /// <summary>Sends an RPC to the object's owner.</summary>
    public void InvokeRPC(string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(m_zdo.GetOwner(), m_zdo.m_uid, method, parameters);
    }

    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (IsValid()) ZRoutedRpc.instance?.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
    }

    /// <summary>Calls the handler registered under the method's name, with the sender's id.</summary>
    public void HandleRoutedRPC(long sender, string method, object[] parameters)
    {
        if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate d)) ZRoutedRpc.Call(d, sender, parameters);
        else ZLog.LogWarning("ZNetView " + name + ": no RPC " + method);
    }
}

/// <summary>Sends RPCs between peers; here every target is this peer or nobody.</summary>
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    private readonly Dictionary<int, Delegate> m_functions = new Dictionary<int, Delegate>();

    public ZRoutedRpc(bool server) { instance = this; m_id = ZDOMan.GetSessionID(); }
    public long GetServerPeerID() => m_id;

    private void Add(string name, Delegate d) => m_functions[name.GetStableHashCode()] = d;
    public void Register<T>(string name, Action<long, T> f) => Add(name, f);
    public void Register<T, U>(string name, Action<long, T, U> f) => Add(name, f);
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) => Add(name, f);
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) => Add(name, f);

    public void InvokeRoutedRPC(long targetPeerID, string method, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, method, parameters);

    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string method, params object[] parameters)
    {
        // The only peer is this one: a call to everybody or to this peer arrives at once.
        if (targetPeerID == Everybody || targetPeerID == m_id) HandleRoutedRPC(m_id, targetZDO, method, parameters);
    }

    /// <summary>Delivers an RPC as if it came from <paramref name="sender"/> (the host can fake another peer).</summary>
    public void HandleRoutedRPC(long sender, ZDOID targetZDO, string method, params object[] parameters)
    {
        if (!targetZDO.IsNone())
        {
            ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
            ZNetView view = zdo != null ? ZNetScene.instance?.FindInstance(zdo) : null;
            if (view != null) view.HandleRoutedRPC(sender, method, parameters);
        }
        else if (m_functions.TryGetValue(method.GetStableHashCode(), out Delegate d)) Call(d, sender, parameters);
    }

    /// <summary>
    /// Arguments are matched to the handler's parameters by position and converted with
    /// Convert.ChangeType, and missing ones become default values. The game instead deserializes
    /// RPC arguments from a network package.
    /// </summary>
    internal static void Call(Delegate d, long sender, object[] parameters)
    {
        var ps = d.Method.GetParameters();
        var args = new object[ps.Length];
        args[0] = sender;
        for (int i = 1; i < ps.Length; i++)
        {
            object a = parameters != null && i - 1 < parameters.Length ? parameters[i - 1] : null;
            Type t = ps[i].ParameterType;
            if (a != null && !t.IsInstanceOfType(a) && a is IConvertible) a = Convert.ChangeType(a, t);
            args[i] = a ?? (t.IsValueType ? Activator.CreateInstance(t) : null);
        }
        d.DynamicInvoke(args);
    }
}

public class ZNetPeer
{
    public long m_uid;
    public string m_playerName = "";
    public ZNetPeer(long uid) { m_uid = uid; }
}

/// <summary>The session: this peer is the server.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private static bool s_isServer = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();
    private DateTime m_start = new DateTime(2020, 1, 1);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        new ZDOMan();
        new ZRoutedRpc(s_isServer);
    }

    private void OnDestroy() { if (instance == this) instance = null; }

    public bool IsServer() => s_isServer;
    /// <summary>
    /// No peer is ever added, so this list stays empty. The game lists the connected peers here.
    /// </summary>
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetServerPeer() => s_isServer ? null : m_peers.FirstOrDefault();
    public DateTime GetTime() => m_start.AddSeconds(Time.timeAsDouble);
    public double GetTimeSeconds() => (GetTime() - DateTime.MinValue).TotalSeconds;
    public static void ResetServerHost() { }
    /// <summary>
    /// Only the server flag is kept. The other arguments, which the game stores for hosting, are
    /// ignored.
    /// </summary>
    public static void SetServer(bool server, bool openServer, bool publicServer, string serverName, string password, World world) => s_isServer = server;
}

/// <summary>Keeps the prefabs by name hash and the live instances by ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    private readonly Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    private float m_removeTimer;
    /// <summary>Objects whose ZDO lies farther than this from the player (x or z) are unloaded.</summary>
    public static float ActiveArea = 320f;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    /// <summary>Adds a prefab by the hash of its name (the host's and Jotunn's way in).</summary>
    public void AddPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab);
        m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());

    public GameObject GetPrefab(int hash)
    {
        if (m_namedPrefabs.TryGetValue(hash, out GameObject p) && p != null) return p;
        foreach (GameObject g in m_prefabs) if (g != null && g.name.GetStableHashCode() == hash) return m_namedPrefabs[hash] = g;
        return null;
    }


    internal void AddInstance(ZDO zdo, ZNetView view) { m_instances[zdo] = view; zdo.m_created = true; }
    internal void RemoveInstance(ZDO zdo, ZNetView view) { if (m_instances.TryGetValue(zdo, out ZNetView v) && v == view) m_instances.Remove(zdo); }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView v = FindInstance(ZDOMan.instance?.GetZDO(id));
        return v != null ? v.gameObject : null;
    }


    /// <summary>Destroys an object and its ZDO.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go != null ? go.GetComponent<ZNetView>() : null;
        if (view != null && view.GetZDO() != null)
        {
            ZDO zdo = view.GetZDO();
            m_instances.Remove(zdo);
            ZDOMan.instance?.DestroyZDO(zdo);
            view.ResetZDO();
        }
        if (go != null) UnityEngine.Object.Destroy(go);
    }

    /// <summary>Makes the object of a ZDO that has none (an object back in the active area).</summary>
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) return null;
        ZNetView.s_initZDO = zdo;
        GameObject go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation());
        ZNetView.s_initZDO = null;
        return go;
    }

    private void Update()
    {
        if (ZDOMan.instance == null || (m_removeTimer += Time.deltaTime) < 0.1f) return;
        m_removeTimer = 0f;
        // The owner keeps each ZDO's position up to date, as the transform sync does.
        foreach (var kv in m_instances.ToList())
            if (kv.Value != null) { kv.Key.m_position = kv.Value.transform.position; kv.Key.m_rotation = kv.Value.transform.rotation; }
        Vector3 at = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position
            : Camera.main != null ? Camera.main.transform.position : Vector3.zero;
        var near = new List<ZDO>();
        var distant = new List<ZDO>();
        foreach (ZDO z in ZDOMan.instance.m_objectsByID.Values)
        {
            if (Mathf.Abs(z.m_position.x - at.x) <= ActiveArea && Mathf.Abs(z.m_position.z - at.z) <= ActiveArea) near.Add(z);
            else if (z.Distant) distant.Add(z);
        }
        foreach (ZDO z in near)
            if (!z.m_created) CreateObject(z);
        RemoveObjects(near, distant);
    }

    /// <summary>Unloads the objects whose ZDO is in neither list; the ZDO stays.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects);
        keep.UnionWith(currentDistantObjects);
        foreach (var kv in m_instances.ToList())
        {
            if (keep.Contains(kv.Key)) continue;
            m_instances.Remove(kv.Key);
            kv.Key.m_created = false;
            if (kv.Value != null) { kv.Value.ResetZDO(); UnityEngine.Object.Destroy(kv.Value.gameObject); }
        }
    }
}

public static class ZLog
{
    public static void Log(object o) => Debug.Log(o);
    public static void LogWarning(object o) => Debug.LogWarning(o);
    public static void LogError(object o) => Debug.LogError(o);
}
