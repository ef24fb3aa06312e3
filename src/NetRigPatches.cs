/*
 * Harmony patches that take over the local player's use of items with a nonzero NetCatalog tier,
 * add a broken-net warning to those items' tooltips, and pass accepted fishing nibbles to the
 * plugin. Using a net tries to mount it on the rig of the ship the player is on. The nibble patch
 * compares the float's nibble time before and after the game's RPC to decide whether a bite
 * counts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace BetterAngling
{
    [HarmonyPatch(typeof(Humanoid), "UseItem")]
    internal static class NetUsePatch
    {
        private static bool Prefix(Humanoid __instance, Inventory inventory, ItemDrop.ItemData item)
        {
            // Returning true lets the game's own UseItem run, so other players and items with tier
            // zero behave as usual.
            if (__instance != Player.m_localPlayer || NetCatalog.Tier(item) == 0) return true;
            var ship = Ship.GetLocalShip();
            var rig = ship ? ship.GetComponent<ShipFishingRig>() : null;
            if (rig && !rig.SupportsNets)
                __instance.Message(MessageHud.MessageType.Center, "Rafts cannot mount fishing nets or salvage trawls.", 0, null, false);
            else if (!rig || !rig.MountNet(Player.m_localPlayer, item, true))
                __instance.Message(MessageHud.MessageType.Center, "Carry the net aboard and use it near the stern; stow and empty the current net before swapping.", 0, null, false);
            // Returning false skips the game's UseItem for every net the local player uses,
            // whether the mount worked or not.
            return false;
        }
    }
    [HarmonyPatch]
    internal static class NetTooltipPatch
    {
        /// <summary>
        /// Every instance GetTooltip overload that returns a string is patched, so the warning
        /// shows whichever overload builds the text.
        /// </summary>
        private static IEnumerable<MethodBase> TargetMethods()
        {
            return AccessTools.GetDeclaredMethods(typeof(ItemDrop.ItemData))
                .Where(m => m.Name == "GetTooltip" && !m.IsStatic && m.ReturnType == typeof(string));
        }
        private static void Postfix(ItemDrop.ItemData __instance, ref string __result)
        {
            if (NetCatalog.Tier(__instance) > 0 && __instance.m_customData.ContainsKey("BA_NetBroken"))
            {
                // Appends only when the marker text is missing, so nothing is added twice to a
                // tooltip that already carries it.
                if (__result == null || !__result.Contains("BROKEN NET"))
                    __result = __result + "\n<color=orange>BROKEN NET - mount it and repair at the stern with 2 leather scraps.</color>";
            }
        }
    }
    [HarmonyPatch(typeof(FishingFloat), "RPC_Nibble")]
    internal static class NibblePatch
    {
        /// <summary>
        /// Saves the nibble time before the RPC changes it, and Harmony passes it to Postfix as
        /// __state.
        /// </summary>
        private static void Prefix(FishingFloat __instance, out float __state)
        {
            __state = __instance.m_nibbleTime;
        }
        private static void Postfix(FishingFloat __instance, bool correctBait, float __state)
        {
            // Errors are reported once under the "bite" key and do not escape into the game's RPC
            // handler.
            try
            {
                var player = Player.m_localPlayer;
                if (player != null && CueRules.AcceptedNibble(correctBait, __state, __instance.m_nibbleTime, Plugin.IsOwnFloat(__instance, player)))
                    Plugin.Instance?.OnBite(__instance);
            }
            catch (Exception e) { Plugin.Instance?.WarnOnce("bite", e); }
        }
    }
}
