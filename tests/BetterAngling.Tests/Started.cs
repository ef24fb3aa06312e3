using System;
using System.IO;

// Starts the plug-in through the host's bootstrap (GameHost: chainloader, main menu, world, local player) in a fresh game
// folder, with an optional config file text, runs the body and always stops the host.
internal static class Started
{
    internal static string ConfigPath(string folder) => Path.Combine(folder, "BepInEx", "config", BetterAngling.Plugin.Guid + ".cfg");

    internal static void Run(Action<string> body, string config = null)
    {
        string folder = Path.Combine(Path.GetTempPath(), "ba-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath(folder)));
        if (config != null) File.WriteAllText(ConfigPath(folder), config);
        try
        {
            GameHost.Start(folder, typeof(Jotunn.Main).Assembly, typeof(BetterAngling.Plugin).Assembly);
            GameHost.RunSeconds(1f);
            body(folder);
        }
        finally { GameHost.Stop(); Directory.Delete(folder, true); }
    }
}
