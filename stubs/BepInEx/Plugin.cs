// Stand-in for BepInEx's plug-in model: BaseUnityPlugin, the plug-in attributes, Paths, the chainloader's plug-in table, and HarmonyX's UnpatchSelf/CreateAndPatchAll.
using System;
using System.Collections.Generic;
using System.IO;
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
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class BepInDependency : Attribute { public BepInDependency(string DependencyGUID, string MinimumVersion) { this.DependencyGUID = DependencyGUID; this.MinimumVersion = System.Version.Parse(MinimumVersion); } public string DependencyGUID { get; } public Version MinimumVersion { get; } }
[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class BepInIncompatibility : Attribute { public BepInIncompatibility(string IncompatibilityGUID) { this.IncompatibilityGUID = IncompatibilityGUID; } public string IncompatibilityGUID { get; } }
// The host sets the game folder before it loads a plug-in; every other path follows from it.
public static class Paths
{
    public static string GameRootPath { get; private set; } = AppContext.BaseDirectory;
    public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
    public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
    public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
    public static void SetGameRoot(string folder) { GameRootPath = Path.GetFullPath(folder); Directory.CreateDirectory(ConfigPath); }
}
}
namespace BepInEx.Bootstrap
{
public static class Chainloader { public static Dictionary<string, PluginInfo> PluginInfos { get; } = new Dictionary<string, PluginInfo>(); }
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
