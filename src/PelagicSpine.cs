/*
 * Replaces a fish model's static mesh with a skinned copy that a chain of five joints bends along
 * its length, so Pose can drive a tail wave. The constructor builds the bone chain and reuses or
 * creates one weighted mesh per source mesh. It then hides the original renderer behind a new
 * SkinnedMeshRenderer.
 */
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace BetterAngling
{
    internal sealed class PelagicSpine
    {
        internal static PelagicSpine Bind(GameObject model, float length) { return new PelagicSpine(model, length); }

        private static readonly Dictionary<Mesh, Mesh> skins = new Dictionary<Mesh, Mesh>();
        /// <summary>
        /// Joint positions as fractions of length along local z, from head to tail. Because the
        /// bones are chained, each one sits at the difference from its parent.
        /// </summary>
        private static readonly float[] joints = { 0.30f, 0.04f, -0.16f, -0.32f, -0.44f };
        private readonly Transform[] bones = new Transform[joints.Length];

        private PelagicSpine(GameObject model, float length)
        {
            var filter = model.GetComponentInChildren<MeshFilter>();
            var renderer = filter.GetComponent<MeshRenderer>();
            var original = filter.sharedMesh;
            for (var i = 0; i < bones.Length; i++)
            {
                bones[i] = new GameObject("Swim joint " + i).transform;
                bones[i].SetParent(i == 0 ? filter.transform : bones[i - 1], false);
                bones[i].localPosition = Vector3.forward * length * (joints[i] - (i == 0 ? 0f : joints[i - 1]));
            }
            if (!skins.TryGetValue(original, out var mesh))
            {
                mesh = Object.Instantiate(original);
                var vertices = original.vertices;
                var weights = new BoneWeight[vertices.Length];
                for (var i = 0; i < weights.Length; i++)
                {
                    // Each vertex blends between the two joints that bracket its z. For along 0.1,
                    // lower is 0 and upper is 1, and blend is (0.1 - 0.30) / (0.04 - 0.30) ≈ 0.77.
                    // Past the tail, lower and upper are both 4. Ahead of the head, the clamped
                    // blend keeps the vertex on bone 0.
                    var along = vertices[i].z / length;
                    var lower = 0;
                    while (lower + 1 < joints.Length && along < joints[lower + 1]) lower++;
                    var upper = Mathf.Min(lower + 1, joints.Length - 1);
                    var blend = lower == upper ? 0f : Mathf.InverseLerp(joints[lower], joints[upper], along);
                    weights[i] = new BoneWeight { boneIndex0 = lower, weight0 = 1f - blend, boneIndex1 = upper, weight1 = blend };
                }
                mesh.boneWeights = weights;
                // Bind poses depend only on each bone's offset from the filter, and that offset is
                // the same for every model of the same length, so the cached mesh can be shared.
                mesh.bindposes = System.Array.ConvertAll(bones, b => b.worldToLocalMatrix * filter.transform.localToWorldMatrix);
                skins.Add(original, mesh);
            }
            renderer.enabled = false;
            var child = new GameObject("Animated fish") { layer = filter.gameObject.layer };
            child.transform.SetParent(filter.transform, false);
            var skin = child.AddComponent<SkinnedMeshRenderer>();
            skin.sharedMesh = mesh; skin.sharedMaterial = renderer.sharedMaterial;
            skin.bones = bones; skin.rootBone = bones[0];
            skin.localBounds = new Bounds(Vector3.zero, new Vector3(length, length * 0.7f, length * 2f));
        }

        internal void Pose(float phase, float turn, bool swimming = true)
        {
            // Amplitude grows from 1° at the head joint to 13.8° at the tail and lags 0.77 rad per
            // joint, so the wave runs tailward. turn bends the body against the yaw rate.
            for (var i = 0; i < bones.Length; i++)
                bones[i].localRotation = Quaternion.AngleAxis(swimming ? (1f + i * 3.2f) * Mathf.Sin(phase - i * 0.77f) - turn * (0.013f + i * 0.027f) : 0f, Vector3.up);
        }
    }
}
