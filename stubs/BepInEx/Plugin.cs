// Stand-in for BepInEx's plug-in model: BaseUnityPlugin, the plug-in attributes, Paths, the chainloader, and HarmonyX's UnpatchSelf/CreateAndPatchAll.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using BepInEx.Logging;
namespace BepInEx
{
public abstract class BaseUnityPlugin : UnityEngine.MonoBehaviour
{
    protected BaseUnityPlugin()
    {
        BepInPlugin metadata = GetType().GetCustomAttribute<BepInPlugin>() ?? throw new InvalidOperationException("Plug-in type " + GetType().FullName + " has no BepInPlugin attribute.");
        // Each construction makes a new PluginInfo and overwrites the PluginInfos entry for its
        // GUID, whereas the BepInEx constructor reuses the entry the chainloader already
        // registered and builds one only when none exists.
        Info = new PluginInfo { Metadata = metadata, Instance = this, TypeName = GetType().FullName, Location = GetType().Assembly.Location };
        Bootstrap.Chainloader.PluginInfos[metadata.GUID] = Info;
        Logger = new ManualLogSource(metadata.Name);
        Config = new ConfigFile(Path.Combine(Paths.ConfigPath, metadata.GUID + ".cfg"), false, metadata);
    }
    public PluginInfo Info { get; }
    public ConfigFile Config { get; }
    protected ManualLogSource Logger { get; }
}
public class PluginInfo
{
    public BepInPlugin Metadata { get; internal set; }
    public BaseUnityPlugin Instance { get; internal set; }
    public string TypeName { get; internal set; }
    public string Location { get; internal set; }
    public override string ToString() => Metadata.Name + " " + Metadata.Version;
}
[AttributeUsage(AttributeTargets.Class)] public sealed class BepInPlugin : Attribute { public BepInPlugin(string GUID, string Name, string Version) { this.GUID = GUID; this.Name = Name; this.Version = System.Version.Parse(Version); } public string GUID { get; } public string Name { get; } public Version Version { get; } }
/// <summary>
/// Only the minimum-version constructor exists here, and Chainloader.Start treats every dependency
/// as hard, unlike BepInEx, which also has a GUID-and-flags form whose soft dependencies only
/// affect load order and never block loading.
/// </summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class BepInDependency : Attribute { public BepInDependency(string DependencyGUID, string MinimumVersion) { this.DependencyGUID = DependencyGUID; this.MinimumVersion = System.Version.Parse(MinimumVersion); } public string DependencyGUID { get; } public Version MinimumVersion { get; } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class BepInIncompatibility : Attribute { public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; } public string IncompatibilityGUID { get; } }
// The host sets the game folder before it loads a plug-in; every other path follows from it.
public static class Paths
{
    public static string GameRootPath { get; private set; } = AppContext.BaseDirectory;
    public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    public static void SetGameRoot(string folder) { GameRootPath = Path.GetFullPath(folder); Directory.CreateDirectory(ConfigPath); }
}
}
namespace BepInEx.Bootstrap
{
// The mod loader: finds the BaseUnityPlugin types with [BepInPlugin] in the given assemblies, orders them by [BepInDependency],
// skips those whose hard dependency is missing or that meet an [BepInIncompatibility], and adds each to one manager GameObject.
public static class Chainloader
{
    static readonly ManualLogSource Log = new ManualLogSource("BepInEx");
    public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>();
    public static List<BaseUnityPlugin> Plugins { get; } = new List<BaseUnityPlugin>();
    public static UnityEngine.GameObject ManagerObject { get; private set; }
    public static void Start(params Assembly[] assemblies)
    {
        var found = new Dictionary<string, Type>();
        foreach (Assembly assembly in assemblies)
            foreach (Type type in assembly.GetTypes())
                if (!type.IsAbstract && typeof(BaseUnityPlugin).IsAssignableFrom(type) && type.GetCustomAttribute<BepInPlugin>() is BepInPlugin meta) found[meta.GUID] = type;
        Log.LogInfo(found.Count + " plugins to load");
        if (ManagerObject == null) { ManagerObject = new UnityEngine.GameObject("BepInEx_Manager"); UnityEngine.Object.DontDestroyOnLoad(ManagerObject); }
        var done = new HashSet<string>();
        void Load(string guid, HashSet<string> visiting)
        {
            if (done.Contains(guid) || !visiting.Add(guid)) return;
            Type type = found[guid]; BepInPlugin meta = type.GetCustomAttribute<BepInPlugin>();
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>()) if (found.ContainsKey(dep.DependencyGUID)) Load(dep.DependencyGUID, visiting);
            done.Add(guid);
            foreach (BepInDependency dep in type.GetCustomAttributes<BepInDependency>())
                if (!PluginInfos.TryGetValue(dep.DependencyGUID, out PluginInfo have) || have.Metadata.Version < dep.MinimumVersion)
                { Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it has missing dependencies: " + dep.DependencyGUID + " (v" + dep.MinimumVersion + " or newer)"); return; }
            foreach (BepInIncompatibility bad in type.GetCustomAttributes<BepInIncompatibility>())
                if (PluginInfos.ContainsKey(bad.IncompatibilityGUID)) { Log.LogError("Could not load [" + meta.Name + " " + meta.Version + "] because it is incompatible with: " + bad.IncompatibilityGUID); return; }
            Log.LogInfo("Loading [" + meta.Name + " " + meta.Version + "]");
            if (ManagerObject.AddComponent(type) is BaseUnityPlugin plugin) Plugins.Add(plugin);
        }
        foreach (string guid in found.Keys.OrderBy(g => g, StringComparer.Ordinal)) Load(guid, new HashSet<string>());
        Log.LogMessage("Chainloader startup complete");
    }
    // Destroys the manager object (each plug-in gets OnDestroy) and forgets the loaded plug-ins.
    public static void Stop()
    {
        if (ManagerObject != null) UnityEngine.Object.DestroyImmediate(ManagerObject);
        ManagerObject = null; Plugins.Clear(); PluginInfos.Clear();
    }
}
}
namespace HarmonyLib
{
// HarmonyX (BepInEx's Harmony build) members that Lib.Harmony 2.4.3 lacks, as C# 14 extension members.
public static class HarmonyExtensions
{
    extension(Harmony harmony)
    {
        public void UnpatchSelf() => harmony.UnpatchAll(harmony.Id);
        public static Harmony CreateAndPatchAll(Type type, string harmonyInstanceId = null)
        {
            var created = new Harmony(harmonyInstanceId ?? "harmony-auto-" + Guid.NewGuid());
            created.CreateClassProcessor(type).Patch();
            return created;
        }
    }
}
}
