/*
 * Checks, when asked, that a client runs with its marker file present and with -savedir pointing
 * at the Saves folder beside the game installation, and otherwise quits. A Harmony postfix also
 * raises the local player's carry limit on spawn.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// Runs a private client only against its marked profile and its own Saves
/// folder beside the game installation.
/// </summary>
internal static class PrivateClientIsolation {
    internal static bool Requested {
        // The flag must match an argument exactly.
        get { return Environment.GetCommandLineArgs().Contains("-betterangling-private-client"); }
    }
    internal static void Configure() {
        var args = Environment.GetCommandLineArgs();
        var saveAt = Array.IndexOf(args, "-savedir");
        var gameRoot = Directory.GetParent(Paths.GameRootPath).FullName;
        var expectedSaves = Path.GetFullPath(Path.Combine(gameRoot, "Saves"));
        // Fails if -savedir is missing or is the last argument, if the marker file is absent, or
        // if the trimmed full path differs from the expected Saves path when compared ignoring
        // case.
        if (saveAt < 0 || saveAt + 1 >= args.Length ||
            !File.Exists(Path.Combine(gameRoot, "PRIVATE-CLIENT.txt")) ||
            !string.Equals(Path.GetFullPath(args[saveAt + 1])
                               .TrimEnd(Path.DirectorySeparatorChar),
                           expectedSaves, StringComparison.OrdinalIgnoreCase)) {
            // Fail closed before creating any files.
            Application.Quit(1);
            // Execution goes on after Application.Quit returns, so the throw is what stops the
            // setup here.
            throw new InvalidOperationException("Private client requires its marked profile and separate Saves folder.");
        }
        Directory.CreateDirectory(expectedSaves);
        Utils.SetSaveDataPath(expectedSaves);
    }
}

[HarmonyPatch(typeof(Player), "OnSpawned")]
static class PrivateClientSuppliesPatch {
    static void Postfix(Player __instance) {
        // Max only ever raises the limit: 300 becomes 2500, and 3000 stays 3000.
        if (__instance == Player.m_localPlayer)
            __instance.m_maxCarryWeight = Mathf.Max(__instance.m_maxCarryWeight, 2500f);
    }
}
