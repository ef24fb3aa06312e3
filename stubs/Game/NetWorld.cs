// Stand-in for the game's world: WorldGenerator (a plain height/biome rule the host can set), Heightmap, ZoneSystem (zones, water, global keys, locations), WaterVolume, SpawnSystem, EnvMan/EnvSetup (time of day and environments), TerrainOp (a terrain modifier; plain).
using System;
using System.Collections.Generic;
using UnityEngine;
public enum GlobalKeys
{
    PlayerDamage, EnemyDamage, WorldLevel, EventRate, ResourceRate, StaminaRate, MoveStaminaRate, StaminaRegenRate, SkillGainRate, SkillReductionRate,
    EnemySpeedSize, EnemyLevelUpRate, PlayerEvents, Fire, DeathKeepEquip, DeathDeleteItems, DeathDeleteUnequipped, DeathSkillsReset, NoBuildCost, NoCraftCost,
    AllPiecesUnlocked, NoWorkbench, AllRecipesUnlocked, WorldLevelLockedTools, PassiveMobs, NoMap, NoPortals, NoBossPortals, DungeonBuild, TeleportAll, Preset, NonServerOption
}
public class WorldGenerator
{
    // The plain world rule: land within s_landRadius of the origin rising s_landHeight above the water at its centre;
    // beyond the shore the sea floor falls over s_shelfWidth to s_oceanDepth below the water. Deep north is z > s_deepNorthZ.
    // Either part can be replaced by the host with s_heightRule / s_biomeRule.
    public static float s_landRadius = 300f;
    public static float s_landHeight = 20f;
    public static float s_shelfWidth = 200f;
    public static float s_oceanDepth = 50f;
    public static float s_deepNorthZ = 8000f;
    public static float s_worldRadius = 10000f;
    public static Heightmap.Biome s_landBiome = Heightmap.Biome.Meadows;
    public static Func<float, float, float> s_heightRule;
    public static Func<float, float, Heightmap.Biome> s_biomeRule;
    public static WorldGenerator instance;
    public World m_world;
    public WorldGenerator(World world) { m_world = world; }
    public static void Initialize(World world) { instance = new WorldGenerator(world); }
    internal static float WaterLevel => ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
    public float GetHeight(float wx, float wy)
    {
        return s_heightRule != null ? s_heightRule(wx, wy) : PlainHeight(wx, wy);
    }
    public static float PlainHeight(float wx, float wy)
    {
        float d = Mathf.Sqrt(wx * wx + wy * wy), water = WaterLevel;
        if (d <= s_landRadius) return water + s_landHeight * (1f - Utils.SmoothStep(0f, s_landRadius, d));
        return water - s_oceanDepth * Utils.SmoothStep(s_landRadius, s_landRadius + Mathf.Max(s_shelfWidth, 0.001f), d);
    }
    public float GetHeight(Vector3 point) => GetHeight(point.x, point.z);
    public Heightmap.Biome GetBiome(float wx, float wy)
    {
        if (s_biomeRule != null) return s_biomeRule(wx, wy);
        if (Mathf.Sqrt(wx * wx + wy * wy) > s_worldRadius || GetHeight(wx, wy) < WaterLevel) return Heightmap.Biome.Ocean;
        return IsDeepnorth(wx, wy) ? Heightmap.Biome.DeepNorth : s_landBiome;
    }
    public Heightmap.Biome GetBiome(Vector3 point) => GetBiome(point.x, point.z);
    public static bool IsDeepnorth(float x, float y) => y > s_deepNorthZ;
}
public class Heightmap : MonoBehaviour
{
    [Flags] public enum Biome { None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16, AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512, All = 895 }
    public static List<Heightmap> s_heightmaps = new List<Heightmap>();
    public int m_width = 64;
    public float m_scale = 1f;
    public void OnEnable() { s_heightmaps.Add(this); }
    public void OnDisable() { s_heightmaps.Remove(this); }
    public static bool GetHeight(Vector3 worldPos, out float height) { height = WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(worldPos) : 0f; return WorldGenerator.instance != null; }
    public float GetHeight(float x, float z) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(x, z) : 0f;
    public Biome GetBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}
public class ZoneSystem : MonoBehaviour
{
    public class ZoneLocation { public string m_prefabName; public bool m_iconAlways; }
    public struct LocationInstance { public ZoneLocation m_location; public Vector3 m_position; public bool m_placed; }
    public const float c_ZoneSize = 64f;
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    public int m_activeArea = 2;
    public int m_activeDistantArea = 1;
    public HashSet<Vector2i> m_generatedZones = new HashSet<Vector2i>();
    public Dictionary<Vector2i, LocationInstance> m_locationInstances = new Dictionary<Vector2i, LocationInstance>();
    public Dictionary<Vector2i, GameObject> m_zones = new Dictionary<Vector2i, GameObject>();
    public HashSet<string> m_globalKeys = new HashSet<string>();
    public Dictionary<string, string> m_globalKeysValues = new Dictionary<string, string>();
    public static Mesh s_waterMesh;
    public static Material s_waterMaterial;
    public void Awake()
    {
        instance = this;
        if (ZNet.instance != null && ZNet.instance.m_loadedGlobalKeys != null) { foreach (string k in ZNet.instance.m_loadedGlobalKeys) SetGlobalKey(k); ZNet.instance.m_loadedGlobalKeys = null; }
        RegisterLocation("StartTemple", new Vector3(0f, GetGroundHeight(Vector3.zero), 0f));
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    public void RegisterLocation(string prefabName, Vector3 position)
    {
        m_locationInstances[GetZone(position)] = new LocationInstance { m_location = new ZoneLocation { m_prefabName = prefabName, m_iconAlways = true }, m_position = position, m_placed = true };
    }
    public static Vector2i GetZone(Vector3 point) => new Vector2i(Mathf.FloorToInt((point.x + c_ZoneSize / 2f) / c_ZoneSize), Mathf.FloorToInt((point.z + c_ZoneSize / 2f) / c_ZoneSize));
    public static Vector3 GetZonePos(Vector2i id) => new Vector3(id.x * c_ZoneSize, 0f, id.y * c_ZoneSize);
    public bool IsZoneLoaded(Vector3 point) => IsZoneLoaded(GetZone(point));
    public bool IsZoneLoaded(Vector2i zoneID) => m_zones.ContainsKey(zoneID);
    // Zones around the reference position are loaded (each with its sea water, heightmap and spawn system) and far ones unloaded.
    public void Update()
    {
        Vector2i c = GetZone(ZNetScene.ReferencePosition());
        int area = ZNet.instance != null ? ZNet.instance.GetSyncedSimulationDistance().m_activeArea : m_activeArea;
        for (int y = -area; y <= area; y++) for (int x = -area; x <= area; x++) { var z = new Vector2i(c.x + x, c.y + y); if (!m_zones.ContainsKey(z)) CreateZone(z); }
        List<Vector2i> far = null;
        foreach (Vector2i z in m_zones.Keys) if (Math.Max(Math.Abs(z.x - c.x), Math.Abs(z.y - c.y)) > area + 1) (far ??= new List<Vector2i>()).Add(z);
        if (far != null) foreach (Vector2i z in far) { if (m_zones[z] != null) UnityEngine.Object.Destroy(m_zones[z]); m_zones.Remove(z); }
    }
    public GameObject CreateZone(Vector2i zone)
    {
        var root = new GameObject("Zone " + zone.x + "," + zone.y);
        root.transform.SetParent(transform, false);
        root.transform.position = GetZonePos(zone);
        root.AddComponent<Heightmap>();
        root.AddComponent<SpawnSystem>();
        var water = new GameObject("WaterVolume", typeof(BoxCollider));
        water.layer = LayerMask.NameToLayer("WaterVolume");
        water.transform.SetParent(root.transform, false);
        water.transform.localPosition = new Vector3(0f, m_waterLevel, 0f);
        var box = water.GetComponent<BoxCollider>();
        box.isTrigger = true; box.size = new Vector3(c_ZoneSize, 200f, c_ZoneSize); box.center = new Vector3(0f, -70f, 0f);
        var surface = new GameObject("WaterSurface", typeof(MeshFilter), typeof(MeshRenderer));
        surface.layer = LayerMask.NameToLayer("Water");
        surface.transform.SetParent(water.transform, false);
        if (s_waterMesh == null)
        {
            float h = c_ZoneSize / 2f;
            s_waterMesh = new Mesh { name = "water", vertices = new[] { new Vector3(-h, 0f, -h), new Vector3(-h, 0f, h), new Vector3(h, 0f, h), new Vector3(h, 0f, -h) }, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
            s_waterMesh.RecalculateNormals(); s_waterMesh.RecalculateBounds();
        }
        if (s_waterMaterial == null) s_waterMaterial = new Material(Shader.Find("Custom/Water")) { name = "water" };
        surface.GetComponent<MeshFilter>().sharedMesh = s_waterMesh;
        surface.GetComponent<MeshRenderer>().sharedMaterial = s_waterMaterial;
        var volume = water.AddComponent<WaterVolume>();
        volume.m_waterSurface = surface.GetComponent<MeshRenderer>();
        volume.m_heightmap = root.GetComponent<Heightmap>();
        m_zones[zone] = root; m_generatedZones.Add(zone);
        return root;
    }
    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p) : 0f;
    public bool GetGroundHeight(Vector3 p, out float height) { height = GetGroundHeight(p); return WorldGenerator.instance != null; }
    public bool FindFloor(Vector3 p, out float height) { height = GetGroundHeight(p); return WorldGenerator.instance != null && height <= p.y + 1f; }
    public bool GetLocationIcon(string name, out Vector3 pos)
    {
        foreach (LocationInstance li in m_locationInstances.Values) if (li.m_location != null && li.m_location.m_prefabName == name) { pos = li.m_position; return true; }
        pos = Vector3.zero; return false;
    }
    // Global keys: lower-case names; "name value" stores a value with the key.
    static void SplitKey(string key, out string name, out string value) { key = key.Trim(); int i = key.IndexOf(' '); name = (i < 0 ? key : key.Substring(0, i)).ToLowerInvariant(); value = i < 0 ? "" : key.Substring(i + 1); }
    public void SetGlobalKey(string name) { SplitKey(name, out string key, out string value); m_globalKeys.Add(key); m_globalKeysValues[key] = value; }
    public void SetGlobalKey(GlobalKeys key) => SetGlobalKey(key.ToString());
    public void SetGlobalKey(GlobalKeys key, float value) => SetGlobalKey(key.ToString() + " " + value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    public bool GetGlobalKey(string name) { SplitKey(name, out string key, out _); return m_globalKeys.Contains(key); }
    public bool GetGlobalKey(GlobalKeys key) => GetGlobalKey(key.ToString());
    public bool GetGlobalKey(string name, out string value) { SplitKey(name, out string key, out _); if (m_globalKeysValues.TryGetValue(key, out value) && m_globalKeys.Contains(key)) return true; value = null; return false; }
    public bool GetGlobalKey(GlobalKeys key, out string value) => GetGlobalKey(key.ToString(), out value);
    public void RemoveGlobalKey(string name) { SplitKey(name, out string key, out _); m_globalKeys.Remove(key); m_globalKeysValues.Remove(key); }
    public void RemoveGlobalKey(GlobalKeys key) => RemoveGlobalKey(key.ToString());
    public List<string> GetGlobalKeys() { var list = new List<string>(); foreach (string k in m_globalKeys) list.Add(m_globalKeysValues.TryGetValue(k, out string v) && v.Length > 0 ? k + " " + v : k); return list; }
}
public class WaterVolume : MonoBehaviour
{
    public static List<WaterVolume> s_instances = new List<WaterVolume>();
    public static List<WaterVolume> Instances => s_instances;
    public MeshRenderer m_waterSurface;
    public Heightmap m_heightmap;
    public float m_forceDepth = -1f;
    public float m_surfaceOffset;
    public bool m_useGlobalWind = true;
    public Collider m_collider;
    public void Awake() { m_collider = GetComponent<Collider>(); }
    public void OnEnable() { if (!s_instances.Contains(this)) s_instances.Add(this); }
    public void OnDisable() { s_instances.Remove(this); }
    // Calm sea: the surface is flat at the volume's height plus its offset.
    public float GetWaterSurface(Vector3 point, float waveFactor = 1f) => transform.position.y + m_surfaceOffset;
    public bool Contains(Vector3 point)
    {
        var box = (m_collider != null ? m_collider : GetComponent<Collider>()) as BoxCollider;
        if (box == null) return false;
        Vector3 local = transform.InverseTransformPoint(point) - box.center, half = box.size * 0.5f;
        return Mathf.Abs(local.x) <= half.x && Mathf.Abs(local.y) <= half.y && Mathf.Abs(local.z) <= half.z;
    }
    public static WaterVolume Find(Vector3 point) { foreach (WaterVolume v in s_instances) if (v != null && v.isActiveAndEnabled && v.Contains(point)) return v; return null; }
}
public class SpawnSystem : MonoBehaviour
{
    public float m_updateInterval = 4f;
    public float m_spawnTimer;
    public int m_updates;
    public void Update() { m_spawnTimer += Time.deltaTime; if (m_spawnTimer < m_updateInterval) return; m_spawnTimer = 0f; UpdateSpawning(); }
    // The plain world has no spawn lists: the pass runs (and can be patched) but spawns nothing.
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void UpdateSpawning() { m_updates++; }
}
[Serializable]
public class EnvSetup
{
    public string m_name = "";
    public bool m_default;
    public bool m_isWet, m_isCold, m_isColdAtNight = true, m_alwaysDark;
    public Color m_ambColorNight, m_ambColorDay;
    public Color m_fogColorNight, m_fogColorMorning, m_fogColorDay, m_fogColorEvening;
    public Color m_fogColorSunNight, m_fogColorSunMorning, m_fogColorSunDay, m_fogColorSunEvening;
    public float m_fogDensityNight = 0.01f, m_fogDensityMorning = 0.01f, m_fogDensityDay = 0.01f, m_fogDensityEvening = 0.01f;
    public Color m_sunColorNight, m_sunColorDay;
    public float m_lightIntensityDay = 1.2f, m_lightIntensityNight;
    public float m_windMin, m_windMax = 1f;
    public GameObject[] m_psystems = new GameObject[0];
    public EnvSetup Clone() => (EnvSetup)MemberwiseClone();
}
public class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200L;
    public List<EnvSetup> m_environments = new List<EnvSetup>();
    public string m_debugEnv = "";
    public string m_forceEnv = "";
    public bool m_debugTimeOfDay;
    public float m_debugTime = 0.5f;
    public EnvSetup m_currentEnv;
    public float m_smoothDayFraction;
    public void Awake()
    {
        instance = this;
        if (m_environments.Count == 0) CreateDefaultEnvironments();
    }
    public void OnDestroy() { if (instance == this) instance = null; }
    // Named skies of the plain world; rain and storms carry a "Rain" particle root that follows the camera.
    public void CreateDefaultEnvironments()
    {
        GameObject rain = null;
        foreach (string name in new[] { "Clear", "Twilight_Clear", "Misty", "LightRain", "Rain", "ThunderStorm", "Snow", "SnowStorm" })
        {
            var env = new EnvSetup { m_name = name, m_default = name == "Clear" };
            env.m_isWet = name.Contains("Rain") || name == "ThunderStorm";
            env.m_windMin = name == "ThunderStorm" || name == "SnowStorm" ? 0.6f : 0.1f;
            if (env.m_isWet)
            {
                if (rain == null) { rain = new GameObject("Rain"); rain.transform.SetParent(transform, false); rain.AddComponent<FollowPlayer>(); rain.SetActive(false); }
                env.m_psystems = new[] { rain };
            }
            m_environments.Add(env);
        }
    }
    public void Update()
    {
        m_smoothDayFraction = GetDayFraction();
        UpdateEnvironment(Time.deltaTime);
    }
    public void UpdateEnvironment(float dt)
    {
        EnvSetup env = (m_debugEnv.Length > 0 ? GetEnv(m_debugEnv) : null) ?? (m_forceEnv.Length > 0 ? GetEnv(m_forceEnv) : null) ?? GetDefaultEnv();
        if (env == null) return;
        float f = m_smoothDayFraction;
        float day = Mathf.Clamp01(1f - Mathf.Abs(f - 0.5f) / 0.25f), night = Mathf.Clamp01((Mathf.Abs(f - 0.5f) - 0.25f) / 0.25f);
        float morning = f < 0.5f ? 1f - day - night : 0f, evening = f >= 0.5f ? 1f - day - night : 0f;
        SetEnv(env, day, night, morning, evening, dt);
    }
    public void ForceInstantEnvironmentSwitch() { m_smoothDayFraction = GetDayFraction(); UpdateEnvironment(0f); }
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    public void SetEnv(EnvSetup env, float dayInt, float nightInt, float morningInt, float eveningInt, float dt)
    {
        if (env == m_currentEnv) return;
        if (m_currentEnv != null) foreach (GameObject ps in m_currentEnv.m_psystems) if (ps != null && Array.IndexOf(env.m_psystems, ps) < 0) ps.SetActive(false);
        foreach (GameObject ps in env.m_psystems) if (ps != null) ps.SetActive(true);
        m_currentEnv = env;
    }
    public EnvSetup GetDefaultEnv() { foreach (EnvSetup e in m_environments) if (e.m_default) return e; return m_environments.Count > 0 ? m_environments[0] : null; }
    public EnvSetup GetEnv(string name) { foreach (EnvSetup e in m_environments) if (e.m_name == name) return e; return null; }
    public void AppendEnvironment(EnvSetup env) { m_environments.Add(env); }
    public void SetForceEnvironment(string env) { m_forceEnv = env ?? ""; }
    public EnvSetup GetCurrentEnvironment() => m_currentEnv;
    public float GetDayFraction()
    {
        if (m_debugTimeOfDay) return m_debugTime;
        double t = ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0.0;
        return (float)(t % m_dayLengthSec / m_dayLengthSec);
    }
    public static bool IsNight() { if (instance == null) return false; float f = instance.GetDayFraction(); return f < 0.25f || f > 0.75f; }
}
/// <summary>
/// This component has an empty body in this stub, so adding it leaves the terrain unchanged, unlike
/// the game's terrain operation, which modifies the ground around itself when it wakes.
/// </summary>
public class TerrainOp : MonoBehaviour { }
