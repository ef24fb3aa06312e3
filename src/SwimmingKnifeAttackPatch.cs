using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling
{
    // While a player swims off the ground, only a primary attack with a knife may start;
    // every other attack is refused.
    [HarmonyPatch(typeof(Humanoid), "StartAttack")]
    internal static class SwimmingKnifeAttackPatch
    {
        private static bool Prefix(Humanoid __instance, bool secondaryAttack, ref bool __result)
        {
            // Returning true runs the stock method: non-players, dry land and standing on the
            // bottom are unaffected.
            if (!(__instance is Player) || !__instance.IsSwimming() || __instance.IsOnGround()) return true;
            if (SwimmingKnives.IsKnife(__instance.GetCurrentWeapon()) && !secondaryAttack) return true;
            // False tells the caller no attack started, since the stock method is skipped.
            __result = false;
            return false;
        }
    }
}
