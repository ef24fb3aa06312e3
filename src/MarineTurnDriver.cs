/*
 * MarineTurnDriver advances a marine creature's turning on every physics step. The patches apply
 * that turn after Character.UpdateMotion and suppress the native UpdateRotation whenever the
 * creature reports DrivesTurn.
 */
using HarmonyLib;
using UnityEngine;

namespace BetterAngling
{
    public sealed class MarineTurnDriver : MonoBehaviour
    {
        private MarineCreature _creature;

        private void Awake() => _creature = GetComponent<MarineCreature>();

        /// <summary>
        /// A missing MarineCreature makes this a no-op.
        /// </summary>
        private void FixedUpdate() => _creature?.StepTurn(Time.fixedDeltaTime);
    }

    [HarmonyPatch(typeof(Character), nameof(Character.UpdateMotion))]
    internal static class MarineTurningPatch
    {
        private static void Postfix(Character __instance)
        {
            __instance.GetComponent<MarineCreature>()?.ApplyTurn();
        }
    }

    [HarmonyPatch(typeof(Character), "UpdateRotation")]
    internal static class MarineNativeTurnPatch
    {
        private static bool Prefix(Character __instance, ref float __result)
        {
            // Comparing with true also covers a missing component, so ordinary characters keep
            // native rotation.
            if (__instance.GetComponent<MarineCreature>()?.DrivesTurn != true) return true;
            // Returning false skips native rotation, and 0 is reported as its result.
            __result = 0f;
            return false;
        }
    }
}
