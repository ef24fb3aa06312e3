/*
 * Helpers for the relic audit: Check logs a passing message or throws with it, and Wait yields
 * frames until a condition holds or eight real seconds pass, then throws if it still fails.
 */
using System.Collections;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Managers;

namespace BetterAngling;

internal static partial class HuntRelicAudit
{
    private static void Check(
        bool value,
        string message,
        ManualLogSource log
    )
    {
        if (!value)
        {
            throw new System.Exception(
                $"Hunt relic audit: {message}"
            );
        }
        log.LogInfo($"[RELIC CHECK] {message}");
    }

    private static IEnumerator Wait(System.Func<bool> condition)
    {
        float end = (
            UnityEngine.Time.realtimeSinceStartup
            + 8f
        );
        while (
            !condition()
            && UnityEngine.Time.realtimeSinceStartup < end
        )
        {
            yield return null;
        }
        // The condition is checked again after the loop, so a state reached on the final frame
        // still passes.
        if (!condition())
        {
            throw new System.Exception(
                "Relic interaction timed out"
            );
        }
    }
}
