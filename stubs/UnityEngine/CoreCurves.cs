// Stand-in for UnityEngine's AnimationCurve/Keyframe (Hermite evaluation) and Gradient (colour and alpha keys).
using System;
namespace UnityEngine
{
[Serializable]
public struct Keyframe
{
    public float time { get; set; }
    public float value { get; set; }
    public float inTangent { get; set; }
    public float outTangent { get; set; }
    public Keyframe(float time, float value) { this.time = time; this.value = value; inTangent = 0; outTangent = 0; }
    public Keyframe(float time, float value, float inTangent, float outTangent) { this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent; }
}
[Serializable]
public class AnimationCurve
{
    Keyframe[] m_Keys;
    public AnimationCurve() { m_Keys = new Keyframe[0]; }
    public AnimationCurve(params Keyframe[] keys) { m_Keys = keys == null ? new Keyframe[0] : (Keyframe[])keys.Clone(); Array.Sort(m_Keys, (a, b) => a.time.CompareTo(b.time)); }
    public Keyframe[] keys { get => (Keyframe[])m_Keys.Clone(); set => m_Keys = value == null ? new Keyframe[0] : ((Keyframe[])value.Clone()); }
    public int length => m_Keys.Length;
    public Keyframe this[int index] => m_Keys[index];
    /// <summary>
    /// Outside the first and last key the value is clamped, as under Unity's default ClampForever
    /// wrap mode; this stub has no preWrapMode, postWrapMode or weighted tangents, so Unity's other
    /// wrap modes and weighted keys are not reproduced.
    /// </summary>
    public float Evaluate(float time)
    {
        int n = m_Keys.Length; if (n == 0) return 0f;
        if (n == 1 || time <= m_Keys[0].time) return m_Keys[0].value;
        if (time >= m_Keys[n - 1].time) return m_Keys[n - 1].value;
        int i = 0; while (time > m_Keys[i + 1].time) i++;
        Keyframe k0 = m_Keys[i], k1 = m_Keys[i + 1]; float dt = k1.time - k0.time;
        if (dt <= 0f) return k1.value;
        if (float.IsInfinity(k0.outTangent) || float.IsInfinity(k1.inTangent)) return k0.value;
        float t = (time - k0.time) / dt, t2 = t * t, t3 = t2 * t, m0 = k0.outTangent * dt, m1 = k1.inTangent * dt;
        return (2 * t3 - 3 * t2 + 1) * k0.value + (t3 - 2 * t2 + t) * m0 + (t3 - t2) * m1 + (-2 * t3 + 3 * t2) * k1.value;
    }
    public static AnimationCurve Constant(float timeStart, float timeEnd, float value) => Linear(timeStart, value, timeEnd, value);
    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
        float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
    }
    public static AnimationCurve EaseInOut(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, 0f), new Keyframe(timeEnd, valueEnd, 0f, 0f));
    }
}
public enum GradientMode { Blend, Fixed }
[Serializable] public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
[Serializable] public struct GradientAlphaKey { public float alpha; public float time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }
[Serializable]
public class Gradient
{
    GradientColorKey[] m_Color = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    GradientAlphaKey[] m_Alpha = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };
    public GradientMode mode { get; set; }
    public GradientColorKey[] colorKeys { get => (GradientColorKey[])m_Color.Clone(); set => m_Color = Sorted(value, k => k.time); }
    public GradientAlphaKey[] alphaKeys { get => (GradientAlphaKey[])m_Alpha.Clone(); set => m_Alpha = Sorted(value, k => k.time); }
    static T[] Sorted<T>(T[] keys, Func<T, float> time) { var k = keys == null ? new T[0] : (T[])keys.Clone(); Array.Sort(k, (a, b) => time(a).CompareTo(time(b))); return k; }
    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { this.colorKeys = colorKeys; this.alphaKeys = alphaKeys; }
    float Sample(int n, Func<int, float> time, Func<int, float> value, float t)
    {
        if (n == 0) return 1f; if (t <= time(0)) return value(0); if (t >= time(n - 1)) return value(n - 1);
        int i = 0; while (t > time(i + 1)) i++;
        if (mode == GradientMode.Fixed) return value(i + 1);
        float span = time(i + 1) - time(i); return span <= 0f ? value(i + 1) : Mathf.LerpUnclamped(value(i), value(i + 1), (t - time(i)) / span);
    }
    public Color Evaluate(float time)
    {
        var c = m_Color; var a = m_Alpha;
        return new Color(Sample(c.Length, i => c[i].time, i => c[i].color.r, time), Sample(c.Length, i => c[i].time, i => c[i].color.g, time),
            Sample(c.Length, i => c[i].time, i => c[i].color.b, time), Sample(a.Length, i => a[i].time, i => a[i].alpha, time));
    }
}
}
