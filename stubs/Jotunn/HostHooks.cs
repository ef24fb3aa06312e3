// Stand-in for Jotunn's plug-in (Main) and the game hooks that real Jotunn patches in (FejdStartup's ObjectDB copy, ZNetScene.Awake, ObjectDB.Awake, Localization setup): the host calls these as the game becomes ready.
using System;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;
namespace Jotunn
{
public static class HostHooks
{
    // Main menu: the vanilla prefabs are loaded. Raises OnVanillaPrefabsAvailable, puts the custom items, recipes and status effects into db, raises OnItemsRegisteredFejd.
    public static void MenuReady(ObjectDB db)
    {
        PrefabManager.RaiseVanillaPrefabsAvailable();
        ItemManager.Instance.Register(db);
        ItemManager.RaiseItemsRegistered(true);
    }
    // World start: custom prefabs into the ZNetScene; items, recipes and status effects into db (OnItemsRegistered); pieces into their piece tables (OnPiecesRegistered); translations into Localization.
    public static void WorldReady(ZNetScene scene, ObjectDB db)
    {
        PrefabManager.Instance.Register(scene);
        ItemManager.Instance.Register(db);
        ItemManager.RaiseItemsRegistered(false);
        PieceManager.Instance.Register();
        PieceManager.RaisePiecesRegistered();
        LocalizationManager.Instance.Apply();
    }
    // Forgets all custom content, the prefab holder and the event handlers (between tests).
    public static void Reset() { PrefabManager.Instance.Clear(); ItemManager.Instance.Clear(); PieceManager.Instance.Clear(); LocalizationManager.Instance.Clear(); }
}
// Jotunn is itself a BepInEx plug-in: its Awake hooks the game (as real Jotunn's Harmony patches do) so that the custom content
// goes in as the game's ObjectDB and ZNetScene become ready; OnDestroy unhooks and forgets the content.
[BepInPlugin("com.jotunn.jotunn", "Jotunn", "2.30.2")]
public class Main : BaseUnityPlugin
{
    internal static readonly ManualLogSource Log = new ManualLogSource("Jotunn");
    Harmony _harmony;
    void Awake() { _harmony = new Harmony("com.jotunn.jotunn"); _harmony.CreateClassProcessor(typeof(GameHooks)).Patch(); }
    void OnDestroy() { _harmony?.UnpatchSelf(); HostHooks.Reset(); }
    // The main menu copies the vanilla ObjectDB (FejdStartup); the world's ObjectDB wakes after its ZNetScene.
    [HarmonyPatch]
    static class GameHooks
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.CopyOtherDB))] static void Menu(ObjectDB __instance) => HostHooks.MenuReady(__instance);
        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), nameof(ObjectDB.Awake))] static void World(ObjectDB __instance) { if (ZNetScene.instance != null) HostHooks.WorldReady(ZNetScene.instance, __instance); }
    }
    // Like Jotunn's SafeInvoke: one failing handler is logged and the others still run.
    internal static void Raise(Action handlers, string name)
    {
        if (handlers == null) return;
        foreach (Action handler in handlers.GetInvocationList())
            try { handler(); }
            catch (Exception e) { Log.LogError("Exception in " + name + " handler " + handler.Method.DeclaringType?.Name + "." + handler.Method.Name + ": " + e); }
    }
}
}
