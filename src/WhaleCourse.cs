/*
 * Plans a flat path between two poses. Each end gets a turning circle of fixed Radius on the side
 * picked by its turn sign. Build finds a line tangent to both circles, and Arc and Line sample the
 * first turn, the straight and the last turn into one point list. Samples are at most 1.5 units
 * apart, so Length of the result comes close to the route's length.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// Builds flat routes made of a turning arc, a tangent straight line and a second
/// turning arc, sampled as a list of points.
/// </summary>
internal static class WhaleCourse
{
    internal const float Radius = 14f;
    internal const float MinimumRadius = 9f;

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v;
    }

    private static Vector3 Left(Vector3 v)
    {
        return new Vector3(-v.z, 0f, v.x);
    }

    private static Vector3 Spin(Vector3 v, float a)
    {
        return new Vector3(v.x * Mathf.Cos(a) - v.z * Mathf.Sin(a), 0f,
            v.x * Mathf.Sin(a) + v.z * Mathf.Cos(a));
    }

    // Counter-clockwise angle from a to b for sign=1, clockwise for sign=-1.
    private static float Sweep(Vector3 a, Vector3 b, int sign)
    {
        // The cross term is the sine and the dot product the cosine, so Atan2 gives the signed
        // angle from a to b. Multiplying by sign and wrapping with Repeat keeps the result in [0,
        // 2π).
        float angle = Mathf.Atan2(a.x * b.z - a.z * b.x, Vector3.Dot(a, b)) * sign;
        return Mathf.Repeat(angle, Mathf.PI * 2f);
    }

    // first and last are the turn directions: +1 counter-clockwise, -1 clockwise.
    // Returns null when no tangent line joins the two turning circles.
    internal static List<Vector3> Build(Vector3 start, Vector3 forward, Vector3 end,
        Vector3 heading, int first, int last)
    {
        start = Flat(start); end = Flat(end);
        forward = Flat(forward).normalized; heading = Flat(heading).normalized;
        // Left turns a vector counter-clockwise in the same sense as Spin. So first = +1 puts the
        // circle center on the left of forward and -1 puts it on the right.
        Vector3 a = start + Left(forward) * (first * Radius);
        Vector3 b = end + Left(heading) * (last * Radius);

        Vector3 d = b - a;
        float distance = d.magnitude;
        // side is 0 when both turns agree (outer tangent) and ±2·Radius when they differ (inner
        // tangent). An inner tangent needs the centers at least 28 apart, so closer centers return
        // null.
        float side = (last - first) * Radius;
        if (distance < 0.001f || Mathf.Abs(side) > distance) return null;

        // Tilting the direction between the centers by asin(side/distance) turns it onto the
        // tangent. With side 0 the tangent is simply parallel to b − a.
        float angle = Mathf.Atan2(d.z, d.x) - Mathf.Asin(side / distance);
        Vector3 tangent = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
        // q and r are the tangent points, found by stepping back from each center by the same
        // signed offset used to place it.
        Vector3 q = a - Left(tangent) * (first * Radius);
        Vector3 r = b - Left(tangent) * (last * Radius);

        var points = new List<Vector3> { start };
        Arc(points, a, start - a, q - a, first);
        Line(points, q, r);
        Arc(points, b, r - b, end - b, last);
        // The last sample lands on end only within rounding, so it is replaced by end exactly.
        points[points.Count - 1] = end;
        return points;
    }

    private static void Arc(List<Vector3> points, Vector3 center, Vector3 from,
        Vector3 to, int sign)
    {
        float angle = Sweep(from, to, sign);
        // A sweep within 0.0005 of zero or of a full turn adds no points, so a near-complete loop
        // is dropped rather than drawn.
        if (angle < 0.0005f || Mathf.PI * 2f - angle < 0.0005f) return;
        // The step count keeps each arc chord near 1.5 units. A quarter turn gives
        // ceil(π/2·14/1.5) = 15 samples. Sampling starts at i = 1 because the arc's first point is
        // already in the list.
        int steps = Mathf.CeilToInt(angle * Radius / 1.5f);
        for (int i = 1; i <= steps; i++)
            points.Add(center + Spin(from, sign * angle * i / steps));
    }

    private static void Line(List<Vector3> points, Vector3 from, Vector3 to)
    {
        float distance = Vector3.Distance(from, to);
        if (distance < 0.005f) return;
        int steps = Mathf.CeilToInt(distance / 1.5f);
        for (int i = 1; i <= steps; i++) points.Add(Vector3.Lerp(from, to, (float)i / steps));
    }

    internal static float Length(List<Vector3> points)
    {
        // Sums the chord lengths, so a list with fewer than two points gives 0.
        float length = 0f;
        for (int i = 1; i < points.Count; i++) length += Vector3.Distance(points[i - 1], points[i]);
        return length;
    }
}
