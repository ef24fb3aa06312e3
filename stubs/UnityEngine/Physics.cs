// Stand-in for UnityEngine's physics: colliders with their simple shapes (box, sphere, capsule, mesh triangles), rigidbodies, and Physics queries
// that test the live colliders' shapes. Each fixed step moves every active, non-kinematic, awake body by its velocity and turns it by its angular
// velocity (within its constraints, slowed by its damping); gravity pulls a body unless the host's rule says the game holds it up, and no body ends a step below the
// host's ground height. There is no collision solver: bodies pass through one another.
using System;
using System.Collections.Generic;
namespace UnityEngine
{
public enum ForceMode { Force = 0, Impulse = 1, VelocityChange = 2, Acceleration = 5 }
public enum RigidbodyInterpolation { None, Interpolate, Extrapolate }
[Flags] public enum RigidbodyConstraints { None = 0, FreezePositionX = 2, FreezePositionY = 4, FreezePositionZ = 8, FreezeRotationX = 16, FreezeRotationY = 32, FreezeRotationZ = 64, FreezePosition = 14, FreezeRotation = 112, FreezeAll = 126 }
public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }
public struct Ray
{
    Vector3 o, d;
    public Ray(Vector3 origin, Vector3 direction) { o = origin; d = direction.normalized; }
    public Vector3 origin { get => o; set => o = value; }
    public Vector3 direction { get => d; set => d = value.normalized; }
    public Vector3 GetPoint(float distance) => o + d * distance;
    public override string ToString() => $"Origin: {o}, Dir: {d}";
}
public struct RaycastHit
{
    public Vector3 point { get; set; }
    public Vector3 normal { get; set; }
    public float distance { get; set; }
    public Collider collider { get; set; }
    public Transform transform => collider != null ? collider.transform : null;
    public Rigidbody rigidbody => collider != null ? collider.attachedRigidbody : null;
}
public class Collider : Component
{
    public bool enabled { get; set; } = true;
    public bool isTrigger { get; set; }
    public LayerMask excludeLayers { get; set; }
    public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
    public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    public virtual Vector3 ClosestPoint(Vector3 position) => transform.position;
    // Ray against the shape grown by `grow`, direction normalized; the hit must lie within [0, max].
    internal virtual bool Cast(Vector3 o, Vector3 d, float max, float grow, out float t, out Vector3 normal) { t = 0f; normal = Vector3.zero; return false; }
    public bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance)
    {
        hitInfo = default;
        if (!Cast(ray.origin, ray.direction, maxDistance, 0f, out float t, out Vector3 n)) return false;
        hitInfo = new RaycastHit { point = ray.GetPoint(t), normal = n, distance = t, collider = this }; return true;
    }
    /// <summary>
    /// Infinite or very long distances are capped at 1e7, so box and mesh casts miss anything
    /// beyond that. In Unity an infinite ray has no such limit.
    /// </summary>
    internal static float Lim(float max) => float.IsInfinity(max) || max > 1e7f ? 1e7f : max;
    // Slab test of the segment o + s*d (s in [0,1]) against the box |p| <= half, in the shape's local space.
    internal static bool SegBox(Vector3 o, Vector3 d, Vector3 half, out float s, out Vector3 n)
    {
        float lo = 0f, hi = 1f; s = 0f; n = Vector3.zero; Vector3 axis = Vector3.zero;
        for (int i = 0; i < 3; i++)
        {
            float oi = o[i], di = d[i], h = half[i];
            if (Math.Abs(di) < 1e-12f) { if (oi < -h || oi > h) return false; continue; }
            float a = (-h - oi) / di, b = (h - oi) / di; float sign = -1f;
            if (a > b) { (a, b) = (b, a); sign = 1f; }
            if (a > lo) { lo = a; axis = Vector3.zero; axis[i] = sign; }
            if (b < hi) hi = b;
            if (lo > hi) return false;
        }
        if (axis == Vector3.zero) return false;
        s = lo; n = axis; return true;
    }
    internal static Vector3 Abs(Vector3 v) => new Vector3(Math.Abs(v.x), Math.Abs(v.y), Math.Abs(v.z));
    internal static float MaxAbs(Vector3 v) => Math.Max(Math.Abs(v.x), Math.Max(Math.Abs(v.y), Math.Abs(v.z)));
    internal bool CastLocalBox(Vector3 center, Vector3 size, Vector3 o, Vector3 d, float max, float grow, out float t, out Vector3 normal)
    {
        float len = Lim(max); var sc = Abs(transform.lossyScale);
        var half = size * .5f;
        if (grow > 0f) half += new Vector3(grow / Math.Max(sc.x, 1e-6f), grow / Math.Max(sc.y, 1e-6f), grow / Math.Max(sc.z, 1e-6f));
        Vector3 a = transform.InverseTransformPoint(o) - center, b = transform.InverseTransformPoint(o + d * len) - center;
        t = 0f; normal = Vector3.zero;
        if (!SegBox(a, b - a, Abs(half), out float s, out Vector3 n)) return false;
        t = s * len; normal = (transform.rotation * n).normalized; return true;
    }
    internal Vector3 ClosestLocalBox(Vector3 center, Vector3 size, Vector3 p)
    {
        var l = transform.InverseTransformPoint(p) - center; var h = Abs(size * .5f);
        return transform.TransformPoint(center + new Vector3(Math.Clamp(l.x, -h.x, h.x), Math.Clamp(l.y, -h.y, h.y), Math.Clamp(l.z, -h.z, h.z)));
    }
    internal static bool CastSphere(Vector3 c, float r, Vector3 o, Vector3 d, float max, out float t, out Vector3 normal)
    {
        t = 0f; normal = Vector3.zero; var oc = o - c; float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r;
        if (cc <= 0f) return false;
        float h = b * b - cc; if (h < 0f) return false;
        t = -b - (float)Math.Sqrt(h); if (t < 0f || t > max) return false;
        normal = (o + d * t - c).normalized; return true;
    }
}
public sealed class BoxCollider : Collider
{
    public Vector3 center { get; set; }
    public Vector3 size { get; set; } = Vector3.one;
    public override Bounds bounds => Renderer.WorldBounds(transform, new Bounds(center, size));
    public override Vector3 ClosestPoint(Vector3 position) => ClosestLocalBox(center, size, position);
    internal override bool Cast(Vector3 o, Vector3 d, float max, float grow, out float t, out Vector3 normal) => CastLocalBox(center, size, o, d, max, grow, out t, out normal);
}
public sealed class SphereCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = .5f;
    Vector3 C => transform.TransformPoint(center);
    float R => radius * MaxAbs(transform.lossyScale);
    public override Bounds bounds => new Bounds(C, Vector3.one * (2f * R));
    public override Vector3 ClosestPoint(Vector3 position) { var c = C; var v = position - c; float r = R; return v.magnitude <= r ? position : c + v.normalized * r; }
    internal override bool Cast(Vector3 o, Vector3 d, float max, float grow, out float t, out Vector3 normal) => CastSphere(C, R + grow, o, d, max, out t, out normal);
}
public sealed class CapsuleCollider : Collider
{
    public Vector3 center { get; set; }
    public float radius { get; set; } = .5f;
    public float height { get; set; } = 2f;
    public int direction { get; set; } = 1;
    void Segment(out Vector3 a, out Vector3 b, out float r)
    {
        var sc = Abs(transform.lossyScale); int k = Math.Clamp(direction, 0, 2);
        var axis = Vector3.zero; axis[k] = 1f;
        r = radius * Math.Max(sc[(k + 1) % 3], sc[(k + 2) % 3]);
        float half = Math.Max(0f, height * sc[k] * .5f - r);
        var c = transform.TransformPoint(center); var w = (transform.rotation * axis).normalized;
        a = c - w * half; b = c + w * half;
    }
    static Vector3 OnSegment(Vector3 a, Vector3 b, Vector3 p) { var ab = b - a; float l = ab.sqrMagnitude; return l < 1e-12f ? a : a + ab * Math.Clamp(Vector3.Dot(p - a, ab) / l, 0f, 1f); }
    public override Bounds bounds { get { Segment(out var a, out var b, out float r); var bd = new Bounds(a, Vector3.zero); bd.Encapsulate(b); bd.Expand(2f * r); return bd; } }
    public override Vector3 ClosestPoint(Vector3 position)
    {
        Segment(out var a, out var b, out float r); var q = OnSegment(a, b, position); var v = position - q;
        return v.magnitude <= r ? position : q + v.normalized * r;
    }
    internal override bool Cast(Vector3 o, Vector3 d, float max, float grow, out float t, out Vector3 normal)
    {
        Segment(out var a, out var b, out float r); r += grow; t = 0f; normal = Vector3.zero;
        if ((OnSegment(a, b, o) - o).sqrMagnitude <= r * r) return false;
        var ba = b - a; var oa = o - a; float baba = Vector3.Dot(ba, ba), bard = Vector3.Dot(ba, d), baoa = Vector3.Dot(ba, oa), rdoa = Vector3.Dot(d, oa), oaoa = Vector3.Dot(oa, oa);
        float best = float.PositiveInfinity;
        float qa = baba - bard * bard, qb = baba * rdoa - baoa * bard, qc = baba * oaoa - baoa * baoa - r * r * baba, h = qb * qb - qa * qc;
        if (qa > 1e-9f && h >= 0f) { float tt = (-qb - (float)Math.Sqrt(h)) / qa, y = baoa + tt * bard; if (y > 0f && y < baba && tt >= 0f) best = tt; }
        if (CastSphere(a, r, o, d, float.PositiveInfinity, out float ta, out _)) best = Math.Min(best, ta);
        if (CastSphere(b, r, o, d, float.PositiveInfinity, out float tb, out _)) best = Math.Min(best, tb);
        if (float.IsInfinity(best) || best > max) return false;
        t = best; var p = o + d * t; normal = (p - OnSegment(a, b, p)).normalized; return true;
    }
}
public sealed class MeshCollider : Collider
{
    public Mesh sharedMesh { get; set; }
    /// <summary>
    /// convex is only stored. Casts test the triangles either way, or the bounding box for sweeps,
    /// unlike Unity, where a convex collider is tested as its convex hull.
    /// </summary>
    public bool convex { get; set; }
    Bounds Local => sharedMesh != null ? sharedMesh.bounds : default;
    public override Bounds bounds => Renderer.WorldBounds(transform, Local);
    public override Vector3 ClosestPoint(Vector3 position) => ClosestLocalBox(Local.center, Local.size, position);
    // Rays test the mesh's triangles; swept spheres test its bounding box grown by the radius.
    internal override bool Cast(Vector3 o, Vector3 d, float max, float grow, out float t, out Vector3 normal)
    {
        t = 0f; normal = Vector3.zero; if (sharedMesh == null) return false;
        if (grow > 0f) return CastLocalBox(Local.center, Local.size, o, d, max, grow, out t, out normal);
        float len = Lim(max); Vector3 a = transform.InverseTransformPoint(o), seg = transform.InverseTransformPoint(o + d * len) - a;
        var v = sharedMesh.vertices; var tri = sharedMesh.triangles; float best = float.PositiveInfinity; int hit = -1;
        for (int i = 0; i + 2 < tri.Length; i += 3)
        {
            Vector3 p0 = v[tri[i]], e1 = v[tri[i + 1]] - p0, e2 = v[tri[i + 2]] - p0, pv = Vector3.Cross(seg, e2); float det = Vector3.Dot(e1, pv);
            if (Math.Abs(det) < 1e-12f) continue;
            var tv = a - p0; float u = Vector3.Dot(tv, pv) / det; if (u < 0f || u > 1f) continue;
            var qv = Vector3.Cross(tv, e1); float w = Vector3.Dot(seg, qv) / det; if (w < 0f || u + w > 1f) continue;
            float s = Vector3.Dot(e2, qv) / det; if (s < 0f || s > 1f || s >= best) continue;
            best = s; hit = i;
        }
        if (hit < 0) return false;
        Vector3 w0 = transform.TransformPoint(v[tri[hit]]); normal = Vector3.Cross(transform.TransformPoint(v[tri[hit + 1]]) - w0, transform.TransformPoint(v[tri[hit + 2]]) - w0).normalized;
        if (Vector3.Dot(normal, d) > 0f) normal = -normal;
        t = best * len; return true;
    }
}
public sealed class Rigidbody : Component
{
    Vector3 v, w;
    public float mass { get; set; } = 1f;
    public float linearDamping { get; set; }
    public float angularDamping { get; set; } = .05f;
    public float drag { get => linearDamping; set => linearDamping = value; }
    public bool useGravity { get; set; } = true;
    public bool isKinematic { get; set; }
    public float maxAngularVelocity { get; set; } = 7f;
    public RigidbodyInterpolation interpolation { get; set; }
    public RigidbodyConstraints constraints { get; set; }
    public Vector3 linearVelocity { get => v; set => v = value; }
    public Vector3 velocity { get => v; set => v = value; }
    public Vector3 angularVelocity { get => w; set => w = value; }
    public Vector3 centerOfMass { get; set; }
    public Vector3 inertiaTensor { get; set; } = Vector3.one;
    public Vector3 worldCenterOfMass => transform.TransformPoint(centerOfMass);
    public Vector3 position { get => transform.position; set => transform.position = value; }
    public Quaternion rotation { get => transform.rotation; set => transform.rotation = value; }
    /// <summary>
    /// Set only by Sleep, and cleared only by AddForce and AddTorque. Unlike Unity, bodies never
    /// fall asleep on their own, and setting velocity or position does not wake them.
    /// </summary>
    bool sleeping;
    /// <summary>
    /// Moves the transform at once, unlike Unity, which applies the move during the next physics
    /// step.
    /// </summary>
    public void MovePosition(Vector3 position) => transform.position = position;
    public void MoveRotation(Quaternion rot) => transform.rotation = rot;
    public void Sleep() => sleeping = true;
    public bool IsSleeping() => sleeping;
    // Velocity change for a force in this mode, applied at once (Force and Acceleration over one fixed step).
    Vector3 Change(Vector3 f, ForceMode mode, float m) => mode switch
    {
        ForceMode.Force => f / m * Time.fixedDeltaTime,
        ForceMode.Acceleration => f * Time.fixedDeltaTime,
        ForceMode.Impulse => f / m,
        _ => f,
    };
    internal Vector3 Mask(Vector3 dv, int shift) { var c = (int)constraints >> shift; if ((c & 2) != 0) dv.x = 0f; if ((c & 4) != 0) dv.y = 0f; if ((c & 8) != 0) dv.z = 0f; return dv; }
    public void AddForce(Vector3 force, ForceMode mode = ForceMode.Force) { if (!isKinematic && mass > 0f) { v += Mask(Change(force, mode, mass), 0); sleeping = false; } }
    public void AddForce(float x, float y, float z, ForceMode mode = ForceMode.Force) => AddForce(new Vector3(x, y, z), mode);
    public void AddTorque(Vector3 torque, ForceMode mode = ForceMode.Force)
    {
        if (isKinematic || mass > 0f == false) return;
        var dw = Change(torque, mode, 1f);
        if (mode == ForceMode.Force || mode == ForceMode.Impulse) { var it = inertiaTensor; dw = new Vector3(dw.x / Math.Max(it.x, 1e-6f), dw.y / Math.Max(it.y, 1e-6f), dw.z / Math.Max(it.z, 1e-6f)); }
        // Angular speed is capped only here. A value set straight into angularVelocity is never
        // clamped, unlike Unity, which clamps it during the simulation step.
        w += Mask(dw, 3); if (w.magnitude > maxAngularVelocity) w = w.normalized * maxAngularVelocity; sleeping = false;
    }
    public void AddForceAtPosition(Vector3 force, Vector3 position, ForceMode mode = ForceMode.Force) { AddForce(force, mode); AddTorque(Vector3.Cross(position - worldCenterOfMass, force), mode); }
    public Vector3 GetPointVelocity(Vector3 worldPoint) => v + Vector3.Cross(w, worldPoint - worldCenterOfMass);
}
public static class Physics
{
    public const int DefaultRaycastLayers = -5, AllLayers = -1;
    public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);
    public static bool queriesHitTriggers { get; set; } = true;
    static readonly HashSet<(Collider, Collider)> ignored = new HashSet<(Collider, Collider)>();
    /// <summary>
    /// An empty body, since queries here read transforms directly. In Unity this pushes pending
    /// transform changes into the physics scene.
    /// </summary>
    public static void SyncTransforms() { }
    // Set by the host: whether the game's code holds a body up (standing, swimming, floating), and the ground height under a point.
    public static Func<Rigidbody, bool> s_heldUp;
    public static Func<Vector3, float> s_groundHeight;
    // One fixed step of the simulation, run by the engine after the FixedUpdate messages.
    internal static void Step(float dt)
    {
        foreach (var body in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
        {
            if (body == null || body.isKinematic || body.IsSleeping()) continue;
            Vector3 v = body.linearVelocity;
            if (body.useGravity && (s_heldUp == null || !s_heldUp(body))) v += gravity * dt;
            v = body.Mask(v, 0) / (1f + body.linearDamping * dt); Vector3 w = body.Mask(body.angularVelocity, 3) / (1f + body.angularDamping * dt);
            Transform t = body.transform; Vector3 p = t.position + v * dt;
            float ground = s_groundHeight != null ? s_groundHeight(p) : float.NegativeInfinity;
            if (p.y < ground) { p.y = ground; if (v.y < 0f) v.y = 0f; }
            body.linearVelocity = v; body.angularVelocity = w; t.position = p;
            if (w.sqrMagnitude > 1e-12f) t.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * t.rotation;
        }
    }
    public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
    {
        lock (ignored) { ignored.RemoveWhere(p => p.Item1 == null || p.Item2 == null); if (ignore) { ignored.Add((collider1, collider2)); ignored.Add((collider2, collider1)); } else { ignored.Remove((collider1, collider2)); ignored.Remove((collider2, collider1)); } }
    }
    public static bool GetIgnoreCollision(Collider collider1, Collider collider2) { lock (ignored) return ignored.Contains((collider1, collider2)); }
    // The enabled colliders on active objects that the mask and trigger rule let a query see.
    static List<Collider> Live(int layerMask, QueryTriggerInteraction q)
    {
        bool triggers = q == QueryTriggerInteraction.Collide || (q == QueryTriggerInteraction.UseGlobal && queriesHitTriggers);
        var r = new List<Collider>();
        foreach (var c in Object.FindObjectsByType<Collider>(FindObjectsSortMode.None))
            if (c != null && c.enabled && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0 && (triggers || !c.isTrigger)) r.Add(c);
        return r;
    }
    static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int layerMask, QueryTriggerInteraction q)
    {
        var hits = new List<RaycastHit>(); if (direction.sqrMagnitude < 1e-12f) return hits; var d = direction.normalized;
        foreach (var c in Live(layerMask, q))
        {
            // A collider already within the radius at the start counts as a hit at distance 0,
            // with a zero point and a normal against the sweep. Unity reports such colliders only
            // in SphereCastAll and SphereCast skips them, but here SphereCast can return one as
            // its nearest hit.
            if (radius > 0f && (c.ClosestPoint(origin) - origin).magnitude <= radius) { hits.Add(new RaycastHit { point = Vector3.zero, normal = -d, distance = 0f, collider = c }); continue; }
            if (!c.Cast(origin, d, maxDistance, radius, out float t, out Vector3 n)) continue;
            hits.Add(new RaycastHit { point = origin + d * t - n * radius, normal = n, distance = t, collider = c });
        }
        // Hits are sorted nearest first, so RaycastAll, SphereCastAll and RaycastNonAlloc come
        // back ordered here, where Unity promises no order.
        hits.Sort((a, b) => a.distance.CompareTo(b.distance)); return hits;
    }
    public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;
    public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    { var h = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction); hitInfo = h.Count > 0 ? h[0] : default; return h.Count > 0; }
    public static bool Raycast(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Raycast(ray.origin, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
    public static RaycastHit[] RaycastAll(Ray ray, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastAll(ray.origin, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    static int Fill<T>(List<T> found, T[] results) { int n = Math.Min(found.Count, results.Length); for (int i = 0; i < n; i++) results[i] = found[i]; return n; }
    public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Fill(Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction), results);
    public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => RaycastNonAlloc(ray.origin, ray.direction, results, maxDistance, layerMask, queryTriggerInteraction);
    public static bool SphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
    { var h = Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction); hitInfo = h.Count > 0 ? h[0] : default; return h.Count > 0; }
    public static bool SphereCast(Ray ray, float radius, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SphereCast(ray.origin, radius, ray.direction, out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
    public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction).ToArray();
    public static RaycastHit[] SphereCastAll(Ray ray, float radius, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => SphereCastAll(ray.origin, radius, ray.direction, maxDistance, layerMask, queryTriggerInteraction);
    static List<Collider> Overlap(Vector3 position, float radius, int layerMask, QueryTriggerInteraction q) => Live(layerMask, q).FindAll(c => (c.ClosestPoint(position) - position).sqrMagnitude <= radius * radius);
    public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Overlap(position, radius, layerMask, queryTriggerInteraction).ToArray();
    public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal) => Overlap(position, radius, layerMask, queryTriggerInteraction).Count > 0;
    static Quaternion Q(Quaternion q) => q.x == 0f && q.y == 0f && q.z == 0f && q.w == 0f ? Quaternion.identity : q;
    // Penetration of the two colliders' world bounding boxes, moved to the given poses; the direction pushes A out of B along the shallowest axis.
    public static bool ComputePenetration(Collider colliderA, Vector3 positionA, Quaternion rotationA, Collider colliderB, Vector3 positionB, Quaternion rotationB, out Vector3 direction, out float distance)
    {
        direction = Vector3.zero; distance = 0f;
        if (colliderA == null || colliderB == null) return false;
        var a = colliderA.bounds; a.center += positionA - colliderA.transform.position;
        var b = colliderB.bounds; b.center += positionB - colliderB.transform.position;
        if (!a.Intersects(b)) return false;
        float best = float.PositiveInfinity;
        for (int i = 0; i < 3; i++)
        {
            float up = b.max[i] - a.min[i], down = a.max[i] - b.min[i];
            if (up < best) { best = up; direction = Vector3.zero; direction[i] = 1f; }
            if (down < best) { best = down; direction = Vector3.zero; direction[i] = -1f; }
        }
        distance = best; return best > 0f;
    }
}
}
