/*
 * Harmony prefix on EnvMan.SetEnv that may swap the environment about to be applied. Near the
 * arena during the arena recovery stage it serves a storm built from ThunderStorm; otherwise it
 * serves the sky HuntStoryEffects.Sky names, with Clear replaced by a fog-free clone. Derived
 * copies are rebuilt only when EnvMan's source instance changes.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// The sky the captain's log promises.
/// </summary>
[HarmonyPatch(typeof(EnvMan), "SetEnv")]
internal static class HuntVoyageSky
{
    /// <summary>
    /// Name of the environment swapped in by this call, or null when the game's choice stands.
    /// </summary>
    internal static string Applied;
    // EnvMan owns a shared copy of each weather, so modifying its bundled clear would be a mutable reuse bug.
    private static EnvSetup clearSource, clearWatch, thunderSource, arenaStorm;
    internal static FollowPlayer RainFollower { get; private set; }

    private static void Prefix(EnvMan __instance, ref EnvSetup env)
    {
        Applied = null;
        Player player = Player.m_localPlayer;
        // The arena override needs the player within 240 m of the arena centre and wins over the
        // voyage sky.
        if (EternalHunt.Instance?.Recovery?.Stage == "arena" && player != null &&
            (player.transform.position - EternalHuntArena.Center).sqrMagnitude < 240f * 240f)
        {
            EnvSetup sourceStorm = __instance.GetEnv("ThunderStorm");
            if (sourceStorm != null)
            {
                // A new ThunderStorm instance rebuilds the arena storm and re-finds the
                // FollowPlayer on its root Rain particle system.
                if (sourceStorm != thunderSource)
                {
                    thunderSource = sourceStorm;
                    arenaStorm = MobyArenaVisual.CreateStorm(sourceStorm);
                    GameObject rootRain = System.Array.Find(sourceStorm.m_psystems,
                        root => root != null && root.name == "Rain");
                    RainFollower = rootRain != null ? rootRain.GetComponent<FollowPlayer>() : null;
                }
                env = arenaStorm;
                Applied = env.m_name;
                return;
            }
        }

        string sky = HuntStoryEffects.Sky;
        if (sky == null)
        {
            return;
        }

        EnvSetup source = __instance.GetEnv(sky);
        if (source == null)
        {
            return;
        }

        // Serve a cached fog-free watch sky without mutating EnvMan's source.
        if (sky == "Clear")
        {
            if (source != clearSource)
            {
                clearSource = source;
                clearWatch = source.Clone();
                // All four daily fog densities are zeroed on the clone only.
                clearWatch.m_fogDensityDay = clearWatch.m_fogDensityNight =
                    clearWatch.m_fogDensityMorning = clearWatch.m_fogDensityEvening = 0f;
            }

            source = clearWatch;
        }

        env = source;
        Applied = sky;
    }
}
