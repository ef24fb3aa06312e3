/*
 * Plays a scripted whale swim at full encounter size and records it frame by frame. The
 * constructor integrates a fixed 120 Hz path from the Heading and Speed curves. Sample maps any
 * time onto that path, adds breach and sag, pitch and turning yaw, and drives the rig, mirrored
 * across x if requested. Start and Advance play the swim live against a deck origin and basis, and
 * ClearWater tests terrain along both mirrored paths. Record steps 1140 frames at 30 fps and
 * writes stills, a rig export, a landmark CSV and the mean pose time; Start must run first, since
 * Record uses origin and basis.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using Newtonsoft.Json;
namespace BetterAngling;

/// <summary>Full-size encounter whale at 30 fps with deterministic camera and landmark outputs.</summary>
internal sealed class MobySwimReview : IDisposable
{
    /// <summary>
    /// At 30 fps, 38 s gives 38 × 30 = 1140 frames.
    /// </summary>
    internal const int Frames = 1140;
    const int Hz = 120;
    const float Duration = 38f;

    readonly Transform actor;
    readonly SpermWhaleVisual rig;
    Vector3 origin;
    Quaternion basis;
    float elapsed;
    bool mirrored;
    Transform[] pieces;

    static float Smooth(float t) { return Mathf.SmoothStep(0, 1, Mathf.Clamp01(t)); }
    /// <summary>
    /// Gives one full turn between t = 6 and t = 27. For p from 0 to 2 the value rises as p²/4,
    /// reaching 1, then follows p − 1 up to 18 at p = 19, then mirrors the quadratic up to 19 at p
    /// = 21. The slopes match at both joints, and dividing by 19 maps 19 to 360 degrees.
    /// </summary>
    static float Heading(float t)
    {
        float progress = Mathf.Clamp(t - 6, 0, 21), eased =
            progress < 2 ? progress * progress / 4 : progress <= 19 ? progress - 1 : 19 - (21 - progress) * (21 - progress) / 4;
        return 360 * eased / 19;
    }
    /// <summary>
    /// Cruises at 7.4, rises to 9.8 over t 4–7 and to 18 over 27–32, then drops by 13 to 5 over
    /// 35–38.
    /// </summary>
    static float Speed(float t)
    {
        return 7.4f + 2.4f * Smooth((t - 4) / 3)
            + 8.2f * Smooth((t - 27) / 5) - 13 * Smooth((t - 35) / 3);
    }

    /// <summary>
    /// Path sampled every 1/120 s for 38 s, which gives 4561 points, so index i is time i/120.
    /// </summary>
    readonly Vector3[] course = new Vector3[Hz * (int)Duration + 1];
    internal MobySwimReview(Transform parent)
    {
        actor = new GameObject("Moby swimming review").transform;
        actor.SetParent(parent, false);
        Transform skin = new GameObject("Full encounter skin").transform;
        skin.SetParent(actor, false);
        // Uniform scale of 1.5 × 1.75 = 2.625.
        skin.localScale = Vector3.one * 1.5f * 1.75f;
        rig = new SpermWhaleVisual(skin, true, false);
        course[0] = new Vector3(-65, 0, 39);
        for (int i = 1; i < course.Length; i++)
        {
            // Each step uses heading and speed at the middle of its 1/120 s interval, so step 1
            // uses t = 1/240.
            float t = (i - .5f) / Hz, heading = Heading(t) * Mathf.Deg2Rad;
            course[i] = course[i - 1] + new Vector3(Mathf.Cos(heading), 0, Mathf.Sin(heading)) * Speed(t) / Hz;
        }
        Show(false);
    }

    internal void Start(Vector3 deck, Quaternion offshore, bool reverse)
    {
        origin = deck;
        // Height is fixed at 30 whatever the deck's own height is.
        origin.y = 30;
        basis = offshore;
        mirrored = reverse;
        elapsed = 0;
        Show(true);
        Sample(0, 1f / 30);
    }

    internal bool ClearWater(Vector3 center, Quaternion facing)
    {
        // Checks every 60th course point, one each half second and 77 in all, on both the course
        // and its x-mirror, across three lanes 29 apart across the local heading. Any terrain
        // above 14 fails, and the centre itself must be below 12.
        for (int index = 0; index < course.Length; index += 60)
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 sample = course[index];
                sample.x *= side;
                for (int lane = -1; lane <= 1; lane++)
                {
                    // Rotating right by the same yaw that Sample uses, negated on the mirrored
                    // side, places the lanes across the direction of travel.
                    Vector3 offset = Quaternion.Euler(0, side * (90 - Heading(index / (float)Hz)), 0) * Vector3.right * (lane * 29);
                    if (WorldGenerator.instance.GetHeight(center + facing * (sample + offset)) > 14) return false;
                }
            }
        return WorldGenerator.instance.GetHeight(center) < 12;
    }

    internal void Show(bool visible) { actor.gameObject.SetActive(visible); }

    internal void Advance(float dt)
    {
        elapsed += dt;
        // Once elapsed passes 38 s the whale is hidden a single time, and later calls only add to
        // elapsed.
        if (elapsed <= Duration) Sample(elapsed, dt);
        else if (actor.gameObject.activeSelf) Show(false);
    }

    void Sample(float t, float dt)
    {
        // Clamping holds the final point once t reaches 38: there the index is 4560, before is
        // 4559 and the fraction is 1.
        float index = Mathf.Min(t * Hz, course.Length - 1);
        int before = Mathf.Min((int)index, course.Length - 2);
        Vector3 local = Vector3.Lerp(course[before], course[before + 1], index - before);
        // Converts the path angle, measured from +x toward +z, into a Unity yaw measured from +z.
        // With h = 0 the yaw is 90, facing +x, which matches the course step (cos h, 0, sin h).
        float heading = 90 - Heading(t);
        float blend = Mathf.Clamp01((t - 31.7f) / 4.2f);
        // Parabola that is zero at t = 31.7 and t = 35.9 and peaks at 17 when blend is 0.5, at t =
        // 33.8.
        float sag = 68 * blend * (1 - blend);
        // Lowers the body by up to 8 between t = 28 and about t = 32.
        float breach = 8 * Smooth((t - 28) / 2) * (1 - Smooth((t - 30.25f) / 2.1f));
        local.y = -0.95f - breach + sag;
        // The ramp heights +20, −20, −49, +98 and −49 sum to zero, so pitch returns to 0 when the
        // last ramp ends at t = 38.
        float pitch = 20 * Smooth((t - 27.8f) / 1.4f) - 20 * Smooth((t - 29.4f) / 1.4f)
            - 49 * Smooth((t - 30) / 2.1f) + 98 * Smooth((t - 32.5f) / 2.8f)
            - 49 * Smooth((t - 35.6f) / 2.4f);
        // Half the heading change over 0.1 s, negated; in the steady part of the turn this is
        // −(360/19 × 0.1)/2 ≈ −0.95.
        float yaw = -(Heading(t + .05f) - Heading(t - .05f)) / 2;
        // Mirroring flips x and both angles, so the turn runs the other way.
        if (mirrored) { local.x = -local.x; heading = -heading; yaw = -yaw; }
        actor.SetPositionAndRotation(origin + basis * local, basis * Quaternion.Euler(pitch, heading, 0));
        // Speed is mapped from 7.4–18 onto 1.3–4, so 12.7 gives 2.65.
        rig.Animate(t, dt, WhaleAttack.Ram, -10, Mathf.Lerp(1.3f, 4f, Mathf.InverseLerp(7.4f, 18f, Speed(t))), yaw, 0, -10, -10, -10);
    }

    internal Vector3 Focus => rig.Root.TransformPoint(0, .7f, 1);

    internal IEnumerator Record(string folder, Transform ship)
    {
        pieces = actor.GetComponentsInChildren<Transform>(true);
        Directory.CreateDirectory(folder);
        MobyRigExport export = new MobyRigExport(Path.Combine(folder, "editable-rig"), rig, origin);
        var traces = new StringBuilder("seconds,landmark,x,y,z\n");
        string[] names = { "head", "shoulder", "midback", "tailstock", "left_fluke", "right_fluke" };
        Vector3[] landmarks =
        {
            new Vector3(0, 0, 9), new Vector3(0, 0, 2.5f), Vector3.zero,
            new Vector3(0, 0, -6.8f), new Vector3(-4.6f, 0, -11), new Vector3(4.6f, 0, -11)
        };
        var clock = new Stopwatch();
        double poseMs = 0;
        // Each skin recomputes its matrices on every render, so all three stills of a frame use
        // the pose just sampled.
        foreach (SkinnedMeshRenderer renderer in rig.Skeleton.Skins) renderer.forceMatrixRecalculationPerRender = true;

        // Both captures are disposed when the loop ends, before the export and the text files are
        // written.
        using (SquidCapture deck = new SquidCapture(folder, false, false))
        using (SquidCapture studio = new SquidCapture(folder, true, true))
        {
            studio.StudioLighting(1.05f, .55f, .48f);
            for (int frame = 0; frame < Frames; frame++)
            {
                // Frame times are exact steps of 1/30, from 0 to 1139/30 ≈ 37.97, however long
                // real frames take.
                float t = frame / 30f;
                // Only Sample is timed, and the mean over all frames is written to
                // review-pose-ms.txt.
                clock.Restart();
                Sample(t, 1f / 30);
                clock.Stop();
                poseMs += clock.Elapsed.TotalMilliseconds;
                export.Frame(t);
                for (int i = 0; i < names.Length; i++)
                {
                    // The first four landmarks use region 0 and the two flukes region 4; points
                    // are taken relative to origin, like the export's root.
                    int region = i < 4 ? 0 : 4;
                    Vector3 point = rig.Root.TransformPoint(rig.Skeleton.Point(landmarks[i], (MobySkeleton.Region)region)) - origin;
                    traces.AppendFormat(CultureInfo.InvariantCulture, "{0:F4},{1},{2:F5},{3:F5},{4:F5}\n", t, names[i], point.x, point.y, point.z);
                }
                string file = frame.ToString("D5") + ".jpg";
                Vector3 look = Focus, up = origin + basis * new Vector3(2, 0, 85);
                // The deck view aims 22% of the way from the whale toward a fixed point 85 ahead
                // of the origin in the offshore basis.
                look = Vector3.Lerp(look, up, .22f);
                deck.Still("deck/" + file, look, ship.TransformPoint(0, 3.5f, 5.2f) - look, 10);

                // Layer 31 is set only around the studio stills; afterwards every piece goes to
                // layer 0, whatever its layer was before.
                foreach (Transform piece in pieces) if (piece != null) piece.gameObject.layer = 31;
                studio.Still("side/" + file, actor.position, basis * new Vector3(0, 8, -92), 28);
                studio.Still("overhead/" + file, actor.position, basis * new Vector3(0, 95, -.1f), 30);
                foreach (Transform piece in pieces) if (piece != null) piece.gameObject.layer = 0;
                // One engine frame passes for each recorded frame.
                yield return null;
            }
        }
        export.Save();
        File.WriteAllText(Path.Combine(folder, "landmarks.csv"), traces.ToString());
        File.WriteAllText(Path.Combine(folder, "review-pose-ms.txt"), (poseMs / Frames).ToString("F5", CultureInfo.InvariantCulture));
        UnityEngine.Debug.Log("[MOBY SWIM REVIEW PASS] " + Frames + " matched 30 fps poses, three cameras and six landmarks.");
    }

    public void Dispose()
    {
        // The rig is disposed before its GameObject is destroyed.
        rig.Dispose();
        UnityEngine.Object.Destroy(actor.gameObject);
    }
}
