// Stand-in for the game's networking for one machine that is both server and client: ZNet, ZNetPeer, ZRpc, ZRoutedRpc, ZNetView, ZNetScene, ZSyncTransform.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using UnityEngine;
public class World
{
    public string m_name = "World";
    public string m_seedName = "";
    public int m_seed;
    public long m_uid;
    public string m_fileName;
    public World() { }
    public World(string name, string seedName) { m_name = name; m_fileName = name; m_seedName = seedName ?? ""; m_seed = m_seedName.GetStableHashCode(); m_uid = ((long)(uint)name.GetStableHashCode() << 20) ^ (uint)m_seed; if (m_uid == 0) m_uid = 1; }
    public string GetDBPath() => Path.Combine(Utils.GetSaveDataPath(FileHelpers.FileSource.Local), "worlds_local", m_fileName + ".db");
}
public struct CrossNetworkUserInfo { public Splatform.PlatformUserID m_id; public string m_displayName; }
public struct SimulationDistance
{
    public int m_activeArea;
    public int m_distantArea;
    public bool m_isDefault;
    public SimulationDistance(int activeArea, int distantArea, bool isDefault) { m_activeArea = activeArea; m_distantArea = distantArea; m_isDefault = isDefault; }
}
public class ZNetPeer
{
    public ZRpc m_rpc;
    public long m_uid;
    public bool m_server;
    public ZDOID m_characterID = ZDOID.None;
    public string m_playerName = "";
    public ZNetPeer(ZRpc rpc, bool server) { m_rpc = rpc; m_server = server; }
}
// Loopback RPC channel: what is invoked reaches the handlers registered on the same channel.
public class ZRpc
{
    public Dictionary<int, Action<ZRpc, object[]>> m_functions = new Dictionary<int, Action<ZRpc, object[]>>();
    public void Register(string name, Action<ZRpc> f) { m_functions[name.GetStableHashCode()] = (r, a) => f(r); }
    public void Register<T>(string name, Action<ZRpc, T> f) { m_functions[name.GetStableHashCode()] = (r, a) => f(r, RoutedMethodBase.Arg<T>(a, 0)); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { m_functions[name.GetStableHashCode()] = (r, a) => f(r, RoutedMethodBase.Arg<T>(a, 0), RoutedMethodBase.Arg<U>(a, 1)); }
    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }
    public void Invoke(string method, params object[] parameters) { if (m_functions.TryGetValue(method.GetStableHashCode(), out var f)) f(this, RoutedMethodBase.Transport(parameters)); }
}
public abstract class RoutedMethodBase
{
    public abstract void Invoke(long sender, object[] args);
    // Arguments travel as copies where the game would serialize them (packages, byte arrays, string lists).
    public static object[] Transport(object[] parameters)
    {
        if (parameters == null) return Array.Empty<object>();
        var result = new object[parameters.Length];
        for (int i = 0; i < parameters.Length; i++)
        {
            object p = parameters[i];
            result[i] = p is ZPackage pkg ? new ZPackage(pkg.GetArray()) : p is byte[] bytes ? bytes.Clone() : p is List<string> list ? new List<string>(list) : p;
        }
        return result;
    }
    public static T Arg<T>(object[] args, int index)
    {
        if (index >= args.Length) throw new ArgumentException("RPC expects at least " + (index + 1) + " arguments, got " + args.Length);
        object o = args[index];
        if (o is T t) return t;
        if (o == null) return default;
        if (o is IConvertible && typeof(IConvertible).IsAssignableFrom(typeof(T)) && !typeof(T).IsEnum) return (T)Convert.ChangeType(o, typeof(T), CultureInfo.InvariantCulture);
        if (typeof(T).IsEnum && o is IConvertible) return (T)Enum.ToObject(typeof(T), o);
        return (T)o;
    }
}
public class RoutedMethod : RoutedMethodBase
{
    readonly Action<long, object[]> m_action;
    public RoutedMethod(Action<long> f) { m_action = (s, a) => f(s); }
    public RoutedMethod(Action<long, object[]> f) { m_action = f; }
    public override void Invoke(long sender, object[] args) => m_action(sender, args);
    public static RoutedMethod Of<T>(Action<long, T> f) => new RoutedMethod((s, a) => f(s, Arg<T>(a, 0)));
    public static RoutedMethod Of<T, U>(Action<long, T, U> f) => new RoutedMethod((s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1)));
    public static RoutedMethod Of<T, U, V>(Action<long, T, U, V> f) => new RoutedMethod((s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2)));
    public static RoutedMethod Of<T, U, V, B>(Action<long, T, U, V, B> f) => new RoutedMethod((s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2), Arg<B>(a, 3)));
    public static RoutedMethod Of<T, U, V, B, K>(Action<long, T, U, V, B, K> f) => new RoutedMethod((s, a) => f(s, Arg<T>(a, 0), Arg<U>(a, 1), Arg<V>(a, 2), Arg<B>(a, 3), Arg<K>(a, 4)));
}
public class ZRoutedRpc
{
    public const long Everybody = 0L;
    public static ZRoutedRpc instance;
    public long m_id;
    public bool m_server;
    public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    public ZRoutedRpc(bool server) { instance = this; m_server = server; m_id = ZDOMan.GetSessionID(); }
    public void SetUID(long uid) { m_id = uid; }
    public long GetServerPeerID() => m_id;
    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = new RoutedMethod(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }
    public void InvokeRoutedRPC(string methodName, params object[] parameters) => InvokeRoutedRPC(GetServerPeerID(), methodName, parameters);
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters) => InvokeRoutedRPC(targetPeerID, ZDOID.None, methodName, parameters);
    // One machine: this peer, the server, everybody and any other id are all handled here at once, with this peer as sender.
    public void InvokeRoutedRPC(long targetPeerID, ZDOID targetZDO, string methodName, params object[] parameters)
    {
        // The target peer id is ignored, and the handler runs once, synchronously, before this
        // call returns. In the game a call addressed to another specific peer is sent over the
        // network and does not run this machine's handlers.
        HandleRoutedRPC(m_id, targetZDO, methodName.GetStableHashCode(), RoutedMethodBase.Transport(parameters));
    }
    public void HandleRoutedRPC(long sender, ZDOID targetZDO, int methodHash, object[] args)
    {
        if (targetZDO.IsNone()) { if (m_functions.TryGetValue(methodHash, out var method)) method.Invoke(sender, args); return; }
        ZDO zdo = ZDOMan.instance?.GetZDO(targetZDO);
        if (zdo == null) return;
        ZNetView view = ZNetScene.instance?.FindInstance(zdo);
        if (view != null) view.HandleRoutedRPC(sender, methodHash, args);
    }
}
public class ZNet : MonoBehaviour
{
    public struct PlayerInfo
    {
        public string m_name;
        public string m_host;
        public ZDOID m_characterID;
        public CrossNetworkUserInfo m_userInfo;
        public string m_serverAssignedDisplayName;
        public bool m_publicPosition;
        public Vector3 m_position;
    }
    public static ZNet instance;
    public static World m_world;
    // Game time in seconds at the start of a new world, and this machine's platform user.
    public static double s_startTime = 1620.0;
    public static Splatform.PlatformUserID s_localUser = new Splatform.PlatformUserID("Steam", "76561190000000001");
    public static bool m_isServer = true;
    public double m_netTime;
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_referencePosition;
    public bool m_publicReferencePosition;
    public List<ZNetPeer> m_peers = new List<ZNetPeer>();
    public List<PlayerInfo> m_players = new List<PlayerInfo>();
    public ZDOMan m_zdoMan;
    public ZRoutedRpc m_routedRpc;
    public void Awake()
    {
        instance = this;
        if (m_world == null) m_world = new World("World", "standin");
        m_netTime = s_startTime;
        m_zdoMan = ZDOMan.instance ?? new ZDOMan();
        m_routedRpc = ZRoutedRpc.instance ?? new ZRoutedRpc(true);
        m_routedRpc.SetUID(ZDOMan.GetSessionID());
        if (WorldGenerator.instance == null || WorldGenerator.instance.m_world != m_world) WorldGenerator.Initialize(m_world);
        LoadWorld();
    }
    public void Update() { m_netTime += Time.deltaTime; SyncLocalPlayer(); UpdatePlayerList(); }
    // The local character's ZDO follows it (as the player prefab's transform sync does), so it stays in its own active area.
    void SyncLocalPlayer()
    {
        Player player = Player.m_localPlayer;
        if (player == null || player.GetComponent<ZSyncTransform>() != null) return;
        ZNetView nview = player.GetComponent<ZNetView>();
        if (nview == null || !nview.IsOwner()) return;
        nview.GetZDO().SetPosition(player.transform.position); nview.GetZDO().SetRotation(player.transform.rotation);
    }
    ZDOID CharacterID()
    {
        if (!m_characterID.IsNone()) return m_characterID;
        ZNetView nview = Player.m_localPlayer != null ? Player.m_localPlayer.GetComponent<ZNetView>() : null;
        return nview != null && nview.GetZDO() != null ? nview.GetZDO().m_uid : ZDOID.None;
    }
    public void OnDestroy()
    {
        if (instance != this) return;
        m_zdoMan?.ShutDown();
        if (ZRoutedRpc.instance == m_routedRpc) ZRoutedRpc.instance = null;
        instance = null;
    }
    public bool IsServer() => m_isServer;
    /// <summary>
    /// Always false in this stub, so code that branches on a dedicated server only ever takes the
    /// listen-server path. In the game this reports whether the process runs as a dedicated server.
    /// </summary>
    public bool IsDedicated() => false;
    public DateTime GetTime() => new DateTime((long)(m_netTime * TimeSpan.TicksPerSecond));
    public double GetTimeSeconds() => m_netTime;
    public float GetWrappedDayTimeSeconds() { long day = EnvMan.instance != null ? EnvMan.instance.m_dayLengthSec : 1200L; return (float)(m_netTime % day); }
    public void SetNetTime(double time) { m_netTime = time; }
    public long GetWorldUID() => m_world != null ? m_world.m_uid : 0L;
    public List<ZNetPeer> GetPeers() => m_peers;
    public ZNetPeer GetPeer(long uid) { foreach (ZNetPeer p in m_peers) if (p.m_uid == uid) return p; return null; }
    public List<PlayerInfo> GetPlayerList() => m_players;
    public void SetCharacterID(ZDOID id) { m_characterID = id; UpdatePlayerList(); }
    public void SetReferencePosition(Vector3 pos) { m_referencePosition = pos; }
    public Vector3 GetReferencePosition()
    {
        // The local player's position as last synced to its ZDO, so the area never moves ahead of the player's own object.
        Player player = Player.m_localPlayer;
        if (player != null) m_referencePosition = player.m_nview != null && player.m_nview.IsValid() ? player.m_nview.GetZDO().GetPosition() : player.transform.position;
        return m_referencePosition;
    }
    // The host's own character is in the player list once it has one, as on a listen server.
    public void UpdatePlayerList()
    {
        m_players.Clear();
        Player player = Player.m_localPlayer;
        ZDOID id = CharacterID();
        if (id.IsNone() && player == null) return;
        string name = Game.instance?.GetPlayerProfile()?.GetName() ?? "";
        m_players.Add(new PlayerInfo { m_name = name, m_host = "", m_characterID = id, m_userInfo = new CrossNetworkUserInfo { m_id = s_localUser, m_displayName = name }, m_serverAssignedDisplayName = name, m_publicPosition = m_publicReferencePosition, m_position = GetReferencePosition() });
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public SimulationDistance GetSyncedSimulationDistance()
    {
        ZoneSystem zs = ZoneSystem.instance;
        return new SimulationDistance(zs != null ? zs.m_activeArea : 2, zs != null ? zs.m_activeDistantArea : 1, true);
    }
    // World save: game time, persistent objects and global keys, written to worlds_local/<world>.db under the save folder.
    public void Save(bool sync, bool saveOtherPlayerProfiles = false, bool waitForNextFrame = false)
    {
        // The sync, saveOtherPlayerProfiles and waitForNextFrame flags have no effect here, and
        // the file layout (a version of 1, net time, objects, global keys) is this stub's own
        // rather than the game's world file format. Only LoadWorld below reads it back.
        if (m_world == null || ZDOMan.instance == null) return;
        var pkg = new ZPackage();
        pkg.Write(1); pkg.Write(m_netTime);
        ZDOMan.instance.SaveAsync(pkg);
        var keys = ZoneSystem.instance != null ? ZoneSystem.instance.GetGlobalKeys() : new List<string>();
        pkg.Write(keys);
        string path = m_world.GetDBPath();
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllBytes(path + ".new", pkg.GetArray());
        File.Move(path + ".new", path, true);
    }
    public bool LoadWorld()
    {
        if (m_world == null || ZDOMan.instance == null) return false;
        string path = m_world.GetDBPath();
        if (!File.Exists(path)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        if (pkg.ReadInt() != 1) return false;
        m_netTime = pkg.ReadDouble();
        ZDOMan.instance.Load(pkg);
        m_loadedGlobalKeys = pkg.ReadStringList();
        if (ZoneSystem.instance != null) { foreach (string k in m_loadedGlobalKeys) ZoneSystem.instance.SetGlobalKey(k); m_loadedGlobalKeys = null; }
        return true;
    }
    public List<string> m_loadedGlobalKeys;
}
public class ZNetView : MonoBehaviour
{
    public const long Everybody = 0L;
    public static bool m_forceDisableInit;
    public static bool m_useInitZDO;
    public static ZDO m_initZDO;
    public bool m_persistent;
    public bool m_distant;
    public ZDO.ObjectType m_type;
    public bool m_syncInitialScale;
    [NonSerialized] public ZDO m_zdo;
    [NonSerialized] public Rigidbody m_body;
    [NonSerialized] public Dictionary<int, RoutedMethodBase> m_functions = new Dictionary<int, RoutedMethodBase>();
    public void Awake()
    {
        m_zdo = null;
        if (m_forceDisableInit) return;
        m_body = GetComponent<Rigidbody>();
        if (m_useInitZDO && m_initZDO != null)
        {
            m_zdo = m_initZDO; m_initZDO = null;
            Vector3 scale = m_zdo.GetVec3(ZDOVars.s_scaleHash, Vector3.zero);
            if (m_syncInitialScale && scale != Vector3.zero) transform.localScale = scale;
        }
        else
        {
            if (ZDOMan.instance == null) return;
            m_zdo = ZDOMan.instance.CreateNewZDO(transform.position, GetPrefabName().GetStableHashCode());
            m_zdo.Persistent = m_persistent; m_zdo.Type = m_type; m_zdo.Distant = m_distant;
            m_zdo.SetRotation(transform.rotation);
            if (m_syncInitialScale) m_zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(m_zdo, this); else m_zdo.Created = true;
    }
    public void OnDestroy() { if (m_zdo != null && ZNetScene.instance != null) ZNetScene.instance.OnViewDestroyed(this); }
    public string GetPrefabName() => Utils.GetPrefabName(gameObject);
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null && ZDOMan.instance != null && ZDOMan.instance.GetZDO(m_zdo.m_uid) == m_zdo;
    public bool IsOwner() => IsValid() && m_zdo.IsOwner();
    public bool HasOwner() => IsValid() && m_zdo.HasOwner();
    public void ClaimOwnership() { if (IsValid() && !IsOwner()) m_zdo.SetOwner(ZDOMan.GetSessionID()); }
    public void ResetZDO() { m_zdo = null; }
    public void Destroy() { if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject); else UnityEngine.Object.Destroy(gameObject); }
    public void Register(string name, Action<long> f) { m_functions[name.GetStableHashCode()] = new RoutedMethod(f); }
    public void Register<T>(string name, Action<long, T> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Register<T, U>(string name, Action<long, T, U> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Register<T, U, V, B>(string name, Action<long, T, U, V, B> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Register<T, U, V, B, K>(string name, Action<long, T, U, V, B, K> f) { m_functions[name.GetStableHashCode()] = RoutedMethod.Of(f); }
    public void Unregister(string name) { m_functions.Remove(name.GetStableHashCode()); }
    public void InvokeRPC(long targetID, string method, params object[] parameters)
    {
        if (m_zdo == null) return;
        if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(targetID, m_zdo.m_uid, method, parameters);
        else HandleRoutedRPC(ZDOMan.GetSessionID(), method.GetStableHashCode(), RoutedMethodBase.Transport(parameters));
    }
    public void InvokeRPC(string method, params object[] parameters) { if (m_zdo != null) InvokeRPC(m_zdo.GetOwner(), method, parameters); }
    public void HandleRoutedRPC(long sender, int methodHash, object[] args) { if (m_functions.TryGetValue(methodHash, out var method)) method.Invoke(sender, args); }
}
public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    public List<GameObject> m_nonNetViewPrefabs = new List<GameObject>();
    public Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();
    public Dictionary<ZDO, ZNetView> m_instances = new Dictionary<ZDO, ZNetView>();
    public List<ZDO> m_tempCurrentObjects = new List<ZDO>();
    public List<ZDO> m_tempCurrentDistantObjects = new List<ZDO>();
    public HashSet<int> m_missingPrefabs = new HashSet<int>();
    public void Awake()
    {
        instance = this;
        foreach (GameObject p in m_prefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
        foreach (GameObject p in m_nonNetViewPrefabs) if (p != null) m_namedPrefabs[p.name.GetStableHashCode()] = p;
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void AddPrefab(GameObject prefab) { if (prefab == null) return; if (!m_prefabs.Contains(prefab)) m_prefabs.Add(prefab); m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab; }
    public GameObject GetPrefab(string name) => GetPrefab(name.GetStableHashCode());
    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject go) ? go : null;
    public void AddInstance(ZDO zdo, ZNetView nview) { zdo.Created = true; m_instances[zdo] = nview; }
    public ZNetView FindInstance(ZDO zdo) => zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && v != null ? v : null;
    public GameObject FindInstance(ZDOID id) { ZNetView v = FindInstance(ZDOMan.instance?.GetZDO(id)); return v != null ? v.gameObject : null; }
    public void Destroy(GameObject go)
    {
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null)
        {
            ZDO zdo = nview.GetZDO(); nview.ResetZDO(); m_instances.Remove(zdo);
            if (zdo.IsOwner()) ZDOMan.instance?.DestroyZDO(zdo);
        }
        UnityEngine.Object.Destroy(go);
    }
    public void OnZDODestroyed(ZDO zdo)
    {
        if (!m_instances.TryGetValue(zdo, out ZNetView view)) return;
        m_instances.Remove(zdo);
        if (view != null) { view.ResetZDO(); UnityEngine.Object.Destroy(view.gameObject); }
    }
    public void OnViewDestroyed(ZNetView view)
    {
        ZDO zdo = view.GetZDO();
        if (zdo != null && m_instances.TryGetValue(zdo, out ZNetView v) && (v == view || v == null)) { m_instances.Remove(zdo); zdo.Created = false; }
    }
    // Area rule: a point is active when its zone is within the synced active area (in zones) of the reference position.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool PointInsideActiveArea(Vector3 point)
    {
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().m_activeArea : 2;
        return InActiveArea(ZoneSystem.GetZone(point), ZoneSystem.GetZone(ReferencePosition()), area);
    }
    public static bool InActiveArea(Vector2i zone, Vector3 refPoint) => InActiveArea(zone, ZoneSystem.GetZone(refPoint), ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2);
    public static bool InActiveArea(Vector2i zone, Vector2i refCenterZone, int area) => Math.Abs(zone.x - refCenterZone.x) <= area && Math.Abs(zone.y - refCenterZone.y) <= area;
    public static Vector3 ReferencePosition() => ZNet.instance != null ? ZNet.instance.GetReferencePosition() : Vector3.zero;
    public bool IsAreaReady(Vector3 point)
    {
        if (ZoneSystem.instance == null || !ZoneSystem.instance.IsZoneLoaded(point) || ZDOMan.instance == null) return false;
        Vector2i zone = ZoneSystem.GetZone(point);
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
            if (!zdo.Created && zdo.GetSector() == zone && GetPrefab(zdo.GetPrefab()) != null) return false;
        return true;
    }
    public void Update()
    {
        if (ZNet.instance == null || ZDOMan.instance == null) return;
        Vector3 refPos = ReferencePosition();
        ZDOMan.instance.ReleaseNearbyZDOS(refPos, ZDOMan.GetSessionID());
        m_tempCurrentObjects.Clear(); m_tempCurrentDistantObjects.Clear();
        SimulationDistance sim = ZNet.instance.GetSyncedSimulationDistance();
        Vector2i center = ZoneSystem.GetZone(refPos);
        foreach (ZDO zdo in ZDOMan.instance.m_objectsByID.Values)
        {
            if (PointInsideActiveArea(zdo.GetPosition())) m_tempCurrentObjects.Add(zdo);
            else if (zdo.Distant && InActiveArea(zdo.GetSector(), center, sim.m_activeArea + sim.m_distantArea)) m_tempCurrentDistantObjects.Add(zdo);
        }
        CreateObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
        RemoveObjects(m_tempCurrentObjects, m_tempCurrentDistantObjects);
    }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void CreateObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        foreach (ZDO zdo in currentNearObjects.ToArray()) if (!zdo.Created) CreateObject(zdo);
        foreach (ZDO zdo in currentDistantObjects.ToArray()) if (!zdo.Created) CreateObject(zdo);
    }
    public GameObject CreateObject(ZDO zdo)
    {
        GameObject prefab = GetPrefab(zdo.GetPrefab());
        if (prefab == null) { if (m_missingPrefabs.Add(zdo.GetPrefab())) Debug.LogWarning("Missing prefab for ZDO " + zdo.m_uid + " (hash " + zdo.GetPrefab() + ")"); return null; }
        ZNetView.m_useInitZDO = true; ZNetView.m_initZDO = zdo;
        GameObject go;
        try { go = UnityEngine.Object.Instantiate(prefab, zdo.GetPosition(), zdo.GetRotation()); }
        finally { ZNetView.m_useInitZDO = false; }
        if (ZNetView.m_initZDO == zdo) { ZNetView.m_initZDO = null; Debug.LogWarning("Prefab " + prefab.name + " has no ZNetView that took its ZDO"); UnityEngine.Object.Destroy(go); return null; }
        zdo.Created = true;
        return go;
    }
    public void RemoveObjects(List<ZDO> currentNearObjects, List<ZDO> currentDistantObjects)
    {
        var keep = new HashSet<ZDO>(currentNearObjects); keep.UnionWith(currentDistantObjects);
        foreach (var kv in new List<KeyValuePair<ZDO, ZNetView>>(m_instances))
        {
            ZDO zdo = kv.Key; ZNetView view = kv.Value;
            if (view == null) { m_instances.Remove(zdo); zdo.Created = false; continue; }
            if (keep.Contains(zdo)) continue;
            if (!zdo.Persistent && zdo.IsOwner()) { ZDOMan.instance.DestroyZDO(zdo); continue; }
            m_instances.Remove(zdo); zdo.Created = false; view.ResetZDO(); UnityEngine.Object.Destroy(view.gameObject);
        }
    }
}
public class ZSyncTransform : MonoBehaviour
{
    public bool m_syncPosition = true;
    public bool m_syncRotation = true;
    public bool m_syncScale;
    public bool m_syncBodyVelocity;
    public bool m_useGravity = true;
    public bool m_isKinematicBody;
    public ZNetView m_nview;
    public Rigidbody m_body;
    public void Awake() { m_nview = GetComponent<ZNetView>(); m_body = GetComponent<Rigidbody>(); }
    // The owner writes its transform (and body velocity) to the ZDO; anyone else follows the ZDO.
    public void LateUpdate()
    {
        if (m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        if (m_nview.IsOwner())
        {
            if (m_syncPosition) zdo.SetPosition(transform.position);
            if (m_syncRotation) zdo.SetRotation(transform.rotation);
            if (m_syncScale) zdo.Set(ZDOVars.s_scaleHash, transform.localScale);
            if (m_body != null) { m_body.useGravity = m_useGravity; zdo.Set(ZDOVars.s_velHash, m_body.linearVelocity); if (m_syncBodyVelocity) zdo.Set(ZDOVars.s_bodyAVelHash, m_body.angularVelocity); }
        }
        else
        {
            // A non-owner snaps straight to the ZDO's position and rotation each frame. The game's
            // class smooths toward the synced values instead.
            if (m_syncPosition) transform.position = zdo.GetPosition();
            if (m_syncRotation) transform.rotation = zdo.GetRotation();
            if (m_body != null && m_isKinematicBody) m_body.isKinematic = true;
        }
    }
    public Vector3 GetVelocity() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().GetVec3(ZDOVars.s_velHash, Vector3.zero) : Vector3.zero;
}
