/*
 * Fixed balance values and stateless lookups for the marine creatures and Moby's fight cycle. Next
 * moves Moby through Arrival, Circling, Sounding, Warning, Charge and Recovery, then back to
 * Circling. Duration, Depth, Speed, CanDamage and Warning give that phase's timing, dive depth,
 * speed, damage window and message.
 */
using UnityEngine;

namespace BetterAngling
{
    internal static class MarineRules
    {
        internal const double ClueChance = 0.005;
        internal const float SummonDepth = 40f;
        internal const float SquidAttackReach = 14f;
        internal const int PopulationCap = 4;
        internal const int CooldownSeconds = 1800;
        internal const int AbandonSeconds = 60;

        internal static bool Habitat(MarineKind kind, bool ocean, float depth)
        {
            // NaN or infinite depths are rejected. The minimum depth is 40 for Moby, 25 for Squid
            // and 30 for any other kind, so a squid at depth 26 qualifies but a whale there does
            // not.
            return ocean && !float.IsNaN(depth) && !float.IsInfinity(depth) && depth >= (kind == MarineKind.Moby ? SummonDepth : kind == MarineKind.Squid ? 25f : 30f);
        }
        /// <summary>
        /// Any kind other than Whale or Squid, Moby included, falls through to the last value.
        /// Length follows the same pattern.
        /// </summary>
        internal static float Health(MarineKind kind) => kind == MarineKind.Whale ? 1800f : kind == MarineKind.Squid ? 450f : 30000f;
        internal static float Length(MarineKind kind) => kind == MarineKind.Whale ? 23f : kind == MarineKind.Squid ? 27f : 40f;
        /// <summary>
        /// Arrival is entered only at the start, since nothing returns to it. Retreat and unlisted
        /// phases map to Retreat, so it is terminal.
        /// </summary>
        internal static MobyPhase Next(MobyPhase phase)
        {
            switch (phase)
            {
                case MobyPhase.Arrival: return MobyPhase.Circling;
                case MobyPhase.Circling: return MobyPhase.Sounding;
                case MobyPhase.Sounding: return MobyPhase.Warning;
                case MobyPhase.Warning: return MobyPhase.Charge;
                case MobyPhase.Charge: return MobyPhase.Recovery;
                case MobyPhase.Recovery: return MobyPhase.Circling;
                default: return MobyPhase.Retreat;
            }
        }
        internal static float Duration(MobyPhase phase, float healthFraction)
        {
            // Enrage starts at half health, but Warning uses its own 0.2 threshold. At 0.3,
            // Circling lasts 7 and Warning 4; at 0.15, Warning drops to 3.
            var enraged = healthFraction <= 0.5f;
            switch (phase)
            {
                case MobyPhase.Arrival: return 10f;
                case MobyPhase.Circling: return enraged ? 7f : 12f;
                case MobyPhase.Sounding: return enraged ? 5f : 8f;
                case MobyPhase.Warning: return healthFraction <= 0.2f ? 3f : 4f;
                case MobyPhase.Charge: return enraged ? 5f : 6f;
                case MobyPhase.Recovery: return enraged ? 6f : 9f;
                default: return 8f;
            }
        }
        internal static float Depth(MobyPhase phase) => phase == MobyPhase.Warning ? 3f : phase == MobyPhase.Sounding ? 16f : 1.5f;
        /// <summary>
        /// Charge is 11 when enraged and 9 otherwise. Warning and Recovery crawl at 0.5, and every
        /// other phase moves at 3.5.
        /// </summary>
        internal static float Speed(MobyPhase phase, float healthFraction) => phase == MobyPhase.Charge ? (healthFraction <= 0.5f ? 11f : 9f) : phase == MobyPhase.Warning || phase == MobyPhase.Recovery ? 0.5f : 3.5f;
        internal static bool CanDamage(MobyPhase phase) => phase == MobyPhase.Charge;
        internal static string Warning(MobyPhase phase)
        {
            switch (phase)
            {
                case MobyPhase.Arrival: return "MOBY DICK — a white back rises from the depths. Ready your crew.";
                case MobyPhase.Circling: return "The White Whale circles. Keep sea room.";
                case MobyPhase.Sounding: return "He sounds! Watch the water and prepare to turn.";
                case MobyPhase.Warning: return "WHITE WATER — CHARGE INCOMING! Turn across his path!";
                case MobyPhase.Charge: return "Moby charges the marked position!";
                case MobyPhase.Recovery: return "His charge is spent. Strike while he recovers!";
                default: return "The White Whale slips away. No reward for an abandoned hunt.";
            }
        }
    }
}
