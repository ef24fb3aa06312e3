// Stand-in for the game's ZDO object store: ZDOID, ZDO (typed key/value data with owner and revision), ZDOExtraData (the value tables), ZDOVars, ZDOPool and ZDOMan.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
public struct ZDOID : IEquatable<ZDOID>, IComparable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);
    public long UserID { get; }
    public uint ID { get; }
    public ZDOID(long userID, uint id) { UserID = userID; ID = id; }
    public ZDOID(BinaryReader reader) { UserID = reader.ReadInt64(); ID = reader.ReadUInt32(); }
    public bool IsNone() => UserID == 0L && ID == 0u;
    public static bool operator ==(ZDOID a, ZDOID b) => a.UserID == b.UserID && a.ID == b.ID;
    public static bool operator !=(ZDOID a, ZDOID b) => !(a == b);
    public bool Equals(ZDOID other) => this == other;
    public override bool Equals(object obj) => obj is ZDOID o && this == o;
    public override int GetHashCode() => UserID.GetHashCode() ^ ((int)ID * 31);
    public int CompareTo(ZDOID other) { int c = UserID.CompareTo(other.UserID); return c != 0 ? c : ID.CompareTo(other.ID); }
    public override string ToString() => UserID + ":" + ID;
}
public static class ZDOExtraData
{
    public enum ConnectionType : byte { None = 0, Portal = 1, SyncTransform = 2, Spawned = 3, Target = 16 }
    public class ZDOConnection { public ConnectionType m_type; public ZDOID m_target = ZDOID.None; public ZDOConnection(ConnectionType type, ZDOID target) { m_type = type; m_target = target; } }
    public static Dictionary<ZDOID, Dictionary<int, float>> s_floats = new Dictionary<ZDOID, Dictionary<int, float>>();
    public static Dictionary<ZDOID, Dictionary<int, Vector3>> s_vec3 = new Dictionary<ZDOID, Dictionary<int, Vector3>>();
    public static Dictionary<ZDOID, Dictionary<int, Quaternion>> s_quats = new Dictionary<ZDOID, Dictionary<int, Quaternion>>();
    public static Dictionary<ZDOID, Dictionary<int, int>> s_ints = new Dictionary<ZDOID, Dictionary<int, int>>();
    public static Dictionary<ZDOID, Dictionary<int, long>> s_longs = new Dictionary<ZDOID, Dictionary<int, long>>();
    public static Dictionary<ZDOID, Dictionary<int, string>> s_strings = new Dictionary<ZDOID, Dictionary<int, string>>();
    public static Dictionary<ZDOID, Dictionary<int, byte[]>> s_byteArrays = new Dictionary<ZDOID, Dictionary<int, byte[]>>();
    public static Dictionary<ZDOID, ZDOConnection> s_connections = new Dictionary<ZDOID, ZDOConnection>();
    public static bool TryGet<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id, int hash, out T value)
    {
        if (table.TryGetValue(id, out var values) && values.TryGetValue(hash, out value)) return true;
        value = default; return false;
    }
    // Stores the value; true when it differs from what was stored.
    public static bool Set<T>(Dictionary<ZDOID, Dictionary<int, T>> table, ZDOID id, int hash, T value)
    {
        if (!table.TryGetValue(id, out var values)) table[id] = values = new Dictionary<int, T>();
        if (values.TryGetValue(hash, out T old) && EqualityComparer<T>.Default.Equals(old, value)) return false;
        values[hash] = value; return true;
    }
    public static void Release(ZDOID id)
    {
        s_floats.Remove(id); s_vec3.Remove(id); s_quats.Remove(id); s_ints.Remove(id); s_longs.Remove(id); s_strings.Remove(id); s_byteArrays.Remove(id); s_connections.Remove(id);
    }
}
public class ZDO
{
    public enum ObjectType : byte { Default, Prioritized, Solid, Terrain }
    public ZDOID m_uid = ZDOID.None;
    public Vector3 m_position;
    public Vector3 m_rotation;
    public int m_prefab;
    public long m_owner;
    public bool Persistent { get; set; }
    public bool Distant { get; set; }
    public bool Created { get; set; }
    public ObjectType Type { get; set; }
    public uint DataRevision { get; set; }
    public ushort OwnerRevision { get; set; }
    public ZDO() { }
    public ZDO(ZDOID id, Vector3 position) { m_uid = id; m_position = position; }
    public void IncreaseDataRevision() { DataRevision++; }
    public void IncreaseOwnerRevision() { OwnerRevision++; }
    // Owner
    public long GetOwner() => m_owner;
    public bool HasOwner() => m_owner != 0L;
    public bool IsOwner() => m_owner != 0L && m_owner == ZDOMan.GetSessionID();
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetOwner(long uid) { if (m_owner == uid) return; m_owner = uid; IncreaseOwnerRevision(); }
    public void SetOwnerInternal(long uid) { m_owner = uid; }
    // Prefab, transform
    public int GetPrefab() => m_prefab;
    public void SetPrefab(int prefab) { if (m_prefab == prefab) return; m_prefab = prefab; IncreaseDataRevision(); }
    public Vector3 GetPosition() => m_position;
    public void SetPosition(Vector3 pos) { if (m_position == pos) return; m_position = pos; IncreaseDataRevision(); }
    public Vector2i GetSector() => ZoneSystem.GetZone(m_position);
    public Quaternion GetRotation() => Quaternion.Euler(m_rotation);
    public void SetRotation(Quaternion rot) { Vector3 e = rot.eulerAngles; if (m_rotation == e) return; m_rotation = e; IncreaseDataRevision(); }
    // Typed values
    void Changed(bool changed) { if (changed) IncreaseDataRevision(); }
    public void Set(string name, float value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, float value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_floats, m_uid, hash, value));
    public void Set(string name, Vector3 value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Vector3 value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_vec3, m_uid, hash, value));
    public void Set(string name, Quaternion value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, Quaternion value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_quats, m_uid, hash, value));
    public void Set(string name, int value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, int value, bool okForNotOwner = false) => Changed(ZDOExtraData.Set(ZDOExtraData.s_ints, m_uid, hash, value));
    public void Set(string name, bool value) => Set(name.GetStableHashCode(), value ? 1 : 0);
    public void Set(int hash, bool value) => Set(hash, value ? 1 : 0);
    public void Set(string name, long value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, long value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_longs, m_uid, hash, value));
    public void Set(string name, string value) => Set(name.GetStableHashCode(), value);
    public void Set(int hash, string value) => Changed(ZDOExtraData.Set(ZDOExtraData.s_strings, m_uid, hash, value ?? ""));
    public void Set(string name, byte[] bytes) => Set(name.GetStableHashCode(), bytes);
    public void Set(int hash, byte[] bytes) { if (!ZDOExtraData.s_byteArrays.TryGetValue(m_uid, out var v)) ZDOExtraData.s_byteArrays[m_uid] = v = new Dictionary<int, byte[]>(); v[hash] = bytes == null ? null : (byte[])bytes.Clone(); IncreaseDataRevision(); }
    public void Set(string name, ZDOID id) => Set(GetHashZDOID(name), id);
    public void Set(KeyValuePair<int, int> hashPair, ZDOID id) { Set(hashPair.Key, id.UserID); Set(hashPair.Value, (long)id.ID); }
    public static KeyValuePair<int, int> GetHashZDOID(string name) => new KeyValuePair<int, int>((name + "_u").GetStableHashCode(), (name + "_i").GetStableHashCode());
    public float GetFloat(string name, float defaultValue = 0f) => GetFloat(name.GetStableHashCode(), defaultValue);
    public float GetFloat(int hash, float defaultValue = 0f) => ZDOExtraData.TryGet(ZDOExtraData.s_floats, m_uid, hash, out float v) ? v : defaultValue;
    public bool GetFloat(string name, out float value) => ZDOExtraData.TryGet(ZDOExtraData.s_floats, m_uid, name.GetStableHashCode(), out value);
    public Vector3 GetVec3(string name, Vector3 defaultValue) => GetVec3(name.GetStableHashCode(), defaultValue);
    public Vector3 GetVec3(int hash, Vector3 defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.s_vec3, m_uid, hash, out Vector3 v) ? v : defaultValue;
    public bool GetVec3(string name, out Vector3 value) => ZDOExtraData.TryGet(ZDOExtraData.s_vec3, m_uid, name.GetStableHashCode(), out value);
    public Quaternion GetQuaternion(string name, Quaternion defaultValue) => GetQuaternion(name.GetStableHashCode(), defaultValue);
    public Quaternion GetQuaternion(int hash, Quaternion defaultValue) => ZDOExtraData.TryGet(ZDOExtraData.s_quats, m_uid, hash, out Quaternion v) ? v : defaultValue;
    public int GetInt(string name, int defaultValue = 0) => GetInt(name.GetStableHashCode(), defaultValue);
    public int GetInt(int hash, int defaultValue = 0) => ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, hash, out int v) ? v : defaultValue;
    public bool GetInt(string name, out int value) => ZDOExtraData.TryGet(ZDOExtraData.s_ints, m_uid, name.GetStableHashCode(), out value);
    public bool GetBool(string name, bool defaultValue = false) => GetBool(name.GetStableHashCode(), defaultValue);
    public bool GetBool(int hash, bool defaultValue = false) => GetInt(hash, defaultValue ? 1 : 0) != 0;
    public long GetLong(string name, long defaultValue = 0L) => GetLong(name.GetStableHashCode(), defaultValue);
    public long GetLong(int hash, long defaultValue = 0L) => ZDOExtraData.TryGet(ZDOExtraData.s_longs, m_uid, hash, out long v) ? v : defaultValue;
    public string GetString(string name, string defaultValue = "") => GetString(name.GetStableHashCode(), defaultValue);
    public string GetString(int hash, string defaultValue = "") => ZDOExtraData.TryGet(ZDOExtraData.s_strings, m_uid, hash, out string v) ? v : defaultValue;
    public bool GetString(string name, out string value) => ZDOExtraData.TryGet(ZDOExtraData.s_strings, m_uid, name.GetStableHashCode(), out value);
    public byte[] GetByteArray(string name, byte[] defaultValue = null) => GetByteArray(name.GetStableHashCode(), defaultValue);
    public byte[] GetByteArray(int hash, byte[] defaultValue = null) => ZDOExtraData.TryGet(ZDOExtraData.s_byteArrays, m_uid, hash, out byte[] v) ? v : defaultValue;
    public ZDOID GetZDOID(string name) => GetZDOID(GetHashZDOID(name));
    public ZDOID GetZDOID(KeyValuePair<int, int> hashPair) { long user = GetLong(hashPair.Key, 0L); uint id = (uint)GetLong(hashPair.Value, 0L); return user == 0L || id == 0u ? ZDOID.None : new ZDOID(user, id); }
    // Connections
    public ZDOExtraData.ZDOConnection GetConnection() => ZDOExtraData.s_connections.TryGetValue(m_uid, out var c) ? c : null;
    public ZDOID GetConnectionZDOID(ZDOExtraData.ConnectionType type) { var c = GetConnection(); return c != null && (c.m_type & ~ZDOExtraData.ConnectionType.Target) == (type & ~ZDOExtraData.ConnectionType.Target) ? c.m_target : ZDOID.None; }
    // Serialization: flags, prefab, rotation, then every value table and the connection.
    public void Serialize(ZPackage pkg)
    {
        pkg.Write((Persistent ? 1 : 0) | (Distant ? 2 : 0) | ((int)Type << 2));
        pkg.Write(m_prefab);
        pkg.Write(m_rotation);
        WriteTable(pkg, ZDOExtraData.s_floats, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_vec3, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_quats, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_ints, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_longs, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_strings, (p, v) => p.Write(v));
        WriteTable(pkg, ZDOExtraData.s_byteArrays, (p, v) => p.Write(v ?? Array.Empty<byte>()));
        var c = GetConnection();
        pkg.Write(c != null); if (c != null) { pkg.Write((byte)c.m_type); pkg.Write(c.m_target); }
    }
    public void Deserialize(ZPackage pkg)
    {
        int flags = pkg.ReadInt();
        Persistent = (flags & 1) != 0; Distant = (flags & 2) != 0; Type = (ObjectType)((flags >> 2) & 3);
        m_prefab = pkg.ReadInt();
        m_rotation = pkg.ReadVector3();
        ReadTable(pkg, ZDOExtraData.s_floats, p => p.ReadSingle());
        ReadTable(pkg, ZDOExtraData.s_vec3, p => p.ReadVector3());
        ReadTable(pkg, ZDOExtraData.s_quats, p => p.ReadQuaternion());
        ReadTable(pkg, ZDOExtraData.s_ints, p => p.ReadInt());
        ReadTable(pkg, ZDOExtraData.s_longs, p => p.ReadLong());
        ReadTable(pkg, ZDOExtraData.s_strings, p => p.ReadString());
        ReadTable(pkg, ZDOExtraData.s_byteArrays, p => p.ReadByteArray());
        if (pkg.ReadBool()) { var type = (ZDOExtraData.ConnectionType)pkg.ReadByte(); ZDOExtraData.s_connections[m_uid] = new ZDOExtraData.ZDOConnection(type, pkg.ReadZDOID()); }
    }
    void WriteTable<T>(ZPackage pkg, Dictionary<ZDOID, Dictionary<int, T>> table, Action<ZPackage, T> write)
    {
        if (!table.TryGetValue(m_uid, out var values)) { pkg.Write(0); return; }
        pkg.Write(values.Count);
        foreach (var kv in values) { pkg.Write(kv.Key); write(pkg, kv.Value); }
    }
    void ReadTable<T>(ZPackage pkg, Dictionary<ZDOID, Dictionary<int, T>> table, Func<ZPackage, T> read)
    {
        int count = pkg.ReadInt();
        if (count < 0 || count > pkg.Size()) throw new EndOfStreamException("ZDO value count " + count + " exceeds the data");
        if (count == 0) return;
        if (!table.TryGetValue(m_uid, out var values)) table[m_uid] = values = new Dictionary<int, T>();
        for (int i = 0; i < count; i++) { int key = pkg.ReadInt(); values[key] = read(pkg); }
    }
    // Full record for world saves: id, owner-free state, position and the serialized data.
    public void Save(ZPackage pkg) { pkg.Write(m_uid); pkg.Write(m_position); var data = new ZPackage(); Serialize(data); pkg.Write(data); }
    public static ZDO Load(ZPackage pkg) { var zdo = new ZDO(pkg.ReadZDOID(), pkg.ReadVector3()); zdo.Deserialize(pkg.ReadPackage()); return zdo; }
    public override string ToString() => "ZDO " + m_uid + " prefab " + m_prefab;
}
public static class ZDOVars
{
    public static readonly int s_health = "health".GetStableHashCode();
    public static readonly int s_maxHealth = "max_health".GetStableHashCode();
    public static readonly int s_level = "level".GetStableHashCode();
    public static readonly int s_hooked = "hooked".GetStableHashCode();
    public static readonly int s_playerID = "playerID".GetStableHashCode();
    public static readonly int s_playerName = "playerName".GetStableHashCode();
    public static readonly int s_creator = "creator".GetStableHashCode();
    public static readonly int s_relPosHash = "relPos".GetStableHashCode();
    public static readonly int s_rightItem = "RightItem".GetStableHashCode();
    public static readonly int s_leftItem = "LeftItem".GetStableHashCode();
    public static readonly int s_chestItem = "ChestItem".GetStableHashCode();
    public static readonly int s_legItem = "LegItem".GetStableHashCode();
    public static readonly int s_helmetItem = "HelmetItem".GetStableHashCode();
    public static readonly int s_shoulderItem = "ShoulderItem".GetStableHashCode();
    public static readonly int s_utilityItem = "UtilityItem".GetStableHashCode();
    public static readonly int s_rodOwner = "rodOwner".GetStableHashCode();
    public static readonly int s_scaleHash = "scale".GetStableHashCode();
    public static readonly int s_items = "items".GetStableHashCode();
    public static readonly int s_tamed = "tamed".GetStableHashCode();
    public static readonly int s_dead = "dead".GetStableHashCode();
    public static readonly int s_stamina = "stamina".GetStableHashCode();
    public static readonly int s_velHash = "vel".GetStableHashCode();
    public static readonly int s_bodyAVelHash = "body_avel".GetStableHashCode();
    public static readonly int s_startTime = "StartTime".GetStableHashCode();
}
// Hands out ZDOs (the game recycles them; here each is new).
public static class ZDOPool { public static ZDO Create(ZDOID id, Vector3 position) => new ZDO(id, position); }
public class ZDOMan
{
    public static ZDOMan instance;
    // This machine's session (peer) id; fixed unless the host sets another before the game starts.
    public static long s_sessionID = 1000000001L;
    public long m_sessionID;
    public uint m_nextUid = 1u;
    public Dictionary<ZDOID, ZDO> m_objectsByID = new Dictionary<ZDOID, ZDO>();
    public List<ZDOID> m_destroySendList = new List<ZDOID>();
    /// <summary>
    /// The width argument is ignored here, while the game's ZDOMan uses it to size its grid of
    /// per-sector object lists; the session id is also copied from the static field rather than
    /// generated at random as the game does.
    /// </summary>
    public ZDOMan(int width = 0) { instance = this; m_sessionID = s_sessionID; }
    public static long GetSessionID() => instance != null ? instance.m_sessionID : s_sessionID;
    public ZDO CreateNewZDO(Vector3 position, int prefabHash)
    {
        ZDOID id; do { id = new ZDOID(m_sessionID, m_nextUid++); } while (m_objectsByID.ContainsKey(id));
        var zdo = new ZDO(id, position) { m_prefab = prefabHash };
        zdo.SetOwnerInternal(m_sessionID); zdo.DataRevision = 0;
        m_objectsByID[id] = zdo; return zdo;
    }
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position, int prefabHash = 0) { var zdo = new ZDO(uid, position) { m_prefab = prefabHash }; m_objectsByID[uid] = zdo; return zdo; }
    public ZDO GetZDO(ZDOID id) => id.IsNone() ? null : m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;
    public void DestroyZDO(ZDO zdo)
    {
        if (zdo == null || !zdo.IsOwner()) return;
        m_destroySendList.Add(zdo.m_uid);
        HandleDestroyedZDO(zdo.m_uid);
    }
    public void HandleDestroyedZDO(ZDOID uid)
    {
        if (!m_objectsByID.TryGetValue(uid, out ZDO zdo)) return;
        m_objectsByID.Remove(uid);
        ZNetScene.instance?.OnZDODestroyed(zdo);
        ZDOExtraData.Release(uid);
    }
    // Ownerless objects near this peer are taken over, as the game does for objects in a peer's area.
    public void ReleaseNearbyZDOS(Vector3 refPosition, long uid)
    {
        Vector2i zone = ZoneSystem.GetZone(refPosition); int area = ZoneSystem.instance != null ? ZoneSystem.instance.m_activeArea : 2;
        foreach (ZDO zdo in m_objectsByID.Values)
        {
            if (zdo.HasOwner()) continue;
            Vector2i s = zdo.GetSector();
            if (Math.Max(Math.Abs(s.x - zone.x), Math.Abs(s.y - zone.y)) <= area) zdo.SetOwner(uid);
        }
    }
    // World save: persistent objects with their data.
    public void SaveAsync(ZPackage pkg)
    {
        var list = new List<ZDO>(); foreach (ZDO z in m_objectsByID.Values) if (z.Persistent) list.Add(z);
        pkg.Write(m_nextUid); pkg.Write(list.Count); foreach (ZDO z in list) z.Save(pkg);
    }
    public void Load(ZPackage pkg)
    {
        uint next = pkg.ReadUInt(); int count = pkg.ReadInt();
        for (int i = 0; i < count; i++)
        {
            ZDO zdo = ZDO.Load(pkg); zdo.SetOwnerInternal(0L);
            m_objectsByID[zdo.m_uid] = zdo;
            if (zdo.m_uid.UserID == m_sessionID && zdo.m_uid.ID >= next) next = zdo.m_uid.ID + 1;
        }
        m_nextUid = Math.Max(m_nextUid, next);
    }
    public void ShutDown() { foreach (ZDOID id in m_objectsByID.Keys) ZDOExtraData.Release(id); m_objectsByID.Clear(); if (instance == this) instance = null; }
}
