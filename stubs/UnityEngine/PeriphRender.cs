// Stand-in for UnityEngine's meshes (data and bounds/normals done for real), renderers, 3D text, LOD groups, lights, cameras and animators (values kept).
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;
namespace UnityEngine
{
public struct CombineInstance { public Mesh mesh; public int subMeshIndex; public Matrix4x4 transform; }
public sealed class Mesh : Object
{
    Vector3[] verts = new Vector3[0], norms = new Vector3[0];
    Color[] cols = new Color[0];
    readonly Vector2[][] uvs = new Vector2[8][];
    readonly List<int[]> subs = new List<int[]> { new int[0] };
    BoneWeight[] weights = new BoneWeight[0];
    Matrix4x4[] binds = new Matrix4x4[0];
    public Bounds bounds { get; set; }
    public IndexFormat indexFormat { get; set; }
    public bool isReadable { get; private set; } = true;
    public bool dynamic { get; private set; }
    public Mesh() { for (int i = 0; i < 8; i++) uvs[i] = new Vector2[0]; }
    static T[] Copy<T>(T[] a) => a == null ? new T[0] : (T[])a.Clone();
    public int vertexCount => verts.Length;
    internal Mesh Duplicate()
    {
        var m = new Mesh { verts = Copy(verts), norms = Copy(norms), cols = Copy(cols), weights = Copy(weights), binds = Copy(binds), bounds = bounds, indexFormat = indexFormat };
        for (int i = 0; i < 8; i++) m.uvs[i] = Copy(uvs[i]);
        m.subs.Clear(); foreach (var s in subs) m.subs.Add(Copy(s));
        foreach (var sh in shapes) m.shapes.Add((sh.name, new List<(float, Vector3[], Vector3[], Vector3[])>(sh.frames))); return m;
    }
    public Vector3[] vertices { get => Copy(verts); set => verts = Copy(value); }
    public Vector3[] normals { get => Copy(norms); set => norms = Copy(value); }
    public Color[] colors { get => Copy(cols); set => cols = Copy(value); }
    public Vector2[] uv { get => Copy(uvs[0]); set => uvs[0] = Copy(value); }
    public BoneWeight[] boneWeights { get => Copy(weights); set => weights = Copy(value); }
    public Matrix4x4[] bindposes { get => Copy(binds); set => binds = Copy(value); }
    public int subMeshCount { get => subs.Count; set { if (value < 1) value = 1; while (subs.Count > value) subs.RemoveAt(subs.Count - 1); while (subs.Count < value) subs.Add(new int[0]); } }
    public int[] triangles { get { var r = new List<int>(); foreach (var s in subs) r.AddRange(s); return r.ToArray(); } set { subs.Clear(); subs.Add(CheckIndices(value)); RecalculateBounds(); } }
    int[] CheckIndices(IList<int> t)
    {
        var a = new int[t == null ? 0 : t.Count];
        if (a.Length % 3 != 0) throw new ArgumentException("Mesh triangles: the number of indices must be a multiple of 3");
        for (int i = 0; i < a.Length; i++) { a[i] = t[i]; if (a[i] < 0 || a[i] >= verts.Length) throw new ArgumentException($"Mesh triangles: index {a[i]} is out of bounds for {verts.Length} vertices"); }
        return a;
    }
    public void SetVertices(List<Vector3> v) => verts = v.ToArray();
    public void SetVertices(Vector3[] v) => verts = Copy(v);
    public void GetVertices(List<Vector3> v) { v.Clear(); v.AddRange(verts); }
    public void SetNormals(List<Vector3> n) => norms = n.ToArray();
    public void SetNormals(Vector3[] n) => norms = Copy(n);
    public void GetNormals(List<Vector3> n) { n.Clear(); n.AddRange(norms); }
    public void SetUVs(int channel, List<Vector2> u) => uvs[channel] = u.ToArray();
    public void SetUVs(int channel, Vector2[] u) => uvs[channel] = Copy(u);
    public void SetTriangles(List<int> t, int submesh, bool calculateBounds = true) => SetTriangles(t.ToArray(), submesh, calculateBounds);
    public void SetTriangles(int[] t, int submesh, bool calculateBounds = true)
    {
        if (submesh < 0) throw new ArgumentException("Mesh.SetTriangles: submesh index is negative");
        if (submesh >= subs.Count) subMeshCount = submesh + 1;
        subs[submesh] = CheckIndices(t); if (calculateBounds) RecalculateBounds();
    }
    readonly List<(string name, List<(float weight, Vector3[] dv, Vector3[] dn, Vector3[] dt)> frames)> shapes = new List<(string, List<(float, Vector3[], Vector3[], Vector3[])>)>();
    public int blendShapeCount => shapes.Count;
    public int GetBlendShapeIndex(string blendShapeName) => shapes.FindIndex(s => s.name == blendShapeName);
    public void AddBlendShapeFrame(string shapeName, float frameWeight, Vector3[] deltaVertices, Vector3[] deltaNormals, Vector3[] deltaTangents)
    {
        if (deltaVertices == null || deltaVertices.Length != verts.Length) throw new ArgumentException("Mesh.AddBlendShapeFrame: deltaVertices must match the vertex count");
        int i = GetBlendShapeIndex(shapeName); if (i < 0) { shapes.Add((shapeName, new List<(float, Vector3[], Vector3[], Vector3[])>())); i = shapes.Count - 1; }
        shapes[i].frames.Add((frameWeight, Copy(deltaVertices), deltaNormals == null ? null : Copy(deltaNormals), deltaTangents == null ? null : Copy(deltaTangents)));
    }
    public void MarkDynamic() => dynamic = true;
    public void Clear() => Clear(true);
    /// <summary>
    /// keepVertexLayout is ignored. Every call empties vertices, normals, colours, bone weights,
    /// UVs and indices, while bind poses and blend shapes stay. In Unity the flag only decides
    /// whether the vertex attribute layout survives.
    /// </summary>
    public void Clear(bool keepVertexLayout)
    {
        verts = new Vector3[0]; norms = new Vector3[0]; cols = new Color[0]; weights = new BoneWeight[0];
        for (int i = 0; i < 8; i++) uvs[i] = new Vector2[0];
        subs.Clear(); subs.Add(new int[0]); bounds = default;
    }
    public void RecalculateBounds()
    {
        if (verts.Length == 0) { bounds = default; return; }
        Vector3 min = verts[0], max = verts[0];
        foreach (var v in verts) { min = Vector3.Min(min, v); max = Vector3.Max(max, v); }
        bounds = new Bounds((min + max) * .5f, max - min);
    }
    public void RecalculateNormals()
    {
        var n = new Vector3[verts.Length];
        foreach (var s in subs)
            for (int i = 0; i + 2 < s.Length; i += 3)
            {
                var f = Vector3.Cross(verts[s[i + 1]] - verts[s[i]], verts[s[i + 2]] - verts[s[i]]);
                n[s[i]] += f; n[s[i + 1]] += f; n[s[i + 2]] += f;
            }
        for (int i = 0; i < n.Length; i++) n[i] = n[i].sqrMagnitude > 0f ? n[i].normalized : Vector3.zero;
        norms = n;
    }
    public void CombineMeshes(CombineInstance[] combine) => CombineMeshes(combine, true, true, false);
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes) => CombineMeshes(combine, mergeSubMeshes, true, false);
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices) => CombineMeshes(combine, mergeSubMeshes, useMatrices, false);
    /// <summary>
    /// hasLightmapData is ignored here, unlike Unity, which then applies each instance's lightmap
    /// scale and offset to its lightmap UVs. Only positions, normals, colours and UV channels 0 to
    /// 3 are merged, and the combined mesh is left with no bone weights.
    /// </summary>
    public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
    {
        var v = new List<Vector3>(); var n = new List<Vector3>(); var c = new List<Color>(); var u = new List<Vector2>[4]; var tris = new List<int[]>(); var merged = new List<int>();
        for (int k = 0; k < 4; k++) u[k] = new List<Vector2>();
        bool anyN = false, anyC = false; var anyU = new bool[4];
        foreach (var ci in combine) if (ci.mesh != null) { anyN |= ci.mesh.norms.Length > 0; anyC |= ci.mesh.cols.Length > 0; for (int k = 0; k < 4; k++) anyU[k] |= ci.mesh.uvs[k].Length > 0; }
        foreach (var ci in combine)
        {
            var m = ci.mesh; if (m == null) continue;
            int start = v.Count, count = m.verts.Length;
            Matrix4x4 mt = useMatrices ? ci.transform : Matrix4x4.identity, nt = useMatrices ? ci.transform.inverse.transpose : Matrix4x4.identity;
            for (int i = 0; i < count; i++)
            {
                v.Add(mt.MultiplyPoint3x4(m.verts[i]));
                if (anyN) n.Add(i < m.norms.Length ? nt.MultiplyVector(m.norms[i]).normalized : Vector3.zero);
                if (anyC) c.Add(i < m.cols.Length ? m.cols[i] : Color.white);
                for (int k = 0; k < 4; k++) if (anyU[k]) u[k].Add(i < m.uvs[k].Length ? m.uvs[k][i] : Vector2.zero);
            }
            int sub = Math.Clamp(ci.subMeshIndex, 0, m.subs.Count - 1);
            var src = m.subs[sub]; var t = new int[src.Length];
            for (int i = 0; i < src.Length; i++) t[i] = src[i] + start;
            if (mergeSubMeshes) merged.AddRange(t); else tris.Add(t);
        }
        Clear(false);
        verts = v.ToArray(); norms = n.ToArray(); cols = c.ToArray();
        for (int k = 0; k < 4; k++) uvs[k] = u[k].ToArray();
        subs.Clear(); if (mergeSubMeshes) subs.Add(merged.ToArray()); else subs.AddRange(tris);
        if (subs.Count == 0) subs.Add(new int[0]);
        RecalculateBounds();
    }
}
public sealed class MeshFilter : Component
{
    Mesh shared, instance;
    public Mesh sharedMesh { get => shared; set { shared = value; instance = null; } }
    public Mesh mesh
    {
        get { if (instance == null && shared != null) { instance = shared.Duplicate(); instance.name = shared.name + " Instance"; shared = instance; } return shared; }
        set { shared = instance = value; }
    }
}
public class Renderer : Component
{
    public bool enabled { get; set; } = true;
    Material[] shared = new Material[0];
    bool instanced;
    public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = value == null ? new Material[0] : (Material[])value.Clone(); }
    public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set { if (shared.Length == 0) shared = new Material[1]; shared[0] = value; } }
    public Material material { get { Instance(); return sharedMaterial; } set { sharedMaterial = value; instanced = true; } }
    public Material[] materials { get { Instance(); return sharedMaterials; } set { sharedMaterials = value; instanced = true; } }
    void Instance()
    {
        if (instanced) return; instanced = true;
        for (int i = 0; i < shared.Length; i++) if (shared[i] != null) shared[i] = new Material(shared[i]) { name = shared[i].name + " (Instance)" };
    }
    public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
    public bool receiveShadows { get; set; } = true;
    public bool forceRenderingOff { get; set; }
    public int sortingOrder { get; set; }
    readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
    public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) block.Clear(); else properties.CopyTo(block); }
    public void GetPropertyBlock(MaterialPropertyBlock dest) => block.CopyTo(dest);
    protected virtual Bounds LocalBounds() { var f = GetComponent<MeshFilter>(); return f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default; }
    /// <summary>
    /// Setting localBounds drops the value, unlike Unity, where it overrides the bounds the
    /// renderer uses. Reading always gives the mesh filter's mesh bounds, or zero bounds when there
    /// is no mesh.
    /// </summary>
    public virtual Bounds localBounds { get => LocalBounds(); set { } }
    /// <summary>
    /// Setting bounds does nothing here, unlike Unity, where it overrides the world bounds until
    /// they are reset.
    /// </summary>
    public virtual Bounds bounds { get => WorldBounds(transform, LocalBounds()); set { } }
    internal static Bounds WorldBounds(Transform t, Bounds local)
    {
        Vector3 c = local.center, e = local.extents; var r = new Bounds(t.TransformPoint(c), Vector3.zero);
        for (int i = 0; i < 8; i++) r.Encapsulate(t.TransformPoint(c + new Vector3((i & 1) != 0 ? e.x : -e.x, (i & 2) != 0 ? e.y : -e.y, (i & 4) != 0 ? e.z : -e.z)));
        return r;
    }
}
public class MeshRenderer : Renderer { }
public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }
public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh { get; set; }
    public Transform[] bones { get; set; } = new Transform[0];
    public Transform rootBone { get; set; }
    public SkinQuality quality { get; set; }
    public bool updateWhenOffscreen { get; set; }
    public bool forceMatrixRecalculationPerRender { get; set; }
    bool hasLocal; Bounds local;
    public override Bounds localBounds { get => hasLocal ? local : sharedMesh != null ? sharedMesh.bounds : default; set { local = value; hasLocal = true; } }
    public override Bounds bounds { get => WorldBounds(rootBone != null ? rootBone : transform, localBounds); set { } }
    readonly Dictionary<int, float> blend = new Dictionary<int, float>();
    public void SetBlendShapeWeight(int index, float value) => blend[index] = value;
    public float GetBlendShapeWeight(int index) => blend.TryGetValue(index, out var w) ? w : 0f;
}
/// <summary>
/// Empty here: none of Unity's TextMesh members, such as its text, font size or colour, exist in
/// this stub.
/// </summary>
public sealed class TextMesh : Component { }
public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment, Static }
public enum LineAlignment { View, TransformZ }
public class LineRenderer : Renderer
{
    Vector3[] points = { Vector3.zero, new Vector3(0f, 0f, 1f) };
    public int positionCount { get => points.Length; set { if (value < 0) value = 0; Array.Resize(ref points, value); } }
    public void SetPosition(int index, Vector3 position) { if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index)); points[index] = position; }
    public Vector3 GetPosition(int index) { if (index < 0 || index >= points.Length) throw new ArgumentOutOfRangeException(nameof(index)); return points[index]; }
    public void SetPositions(Vector3[] positions) { if (positions != null) Array.Copy(positions, points, Math.Min(points.Length, positions.Length)); }
    public float startWidth { get; set; } = 1f;
    public float endWidth { get; set; } = 1f;
    public float widthMultiplier { get; set; } = 1f;
    public Color startColor { get; set; } = Color.white;
    public Color endColor { get; set; } = Color.white;
    public bool useWorldSpace { get; set; } = true;
    public bool loop { get; set; }
    public int numCapVertices { get; set; }
    public int numCornerVertices { get; set; }
    public LineTextureMode textureMode { get; set; }
    public LineAlignment alignment { get; set; }
    public bool generateLightingData { get; set; }
    public override Bounds bounds
    {
        get
        {
            if (points.Length == 0) return new Bounds(transform.position, Vector3.zero);
            var b = new Bounds(useWorldSpace ? points[0] : transform.TransformPoint(points[0]), Vector3.zero);
            foreach (var p in points) b.Encapsulate(useWorldSpace ? p : transform.TransformPoint(p));
            b.Expand(Math.Max(startWidth, endWidth) * widthMultiplier); return b;
        }
        set { }
    }
}
public struct LOD
{
    public float screenRelativeTransitionHeight, fadeTransitionWidth;
    public Renderer[] renderers;
    public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; this.renderers = renderers; fadeTransitionWidth = 0f; }
}
public class LODGroup : Component
{
    public bool enabled { get; set; } = true;
    public float size { get; set; } = 1f;
    /// <summary>
    /// An empty body, so size and bounds stay as set, unlike Unity, which recomputes them from the
    /// renderers of the LODs.
    /// </summary>
    public void RecalculateBounds() { }
}
public enum LightType { Spot, Directional, Point, Area, Rectangle = 3, Disc }
public enum LightShadows { None, Hard, Soft }
public enum LightRenderMode { Auto, ForcePixel, ForceVertex }
public sealed class Light : Behaviour
{
    public LightType type { get; set; } = LightType.Point;
    public Color color { get; set; } = Color.white;
    public float intensity { get; set; } = 1f;
    public float range { get; set; } = 10f;
    public LightShadows shadows { get; set; }
    public int cullingMask { get; set; } = -1;
    public LightRenderMode renderMode { get; set; }
}
public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
public sealed class Camera : Behaviour
{
    static readonly List<Camera> all = new List<Camera>();
    public Camera() { lock (all) all.Add(this); }
    static List<Camera> Live() { lock (all) { all.RemoveAll(c => c == null); return all.FindAll(c => c.enabled && c.gameObject.activeInHierarchy); } }
    // The first enabled camera tagged MainCamera, as Unity picks it.
    public static Camera main { get { foreach (var c in Live()) if (c.gameObject.CompareTag("MainCamera")) return c; return null; } }
    /// <summary>
    /// This always gives the main camera, unlike Unity, where current is the camera rendering at
    /// that moment and is null outside rendering.
    /// </summary>
    public static Camera current => main;
    public float fieldOfView { get; set; } = 60f;
    public float nearClipPlane { get; set; } = .3f;
    public float farClipPlane { get; set; } = 1000f;
    public bool orthographic { get; set; }
    public float orthographicSize { get; set; } = 5f;
    public float depth { get; set; }
    public int cullingMask { get; set; } = -1;
    public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
    public Color backgroundColor { get; set; } = new Color(.19f, .3f, .47f, 0f);
    /// <summary>
    /// The pixel size comes from the screen even when targetTexture is set, unlike Unity, which
    /// then uses the texture's size.
    /// </summary>
    public int pixelWidth => Math.Max(1, Screen.width);
    public int pixelHeight => Math.Max(1, Screen.height);
    float fixedAspect = -1f;
    public float aspect { get => fixedAspect > 0f ? fixedAspect : pixelWidth / (float)pixelHeight; set => fixedAspect = value; }
    public void ResetAspect() { fixedAspect = -1f; }
    public RenderTexture targetTexture { get; set; }
    // Draws nothing: clears the target to the background colour unless the flags keep it.
    public void Render() { if (targetTexture != null && clearFlags != CameraClearFlags.Depth && clearFlags != CameraClearFlags.Nothing) Array.Fill(targetTexture.pixels, backgroundColor); }
    float HalfY(float z) => orthographic ? orthographicSize : z * (float)Math.Tan(fieldOfView * Math.PI / 360.0);
    public Vector3 WorldToViewportPoint(Vector3 position)
    {
        var p = Quaternion.Inverse(transform.rotation) * (position - transform.position);
        float hy = HalfY(p.z), hx = hy * aspect;
        if (hy == 0f) return new Vector3(.5f, .5f, p.z);
        return new Vector3(.5f + p.x / (2f * hx), .5f + p.y / (2f * hy), p.z);
    }
}
public enum HumanBodyBones
{
    Hips, LeftUpperLeg, RightUpperLeg, LeftLowerLeg, RightLowerLeg, LeftFoot, RightFoot, Spine, Chest, Neck, Head, LeftShoulder, RightShoulder, LeftUpperArm, RightUpperArm,
    LeftLowerArm, RightLowerArm, LeftHand, RightHand, LeftToes, RightToes, LeftEye, RightEye, Jaw, LeftThumbProximal, LeftThumbIntermediate, LeftThumbDistal,
    LeftIndexProximal, LeftIndexIntermediate, LeftIndexDistal, LeftMiddleProximal, LeftMiddleIntermediate, LeftMiddleDistal, LeftRingProximal, LeftRingIntermediate,
    LeftRingDistal, LeftLittleProximal, LeftLittleIntermediate, LeftLittleDistal, RightThumbProximal, RightThumbIntermediate, RightThumbDistal, RightIndexProximal,
    RightIndexIntermediate, RightIndexDistal, RightMiddleProximal, RightMiddleIntermediate, RightMiddleDistal, RightRingProximal, RightRingIntermediate, RightRingDistal,
    RightLittleProximal, RightLittleIntermediate, RightLittleDistal, UpperChest, LastBone
}
public enum AvatarIKGoal { LeftFoot, RightFoot, LeftHand, RightHand }
public enum AvatarIKHint { LeftKnee, RightKnee, LeftElbow, RightElbow }
public enum AnimatorCullingMode { AlwaysAnimate, CullUpdateTransforms, CullCompletely }
public class Animator : Behaviour
{
    public readonly Dictionary<int, float> floats = new Dictionary<int, float>();
    public readonly Dictionary<int, int> ints = new Dictionary<int, int>();
    public readonly Dictionary<int, bool> bools = new Dictionary<int, bool>();
    public readonly HashSet<int> triggers = new HashSet<int>();
    // Humanoid bone map; the animator is human when it has bones mapped.
    public readonly Dictionary<HumanBodyBones, Transform> humanBones = new Dictionary<HumanBodyBones, Transform>();
    public readonly Dictionary<AvatarIKGoal, (Vector3 position, float positionWeight, Quaternion rotation, float rotationWeight)> ikGoals = new Dictionary<AvatarIKGoal, (Vector3, float, Quaternion, float)>();
    public readonly Dictionary<AvatarIKHint, (Vector3 position, float weight)> ikHints = new Dictionary<AvatarIKHint, (Vector3, float)>();
    public bool isHuman => humanBones.Count > 0;
    public bool applyRootMotion { get; set; }
    public AnimatorCullingMode cullingMode { get; set; }
    public bool fireEvents { get; set; } = true;
    public float speed { get; set; } = 1f;
    public static int StringToHash(string name) { uint h = 2166136261; foreach (char c in name ?? "") h = (h ^ c) * 16777619; return (int)h; }
    public Transform GetBoneTransform(HumanBodyBones humanBoneId) => humanBones.TryGetValue(humanBoneId, out var t) && t != null ? t : null;
    public void SetFloat(string name, float value) => floats[StringToHash(name)] = value;
    public void SetFloat(int id, float value) => floats[id] = value;
    public void SetFloat(string name, float value, float dampTime, float deltaTime) => SetFloat(StringToHash(name), value, dampTime, deltaTime);
    public void SetFloat(int id, float value, float dampTime, float deltaTime) { float cur = GetFloat(id); floats[id] = dampTime <= 0f ? value : cur + (value - cur) * Math.Min(1f, deltaTime / dampTime); }
    public float GetFloat(string name) => GetFloat(StringToHash(name));
    public float GetFloat(int id) => floats.TryGetValue(id, out var v) ? v : 0f;
    public void SetInteger(string name, int value) => ints[StringToHash(name)] = value;
    public void SetInteger(int id, int value) => ints[id] = value;
    public int GetInteger(string name) => GetInteger(StringToHash(name));
    public int GetInteger(int id) => ints.TryGetValue(id, out var v) ? v : 0;
    public void SetBool(string name, bool value) => bools[StringToHash(name)] = value;
    public void SetBool(int id, bool value) => bools[id] = value;
    public bool GetBool(string name) => GetBool(StringToHash(name));
    public bool GetBool(int id) => bools.TryGetValue(id, out var v) && v;
    /// <summary>
    /// Triggers are only collected. Update is empty, so nothing consumes or resets a trigger as a
    /// transition would in Unity; only Rebind empties the set.
    /// </summary>
    public void SetTrigger(string name) => triggers.Add(StringToHash(name));
    public void SetTrigger(int id) => triggers.Add(id);
    public void SetIKPosition(AvatarIKGoal goal, Vector3 goalPosition) { ikGoals.TryGetValue(goal, out var g); g.position = goalPosition; ikGoals[goal] = g; }
    public void SetIKPositionWeight(AvatarIKGoal goal, float value) { ikGoals.TryGetValue(goal, out var g); g.positionWeight = value; ikGoals[goal] = g; }
    public void SetIKHintPosition(AvatarIKHint hint, Vector3 hintPosition) { ikHints.TryGetValue(hint, out var h); h.position = hintPosition; ikHints[hint] = h; }
    public void SetIKHintPositionWeight(AvatarIKHint hint, float value) { ikHints.TryGetValue(hint, out var h); h.weight = value; ikHints[hint] = h; }
    // Evaluating animation clips is not modelled.
    public void Update(float deltaTime) { }
    public void Rebind() { floats.Clear(); ints.Clear(); bools.Clear(); triggers.Clear(); }
}
}
