// Stand-in for UnityEngine's math types (Mathf, vectors, Quaternion, Matrix4x4, Color, Bounds, Rect), exact as Unity defines them.
using System;
using System.Globalization;
namespace UnityEngine
{
public struct Mathf
{
    public const float PI = (float)Math.PI;
    public const float Infinity = float.PositiveInfinity;
    public const float NegativeInfinity = float.NegativeInfinity;
    public const float Deg2Rad = PI * 2F / 360F;
    public const float Rad2Deg = 1F / Deg2Rad;
    /// <summary>
    /// Fixed here to float.Epsilon, the smallest denormal float, on every platform. Unity instead
    /// uses the smallest normal float on platforms that flush denormals to zero. Approximately and
    /// the zero-length checks that compare against Epsilon can therefore act differently there.
    /// </summary>
    public static readonly float Epsilon = float.Epsilon;
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Tan(float f) => (float)Math.Tan(f);
    public static float Asin(float f) => (float)Math.Asin(f);
    public static float Acos(float f) => (float)Math.Acos(f);
    public static float Atan(float f) => (float)Math.Atan(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int value) => Math.Abs(value);
    public static float Min(float a, float b) => a < b ? a : b;
    public static float Min(params float[] values) { if (values.Length == 0) return 0; float m = values[0]; for (int i = 1; i < values.Length; i++) if (values[i] < m) m = values[i]; return m; }
    public static int Min(int a, int b) => a < b ? a : b;
    public static int Min(params int[] values) { if (values.Length == 0) return 0; int m = values[0]; for (int i = 1; i < values.Length; i++) if (values[i] < m) m = values[i]; return m; }
    public static float Max(float a, float b) => a > b ? a : b;
    public static float Max(params float[] values) { if (values.Length == 0) return 0; float m = values[0]; for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i]; return m; }
    public static int Max(int a, int b) => a > b ? a : b;
    public static int Max(params int[] values) { if (values.Length == 0) return 0; int m = values[0]; for (int i = 1; i < values.Length; i++) if (values[i] > m) m = values[i]; return m; }
    public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    public static float Exp(float power) => (float)Math.Exp(power);
    public static float Log(float f, float p) => (float)Math.Log(f, p);
    public static float Log(float f) => (float)Math.Log(f);
    public static float Log10(float f) => (float)Math.Log10(f);
    public static float Floor(float f) => (float)Math.Floor(f);
    public static float Round(float f) => (float)Math.Round(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static float Sign(float f) => f >= 0F ? 1F : -1F;
    public static float Clamp(float value, float min, float max) { if (value < min) value = min; else if (value > max) value = max; return value; }
    public static int Clamp(int value, int min, int max) { if (value < min) value = min; else if (value > max) value = max; return value; }
    public static float Clamp01(float value) { if (value < 0F) return 0F; if (value > 1F) return 1F; return value; }
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
    public static float LerpAngle(float a, float b, float t) { float delta = Repeat(b - a, 360); if (delta > 180) delta -= 360; return a + delta * Clamp01(t); }
    public static float MoveTowards(float current, float target, float maxDelta) { if (Abs(target - current) <= maxDelta) return target; return current + Sign(target - current) * maxDelta; }
    public static float MoveTowardsAngle(float current, float target, float maxDelta) { float deltaAngle = DeltaAngle(current, target); if (-maxDelta < deltaAngle && deltaAngle < maxDelta) return target; target = current + deltaAngle; return MoveTowards(current, target, maxDelta); }
    public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = -2.0F * t * t * t + 3.0F * t * t; return to * t + from * (1F - t); }
    public static bool Approximately(float a, float b) => Abs(b - a) < Max(0.000001f * Max(Abs(a), Abs(b)), Epsilon * 8);
    public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed) => SmoothDamp(current, target, ref currentVelocity, smoothTime, maxSpeed, Time.deltaTime);
    public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime) => SmoothDamp(current, target, ref currentVelocity, smoothTime, Infinity, Time.deltaTime);
    public static float SmoothDamp(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
    {
        smoothTime = Max(0.0001F, smoothTime);
        float omega = 2F / smoothTime, x = omega * deltaTime, exp = 1F / (1F + x + 0.48F * x * x + 0.235F * x * x * x);
        float change = current - target, originalTo = target, maxChange = maxSpeed * smoothTime;
        change = Clamp(change, -maxChange, maxChange);
        target = current - change;
        float temp = (currentVelocity + omega * change) * deltaTime;
        currentVelocity = (currentVelocity - omega * temp) * exp;
        float output = target + (change + temp) * exp;
        if (originalTo - current > 0.0F == output > originalTo) { output = originalTo; currentVelocity = (output - originalTo) / deltaTime; }
        return output;
    }
    public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed) => SmoothDampAngle(current, target, ref currentVelocity, smoothTime, maxSpeed, Time.deltaTime);
    public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime) => SmoothDampAngle(current, target, ref currentVelocity, smoothTime, Infinity, Time.deltaTime);
    public static float SmoothDampAngle(float current, float target, ref float currentVelocity, float smoothTime, float maxSpeed, float deltaTime) { target = current + DeltaAngle(current, target); return SmoothDamp(current, target, ref currentVelocity, smoothTime, maxSpeed, deltaTime); }
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0.0f, length);
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0.0f;
    public static float DeltaAngle(float current, float target) { float delta = Repeat(target - current, 360.0F); if (delta > 180.0F) delta -= 360.0F; return delta; }
    // Classic 2D gradient (Perlin) noise over a fixed permutation, mapped to [0,1].
    static readonly int[] s_Perm = BuildPerm();
    static int[] BuildPerm() { var p = new int[256]; for (int i = 0; i < 256; i++) p[i] = i; var r = new System.Random(1234); for (int i = 255; i > 0; i--) { int j = r.Next(i + 1); (p[i], p[j]) = (p[j], p[i]); } var q = new int[512]; for (int i = 0; i < 512; i++) q[i] = p[i & 255]; return q; }
    static float Fade(float t) => t * t * t * (t * (t * 6 - 15) + 10);
    static float Grad(int h, float x, float y) { switch (h & 7) { case 0: return x + y; case 1: return -x + y; case 2: return x - y; case 3: return -x - y; case 4: return x; case 5: return -x; case 6: return y; default: return -y; } }
    /// <summary>
    /// The gradients come from a table shuffled by a seeded System.Random, not from Unity's own
    /// table, so the same x and y give different noise values than Unity does. The result is also
    /// clamped to [0,1]. Unity's own noise can land slightly below 0 or above 1.
    /// </summary>
    public static float PerlinNoise(float x, float y)
    {
        float fx = Floor(x), fy = Floor(y); int X = (int)((long)fx & 255), Y = (int)((long)fy & 255); x -= fx; y -= fy;
        float u = Fade(x), v = Fade(y); int[] p = s_Perm; int a = p[X] + Y, b = p[X + 1] + Y;
        float n = LerpUnclamped(LerpUnclamped(Grad(p[a], x, y), Grad(p[b], x - 1, y), u), LerpUnclamped(Grad(p[a + 1], x, y - 1), Grad(p[b + 1], x - 1, y - 1), u), v);
        return Clamp01(0.5f + n * 0.5f);
    }
}

public struct Vector2 : IEquatable<Vector2>
{
    public const float kEpsilon = 0.00001F;
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public float this[int index] { get => index == 0 ? x : index == 1 ? y : throw new IndexOutOfRangeException("Invalid Vector2 index!"); set { if (index == 0) x = value; else if (index == 1) y = value; else throw new IndexOutOfRangeException("Invalid Vector2 index!"); } }
    public void Set(float newX, float newY) { x = newX; y = newY; }
    public static Vector2 zero => new Vector2(0, 0);
    public static Vector2 one => new Vector2(1, 1);
    public static Vector2 up => new Vector2(0, 1);
    public static Vector2 down => new Vector2(0, -1);
    public static Vector2 left => new Vector2(-1, 0);
    public static Vector2 right => new Vector2(1, 0);
    public float magnitude => (float)Math.Sqrt(x * x + y * y);
    public float sqrMagnitude => x * x + y * y;
    public Vector2 normalized { get { var v = new Vector2(x, y); v.Normalize(); return v; } }
    public void Normalize() { float mag = magnitude; if (mag > kEpsilon) this = this / mag; else this = zero; }
    public static Vector2 Lerp(Vector2 a, Vector2 b, float t) { t = Mathf.Clamp01(t); return new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t); }
    public static Vector2 LerpUnclamped(Vector2 a, Vector2 b, float t) => new Vector2(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t);
    public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDistanceDelta) { float tx = target.x - current.x, ty = target.y - current.y, sq = tx * tx + ty * ty; if (sq == 0 || (maxDistanceDelta >= 0 && sq <= maxDistanceDelta * maxDistanceDelta)) return target; float d = (float)Math.Sqrt(sq); return new Vector2(current.x + tx / d * maxDistanceDelta, current.y + ty / d * maxDistanceDelta); }
    public static Vector2 Scale(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    public static float Dot(Vector2 lhs, Vector2 rhs) => lhs.x * rhs.x + lhs.y * rhs.y;
    public static float Angle(Vector2 from, Vector2 to) { float den = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude); if (den < 1e-15F) return 0F; float dot = Mathf.Clamp(Dot(from, to) / den, -1F, 1F); return (float)Math.Acos(dot) * Mathf.Rad2Deg; }
    public static float SignedAngle(Vector2 from, Vector2 to) => Angle(from, to) * Mathf.Sign(from.x * to.y - from.y * to.x);
    public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
    public static Vector2 ClampMagnitude(Vector2 vector, float maxLength) { float sq = vector.sqrMagnitude; if (sq > maxLength * maxLength) { float mag = (float)Math.Sqrt(sq); return new Vector2(vector.x / mag * maxLength, vector.y / mag * maxLength); } return vector; }
    public static Vector2 Min(Vector2 a, Vector2 b) => new Vector2(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y));
    public static Vector2 Max(Vector2 a, Vector2 b) => new Vector2(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y));
    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, Vector2 b) => new Vector2(a.x * b.x, a.y * b.y);
    public static Vector2 operator /(Vector2 a, Vector2 b) => new Vector2(a.x / b.x, a.y / b.y);
    public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static Vector2 operator *(float d, Vector2 a) => new Vector2(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    public static bool operator ==(Vector2 lhs, Vector2 rhs) { float dx = lhs.x - rhs.x, dy = lhs.y - rhs.y; return dx * dx + dy * dy < kEpsilon * kEpsilon; }
    public static bool operator !=(Vector2 lhs, Vector2 rhs) => !(lhs == rhs);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0);
    public static implicit operator Vector2(Vector4 v) => new Vector2(v.x, v.y);
    public override bool Equals(object other) => other is Vector2 v && Equals(v);
    public bool Equals(Vector2 other) => x == other.x && y == other.y;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
    public override string ToString() => ToString("F2");
    public string ToString(string format) => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x.ToString(format, CultureInfo.InvariantCulture), y.ToString(format, CultureInfo.InvariantCulture));
}

public struct Vector2Int : IEquatable<Vector2Int>
{
    public int x, y;
    public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    public static Vector2Int zero => new Vector2Int(0, 0);
    public static Vector2Int one => new Vector2Int(1, 1);
    public float magnitude => (float)Math.Sqrt(x * x + y * y);
    public int sqrMagnitude => x * x + y * y;
    public static Vector2Int operator +(Vector2Int a, Vector2Int b) => new Vector2Int(a.x + b.x, a.y + b.y);
    public static Vector2Int operator -(Vector2Int a, Vector2Int b) => new Vector2Int(a.x - b.x, a.y - b.y);
    public static Vector2Int operator *(Vector2Int a, int b) => new Vector2Int(a.x * b, a.y * b);
    public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
    public static implicit operator Vector2(Vector2Int v) => new Vector2(v.x, v.y);
    public override bool Equals(object other) => other is Vector2Int v && Equals(v);
    public bool Equals(Vector2Int other) => x == other.x && y == other.y;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0}, {1})", x, y);
}

public struct Vector3 : IEquatable<Vector3>
{
    public const float kEpsilon = 0.00001F;
    public const float kEpsilonNormalSqrt = 1e-15F;
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) { this.x = x; this.y = y; z = 0F; }
    public float this[int index] { get { switch (index) { case 0: return x; case 1: return y; case 2: return z; default: throw new IndexOutOfRangeException("Invalid Vector3 index!"); } } set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; default: throw new IndexOutOfRangeException("Invalid Vector3 index!"); } } }
    public void Set(float newX, float newY, float newZ) { x = newX; y = newY; z = newZ; }
    public static Vector3 zero => new Vector3(0F, 0F, 0F);
    public static Vector3 one => new Vector3(1F, 1F, 1F);
    public static Vector3 forward => new Vector3(0F, 0F, 1F);
    public static Vector3 back => new Vector3(0F, 0F, -1F);
    public static Vector3 up => new Vector3(0F, 1F, 0F);
    public static Vector3 down => new Vector3(0F, -1F, 0F);
    public static Vector3 left => new Vector3(-1F, 0F, 0F);
    public static Vector3 right => new Vector3(1F, 0F, 0F);
    public float magnitude => (float)Math.Sqrt(x * x + y * y + z * z);
    public float sqrMagnitude => x * x + y * y + z * z;
    public Vector3 normalized => Normalize(this);
    public void Normalize() { this = Normalize(this); }
    public void Scale(Vector3 scale) { x *= scale.x; y *= scale.y; z *= scale.z; }
    public static float Magnitude(Vector3 v) => (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
    public static float SqrMagnitude(Vector3 v) => v.x * v.x + v.y * v.y + v.z * v.z;
    public static Vector3 Normalize(Vector3 value) { float mag = Magnitude(value); return mag > kEpsilon ? value / mag : zero; }
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) { t = Mathf.Clamp01(t); return new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t); }
    public static Vector3 LerpUnclamped(Vector3 a, Vector3 b, float t) => new Vector3(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t);
    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
    {
        float tx = target.x - current.x, ty = target.y - current.y, tz = target.z - current.z, sq = tx * tx + ty * ty + tz * tz;
        if (sq == 0 || (maxDistanceDelta >= 0 && sq <= maxDistanceDelta * maxDistanceDelta)) return target;
        float d = (float)Math.Sqrt(sq); return new Vector3(current.x + tx / d * maxDistanceDelta, current.y + ty / d * maxDistanceDelta, current.z + tz / d * maxDistanceDelta);
    }
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed) => SmoothDamp(current, target, ref currentVelocity, smoothTime, maxSpeed, Time.deltaTime);
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime) => SmoothDamp(current, target, ref currentVelocity, smoothTime, Mathf.Infinity, Time.deltaTime);
    public static Vector3 SmoothDamp(Vector3 current, Vector3 target, ref Vector3 currentVelocity, float smoothTime, float maxSpeed, float deltaTime)
    {
        smoothTime = Mathf.Max(0.0001F, smoothTime);
        float omega = 2F / smoothTime, x = omega * deltaTime, exp = 1F / (1F + x + 0.48F * x * x + 0.235F * x * x * x);
        float cx = current.x - target.x, cy = current.y - target.y, cz = current.z - target.z; Vector3 originalTo = target;
        float maxChange = maxSpeed * smoothTime, maxChangeSq = maxChange * maxChange, sqrmag = cx * cx + cy * cy + cz * cz;
        if (sqrmag > maxChangeSq) { float mag = (float)Math.Sqrt(sqrmag); cx = cx / mag * maxChange; cy = cy / mag * maxChange; cz = cz / mag * maxChange; }
        target.x = current.x - cx; target.y = current.y - cy; target.z = current.z - cz;
        float tx = (currentVelocity.x + omega * cx) * deltaTime, ty = (currentVelocity.y + omega * cy) * deltaTime, tz = (currentVelocity.z + omega * cz) * deltaTime;
        currentVelocity.x = (currentVelocity.x - omega * tx) * exp; currentVelocity.y = (currentVelocity.y - omega * ty) * exp; currentVelocity.z = (currentVelocity.z - omega * tz) * exp;
        float ox = target.x + (cx + tx) * exp, oy = target.y + (cy + ty) * exp, oz = target.z + (cz + tz) * exp;
        float o1x = originalTo.x - current.x, o1y = originalTo.y - current.y, o1z = originalTo.z - current.z, o2x = ox - originalTo.x, o2y = oy - originalTo.y, o2z = oz - originalTo.z;
        if (o1x * o2x + o1y * o2y + o1z * o2z > 0) { ox = originalTo.x; oy = originalTo.y; oz = originalTo.z; currentVelocity.x = (ox - originalTo.x) / deltaTime; currentVelocity.y = (oy - originalTo.y) / deltaTime; currentVelocity.z = (oz - originalTo.z) / deltaTime; }
        return new Vector3(ox, oy, oz);
    }
    public static Vector3 Slerp(Vector3 a, Vector3 b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Vector3 SlerpUnclamped(Vector3 a, Vector3 b, float t)
    {
        float lm = a.magnitude, rm = b.magnitude;
        if (lm < kEpsilon || rm < kEpsilon) return LerpUnclamped(a, b, t);
        float mag = lm + (rm - lm) * t, dot = Dot(a, b) / (lm * rm);
        if (dot > 1F - kEpsilon) return LerpUnclamped(a, b, t);
        Vector3 an = a / lm, axis;
        if (dot < -1F + kEpsilon) { axis = Cross(an, Math.Abs(an.x) < 0.9f ? right : up).normalized; return Quaternion.AngleAxis(180F * t, axis) * an * mag; }
        axis = Cross(a, b).normalized; return Quaternion.AngleAxis((float)Math.Acos(dot) * t * Mathf.Rad2Deg, axis) * an * mag;
    }
    public static Vector3 Scale(Vector3 a, Vector3 b) => new Vector3(a.x * b.x, a.y * b.y, a.z * b.z);
    public static Vector3 Cross(Vector3 lhs, Vector3 rhs) => new Vector3(lhs.y * rhs.z - lhs.z * rhs.y, lhs.z * rhs.x - lhs.x * rhs.z, lhs.x * rhs.y - lhs.y * rhs.x);
    public static float Dot(Vector3 lhs, Vector3 rhs) => lhs.x * rhs.x + lhs.y * rhs.y + lhs.z * rhs.z;
    public static Vector3 Project(Vector3 vector, Vector3 onNormal) { float sq = Dot(onNormal, onNormal); if (sq < Mathf.Epsilon) return zero; float dot = Dot(vector, onNormal); return new Vector3(onNormal.x * dot / sq, onNormal.y * dot / sq, onNormal.z * dot / sq); }
    public static Vector3 ProjectOnPlane(Vector3 vector, Vector3 planeNormal) { float sq = Dot(planeNormal, planeNormal); if (sq < Mathf.Epsilon) return vector; float dot = Dot(vector, planeNormal); return new Vector3(vector.x - planeNormal.x * dot / sq, vector.y - planeNormal.y * dot / sq, vector.z - planeNormal.z * dot / sq); }
    public static float Angle(Vector3 from, Vector3 to) { float den = (float)Math.Sqrt(from.sqrMagnitude * to.sqrMagnitude); if (den < kEpsilonNormalSqrt) return 0F; float dot = Mathf.Clamp(Dot(from, to) / den, -1F, 1F); return (float)Math.Acos(dot) * Mathf.Rad2Deg; }
    public static float SignedAngle(Vector3 from, Vector3 to, Vector3 axis) { float a = Angle(from, to); float cx = from.y * to.z - from.z * to.y, cy = from.z * to.x - from.x * to.z, cz = from.x * to.y - from.y * to.x; return a * Mathf.Sign(axis.x * cx + axis.y * cy + axis.z * cz); }
    public static float Distance(Vector3 a, Vector3 b) { float dx = a.x - b.x, dy = a.y - b.y, dz = a.z - b.z; return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz); }
    public static Vector3 ClampMagnitude(Vector3 vector, float maxLength) { float sq = vector.sqrMagnitude; if (sq > maxLength * maxLength) { float mag = (float)Math.Sqrt(sq); return new Vector3(vector.x / mag * maxLength, vector.y / mag * maxLength, vector.z / mag * maxLength); } return vector; }
    public static Vector3 Min(Vector3 a, Vector3 b) => new Vector3(Mathf.Min(a.x, b.x), Mathf.Min(a.y, b.y), Mathf.Min(a.z, b.z));
    public static Vector3 Max(Vector3 a, Vector3 b) => new Vector3(Mathf.Max(a.x, b.x), Mathf.Max(a.y, b.y), Mathf.Max(a.z, b.z));
    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 lhs, Vector3 rhs) { float dx = lhs.x - rhs.x, dy = lhs.y - rhs.y, dz = lhs.z - rhs.z; return dx * dx + dy * dy + dz * dz < kEpsilon * kEpsilon; }
    public static bool operator !=(Vector3 lhs, Vector3 rhs) => !(lhs == rhs);
    public override bool Equals(object other) => other is Vector3 v && Equals(v);
    public bool Equals(Vector3 other) => x == other.x && y == other.y && z == other.z;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2);
    public override string ToString() => ToString("F2");
    public string ToString(string format) => string.Format(CultureInfo.InvariantCulture, "({0}, {1}, {2})", x.ToString(format, CultureInfo.InvariantCulture), y.ToString(format, CultureInfo.InvariantCulture), z.ToString(format, CultureInfo.InvariantCulture));
}

public struct Vector4 : IEquatable<Vector4>
{
    public const float kEpsilon = 0.00001F;
    public float x, y, z, w;
    public Vector4(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public Vector4(float x, float y, float z) { this.x = x; this.y = y; this.z = z; w = 0F; }
    public float this[int index] { get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new IndexOutOfRangeException("Invalid Vector4 index!"); } } set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new IndexOutOfRangeException("Invalid Vector4 index!"); } } }
    public static Vector4 zero => new Vector4(0, 0, 0, 0);
    public static Vector4 one => new Vector4(1, 1, 1, 1);
    public float magnitude => (float)Math.Sqrt(Dot(this, this));
    public float sqrMagnitude => Dot(this, this);
    public static float Dot(Vector4 a, Vector4 b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static Vector4 Lerp(Vector4 a, Vector4 b, float t) { t = Mathf.Clamp01(t); return new Vector4(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t); }
    public static Vector4 operator +(Vector4 a, Vector4 b) => new Vector4(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w);
    public static Vector4 operator -(Vector4 a, Vector4 b) => new Vector4(a.x - b.x, a.y - b.y, a.z - b.z, a.w - b.w);
    public static Vector4 operator -(Vector4 a) => new Vector4(-a.x, -a.y, -a.z, -a.w);
    public static Vector4 operator *(Vector4 a, float d) => new Vector4(a.x * d, a.y * d, a.z * d, a.w * d);
    public static Vector4 operator *(float d, Vector4 a) => new Vector4(a.x * d, a.y * d, a.z * d, a.w * d);
    public static Vector4 operator /(Vector4 a, float d) => new Vector4(a.x / d, a.y / d, a.z / d, a.w / d);
    public static bool operator ==(Vector4 lhs, Vector4 rhs) => (lhs - rhs).sqrMagnitude < kEpsilon * kEpsilon;
    public static bool operator !=(Vector4 lhs, Vector4 rhs) => !(lhs == rhs);
    public static implicit operator Vector4(Vector3 v) => new Vector4(v.x, v.y, v.z, 0F);
    public static implicit operator Vector3(Vector4 v) => new Vector3(v.x, v.y, v.z);
    public static implicit operator Vector4(Vector2 v) => new Vector4(v.x, v.y, 0F, 0F);
    public override bool Equals(object other) => other is Vector4 v && Equals(v);
    public bool Equals(Vector4 o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2}, {3:F2})", x, y, z, w);
}

public struct Quaternion : IEquatable<Quaternion>
{
    public const float kEpsilon = 0.000001F;
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public float this[int index] { get { switch (index) { case 0: return x; case 1: return y; case 2: return z; case 3: return w; default: throw new IndexOutOfRangeException("Invalid Quaternion index!"); } } set { switch (index) { case 0: x = value; break; case 1: y = value; break; case 2: z = value; break; case 3: w = value; break; default: throw new IndexOutOfRangeException("Invalid Quaternion index!"); } } }
    public void Set(float newX, float newY, float newZ, float newW) { x = newX; y = newY; z = newZ; w = newW; }
    public static Quaternion identity => new Quaternion(0F, 0F, 0F, 1F);
    public static Quaternion operator *(Quaternion lhs, Quaternion rhs) => new Quaternion(
        lhs.w * rhs.x + lhs.x * rhs.w + lhs.y * rhs.z - lhs.z * rhs.y,
        lhs.w * rhs.y + lhs.y * rhs.w + lhs.z * rhs.x - lhs.x * rhs.z,
        lhs.w * rhs.z + lhs.z * rhs.w + lhs.x * rhs.y - lhs.y * rhs.x,
        lhs.w * rhs.w - lhs.x * rhs.x - lhs.y * rhs.y - lhs.z * rhs.z);
    public static Vector3 operator *(Quaternion rotation, Vector3 point)
    {
        float x = rotation.x * 2F, y = rotation.y * 2F, z = rotation.z * 2F;
        float xx = rotation.x * x, yy = rotation.y * y, zz = rotation.z * z, xy = rotation.x * y, xz = rotation.x * z, yz = rotation.y * z;
        float wx = rotation.w * x, wy = rotation.w * y, wz = rotation.w * z;
        return new Vector3((1F - (yy + zz)) * point.x + (xy - wz) * point.y + (xz + wy) * point.z,
            (xy + wz) * point.x + (1F - (xx + zz)) * point.y + (yz - wx) * point.z,
            (xz - wy) * point.x + (yz + wx) * point.y + (1F - (xx + yy)) * point.z);
    }
    static bool IsEqualUsingDot(float dot) => dot > 1.0f - kEpsilon;
    public static bool operator ==(Quaternion lhs, Quaternion rhs) => IsEqualUsingDot(Dot(lhs, rhs));
    public static bool operator !=(Quaternion lhs, Quaternion rhs) => !(lhs == rhs);
    public static float Dot(Quaternion a, Quaternion b) => a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w;
    public static float Angle(Quaternion a, Quaternion b) { float dot = Mathf.Min(Math.Abs(Dot(a, b)), 1.0F); return IsEqualUsingDot(dot) ? 0.0f : (float)Math.Acos(dot) * 2.0F * Mathf.Rad2Deg; }
    public static Quaternion Inverse(Quaternion q) { float n = Dot(q, q); if (n < Mathf.Epsilon) return identity; return new Quaternion(-q.x / n, -q.y / n, -q.z / n, q.w / n); }
    public static Quaternion Normalize(Quaternion q) { float mag = (float)Math.Sqrt(Dot(q, q)); if (mag < Mathf.Epsilon) return identity; return new Quaternion(q.x / mag, q.y / mag, q.z / mag, q.w / mag); }
    public void Normalize() { this = Normalize(this); }
    public Quaternion normalized => Normalize(this);
    public static Quaternion Euler(float x, float y, float z)
    {
        double hx = x * Mathf.Deg2Rad * 0.5, hy = y * Mathf.Deg2Rad * 0.5, hz = z * Mathf.Deg2Rad * 0.5;
        double cx = Math.Cos(hx), sx = Math.Sin(hx), cy = Math.Cos(hy), sy = Math.Sin(hy), cz = Math.Cos(hz), sz = Math.Sin(hz);
        return new Quaternion((float)(sx * cy * cz + cx * sy * sz), (float)(cx * sy * cz - sx * cy * sz), (float)(cx * cy * sz - sx * sy * cz), (float)(cx * cy * cz + sx * sy * sz));
    }
    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);
    static float Wrap360(float a) { a %= 360F; if (a < 0F) a += 360F; if (a >= 360F) a -= 360F; return a; }
    public Vector3 eulerAngles
    {
        get
        {
            Quaternion q = Normalize(this);
            float sinX = 2F * (q.w * q.x - q.y * q.z), ex, ey, ez;
            if (sinX > 0.999999f || sinX < -0.999999f) { ex = Math.Sign(sinX) * 90F; ey = (float)Math.Atan2(-2F * (q.x * q.z - q.w * q.y), 1F - 2F * (q.y * q.y + q.z * q.z)) * Mathf.Rad2Deg; ez = 0F; }
            else { ex = (float)Math.Asin(sinX) * Mathf.Rad2Deg; ey = (float)Math.Atan2(2F * (q.x * q.z + q.w * q.y), 1F - 2F * (q.x * q.x + q.y * q.y)) * Mathf.Rad2Deg; ez = (float)Math.Atan2(2F * (q.x * q.y + q.w * q.z), 1F - 2F * (q.x * q.x + q.z * q.z)) * Mathf.Rad2Deg; }
            return new Vector3(Wrap360(ex), Wrap360(ey), Wrap360(ez));
        }
        set { this = Euler(value); }
    }
    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        float mag = axis.magnitude; if (mag < Vector3.kEpsilon) return identity;
        double half = angle * Mathf.Deg2Rad * 0.5; float s = (float)Math.Sin(half) / mag;
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, (float)Math.Cos(half));
    }
    internal static Quaternion FromMatrix(float m00, float m01, float m02, float m10, float m11, float m12, float m20, float m21, float m22)
    {
        float trace = m00 + m11 + m22; Quaternion q;
        if (trace > 0F) { float s = (float)Math.Sqrt(trace + 1F) * 2F; q = new Quaternion((m21 - m12) / s, (m02 - m20) / s, (m10 - m01) / s, 0.25F * s); }
        else if (m00 > m11 && m00 > m22) { float s = (float)Math.Sqrt(1F + m00 - m11 - m22) * 2F; q = new Quaternion(0.25F * s, (m01 + m10) / s, (m02 + m20) / s, (m21 - m12) / s); }
        else if (m11 > m22) { float s = (float)Math.Sqrt(1F + m11 - m00 - m22) * 2F; q = new Quaternion((m01 + m10) / s, 0.25F * s, (m12 + m21) / s, (m02 - m20) / s); }
        else { float s = (float)Math.Sqrt(1F + m22 - m00 - m11) * 2F; q = new Quaternion((m02 + m20) / s, (m12 + m21) / s, 0.25F * s, (m10 - m01) / s); }
        return Normalize(q);
    }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion LookRotation(Vector3 forward, Vector3 upwards)
    {
        if (forward.sqrMagnitude < Vector3.kEpsilon * Vector3.kEpsilon) { Debug.Log("Look rotation viewing vector is zero"); return identity; }
        Vector3 f = forward.normalized, r = Vector3.Cross(upwards, f);
        if (r.sqrMagnitude < 1e-12f) return FromToRotation(Vector3.forward, f);
        r = r.normalized; Vector3 u = Vector3.Cross(f, r);
        return FromMatrix(r.x, u.x, f.x, r.y, u.y, f.y, r.z, u.z, f.z);
    }
    public static Quaternion FromToRotation(Vector3 fromDirection, Vector3 toDirection)
    {
        Vector3 a = fromDirection.normalized, b = toDirection.normalized; if (a == Vector3.zero || b == Vector3.zero) return identity;
        float dot = Mathf.Clamp(Vector3.Dot(a, b), -1F, 1F);
        if (dot > 1F - 1e-6f) return identity;
        if (dot < -1F + 1e-6f) { Vector3 axis = Vector3.Cross(a, Math.Abs(a.x) < 0.9f ? Vector3.right : Vector3.up).normalized; return new Quaternion(axis.x, axis.y, axis.z, 0F); }
        return AngleAxis((float)Math.Acos(dot) * Mathf.Rad2Deg, Vector3.Cross(a, b));
    }
    public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => SlerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Quaternion SlerpUnclamped(Quaternion a, Quaternion b, float t)
    {
        float dot = Dot(a, b); if (dot < 0F) { b = new Quaternion(-b.x, -b.y, -b.z, -b.w); dot = -dot; }
        if (dot > 0.9995f) return LerpUnclamped(a, b, t);
        double theta = Math.Acos(Math.Min(dot, 1F)), sin = Math.Sin(theta); float wa = (float)(Math.Sin((1 - t) * theta) / sin), wb = (float)(Math.Sin(t * theta) / sin);
        return Normalize(new Quaternion(a.x * wa + b.x * wb, a.y * wa + b.y * wb, a.z * wa + b.z * wb, a.w * wa + b.w * wb));
    }
    public static Quaternion Lerp(Quaternion a, Quaternion b, float t) => LerpUnclamped(a, b, Mathf.Clamp01(t));
    public static Quaternion LerpUnclamped(Quaternion a, Quaternion b, float t)
    {
        if (Dot(a, b) < 0F) b = new Quaternion(-b.x, -b.y, -b.z, -b.w);
        return Normalize(new Quaternion(a.x + (b.x - a.x) * t, a.y + (b.y - a.y) * t, a.z + (b.z - a.z) * t, a.w + (b.w - a.w) * t));
    }
    public static Quaternion RotateTowards(Quaternion from, Quaternion to, float maxDegreesDelta) { float angle = Angle(from, to); if (angle == 0.0f) return to; return SlerpUnclamped(from, to, Mathf.Min(1.0f, maxDegreesDelta / angle)); }
    public override bool Equals(object other) => other is Quaternion q && Equals(q);
    public bool Equals(Quaternion o) => x == o.x && y == o.y && z == o.z && w == o.w;
    public override int GetHashCode() => x.GetHashCode() ^ (y.GetHashCode() << 2) ^ (z.GetHashCode() >> 2) ^ (w.GetHashCode() >> 1);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
}

public struct Matrix4x4 : IEquatable<Matrix4x4>
{
    public float m00, m10, m20, m30, m01, m11, m21, m31, m02, m12, m22, m32, m03, m13, m23, m33;
    public Matrix4x4(Vector4 column0, Vector4 column1, Vector4 column2, Vector4 column3)
    {
        m00 = column0.x; m01 = column1.x; m02 = column2.x; m03 = column3.x; m10 = column0.y; m11 = column1.y; m12 = column2.y; m13 = column3.y;
        m20 = column0.z; m21 = column1.z; m22 = column2.z; m23 = column3.z; m30 = column0.w; m31 = column1.w; m32 = column2.w; m33 = column3.w;
    }
    public float this[int row, int column] { get => this[row + column * 4]; set => this[row + column * 4] = value; }
    public float this[int index]
    {
        get { switch (index) { case 0: return m00; case 1: return m10; case 2: return m20; case 3: return m30; case 4: return m01; case 5: return m11; case 6: return m21; case 7: return m31; case 8: return m02; case 9: return m12; case 10: return m22; case 11: return m32; case 12: return m03; case 13: return m13; case 14: return m23; case 15: return m33; default: throw new IndexOutOfRangeException("Invalid matrix index!"); } }
        set { switch (index) { case 0: m00 = value; break; case 1: m10 = value; break; case 2: m20 = value; break; case 3: m30 = value; break; case 4: m01 = value; break; case 5: m11 = value; break; case 6: m21 = value; break; case 7: m31 = value; break; case 8: m02 = value; break; case 9: m12 = value; break; case 10: m22 = value; break; case 11: m32 = value; break; case 12: m03 = value; break; case 13: m13 = value; break; case 14: m23 = value; break; case 15: m33 = value; break; default: throw new IndexOutOfRangeException("Invalid matrix index!"); } }
    }
    public static Matrix4x4 zero => new Matrix4x4();
    public static Matrix4x4 identity => new Matrix4x4 { m00 = 1F, m11 = 1F, m22 = 1F, m33 = 1F };
    public Vector4 GetColumn(int index) => new Vector4(this[0, index], this[1, index], this[2, index], this[3, index]);
    public Vector3 GetPosition() => new Vector3(m03, m13, m23);
    public static Matrix4x4 operator *(Matrix4x4 lhs, Matrix4x4 rhs)
    {
        var r = new Matrix4x4();
        for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = lhs[i, 0] * rhs[0, j] + lhs[i, 1] * rhs[1, j] + lhs[i, 2] * rhs[2, j] + lhs[i, 3] * rhs[3, j];
        return r;
    }
    public static Vector4 operator *(Matrix4x4 lhs, Vector4 v) => new Vector4(
        lhs.m00 * v.x + lhs.m01 * v.y + lhs.m02 * v.z + lhs.m03 * v.w, lhs.m10 * v.x + lhs.m11 * v.y + lhs.m12 * v.z + lhs.m13 * v.w,
        lhs.m20 * v.x + lhs.m21 * v.y + lhs.m22 * v.z + lhs.m23 * v.w, lhs.m30 * v.x + lhs.m31 * v.y + lhs.m32 * v.z + lhs.m33 * v.w);
    public static bool operator ==(Matrix4x4 lhs, Matrix4x4 rhs) => lhs.GetColumn(0) == rhs.GetColumn(0) && lhs.GetColumn(1) == rhs.GetColumn(1) && lhs.GetColumn(2) == rhs.GetColumn(2) && lhs.GetColumn(3) == rhs.GetColumn(3);
    public static bool operator !=(Matrix4x4 lhs, Matrix4x4 rhs) => !(lhs == rhs);
    public Vector3 MultiplyPoint3x4(Vector3 p) => new Vector3(m00 * p.x + m01 * p.y + m02 * p.z + m03, m10 * p.x + m11 * p.y + m12 * p.z + m13, m20 * p.x + m21 * p.y + m22 * p.z + m23);
    public Vector3 MultiplyVector(Vector3 v) => new Vector3(m00 * v.x + m01 * v.y + m02 * v.z, m10 * v.x + m11 * v.y + m12 * v.z, m20 * v.x + m21 * v.y + m22 * v.z);
    public static Matrix4x4 Scale(Vector3 v) => new Matrix4x4 { m00 = v.x, m11 = v.y, m22 = v.z, m33 = 1F };
    public static Matrix4x4 Translate(Vector3 v) => new Matrix4x4 { m00 = 1F, m11 = 1F, m22 = 1F, m33 = 1F, m03 = v.x, m13 = v.y, m23 = v.z };
    public static Matrix4x4 Rotate(Quaternion q) => TRS(Vector3.zero, q, Vector3.one);
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s)
    {
        float x = q.x * 2F, y = q.y * 2F, z = q.z * 2F, xx = q.x * x, yy = q.y * y, zz = q.z * z, xy = q.x * y, xz = q.x * z, yz = q.y * z, wx = q.w * x, wy = q.w * y, wz = q.w * z;
        return new Matrix4x4 {
            m00 = (1F - (yy + zz)) * s.x, m10 = (xy + wz) * s.x, m20 = (xz - wy) * s.x,
            m01 = (xy - wz) * s.y, m11 = (1F - (xx + zz)) * s.y, m21 = (yz + wx) * s.y,
            m02 = (xz + wy) * s.z, m12 = (yz - wx) * s.z, m22 = (1F - (xx + yy)) * s.z,
            m03 = pos.x, m13 = pos.y, m23 = pos.z, m33 = 1F };
    }
    public Matrix4x4 transpose { get { var r = new Matrix4x4(); for (int i = 0; i < 4; i++) for (int j = 0; j < 4; j++) r[i, j] = this[j, i]; return r; } }
    public Matrix4x4 inverse => Inverse(this);
    public static Matrix4x4 Inverse(Matrix4x4 m) => Invert(m, out _);
    static Matrix4x4 Invert(Matrix4x4 m, out float det)
    {
        double a00 = m.m00, a01 = m.m01, a02 = m.m02, a03 = m.m03, a10 = m.m10, a11 = m.m11, a12 = m.m12, a13 = m.m13;
        double a20 = m.m20, a21 = m.m21, a22 = m.m22, a23 = m.m23, a30 = m.m30, a31 = m.m31, a32 = m.m32, a33 = m.m33;
        double b00 = a00 * a11 - a01 * a10, b01 = a00 * a12 - a02 * a10, b02 = a00 * a13 - a03 * a10, b03 = a01 * a12 - a02 * a11, b04 = a01 * a13 - a03 * a11, b05 = a02 * a13 - a03 * a12;
        double b06 = a20 * a31 - a21 * a30, b07 = a20 * a32 - a22 * a30, b08 = a20 * a33 - a23 * a30, b09 = a21 * a32 - a22 * a31, b10 = a21 * a33 - a23 * a31, b11 = a22 * a33 - a23 * a32;
        double d = b00 * b11 - b01 * b10 + b02 * b09 + b03 * b08 - b04 * b07 + b05 * b06; det = (float)d;
        if (d == 0) return zero;
        double id = 1.0 / d; var r = new Matrix4x4();
        r.m00 = (float)((a11 * b11 - a12 * b10 + a13 * b09) * id); r.m01 = (float)((-a01 * b11 + a02 * b10 - a03 * b09) * id); r.m02 = (float)((a31 * b05 - a32 * b04 + a33 * b03) * id); r.m03 = (float)((-a21 * b05 + a22 * b04 - a23 * b03) * id);
        r.m10 = (float)((-a10 * b11 + a12 * b08 - a13 * b07) * id); r.m11 = (float)((a00 * b11 - a02 * b08 + a03 * b07) * id); r.m12 = (float)((-a30 * b05 + a32 * b02 - a33 * b01) * id); r.m13 = (float)((a20 * b05 - a22 * b02 + a23 * b01) * id);
        r.m20 = (float)((a10 * b10 - a11 * b08 + a13 * b06) * id); r.m21 = (float)((-a00 * b10 + a01 * b08 - a03 * b06) * id); r.m22 = (float)((a30 * b04 - a31 * b02 + a33 * b00) * id); r.m23 = (float)((-a20 * b04 + a21 * b02 - a23 * b00) * id);
        r.m30 = (float)((-a10 * b09 + a11 * b07 - a12 * b06) * id); r.m31 = (float)((a00 * b09 - a01 * b07 + a02 * b06) * id); r.m32 = (float)((-a30 * b03 + a31 * b01 - a32 * b00) * id); r.m33 = (float)((a20 * b03 - a21 * b01 + a22 * b00) * id);
        return r;
    }
    public Vector3 lossyScale => new Vector3(new Vector3(m00, m10, m20).magnitude, new Vector3(m01, m11, m21).magnitude, new Vector3(m02, m12, m22).magnitude);
    public Quaternion rotation
    {
        get
        {
            Vector3 c0 = new Vector3(m00, m10, m20).normalized, c1 = new Vector3(m01, m11, m21).normalized, c2 = new Vector3(m02, m12, m22).normalized;
            return Quaternion.FromMatrix(c0.x, c1.x, c2.x, c0.y, c1.y, c2.y, c0.z, c1.z, c2.z);
        }
    }
    public override bool Equals(object other) => other is Matrix4x4 m && Equals(m);
    public bool Equals(Matrix4x4 o) => GetColumn(0).Equals(o.GetColumn(0)) && GetColumn(1).Equals(o.GetColumn(1)) && GetColumn(2).Equals(o.GetColumn(2)) && GetColumn(3).Equals(o.GetColumn(3));
    public override int GetHashCode() => GetColumn(0).GetHashCode() ^ (GetColumn(1).GetHashCode() << 2) ^ (GetColumn(2).GetHashCode() >> 2) ^ (GetColumn(3).GetHashCode() >> 1);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "{0:F5}\t{1:F5}\t{2:F5}\t{3:F5}\n{4:F5}\t{5:F5}\t{6:F5}\t{7:F5}\n{8:F5}\t{9:F5}\t{10:F5}\t{11:F5}\n{12:F5}\t{13:F5}\t{14:F5}\t{15:F5}\n",
        m00, m01, m02, m03, m10, m11, m12, m13, m20, m21, m22, m23, m30, m31, m32, m33);
}

public struct Color : IEquatable<Color>
{
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1F; }
    public static Color red => new Color(1F, 0F, 0F, 1F);
    public static Color green => new Color(0F, 1F, 0F, 1F);
    public static Color blue => new Color(0F, 0F, 1F, 1F);
    public static Color white => new Color(1F, 1F, 1F, 1F);
    public static Color black => new Color(0F, 0F, 0F, 1F);
    public static Color yellow => new Color(1F, 235F / 255F, 4F / 255F, 1F);
    public static Color gray => new Color(.5F, .5F, .5F, 1F);
    public static Color grey => new Color(.5F, .5F, .5F, 1F);
    public static Color clear => new Color(0F, 0F, 0F, 0F);
    public float this[int index] { get { switch (index) { case 0: return r; case 1: return g; case 2: return b; case 3: return a; default: throw new IndexOutOfRangeException("Invalid Color index(" + index + ")!"); } } set { switch (index) { case 0: r = value; break; case 1: g = value; break; case 2: b = value; break; case 3: a = value; break; default: throw new IndexOutOfRangeException("Invalid Color index(" + index + ")!"); } } }
    public float grayscale => 0.299F * r + 0.587F * g + 0.114F * b;
    public float maxColorComponent => Mathf.Max(Mathf.Max(r, g), b);
    public static Color Lerp(Color a, Color b, float t) { t = Mathf.Clamp01(t); return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t); }
    public static Color LerpUnclamped(Color a, Color b, float t) => new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    public static Color HSVToRGB(float H, float S, float V) => HSVToRGB(H, S, V, true);
    public static Color HSVToRGB(float H, float S, float V, bool hdr)
    {
        if (S == 0F) return new Color(V, V, V, 1F);
        float h = (H - (float)Math.Floor(H)) * 6F; int i = (int)Math.Floor(h); float f = h - i, p = V * (1F - S), q = V * (1F - S * f), t = V * (1F - S * (1F - f));
        Color c; switch (i) { case 0: c = new Color(V, t, p); break; case 1: c = new Color(q, V, p); break; case 2: c = new Color(p, V, t); break; case 3: c = new Color(p, q, V); break; case 4: c = new Color(t, p, V); break; default: c = new Color(V, p, q); break; }
        if (!hdr) { c.r = Mathf.Clamp01(c.r); c.g = Mathf.Clamp01(c.g); c.b = Mathf.Clamp01(c.b); }
        return c;
    }
    public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
    public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
    public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
    public static Color operator *(Color a, float b) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
    public static Color operator *(float b, Color a) => new Color(a.r * b, a.g * b, a.b * b, a.a * b);
    public static Color operator /(Color a, float b) => new Color(a.r / b, a.g / b, a.b / b, a.a / b);
    public static bool operator ==(Color lhs, Color rhs) => (Vector4)lhs == (Vector4)rhs;
    public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);
    public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);
    public override bool Equals(object other) => other is Color c && Equals(c);
    public bool Equals(Color o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override int GetHashCode() => ((Vector4)this).GetHashCode();
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public struct Color32 : IEquatable<Color32>
{
    public byte r, g, b, a;
    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public static implicit operator Color32(Color c) => new Color32((byte)Math.Round(Mathf.Clamp01(c.r) * 255f), (byte)Math.Round(Mathf.Clamp01(c.g) * 255f), (byte)Math.Round(Mathf.Clamp01(c.b) * 255f), (byte)Math.Round(Mathf.Clamp01(c.a) * 255f));
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
    public static Color32 Lerp(Color32 a, Color32 b, float t) { t = Mathf.Clamp01(t); return new Color32((byte)(a.r + (b.r - a.r) * t), (byte)(a.g + (b.g - a.g) * t), (byte)(a.b + (b.b - a.b) * t), (byte)(a.a + (b.a - a.a) * t)); }
    public override bool Equals(object other) => other is Color32 c && Equals(c);
    public bool Equals(Color32 o) => r == o.r && g == o.g && b == o.b && a == o.a;
    public override int GetHashCode() => r | (g << 8) | (b << 16) | (a << 24);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0}, {1}, {2}, {3})", r, g, b, a);
}

public struct Bounds : IEquatable<Bounds>
{
    Vector3 m_Center, m_Extents;
    public Bounds(Vector3 center, Vector3 size) { m_Center = center; m_Extents = size * 0.5F; }
    public Vector3 center { get => m_Center; set => m_Center = value; }
    public Vector3 size { get => m_Extents * 2.0F; set => m_Extents = value * 0.5F; }
    public Vector3 extents { get => m_Extents; set => m_Extents = value; }
    public Vector3 min { get => center - extents; set => SetMinMax(value, max); }
    public Vector3 max { get => center + extents; set => SetMinMax(min, value); }
    public void SetMinMax(Vector3 min, Vector3 max) { extents = (max - min) * 0.5F; center = min + extents; }
    public void Encapsulate(Vector3 point) => SetMinMax(Vector3.Min(min, point), Vector3.Max(max, point));
    public void Encapsulate(Bounds bounds) { Encapsulate(bounds.center - bounds.extents); Encapsulate(bounds.center + bounds.extents); }
    public void Expand(float amount) { amount *= .5f; extents += new Vector3(amount, amount, amount); }
    public void Expand(Vector3 amount) { extents += amount * .5f; }
    public bool Intersects(Bounds b) => min.x <= b.max.x && max.x >= b.min.x && min.y <= b.max.y && max.y >= b.min.y && min.z <= b.max.z && max.z >= b.min.z;
    public bool Contains(Vector3 p) { Vector3 lo = min, hi = max; return p.x >= lo.x && p.x <= hi.x && p.y >= lo.y && p.y <= hi.y && p.z >= lo.z && p.z <= hi.z; }
    public Vector3 ClosestPoint(Vector3 p) { Vector3 lo = min, hi = max; return new Vector3(Mathf.Clamp(p.x, lo.x, hi.x), Mathf.Clamp(p.y, lo.y, hi.y), Mathf.Clamp(p.z, lo.z, hi.z)); }
    public static bool operator ==(Bounds lhs, Bounds rhs) => lhs.center == rhs.center && lhs.extents == rhs.extents;
    public static bool operator !=(Bounds lhs, Bounds rhs) => !(lhs == rhs);
    public override bool Equals(object other) => other is Bounds b && Equals(b);
    public bool Equals(Bounds o) => m_Center.Equals(o.m_Center) && m_Extents.Equals(o.m_Extents);
    public override int GetHashCode() => m_Center.GetHashCode() ^ (m_Extents.GetHashCode() << 2);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "Center: {0}, Extents: {1}", m_Center, m_Extents);
}

public struct Rect : IEquatable<Rect>
{
    float m_XMin, m_YMin, m_Width, m_Height;
    public Rect(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
    public Rect(Vector2 position, Vector2 size) { m_XMin = position.x; m_YMin = position.y; m_Width = size.x; m_Height = size.y; }
    public static Rect zero => new Rect(0, 0, 0, 0);
    public float x { get => m_XMin; set => m_XMin = value; }
    public float y { get => m_YMin; set => m_YMin = value; }
    public float width { get => m_Width; set => m_Width = value; }
    public float height { get => m_Height; set => m_Height = value; }
    public Vector2 position { get => new Vector2(m_XMin, m_YMin); set { m_XMin = value.x; m_YMin = value.y; } }
    public Vector2 size { get => new Vector2(m_Width, m_Height); set { m_Width = value.x; m_Height = value.y; } }
    public Vector2 center { get => new Vector2(x + m_Width / 2f, y + m_Height / 2f); set { m_XMin = value.x - m_Width / 2f; m_YMin = value.y - m_Height / 2f; } }
    public Vector2 min { get => new Vector2(xMin, yMin); set { xMin = value.x; yMin = value.y; } }
    public Vector2 max { get => new Vector2(xMax, yMax); set { xMax = value.x; yMax = value.y; } }
    public float xMin { get => m_XMin; set { float oldxmax = xMax; m_XMin = value; m_Width = oldxmax - m_XMin; } }
    public float yMin { get => m_YMin; set { float oldymax = yMax; m_YMin = value; m_Height = oldymax - m_YMin; } }
    public float xMax { get => m_Width + m_XMin; set => m_Width = value - m_XMin; }
    public float yMax { get => m_Height + m_YMin; set => m_Height = value - m_YMin; }
    public void Set(float x, float y, float width, float height) { m_XMin = x; m_YMin = y; m_Width = width; m_Height = height; }
    public bool Contains(Vector2 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    public bool Contains(Vector3 point) => point.x >= xMin && point.x < xMax && point.y >= yMin && point.y < yMax;
    public bool Overlaps(Rect other) => other.xMax > xMin && other.xMin < xMax && other.yMax > yMin && other.yMin < yMax;
    public static bool operator ==(Rect lhs, Rect rhs) => lhs.x == rhs.x && lhs.y == rhs.y && lhs.width == rhs.width && lhs.height == rhs.height;
    public static bool operator !=(Rect lhs, Rect rhs) => !(lhs == rhs);
    public override bool Equals(object other) => other is Rect r && Equals(r);
    public bool Equals(Rect o) => x.Equals(o.x) && y.Equals(o.y) && width.Equals(o.width) && height.Equals(o.height);
    public override int GetHashCode() => x.GetHashCode() ^ (width.GetHashCode() << 2) ^ (y.GetHashCode() >> 2) ^ (height.GetHashCode() >> 1);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
}

public struct BoneWeight : IEquatable<BoneWeight>
{
    public float weight0 { get; set; }
    public float weight1 { get; set; }
    public float weight2 { get; set; }
    public float weight3 { get; set; }
    public int boneIndex0 { get; set; }
    public int boneIndex1 { get; set; }
    public int boneIndex2 { get; set; }
    public int boneIndex3 { get; set; }
    public override bool Equals(object other) => other is BoneWeight b && Equals(b);
    public bool Equals(BoneWeight o) => boneIndex0 == o.boneIndex0 && boneIndex1 == o.boneIndex1 && boneIndex2 == o.boneIndex2 && boneIndex3 == o.boneIndex3 && weight0 == o.weight0 && weight1 == o.weight1 && weight2 == o.weight2 && weight3 == o.weight3;
    public override int GetHashCode() => boneIndex0.GetHashCode() ^ (boneIndex1.GetHashCode() << 2) ^ (boneIndex2.GetHashCode() >> 2) ^ (boneIndex3.GetHashCode() >> 1) ^ (weight0.GetHashCode() << 5) ^ (weight1.GetHashCode() << 4) ^ (weight2.GetHashCode() >> 4) ^ (weight3.GetHashCode() >> 3);
    public static bool operator ==(BoneWeight lhs, BoneWeight rhs) => lhs.Equals(rhs);
    public static bool operator !=(BoneWeight lhs, BoneWeight rhs) => !lhs.Equals(rhs);
}
}
