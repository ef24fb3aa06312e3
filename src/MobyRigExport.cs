/*
 * Captures a skinned rig into one JSON file that can be rebuilt in Blender. The constructor
 * snapshots the bones, the materials with duplicates merged and PNG textures where readable, and
 * flat mesh arrays. Each Frame call appends the root transform, every bone's pose and a few
 * skinned check vertices. Frames stay in the shared RigData in memory until Save writes everything
 * at once, so Save must come after the last Frame.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace BetterAngling;

/// <summary>Self-contained Moby rig + fixed-rate proof animation for Blender.</summary>
internal sealed class MobyRigExport
{
    /// <summary>
    /// Parent is another bone's index as the skeleton gives it; rest is that bone's rest position
    /// as x, y, z.
    /// </summary>
    [Serializable] internal sealed class BoneData { public string name; public int parent; public float[] rest; }
    [Serializable] internal sealed class MaterialData { public string name; public string texture; public float[] color; }
    [Serializable]
    internal sealed class MeshData
    {
        public string name; public int material;
        /// <summary>
        /// Arrays are flat: three floats per vertex for vertices and normals, two for uv, and four
        /// weights with four matching bone indices per vertex, so weights[4k+j] pairs with
        /// bones[4k+j].
        /// </summary>
        public float[] vertices, normals, uv, weights; public int[] triangles, bones;
    }
    [Serializable]
    internal sealed class FrameData
    {
        /// <summary>
        /// Pose holds seven floats per bone in skeleton order, position x, y, z then rotation x, y,
        /// z, w; checkVertices holds three floats per entry of checkIndices.
        /// </summary>
        public float time; public float[] rootPosition, rootRotation, pose, checkVertices;
    }
    [Serializable]
    internal sealed class RigData
    {
        public float scale;
        public BoneData[] bones;
        public MaterialData[] materials;
        public MeshData[] meshes;
        public int[] checkIndices;
        public string version = "0.13.4";
        public List<FrameData> frames = new List<FrameData>();
    }

    private readonly SpermWhaleVisual rig;
    private readonly string folder;
    private readonly Vector3 origin;
    private readonly Vector3[] rest;
    private readonly BoneWeight[] weights;
    private readonly RigData data = new RigData();

    /// <summary>
    /// Flatten Unity values into plain arrays for JSON; quaternions keep Unity's x, y, z, w order.
    /// </summary>
    private static float[] V(Vector3 p) { return new float[] { p.x, p.y, p.z }; }
    private static float[] Q(Quaternion q) { return new float[] { q.x, q.y, q.z, q.w }; }

    internal MobyRigExport(string folder, SpermWhaleVisual rig, Vector3 origin)
    {
        this.folder = folder;
        this.rig = rig;
        this.origin = origin;
        Directory.CreateDirectory(folder);
        // Only the x component of the root's local scale is recorded; y and z are not exported.
        data.scale = rig.Root.localScale.x;
        data.bones = rig.Skeleton.Bones.Select(b => new BoneData { name = b.Name, parent = b.Parent, rest = V(b.Rest) }).ToArray();
        List<Material> seen = new List<Material>();
        List<MaterialData> materials = new List<MaterialData>();
        List<MeshData> meshes = new List<MeshData>();
        foreach (SkinnedMeshRenderer renderer in rig.Skeleton.Skins)
        {
            Material material = renderer.sharedMaterial;
            // Materials are matched by reference, so renderers sharing one material share one
            // entry and one PNG, and the index is the material's position in output order.
            int materialIndex = seen.IndexOf(material);
            if (materialIndex < 0)
            {
                materialIndex = seen.Count;
                seen.Add(material);
                string texturePath = "material-" + materialIndex + ".png";
                Texture2D texture = material.mainTexture as Texture2D;
                bool readable = texture != null && texture.isReadable;
                // A texture that is not a readable Texture2D is not written, and the entry's
                // texture field is left empty, so only the color describes it.
                if (readable) File.WriteAllBytes(Path.Combine(folder, texturePath), texture.EncodeToPNG());
                Color color = material.color;
                materials.Add(new MaterialData
                {
                    name = "Moby material " + materialIndex,
                    texture = readable ? texturePath : "",
                    color = new float[] { color.r, color.g, color.b, color.a }
                });
            }
            Mesh m = renderer.sharedMesh;
            BoneWeight[] boneWeights = m.boneWeights;
            // Names begin with the mesh's two-digit position, so the third renderer gets 02
            // followed by its own name.
            MeshData item = new MeshData
            {
                name = meshes.Count.ToString("D2") + " " + renderer.name,
                material = materialIndex,
                vertices = m.vertices.SelectMany(V).ToArray(),
                normals = m.normals.SelectMany(V).ToArray(),
                uv = m.uv.SelectMany(u => new float[] { u.x, u.y }).ToArray(),
                triangles = m.triangles,
                weights = boneWeights.SelectMany(w => new float[] { w.weight0, w.weight1, w.weight2, w.weight3 }).ToArray(),
                bones = boneWeights.SelectMany(w => new int[] { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 }).ToArray()
            };
            meshes.Add(item);
        }
        data.materials = materials.ToArray();
        data.meshes = meshes.ToArray();
        // Check vertices always come from the first skin's rest vertices and weights, so Frame
        // needs that mesh to have more than 5399 vertices; the last two indices follow the mesh's
        // final two vertices.
        Mesh skin = rig.Skeleton.Skins[0].sharedMesh;
        rest = skin.vertices;
        weights = skin.boneWeights;
        data.checkIndices = new[] { 0, 894, 2213, 2960, 3925, 5399, rest.Length - 2, rest.Length - 1 };
    }

    internal void Frame(float time)
    {
        // Root position is stored relative to the origin passed to the constructor rather than in
        // world coordinates.
        data.frames.Add(new FrameData
        {
            time = time,
            rootPosition = V(rig.Root.position - origin),
            rootRotation = Q(rig.Root.rotation),
            pose = rig.Skeleton.Bones.SelectMany(b => V(b.Position).Concat(Q(b.Rotation))).ToArray(),
            checkVertices = data.checkIndices.SelectMany(i => V(rig.Skeleton.Point(rest[i], weights[i]))).ToArray()
        });
    }

    internal void Save()
    {
        // Serializes the public fields of RigData, including every frame collected so far, and
        // overwrites any earlier file.
        File.WriteAllText(Path.Combine(folder, "moby-rig.json"), JsonConvert.SerializeObject(data));
    }
}
