/*
 * Bends a net model's meshes and places seven buoy objects along a curved line so the floatline
 * rides the water surface. The constructor copies each mesh's rest vertices and works out, per
 * vertex, which two buoys it sits between and how strongly it follows them. Update samples the
 * water height at each buoy, moves and tilts the buoys, then lifts vertices by the blended rise.
 * Dispose removes the buoys and the mesh instances.
 */
using System;
using UnityEngine;

namespace BetterAngling;
internal sealed class TrawlFloatline : IDisposable
{
    const int Count = 7;
    readonly Transform _model;
    /// <summary>
    /// Depth of the parabola behind the centre of the line, larger for the bloodgold variant.
    /// </summary>
    readonly float _rimCurve;
    readonly Transform[] _floats = new Transform[Count];
    readonly Part[] _parts;
    readonly WaterVolume[] _waters = new WaterVolume[Count];
    readonly Vector3[] _positions = new Vector3[Count];
    readonly float[] _rise = new float[Count];
    /// <summary>
    /// Left and Mix pick the buoy pair and blend fraction for each vertex, and Weight scales how
    /// far it rises.
    /// </summary>
    sealed class Part { internal Mesh Mesh; internal Vector3[] Rest, Work; internal float[] Weight, Mix; internal int[] Left; }
    /// <summary>
    /// A vertex at x maps to u = x/2 clamped to [-1,1] and position (u+1)*3, so x=1 gives left 4
    /// with mix .5, and x=2 gives left 5 with mix 1 because left is capped so left+1 stays valid.
    /// Weight falls as a vertex sits below the rim curve or below y = -.08. The buoys are built
    /// under the model's grandparent.
    /// </summary>
    internal TrawlFloatline(Transform model, string floatId, bool bloodgold) { _model = model; _rimCurve = bloodgold ? 1.35f : .35f; var filters = model.GetComponentsInChildren<MeshFilter>(); _parts = new Part[filters.Length]; for (int p = 0; p < filters.Length; p++) { var mesh = filters[p].mesh; mesh.MarkDynamic(); var rest = mesh.vertices; var part = new Part { Mesh = mesh, Rest = rest, Work = new Vector3[rest.Length], Weight = new float[rest.Length], Mix = new float[rest.Length], Left = new int[rest.Length] }; for (int i = 0; i < rest.Length; i++) { float u = Mathf.Clamp(rest[i].x * .5f, -1, 1), position = (u + 1) * (Count - 1) * .5f; int left = Mathf.Min((int)position, Count - 2); part.Left[i] = left; part.Mix[i] = position - left; float drop = -_rimCurve * (1 - u * u) - rest[i].z; part.Weight[i] = Mathf.Clamp01(1 - Mathf.Max(0f, drop) * .55f) * Mathf.Clamp01(1 - Mathf.Max(0f, -rest[i].y - .08f) * .68f); } _parts[p] = part; } for (int i = 0; i < Count; i++) { _floats[i] = HuntRelicArt.Build(model.parent.parent, floatId, Vector3.zero, 1).transform; _floats[i].name = "Trawl buoy " + i; } }
    internal Vector3 End(int side) => _positions[side == 0 ? 0 : 6];
    internal void Update(float afloat)
    {
        // Buoy i sits at x = 2u on the same parabola, and a water level above -9999 counts as
        // found water, lifting the point to .025 above it scaled by afloat.
        for (int i = 0; i < Count; i++) { float u = 2 * i / (Count - 1f) - 1; var local = new Vector3(2 * u, 0, -_rimCurve * (1 - u * u)); var world = _model.TransformPoint(local); float waterY = Floating.GetWaterLevel(world - Vector3.up * 2, ref _waters[i]); _rise[i] = waterY > -9999 ? (waterY + .025f - world.y) * afloat : 0; _positions[i] = world + Vector3.up * _rise[i]; }
        // Tangents use neighbouring buoys, one-sided at the two ends, and buoys grow from .3 to
        // full size as afloat rises.
        for (int i = 0; i < Count; i++) { var tangent = _positions[Mathf.Min(i + 1, Count - 1)] - _positions[Mathf.Max(i - 1, 0)]; _floats[i].SetPositionAndRotation(_positions[i], Quaternion.FromToRotation(_model.right, tangent.normalized) * _model.rotation); _floats[i].localScale = Vector3.one * Mathf.Lerp(.3f, 1, afloat); }
        // World up is taken into model space so the offsets apply directly to mesh vertices.
        var up = _model.InverseTransformVector(Vector3.up);
        foreach (var part in _parts) { for (int i = 0; i < part.Rest.Length; i++) { int left = part.Left[i]; float wave = Mathf.Lerp(_rise[left], _rise[left + 1], part.Mix[i]); part.Work[i] = part.Rest[i] + up * (wave * part.Weight[i]); } part.Mesh.vertices = part.Work; part.Mesh.RecalculateBounds(); }
    }
    public void Dispose() { foreach (var buoy in _floats) { buoy.gameObject.SetActive(false); UnityEngine.Object.Destroy(buoy.gameObject); } foreach (var part in _parts) UnityEngine.Object.Destroy(part.Mesh); }
}
