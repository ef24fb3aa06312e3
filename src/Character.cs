/*
 * Harmony prefixes on Character methods take creatures that carry a WhiteWhaleBoss component out
 * of the game's own motion, stagger, death and damage handling, and let every other character
 * through unchanged. A prefix that returns false skips the original method. Damage goes through
 * two stages: the RPC_Damage prefix routes or scales each hit by phase, then the ApplyDamage patch
 * caps it above a health floor, and its postfix pulls health back up to that floor. Only the owner
 * of the boss's network view changes hits; other peers run the original code.
 */
using HarmonyLib;
using Jotunn.Entities;
using UnityEngine;
using Random = UnityEngine.Random;

namespace BetterAngling;

internal static class EncounterBellTiming
{
    internal const double ThirdNote = 3.8;
    internal const double BreachDelay = 1.7988413939999996;
    internal const double GripLead = 1.8499999999999999;
}

[HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
internal static class WhiteWhaleMotionPatch
{
    /// <summary>
    /// Returning false when the component is present stops vanilla motion updates for the boss
    /// alone.
    /// </summary>
    private static bool Prefix(Character __instance) =>
        __instance.GetComponent<WhiteWhaleBoss>() == null;
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Stagger))]
internal static class WhiteWhaleStaggerPatch
{
    /// <summary>
    /// The same gate applies to staggers, so the boss never runs vanilla RPC_Stagger.
    /// </summary>
    private static bool Prefix(Character __instance) =>
        __instance.GetComponent<WhiteWhaleBoss>() == null;
}

[HarmonyPatch(typeof(Character), nameof(Character.CheckDeath))]
internal static class WhiteWhaleDeathPatch
{
    /// <summary>
    /// For the boss, the result of Death() decides whether vanilla CheckDeath runs; characters
    /// without the component get true and run it.
    /// </summary>
    private static bool Prefix(Character __instance) =>
        __instance.GetComponent<WhiteWhaleBoss>()?.Death() ?? true;
}

[HarmonyPatch(typeof(Character), nameof(Character.RPC_Damage))]
internal static class WhiteWhaleWeaknessPatch
{
    private static bool Prefix(Character __instance, HitData hit, long sender)
    {
        WhiteWhaleBoss boss = __instance.GetComponent<WhiteWhaleBoss>();
        if (boss == null || !boss.View.IsOwner()) return true;
        // Phase 3 hits on an eternal boss go to its EternalBoarding component and never reach
        // vanilla damage; without that component the hit is dropped.
        if (boss.Eternal && boss.Phase == 3)
        {
            __instance.GetComponent<EternalBoarding>()?.Strike(hit, sender);
            return false;
        }
        if (boss.Eternal && !EternalHuntCombat.AcceptHit(boss.Data, hit, sender)) return false;
        if (boss.Phase == 3) { boss.Boarding?.Strike(hit); return false; }
        // The weakness factor for the current move scales the hit before vanilla processing.
        hit.m_damage.Modify(MobyRealmRules.Weakness(boss.Move));
        return true;
    }
}

[HarmonyPatch(typeof(Character), nameof(Character.ApplyDamage))]
internal static class WhiteWhalePhaseGatePatch
{
    private static bool Prefix(Character __instance, HitData hit, out float __state)
    {
        // -1 means "no floor", so the postfix leaves health alone.
        __state = -1f;
        WhiteWhaleBoss boss = __instance.GetComponent<WhiteWhaleBoss>();
        if (boss == null || !boss.View.IsOwner()) return true;
        if (boss.Eternal)
        {
            if (!EternalHuntCombat.Active(boss.Data) || boss.Phase >= 3 ||
                !EternalHuntCombat.Member(boss.Data, hit?.GetAttacker() as Player)) return false;
            __state = EternalHuntCombat.Floor(boss.Data);
            float headroom = Mathf.Max(0f, __instance.GetHealth() - __state);
            float incoming = hit.GetTotalDamage();
            if (headroom <= 0f || float.IsNaN(incoming) || float.IsInfinity(incoming)) return false;
            float enemyScale = Game.instance.GetDifficultyDamageScaleEnemy(__instance.transform.position);
            int crew = Mathf.Max(1, boss.Data.GetInt("eh_crew", 1));
            // Phase 2 splits damage evenly across the crew, and other phases use
            // HuntCrewBalance.Endurance; crew comes from eh_crew, defaults to 1 and is at least 1.
            float divisor = boss.Phase == 2 ? crew : HuntCrewBalance.Endurance(crew);
            // This keeps the divisor in the scaling factor below from being zero.
            if (enemyScale <= 0f || Game.m_playerDamageRate <= 0f) return false;
            float final = Mathf.Min(incoming * Game.m_playerDamageRate / divisor, headroom);
            // The factor divides out enemyScale and the player damage rate, so the hit totals
            // final once those are multiplied back in; e.g. incoming 100, rate 1, phase 2, crew 4
            // gives final 25 (with headroom of at least 25) and factor 25/(100·enemyScale).
            if (incoming > 0f) hit.m_damage.Modify(final / (incoming * enemyScale * Game.m_playerDamageRate));
            return true;
        }
        // While a boarding stab is being applied, the hit passes uncapped and __state stays -1.
        if (boss.Boarding?.ApplyingStab == true) return true;
        __state = boss.Phase == 1
            ? 19500f
            : MobyRealmRules.BoardingRemaining(boss.Boarding?.Stabs ?? 0, 1);
        float headroomValue = Mathf.Max(0f, __instance.GetHealth() - __state), damage = hit.GetTotalDamage();
        if (headroomValue <= 0f) return false;
        // Example: in phase 1 with health 20000 and floor 19500, headroom is 500, so an 800 hit is
        // scaled by 500/800 and lands exactly on the floor.
        if (damage > headroomValue) hit.m_damage.Modify(headroomValue / damage);
        return true;
    }

    private static void Postfix(Character __instance, float __state)
    {
        // Health is restored to the floor if the applied damage still took it below.
        if (__state >= 0f && __instance.GetHealth() < __state) __instance.SetHealth(__state);
    }
}
