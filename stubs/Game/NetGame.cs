// Stand-in for the game's session objects: Game (profile, saving, kills, rates), PlayerProfile (character file with custom data, stats and spawn points) and Version.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
public class Version
{
    public enum Item { Initial = 100, Current = 110 }
    public static int m_major = 0, m_minor = 221, m_patch = 4;
    /// <summary>
    /// The includeMercurialHash flag is ignored here, so the result is always major.minor.patch.
    /// The game's version appends its build hash when that flag is true.
    /// </summary>
    public static string GetVersionString(bool includeMercurialHash = false) => m_major + "." + m_minor + "." + m_patch;
}
public class Game : MonoBehaviour
{
    public static Game instance;
    public static float m_playerDamageRate = 1f;
    public static float m_enemyDamageRate = 1f;
    public static float m_staminaRate = 1f;
    public static int m_worldLevel;
    // Character file the game opens (the main menu's choice in the real game).
    public static string m_profileFilename = "player";
    public static FileHelpers.FileSource m_profileFileSource = FileHelpers.FileSource.Local;
    public GameObject m_playerPrefab;
    public PlayerProfile m_playerProfile;
    public string m_StartLocation = "StartTemple";
    public bool m_firstSpawn = true;
    public bool m_paused;
    public float m_saveTimer;
    public float m_saveInterval = 1800f;
    public Dictionary<string, int> m_kills = new Dictionary<string, int>();
    public HashSet<int> m_bossKills = new HashSet<int>();
    bool m_rpcRegistered;
    public void Awake()
    {
        instance = this;
        if (m_playerProfile == null) { m_playerProfile = new PlayerProfile(m_profileFilename, m_profileFileSource); m_playerProfile.Load(); }
        RegisterRPCs();
    }
    public void Start() { RegisterRPCs(); }
    void RegisterRPCs()
    {
        if (m_rpcRegistered || ZRoutedRpc.instance == null) return;
        ZRoutedRpc.instance.Register<string, int>("RPC_RegisterKill", RPC_RegisterKill);
        m_rpcRegistered = true;
    }
    public void Update()
    {
        RegisterRPCs();
        m_saveTimer += Time.unscaledDeltaTime;
        if (m_saveTimer > m_saveInterval) { m_saveTimer = 0f; SavePlayerProfile(false); ZNet.instance?.Save(false); }
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public PlayerProfile GetPlayerProfile() => m_playerProfile;
    public static void Pause() { if (instance != null) instance.m_paused = true; }
    // The player's data (custom data) and, when asked, the logout point go into the profile, which is written to its file.
    public void SavePlayerProfile(bool setLogoutPoint, bool isLogout = false)
    {
        m_saveTimer = 0f;
        Player player = Player.m_localPlayer;
        if (player != null)
        {
            m_playerProfile.SavePlayerData(player);
            if (setLogoutPoint) m_playerProfile.SetLogoutPoint(player.transform.position);
        }
        m_playerProfile.Save();
    }
    // Instantiates the player prefab as the local player, fills it from the profile and makes it this peer's character.
    public Player SpawnPlayer(Vector3 spawnPoint)
    {
        if (m_playerPrefab == null) return null;
        GameObject go = UnityEngine.Object.Instantiate(m_playerPrefab, spawnPoint, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player; Player.m_localPlayerExists = player != null;
        if (player != null) { player.SetPlayerID(m_playerProfile.GetPlayerID(), m_playerProfile.GetName()); m_playerProfile.LoadPlayerData(player); }
        ZNetView nview = go.GetComponent<ZNetView>();
        if (nview != null && nview.GetZDO() != null) ZNet.instance?.SetCharacterID(nview.GetZDO().m_uid);
        m_firstSpawn = false;
        return player;
    }
    /// <summary>
    /// The position is ignored and the enemy rate is returned unchanged. The game scales enemy
    /// damage by how many players are near that point.
    /// </summary>
    public float GetDifficultyDamageScaleEnemy(Vector3 pos) => m_enemyDamageRate;
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void RPC_RegisterKill(long sender, string enemyName, int bossNumber)
    {
        m_kills.TryGetValue(enemyName ?? "", out int n); m_kills[enemyName ?? ""] = n + 1;
        if (bossNumber > 0) m_bossKills.Add(bossNumber);
    }
}
public class PlayerProfile
{
    public class WorldPlayerData
    {
        public bool m_haveCustomSpawnPoint, m_haveLogoutPoint, m_haveDeathPoint;
        public Vector3 m_spawnPoint, m_logoutPoint, m_deathPoint;
    }
    public string m_filename;
    public FileHelpers.FileSource m_fileSource;
    public string m_playerName = "Stranger";
    public long m_playerID;
    public string m_startSeed = "";
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public Dictionary<PlayerStatType, float> m_playerStats = new Dictionary<PlayerStatType, float>();
    public Dictionary<string, float> m_itemPickupStats = new Dictionary<string, float>();
    public Dictionary<string, float> m_itemCraftStats = new Dictionary<string, float>();
    public Dictionary<long, WorldPlayerData> m_worldData = new Dictionary<long, WorldPlayerData>();
    public PlayerProfile(string filename = null, FileHelpers.FileSource fileSource = FileHelpers.FileSource.Auto)
    {
        m_filename = filename ?? "";
        m_fileSource = fileSource;
        // In this stub the ID is fixed by the file name, so two profiles with the same file name
        // get the same ID. The game gives a new profile a random ID.
        m_playerID = 1L + (uint)("player:" + m_filename).GetStableHashCode();
    }
    public string GetName() => m_playerName;
    public void SetName(string name) { m_playerName = name; }
    public long GetPlayerID() => m_playerID;
    public string GetPath() => Path.Combine(Utils.GetSaveDataPath(m_fileSource), "characters", m_filename + ".fch");
    WorldPlayerData GetWorldData(long worldUID) { if (!m_worldData.TryGetValue(worldUID, out var d)) m_worldData[worldUID] = d = new WorldPlayerData(); return d; }
    WorldPlayerData Current => GetWorldData(ZNet.instance != null ? ZNet.instance.GetWorldUID() : 0L);
    public bool HaveCustomSpawnPoint() => Current.m_haveCustomSpawnPoint;
    public Vector3 GetCustomSpawnPoint() => Current.m_spawnPoint;
    public void SetCustomSpawnPoint(Vector3 point) { Current.m_haveCustomSpawnPoint = true; Current.m_spawnPoint = point; }
    public void SetLogoutPoint(Vector3 point) { Current.m_haveLogoutPoint = true; Current.m_logoutPoint = point; }
    public void IncrementStat(PlayerStatType stat, float amount = 1f, bool onlyIfTracked = false) { m_playerStats.TryGetValue(stat, out float v); m_playerStats[stat] = v + amount; }
    public void IncrementStatItemPickup(string itemName, int amount, bool cheated) { if (cheated) return; m_itemPickupStats.TryGetValue(itemName, out float v); m_itemPickupStats[itemName] = v + amount; }
    public void SavePlayerData(Player player) { m_customData = new Dictionary<string, string>(player.m_customData); }
    public void LoadPlayerData(Player player) { player.m_customData.Clear(); foreach (var kv in m_customData) player.m_customData[kv.Key] = kv.Value; }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public bool Save()
    {
        if (string.IsNullOrEmpty(m_filename)) return false;
        var pkg = new ZPackage();
        pkg.Write(1); pkg.Write(m_playerName); pkg.Write(m_playerID); pkg.Write(m_startSeed);
        pkg.Write(m_customData.Count); foreach (var kv in m_customData) { pkg.Write(kv.Key); pkg.Write(kv.Value ?? ""); }
        pkg.Write(m_playerStats.Count); foreach (var kv in m_playerStats) { pkg.Write(Convert.ToInt32(kv.Key)); pkg.Write(kv.Value); }
        WriteFloats(pkg, m_itemPickupStats); WriteFloats(pkg, m_itemCraftStats);
        pkg.Write(m_worldData.Count);
        foreach (var kv in m_worldData)
        {
            WorldPlayerData d = kv.Value; pkg.Write(kv.Key);
            pkg.Write(d.m_haveCustomSpawnPoint); pkg.Write(d.m_spawnPoint); pkg.Write(d.m_haveLogoutPoint); pkg.Write(d.m_logoutPoint); pkg.Write(d.m_haveDeathPoint); pkg.Write(d.m_deathPoint);
        }
        try
        {
            string path = GetPath(); Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path + ".new", pkg.GetArray()); File.Move(path + ".new", path, true);
            return true;
        }
        catch (IOException e) { Debug.LogWarning("Failed to save profile " + m_filename + ": " + e.Message); return false; }
        catch (UnauthorizedAccessException e) { Debug.LogWarning("Failed to save profile " + m_filename + ": " + e.Message); return false; }
    }
    static void WriteFloats(ZPackage pkg, Dictionary<string, float> d) { pkg.Write(d.Count); foreach (var kv in d) { pkg.Write(kv.Key); pkg.Write(kv.Value); } }
    static void ReadFloats(ZPackage pkg, Dictionary<string, float> d) { d.Clear(); int n = pkg.ReadInt(); for (int i = 0; i < n; i++) { string k = pkg.ReadString(); d[k] = pkg.ReadSingle(); } }
    public bool Load()
    {
        string path = GetPath();
        if (string.IsNullOrEmpty(m_filename) || !File.Exists(path)) return false;
        var pkg = new ZPackage(File.ReadAllBytes(path));
        // Only files whose first int is 1, as Save writes it, are read back. The game's own .fch
        // character files use a different layout and are not loaded by this stub.
        if (pkg.ReadInt() != 1) return false;
        m_playerName = pkg.ReadString(); m_playerID = pkg.ReadLong(); m_startSeed = pkg.ReadString();
        m_customData.Clear(); int n = pkg.ReadInt(); for (int i = 0; i < n; i++) { string k = pkg.ReadString(); m_customData[k] = pkg.ReadString(); }
        m_playerStats.Clear(); n = pkg.ReadInt(); for (int i = 0; i < n; i++) { var stat = (PlayerStatType)Enum.ToObject(typeof(PlayerStatType), pkg.ReadInt()); m_playerStats[stat] = pkg.ReadSingle(); }
        ReadFloats(pkg, m_itemPickupStats); ReadFloats(pkg, m_itemCraftStats);
        m_worldData.Clear(); n = pkg.ReadInt();
        for (int i = 0; i < n; i++)
        {
            long id = pkg.ReadLong();
            m_worldData[id] = new WorldPlayerData { m_haveCustomSpawnPoint = pkg.ReadBool(), m_spawnPoint = pkg.ReadVector3(), m_haveLogoutPoint = pkg.ReadBool(), m_logoutPoint = pkg.ReadVector3(), m_haveDeathPoint = pkg.ReadBool(), m_deathPoint = pkg.ReadVector3() };
        }
        return true;
    }
}
