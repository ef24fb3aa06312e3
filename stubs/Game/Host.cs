// Stand-in for what the game's executable and its mod loader do at start: lays out the game folder, loads the plug-ins through
// BepInEx's chainloader, passes the main menu (FejdStartup copies the game's ObjectDB), loads the world's managers, spawns the local
// player on the shore and runs frames; Stop destroys everything so that a test can start again in the same process.
using System;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;
public static class GameHost
{
    public static float FrameTime = 1f / 30f;
    public static Vector3 SpawnPoint = new Vector3(0f, 0f, 285f);
    public static string GameFolder { get; private set; }
    public static VanillaContent Content { get; private set; }
    public static GameObject GameMain { get; private set; }
    public static bool Running => GameMain != null;
    public static void Start(string gameFolder, params Assembly[] plugins)
    {
        if (Running) Stop();
        Engine.Reset(); // every start begins as a fresh process would: clocks at zero, the same random rolls, whatever ran before it
        GameFolder = Path.GetFullPath(string.IsNullOrEmpty(gameFolder) ? Path.Combine(Path.GetTempPath(), "standin-game-" + Guid.NewGuid().ToString("N")) : gameFolder);
        string saves = Path.Combine(GameFolder, "SaveData");
        foreach (string folder in new[] { "worlds_local", "characters" }) Directory.CreateDirectory(Path.Combine(saves, folder));
        Utils.s_saveDataPath = Application.persistentDataPath = saves;
        Application.dataPath = Path.Combine(GameFolder, "valheim_Data");
        Paths.SetGameRoot(GameFolder);
        WorldGenerator.s_heightRule = WorldHeight;
        Physics.s_heldUp = HeldUp; Physics.s_groundHeight = p => ZoneSystem.instance != null ? ZoneSystem.instance.GetGroundHeight(p) : float.NegativeInfinity;
        Content = VanillaContent.Build();
        Chainloader.Start(plugins);
        // The main menu: FejdStartup copies the game's ObjectDB, then leaves for the world.
        var menu = new GameObject("FejdStartup");
        menu.AddComponent<ObjectDB>().CopyOtherDB(Content.Database);
        Object.DestroyImmediate(menu);
        // The world scene: its managers wake in this order once the scene is active.
        GameMain = new GameObject("_GameMain"); GameMain.SetActive(false);
        GameMain.AddComponent<ZNet>(); GameMain.AddComponent<ZoneSystem>(); GameMain.AddComponent<EnvMan>();
        GameMain.AddComponent<ZNetScene>().m_prefabs.AddRange(Content.NetPrefabs);
        var db = GameMain.AddComponent<ObjectDB>();
        db.m_items.AddRange(Content.Database.m_items); db.m_recipes.AddRange(Content.Database.m_recipes); db.m_StatusEffects.AddRange(Content.Database.m_StatusEffects);
        GameMain.AddComponent<Game>().m_playerPrefab = Content.PlayerPrefab;
        GameMain.AddComponent<AudioMan>(); GameMain.AddComponent<MusicMan>();
        foreach (Type ui in new[] { typeof(Hud), typeof(MessageHud), typeof(InventoryGui), typeof(Menu), typeof(Minimap), typeof(global::Console), typeof(Chat), typeof(TextViewer), typeof(Tutorial), typeof(GameCamera) })
        { var go = new GameObject(ui.Name); go.transform.SetParent(GameMain.transform, false); go.AddComponent(ui); }
        GameMain.GetComponentInChildren<Tutorial>(true).m_ravenPrefab = Content.RavenPrefab;
        GameMain.SetActive(true);
        Engine.RunFrame(FrameTime);
        Vector3 spawn = SpawnPoint; spawn.y = ZoneSystem.instance.GetGroundHeight(spawn);
        Game.instance.SpawnPlayer(spawn);
    }
    // The host's world: the plain rule's start island at the origin and, across the sea, an island every IslandSpacing metres whose
    // beach slopes 1 m in 5 m from a 6 m crest down to the 50 m deep sea floor.
    public static float IslandSpacing = 1600f, IslandRadius = 120f;
    static float WorldHeight(float x, float z)
    {
        float cx = Mathf.Round(x / IslandSpacing) * IslandSpacing, cz = Mathf.Round(z / IslandSpacing) * IslandSpacing, plain = WorldGenerator.PlainHeight(x, z);
        if (cx == 0f && cz == 0f) return plain;
        float water = WorldGenerator.WaterLevel, d = Mathf.Sqrt((x - cx) * (x - cx) + (z - cz) * (z - cz));
        return Mathf.Max(plain, water + Mathf.Clamp(0.2f * (IslandRadius - d), -50f, 6f));
    }
    // What the game's own code holds up against gravity: a character standing, swimming, flying or attached; a ship or floating object
    // at or under its water line, where its buoyancy holds it; a fish in the water.
    static bool HeldUp(Rigidbody body)
    {
        if (body.GetComponent<Character>() is Character c) return c.m_groundContact || c.IsSwimming() || c.IsFlying() || c.IsAttached();
        // Only a body that floats or swims asks for the water level (a scan of the water volumes).
        Ship ship = body.GetComponent<Ship>(); Fish fish = ship == null ? body.GetComponent<Fish>() : null; Floating floating = ship == null && fish == null ? body.GetComponent<Floating>() : null;
        if (ship == null && floating == null && (fish == null || fish.m_isJumping)) return false;
        WaterVolume volume = null; float depth = Floating.GetWaterLevel(body.position, ref volume) - body.position.y;
        return depth + (ship != null ? ship.m_waterLevelOffset : floating != null ? floating.m_waterLevelOffset : 0f) >= 0f;
    }
    public static void RunFrames(int frames) { for (int i = 0; i < frames; i++) Engine.RunFrame(FrameTime); }
    public static void RunSeconds(float seconds) => RunFrames(Mathf.CeilToInt(seconds / FrameTime));
    // Runs a line as the game's console does: the command of that name with its arguments.
    public static bool Command(string line) => Terminal.TryRun(line);
    public static void Stop()
    {
        Chainloader.Stop();
        Engine.UnloadAllScenes();
        Player.m_localPlayer = null; Player.m_localPlayerExists = false; ZNet.m_world = null; WorldGenerator.s_heightRule = null; Physics.s_heldUp = null; Physics.s_groundHeight = null;
        GameMain = null; Content = null;
    }
}
