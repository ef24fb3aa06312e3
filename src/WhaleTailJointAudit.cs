/*
 * Spawns the whale 40 units to the ship's right and 14 above it, disables it, freezes it and steps
 * its rig through tail-attack poses from frame 0 to 180 at 0.02 seconds each. For each pose it
 * measures the distance between the world position of the body mesh's second-to-last vertex and
 * the point one unit behind the tail transform. It keeps the largest distance and throws if that
 * exceeds 0.001. Stills are saved at three frames.
 */
using BepInEx.Logging;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling;

/// <summary>Check the tail stock/fluke pivot at strike, full extension and recovery.</summary>
internal static class WhaleTailJointAudit
{
    internal static System.Collections.IEnumerator Run(string root, Ship ship, ManualLogSource log)
    {
        var site = ship.transform.position + Vector3.right * 40 + Vector3.up * 14;
        var whale = Object.Instantiate(PrefabManager.Instance.GetPrefab("BetterAngling_GiantWhale"), site, Quaternion.identity)
            .GetComponent<MarineCreature>();
        yield return null;
        whale.enabled = false;
        whale.Character.m_body.constraints = RigidbodyConstraints.FreezeAll;
        var visual = whale.GetComponent<MarineVisual>();
        visual.AuditPose = true;
        var rig = visual.WhaleRig;
        var tailMesh = rig.Root.Find("Massive wrinkled head and body").GetComponent<MeshFilter>().sharedMesh;
        float maxGap = 0;
        foreach (var component in whale.GetComponentsInChildren<Transform>(true))
            component.gameObject.layer = 31;
        using (var capture = new SquidCapture(root, grounded: true, nearWater: true))
        {
            for (int frame = 0; frame <= 180; ++frame)
            {
                // Time is frame / 50, so the stills at frames 0, 90 and 130 fall at 0, 1.8 and 2.6
                // seconds.
                double t = frame / 50d;
                rig.Animate((float)t, .02f, WhaleAttack.Tail, t, 4, 0, 0, -10, 0, -10);
                // The vertex array is read again after each Animate call, so the cap position
                // matches the current pose.
                var vertices = tailMesh.vertices;
                Vector3 capCenter = rig.Root.TransformPoint(vertices[vertices.Length - 2]);
                float gap = Vector3.Distance(capCenter, rig.Tail.TransformPoint(Vector3.back));
                maxGap = Mathf.Max(maxGap, gap);
                if (frame is 0 or 90 or 130)
                    capture.Still($"whale-tail-joint-{frame}.png", site + Vector3.back * 8,
                        new Vector3(12, 5, -6), 5);
            }
        }
        // A gap of one millimetre is allowed, to cover floating-point error in the two transforms.
        if (maxGap > .001f) throw new System.Exception($"Tail stock separates from flukes: {maxGap}");
        log.LogInfo($"[WHALE TAIL JOINT PASS] All 181 strike poses retain cap/fluke connection; maximum gap={maxGap}m");
        whale.View.Destroy();
        yield return null;
    }
}
