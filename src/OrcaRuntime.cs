/*
 * Server-side cleanup for orca pod anchors, plus Harmony prefixes that take orca characters out of
 * the stock monster AI, motion, enemy and death handling. OrcaPod checks every ten seconds whether
 * any orca ZDO still belongs to its pod. It matches by the shared pod key when one is stored and
 * by the pod's own ZDOID otherwise, and destroys the anchor when no orca matches. Each prefix
 * skips the native method only when OrcaIceHunt or an OrcaCreature component claims the character.
 */
using System;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BetterAngling;

internal sealed class OrcaPod : MonoBehaviour
{
    private float next;
    private void Update()
    {
        // Runs at most once per ten seconds and only on the server. Because next starts at zero,
        // the first pass runs at once.
        if (Time.time < next || !ZNet.instance || !ZNet.instance.IsServer()) return; next = Time.time + 10f;
        var view = GetComponent<ZNetView>(); if (!view || !view.IsValid()) return; view.ClaimOwnership();
        var id = view.GetZDO().m_uid; var key = view.GetZDO().GetString("BA_orca_podKey", "");
        if (!ZDOMan.instance.m_objectsByID.Values.Any(z => z.GetPrefab() == OrcaWildlife.Prefab.GetStableHashCode() && (key.Length > 0 ? z.GetString("BA_orca_podKey", "") == key : z.GetZDOID("BA_orca_pod") == id))) view.Destroy();
    }
}

[HarmonyLib.HarmonyPatch(typeof(MonsterAI), "UpdateAI")]
internal static class OrcaAIPatch { private static bool Prefix(MonsterAI __instance, ref bool __result) { if (!__instance.GetComponent<OrcaCreature>()) return true; __result = false; return false; } }
[HarmonyLib.HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class OrcaMotionPatch { private static bool Prefix(Character __instance, float dt) => !OrcaIceHunt.TowSeal(__instance, dt) && !(__instance.GetComponent<OrcaCreature>()?.Move(dt) ?? false); }
[HarmonyLib.HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), typeof(Character), typeof(Character))]
internal static class OrcaEnemyPatch { private static bool Prefix(Character a, Character b, ref bool __result) { var orca = a?.GetComponent<OrcaCreature>() ?? b?.GetComponent<OrcaCreature>(); if (!orca) return true; var other = orca.Character == a ? b : a; __result = other && !other.GetComponent<DolphinCreature>() && (other is Player || OrcaWildlife.IsSeal(other)); return false; } }
[HarmonyLib.HarmonyPatch(typeof(Character), "CheckDeath")]
internal static class OrcaDeathPatch { private static bool Prefix(Character __instance) => __instance.GetComponent<OrcaCreature>()?.AllowNativeDeath() ?? true; }
