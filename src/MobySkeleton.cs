/*
 * Builds a procedural bone rig for a whale model, poses it every frame from a swimming-wave
 * generator, and turns static meshes into skinned meshes driven by that rig. The constructor lays
 * bones out along z: a torso at the origin, a chain forward to the skull, a twenty-bone chain back
 * to the peduncle, plus a jaw, two four-bone flipper chains and two two-bone fluke chains. Each
 * frame, Pose first advances MobySpine and then poses bones parent before child, refreshing the
 * skin matrices that Point and the renderers read. Weights maps a rest-space point to bone
 * influences, and Bind bakes those influences into a mesh. MobySkin supplies the procedural
 * colours and normals for the body surface.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling
{
    internal sealed class MobySkeleton
    {
        /// <summary>
        /// Chooses which weighting rule Weights applies; Body, the default, weights by position
        /// along z.
        /// </summary>
        internal enum Region
        {
            Body,
            Jaw,
            LeftFlipper,
            RightFlipper,
            Flukes
        }

        /// <summary>
        /// Rest is the bone's armature-space position at rest with no rotation. Position and
        /// Rotation are its posed armature-space values, written by PoseBone. Parent is an index
        /// into Bones, or -1 for the root.
        /// </summary>
        internal sealed class Bone
        {
            internal string Name;
            internal int Parent;
            internal Vector3 Rest;
            internal Vector3 Position;
            internal Quaternion Rotation = Quaternion.identity;
            internal Transform Transform;
        }

        internal readonly Transform Armature;
        internal readonly List<Bone> Bones = new List<Bone>();
        internal readonly List<SkinnedMeshRenderer> Skins = new List<SkinnedMeshRenderer>();
        /// <summary>
        /// Indices into Bones for the bones that Pose, Weights and callers address directly.
        /// </summary>
        internal readonly int Skull;
        internal readonly int Jaw;
        internal readonly int FlukeRoot;
        private readonly Transform root;
        /// <summary>
        /// Bone indices listed outward from the torso: front runs toward the skull, back runs
        /// toward the tail. Pose and Weights both depend on this order.
        /// </summary>
        private readonly List<int> front = new List<int>();
        private readonly List<int> back = new List<int>();
        private readonly int torso;
        /// <summary>
        /// Indexed [side, joint]; side 0 is the chain built with negative x and the _L suffix.
        /// </summary>
        private readonly int[,] flippers = new int[2, 4];
        private readonly int[,] flukes = new int[2, 2];
        /// <summary>
        /// bind[i] moves a rest-space point into bone i's rest frame. skin[i] is the posed TRS
        /// multiplied by bind[i], so it carries a rest point to its posed position.
        /// </summary>
        private readonly Matrix4x4[] bind, skin;
        /// <summary>
        /// Shared by every renderer Bind creates; its order matches Bones, so bone indices in the
        /// weights stay aligned.
        /// </summary>
        private readonly Transform[] transforms;
        private readonly MobySpine motion = new MobySpine();
        // Set by the Eternal Finale; negative for ordinary gameplay poses.
        internal float FinaleAge = -1f;

        /// <summary>
        /// Bones are created in call order, so every child gets a larger index than its parent.
        /// </summary>
        internal MobySkeleton(Transform root)
        {
            this.root = root;
            Armature = new GameObject("Moby skeletal rig").transform;
            Armature.SetParent(root, false);
            torso = Add("Thorax", -1, Vector3.zero);
            int previous = torso;
            // Seven bones from z 0.5 to 3.5. The last is the skull. For p = 2.5, front.Count is 4
            // at that point, which gives the name Cervical_4.
            float[] x = { 0.5f, 1f, 1.5f, 2f, 2.5f, 3f, 3.5f };
            foreach (float p in x)
            {
                string name = p == 3.5f ? "Skull" : p >= 2.5f ? "Cervical_" + front.Count : "Thoracic_front_" + front.Count;
                previous = Add(name, previous, new Vector3(0f, 0f, p));
                front.Add(previous);
            }
            Skull = previous;
            previous = torso;
            // Twenty bones spaced 0.4 apart, from z -0.4 to -8. The name prefix comes from the z
            // band.
            for (int i = 1; i <= 20; i++)
            {
                float z = -i * 0.4f;
                string prefix = z >= -2.4f ? "Thoracic_rear" : z >= -5.2f ? "Lumbar" : "Caudal";
                previous = Add(prefix + "_" + i.ToString("D2"), previous, new Vector3(0f, 0f, z));
                back.Add(previous);
            }
            // Sits at the same rest z as the last rear bone, so its local offset is zero.
            FlukeRoot = Add("Fluke_peduncle", previous, new Vector3(0f, 0f, -8f));
            Jaw = Add("Mandible", Skull, WhaleShape.JawHinge);
            for (int side = 0; side < 2; side++)
            {
                float s = side == 0 ? -1f : 1f, m = 2.02f;
                string suffix = side == 0 ? "_L" : "_R";
                Vector3 a = new Vector3(s * m, -1.15f, 1.3f);
                // Joint positions sit at x offsets 0, 0.85, 1.6 and 2.25 beyond the anchor at
                // ±2.02. The flipper branch of Weights repeats these numbers, so the two places
                // must change together.
                Vector3[] bodypoints = { a, a + new Vector3(s * 0.85f, -0.3f, -0.2f), a + new Vector3(s * 1.6f, -0.5f, -1f), a + new Vector3(s * 2.25f, -0.7f, -1.45f) };
                string[] parts = { "Scapula", "Humerus", "Forearm", "Flipper_digits" };
                // Each flipper chain hangs from the forward bone at z 1.5.
                previous = front[2];
                for (int q = 0; q < 4; q++)
                {
                    previous = Add(parts[q] + suffix, previous, bodypoints[q]);
                    flippers[side, q] = previous;
                }
                previous = FlukeRoot;
                for (int q = 0; q < 2; q++)
                {
                    previous = Add((q == 0 ? "Fluke_lobe" : "Fluke_tip") + suffix, previous, new Vector3(s * (q == 0 ? 2f : 4.6f), 0f, q == 0 ? -10f : -11f));
                    flukes[side, q] = previous;
                }
            }
            bind = new Matrix4x4[Bones.Count];
            skin = new Matrix4x4[Bones.Count];
            transforms = new Transform[Bones.Count];
            for (int i = 0; i < Bones.Count; i++)
            {
                // Rest bones have no rotation, so undoing the rest translation is enough.
                bind[i] = Matrix4x4.Translate(-Bones[i].Rest);
                skin[i] = Matrix4x4.identity;
                transforms[i] = Bones[i].Transform;
            }
        }

        /// <summary>
        /// Parents the new transform under its parent bone, or under Armature for the root. Because
        /// rest poses carry no rotation, the local position is just the rest offset from the
        /// parent; a bone at z 3 under one at 2.5 gets (0, 0, 0.5). Returns the new bone's index.
        /// </summary>
        private int Add(string name, int parent, Vector3 rest)
        {
            Transform t = new GameObject(name).transform;
            t.SetParent(parent < 0 ? Armature : Bones[parent].Transform, false);
            t.localPosition = rest - (parent < 0 ? Vector3.zero : Bones[parent].Rest);
            Bones.Add(new Bone { Name = name, Parent = parent, Rest = rest, Position = rest, Transform = t });
            return Bones.Count - 1;
        }

        /// <summary>
        /// Derives the posed position from the parent's current Position and Rotation, so the
        /// parent must already be posed this frame; otherwise a stale pose propagates. rotation is
        /// absolute in armature space, and the Transform receives it relative to the parent.
        /// </summary>
        private void PoseBone(int index, Quaternion rotation)
        {
            Bone b = Bones[index];
            Bone p = b.Parent < 0 ? null : Bones[b.Parent];
            b.Position = p == null ? b.Rest : p.Position + p.Rotation * (b.Rest - p.Rest);
            b.Rotation = rotation;
            b.Transform.localRotation = p == null ? rotation : Quaternion.Inverse(p.Rotation) * rotation;
            skin[index] = Matrix4x4.TRS(b.Position, rotation, Vector3.one) * bind[index];
        }

        // Solely an in-world finale spectacle: the body stiffens while its end undulates.
        private Quaternion FinaleBend(float z, Quaternion rotation)
        {
            // Active only while FinaleAge is between 0 and 6.
            if (FinaleAge < 0f || FinaleAge > 6f) return rotation;
            float age = FinaleAge;
            // rostral reaches 1 at z = 9 and caudal reaches 1 at z = -8. Only one can be nonzero
            // for a given z; for example, z = 4.5 gives rostral 0.5 and caudal 0.
            float rostral = Mathf.Clamp01(z / 9f), caudal = Mathf.Clamp01(-z / 8f);
            float rise = EternalFinale.Smooth(age, 0f, 1.5f) * (1f - EternalFinale.Smooth(age, 2.5f, 3.6f));
            float dive = EternalFinale.Smooth(age, 2.8f, 3.7f) * (1f - EternalFinale.Smooth(age, 4.2f, 5.3f));
            // One full sine period over 1.65 time units from age 3.45, delayed up to 0.25 toward
            // the tail. The clamp holds it at the period's ends outside that window.
            float beat = Mathf.Sin(Mathf.PI * 2f * Mathf.Clamp01((age - 3.45f - 0.25f * caudal) / 1.65f));
            return rotation * Quaternion.Euler(rostral * (-17f * rise + 31f * dive) + caudal * 35f * beat,
                rostral * rise * 5f * Mathf.Sin(age * 11f), 0f);
        }

        /// <summary>
        /// The call order is the parent-first order PoseBone needs: torso, forward chain, rear
        /// chain, peduncle, jaw (after the skull), flippers (after front[2]), then flukes (after
        /// FlukeRoot). Spine bones take absolute rotations from motion.Frame rather than rotations
        /// relative to their parent.
        /// </summary>
        internal void Pose(float time, float dt, float speed, float swim, float ram, float turn, float boarding, float jawAngle, float tailAngle, float death)
        {
            motion.Advance(time, dt, speed, swim, ram, turn, boarding);
            PoseBone(torso, motion.Frame(0f));
            foreach (int i in front)
            {
                float z = Bones[i].Rest.z;
                PoseBone(i, FinaleBend(z, motion.Frame(z)));
            }
            foreach (int i in back)
            {
                float z = Bones[i].Rest.z;
                PoseBone(i, FinaleBend(z, motion.Frame(z)));
            }
            // The peduncle follows its parent and adds extra pitch from Feather and tailAngle.
            PoseBone(FlukeRoot, Bones[Bones[FlukeRoot].Parent].Rotation * Quaternion.Euler(motion.Feather + tailAngle, 0f, 0f));
            // During the finale the jaw opens up to 26 degrees wider, then closes again.
            if (FinaleAge >= 0f) jawAngle += 26f * EternalFinale.Smooth(FinaleAge, 0.7f, 1.35f) *
                                 (1f - EternalFinale.Smooth(FinaleAge, 2.5f, 3.3f));
            PoseBone(Jaw, Bones[Skull].Rotation * Quaternion.Euler(jawAngle, 0f, 0f));
            for (int side = 0; side < 2; side++)
            {
                // The sign is +1 for side 0 here, the reverse of the constructor's x sign, so both
                // chains roll as mirror images.
                float s = side == 0 ? 1f : -1f;
                for (int q = 0; q < 4; q++)
                {
                    int i = flippers[side, q];
                    Bone p = Bones[Bones[i].Parent];
                    // The scapula (q 0) rolls with a slow idle sway, leans with turn and drops
                    // with death. The outer joints get smaller lagged sways scaled by swim.
                    float angle = q == 0 ? Mathf.Sin(time * 0.8f) * 2.6f + s * turn * 13f + death * 20f :
                        Mathf.Sin(time * 0.8f - q * 0.35f) * 1.8f * swim;
                    PoseBone(i, p.Rotation * Quaternion.Euler(q == 0 ? 0f : Mathf.Sin(time * 0.8f - q * 0.3f) * 1.8f * swim, 0f, s * angle));
                }
                for (int q = 0; q < 2; q++)
                {
                    int i = flukes[side, q];
                    float angle = motion.LobeFlex(q);
                    PoseBone(i, Bones[Bones[i].Parent].Rotation * Quaternion.Euler(angle * 0.65f, 0f, s * angle));
                }
            }
        }

        /// <summary>
        /// Two blends from a to b: t = 0 gives all of a, t = 1 gives all of b.
        /// </summary>
        private static BoneWeight One(int i) => new BoneWeight { boneIndex0 = i, weight0 = 1f };
        private static BoneWeight Two(int a, int b, float t) => new BoneWeight
        { boneIndex0 = a, boneIndex1 = b, weight0 = 1f - t, weight1 = t };

        /// <summary>
        /// Compare-exchange: leaves the larger weight in a and moves its bone index along with it.
        /// </summary>
        private static void Swap(ref float a, ref int ai, ref float b, ref int bi)
        {
            if (a >= b)
                return;
            float t = a;
            a = b;
            b = t;
            int it = ai;
            ai = bi;
            bi = it;
        }

        /// <summary>
        /// Five compare-exchanges form a sorting network for four items, leaving weights in
        /// descending order with their bone indices kept paired.
        /// </summary>
        private static BoneWeight Sorted(BoneWeight w)
        {
            float w0 = w.weight0, w1 = w.weight1, w2 = w.weight2, w3 = w.weight3;
            int b0 = w.boneIndex0, b1 = w.boneIndex1, b2 = w.boneIndex2, b3 = w.boneIndex3;
            Swap(ref w0, ref b0, ref w1, ref b1);
            Swap(ref w2, ref b2, ref w3, ref b3);
            Swap(ref w0, ref b0, ref w2, ref b2);
            Swap(ref w1, ref b1, ref w3, ref b3);
            Swap(ref w1, ref b1, ref w2, ref b2);
            return new BoneWeight
            {
                weight0 = w0, weight1 = w1, weight2 = w2, weight3 = w3,
                boneIndex0 = b0, boneIndex1 = b1, boneIndex2 = b2, boneIndex3 = b3
            };
        }

        internal BoneWeight Weights(Vector3 p, Region region = Region.Body)
        {
            if (region == Region.Jaw) return One(Jaw);
            if (region == Region.Flukes)
            {
                // Influence is split by distance from the midline. Up to 0.8 only the peduncle
                // moves the point. From 0.8 to 2.4 the influence blends from peduncle to lobe; at
                // |x| = 1.6 the blend input is 0.5. Beyond that it blends from lobe to tip.
                float h = Mathf.Abs(p.x);
                int side = p.x < 0 ? 0 : 1;
                if (h <= 0.8f) return One(FlukeRoot);
                if (h < 2.4f) return Two(FlukeRoot, flukes[side, 0], WhaleMotion.Smooth((h - 0.8f) / 1.6f));
                return Two(flukes[side, 0], flukes[side, 1], WhaleMotion.Smooth((h - 2.4f) / 2.8f));
            }
            if (region == Region.LeftFlipper || region == Region.RightFlipper)
            {
                int side = region == Region.LeftFlipper ? 0 : 1;
                // Distance past the flipper anchor. For h = 1.2 the loop stops at q = 1 and blends
                // humerus to forearm at (1.2 - 0.85) / 0.75 ≈ 0.47. Negative h clamps to the
                // scapula.
                float h = Mathf.Abs(p.x) - 2.02f;
                float[] offsets = { 0f, 0.85f, 1.6f, 2.25f };
                for (int q = 0; q < 3; q++)
                {
                    if (h < offsets[q + 1])
                        return Two(flippers[side, q], flippers[side, q + 1], Mathf.Clamp01((h - offsets[q]) / (offsets[q + 1] - offsets[q])));
                }
                return One(flippers[side, 3]);
            }

            BoneWeight token = One(torso);
            if (p.z >= 3.5f) token = One(Skull);
            else if (p.z >= 0f)
            {
                int previous = torso;
                // Finds the first forward bone at or beyond p.z and blends it with the bone before
                // it. For z = 1.2, that blends the bones at 1 and 1.5 with t = 0.4.
                foreach (int i in front)
                {
                    if (p.z <= Bones[i].Rest.z)
                    {
                        token = Two(previous, i, (p.z - Bones[previous].Rest.z) /
                            (Bones[i].Rest.z - Bones[previous].Rest.z));
                        break;
                    }
                    previous = i;
                }
            }
            else
            {
                int previous = torso;
                // Points behind the last rear bone, below z -8, stay rigid on that bone.
                token = One(back[back.Count - 1]);
                foreach (int i in back)
                {
                    if (p.z >= Bones[i].Rest.z)
                    {
                        token = Two(previous, i, (p.z - Bones[previous].Rest.z) /
                            (Bones[i].Rest.z - Bones[previous].Rest.z));
                        break;
                    }
                    previous = i;
                }
            }
            // Distal fibrous fluke tissue is dominated by the peduncle, as the flukes'
            // lift and propulsion cannot be specified by local bending of one cylinder.
            float fluke = WhaleMotion.Smooth((-p.z - 6f) / 2f);
            if (fluke > 0f)
            {
                token.weight0 *= 1f - fluke;
                token.weight1 *= 1f - fluke;
                token.boneIndex2 = FlukeRoot;
                token.weight2 = fluke;
            }
            return token;
        }

        internal Vector3 Point(Vector3 rest, Region region = Region.Body) => Point(rest, Weights(rest, region));

        /// <summary>
        /// Linear blend skinning across all four slots. Unused slots hold the zero defaults, so
        /// they add nothing.
        /// </summary>
        internal Vector3 Point(Vector3 rest, BoneWeight w)
        {
            return skin[w.boneIndex0].MultiplyPoint3x4(rest) * w.weight0 +
                   skin[w.boneIndex1].MultiplyPoint3x4(rest) * w.weight1 +
                   skin[w.boneIndex2].MultiplyPoint3x4(rest) * w.weight2 +
                   skin[w.boneIndex3].MultiplyPoint3x4(rest) * w.weight3;
        }

        /// <summary>
        /// Returns the body's posed orientation at z by slerping the first two influences; the
        /// peduncle share in slot 2 is not used.
        /// </summary>
        internal Quaternion Frame(float z)
        {
            BoneWeight w = Weights(new Vector3(0f, 0f, z));
            return Quaternion.Slerp(Bones[w.boneIndex0].Rotation, Bones[w.boneIndex1].Rotation, w.weight1);
        }

        /// <summary>
        /// obj needs a MeshFilter and a MeshRenderer and must sit below root, because the matrix
        /// walk stops at root. The shared mesh is rewritten in place.
        /// </summary>
        internal SkinnedMeshRenderer Bind(GameObject obj, Region region, Vector3? attachment = null)
        {
            MeshFilter f = obj.GetComponent<MeshFilter>();
            MeshRenderer r = obj.GetComponent<MeshRenderer>();
            Mesh mesh = f.sharedMesh;
            if (region == Region.LeftFlipper || region == Region.RightFlipper)
                Subdivide(mesh, 2);
            Matrix4x4 m = Matrix4x4.identity;
            for (Transform t = obj.transform; t != root; t = t.parent)
                m = Matrix4x4.TRS(t.localPosition, t.localRotation, t.localScale) * m;
            Vector3[] vertices = mesh.vertices, normals = mesh.normals;
            // Normals use the inverse transpose so they stay perpendicular under non-uniform
            // scale.
            Matrix4x4 inverse = m.inverse, normalMatrix = inverse.transpose;
            BoneWeight[] weights = new BoneWeight[vertices.Length];
            for (int i = 0; i < vertices.Length; i++)
            {
                vertices[i] = m.MultiplyPoint3x4(vertices[i]);
                normals[i] = normalMatrix.MultiplyVector(normals[i]).normalized;
                // A given attachment point makes every vertex share that point's weights, so the
                // part moves rigidly.
                weights[i] = Sorted(Weights(attachment ?? vertices[i], region));
            }
            if (obj.name == "Massive wrinkled head and body")
            {
                // This mesh is treated as rows of 49 vertices; the first and last of each row get
                // the same averaged normal so they shade alike.
                for (int i = 0; i < vertices.Length / 49; i++)
                {
                    int a = i * 49, b = a + 48;
                    Vector3 n = (normals[a] + normals[b]).normalized;
                    normals[a] = normals[b] = n;
                }
            }
            mesh.vertices = vertices;
            mesh.normals = normals;
            mesh.boneWeights = weights;
            mesh.bindposes = bind;
            mesh.RecalculateBounds();
            // The skinned copy takes over the source's name and layer; the source is renamed,
            // disabled and destroyed.
            GameObject skinObject = new GameObject(obj.name) { layer = obj.layer };
            skinObject.transform.SetParent(root, false);
            obj.name += " (bind source)";
            SkinnedMeshRenderer s = skinObject.AddComponent<SkinnedMeshRenderer>();
            s.sharedMesh = mesh;
            s.bones = transforms;
            s.rootBone = Armature;
            s.sharedMaterials = r.sharedMaterials;
            s.shadowCastingMode = r.shadowCastingMode;
            s.receiveShadows = r.receiveShadows;
            s.quality = SkinQuality.Bone4;
            s.updateWhenOffscreen = true;
            // Fixed local bounds large enough to enclose the posed body.
            s.localBounds = new Bounds(new Vector3(0f, 0f, -1f), new Vector3(40f, 40f, 45f));
            r.enabled = false;
            obj.SetActive(false);
            UnityEngine.Object.Destroy(obj);
            Skins.Add(s);
            return s;
        }

        /// <summary>
        /// Each pass splits every triangle into four through its edge midpoints. Normals and uv
        /// must have one entry per vertex, because Mid reads them by vertex index.
        /// </summary>
        private static void Subdivide(Mesh mesh, int passes)
        {
            for (int pass = 0; pass < passes; pass++)
            {
                List<Vector3> v = new List<Vector3>(mesh.vertices), n = new List<Vector3>(mesh.normals);
                List<Vector2> uv = new List<Vector2>(mesh.uv);
                List<int> triangles = new List<int>();
                Dictionary<long, int> edges = new Dictionary<long, int>();
                int Mid(int a, int b)
                {
                    // Puts the smaller index in the high 32 bits, so edges a-b and b-a share one
                    // entry and neighbouring triangles reuse the same midpoint.
                    long key = ((long)Math.Min(a, b) << 32) | (uint)Math.Max(a, b);
                    if (edges.TryGetValue(key, out int existing)) return existing;
                    int k = v.Count;
                    v.Add((v[a] + v[b]) * 0.5f);
                    n.Add((n[a] + n[b]).normalized);
                    uv.Add((uv[a] + uv[b]) * 0.5f);
                    edges[key] = k;
                    return k;
                }

                int[] source = mesh.triangles;
                for (int i = 0; i < source.Length; i += 3)
                {
                    int a = source[i], b = source[i + 1], c = source[i + 2];
                    int ab = Mid(a, b), bc = Mid(b, c), ca = Mid(c, a);
                    // The three corner triangles and the centre triangle keep the source
                    // triangle's winding.
                    triangles.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
                }
                mesh.vertices = v.ToArray();
                mesh.normals = n.ToArray();
                mesh.uv = uv.ToArray();
                mesh.triangles = triangles.ToArray();
            }
        }
    }

    internal static class MobySkin
    {
        /// <summary>
        /// A scar band spans z from Start to End. At(t) gives its angle around the body in radians
        /// at fraction t, drifting with Slant and a small wobble.
        /// </summary>
        internal readonly struct Scar
        {
            internal readonly float Start, End, Angle, Slant, Width;

            internal Scar(float start, float end, float angle, float slant, float width)
            {
                Start = start;
                End = end;
                Angle = angle;
                Slant = slant;
                Width = width;
            }

            internal float At(float t) => Angle + Slant * t + 0.045f * Mathf.Sin(t * 8.1f + Start);
        }

        internal static readonly Scar[] Scars =
        {
            new Scar(-5.8f, 3.4f, 0.48f, 0.45f, 0.028f), new Scar(-2.8f, 7.5f, 2.70f, -0.62f, 0.024f),
            new Scar(2.9f, 9.1f, -0.24f, 0.30f, 0.035f), new Scar(0.8f, 6.8f, 3.47f, -0.30f, 0.027f),
            new Scar(-6.2f, -0.7f, 1.08f, 0.48f, 0.023f), new Scar(4.3f, 8.8f, 0.80f, -0.42f, 0.022f),
            new Scar(-3.7f, 3.8f, 4.05f, -0.32f, 0.028f), new Scar(1.8f, 6.6f, 2.10f, 0.34f, 0.025f)
        };

        /// <summary>
        /// Averages two Perlin samples taken on skewed coordinate pairs, so the value varies along
        /// all three axes.
        /// </summary>
        private static float Noise(Vector3 p, float scale)
        {
            p *= scale;
            return (Mathf.PerlinNoise(p.x + 19f, p.z + p.y * 0.43f + 43f) +
                Mathf.PerlinNoise(p.y + 71f, p.z - p.x * 0.37f + 23f)) * 0.5f;
        }

        /// <summary>
        /// macro picks a shade between light and dark grey. medium and fine scale brightness by
        /// 0.87 up to about 1.16, and are returned so Body can reuse them.
        /// </summary>
        private static Color Base(Vector3 p, out float medium, out float fine)
        {
            float macro = Noise(p, 0.78f);
            medium = Noise(p, 3.1f);
            fine = Noise(p, 15f);
            Color color = Color.Lerp(new Color(0.61f, 0.62f, 0.59f),
                new Color(0.28f, 0.32f, 0.33f), Mathf.SmoothStep(0f, 0.79f, Mathf.InverseLerp(0.38f, 0.62f, macro)));
            color *= 0.87f + medium * 0.19f + fine * 0.10f;
            color.a = 1f;
            return color;
        }

        /// <summary>
        /// a is the angle around the body in radians. v maps to z from -9 to 10.65; for example, v
        /// = 0.5 gives z = 0.825.
        /// </summary>
        internal static Color Body(float a, float v)
        {
            float c = Mathf.Cos(a), s = Mathf.Sin(a), z = v * 19.65f - 9f;
            Color color = Base(WhaleShape.BodySurface(z, a), out float medium, out float fine);
            // Darkens the underside where sin a is below about 0.08, in patches picked out by the
            // medium noise.
            float keel = Mathf.Clamp01(-s * 0.65f + 0.05f) * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.48f, 0.72f, medium));
            color = Color.Lerp(color, new Color(0.34f, 0.33f, 0.29f), keel * 0.40f);
            float countershading = Mathf.Pow(Mathf.Max(0f, Mathf.Cos(a * 29f + z * 0.78f + medium * 3f)), 16f);
            float darkCap = Mathf.Clamp01((0.36f - fine) * 5f);
            color *= 1f - countershading * 0.11f * Mathf.Clamp01((9.7f - z) / 3f) - darkCap * 0.08f;

            foreach (Scar scar in Scars)
            {
                // Fraction along the scar; points outside its z span are left unchanged.
                float t = (z - scar.Start) / (scar.End - scar.Start);
                if (t < 0f || t > 1f) continue;
                // Wrapped angular distance in radians between the point and the scar's centre
                // line.
                float d = Mathf.Abs(Mathf.DeltaAngle(a * Mathf.Rad2Deg, scar.At(t) * Mathf.Rad2Deg)) * Mathf.Deg2Rad;
                float tip = Mathf.Sin(t * Mathf.PI);
                // The scar narrows to 35% of its width at both ends.
                float width = scar.Width * (0.35f + 0.65f * tip);
                float cut = Mathf.Clamp01(1f - d / width);
                // A lighter ridge peaks at 1.6 widths from the centre line, outside the dark cut.
                float lip = Mathf.Clamp01(1f - Mathf.Abs(d - width * 1.6f) / (width * 0.9f));
                color = Color.Lerp(color, new Color(0.65f, 0.62f, 0.56f), lip * 0.78f * tip);
                color = Color.Lerp(color, new Color(0.29f, 0.26f, 0.24f), cut * 0.85f * tip);
            }

            // Fades in from z 2.5 to 4 and out from 9 to 9.8. Grooves appear where |cos a| matches
            // the mouth line on the underside.
            float gula = Mathf.Clamp01((z - 2.5f) / 1.5f) * Mathf.Clamp01((9.8f - z) / 0.8f);
            float grooves = Mathf.Clamp01(1f - Mathf.Abs(Mathf.Abs(c) -
                Mathf.Abs(Mathf.Cos(WhaleShape.MouthAngle(z, 1f)))) / 0.065f) * Mathf.Clamp01(-s * 3f) * gula;
            color = Color.Lerp(color, new Color(0.68f, 0.64f, 0.55f), grooves * 0.70f);
            // From z -7.55 back to -9 the colour blends into the one sampled at the fluke stock
            // position.
            if (z < -7.55f)
            {
                Vector3 stock = MobyFlukes.Stock(z, a);
                color = Color.Lerp(color, Base(new Vector3(stock.x, 0f, z), out _, out _),
                    WhaleMotion.Smooth(Mathf.InverseLerp(-7.55f, -9f, z)));
            }
            color.a = 1f;
            return color;
        }

        internal static Color Face(float u, float v)
        {
            // Maps uv onto a patch about 3.2 wide and 4.7 tall. Its depth pulls back 0.425 near
            // the patch edge, where inside approaches 1.
            float x = (u - 0.5f) * 3.2f, y = 0.12f + (v - 0.5f) * 4.7f;
            float inside = Mathf.Max(Mathf.Abs(x) / 1.45f, Mathf.Abs(y - 0.12f) / 2.2f);
            float z = 10.075f - 0.425f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.86f, 1f, inside));
            return Base(new Vector3(x, y, z), out _, out _);
        }

        internal static Color Fin(float u, float v) => Base(new Vector3(u * 12f - 6f, 0f, v * 7f - 13f), out _, out _);

        /// <summary>
        /// Finite-difference normal from an angle tangent and a z tangent; swapping the
        /// cross-product operands flips its direction.
        /// </summary>
        internal static Vector3 Normal(float z, float a)
        {
            Vector3 point = WhaleShape.BodySurface(z, a);
            return Vector3.Cross(WhaleShape.BodySurface(z, a + 0.005f) - point,
                WhaleShape.BodySurface(z + 0.005f, a) - point).normalized;
        }
    }

    /// <summary>
    /// Advance must run once per frame before Frame, Feather or LobeFlex read the shared phase,
    /// effort and turn state.
    /// </summary>
    internal sealed class MobySpine
    {
        /// <summary>
        /// NaN marks that no frame has been seen yet.
        /// </summary>
        private float lastTime = float.NaN;
        private float phase, effort, board, direction, trunkTurn, caudalTurn, speedFraction, previousFrequency;
        private const float Cycle = Mathf.PI * 2f;

        internal void Advance(float time, float dt, float speed, float swim, float ram, float turn, float boarding)
        {
            speedFraction = Mathf.Clamp01(speed / 4f);
            // Radians per time unit: 2π × 0.205 ≈ 1.29 at rest, rising to 2π × 0.42 at speed 4;
            // ram raises it further.
            float frequency = Cycle * Mathf.Lerp(0.205f, 0.42f, speedFraction + 0.12f * ram);
            // Resets on the first call, when time runs backwards, or after a gap longer than
            // max(0.5, 2·dt), instead of integrating across the jump.
            if (float.IsNaN(lastTime) || time < lastTime || time - lastTime > Mathf.Max(0.5f, dt * 2f))
            {
                phase = 0f;
                direction = trunkTurn = caudalTurn = turn;
            }
            else
            {
                // Integrates frequency with the trapezoid rule. It wraps at three cycles because
                // Load uses cos(phase / 3), whose period is exactly that, so Load never jumps.
                phase = Mathf.Repeat(phase + Mathf.Max(0f, dt) * 0.5f * (previousFrequency + frequency), Cycle * 3f);
                // Three chained exponential smoothers, so a turn reaches the trunk and then the
                // tail later. The exp form keeps the rates independent of frame rate.
                direction = Mathf.Lerp(direction, turn, 1f - Mathf.Exp(-dt * 4.5f));
                trunkTurn = Mathf.Lerp(trunkTurn, direction, 1f - Mathf.Exp(-dt * 2.1f));
                caudalTurn = Mathf.Lerp(caudalTurn, trunkTurn, 1f - Mathf.Exp(-dt * 1.65f));
            }
            previousFrequency = frequency;
            lastTime = time;
            effort = swim * Mathf.Lerp(0.55f, 1f, speedFraction) * (1f + 0.16f * ram);
            board = boarding;
        }

        /// <summary>
        /// calm peaks once every three strokes and cuts effort by up to 78% at rest. At full speed
        /// the cut falls to 0.78 × 0.12 of calm.
        /// </summary>
        private float Load(float lag)
        {
            float calm = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.22f, 0.88f, Mathf.Cos((phase - lag) / 3f)));
            return effort * (1f - 0.78f * calm * (1f - speedFraction * 0.88f));
        }

        private float Stroke(float progress)
        {
            float angle = phase - progress;
            // Slight second and third harmonics make the oscillation asymmetric and elastic.
            return Mathf.Sin(angle) + 0.19f * Mathf.Sin(2f * angle + 0.35f) - 0.055f * Mathf.Sin(3f * angle - 0.40f);
        }

        internal Quaternion Frame(float z)
        {
            // c is 0 at the skull (z 3.5) and 1 at z -8. ramp reaches 1 at c = 0.32. progress
            // grows toward the tail, so the wave travels backwards; at z -8 it is 3.16.
            float c = Mathf.InverseLerp(3.5f, -8f, z);
            float ramp = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(c / 0.32f));
            float progress = 0.20f + 2f * c + 0.96f * ramp;
            float wave = Load(progress);
            // Forced at the peduncle, suppressed near the head, and amplified by a
            // caudal second bending mode for anguilliform motion.
            float front = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.15f, 0.56f, c));
            float caudal = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 1f, c));
            float pitch = wave * ((5.9f + 9.0f * ramp + 28f * caudal) * Stroke(progress) -
                front * 2.2f * Stroke(progress - 0.85f));
            // Blends from trunkTurn at the head to the slower caudalTurn at the tail.
            float turning = Mathf.Lerp(trunkTurn, caudalTurn, c);
            float yaw = 9f * front * direction - (5f * c + 35f * c * c) * turning +
                wave * (1.8f + 4.5f * caudal) * Mathf.Cos(phase - progress + 0.3f);
            float roll = -direction * 4f * front + 7f * turning * caudal +
                wave * 1.6f * Mathf.Sin(phase - progress * 0.7f);

            // The pectoral section adds its own small stroke and leans into turns.
            float pectoral = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(3.5f, 1.45f, z)) *
                Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-2.5f, 0.65f, z));
            pitch += pectoral * wave * 3.4f * Stroke(progress + 0.45f);
            yaw -= pectoral * (6.8f * trunkTurn + wave * 1.6f * Mathf.Sin(phase - progress));
            roll -= pectoral * 1.8f * trunkTurn;

            // Boarding damps the bending; only the tail keeps a small part of it.
            float boardScale = Mathf.Lerp(1f, 0.14f * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-2.4f, -8f, z)), board);
            return Quaternion.Euler(pitch * boardScale, yaw * boardScale, roll * boardScale);
        }

        /// <summary>
        /// Lags at 3.2, close to the tail's progress of 3.16. Cosine puts it a quarter-cycle ahead
        /// of the tail's sine stroke.
        /// </summary>
        internal float Feather => (14f * Mathf.Cos(phase - 3.2f) + 3.0f * Mathf.Sin(2f * (phase - 3.2f))) * Load(3.2f);
        /// <summary>
        /// The lobe joint lags at 3.45 and the tip joint 0.49 further, and the tip flexes more.
        /// </summary>
        internal float LobeFlex(int joint) => (joint == 0 ? 5.5f : 9.0f) * Stroke(3.45f + 0.49f * joint) * Load(3.45f);
    }
}
