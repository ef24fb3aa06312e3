/*
 * Builds a sealed, flooded arena for a MobySession and the whirlpool effects it uses. Build
 * registers a stormy environment preset once, then creates a trigger-box water volume that reuses
 * an existing water material on a generated grid. It also lays out a ring of procedural rock
 * meshes, three wrecks, a working crafting bench and a glowing exit whirlpool, all under one
 * scenery root. Update does nothing until Build has set the session and scenery. Cleanup destroys
 * that root and every material and mesh recorded along the way. MaelstromVisual either hands its
 * strength to a MaelstromCurrent or, for the gold variant, animates foam spirals and spray itself.
 */
using BepInEx;
using System.Linq;
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// An original isolated, flooded coliseum for the sealed Drowned Court. No Plains rocks,
    /// trees, sky, herds, or terrain edits: every visible surface exists only in this realm.
    /// </summary>
    public sealed class MobyArenaVisual : MonoBehaviour
    {
        /// <summary>
        /// Runtime-created materials and meshes are recorded here so Cleanup can destroy them
        /// alongside the scenery; the default meshes behind Primitive objects are not recorded.
        /// </summary>
        private readonly List<Material> materials = new();
        private readonly List<Mesh> meshes = new();
        private GameObject scenery;
        private MobySession session;
        private WaterVolume water;
        private MaelstromVisual exit;
        /// <summary>
        /// Time.time after which the next flash may fire; it starts at zero, so the first Battle
        /// frame flashes at once.
        /// </summary>
        private float lightning;
        internal const string StormName = "BA_DrownedStorm";

        /// <summary>
        /// The exit sits 145 units toward negative z from the session centre, the same z offset
        /// used for the bench's local position in Build.
        /// </summary>
        internal Vector3 ExitPoint => session.Center + new Vector3(0, 0, -145f);

        /// <summary>
        /// Every time-of-day variant gets the same fog, ambient and sun values, so the storm's look
        /// stays fixed across the day cycle. Cold flags are cleared and alwaysDark is set.
        /// </summary>
        internal static EnvSetup CreateStorm(EnvSetup thunder)
        {
            var env = thunder.Clone();
            env.m_name = StormName;
            env.m_fogDensityDay = env.m_fogDensityNight = env.m_fogDensityMorning = env.m_fogDensityEvening = .0022f;
            env.m_fogColorDay = env.m_fogColorNight = env.m_fogColorMorning = env.m_fogColorEvening = new Color(.16f, .23f, .28f);
            env.m_fogColorSunDay = env.m_fogColorSunNight = env.m_fogColorSunMorning = env.m_fogColorSunEvening = new Color(.27f, .34f, .39f);
            env.m_ambColorDay = env.m_ambColorNight = new Color(.45f, .5f, .55f);
            env.m_lightIntensityDay = .75f;
            env.m_lightIntensityNight = .65f;
            env.m_sunColorDay = env.m_sunColorNight = new Color(.72f, .8f, .86f);
            env.m_windMin = .65f;
            env.m_windMax = .9f;
            env.m_isCold = false;
            env.m_isColdAtNight = false;
            env.m_alwaysDark = true;
            return env;
        }

        internal void Build(MobySession owner)
        {
            session = owner;
            scenery = new GameObject("The Drowned Court — isolated ocean dungeon");
            scenery.transform.SetParent(transform, false);
            // The GetEnv check keeps repeated Build calls from appending the storm preset a second
            // time.
            if (EnvMan.instance.GetEnv(StormName) == null)
                EnvMan.instance.AppendEnvironment(CreateStorm(EnvMan.instance.GetEnv("ThunderStorm")));

            // The arena borrows the surface material of an existing water volume below y 1000; if
            // none exists, Build throws before any water is made.
            var nativeWater = WaterVolume.Instances.FirstOrDefault(w => w != null && w.m_waterSurface != null && w.transform.position.y < 1000f);
            if (nativeWater == null)
                throw new System.InvalidOperationException("Native water material unavailable for Moby realm");

            var waterObj = new GameObject("Native arena water", typeof(BoxCollider));
            waterObj.transform.SetParent(scenery.transform, false);
            // The WaterVolume layer is assigned so water queries that filter by layer can find
            // this trigger.
            waterObj.layer = LayerMask.NameToLayer("WaterVolume");
            var box = waterObj.GetComponent<BoxCollider>();
            box.isTrigger = true;
            // With a height of 300 and a centre at -90, the box spans local y -240 to +60 and 650
            // units on each horizontal side.
            box.size = new Vector3(650, 300, 650);
            box.center = new Vector3(0, -90f, 0);

            var surface = new GameObject("Storm sea", typeof(MeshFilter), typeof(MeshRenderer));
            surface.transform.SetParent(waterObj.transform, false);
            // A 2200-wide grid with 128 divisions has 129 × 129 = 16641 vertices and extends well
            // past the 650-wide water box.
            var mesh = Plane(2200, 128);
            meshes.Add(mesh);
            surface.GetComponent<MeshFilter>().sharedMesh = mesh;
            // The material is a new instance, so changing or destroying it leaves the borrowed
            // water's material alone.
            var mat = new Material(nativeWater.m_waterSurface.sharedMaterial);
            materials.Add(mat);
            surface.GetComponent<MeshRenderer>().sharedMaterial = mat;
            water = waterObj.AddComponent<WaterVolume>();
            water.m_forceDepth = 1f;
            water.m_heightmap = null;
            water.m_useGlobalWind = true;
            water.m_waterSurface = surface.GetComponent<MeshRenderer>();
            var dark = Surface(new Color(.10f, .14f, .17f));
            var wet = Surface(new Color(.23f, .29f, .31f));
            var wood = Surface(new Color(.20f, .12f, .075f));
            materials.AddRange(new[] { dark, wet, wood });
            // Original open arena: broad Plains-sized coliseum with no enclosed dome.
            for (int i = 0; i < 56; i++)
            {
                // Fifty-six pillars form the coliseum ring. For example, with i = 1 the angle is
                // about 0.112 rad, the radius is 218 + sin(2.7) × 9 ≈ 221.8 and the height is 25 +
                // 13.7 = 38.7, which places the pillar's y at 38.7 × 0.25 − 6 ≈ 3.7.
                float angle = i / 56f * Mathf.PI * 2f;
                float radius = 218f + Mathf.Sin(i * 2.7f) * 9f;
                float height = 25f + Mathf.Repeat(i * 13.7f, 31f);
                // Width cycles through 15, 18, 21 and 24 with i % 4, every fourth pillar uses the
                // wet material, and i × 17 varies the rock silhouette.
                var rock = Rock("Storm-worn basalt", new Vector3(Mathf.Sin(angle) * radius, height * .25f - 6f, Mathf.Cos(angle) * radius), new Vector3(15 + i % 4 * 3, height, 18), i % 4 == 0 ? wet : dark, i * 17);
                rock.transform.localRotation = Quaternion.Euler(0, -angle * Mathf.Rad2Deg, Mathf.Sin(i) * 8);
                // A lower, wider ridge sits at a fixed radius of 238, just outside the pillar
                // ring.
                Rock("Outer reef ridge", new Vector3(Mathf.Sin(angle) * 238, 1, Mathf.Cos(angle) * 238), new Vector3(36, 18 + i % 5 * 2, 35), dark, i * 33);
            }
            for (int s = 0; s < 3; s++)
            {
                // The three wrecks sit 151 units out, at 40, 160 and 280 degrees.
                float angle = (s * 120 + 40) * Mathf.Deg2Rad;
                var p = new Vector3(Mathf.Sin(angle) * 151, -1, Mathf.Cos(angle) * 151);
                Rock("Wreck reef", p, new Vector3(17, 5, 12), dark, s + 80);
                for (int rib = 0; rib < 7; rib++)
                    for (int side = -1; side <= 1; side += 2)
                        Primitive("Broken hull rib", PrimitiveType.Cube, p + new Vector3(side * (2.5f + .15f * rib), 2, rib * 2 - 6), new Vector3(.45f, 5, .5f), wood).transform.localRotation = Quaternion.Euler(0, s * 120, side * -22);
                Primitive("Shattered mast", PrimitiveType.Cylinder, p + new Vector3(0, 6, 0), new Vector3(.5f, 8, .5f), wood).transform.localRotation = Quaternion.Euler(13, 0, 20);
            }
            // Passing gold = true makes Create build the foam visuals instead of attaching a
            // current. Reparenting with worldPositionStays keeps the exit at ExitPoint, and
            // Cleanup then destroys it along with the scenery.
            exit = MaelstromVisual.Create(ExitPoint, 10f, true);
            exit.transform.SetParent(scenery.transform, true);
            exit.SetIntensity(.8f);
            var bench = new Vector3(-24, 2, -145);
            Rock("Shipwright's refuge", bench - Vector3.up * 2, new Vector3(17, 10, 14), dark, 91);
            Primitive("Old repair deck", PrimitiveType.Cube, bench + Vector3.up, new Vector3(12, .5f, 10), wood);
            // The cube named piece_workbench becomes a CraftingStation that copies its name and
            // icon from the native workbench prefab. Fire and roof requirements are off, and the
            // roof-check and connection points are the cube itself.
            var furniture = Primitive("piece_workbench", PrimitiveType.Cube, bench + new Vector3(0, 2, 0), new Vector3(2.5f,.3f,1.1f), wood);
            for (int side = -1; side <= 1; side += 2)
                for (int end = -1; end <= 1; end += 2)
                    Primitive("Bench trestle", PrimitiveType.Cube, bench + new Vector3(side, .8f, end * .4f), new Vector3(.22f, 2, .22f), wood);
            var station = furniture.AddComponent<CraftingStation>();
            var native = Jotunn.Managers.PrefabManager.Instance.GetPrefab("piece_workbench").GetComponent<CraftingStation>();
            station.m_name = native.m_name;
            station.m_icon = native.m_icon;
            station.m_rangeBuild = 32f;
            station.m_craftRequireFire = false;
            station.m_craftRequireRoof = false;
            station.m_roofCheckPoint = station.transform;
            station.m_connectionPoint = station.transform;
            station.m_useDistance = 3f;
            station.m_showBasicRecipies = true;
            // Syncing transforms lets physics queries in the same frame see the colliders just
            // created.
            Physics.SyncTransforms();
        }

        /// <summary>
        /// Returns the arena water's surface height at pos, or 6000 when no water volume exists
        /// yet.
        /// </summary>
        internal float Water(Vector3 pos) => water != null ? water.GetWaterSurface(pos, 1) : 6000;

        private void Update()
        {
            if (session == null || scenery == null) return;
            // Flashes happen only during Battle. The integer Random.Range overload excludes its
            // maximum, so the gap is 8 to 16 whole seconds.
            if (session.State == MobyRealmState.Battle && Time.time > lightning)
            {
                lightning = Time.time + Random.Range(8, 17);
                // A brief point light 50 units above the centre, destroyed after 0.14 seconds.
                var light = new GameObject("Storm lightning").AddComponent<Light>();
                light.transform.position = session.Center + Vector3.up * 50;
                light.type = LightType.Point;
                light.range = 350;
                light.intensity = 5;
                light.color = new Color(.65f, .8f, 1);
                Destroy(light.gameObject, .14f);
            }
            // The exit glows fully on Victory and at 0.55 otherwise, overriding the 0.8 set in
            // Build from the first Update on.
            if (exit != null)
                exit.SetIntensity(session.State == MobyRealmState.Victory ? 1 : .55f);
        }

        /// <summary>
        /// Builds a flat grid centred on the origin with (divisions + 1)² vertices stored row by
        /// row along x, and two triangles per cell. With divisions = 2, the first cell gives
        /// triangles (0, 3, 1) and (1, 3, 4).
        /// </summary>
        private static Mesh Plane(float size, int divisions)
        {
            var v = new List<Vector3>(); var uv = new List<Vector2>(); var tris = new List<int>();
            for (int z = 0; z <= divisions; z++) for (int x = 0; x <= divisions; x++)
            {
                v.Add(new Vector3(((float)x / divisions - .5f) * size, 0, ((float)z / divisions - .5f) * size));
                uv.Add(new Vector2((float)x / divisions, (float)z / divisions));
                if (z < divisions && x < divisions)
                {
                    int i = z * (divisions + 1) + x; tris.AddRange(new[] {i, i+divisions+1,i+1,i+1,i+divisions+1,i+divisions+2});
                }
            }
            var m = new Mesh { name = "Original arena sea grid" }; m.SetVertices(v); m.SetUVs(0,uv); m.SetTriangles(tris,0); m.RecalculateNormals(); m.RecalculateBounds();
            return m;
        }

        /// <summary>
        /// Starts from a cloned native rope material, swaps in a white texture tinted by color,
        /// zeroes any gloss or metal properties present and turns off normal mapping, giving a flat
        /// matte surface.
        /// </summary>
        internal static Material Surface(Color color)
        {
            var material = RigVisual.CloneNativeMaterial(null, RigMaterialKind.Rope); material.SetTexture("_MainTex", Texture2D.whiteTexture); material.SetColor("_Color", color);
            foreach (var property in new[]{"_Glossiness","_Metallic","_Smoothness"}) if (material.HasProperty(property)) material.SetFloat(property, 0);
            material.DisableKeyword("_NORMALMAP"); return material;
        }
        /// <summary>
        /// CreatePrimitive supplies the collider. Position and scale are local to the scenery root,
        /// so Build must have created that root first.
        /// </summary>
        private GameObject Primitive(string name, PrimitiveType type, Vector3 pos, Vector3 scale, Material material)
        {
            var o = GameObject.CreatePrimitive(type); o.name = name; o.transform.SetParent(scenery.transform, false); o.transform.localPosition = pos; o.transform.localScale = scale; o.GetComponent<Renderer>().sharedMaterial = material; return o;
        }
        /// <summary>
        /// Makes a rough prism from three rings of seven vertices at y −0.5, 0 and 0.5. The top
        /// ring is narrower (0.28 versus 0.5), and each radius varies by up to ±17% driven by seed.
        /// This gives 28 side triangles and a 5-triangle top fan around vertices 14 to 20, with no
        /// bottom cap.
        /// </summary>
        private GameObject Rock(string name, Vector3 pos, Vector3 scale, Material material, int seed)
        {
            var v = new List<Vector3>(); var tris = new List<int>();
            for (int ring = 0; ring < 3; ring++)
                for (int s = 0; s < 7; s++)
                {
                    float angle = s * Mathf.PI * 2f / 7;
                    float radius = (ring == 2 ? .28f : .5f) * (1 + .17f * Mathf.Sin(seed + s * 7 + ring));
                    v.Add(new Vector3(Mathf.Cos(angle) * radius, ring / 2f - .5f, Mathf.Sin(angle) * radius));
                }
            for (int ring = 0; ring < 2; ring++)
                for (int s = 0; s < 7; s++)
                {
                    int a = ring * 7 + s, b = ring * 7 + (s + 1) % 7;
                    tris.AddRange(new[]{a,a+7,b,b,a+7,b+7});
                }
            for (int s = 1; s < 6; s++) tris.AddRange(new[]{14,14+s+1,14+s});
            var mesh = new Mesh { vertices = v.ToArray(), triangles = tris.ToArray(), name = name }; mesh.RecalculateNormals(); mesh.RecalculateBounds(); meshes.Add(mesh);
            var o = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer), typeof(MeshCollider));
            o.transform.SetParent(scenery.transform, false); o.transform.localPosition = pos; o.transform.localScale = scale;
            o.GetComponent<MeshFilter>().sharedMesh = mesh; o.GetComponent<MeshRenderer>().sharedMaterial = material; o.GetComponent<MeshCollider>().sharedMesh = mesh; return o;
        }
        /// <summary>
        /// Destroying the root removes every child object, including the exit whirlpool, whose
        /// OnDestroy frees its own foam assets; the recorded materials and meshes are then
        /// destroyed separately.
        /// </summary>
        internal void Cleanup()
        {
            if (scenery != null) Destroy(scenery);
            foreach (var m in materials) Destroy(m); foreach (var m in meshes) Destroy(m);
        }
    }

    /// <summary>Original spiralling broken-foam currents and spray without Valheim VFX clones.</summary>
    public sealed class MaelstromVisual : MonoBehaviour
    {
        /// <summary>
        /// One 100-point buffer is reused to set every spiral's positions each frame, matching each
        /// line's positionCount of 100.
        /// </summary>
        private readonly List<LineRenderer> spirals = new();
        private readonly Vector3[] foamPoints = new Vector3[100];
        private Material foam;
        private Texture2D texture;
        private ParticleSystem spray;
        private float radius;
        private float intensity;
        /// <summary>
        /// Holds the fractional number of spray particles carried between frames.
        /// </summary>
        private float emit;
        private MaelstromCurrent current;
        /// <summary>
        /// The whirlpool is raised 0.35 above center. The non-gold variant hands its behaviour to
        /// MaelstromCurrent, and Update then returns immediately.
        /// </summary>
        internal static MaelstromVisual Create(Vector3 center, float radius, bool gold = false)
        {
            var o = new GameObject(gold ? "Golden return current" : "Summoning maelstrom"); o.transform.position = center + Vector3.up*.35f;
            var visual = o.AddComponent<MaelstromVisual>(); visual.radius = radius;
            if (gold) visual.Build();
            else { visual.current = o.AddComponent<MaelstromCurrent>(); visual.current.Initialize(radius); }
            return visual;
        }
        private void Build()
        {
            // Soft-edged, animated foam texture and light spirals evoke spinning water without
            // mirroring Mistlands' electric tornado mesh, colours, sound, or particle behaviour.
            texture = new Texture2D(64,64,TextureFormat.RGBA32,false){name="Original broken sea foam"}; texture.wrapMode=TextureWrapMode.Repeat;
            // Alpha combines a vertical fade, which is zero on the top and bottom rows, with
            // thresholded Perlin noise. For example, at noise 0.5 in a middle row the alpha is
            // about (0.5 − 0.18) × 1.8 = 0.576; noise at or below 0.18 is fully clear.
            var pixels=new Color[64*64];
            for(int y=0;y<64;y++)for(int x=0;x<64;x++)
            {
                float edge=Mathf.Sin(y/63f*Mathf.PI); float noise=Mathf.PerlinNoise(x*.17f,y*.13f);
                pixels[y*64+x]=new Color(1,1,1,edge*edge*Mathf.Clamp01((noise-.18f)*1.8f));
            }
            texture.SetPixels(pixels); texture.Apply();
            // Falls back to the sprite shader when the legacy alpha-blended particle shader cannot
            // be found.
            foam = new Material(Shader.Find("Legacy Shaders/Particles/Alpha Blended") ?? Shader.Find("Sprites/Default")){mainTexture=texture};
            foam.SetColor("_TintColor",new Color(.9f,.68f,.3f,.7f));
            // Thirteen spiral lines, with widths cycling through 1.2, 1.75, 2.3 and 2.85.
            for(int s=0;s<13;s++)
            {
                var line=new GameObject("Broken foaming current").AddComponent<LineRenderer>(); line.transform.SetParent(transform,false); line.useWorldSpace=false; line.positionCount=100;
                line.sharedMaterial=foam; line.widthMultiplier=1.2f+s%4*.55f; line.textureMode=LineTextureMode.Tile; line.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off;
                spirals.Add(line);
            }
            spray=new GameObject("Whirlpool spray").AddComponent<ParticleSystem>(); spray.transform.SetParent(transform,false); spray.Stop(true,ParticleSystemStopBehavior.StopEmittingAndClear);
            var main=spray.main; main.playOnAwake=false; main.simulationSpace=ParticleSystemSimulationSpace.World; main.maxParticles=450; main.gravityModifier=.25f;
            // With emission and shape disabled, particles come only from the explicit Emit calls
            // in Update.
            var emission=spray.emission; emission.enabled=false; var shape=spray.shape; shape.enabled=false;
            var color=spray.colorOverLifetime; color.enabled=true; var gradient=new Gradient(); gradient.SetKeys(new[]{new GradientColorKey(Color.white,0),new GradientColorKey(Color.white,1)},new[]{new GradientAlphaKey(.4f,0),new GradientAlphaKey(0,1)}); color.color=gradient;
            var r=spray.GetComponent<ParticleSystemRenderer>(); r.sharedMaterial=foam; r.shadowCastingMode=UnityEngine.Rendering.ShadowCastingMode.Off; spray.Play();
            var light=gameObject.AddComponent<Light>(); light.color=new Color(1,.7f,.2f); light.intensity=2; light.range=radius*2;
        }
        /// <summary>
        /// With a current, strength is forwarded to it. Otherwise the whole object scales between
        /// 0.1 and 1, so 0.55 gives 0.1 + 0.9 × 0.55 = 0.595.
        /// </summary>
        internal void SetIntensity(float value) { intensity=value; if(current!=null) current.SetStrength(value); else transform.localScale=Vector3.one*Mathf.Lerp(.1f,1,value); }
        private void Update()
        {
            if(current!=null) return;
            for(int s=0;s<spirals.Count;s++)
            {
                for(int i=0;i<foamPoints.Length;i++)
                {
                    // Successive spirals start about 137.5 degrees apart. Along each line, t moves
                    // the radius from 12% to 100% of radius with a ±3.5% ripple, and the pattern
                    // turns at −0.3 rad per second.
                    float t=i/99f, angle=s*2.39996f+t*(4.3f+s%3*.5f)-Time.time*.3f, r=radius*(.12f+t*.88f)*(1+.035f*Mathf.Sin(t*31+s+Time.time));
                    // Each point bobs between −0.2 and 1.0 in height.
                    foamPoints[i]=new Vector3(Mathf.Sin(angle)*r,.4f+Mathf.Sin(Time.time*2+t*14+s)*.6f,Mathf.Cos(angle)*r);
                }
                spirals[s].SetPositions(foamPoints);
            }
            // At intensity 1 this emits about 18 particles per second, and at 0.55 about 9.9.
            // Spray is simulated in world space, so the emission radius is multiplied by the
            // object's scale by hand.
            emit+=Time.deltaTime*18*intensity;
            while(emit>=1)
            {
                emit--; float angle=Random.value*Mathf.PI*2; float r=radius*Random.Range(.3f,1)*transform.localScale.x;
                var tangent=new Vector3(Mathf.Sin(angle),0,Mathf.Cos(angle));
                // Crossing the outward direction with up gives a horizontal sideways push of 4
                // units per second, plus a random rise of 1 to 4, so the spray swirls around the
                // rim.
                spray.Emit(new ParticleSystem.EmitParams{position=transform.position+tangent*r+Vector3.up,
                    velocity=Vector3.Cross(tangent,Vector3.up)*4+Vector3.up*Random.Range(1f,4f),
                    startLifetime=2,startSize=Random.Range(.5f,1.8f),startColor=Color.white},1);
            }
        }
        /// <summary>
        /// The foam material and texture exist only for the gold variant, so the null checks cover
        /// the current-driven whirlpool.
        /// </summary>
        private void OnDestroy() { if(foam!=null) Destroy(foam); if(texture!=null) Destroy(texture); }
    }
}
