/*
 * Lets the local player climb onto the whale through a hoverable, usable rope, adds a slide from
 * the live boarding to that player's pushback, and stores times in a ZDO as whole ticks. The rope
 * only passes a use on to Boarding.Board with its own Side. The pushback postfix reads the static
 * MobyBoarding.Live, so it changes nothing while that is null.
 */
using System;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using BepInEx.Logging;
using Jotunn.Entities;
using Jotunn.Configs;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using Debug = UnityEngine.Debug;
using HarmonyLib;
using Object = UnityEngine.Object;
using Random = UnityEngine.Random;

namespace BetterAngling
{
    /// <summary>
    /// Boarding has to be assigned before the first hover or use, because hover text and Interact
    /// both read it without a null check.
    /// </summary>
    public sealed class MobyBoardRope : MonoBehaviour, Hoverable, Interactable
    {
        internal MobyBoarding Boarding;
        internal int Side;
        internal bool Rail;

        public string GetHoverName() { return Rail ? "Pequod boarding line" : "Ancient harpoon rope"; }
        public float GetHoverOffset() { return 1f; }
        public string GetHoverText()
        {
            // The prompt depends on the boss ZDO: an Eternal boss whose eh_linesFast flag is still
            // unset offers to make the line fast first.
            return Localization.instance.Localize(GetHoverName() + "\n[<color=yellow><b>$KEY_Use</b></color>]" +
                (Boarding.Boss.Eternal && !Boarding.Boss.Data.GetBool("eh_linesFast") ? " Make fast and climb" : " Climb onto Moby"));
        }
        /// <summary>
        /// A held key is ignored, so one press gives one boarding attempt; a user that is not a
        /// Player reaches Board as null.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt) { return !hold && Boarding.Board(user as Player, Side, false); }
        public bool UseItem(Humanoid user, ItemDrop.ItemData item) { return false; }
    }

    [HarmonyPatch(typeof(Character), "AddPushbackForce")]
    internal static class MobyBoardingBalancePatch
    {
        private static void Postfix(Character __instance, ref Vector3 __0)
        {
            var player = __instance as Player;
            // Only the local player's pushback is changed, so other characters' knockback stays as
            // the game computed it.
            if (player != null && player == Player.m_localPlayer && MobyBoarding.Live != null)
                __0 += MobyBoarding.Live.Slide(player);
        }
    }

    internal static class MobyStoredTime
    {
        internal static double ReadMobyTime(this ZDO data, string key, double fallback = 0d)
        {
            // Seconds are stored as a long count of 100 ns ticks, so 2.5 s is stored as 25000000;
            // the fallback goes through the same scaling and comes back cut to tick precision.
            return data.GetLong(key, (long)(fallback * 1e7)) / 1e7;
        }

        internal static void WriteMobyTime(this ZDO data, string key, double seconds)
        {
            data.Set(key, (long)(seconds * 1e7));
        }
    }
}
