// Stand-in for the game's static helpers: Utils, FileHelpers, StringExtensionMethods (stable string hash) and Vector2i.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
public static class StringExtensionMethods
{
    // FNV-1a over the UTF-16 code units: deterministic across runs and platforms.
    public static int GetStableHashCode(this string str)
    {
        if (str == null) return 0;
        unchecked { uint h = 2166136261; foreach (char c in str) { h = (h ^ (byte)c) * 16777619; h = (h ^ (byte)(c >> 8)) * 16777619; } return (int)h; }
    }
}
public static class FileHelpers
{
    public enum FileSource { Auto, Local, Cloud, Legacy }
    // No platform cloud storage here.
    public static bool CloudStorageSupportedAndEnabled => false;
    /// <summary>
    /// The source argument is ignored in this stub and only the local file system is checked,
    /// unlike the game's helper, which looks in cloud storage when asked for the cloud source.
    /// </summary>
    public static bool Exists(string path, FileSource source = FileSource.Local) => File.Exists(path);
}
[Serializable]
public struct Vector2i : IEquatable<Vector2i>
{
    public int x, y;
    public static readonly Vector2i zero = new Vector2i(0, 0);
    public Vector2i(int x, int y) { this.x = x; this.y = y; }
    public Vector2i(Vector2 v) { x = (int)v.x; y = (int)v.y; }
    public static Vector2i operator +(Vector2i a, Vector2i b) => new Vector2i(a.x + b.x, a.y + b.y);
    public static Vector2i operator -(Vector2i a, Vector2i b) => new Vector2i(a.x - b.x, a.y - b.y);
    public static bool operator ==(Vector2i a, Vector2i b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2i a, Vector2i b) => !(a == b);
    public int Magnitude() => Math.Abs(x) + Math.Abs(y);
    public static int Distance(Vector2i a, Vector2i b) => (a - b).Magnitude();
    public bool Equals(Vector2i o) => this == o;
    public override bool Equals(object obj) => obj is Vector2i o && this == o;
    public override int GetHashCode() => unchecked(x * 73856093 ^ y * 19349663);
    public override string ToString() => "(" + x + ", " + y + ")";
}
public static class Utils
{
    public enum IterativeSearchType { DepthFirst, BreadthFirst }
    // Root of the game's save folders (characters, worlds); the host points it at its game folder.
    public static string s_saveDataPath = Path.Combine(Directory.GetCurrentDirectory(), "SaveData");
    public static string GetSaveDataPath(FileHelpers.FileSource fileSource) => s_saveDataPath;
    public static void SetSaveDataPath(string path) => s_saveDataPath = path;
    public static float DistanceXZ(Vector3 v0, Vector3 v1) { float dx = v1.x - v0.x, dz = v1.z - v0.z; return Mathf.Sqrt(dx * dx + dz * dz); }
    public static float Length(float x, float y) => Mathf.Sqrt(x * x + y * y);
    public static float LerpStep(float l, float h, float v) => Mathf.Clamp01((v - l) / (h - l));
    public static float SmoothStep(float p_Min, float p_Max, float p_X) { float t = Mathf.Clamp01((p_X - p_Min) / (p_Max - p_Min)); return t * t * (3f - 2f * t); }
    public static Camera GetMainCamera() => Camera.main;
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);
    public static string GetPrefabName(string name) { int i = name.IndexOfAny(new[] { '(', ' ' }); return i >= 0 ? name.Substring(0, i) : name; }
    public static Transform FindChild(Transform aParent, string aName, IterativeSearchType searchType = IterativeSearchType.DepthFirst)
    {
        if (aParent == null) return null;
        if (searchType == IterativeSearchType.BreadthFirst)
        {
            var queue = new Queue<Transform>(); queue.Enqueue(aParent);
            while (queue.Count > 0) { Transform t = queue.Dequeue(); for (int i = 0; i < t.childCount; i++) { Transform c = t.GetChild(i); if (c.name == aName) return c; queue.Enqueue(c); } }
            return null;
        }
        for (int i = 0; i < aParent.childCount; i++) { Transform c = aParent.GetChild(i); if (c.name == aName) return c; Transform found = FindChild(c, aName, searchType); if (found != null) return found; }
        return null;
    }
    public static Transform GetBoneTransform(Animator animator, HumanBodyBones bone)
    {
        if (animator == null) return null;
        if (animator.isHuman) return animator.GetBoneTransform(bone);
        return FindChild(animator.transform, bone.ToString());
    }
    // Plain pull towards target: beyond targetDistance the body's speed along the line is steered towards speed (scaled by how far
    // past the distance it is, up to smoothDistance), changing by at most force per second.
    public static void Pull(Rigidbody body, Vector3 target, float targetDistance, float speed, float force, float smoothDistance, bool noUpForce = false, bool useForce = false, float power = 1f)
    {
        Vector3 offset = target - body.position; float dist = offset.magnitude;
        if (dist <= targetDistance || dist <= 0f) return;
        Vector3 dir = offset / dist;
        float f = Mathf.Pow(Mathf.Clamp01((dist - targetDistance) / Mathf.Max(smoothDistance, 0.0001f)), power);
        Vector3 change = dir * (speed * f) - Vector3.Project(body.linearVelocity, dir);
        if (noUpForce && change.y > 0f) change.y = 0f;
        float dt = Time.fixedDeltaTime > 0f ? Time.fixedDeltaTime : 0.02f;
        Vector3 step = Vector3.ClampMagnitude(change, force * dt);
        if (useForce) body.AddForce(step * body.mass / dt, ForceMode.Force); else body.AddForce(step, ForceMode.VelocityChange);
    }
}
