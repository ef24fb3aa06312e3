/*
 * Gives the position and orientation of a swimming body over a finale timeline in seconds.
 * Position runs a cubic Hermite spline through a fixed run of knots up to 10 s, then through knots
 * built around the caller's landing point, ending at 25 s. Rotation blends an early pitched,
 * wobbling pose into a heading that faces the supplied velocity.
 */
using UnityEngine;

namespace BetterAngling;

internal static class HuntFinaleSwim
{
    /// <summary>
    /// A spline knot: time T in seconds, position P, and velocity V in units per second.
    /// </summary>
    private struct Knot
    {
        public readonly float T;
        public readonly Vector3 P;
        public readonly Vector3 V;
        public Knot(float t, Vector3 p, Vector3 v) { T = t; P = p; V = v; }
    }

    private static readonly Knot[] Run =
    {
        new(0f, Vector3.zero, Vector3.zero),
        new(2.5f, new Vector3(0f, 4f, 2f), new Vector3(0f, 0f, 1f)),
        new(4.0f, new Vector3(0f, 2f, 6f), new Vector3(0f, -4f, 6f)),
        new(5.7f, new Vector3(0f, -24f, 26f), new Vector3(0f, -7f, 29f)),
        new(7.6f, new Vector3(7f, -26f, 88f), new Vector3(15f, 1f, 28f)),
        new(8.9f, new Vector3(34f, -22f, 103f), new Vector3(30f, 2f, -3f)),
        new(10.0f, new Vector3(55f, -20f, 85f), new Vector3(3f, 2f, -31f))
    };

    internal static Vector3 Position(float t, Vector3 landing)
    {
        // Knot times strictly increase, so the first knot with t <= T closes the segment; a t
        // below 0 clamps to the origin.
        for (var i = 1; i < Run.Length; ++i)
            if (t <= Run[i].T) return Segment(Run[i - 1], Run[i], t);

        // Level heading from where the fixed run ends, (55, -20, 85) with its height dropped,
        // toward the landing; the breach, apex and descent knots lie along it. If the landing is
        // straight above or below that point, Normalize yields zero and those knots stack over the
        // landing.
        var approach = landing - new Vector3(55f, 0f, 85f);
        approach.y = 0f;
        approach.Normalize();

        var breach = new Knot(11.65f, landing - approach * 60f + Vector3.up * 2f,
            approach * 15f + Vector3.up * 16f);
        var apex = new Knot(14.65f, landing - approach * 25f + Vector3.up * 26f,
            approach * 11f);
        var descent = new Knot(18f, landing,
            approach * 10f + Vector3.down * 14f);
        if (t <= breach.T) return Segment(Run[Run.Length - 1], breach, t);
        if (t <= apex.T) return Segment(breach, apex, t);
        if (t <= descent.T) return Segment(apex, descent, t);

        // Past 25 s Segment clamps u to 1, so the body holds 63 units beyond and 35 below the
        // landing.
        var final = new Knot(25f, landing + approach * 63f + Vector3.down * 35f, approach * 4f);
        return Segment(descent, final, t);
    }

    /// <summary>
    /// Hermite basis; velocities are multiplied by span because u runs from 0 to 1 over the
    /// segment. Example: t 1.25 between the first two knots gives u 0.5 and span 2.5, so 0.5 * (0,
    /// 4, 2) - 0.125 * 2.5 * (0, 0, 1) = (0, 2, 0.6875).
    /// </summary>
    private static Vector3 Segment(Knot a, Knot b, float t)
    {
        var span = b.T - a.T;
        var u = Mathf.Clamp01((t - a.T) / span);
        var u2 = u * u;
        var u3 = u2 * u;
        return (2f * u3 - 3f * u2 + 1f) * a.P + (u3 - 2f * u2 + u) * span * a.V
            + (-2f * u3 + 3f * u2) * b.P + (u3 - u2) * span * b.V;
    }

    internal static Quaternion Rotation(float t, Vector3 velocity)
    {
        // strike rises with Smooth over 0 to 1.7 s and is cut by one minus Smooth over 2.7 to 4.4
        // s; coil is a sine at 8 rad/s scaled by it.
        var strike = EternalFinale.Smooth(t, 0f, 1.7f) * (1f - EternalFinale.Smooth(t, 2.7f, 4.4f));
        var coil = strike * Mathf.Sin(8f * t);
        // Below this squared speed the look direction is degenerate, so identity stands in.
        var tangent = velocity.sqrMagnitude > 0.0001f
            ? Quaternion.LookRotation(velocity, Vector3.up)
            : Quaternion.identity;
        // Starts as a nose-up pitch of up to 42 degrees with small yaw and roll wobble, then hands
        // over to the velocity heading by the Smooth weight over 2.8 to 5.3 s.
        return Quaternion.Slerp(Quaternion.Euler(-42f * strike, coil * 6f, coil * 9f),
            tangent, EternalFinale.Smooth(t, 2.8f, 5.3f));
    }
}
