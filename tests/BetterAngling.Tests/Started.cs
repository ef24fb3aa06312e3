using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

// Starts the plug-in through the host's bootstrap (GameHost: chainloader, main menu, world, local player) in a fresh game
// folder, with an optional config file text, runs the body and always stops the host. The plug-in is built to be loaded
// once per game process, so before each start its static fields, and the collections its static readonly fields hold,
// get back the values of a fresh load, as a new process would give them.
internal static class Started
{
    static readonly FieldInfo[] Statics = typeof(BetterAngling.Plugin).Assembly.GetTypes().Where(t => !t.ContainsGenericParameters)
        .SelectMany(t => t.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
        .Where(f => !f.IsLiteral).ToArray();
    static readonly Dictionary<FieldInfo, object> FreshLoad = Statics.Where(f => !f.IsInitOnly).ToDictionary(f => f, f => f.GetValue(null));
    // Collections held in static readonly fields go back to their fresh-load contents (arrays are fixed data and stay).
    static readonly (object list, object[] items)[] FreshCollections = Statics
        .Where(f => f.IsInitOnly && !f.FieldType.IsArray && f.FieldType.GetMethod("Clear", Type.EmptyTypes) != null)
        .Select(f => f.GetValue(null)).Where(v => v is System.Collections.IEnumerable)
        .Select(v => (v, v is System.Collections.IDictionary map
            ? map.Keys.Cast<object>().Zip(map.Values.Cast<object>(), (k, x) => (object)new System.Collections.DictionaryEntry(k, x)).ToArray()
            : ((System.Collections.IEnumerable)v).Cast<object>().ToArray())).ToArray();
    static void Restore(object collection, object[] items)
    {
        collection.GetType().GetMethod("Clear", Type.EmptyTypes).Invoke(collection, null);
        foreach (object item in items)
            if (collection is System.Collections.IDictionary map) map.Add(((System.Collections.DictionaryEntry)item).Key, ((System.Collections.DictionaryEntry)item).Value);
            else collection.GetType().GetMethod("Add", new[] { item.GetType() })?.Invoke(collection, new[] { item });
    }
    // Taken when the test assembly loads, before any test has run the plug-in's code.
    [System.Runtime.CompilerServices.ModuleInitializer] internal static void TakeFreshLoad() => _ = FreshLoad.Count + FreshCollections.Length;

    internal static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", BetterAngling.Plugin.Guid + ".cfg");

    internal static void Run(Action<string> body, string config = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "ba-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(folder)));
        if (config != null) File.WriteAllText(ConfigPath(folder), config);
        foreach (KeyValuePair<FieldInfo, object> field in FreshLoad) field.Key.SetValue(null, field.Value);
        foreach ((object list, object[] items) in FreshCollections) Restore(list, items);
        try
        {
            GameHost.Start(folder, typeof(Jotunn.Main).Assembly, typeof(BetterAngling.Plugin).Assembly);
            GameHost.RunSeconds(1f);
            body(folder);
        }
        finally { GameHost.Stop(); Directory.Delete(folder, true); }
    }
}
