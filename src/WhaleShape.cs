/*
 * Builds a whale body procedurally in model space. The Width, Top and Bottom tables give the
 * cross-section size at each Z station, and Profile interpolates them smoothly. BodySurface turns
 * a length position and an angle around the body into a surface point, then adds surface noise,
 * back lumps and a raised underside band. The jaw helpers shape the lower jaw relative to
 * JawHinge, MouthAngle inverts the width rule to find where a jaw edge meets the body, and
 * Forehead and RamFace close the front at NoseRim.
 */
using UnityEngine;

namespace BetterAngling;

/// <summary>The quarter-scale whale: ahead is +Z, dorsum +Y, vertical plane at X=0.</summary>
internal static class WhaleShape
{
    private static readonly float[] Z =
    {
        -9f, -8.0f, -6.5f, -5.0f, -3.5f, -2.0f, 0f, 1.5f, 3.0f, 4.5f, 6.0f, 7.5f,
        8.8f, 9.65f
    };

    private static readonly float[] Width =
        { 0.30f, 0.56f, 0.92f, 1.35f, 1.80f, 2.12f, 2.36f, 2.48f, 2.43f, 2.16f, 1.85f, 1.65f, 1.54f, 1.45f };
    private static readonly float[] Top = { 0.35f, 0.63f, 1.02f, 1.45f, 1.88f, 2.07f, 2.16f, 2.24f, 2.36f, 2.38f, 2.42f, 2.35f, 2.40f, 2.25f };
    private static readonly float[] Bottom = { -0.30f, -0.60f, -1.05f, -1.52f, -1.92f, -2.13f, -2.22f, -2.24f, -2.14f, -2.09f, -2.06f, -2.08f, -2.15f, -1.95f };

    /// <summary>
    /// Uses cubic Hermite interpolation over the Z stations, with tangents from central differences
    /// and zero slope at both ends. A z outside the stations is clamped to the end values. For z =
    /// 0.75 the search stops at segment 6 (0 to 1.5) with u = 0.5, which gives the mean of the two
    /// values plus 0.125·h·(a − b).
    /// </summary>
    private static float Profile(float[] values, float z)
    {
        int segment = 0;
        while (segment < Z.Length - 2 && z > Z[segment + 1]) segment++;
        float u = Mathf.Clamp01((z - Z[segment]) / (Z[segment + 1] - Z[segment]));
        float a = segment == 0 ? 0f : (values[segment + 1] - values[segment - 1])
            / (Z[segment + 1] - Z[segment - 1]);
        float b = segment + 1 == Z.Length - 1 ? 0f : (values[segment + 2] - values[segment])
            / (Z[segment + 2] - Z[segment]);
        float h = Z[segment + 1] - Z[segment];
        return (2f * u * u * u - 3f * u * u + 1f) * values[segment]
            + (u * u * u - 2f * u * u + u) * h * a
            + (-2f * u * u * u + 3f * u * u) * values[segment + 1]
            + (u * u * u - u * u) * h * b;
    }

    /// <summary>
    /// Gaussian bump: 1 at center, falling to about 0.37 one spread away.
    /// </summary>
    private static float Lump(float z, float center, float spread)
    {
        return Mathf.Exp(-Mathf.Pow((z - center) / spread, 2f));
    }

    internal static readonly Vector3 JawHinge = new Vector3(0f, -1.92f, 2.7f);
    internal static readonly Vector3 JawTip = new Vector3(0f, 0.2f, 7.0f);
    internal static Vector3 Blowhole
    {
        get
        {
            return BodySurface(9.1f, 1.94f) + Vector3.up * 0.008f;
        }
    }

    /// <summary>
    /// Piecewise linear in jaw-local z, since callers pass z − JawHinge.z. The width narrows from
    /// 1.35 to 0.32 by 3.1, to 0.15 by 6.65 and to 0.045 by 7.0. Inputs below -0.15 stay at 1.35.
    /// </summary>
    internal static float JawHalfWidth(float z)
    {
        if (z < 3.1f) return Mathf.Lerp(1.35f, 0.32f, Mathf.Clamp01((z + 0.15f) / 3.25f));
        if (z < 6.65f) return Mathf.Lerp(0.32f, 0.15f, (z - 3.1f) / 3.55f);
        return Mathf.Lerp(0.15f, 0.045f, Mathf.Clamp01((z - 6.65f) / 0.35f));
    }

    internal static float JawCenterY(float z)
    {
        return z < 3.1f ? -0.04f : Mathf.Lerp(-0.04f, JawTip.y, WhaleMotion.Smooth((z - 3.1f) / 3.9f));
    }

    internal static float MouthAngle(float z, float fraction)
    {
        // Works backwards from the x rule in BodySurface. The target half width divided by the
        // body width, raised to 1/exponent, serves as the cosine, and -Acos picks the matching
        // angle on the lower half, so the result lies in [-π, 0]. fraction is clamped to ±1, and
        // its sign chooses the side.
        float localHalf = JawHalfWidth(z - JawHinge.z) * Mathf.Clamp(fraction, -1f, 1f);
        float gape = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3.5f, 8.8f, z));
        float exponent = Mathf.Lerp(1f, 0.6f, gape);
        float angle = Mathf.Sign(localHalf)
            * Mathf.Pow(Mathf.Clamp01(Mathf.Abs(localHalf) / Profile(Width, z)), 1f / exponent);
        return -Mathf.Acos(angle);
    }

    internal static Vector3 BodySurface(float z, float angle)
    {
        float sin = Mathf.Sin(angle);
        float cos = Mathf.Cos(angle);
        float top = Profile(Top, z);
        float bottom = Profile(Bottom, z);
        float width = Profile(Width, z);

        float noseBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(1f, 5f, z));
        float beakBlend = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3.5f, 8.8f, z));
        // Toward the front, beakBlend pushes cos and sin toward powers below 1, which fills out
        // the cross-section's corners. A positive sin scales by Top and a negative one by the
        // negative Bottom values.
        float xExp = Mathf.Lerp(cos, Mathf.Sign(cos) * Mathf.Pow(Mathf.Abs(cos), 0.6f), beakBlend);
        float yExp = Mathf.Lerp(sin, Mathf.Sign(sin) * Mathf.Pow(Mathf.Abs(sin), 0.72f), beakBlend);
        float x = width * xExp * (1f - noseBlend * 0.045f * Mathf.Max(0f, sin));
        float y = yExp >= 0f ? yExp * top : -yExp * bottom;
        float pad = 1f - noseBlend * 0.7f;
        float headRoll = Mathf.Sin(z * 1.31f + angle * 3f) + 0.48f * Mathf.Sin(z * 2.6f - angle * 5f);
        // marginFade brings the surface noise in over the first 2 units from the tail end at -9.
        // It fades the noise out over the last 1.4 units before NoseRim, so the noise is zero
        // where the body closes.
        float marginFade = Mathf.Clamp01((z + 9f) / 2f) * Mathf.Clamp01((NoseRim - z) / 1.4f);
        float thetaDirt = (0.045f * headRoll + 0.025f * Mathf.Sin(angle * 21f + z * 1.4f + Mathf.Sin(z * 0.8f) * 1.8f)) * pad * marginFade;
        x += cos * thetaDirt;
        y += sin * thetaDirt;
        float bilateralLump = 0.58f * Lump(z, -3.10f, 0.95f)
            + 0.30f * Lump(z, -4.65f, 0.48f)
            + 0.22f * Lump(z, -5.85f, 0.42f)
            + 0.14f * Lump(z, -6.90f, 0.38f);
        // The 12th power confines the back lumps to a narrow strip where sin is near 1.
        y += bilateralLump * Mathf.Pow(Mathf.Max(0f, sin), 12f);
        y += 0.08f * Lump(z, 8.8f, 1.3f) * Mathf.Pow(Mathf.Max(0f, sin), 4f);
        // The underside band acts only where sin is negative and z is between 2.5 and NoseRim. Its
        // strength depends on |x| relative to the local jaw half width.
        float forehead = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.5f, 3.2f, z))
            * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(9.0f, NoseRim, z)))
            * Mathf.Clamp01(-sin * 4f)
            * WhaleMotion.Smooth(1f - Mathf.Abs(x) / JawHalfWidth(z - JawHinge.z));
        y += 0.20f * forehead;
        return new Vector3(x, y, z);
    }

    internal const float NoseRim = 9.65f;
    internal static readonly Vector3[] RamFace = MakeRamFace();
    /// <summary>
    /// The outline is mirrored across X = 0. Indices 0 and 6 lie on the midline, 1 to 5 on the
    /// negative-x side, and 7 to 11 repeat them mirrored in reverse order.
    /// </summary>
    internal static readonly Vector3[] Flukes =
    {
        new Vector3(0, 0, -0.75f),
        new Vector3(-2, 0.02f, -1.7f), new Vector3(-5.4f, -0.05f, -2.35f),
        new Vector3(-5.1f, 0, -3.4f), new Vector3(-2.8f, 0.02f, -4.35f), new Vector3(-0.22f, 0, -3.45f),
        new Vector3(0, 0, -2.85f),
        new Vector3(0.22f, 0, -3.45f), new Vector3(2.8f, 0.02f, -4.35f),
        new Vector3(5.1f, 0, -3.4f), new Vector3(5.4f, -0.05f, -2.35f), new Vector3(2, 0.02f, -1.7f)
    };

    internal static Vector3 Forehead(float radius, float angle)
    {
        Vector3 rim = BodySurface(NoseRim, angle);
        float lowerBias = 0.12f;
        float ramp = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.86f, 1f, radius));
        // At radius 0 the cap center sits at z 10.075 and y 0.12. At radius 1 the point matches
        // the body rim, with z 10.05 − 0.4 = 9.65 = NoseRim, so cap and body share an edge.
        float upperBias = 10.05f + 0.025f * (1f - radius * radius) - 0.4f * ramp;
        return new Vector3(rim.x * radius, lowerBias + (rim.y - lowerBias) * radius, upperBias);
    }

    /// <summary>
    /// Index 0 is the cap center and indices 1 to 8 form a ring at radius 0.76, 45 degrees apart.
    /// RamFace is filled during static initialization, so Z and the profile tables it reads must
    /// stay declared above it.
    /// </summary>
    private static Vector3[] MakeRamFace()
    {
        var ring = new Vector3[9];
        ring[0] = Forehead(0f, 0f);
        for (int i = 0; i < 8; i++) ring[i + 1] = Forehead(0.76f, i * Mathf.PI / 4f);
        return ring;
    }

}
