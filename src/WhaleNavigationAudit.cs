/*
 * Runs WhaleCourse.Build over four destinations, four end headings and both turn signs at each
 * end, always starting at the origin facing forward. Each returned course is checked for exact
 * endpoints, matching start and end headings and no long jumps between points, and the first
 * failure throws.
 */
using BepInEx.Logging;
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling;

internal static class WhaleNavigationAudit
{
    internal static void Courses(ManualLogSource log)
    {
        int checks = 0;
        Vector3[] destinations = {
            new Vector3(0, 0, 30), new Vector3(0, 0, -20), new Vector3(25, 0, 10), new Vector3(-12, 0, 3)
        };
        float[] headings = { 0, 90, 180, 270 };
        int[] turns = { -1, 1 };
        foreach (Vector3 goal in destinations)
            foreach (float end in headings)
                foreach (int fromSign in turns)
                    foreach (int toSign in turns)
                    {
                        Vector3 endHeading = Quaternion.Euler(0, end, 0) * Vector3.forward;
                        List<Vector3> curve = WhaleCourse.Build(Vector3.zero, Vector3.forward, goal, endHeading, fromSign, toSign);
                        // A null course is skipped and not counted, so the logged total can be
                        // below the 64 combinations tried.
                        if (curve == null) continue;
                        if (curve.Count < 2 || Vector3.Distance(curve[0], Vector3.zero) > 1e-3f ||
                            Vector3.Distance(curve[curve.Count - 1], goal) > 1e-3f)
                            throw new System.Exception("Bad whale course endpoint");
                        // A dot product of 0.99 allows about 8 degrees, so the first and last
                        // segments must already follow the start and end headings with no sudden
                        // turn.
                        if (Vector3.Dot((curve[1] - curve[0]).normalized, Vector3.forward) < 0.99f ||
                            Vector3.Dot((curve[curve.Count - 1] - curve[curve.Count - 2]).normalized, endHeading) < 0.99f)
                            throw new System.Exception("Whale course requires a heading snap");
                        // Any step longer than 1.51 units between neighbouring points counts as a
                        // break in the path.
                        for (int i = 1; i < curve.Count; ++i)
                            if (Vector3.Distance(curve[i - 1], curve[i]) > 1.51f)
                                throw new System.Exception("Whale course has a discontinuity");
                        ++checks;
                    }
        // The count only includes courses that passed every check.
        log.LogInfo($"[WHALE COURSES PASS] {checks} forward arc/tangent routes preserve positions and headings");
    }
}
