/*
 * Two Harmony patches keep Hugin off boats and floating coffins; Munin is left alone. The Spawn
 * prefix skips Hugin while the local player is at sea, and for static texts whose guide point sits
 * under a Ship or CoffinFlotation. The FindSpawnPoint postfix rejects landing spots on those
 * objects.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

[HarmonyPatch(typeof(Raven), nameof(Raven.Spawn))]
internal static class HuginShoreLanding
{
    private static bool Prefix(Raven __instance, Raven.RavenText text)
    {
        if (__instance.m_isMunin) return true;
        if (HuntRavenHints.AtSea(Player.m_localPlayer)) return false;
        return !text.m_static || text.m_guidePoint == null ||
            text.m_guidePoint.GetComponentInParent<Ship>() == null &&
            text.m_guidePoint.GetComponentInParent<CoffinFlotation>() == null;
    }
}

[HarmonyPatch(typeof(Raven), nameof(Raven.FindSpawnPoint))]
internal static class HuginLandingSurface
{
    private static void Postfix(Raven __instance, GameObject landOn, ref bool __result)
    {
        if (__result && !__instance.m_isMunin && landOn != null && (landOn.GetComponentInParent<Ship>() != null ||
            landOn.GetComponentInParent<CoffinFlotation>() != null))
            __result = false;
    }
}
