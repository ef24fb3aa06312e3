using HarmonyLib;
using UnityEngine;

namespace BetterAngling;

// Timings and curves for the whale's swim, attacks, breach and death.
internal static class WhaleMotion
{
    internal const float Length = 23f;
    internal const float BodyLength = 19.8f;
    internal const float BodyRadius = 2.65f;
    /// <summary>
    /// WhaleDeathPatch holds a dead whale for DeathSeconds before the native death runs.
    /// </summary>
    internal const double DeathSeconds = 4d, CommitmentSeconds = 180d, RestSeconds = 60d, DuelCommitmentSeconds = 180d, DuelBreakSeconds = 16d;
    internal const float SwimPeriod = 4f;             // seconds per swim wave
    /// <summary>
    /// The roll is clamped to [0, 1], giving 15 to 60 s. A roll of 0.5 gives 37.5 s.
    /// </summary>
    internal static float BreathDelay(float roll) => 15f + 45f * System.Math.Max(0f, System.Math.Min(1f, roll));
    // Breath only counts when the blowhole is at least 8 cm above a valid water level.
    internal static bool BreathAboveWater(float blowholeY, float waterY) => !float.IsNaN(waterY) && !float.IsInfinity(waterY) && blowholeY >= waterY + 0.08f;
    // The squid sinks from 1.1 m over 3 s after a 1.5 s delay, then rises back from 9 s.
    internal static float DuelSquidDepth(double age) => age < 0 ? 1.1f : 1.1f + 10.9f * Smooth((age - 1.5) / 3) * (1 - Smooth((age - 9) / 5));
    // The tentacle wrap tightens from 2.32 s and releases from 3.55 s, ending at 4.5 s.
    internal static float DuelWrap(double age) => age < 2.32 || age > 4.5 ? 0 : Smooth((age - 2.32) / 0.45) * (1 - Smooth((age - 3.55) / 0.95));
    /// <summary>
    /// Smoothstep on a clamped input: 0 gives 0, 0.5 gives 0.5, and 1 or more gives 1.
    /// </summary>
    internal static float Smooth(double x) { float t = (float)System.Math.Max(0d, System.Math.Min(1d, x)); return t * t * (3f - 2f * t); }

    // Attack wind-up and total length in seconds.
    internal static double Windup(WhaleAttack kind) => kind == WhaleAttack.Breach ? 6.1988413940000004 : kind == WhaleAttack.Tail ? 2.2 : kind == WhaleAttack.Ram ? 2.4 : 1.7;
    /// <summary>
    /// The breach windup of 6.1988 is the 1.7988 lead-in plus 4.4. The duration is the lead-in plus
    /// 7.0, which is the end of the 2.4 s settle after the flight.
    /// </summary>
    internal static double Duration(WhaleAttack kind) => kind == WhaleAttack.Breach ? 8.798841394 : kind == WhaleAttack.Tail ? 3.6 : kind == WhaleAttack.Ram ? 5.6 : 3.1;
    internal static bool ContactWindow(WhaleAttack kind, double age)
    {
        // Contact never happens during the windup. Windows: breach at breach age 4.4 to 4.95
        // (around landing), tail 2.2 to 2.9, ram 2.4 to 5.6, bite 1.7 to 2.45.
        if (age < Windup(kind)) return false;
        switch (kind)
        {
            case WhaleAttack.Breach: return BreachAge(age) < 4.95;
            case WhaleAttack.Tail: return age < 2.9;
            case WhaleAttack.Ram: return age < 5.6;
            default: return age < 2.45;
        }
    }

    internal static float JawAngle(WhaleAttack kind, double age)
    {
        if (kind != WhaleAttack.Bite || age < 0) return 0;
        // The jaw opens 11° by 0.38 s, opens 44° more from 0.65 to 1.55 s (55° in total), then
        // closes from 1.7 to 2.3 s.
        return (11f * Smooth(age / 0.38) + 44f * Smooth((age - 0.65) / 0.9)) * (1 - Smooth((age - 1.7) / 0.6));
    }
    internal static float TailAngle(WhaleAttack kind, double age, float time = 0f, float speed = 0f)
    {
        // Lift, sweep nearly horizontal, then recover and settle.
        if (kind == WhaleAttack.Tail && age >= 0 && age < 3.6)
            return 38 * Smooth(age / 1.7) - 49 * Smooth((age - 2.2) / 0.55) + 11 * Smooth((age - 2.9) / 0.7);
        // Speed is capped at 6. At speed 0 the tail swings ±5° at 0.9 rad/s; at speed 6 it swings
        // ±12.8° at 2.1 rad/s.
        return (float)System.Math.Sin(time * (0.9 + System.Math.Min(6f, speed) * 0.2)) * (5 + System.Math.Min(6f, speed) * 1.3f);
    }
    internal static float BodyPitch(WhaleAttack kind, double age)
    {
        // The terms sum to zero (−48 + 60 − 12), so pitch returns to level by breach age 7.
        if (kind == WhaleAttack.Breach && age >= 0) { double a = BreachAge(age); return -48 * Smooth((a - 1.6) / 0.7) + 60 * Smooth((a - 3) / 1.6) - 12 * Smooth((a - 5) / 2); }
        if (kind == WhaleAttack.Bite && age >= 0) return -18 * Smooth(age / 0.8) * (1 - Smooth((age - 2.5) / 0.6));
        // The ram pitch applies only during the 2.4 s windup.
        if (kind == WhaleAttack.Ram && age >= 0 && age < 2.4) return -3 * Smooth(age / 1.2);
        return 0;
    }
    internal static float BodyLift(WhaleAttack kind, double age) => kind == WhaleAttack.Tail && age >= 0 ? 1.4f * Smooth(age / 1.7) * (1 - Smooth((age - 2.25) / 1.1)) : 0;

    // Breach timeline after its lead-in: a 1.6 s dive to 4 m below, a 3 s flight arc, then
    // 2.4 s settling back under the surface.
    internal static double BreachAge(double age) => age - 1.7988413939999996;
    internal static float BreachFlight(double age) => (float)System.Math.Max(0d, System.Math.Min(1, (BreachAge(age) - 1.6) / 3));
    internal static float BreachHeight(double age)
    {
        age = BreachAge(age);
        if (age < 1.6) return -0.9f - 3.1f * Smooth(age / 1.6);
        // The arc rises from −4 m to a 7 m peak at t = 0.5 and lands at 2 m. The settle then sinks
        // to −3.5 m.
        if (age <= 4.6) { float t = (float)((age - 1.6) / 3); return -4f + 6f * Smooth(t) + 32f * t * (1 - t); }
        return 2f - 5.5f * Smooth((age - 4.6) / 2.4);
    }

    // Base damage per attack.
    internal static float BaseDamage(WhaleAttack kind) => kind == WhaleAttack.Breach ? 100 : kind == WhaleAttack.Tail ? 45 : kind == WhaleAttack.Ram ? 65 : 35;

    // Targets away from a boat always get a bite; a boat never gets a bite and takes a ram instead.
    internal static WhaleAttack ForTarget(WhaleAttack requested, bool boat) => !boat ? WhaleAttack.Bite : requested == WhaleAttack.Bite ? WhaleAttack.Ram : requested;
    // Boat attacks cycle ram, tail, ram, tail, breach.
    internal static WhaleAttack BoatAttackAt(int step) => step % 5 == 4 ? WhaleAttack.Breach : step % 5 % 2 == 1 ? WhaleAttack.Tail : WhaleAttack.Ram;

    // Swim wave angles along the body, growing with speed.
    private static double SwimPhase(float time) => time * System.Math.PI * 2 / SwimPeriod;
    /// <summary>
    /// Drive is 0 at rest and reaches 1 at speed 2.8. At full drive the spine pitch amplitude grows
    /// from 3° to 30°.
    /// </summary>
    private static float Drive(float speed) => Smooth(System.Math.Max(0, speed) / 2.8);
    internal static float SpinePitch(float u, float time, float speed) => (float)(System.Math.Pow(u, 1.35) * System.Math.Sin(SwimPhase(time) - u * 1.1)) * (3f + 27 * Drive(speed));
    internal static float SpineYaw(float u, float time, float speed) => (float)(System.Math.Pow(u, 1.5) * System.Math.Sin(SwimPhase(time) - u * 0.85 + System.Math.PI / 2)) * (1f + 10 * Drive(speed));
    internal static float SpineTwist(float u, float time, float speed) => (float)(u * System.Math.Sin(SwimPhase(time) - u * 0.9 + System.Math.PI / 4)) * (0.4f + 3.6f * Drive(speed));
    internal static float FlukeFeather(float time, float speed) => (float)System.Math.Sin(SwimPhase(time) - 1.1 + System.Math.PI / 2) * (2f + 11 * Drive(speed));
    internal static float SwimWeight(WhaleAttack kind, double age)
    {
        // A ram keeps swimming at full weight; other attacks ease out of the swim over
        // 0.75 s and back into it over 1.1 s once they end.
        if (age < 0) return 1;
        if (kind == WhaleAttack.Ram) return 1;
        double duration = Duration(kind);
        // Every duration is at least 3.1 s, well past 0.75 s, so the weight is already 0 when
        // recovery starts at the end.
        return age < duration ? 1 - Smooth(age / 0.75) : Smooth((age - duration) / 1.1);
    }

    // Ram thrust builds from 0.7 s and brakes from 5.1 s, each over 1.2 s.
    internal static float RamDrive(double age) => Smooth((age - 0.7) / 1.2) * (1 - Smooth((age - 5.1) / 1.2));
}

// While the creature drives its own breach, the native motion update is skipped.
[HarmonyPatch(typeof(Character), "UpdateMotion")]
internal static class WhaleBreachMotionPatch
{
    /// <summary>
    /// This returns false, skipping the native update, only when MoveBreach reports that it moved
    /// this frame. Non-creatures run normally.
    /// </summary>
    static bool Prefix(Character __instance, float dt) => __instance.GetComponent<MarineCreature>()?.MoveBreach(dt) != true;
}

// An owned whale at zero health is held dead for 4 s before the native death runs once.
[HarmonyPatch(typeof(Character), "CheckDeath")]
internal static class WhaleDeathPatch
{
    static bool Prefix(Character __instance)
    {
        MarineCreature creature = __instance.GetComponent<MarineCreature>();
        // Only the owner of a whale with data and no health is held. Everything else dies
        // natively.
        if (creature?.Kind != MarineKind.Whale || creature.Data == null || !creature.View.IsOwner() || __instance.GetHealth() > 0f) return true;
        long now = ZNet.instance.GetTime().Ticks, started = creature.Data.GetLong("BA_whale_death", 0L);
        // The start is stored on the ZDO rather than a field, so whichever instance owns the whale
        // later reads the same start.
        if (started == 0L) creature.Data.Set("BA_whale_death", started = now);
        // These run every frame while waiting, keeping the whale dead and still.
        __instance.m_isDead = true; __instance.SetMoveDir(Vector3.zero);
        // Ticks are 100 ns, so dividing by 10,000,000 gives seconds. The deathDone flag makes
        // OnDeath run only once.
        if ((now - started) / 10000000d >= WhaleMotion.DeathSeconds && !creature.Data.GetBool("BA_whale_deathDone", false)) { creature.Data.Set("BA_whale_deathDone", true); __instance.OnDeath(); }
        return false;
    }
}
