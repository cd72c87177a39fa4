// Stand-in for the game's network layer (global namespace): ZNet as a single-player server, ZDOs, net views, the scene, input and helpers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using UnityEngine;

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same on every machine and run (string.GetHashCode is not).</summary>
    public static int GetStableHashCode(this string str)
    {
        unchecked
        {
            int a = 5381, b = a;
            for (int i = 0; i < str.Length; i += 2)
            {
                a = ((a << 5) + a) ^ str[i];
                if (i == str.Length - 1)
                    break;
                b = ((b << 5) + b) ^ str[i + 1];
            }
            return a + b * 1566083941;
        }
    }
}

public struct Vector2i
{
    public int x, y;
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
}

public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0U);
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public long UserID { get; }
    public uint ID { get; }
    public bool IsNone() => UserID == 0L && ID == 0U;
    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public static class ZDOVars
{
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_user = "user".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
    public static readonly int s_permitted = "permitted".GetStableHashCode();
}

/// <summary>One networked object's data: values under hashed string keys, owner, prefab and position.</summary>
public class ZDO
{
    public ZDOID m_uid;
    long owner;
    int prefab;
    Vector3 position;
    readonly Dictionary<int, object> values = new Dictionary<int, object>();

    public ZDO(ZDOID uid, long owner, int prefab, Vector3 position)
    {
        m_uid = uid;
        this.owner = owner;
        this.prefab = prefab;
        this.position = position;
    }

    public long GetOwner() => owner;
    public bool IsOwner() => owner == ZDOMan.GetSessionID();
    public int GetPrefab() => prefab;
    public Vector3 GetPosition() => position;
    public void SetPosition(Vector3 pos) => position = pos;

    public void Set(string name, int value) => values[name.GetStableHashCode()] = value;
    public void Set(string name, bool value) => values[name.GetStableHashCode()] = value ? 1 : 0;
    public void Set(int hash, int value) => values[hash] = value;
    public void Set(int hash, float value) => values[hash] = value;
    public void Set(int hash, long value) => values[hash] = value;
    public void Set(int hash, bool value) => values[hash] = value ? 1 : 0;
    public void Set(int hash, string value) => values[hash] = value;
    public void Set(int hash, Vector3 value) => values[hash] = value;
    public void Set(int hash, byte[] value) => values[hash] = value;

    T Get<T>(int hash, T fallback) => values.TryGetValue(hash, out object v) && v is T t ? t : fallback;
    public int GetInt(string name, int defaultValue = 0) => Get(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => Get(hash, defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => Get(hash, defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => Get(hash, defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => Get(hash, defaultValue ? 1 : 0) != 0;
    public string GetString(int hash, string defaultValue = "") => Get(hash, defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => Get(hash, defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => Get(hash, defaultValue);
}

/// <summary>Every ZDO of the world, created under the local session id.</summary>
public class ZDOMan
{
    public static ZDOMan instance;
    readonly long sessionID;
    uint nextId = 1;
    readonly Dictionary<ZDOID, ZDO> objects = new Dictionary<ZDOID, ZDO>();

    public ZDOMan(long sessionID)
    {
        this.sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID() => instance != null ? instance.sessionID : 0L;

    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        var zdo = new ZDO(new ZDOID(sessionID, nextId++), sessionID, prefabHash, position);
        objects[zdo.m_uid] = zdo;
        return zdo;
    }

    public ZDO GetZDO(ZDOID id) => objects.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void DestroyZDO(ZDO zdo) => objects.Remove(zdo.m_uid);
}

public class ZRpc
{
    /// <summary>
    /// Reports connected until this field is cleared, and no socket stands behind it, unlike the
    /// game's ZRpc, whose state follows its connection.
    /// </summary>
    internal bool connected = true;
    public bool IsConnected() => connected;
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public long m_playerID;
    public ZDOID m_characterID = ZDOID.None;
    public bool m_server;
    public bool IsReady() => m_uid != 0L && m_rpc != null;
}

public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public long m_id;
    public ZRoutedRpc(long id) { m_id = id; instance = this; }
}

/// <summary>The network: a server of its own world, or (after JoinAsClient) a client of one server peer.</summary>
public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    static long nextSession = 0x5EED_0000_0001L;
    internal bool isServer = true;
    internal bool admin = true;
    internal readonly List<ZNetPeer> peers = new List<ZNetPeer>();
    double netTime;

    void Awake()
    {
        instance = this;
        long uid = nextSession++;
        new ZDOMan(uid);
        new ZRoutedRpc(uid);
    }

    void Update() => netTime += Time.deltaTime;

    void OnDestroy()
    {
        if (instance != this)
            return;
        instance = null;
        ZDOMan.instance = null;
        ZRoutedRpc.instance = null;
    }

    public bool IsServer() => isServer;
    public static long GetUID() => ZDOMan.GetSessionID();
    /// <summary>
    /// The clock starts at zero with each ZNet and advances only by frame time, whereas the game's
    /// network time carries over with the saved world.
    /// </summary>
    public DateTime GetTime() => new DateTime((long)(netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => netTime;
    public ZNetPeer GetPeer(long uid) => peers.FirstOrDefault(p => p.m_uid == uid);
    public ZRpc GetServerRPC() => isServer ? null : peers.FirstOrDefault(p => p.m_server)?.m_rpc;
    public bool LocalPlayerIsAdminOrHost() => isServer || admin;
}

/// <summary>A game object's network identity. RPCs are delivered to the handlers registered here: the local
/// peer is the only one, so a call to everybody or to the owner arrives at once with the local id as sender.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    internal static ZDO initZDO;
    ZDO zdo;
    readonly Dictionary<int, Delegate> functions = new Dictionary<int, Delegate>();

    void Awake()
    {
        if (m_forceDisableInit || ZDOMan.instance == null)
            return;
        zdo = initZDO ?? ZDOMan.instance.CreateNewZDO(transform.position, Utils.GetPrefabName(gameObject).GetStableHashCode());
        initZDO = null;
        if (ZNetScene.instance != null)
            ZNetScene.instance.AddInstance(zdo, this);
    }

    void OnDestroy()
    {
        if (zdo != null && ZNetScene.instance != null)
            ZNetScene.instance.RemoveInstance(zdo, this);
    }

    public ZDO GetZDO() => zdo;
    public bool IsValid() => zdo != null;
    public bool IsOwner() => zdo != null && zdo.IsOwner();

    public void Register(string name, Action<long> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T>(string name, Action<long, T> f) => functions[name.GetStableHashCode()] = f;
    public void Register<T, U>(string name, Action<long, T, U> f) => functions[name.GetStableHashCode()] = f;

    /// <summary>
    /// A call aimed at any id other than everybody or the local one is dropped here, for example
    /// one sent to the server peer after JoinAsClient; the game sends it over the network. An
    /// exception thrown by the handler reaches the caller unwrapped.
    /// </summary>
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (zdo == null || (targetID != Everybody && targetID != ZNet.GetUID()))
            return;
        if (!functions.TryGetValue(method.GetStableHashCode(), out Delegate f))
            return;
        try
        {
            f.DynamicInvoke(new object[] { ZNet.GetUID() }.Concat(parameters ?? new object[0]).ToArray());
        }
        catch (TargetInvocationException e) when (e.InnerException != null)
        {
            ExceptionDispatchInfo.Capture(e.InnerException).Throw();
        }
    }

    public void InvokeRPC(string method, params object[] parameters)
    {
        if (zdo != null)
            InvokeRPC(zdo.GetOwner(), method, parameters);
    }
}

/// <summary>The prefabs by hash and the live networked instances by ZDO.</summary>
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    readonly Dictionary<int, GameObject> namedPrefabs = new Dictionary<int, GameObject>();
    readonly Dictionary<ZDO, ZNetView> instances = new Dictionary<ZDO, ZNetView>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in GameHost.Prefabs.Values)
            AddPrefab(prefab);
    }

    void OnDestroy()
    {
        if (instance == this)
            instance = null;
    }

    internal void AddPrefab(GameObject prefab)
    {
        if (!m_prefabs.Contains(prefab))
            m_prefabs.Add(prefab);
        namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;

    public GameObject FindInstance(ZDOID id)
    {
        ZDO zdo = ZDOMan.instance?.GetZDO(id);
        return zdo != null && instances.TryGetValue(zdo, out ZNetView view) && view != null ? view.gameObject : null;
    }

    internal void AddInstance(ZDO zdo, ZNetView view) => instances[zdo] = view;

    internal void RemoveInstance(ZDO zdo, ZNetView view)
    {
        if (instances.TryGetValue(zdo, out ZNetView known) && ReferenceEquals(known, view))
            instances.Remove(zdo);
    }

    /// <summary>Removes a networked object from the world, its ZDO with it.</summary>
    public void Destroy(GameObject go)
    {
        ZNetView view = go.GetComponent<ZNetView>();
        if (view != null && view.GetZDO() != null)
        {
            instances.Remove(view.GetZDO());
            ZDOMan.instance?.DestroyZDO(view.GetZDO());
        }
        UnityEngine.Object.Destroy(go);
    }

    // The owner's objects write their position to their ZDO, as the game's transform sync does.
    void LateUpdate()
    {
        foreach (KeyValuePair<ZDO, ZNetView> pair in instances)
            if (pair.Value != null && pair.Key.IsOwner())
                pair.Key.SetPosition(pair.Value.transform.position);
    }
}

/// <summary>Named buttons (keys and pad buttons) the host holds down.</summary>
public static class ZInput
{
    static readonly Dictionary<string, int> held = new Dictionary<string, int>();

    /// <summary>
    /// Buttons count as held only through Hold, never from a real keyboard or pad, unlike the
    /// game's ZInput. A button held during frame N reports down only on frame N+1.
    /// </summary>
    public static bool GetButton(string name) => held.ContainsKey(name);
    public static bool GetButtonDown(string name) => held.TryGetValue(name, out int frame) && frame == Time.frameCount;

    internal static void Hold(string name, bool down)
    {
        if (!down)
            held.Remove(name);
        else if (!held.ContainsKey(name))
            held[name] = Time.frameCount + 1;
    }

    internal static void Reset() => held.Clear();
}

public static class Utils
{
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int cut = name.IndexOf('(');
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }

    public static Camera GetMainCamera() => GameCamera.instance != null ? GameCamera.instance.m_camera : null;
    public static float LengthXZ(Vector3 v) => Mathf.Sqrt(v.x * v.x + v.z * v.z);
    public static float DistanceXZ(Vector3 a, Vector3 b) => LengthXZ(a - b);
}
