/*
 * Bends a rest-pose body along an animated spine. Pose lays out 25 nodes backwards from the
 * shoulder for the given time and drive values, and At and Bend look up a node's position and
 * orientation by z. Pose must run before points behind the shoulder are looked up.
 */
using UnityEngine;

namespace BetterAngling;

/// <summary>Twenty-five station frames along the curved spine, from the shoulder
/// back towards the tail.</summary>
internal sealed class WhaleSpine
{
    internal const int Nodes = 25;
    internal const float ShoulderZ = 2f;
    internal const float EndZ = -9f;
    /// <summary>
    /// 24 steps of this length span 11 units, which is ShoulderZ − EndZ, so a straight pose ends at
    /// EndZ.
    /// </summary>
    internal const float Step = 0.45833334f;

    internal readonly Vector3[] Centers = new Vector3[Nodes];
    private readonly Quaternion[] _frames = new Quaternion[Nodes];

    internal void Pose(float time, float speed, float weight, float ramDrive = 0f, float steering = 0f)
    {
        Centers[0] = new Vector3(0f, 0f, ShoulderZ);
        _frames[0] = Quaternion.identity;
        for (int i = 1; i < Nodes; i++)
        {
            float u = i / (float)(Nodes - 1);
            // Each segment is laid out with the frame at its midpoint.
            Quaternion frame = Frame((i - 0.5f) / (Nodes - 1), time, speed, weight, ramDrive, steering);
            Centers[i] = Centers[i - 1] + frame * (Vector3.back * Step);
            _frames[i] = Frame(u, time, speed, weight, ramDrive, steering);
        }
    }

    private static Quaternion Frame(float u, float time, float speed, float weight, float ramDrive, float steering)
    {
        // Euler angles in degrees. ramDrive boosts yaw far more than pitch. steering adds yaw that
        // grows with u², reaching 22° at the tail, plus a little roll.
        return Quaternion.Euler(
            WhaleMotion.SpinePitch(u, time, speed) * weight * (1f + 0.18f * ramDrive),
            WhaleMotion.SpineYaw(u, time, speed) * weight * (1f + 1.1f * ramDrive) + steering * 22f * u * u,
            WhaleMotion.SpineTwist(u, time, speed) * weight + steering * 3f * u);
    }

    internal void At(float z, out Vector3 center, out Quaternion frame)
    {
        if (z >= ShoulderZ) { center = new Vector3(0f, 0f, z); frame = Quaternion.identity; return; }
        // Converts the straight rest distance into a fractional node index, clamped to the chain.
        // Capping i at 23 makes z at or past EndZ use the last segment with u = 1. For z = 1, t ≈
        // 2.18, which blends nodes 2 and 3.
        float t = Mathf.Clamp((ShoulderZ - z) / Step, 0f, Nodes - 1f);
        int i = Mathf.Min(Nodes - 2, (int)t);
        float u = t - i;
        center = Vector3.Lerp(Centers[i], Centers[i + 1], u);
        frame = Quaternion.Slerp(_frames[i], _frames[i + 1], u);
    }

    internal Vector3 Bend(Vector3 point)
    {
        At(point.z, out Vector3 center, out Quaternion frame);
        // The point's z only picks the station. Its x and y are rotated by that station's frame
        // around the bent center.
        return center + frame * new Vector3(point.x, point.y, 0f);
    }
}
