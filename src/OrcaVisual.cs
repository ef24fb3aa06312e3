/*
 * Builds a procedural orca from generated meshes and animates it every frame by bending it along a
 * spine. Build creates everything under one root: two deformed skins (body and dorsal fin) whose
 * rest vertices are kept, and rigid parts on pivot transforms for the flukes, jaw, palate,
 * paddles, eyes, teeth and blowhole. LateUpdate reads the sibling OrcaCreature and calls Pose.
 * Pose advances a swim phase, fills a 33-point chain of spine positions and rotations, redeforms
 * every skin vertex through Deform and re-places each pivot through Place. Deform and Place read
 * that chain through Frame, so Build ends with a Pose call to fill it.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling
{
    public sealed class OrcaVisual : MonoBehaviour
    {
        /// <summary>
        /// For each deformed mesh, Rest holds the vertices as built. Every Pose maps them through
        /// Deform into Work and writes Work back to Mesh.
        /// </summary>
        private sealed class Skin
        {
            internal Mesh Mesh;
            internal Vector3[] Rest;
            internal Vector3[] Work;
        }

        private Transform root;
        private Transform tail;
        private Transform jaw;
        private Transform left;
        private Transform right;
        private Transform blow;
        private Material bodyMaterial;
        private Texture2D texture;
        private OrcaCreature creature;
        private readonly List<Skin> skins = new List<Skin>();
        private readonly List<Mesh> meshes = new List<Mesh>();
        private readonly List<Material> materials = new List<Material>();
        /// <summary>
        /// Spine chain. Index 0 is the head joint at z 1.6, and each later point sits 0.175 behind
        /// the one before, so 32 steps span 5.6 units, down to the rear cap at z -4.
        /// </summary>
        private readonly Vector3[] centers = new Vector3[33];
        private readonly Quaternion[] frames = new Quaternion[33];
        private readonly List<Transform> eyes = new List<Transform>();
        private readonly List<Vector3> eyeRest = new List<Vector3>();
        private readonly List<Renderer> teeth = new List<Renderer>();
        /// <summary>
        /// Swim stroke angle in radians. The field after it holds the time of the last Pose; -1
        /// means Pose has not run yet.
        /// </summary>
        private float phase;
        private float previous = -1f;
        private float lastYaw;
        /// <summary>
        /// Smoothed yaw rate in the range -1..1, passed to Pose as bank.
        /// </summary>
        private float turn;
        /// <summary>
        /// Eases toward the requested speed at up to 5 units per second. Starts at 6, the same
        /// default LateUpdate uses when there is no creature.
        /// </summary>
        private float strokeSpeed = 6f;
        private int palette;

        internal Transform Model => root;
        internal Transform Jaw => jaw;
        internal Transform Tail => tail;
        internal Transform Blowhole => blow;
        internal float TailRise => tail.localPosition.y;
        /// <summary>
        /// The point lies 2.1 ahead of the head joint, so Frame carries it rigidly on the head
        /// rotation. The result is centers[0].y plus the rise along the pitched forward axis.
        /// </summary>
        internal float NoseRise => Deform(new Vector3(0, 0, 3.7f)).y;
        internal int Palette => palette;

        private void Start()
        {
            // No model is built in batch mode. Build returns early once root exists, so calling it
            // again has no effect.
            if (!Application.isBatchMode) Build();
        }

        internal void Build()
        {
            if (root != null) return;
            creature = GetComponent<OrcaCreature>();
            // Seeds yaw tracking so the first LateUpdate measures no turn.
            lastYaw = transform.eulerAngles.y;
            root = new GameObject("Original northern orca").transform;
            root.SetParent(transform, false);
            // This material starts white because PaletteTexture, which writes into it, supplies
            // the color.
            bodyMaterial = Surface(Color.white);
            Material black = Surface(new Color(0.045f, 0.062f, 0.078f));
            Material ivory = Surface(new Color(0.82f, 0.82f, 0.7f));
            Material red = Surface(new Color(0.15f, 0.1f, 0.12f));
            PaletteTexture(1);
            Mesh body = Body();
            AddSkin("Continuous muscular orca skin", body, bodyMaterial);
            AddSkin("Embedded dorsal fin", Dorsal(), black);
            // Pose re-places each pivot with these same rest coordinates, so a change here must be
            // mirrored there.
            tail = Pivot("Fluke root", new Vector3(0, 0, -3.8f));
            Part("Broad notched flukes", Blade(new[] {
                new Vector3(0, 0, .2f), new Vector3(-.7f, .02f, .05f), new Vector3(-1.75f, .12f, -.65f),
                new Vector3(-1.65f, .02f, -.9f), new Vector3(-.85f, -.03f, -.8f), new Vector3(0, 0, -.5f),
                new Vector3(.85f, -.03f, -.8f), new Vector3(1.65f, .02f, -.9f), new Vector3(1.75f, .12f, -.65f),
                new Vector3(.7f, .02f, .05f)}, .09f), tail, black);
            jaw = Pivot("Recessed hinged lower jaw", new Vector3(0, -.22f, 1.8f));
            List<Vector3> cross = new List<Vector3>();
            List<float> widths = new List<float>();
            // Jaw profile: 15 samples from z 0 to 2.02. Width tapers from 0.73 to 0.04 along
            // amount^1.9; amount 0.5 gives about 0.545.
            for (int i = 0; i < 15; i++)
            {
                float amount = i / 14f;
                cross.Add(new Vector3(0, -.13f + amount * .04f, amount * 2.02f));
                widths.Add(Mathf.Lerp(.73f, .04f, Mathf.Pow(amount, 1.9f)));
            }
            Part("Ivory lower jaw", MarineVisual.Tube(cross, widths, 20, .25f), jaw, ivory);
            Part("Inner lower mouth", Blade(new[] {
                new Vector3(-.63f, .08f, 0), new Vector3(-.4f, .02f, 1.2f),
                new Vector3(-.13f, -.045f, 1.85f), new Vector3(0, -.07f, 2.02f),
                new Vector3(.13f, -.045f, 1.85f), new Vector3(.4f, .02f, 1.2f),
                new Vector3(.63f, .08f, 0)}, .025f), jaw, red);
            // The end of Build renames this pivot, and Pose finds it by the new name.
            Transform top = Pivot("Upper palate", new Vector3(0, -.28f, 1.8f));
            Part("Dark upper palate", Blade(new[] {
                new Vector3(-.65f, 0, 0), new Vector3(-.54f, 0, 1.2f),
                new Vector3(-.2f, 0, 1.85f), new Vector3(0, 0, 2.02f),
                new Vector3(.2f, 0, 1.85f), new Vector3(.54f, 0, 1.2f),
                new Vector3(.65f, 0, 0)}, .025f), top, red);
            // side takes the values -1 and then 1, mirroring x for left and right.
            for (int side = -1; side <= 1; side += 2)
            {
                Transform fin = Pivot(side < 0 ? "Left paddle fin" : "Right paddle fin", new Vector3(side * .85f, -.5f, 1));
                if (side < 0) left = fin; else right = fin;
                Part("Rounded steering paddle", Blade(new[] {
                    new Vector3(0, 0, .4f), new Vector3(side * .65f, -.12f, .25f),
                    new Vector3(side * 1.25f, -.32f, -.5f), new Vector3(side * 1.3f, -.35f, -1),
                    new Vector3(side * .95f, -.3f, -1.25f), new Vector3(side * .45f, -.13f, -1.05f),
                    new Vector3(0, 0, -.25f)}, .08f), fin, black);
                Transform eye = Primitive("Eye below and ahead of eye patch", new Vector3(side * .79f, .02f, 2.35f), new Vector3(.09f, .1f, .12f), black, root);
                // Rest positions are kept so Pose can re-place each eye on the bent spine.
                eyes.Add(eye); eyeRest.Add(eye.localPosition);
                // Ten tooth pairs per side, with z running from 0.25 to 1.69. local = z / 2.02
                // reuses the jaw profile, so lower teeth sit at 88% of its width. For example, i 5
                // gives z 1.05 and x about ±0.47.
                for (int i = 0; i < 10; i++)
                {
                    float amount = i / 10f;
                    float z = .25f + amount * 1.6f, local = z / 2.02f;
                    float width = Mathf.Lerp(.73f, .04f, Mathf.Pow(local, 1.9f));
                    float x = side * width * .88f;
                    Transform lower = Part("Lower conical tooth", Cone(.06f, .17f, 7), jaw, ivory);
                    lower.localPosition = new Vector3(x, -.13f + local * .04f + width * .1187f, z);
                    // Upper teeth are flipped to point down and set 0.07 further forward.
                    Transform upper = Part("Upper conical tooth", Cone(.073f, .18f, 7), top, ivory);
                    upper.localPosition = new Vector3(x, 0, z + .07f);
                    upper.localRotation = Quaternion.Euler(180, 0, 0);
                    // Collected so Pose can hide the teeth while the mouth is nearly closed.
                    teeth.Add(lower.GetComponent<Renderer>()); teeth.Add(upper.GetComponent<Renderer>());
                }
            }
            // Sits 0.015 below the skin top, using the HeadTop formula that matches the body mesh.
            blow = Primitive("Blowhole flush with head", new Vector3(0, HeadTop(2.05f) - .015f, 2.05f), new Vector3(.23f, .035f, .16f), black, root);
            // The rename must come before Pose, which looks the palate up with root.Find. Pose
            // then fills the spine chain at time 0, speed 6, level 1, with nothing else active.
            top.name = "Upper palate attached"; Pose(0, 6, 0, 0, 0, 0, 1, -1);
        }

        private Material Surface(Color c)
        {
            // Each call clones a fresh material and strips its gloss and normal maps and keywords,
            // giving a matte surface tinted by c. It is tracked for OnDestroy.
            Material m = RigVisual.CloneNativeMaterial(null, RigMaterialKind.Rope);
            m.name = "BA matte northern orca";
            foreach (string map in new[] { "_MetallicGlossMap", "_SpecGlossMap", "_BumpMap" })
                if (m.HasProperty(map)) m.SetTexture(map, null);
            foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_SPECGLOSSMAP", "_EMISSION" }) m.DisableKeyword(keyword);
            foreach (string property in new[] { "_Glossiness", "_Smoothness", "_Metallic", "_GlossMapScale" }) if (m.HasProperty(property)) m.SetFloat(property, 0);
            m.SetTexture("_MainTex", Texture2D.whiteTexture); m.SetColor("_Color", c); materials.Add(m); return m;
        }

        private void PaletteTexture(int level)
        {
            palette = Mathf.Clamp(level, 1, 3);
            // Created once and rewritten when the palette changes.
            if (texture == null) texture = new Texture2D(256, 256, TextureFormat.RGBA32, true) { name = "Original northern countershading and scars", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat };
            Color[] pixels = new Color[256 * 256];
            Color slate = palette == 1 ? new Color(0.075f, 0.095f, 0.115f) : palette == 2 ? new Color(0.1f, 0.15f, 0.2f) : new Color(0.17f, 0.18f, 0.2f);
            for (int y = 0; y < 256; y++)
            {
                // Rows map to body z from -4 to 3.85 and columns to the angle around the body,
                // matching the body UVs. So sin of the angle is the vertical side of the
                // cross-section.
                float z = Mathf.Lerp(-4f, 3.85f, y / 255f);
                for (int x = 0; x < 256; x++)
                {
                    float u = x / 255f * Mathf.PI * 2f;
                    float sin = Mathf.Sin(u), cos = Mathf.Cos(u);
                    // Belly boundary: base -0.55, raised up to 0.33 toward the head between z 1.2
                    // and 2.1, plus up to 0.35 near z -1.65. Points with sin below it are light.
                    float ventralLimit = -0.55f + 0.33f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.2f, 2.1f, z)) + 0.35f * Mathf.Exp(-Mathf.Pow((z + 1.65f) / 0.85f, 4f));
                    bool white = sin < ventralLimit;
                    // A light ellipse centered at z 1.95 and sin 0.38. It is kept only where |cos|
                    // > 0.7, which places it on the two flanks.
                    bool patch = Mathf.Pow((z - 1.95f) / 0.64f, 2f) + Mathf.Pow((sin - .38f) / .19f, 2f) < 1 && Mathf.Abs(cos) > .7f;
                    // A grayer band on the back between z -1.65 and -0.4; its lower edge wavers
                    // with sin(4z).
                    bool saddle = z < -.4f && z > -1.65f && sin > .6f + .18f * Mathf.Sin(z * 4f);
                    float noise = .88f + Mathf.PerlinNoise(x * .31f, y * .23f) * .13f;
                    Color c = white || patch ? new Color(.83f, .84f, .78f) : saddle ? Color.Lerp(slate, new Color(.48f, .53f, .56f), .7f) : slate;
                    float scarPhase = Mathf.Abs(Mathf.Sin(z * 6.7f + u * 13));
                    // Thin gray streaks where |sin(6.7z + 13u)| is near zero. They appear only on
                    // dark skin between z -0.5 and 2.7, and only where coarser noise exceeds 0.6.
                    if (!white && !patch && z > -.5f && z < 2.7f && scarPhase < .025f && Mathf.PerlinNoise(x * .06f, y * .1f) > .6f) c = Color.Lerp(c, Color.gray, .5f);
                    pixels[y * 256 + x] = c * noise;
                }
            }
            // Apply uploads the pixels and rebuilds the mipmaps requested at creation.
            texture.SetPixels(pixels); texture.Apply(); bodyMaterial.SetTexture("_MainTex", texture);
        }

        private static float Radius(float z)
        {
            // The radius is smoothstepped between knots. For example, z 0.5 lies halfway between 0
            // and 1, giving 1.10. Below -4 InverseLerp clamps to 0.13, and beyond 3.85 the result
            // is 0.04.
            float[] zs = { -4, -3.5f, -2.8f, -2, -1, 0, 1, 1.8f, 2.5f, 3.1f, 3.55f, 3.85f };
            float[] rs = { .13f, .21f, .35f, .65f, .9f, 1.08f, 1.12f, 1.02f, .8f, .62f, .42f, .04f };
            for (int i = 1; i < zs.Length; i++) if (z <= zs[i]) return Mathf.Lerp(rs[i - 1], rs[i], Mathf.SmoothStep(0, 1, Mathf.InverseLerp(zs[i - 1], zs[i], z)));
            return .04f;
        }

        private static float CenterY(float z)
        {
            // Raises the centerline by 0.12 between z 1.4 and 1.8 and drops it by 0.37 from 3.1 to
            // the snout tip.
            return .12f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.4f, 1.8f, z))
                - .37f * Mathf.SmoothStep(0, 1, Mathf.InverseLerp(3.1f, 3.85f, z));
        }

        /// <summary>
        /// Equals the body vertex at angle 90 degrees: radius scaled by 0.95, plus the centerline.
        /// </summary>
        private static float HeadTop(float z) { return Radius(z) * .95f + CenterY(z); }

        private static Mesh Body()
        {
            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uvs = new List<Vector2>();
            List<int> triangles = new List<int>();
            // 57 rings of 33 vertices each. Segment 32 repeats segment 0 with u = 1 so the texture
            // wraps, which is why indices use a stride of 33.
            for (int ring = 0; ring < 57; ring++)
            {
                for (int segment = 0; segment <= 32; segment++)
                {
                    float z = Mathf.Lerp(-4, 3.85f, ring / 56f), angle = segment / 32f * Mathf.PI * 2;
                    float radius = Radius(z);
                    vertices.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius * .95f + CenterY(z), z));
                    uvs.Add(new Vector2(segment / 32f, ring / 56f));
                    if (ring < 56 && segment < 32)
                    {
                        int a = ring * 33 + segment;
                        triangles.AddRange(new[] { a, a + 1, a + 33, a + 1, a + 34, a + 33 });
                    }
                }
            }
            // Each end gets a center vertex fanned to its ring, with the triangle order reversed
            // at the front end.
            for (int cap = 0; cap < 2; cap++)
            {
                int start = cap == 0 ? 0 : 56 * 33, center = vertices.Count;
                float z = cap == 0 ? -4 : 3.85f;
                vertices.Add(new Vector3(0, CenterY(z), z)); uvs.Add(new Vector2(0, cap));
                for (int segment = 0; segment < 32; segment++)
                {
                    int a = start + segment, b = a + 1;
                    triangles.AddRange(cap == 0 ? new[] { center, b, a } : new[] { center, a, b });
                }
            }
            Mesh mesh = new Mesh { name = "Seam-safe continuous northern skin" };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uvs); mesh.SetTriangles(triangles, 0);
            // Forward of z 1.5, the floor blends from the natural bottom to y -0.3 by z 2.3. Lower
            // vertices are lifted to it, flattening the chin.
            Vector3[] shaped = mesh.vertices;
            for (int i = 0; i < shaped.Length; i++) if (shaped[i].z > 1.5f)
            {
                float floor = Mathf.Lerp(CenterY(shaped[i].z) - Radius(shaped[i].z) * .95f, -.3f, Mathf.SmoothStep(0, 1, Mathf.InverseLerp(1.5f, 2.3f, shaped[i].z)));
                if (shaped[i].y < floor) shaped[i].y = floor;
            }
            mesh.vertices = shaped; mesh.RecalculateNormals(); return mesh;
        }

        private static Mesh Dorsal()
        {
            float[] zs = { .55f, .35f, .12f, -.08f, -.2f, -.32f, -.42f, -.55f, -.75f, -1, -1.2f };
            float[] heights = { 0, .2f, .65f, 1.2f, 1.62f, 1.72f, 1.55f, .95f, .35f, .12f, 0 };
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
            for (int ring = 0; ring < zs.Length; ring++)
            {
                // The base sits 0.1 below the body top, burying the fin root. Each ring runs: wide
                // base, narrow tip, narrow tip, wide base.
                float baseY = HeadTop(zs[ring]) - .1f;
                v.Add(new Vector3(-.16f, baseY, zs[ring]));
                v.Add(new Vector3(-.022f, baseY + heights[ring], zs[ring]));
                v.Add(new Vector3(.022f, baseY + heights[ring], zs[ring]));
                v.Add(new Vector3(.16f, baseY, zs[ring]));
                if (ring != zs.Length - 1)
                    for (int side = 0; side < 4; side++)
                    {
                        // The % 4 closes the loop, so the base edge is bridged too.
                        int a = ring * 4 + side, b = ring * 4 + (side + 1) % 4;
                        t.AddRange(new[] { a, b, a + 4, b, b + 4, a + 4 });
                    }
            }
            Mesh m = new Mesh { name = "Continuous rooted dorsal" };
            m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); return m;
        }

        internal static Mesh Blade(Vector3[] edge, float thickness)
        {
            List<Vector3> v = new List<Vector3>(); List<int> t = new List<int>();
            Vector3 center = Vector3.zero; foreach (Vector3 p in edge) center += p; center /= edge.Length;
            // Shoelace sum in the xz plane; its sign tells which way the edge runs.
            float winding = 0; for (int i = 0; i < edge.Length; i++) { Vector3 a = edge[i], b = edge[(i + 1) % edge.Length]; winding += a.x * b.z - b.x * a.z; }
            // Two fans share the edge, one to a center raised by thickness and one to a center
            // lowered by it. The triangle order flips with both side and winding, so the faces
            // wind oppositely whichever way the edge runs.
            foreach (int side in new[] { 1, -1 })
            {
                int start = v.Count; v.Add(center + Vector3.up * thickness * side); foreach (Vector3 p in edge) v.Add(p);
                for (int i = 0; i < edge.Length; i++) { int a = start + 1 + i, b = start + 1 + (i + 1) % edge.Length; t.AddRange(side * winding < 0 ? new[] { start, a, b } : new[] { start, b, a }); }
            }
            Mesh m = new Mesh { name = "Organic paddle" }; m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); return m;
        }

        private static Mesh Cone(float r, float h, int sides)
        {
            // Vertex 0 is the apex at height h, vertex 1 the base center, followed by the rim.
            // Each step adds one side triangle and one base triangle.
            List<Vector3> v = new List<Vector3> { Vector3.up * h, Vector3.zero }; List<int> t = new List<int>();
            for (int i = 0; i < sides; i++) { float a = i * Mathf.PI * 2 / sides; v.Add(new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r)); }
            for (int i = 0; i < sides; i++) { int a = 2 + i, b = 2 + (i + 1) % sides; t.AddRange(new[] { 0, b, a, 1, a, b }); }
            Mesh m = new Mesh { name = "Original conical orca tooth" }; m.SetVertices(v); m.SetTriangles(t, 0); m.RecalculateNormals(); return m;
        }

        private Transform Primitive(string name, Vector3 p, Vector3 scale, Material material, Transform parent)
        {
            // The collider is disabled before Destroy because Destroy only takes effect at the end
            // of the frame.
            GameObject o = GameObject.CreatePrimitive(PrimitiveType.Sphere); o.name = name; o.transform.SetParent(parent, false); o.transform.localPosition = p; o.transform.localScale = scale; o.GetComponent<Collider>().enabled = false; Destroy(o.GetComponent<Collider>()); o.GetComponent<Renderer>().sharedMaterial = material; return o.transform;
        }
        private Transform Pivot(string n, Vector3 p) { Transform t = new GameObject(n).transform; t.SetParent(root, false); t.localPosition = p; return t; }
        private Transform Part(string n, Mesh m, Transform parent, Material mat) { meshes.Add(m); GameObject o = new GameObject(n, typeof(MeshFilter), typeof(MeshRenderer)); o.transform.SetParent(parent, false); o.GetComponent<MeshFilter>().sharedMesh = m; o.GetComponent<Renderer>().sharedMaterial = mat; return o.transform; }
        /// <summary>
        /// Rest and Work each come from m.vertices, which returns a new array per call, so writing
        /// Work leaves Rest intact.
        /// </summary>
        private void AddSkin(string n, Mesh m, Material mat) { Part(n, m, root, mat); skins.Add(new Skin { Mesh = m, Rest = m.vertices, Work = m.vertices }); }

        private void LateUpdate()
        {
            if (root == null) return;
            // Yaw rate in degrees per second. The frame time is floored at 0.005 s to bound it.
            float delta = Mathf.DeltaAngle(lastYaw, transform.eulerAngles.y) / Mathf.Max(.005f, Time.deltaTime);
            lastYaw = transform.eulerAngles.y;
            // Divides the rate by 95, clamps it to ±1, then eases toward it by 1 - e^(-6 dt). At
            // 60 fps each frame closes about 10% of the gap.
            turn = Mathf.Lerp(turn, Mathf.Clamp(delta / 95f, -1, 1), 1 - Mathf.Exp(-6 * Time.deltaTime));
            // Time wraps at 10000, which Pose sees as time going backward. A null creature gives
            // speed 6, a closed jaw, no lift, not dying, level 1 and not hurt.
            Pose((float)(OrcaCreature.Now % 10000), creature?.Speed ?? 6, turn, (float)(creature?.JawOpen ?? 0), (float)(creature?.TailLift ?? 0), creature?.DyingAge ?? -1, creature?.Character.GetLevel() ?? 1, creature?.Age("BA_orca_hurt") ?? -1);
        }

        internal void Pose(float time, float speed, float bank, float opening, float lift, float dying, int level, float hurt = -1)
        {
            if (root == null) return;
            if (level != palette) PaletteTexture(level);
            // Elapsed time, clamped to 0..0.2 s so hitches do not jump the stroke. It is zero on
            // the first call.
            float wall = previous < 0 ? 0 : Mathf.Clamp(time - previous, 0, .2f);
            // On the first call, or when time runs backward, phase restarts from time * 3.
            if (previous < 0 || time < previous) phase = time * 3f;
            previous = time;
            strokeSpeed = Mathf.MoveTowards(strokeSpeed, speed, wall * 5);
            // Stroke rate runs from 2.6 to 5.4 rad/s as strokeSpeed goes from 0 to 12, clamped
            // beyond. strokeSpeed 6 gives 4.0.
            phase += wall * Mathf.Lerp(2.6f, 5.4f, strokeSpeed / 12);
            // 1 while dying is negative; otherwise 1 minus OrcaRules.Smooth of half the dying age.
            // It scales the stroke and spine motion.
            float death = dying < 0 ? 1 : 1 - (float)OrcaRules.Smooth(dying / 2f);
            // A flinch lasting 0.65 s: a half-sine envelope times sin(18t). At hurt 0.325 the
            // envelope is 1 and the shake is about -0.42.
            float hit = hurt >= 0 && hurt < .65f ? Mathf.Sin(hurt / .65f * Mathf.PI) * Mathf.Sin(hurt * 18) : 0;
            float sweep = (Mathf.Sin(phase) * 1.8f + hit * 3) * death;
            // The head joint stays fixed at z 1.6 and only pitches.
            centers[0] = new Vector3(0, 0, 1.6f); frames[0] = Quaternion.Euler(sweep, 0, 0);
            for (int index = 1; index < 33; index++)
            {
                float amount = index / 32f;
                // Pitch is OrcaRules.Spine at this fraction, times death, plus lift * amount² *
                // 45, so a lift of 1 bends the tail end 45 degrees and the midpoint 11.25. Yaw
                // reaches 12 degrees per unit of bank at the tail.
                frames[index] = Quaternion.Euler((float)OrcaRules.Spine(amount, phase, strokeSpeed) * death + lift * amount * amount * 45, bank * amount * 12, 0);
                // Steps along the average of the two adjacent rotations, so bending moves later
                // points without stretching the chain.
                centers[index] = centers[index - 1] + Quaternion.Slerp(frames[index - 1], frames[index], .5f) * (Vector3.back * .175f);
            }
            foreach (Skin skin in skins)
            {
                // Skins are rebuilt from Rest every call, so deformation never accumulates.
                for (int i = 0; i < skin.Rest.Length; i++) skin.Work[i] = Deform(skin.Rest[i]);
                skin.Mesh.vertices = skin.Work; skin.Mesh.RecalculateNormals(); skin.Mesh.RecalculateBounds();
            }
            // Place resets the pivot, then rotations are multiplied on top. The flukes lag the
            // stroke by 1.1 rad with a 6 degree swing, and the jaw opens 32 degrees per unit.
            Place(tail, new Vector3(0, 0, -3.8f)); tail.localRotation *= Quaternion.Euler(Mathf.Sin(phase - 1.1f) * 6 * death, 0, 0);
            Place(jaw, new Vector3(0, -.22f, 1.8f)); jaw.localRotation *= Quaternion.Euler(opening * 32f, 0, 0);
            foreach (Renderer r in teeth) r.enabled = opening > .1f;
            Place(root.Find("Upper palate attached"), new Vector3(0, -.28f, 1.8f));
            Place(left, new Vector3(-.85f, -.5f, 1)); Place(right, new Vector3(.85f, -.5f, 1));
            // The paddles pitch opposite each other and both roll with bank.
            left.localRotation *= Quaternion.Euler(bank * 8, 0, -bank * 12); right.localRotation *= Quaternion.Euler(-bank * 8, 0, -bank * 12);
            for (int i = 0; i < eyes.Count; i++) Place(eyes[i], eyeRest[i]);
            Place(blow, new Vector3(0, HeadTop(2.05f) - .015f, 2.05f));
            // Rolls against turns by 17 degrees per unit of bank, shakes with the flinch, and adds
            // up to 80 times OrcaRules.Smooth while dying.
            root.localRotation = Quaternion.Euler(0, 0, -bank * 17 + hit * 6 + (dying < 0 ? 0 : (float)OrcaRules.Smooth(dying / 2) * 80));
        }

        internal Vector3 Deform(Vector3 point)
        {
            // Moves the point to the spine position at its z and rotates its x and y offset by the
            // spine rotation there, so cross-sections follow the bent axis.
            Frame(point.z, out Vector3 p, out Quaternion q); return p + q * new Vector3(point.x, point.y, 0);
        }
        /// <summary>
        /// Null transforms are ignored. Otherwise the pivot takes its deformed rest position and
        /// the spine rotation there.
        /// </summary>
        private void Place(Transform t, Vector3 p) { if (t == null) return; Frame(p.z, out Vector3 world, out Quaternion q); t.localPosition = Deform(p); t.localRotation = q; }
        private void Frame(float z, out Vector3 p, out Quaternion q)
        {
            // Ahead of the head joint, the head frame extends rigidly forward.
            if (z >= 1.6f) { q = frames[0]; p = centers[0] + q * (Vector3.forward * (z - 1.6f)); return; }
            // Maps z to a fractional spine index. The fluke root at -3.8 gives 30.86, lying 86% of
            // the way from point 30 to 31. The clamp and the cap at 31 land z -4 exactly on point
            // 32.
            float amount = Mathf.Clamp((1.6f - z) / 5.6f * 32f, 0, 32); int index = Mathf.Min(31, (int)amount);
            p = Vector3.Lerp(centers[index], centers[index + 1], amount - index); q = Quaternion.Slerp(frames[index], frames[index + 1], amount - index);
        }
        /// <summary>
        /// Frees the generated meshes, the materials and the texture.
        /// </summary>
        private void OnDestroy() { foreach (Mesh m in meshes) Destroy(m); foreach (Material m in materials) Destroy(m); if (texture != null) Destroy(texture); }
    }
}
