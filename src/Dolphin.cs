/*
 * Builds a procedural dolphin at runtime and animates it by skinning generated meshes to a
 * sixteen-bone skeleton. DolphinSkeleton lays out the bones at fixed model-space stations and
 * gives every mesh vertex two bone weights according to its region. It then turns stroke phase,
 * speed, turn and breach or slap ages into bone orientations. DolphinVisual generates the body,
 * dorsal, fluke and pectoral meshes and a countershaded texture, and skins them through the
 * skeleton. Each LateUpdate it derives turning from yaw change, advances a per-instance stroke
 * phase, re-poses the skeleton and moves the jaw seams with it. Build must run before posing; Pose
 * returns early until the model root exists.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using Newtonsoft.Json.Linq;
using UnityEngine;
namespace BetterAngling;

/// <summary>
/// Owns the bone hierarchy, its rest and bind data, the weight rules and the pose math for the
/// dolphin; it is created only with a model transform to hang its armature under.
/// </summary>
internal sealed class DolphinSkeleton
{
    internal enum Region { Body, Flukes, PortFin, StarboardFin }
    /// <summary>
    /// Bone slots. Spine bones 0 to 8 match the Stations entries, and each pectoral's tip sits at
    /// its fin index plus one, in slots 13 and 15.
    /// </summary>
    private const int Chest = 6, Skull = 8, Fluke = 9, PortLobe = 10, StarboardLobe = 11, PortFin = 12, StarboardFin = 14;
    /// <summary>
    /// Spine bone z positions from tail stock to skull; Weights also uses them as the blending
    /// boundaries along the body.
    /// </summary>
    private static readonly float[] Stations = { -2f, -1.68f, -1.31f, -0.92f, -0.49f, -0.05f, 0.43f, 0.78f, 1.08f };
    private static readonly string[] Names = { "Tail stock", "Distal caudal", "Caudal", "Rear lumbar", "Lumbar", "Rear ribs", "Chest", "Shoulders", "Skull" };
    internal readonly Transform Armature;
    internal readonly Transform[] Bones = new Transform[16];
    internal Transform Head => Bones[Skull];
    /// <summary>
    /// Parent slot per bone, with -1 for the chest root; rest holds model-space positions;
    /// orientation holds armature-space rotations used by Set.
    /// </summary>
    private readonly int[] parent = new int[16];
    private readonly Vector3[] rest = new Vector3[16];
    private readonly Quaternion[] orientation = new Quaternion[16];
    private readonly Matrix4x4[] bind = new Matrix4x4[16];

    internal DolphinSkeleton(Transform model)
    {
        Armature = new GameObject("Dolphin armature").transform; Armature.SetParent(model, false);
        // The chest is the root, so bending spreads outward both ways: bones 5 down to 0 chain
        // toward the tail, and 7 and 8 chain toward the head.
        Add(Chest, -1, Names[Chest], Vector3.forward * Stations[Chest]);
        for (int i = Chest - 1; i >= 0; i--) Add(i, i + 1, Names[i], Vector3.forward * Stations[i]);
        for (int i = Chest + 1; i <= Skull; i++) Add(i, i - 1, Names[i], Vector3.forward * Stations[i]);
        // The tail moves as one deforming fluke; only two weighted lobes may move within it.
        Add(Fluke, 0, "Fluke hinge", new Vector3(0f, 0f, -2.08f));
        Add(PortLobe, Fluke, "Port fluke", new Vector3(-0.30f, 0f, -2.33f));
        Add(StarboardLobe, Fluke, "Starboard fluke", new Vector3(0.30f, 0f, -2.33f));
        for (int side = -1; side <= 1; side += 2)
        {
            int index = side < 0 ? PortFin : StarboardFin;
            string prefix = side < 0 ? "Port pectoral" : "Starboard pectoral";
            Add(index, Chest, prefix, new Vector3(side * 0.32f, -0.18f, 0.43f));
            Add(index + 1, index, prefix + " tip", new Vector3(side * 0.76f, -0.30f, 0.12f));
        }
    }

    /// <summary>
    /// With every rotation still identity, a child's local offset is simply its rest position minus
    /// its parent's. This only holds while bones are created before any pose. The bind matrix just
    /// undoes the rest translation.
    /// </summary>
    private void Add(int index, int ancestor, string name, Vector3 position)
    {
        Transform t = new GameObject(name).transform; t.SetParent(ancestor < 0 ? Armature : Bones[ancestor], false);
        t.localPosition = ancestor < 0 ? position : position - rest[ancestor];
        Bones[index] = t; parent[index] = ancestor; rest[index] = position;
        bind[index] = Matrix4x4.Translate(-position); orientation[index] = Quaternion.identity;
    }
    /// <summary>
    /// Returns a two-bone weight that keeps the larger share in slot 0. For example, t = .3 gives
    /// a:.7, b:.3, and t = .8 gives b:.8, a:.2.
    /// </summary>
    private static BoneWeight Blend(int a, int b, float t)
    {
        t = Mathf.Clamp01(t);
        return t <= .5f
            ? new BoneWeight { boneIndex0 = a, weight0 = 1 - t, boneIndex1 = b, weight1 = t }
            : new BoneWeight { boneIndex0 = b, weight0 = t, boneIndex1 = a, weight1 = 1 - t };
    }
    /// <summary>
    /// Chooses two bones and a blend for a model-space vertex. Flukes and fins use distance from
    /// the midline, and the body uses z against Stations.
    /// </summary>
    private static BoneWeight Weights(Vector3 p, Region region)
    {
        float lateral = Mathf.Abs(p.x);
        if (region == Region.Flukes)
        {
            // Fluke vertices near the midline and ahead of z = -2.15 blend from the tail stock to
            // the hinge. z = -1.99 is fully bone 0, and z = -2.15 is fully the hinge, which seats
            // the flukes onto the body.
            if (p.z > Stations[0] - .15f && lateral < .16f)
                return Blend(0, Fluke, Mathf.InverseLerp(Stations[0] + .01f, Stations[0] - .15f, p.z));
            return Blend(Fluke, p.x < 0 ? PortLobe : StarboardLobe,
                Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.15f, .8f, lateral)));
        }
        if (region == Region.PortFin || region == Region.StarboardFin)
        {
            int fin = region == Region.PortFin ? PortFin : StarboardFin;
            // Pectoral vertices inside .53 blend chest to fin over .31 to .53. Those farther out
            // blend fin to tip, smoothed over .61 to 1.13.
            return lateral >= .53f
                ? Blend(fin, fin + 1, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.61f, 1.13f, lateral)))
                : Blend(Chest, fin, Mathf.InverseLerp(.31f, .53f, lateral));
        }
        // Finds the first station at or beyond z, capped at the skull. For z = 0 this gives i = 6,
        // blending rear ribs .896 and chest .104. z above 1.08 goes wholly to the skull, and below
        // -2 wholly to bone 0.
        int i = 1; while (i < 8 && p.z > Stations[i]) i++;
        return Blend(i - 1, i, Mathf.InverseLerp(Stations[i - 1], Stations[i], p.z));
    }
    /// <summary>
    /// Writes weights and bind poses into the passed mesh itself. The renderer gets Bones in slot
    /// order, so boneIndex values must match those slots. Bounds are fixed rather than computed
    /// from the pose.
    /// </summary>
    internal SkinnedMeshRenderer Skin(Transform model, string name, Mesh mesh, Material material, Region region)
    {
        GameObject host = new GameObject(name); host.transform.SetParent(model, false);
        Vector3[] vertices = mesh.vertices; BoneWeight[] weights = new BoneWeight[vertices.Length];
        for (int i = 0; i < vertices.Length; i++) weights[i] = Weights(vertices[i], region);
        mesh.boneWeights = weights; mesh.bindposes = bind;
        SkinnedMeshRenderer renderer = host.AddComponent<SkinnedMeshRenderer>();
        renderer.sharedMesh = mesh; renderer.bones = Bones; renderer.rootBone = Armature;
        renderer.sharedMaterial = material; renderer.quality = SkinQuality.Bone2; renderer.localBounds = new Bounds(new Vector3(0, 0, -.25f), new Vector3(3.8f, 4f, 5.5f));
        return renderer;
    }
    /// <summary>
    /// Approximates where a body point ends up after skinning. It moves the point with each of its
    /// two bones and lerps by weight1, which works whichever slot is dominant. The result is in
    /// world space.
    /// </summary>
    internal Vector3 Point(Vector3 p)
    {
        Vector3 Sample(int i) => Bones[i].TransformPoint(p - rest[i]);
        BoneWeight w = Weights(p, Region.Body);
        return Vector3.Lerp(Sample(w.boneIndex0), Sample(w.boneIndex1), w.weight1);
    }
    /// <summary>
    /// Orientations are kept in armature space, so a parent must be set before its children.
    /// Otherwise the local rotation derived from the parent's stored orientation is stale.
    /// </summary>
    private void Set(int i, Quaternion angle)
    {
        orientation[i] = angle;
        Bones[i].localRotation = parent[i] < 0 ? angle : Quaternion.Inverse(orientation[parent[i]]) * angle;
    }
    /// <summary>
    /// Angles are absolute per bone, not accumulated. The order chest, tail chain, head chain,
    /// fluke, lobes, fins, tips follows Set's parent-first rule.
    /// </summary>
    internal void Pose(float phase, float speed, float turn, double breach, double slap)
    {
        // ride runs from 0 to 1 while the breach age goes from .30 to 2.34. arch falls to .18 at
        // mid-ride (age 1.32), nearly stilling the swim undulation in the air.
        float ride = Mathf.Clamp01((float)((breach - .30) / 2.04));
        float arch = 1f - .82f * Mathf.Sin(ride * Mathf.PI);
        // Pulse windows shape the breach: entry rises from age 0, peaks at .30 and ends at .76;
        // exit spans 1.42 to 2.67. A negative age such as -10 gives zero for both.
        float entry = Pulse((float)breach, 0, .30f, .76f), exit = Pulse((float)breach, 1.42f, 2.13f, 2.67f);
        // The skeleton bends progressively from the chest into the tail.
        float slapRise = (float)DolphinMotion.Slap(slap);
        float peduncle = -Mathf.Sin(phase + .27f) * (1.9f + speed * .12f) * arch;
        Set(Chest, Quaternion.Euler(peduncle, turn * 3f, 0f));
        for (int i = Chest - 1; i >= 0; i--)
        {
            // distal is 0 at the chest and 1 at the tail stock; bone 5 gets about .2. The squared
            // distal term puts slap and breach lift mostly near the tail.
            float distal = (Stations[Chest] - Stations[i]) / (Stations[Chest] - Stations[0]);
            float p = peduncle * (1f - distal) + (float)DolphinMotion.SpinePitch(distal, phase, speed) * arch
                + distal * distal * (slapRise + 16f * entry - 18f * exit);
            // The yaw term swings from +3 to -29 degrees per unit of turn toward the tail, so the
            // tail sweeps against the turn.
            Set(i, Quaternion.Euler(p, turn * Mathf.Lerp(3f, -29f, distal), turn * 3f * distal));
        }
        // Shoulders and skull take a shrinking share of the peduncle pitch and a growing share of
        // yaw.
        Set(7, Quaternion.Euler(peduncle * .86f, turn * 6f, 0));
        Set(8, Quaternion.Euler(peduncle * .68f, turn * 8f, 0));
        float stroke = Mathf.Cos(phase - 1.72f) * arch;
        // The fluke adds its own stroke on top of the tail stock's armature-space orientation. Its
        // amplitude grows by .5 degrees per unit of speed, and slap lifts it slightly.
        Set(Fluke, orientation[0] * Quaternion.Euler(-stroke * (12f + speed * .5f) + slapRise * .17f, 0f, 0f));
        for (int side = -1; side <= 1; side += 2)
        {
            int lobe = side < 0 ? PortLobe : StarboardLobe;
            Set(lobe, orientation[Fluke] * Quaternion.Euler(-stroke * 6f, 0f, side * (-stroke * 11f - slapRise * .13f)));
            int fin = side < 0 ? PortFin : StarboardFin;
            float beat = Mathf.Sin(phase - .65f) * arch * 2.6f;
            // Only the fin on the outer side of the turn (side times turn positive) spreads. Both
            // fins spread up to 11 extra degrees mid-breach.
            float bank = Mathf.Max(0f, side * turn) * 13f + Mathf.Sin(ride * Mathf.PI) * 11f;
            Set(fin, orientation[Chest] * Quaternion.Euler(beat, side * bank, side * (-bank - beat) - turn * 9f));
            Set(fin + 1, orientation[fin] * Quaternion.Euler(0, side * bank * .32f, -side * beat * .7f));
        }
    }
    /// <summary>
    /// Smooth rise from start to peak, then smooth fall to end; it is zero outside [start, end] and
    /// 1 at peak.
    /// </summary>
    private static float Pulse(float age, float start, float peak, float end) =>
        Mathf.SmoothStep(0, 1, Mathf.InverseLerp(start, peak, age)) * (1 - Mathf.SmoothStep(0, 1, Mathf.InverseLerp(peak, end, age)));
}

/// <summary>
/// Component that builds the dolphin under its GameObject, drives it each frame, and frees the
/// assets it created.
/// </summary>
public sealed class DolphinVisual : MonoBehaviour
{
    private readonly List<Mesh> meshes = new(); private readonly List<Material> materials = new();
    private readonly List<LineRenderer> mouths = new(); private readonly List<Vector3[]> mouthRest = new();
    private Transform root; private Texture2D texture; private DolphinCreature creature; private DolphinSkeleton skeleton;
    /// <summary>
    /// lastYaw and smoothTurn track turning between frames. strokePhase and strokeSpeed integrate
    /// the swim cycle, and a NaN previousPoseTime marks that no timed pose has run yet.
    /// </summary>
    private float lastYaw, smoothTurn, strokePhase;
    private float strokeSpeed = 7f;
    private double previousPoseTime = double.NaN;
    /// <summary>
    /// Heights in the object's local space of the tail stock and of a point near the beak tip after
    /// posing; both need Build to have run.
    /// </summary>
    internal float TailRise => transform.InverseTransformPoint(skeleton.Bones[0].position).y;
    internal float NoseRise => transform.InverseTransformPoint(skeleton.Point(new Vector3(0f, -.1f, 1.9f))).y;
    internal Transform Model => root;

    /// <summary>
    /// Nothing is built in batch mode, so Pose and LateUpdate do nothing there.
    /// </summary>
    private void Start() { if (!Application.isBatchMode) Build(); }
    internal void Build()
    {
        // The root check makes Build run once, even if called again after Start.
        if (root) return;
        creature = GetComponent<DolphinCreature>(); lastYaw = transform.eulerAngles.y;
        root = new GameObject("BA_DolphinModel").transform; root.SetParent(transform, false);
        skeleton = new DolphinSkeleton(root);
        Material hide = Surface(Color.white), dark = Surface(new Color(0.025f, 0.04f, 0.055f));
        Material original = Surface(new Color(0.26f, 0.35f, 0.40f));
        // Point filtering with repeat wrap; mipmaps are allocated by the constructor flag.
        texture = new(96, 128, TextureFormat.RGBA32, true) { name = "Original dolphin mottled countershading", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point };
        Color[] pixels = new Color[96 * 128];
        for (int y = 0; y < 128; y++)
        {
            for (int x = 0; x < 96; x++)
            {
                // Each column is treated as an angle around the body. Where the sine is -1 the
                // pale belly tone is full strength, and where it is +1 (scaled by 1.6 and clamped)
                // the dark back tone is full.
                float angle = x / 95f * Mathf.PI * 2f;
                float lower = Mathf.SmoothStep(0, 1, Mathf.Clamp01((-Mathf.Sin(angle) + .15f) * 1.6f));
                float patch = Mathf.PerlinNoise(x * .17f, y * .14f) * .12f + Mathf.PerlinNoise(x * .48f, y * .51f) * .045f;
                pixels[y * 96 + x] = Color.Lerp(new Color(.24f, .34f, .41f), new Color(.66f, .70f, .66f), lower) * (.88f + patch);
            }
        }
        texture.SetPixels(pixels); texture.Apply(); hide.SetTexture("_MainTex", texture);
        Part("Swimming body and beak", Body(), hide, DolphinSkeleton.Region.Body);
        Part("Rooted dorsal fin", Dorsal(), original, DolphinSkeleton.Region.Body);
        Part("Swept horizontal flukes", Foil(0), original, DolphinSkeleton.Region.Flukes);
        for (int side = -1; side <= 1; side += 2)
        {
            Part("Pectoral fin", Foil(side), original, side < 0 ? DolphinSkeleton.Region.PortFin : DolphinSkeleton.Region.StarboardFin);
            GameObject eye = GameObject.CreatePrimitive(PrimitiveType.Sphere); eye.name = "Dolphin eye";
            eye.transform.SetParent(skeleton.Head, false); eye.transform.localPosition = new Vector3(side * .31f, .08f, -.05f);
            eye.transform.localScale = new Vector3(.06f, .075f, .10f);
            // Disabling takes effect at once, while Destroy waits until the end of the frame.
            Collider eyeCollider = eye.GetComponent<Collider>(); eyeCollider.enabled = false; Destroy(eyeCollider);
            eye.GetComponent<Renderer>().sharedMaterial = dark;
            LineRenderer seam = new GameObject("Subtle closed jaw seam").AddComponent<LineRenderer>();
            seam.transform.SetParent(root, false); seam.useWorldSpace = false; seam.positionCount = 5; Vector3[] seamRest = new Vector3[5];
            float[] mouthProfile = { 1.9f, 1.65f, 1.34f, 1.05f, 0.78f };
            for (int i = 0; i < seamRest.Length; i++)
            {
                // Seam points follow the body radius and drop the centre line by .31 of the
                // radius, sitting on the lower side of the beak.
                float seamZ = mouthProfile[i], r = Radius(seamZ);
                // A tiny proud lateral radius avoids z-fighting with the skin.
                seamRest[i] = new Vector3(side * (.932f * r + .003f), BodyCenterY(seamZ) - .31f * r, seamZ);
            }
            seam.SetPositions(seamRest); mouths.Add(seam); mouthRest.Add(seamRest);
            seam.startWidth = seam.endWidth = .009f; seam.sharedMaterial = dark; seam.generateLightingData = true;
        }
        // A neutral starting pose: arch stays 1 and both breach pulses are zero for age -10.
        // previousPoseTime stays NaN, so the first timed Pose still seeds the phase.
        skeleton.Pose(0, 7f, 0, -10, -10); UpdateMouth();
    }
    private Material Surface(Color c)
    {
        // Every Surface material is cloned, made matte, tinted, and recorded so OnDestroy can free
        // it.
        Material material = RigVisual.CloneNativeMaterial(null, RigMaterialKind.Rope); material.name = "BA matte dolphin";
        foreach (string map in new[] { "_MetallicGlossMap", "_SpecGlossMap", "_BumpMap" })
            if (material.HasProperty(map)) material.SetTexture(map, null);
        foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_SPECGLOSSMAP", "_EMISSION" }) material.DisableKeyword(keyword);
        foreach (string gloss in new[] { "_Glossiness", "_Smoothness", "_Metallic", "_GlossMapScale" })
            if (material.HasProperty(gloss)) material.SetFloat(gloss, 0);
        material.SetTexture("_MainTex", Texture2D.whiteTexture); material.SetColor("_Color", c); materials.Add(material); return material;
    }
    /// <summary>
    /// Smoothstepped profile radius along z. For example, z = 0 lies halfway between -.3 and .3,
    /// giving .44. Below -2.1 the clamped smoothstep returns .055; above 1.95 it returns .01.
    /// </summary>
    private static float Radius(float z)
    {
        float[] z0 = { -2.1f, -1.8f, -1.4f, -.9f, -.3f, .3f, .7f, 1f, 1.25f, 1.45f, 1.8f, 1.95f };
        float[] r0 = { .055f, .095f, .16f, .28f, .42f, .46f, .43f, .34f, .16f, .12f, .08f, .010f };
        for (int i = 1; i < z0.Length; i++) if (z <= z0[i]) return Mathf.Lerp(r0[i - 1], r0[i], Mathf.SmoothStep(0, 1, (z - z0[i - 1]) / (z0[i] - z0[i - 1])));
        return .01f;
    }
    /// <summary>
    /// Lowers the centre line by up to .1 between z 1.13 and 1.43, giving the beak its droop.
    /// </summary>
    private static float BodyCenterY(float z) => -.1f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.13f, 1.43f, z));
    private static Mesh Body()
    {
        List<Vector3> spine = new(); List<float> radii = new();
        // 37 rings at steps of .1125 along z, each centred with BodyCenterY and sized by Radius.
        for (int i = 0; i < 37; i++) { float z = Mathf.Lerp(-2.1f, 1.95f, i / 36f); spine.Add(new Vector3(0, BodyCenterY(z), z)); radii.Add(Radius(z)); }
        return MarineVisual.Tube(spine, radii, 20, .86f);
    }
    private static Mesh Dorsal()
    {
        // Ten sections from front to back, with fin heights above the seated base.
        float[] z = { .17f, .08f, -.08f, -.25f, -.39f, -.45f, -.5f, -.57f, -.69f, -.86f };
        float[] h = { 0, .11f, .31f, .50f, .58f, .56f, .34f, .17f, .055f, 0 };
        List<Vector3> v = new(); List<Vector2> uv = new(); List<int> tri = new();
        for (int i = 0; i < z.Length; i++)
        {
            // A modest proud height keeps it one continuous four-sided fin
            // while staying seated inside the body silhouette.
            float ringHeight = Radius(z[i]) * 0.86f - .065f;
            // Each section has four vertices: a wide base .17 across and a thin top .016 across.
            v.Add(new Vector3(-.085f, ringHeight, z[i])); v.Add(new Vector3(-.008f, ringHeight + h[i], z[i]));
            v.Add(new Vector3(.008f, ringHeight + h[i], z[i])); v.Add(new Vector3(.085f, ringHeight, z[i]));
            for (int k = 0; k < 4; k++) uv.Add(new Vector2(k / 3f, (float)i / (z.Length - 1)));
            // Quads join matching corners of consecutive sections, with the fourth corner wrapping
            // back to the first.
            if (i != z.Length - 1) for (int k = 0; k < 4; k++)
            {
                int a = i * 4 + k, b = i * 4 + (k + 1) % 4, c = a + 4, d = b + 4; tri.AddRange(new[] { a, b, c, b, d, c });
            }
        }
        // Front and back sections are capped with two triangles each to close the fin.
        tri.AddRange(new[] { 0, 2, 1, 0, 3, 2 }); int end = (z.Length - 1) * 4;
        tri.AddRange(new[] { end, end + 1, end + 2, end, end + 2, end + 3 });
        Mesh mesh = new() { name = "Dolphin continuous dorsal attachment" };
        mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
    }
    private static Mesh Foil(int side)
    {
        bool fluke = side == 0;
        int rows = fluke ? 24 : 10;
        List<Vector3> v = new(); List<Vector2> uv = new(); List<int> tri = new();
        for (int i = 0; i <= rows; i++)
        {
            // For flukes, t runs from tip to tip and camber is distance from the midline (0 to 1).
            // For pectorals, t runs from root to tip.
            float t = i / (float)rows, camber = fluke ? Mathf.Abs(2f * t - 1f) : t;
            float y, z0, z1, span, z;
            // The first coordinate is lateral: flukes span -.89 to .89, and a pectoral spans .30
            // to 1.15 on its side. z and z1 are the two chord edges, and span sets the thickness.
            if (fluke) { y = .89f * (2f * t - 1f); z0 = .045f * camber * camber; z1 = -1.905f - .64f * Mathf.Pow(camber, 1.35f); z = -2.42f - .22f * (1f - Mathf.Exp(-camber * 7f)) + .08f * camber * camber; span = .072f * (1f - .92f * camber * camber); }
            else { y = side * (.30f + .85f * t); z0 = -.17f - .24f * t; z1 = .64f - .72f * t - .12f * t * t; z = .25f - .87f * t + .40f * t * t; span = .058f * (1f - .92f * t * t); }
            for (int k = 0; k < 10; k++)
            {
                // c is 1 at the z1 edge and 0 at the z edge. The thickness factor grows from .55
                // to 1.35 toward z1.
                float a = k * Mathf.PI * 2f / 10f, c = .5f + .5f * Mathf.Cos(a);
                v.Add(new Vector3(y, z0 + span * Mathf.Sin(a) * (.55f + .8f * c), Mathf.Lerp(z, z1, c))); uv.Add(new Vector2(t, c));
                // Mirroring across x reverses triangle winding, so the port side uses the opposite
                // order to keep its faces outward.
                if (i != rows) { int a0 = i * 10 + k, b = i * 10 + (k + 1) % 10; if (side < 0) tri.AddRange(new[] { a0, b, a0 + 10, b, b + 10, a0 + 10 }); else tri.AddRange(new[] { a0, a0 + 10, b, b, a0 + 10, b + 10 }); }
            }
        }
        // Fans from the first vertex of the first and last rings close each end; k from 1 to 8
        // covers all ten ring vertices.
        for (int k = 1; k < 9; k++) { int end = rows * 10; if (side < 0) tri.AddRange(new[] { 0, k + 1, k, end, end + k, end + k + 1 }); else tri.AddRange(new[] { 0, k, k + 1, end, end + k + 1, end + k }); }
        Mesh mesh = new() { name = fluke ? "Dolphin flukes" : "Dolphin pectoral" }; mesh.SetVertices(v); mesh.SetUVs(0, uv); mesh.SetTriangles(tri, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
    }
    /// <summary>
    /// The mesh is recorded for OnDestroy before the skeleton skins it.
    /// </summary>
    private void Part(string name, Mesh mesh, Material material, DolphinSkeleton.Region region) { meshes.Add(mesh); skeleton.Skin(root, name, mesh, material, region); }
    private void LateUpdate()
    {
        if (!root) return; float yaw = transform.eulerAngles.y;
        // Yaw rate in degrees per second. The .005 floor avoids dividing by a zero frame time.
        // 50°/s gives a target turn of .5, and 100°/s or more saturates at 1.
        float rate = Mathf.DeltaAngle(lastYaw, yaw) / Mathf.Max(.005f, Time.deltaTime); lastYaw = yaw;
        float target = Mathf.Clamp(rate / 100f, -1, 1);
        // Frame-rate independent easing toward the target. At 60 fps each frame covers about 9.5%
        // of the gap.
        smoothTurn = Mathf.Lerp(smoothTurn, target, 1 - Mathf.Exp(-6f * Time.deltaTime));
        // Fallbacks without a creature: speed 7 and ages of -10, which leave the breach and slap
        // terms at zero.
        double clock = DolphinCreature.Now / 10_000_000.0;
        Pose(clock, creature?.TravelSpeed ?? 7f, smoothTurn, creature?.BreachAge ?? -10, creature?.SlapAge ?? -10);
    }
    internal void Pose(double time, float speed, float bank, double breach, double slap)
    {
        if (!root) return;
        speed = Mathf.Clamp(speed, 0, 13f);
        // Clamping the step to 0–.25 stops a clock jump or a backward step from spinning the
        // stroke.
        float modelDelta = double.IsNaN(previousPoseTime) ? 0f : Mathf.Clamp((float)(time - previousPoseTime), 0f, .25f);
        // The first timed pose seeds the phase from the time and the creature's id. Dolphins with
        // different ids start out of step.
        if (double.IsNaN(previousPoseTime)) strokePhase = (float)((time * 4.6 + (creature?.Data?.m_uid.ID ?? 0) % 997 * .63) % (Math.PI * 2));
        previousPoseTime = time;
        // Stroke speed follows the target at 5 units per second.
        strokeSpeed = Mathf.MoveTowards(strokeSpeed, speed, modelDelta * 5f);
        // Phase rate rises from 2.6 to 6.25 radians per second across speeds 0 to 13. At speed 7
        // it is about 4.57.
        strokePhase = Mathf.Repeat(strokePhase + modelDelta * Mathf.Lerp(2.6f, 6.25f, strokeSpeed / 13f), Mathf.PI * 2f);
        skeleton.Pose(strokePhase, strokeSpeed, bank, breach, slap);
        // A small vertical bob follows the stroke, and the whole model rolls 19 degrees per unit
        // of bank.
        root.localPosition = Vector3.up * (.017f * Mathf.Sin(strokePhase - .42f));
        root.localRotation = Quaternion.Euler(0, 0, -bank * 19f); UpdateMouth();
    }
    private void UpdateMouth()
    {
        // Re-skins each seam's rest points with Point, then maps them back into root space,
        // because the line renderers draw in local space under root.
        for (int m = 0; m < mouths.Count; m++)
        {
            Vector3[] source = mouthRest[m]; for (int i = 0; i < source.Length; i++)
                mouths[m].SetPosition(i, root.InverseTransformPoint(skeleton.Point(source[i])));
        }
    }
    /// <summary>
    /// Generated meshes, materials and the texture are destroyed explicitly; Unity does not free
    /// them along with the GameObject.
    /// </summary>
    private void OnDestroy() { foreach (Mesh mesh in meshes) Destroy(mesh); foreach (Material material in materials) Destroy(material); if (texture) Destroy(texture); }
}
