/*
 * Tuning values and formulas for the whale encounter: arena size, the boarding sequence's stab
 * counts and health share, a jerk-limited turn controller, the boarding roll curve, and attack
 * choice, damage and timing for each phase. Every method is stateless except TurnRate, which
 * carries acceleration between calls through its ref argument.
 */
using System;

namespace BetterAngling
{
    internal static class MobyRealmRules
    {
        internal const float SeaLevel = 6000f, Radius = 185f, BossHealth = 30000f;
        internal const float SizeMultiplier = 1.25f;
        internal const float OriginalModelScale = 2.1f;
        internal const float ModelScale = OriginalModelScale * SizeMultiplier;
        internal const double EntrySeconds = 8d, ReturnSeconds = 5d;
        internal const int ScarCount = 3, StabsPerScar = 3;
        internal const int BoardingRounds = 3, StabsPerRound = ScarCount * StabsPerScar;
        internal const int TotalStabs = BoardingRounds * StabsPerRound;
        internal const double RoundBreakSeconds = 10d;
        // Maximum controlled measures: 32 deg/s, 28 deg/s^2 and 60 deg/s^3.
        internal const float MaxTurnRate = 32f, MaxTurnAcceleration = 28f, MaxTurnJerk = 60f;
        internal const float BoardingHealth = BossHealth / TotalStabs;
        /// <summary>
        /// Stabs are clamped to 0..27×crew, so with crew 1 after 9 stabs this gives 1111.1 × 18 /
        /// 27 ≈ 740.7, and any count at or past the total gives 0.
        /// </summary>
        internal static float BoardingRemaining(int stabs, int crew = 1)
        {
            int total = TotalStabs * crew;
            return BoardingHealth * (total - Math.Min(total, Math.Max(0, stabs))) / total;
        }
        /// <summary>
        /// Counts the stabs on the current scar: the round is clamped to 0..2, the stabs of earlier
        /// rounds are subtracted, and the result is clamped to 0..3×crew. For example, cumulative 5
        /// in round 1 gives 2.
        /// </summary>
        internal static int ScarProgress(int cumulative, int round, int crew = 1) => Math.Max(0, Math.Min(StabsPerScar * crew, cumulative - Math.Max(0, Math.Min(2, round)) * StabsPerScar * crew));
        /// <summary>
        /// Jerk-limited step: the target rate is 0.95 × error within ±32, the target acceleration
        /// is 3 × the rate gap within ±28, and the stored acceleration moves at most 60×dt per
        /// call. For example, error 10 from rest at dt 0.05 returns 0.15.
        /// </summary>
        internal static float TurnRate(float error, float rate, ref float acceleration, float dt)
        {
            dt = Math.Max(0f, Math.Min(0.05f, dt));
            float targetRate = Math.Max(-MaxTurnRate, Math.Min(MaxTurnRate, error * .95f));
            float targetAcceleration = Math.Max(-MaxTurnAcceleration, Math.Min(MaxTurnAcceleration, (targetRate - rate) * 3f));
            acceleration += Math.Max(-MaxTurnJerk * dt, Math.Min(MaxTurnJerk * dt, targetAcceleration - acceleration));
            return Math.Max(-MaxTurnRate, Math.Min(MaxTurnRate, rate + acceleration * dt));
        }
        /// <summary>
        /// Normal boarding rolls once in each 13 s cycle, between 9 and 13 s, with a half-sine
        /// envelope and a peak of 47, and sways ±1.5 otherwise. An intermission rolls once, from 2
        /// to 8 s, with a peak of 62, and gives 0 otherwise.
        /// </summary>
        internal static float BoardingRoll(double age, bool intermission = false)
        {
            double phase = intermission ? age - 2d : age % 13d - 9d, length = intermission ? 6d : 4d;
            if (phase < 0d || phase > length) return intermission ? 0f : (float)Math.Sin(age * .65) * 1.5f;
            double f = phase / length, edge = Math.Sin(f * Math.PI);
            return (float)(Math.Sin(f * Math.PI * 2d) * edge * (intermission ? 62d : 47d));
        }
        internal static int Phase(float health) => health > .65f ? 1 : health > .3f ? 2 : 3;
        internal static float Speed(int phase) => phase == 1 ? 13 : phase == 2 ? 16 : 19;
        /// <summary>
        /// Phase 3 scales damage by 1.36, so a Breach deals 326.4; moves not listed, such as Ram,
        /// use a base of 140.
        /// </summary>
        internal static float Damage(WhiteWhaleMove move, int phase) => (move == WhiteWhaleMove.Breach ? 240 : move == WhiteWhaleMove.Tail ? 110 : move == WhiteWhaleMove.Jaw ? 80 : 140) * (1f + (phase - 1) * .18f);
        internal static float Windup(WhiteWhaleMove move) => move == WhiteWhaleMove.Ram ? 2f : move == WhiteWhaleMove.Breach ? 3.4f : move == WhiteWhaleMove.Tail ? 2.4f : 2f;
        internal static float StrikeDuration(WhiteWhaleMove move) => move == WhiteWhaleMove.Breach ? BreachDuration + .8f : move == WhiteWhaleMove.Ram ? 4f : 1.7f;
        internal static float Recovery(int phase) => phase == 3 ? 9 : 12;
        internal static WhiteWhaleMove NextAttack(int phase, int cycle)
            => phase == 1 ? (cycle % 2 == 0 ? WhiteWhaleMove.Ram : WhiteWhaleMove.Jaw)
            : phase == 2 ? (cycle % 3 == 0 ? WhiteWhaleMove.Breach : cycle % 3 == 1 ? WhiteWhaleMove.Ram : WhiteWhaleMove.Tail)
            : (cycle % 4 == 0 ? WhiteWhaleMove.Breach : cycle % 4 == 1 ? WhiteWhaleMove.Tail : cycle % 4 == 2 ? WhiteWhaleMove.Ram : WhiteWhaleMove.Jaw);
        internal static float BreachHeight(float t) => -3f + 15f * t - 4.905f * t * t;
        /// <summary>
        /// The time at which BreachHeight is back at −3, about 3.06 s.
        /// </summary>
        internal static float BreachDuration => 15f / 4.905f;
        internal static float Weakness(WhiteWhaleMove move) => move == WhiteWhaleMove.Recover ? 2.5f : 1f;
    }
}
