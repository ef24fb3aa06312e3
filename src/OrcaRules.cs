/*
 * Holds the tuning constants and pure math for orcas: attack timing and damage, habitat and spawn
 * gating, lease checks, the breach arc and animation curves. None of it reads or changes state.
 */
using System;

namespace BetterAngling;

/// <summary>Pure rule and animation table.</summary>
internal static class OrcaRules
{
    internal const float BaseHealth = 850f, CruiseSpeed = 6f, HuntSpeed = 12.0f, MinimumDepth = 5f;
    internal const int PopulationCap = 12, PodSize = 3;
    internal const double SpawnInterval = 240, SpawnChance = .12, Flight = 2.2, Launch = 10.8, Gravity = 9.81;

    internal static double Clamp(double x, double a, double b) => Math.Max(a, Math.Min(b, x));
    internal static double Smooth(double t) { t = Clamp(t, 0, 1); return t * t * (3 - 2 * t); }
    internal static double Windup(OrcaAttack a) => a == OrcaAttack.Breach ? 1.25 : a == OrcaAttack.Tail ? .95 : .65;
    /// <summary>
    /// For Breach, contact comes at 1.25 + 2.2 - 0.25 = 3.2. A Tail attack makes contact at 0.95 +
    /// 0.3 = 1.25.
    /// </summary>
    internal static double Contact(OrcaAttack a) => a == OrcaAttack.Breach ? Windup(a) + Flight - .25 : Windup(a) + .30;
    /// <summary>
    /// Breach lasts 5.25 and Bite 3.05. IceGrab uses a fixed 5.2 that does not depend on its
    /// windup.
    /// </summary>
    internal static double Duration(OrcaAttack a) => a == OrcaAttack.Breach ? Windup(a) + Flight + 1.8 : a == OrcaAttack.IceGrab ? 5.2 : Windup(a) + 2.4;
    /// <summary>
    /// Each level above 1 adds half the base, with level clamped to 1..3; a level 3 Breach deals
    /// 150 × 2 = 300.
    /// </summary>
    internal static double Damage(OrcaAttack a, int level) => (a == OrcaAttack.Breach ? 150 : a == OrcaAttack.Tail ? 85 : 65) * (1 + .5 * (Clamp(level, 1, 3) - 1));
    internal static bool Habitat(bool north, bool marine, double depth, double radius, double z) => north && marine && depth >= MinimumDepth && radius < 10350 && z > 0;
    /// <summary>
    /// A pod of 2 or 3 spawns only if no orcas are nearby, the total stays within 12 and the roll
    /// falls in [0, 0.12).
    /// </summary>
    internal static bool Spawn(double roll, bool server, bool enabled, bool habitat, int total, int nearby, int count) => server && enabled && habitat && nearby == 0 && count >= 2 && count <= 3 && total + count <= PopulationCap && roll >= 0 && roll < SpawnChance;
    internal static bool LeaseAvailable(long now, long until, bool sameHolder) => now >= until || sameHolder;
    /// <summary>
    /// Ballistic arc starting 1 below the surface. It peaks near t ≈ 1.1 at about 4.9 and is back
    /// near 0.02 at t = 2.2.
    /// </summary>
    internal static double Height(double t) { t = Clamp(t, 0, Flight); return -1 + Launch * t - .5 * Gravity * t * t; }
    /// <summary>
    /// Negative angle, in degrees, of vertical speed over horizontal distance, with the distance
    /// floored at 1 to avoid steep spikes.
    /// </summary>
    internal static double Pitch(double t, double horizontal) => -Math.Atan2(Launch - Gravity * Clamp(t, 0, Flight), Math.Max(1, horizontal)) * 180 / Math.PI;
    /// <summary>
    /// Only Bite moves the jaw: it opens over the windup, then closes over 0.36.
    /// </summary>
    internal static double Jaw(double age, OrcaAttack a) => a != OrcaAttack.Bite ? 0 : age < Windup(a) ? Smooth(age / Windup(a)) : 1 - Smooth((age - Windup(a)) / .36);
    internal static double TailLift(double age) => age < .95 ? Smooth(age / .95) : 1 - Smooth((age - .95) / .65);
    /// <summary>
    /// Amplitude grows along the body as u^1.3, and the phase offset makes the wave travel from
    /// head to tail.
    /// </summary>
    internal static double Spine(double u, double phase, double speed) => Math.Pow(Clamp(u, 0, 1), 1.3) * (12 + Clamp(speed, 0, 12) * .8) * Math.Sin(phase - u * 1.1);
}
