/*
 * Builds the pike tool models from code: a carved shaft with leather grip, bindings, tails and
 * riveted collars, and a head that is either a hooked two-jaw beak or a curved chitin blade. Each
 * part is a child GameObject under the caller's root, made either from a hand-built ring mesh or
 * from a FittingItemArt.Shape that is filled and then finished. Surface textures are generated
 * once per Surface kind and cached in a static dictionary, so later parts reuse the same pixels
 * and only the tint differs. BuildShaft and BuildHead are the entry points, and the head is placed
 * along the shaft's axis by its tip coordinate.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling
{
    /// <summary>
    /// Original worn marine-fitting mesh and procedural surfaces for the craftable pike tools.
    /// </summary>
    internal static class PikeItemArt
    {
        /// <summary>
        /// Beak, Chitin and Horn share the final cellular branch of the texture generator; Horn
        /// differs from the other two only by a warm tint.
        /// </summary>
        private enum Surface { Wood, Leather, Chitin, Beak, Patina, Horn }
        /// <summary>
        /// Cache of generated textures, one per Surface, filled lazily by Material and never
        /// cleared, so each texture is built at most once per process.
        /// </summary>
        private static readonly Dictionary<Surface, Texture2D> Textures = new Dictionary<Surface, Texture2D>();

        /// <summary>
        /// Returns a material from MarineItemArt.Material with the tint, and attaches the cached
        /// procedural texture for this surface, generating it on first request.
        /// </summary>
        private static Material Material(Surface surface, Color tint)
        {
            Material material = MarineItemArt.Material(tint);
            if (!Textures.TryGetValue(surface, out Texture2D texture))
            {
                // The texture is 128 wide by 256 tall with mipmaps; Repeat wrap lets the shaft's
                // UVs run past 1, and Point filtering keeps texel edges hard.
                texture = new Texture2D(128, 256, TextureFormat.RGBA32, true) { name = "BA_Pike_" + surface };
                texture.wrapMode = TextureWrapMode.Repeat;
                texture.filterMode = FilterMode.Point;
                Color[] pixels = new Color[128 * 256];
                for (int y = 0; y < 256; y++)
                {
                    for (int x = 0; x < 128; x++)
                    {
                        float u = x / 128f;
                        float v = y / 256f;
                        float noise = Mathf.PerlinNoise(u * 47f + 3f, v * 83f + 5f);
                        float macro = Mathf.PerlinNoise(u * 9f + 17f, v * 14f + 31f);
                        // Base brightness is about 0.64 to 1.32 because Perlin output is roughly 0
                        // to 1; anything above 1 saturates once stored in the 8-bit RGBA32 format.
                        float value = 0.64f + 0.48f * macro + 0.20f * noise;
                        Color pixel;
                        if (surface == Surface.Wood)
                        {
                            // About 27 grain stripes cross the width, bent by a sine along v and
                            // by the macro noise; the darkest 11% of each stripe becomes a dark
                            // line and the top 14% becomes a highlight.
                            float grain = Mathf.Repeat(u * 27f + 0.22f * Mathf.Sin(v * 24f) + 0.30f * macro, 1f);
                            value *= grain < 0.11f ? 0.45f : (grain > 0.86f ? 1.25f : 1f);
                            // The low v frequency stretches these blotches along the length,
                            // giving long dark streaks over roughly the noise peaks above 0.71.
                            if (Mathf.PerlinNoise(u * 80f, v * 6f) > 0.71f) value *= 0.55f;
                            pixel = new Color(value, value * 0.93f, value * 0.78f);
                        }
                        else if (surface == Surface.Leather)
                        {
                            // Diagonal bands mark overlapping plies: a thin dark edge in the first
                            // 5.5% of each band and a brighter lip in the last 7%.
                            float ply = Mathf.Repeat(u * 11f + v * 8f + macro * 0.28f, 1f);
                            value *= ply < 0.055f ? 0.55f : ply > 0.93f ? 1.18f : 1f;
                            pixel = new Color(value, value * 0.85f, value * 0.77f);
                        }
                        else if (surface == Surface.Patina)
                        {
                            // Macro noise chooses between brown and green; SmoothStep of (macro -
                            // 0.28) * 2 gives pure brown at macro 0.28 or below and pure green at
                            // 0.78 or above.
                            pixel = Color.Lerp(new Color(.68f, .42f, .23f), new Color(.28f, .58f, .46f), Mathf.SmoothStep(0f, 1f, (macro - .28f) * 2f));
                            pixel *= .75f + noise * .5f;
                        }
                        else
                        {
                            // Chitin segments, dull seams, and ground growth streaks.
                            float cell = 10f, nearest = cell, second = cell;
                            // Cellular noise over an 18 by 30 grid: each cell holds one jittered
                            // point and the nearest and second-nearest squared distances are
                            // tracked.
                            float cu = u * 18f, cv = v * 30f;
                            int ownCellU = Mathf.FloorToInt(cu), ownCellV = Mathf.FloorToInt(cv);
                            // Checking the 3 by 3 block of neighbouring cells is enough because
                            // every point lies inside its own cell; the largest possible squared
                            // distance is 8, so the starting value of 10 acts as infinity.
                            for (int oy = -1; oy <= 1; oy++)
                            {
                            for (int ox = -1; ox <= 1; ox++)
                            {
                                int cellU = ownCellU + oy;
                                int cellV = ownCellV + ox;
                                float pointU = cellU + Hash(cellU, cellV);
                                float pointV = cellV + Hash(cellV + 52, cellU + 9);
                                float distance = (pointU - cu) * (pointU - cu) + (pointV - cv) * (pointV - cv);
                                if (distance < nearest) { second = nearest; nearest = distance; }
                                else if (distance < second) second = distance;
                            }
                            }
                            // Where the two nearest distances almost match the pixel lies on a
                            // border between cells: a gap under 0.035 becomes a dark seam, and
                            // 0.035 to 0.07 becomes a bright rim beside it.
                            float seam = second - nearest;
                            value *= seam < .035f ? .53f : (seam < .07f ? 1.22f : 1f);
                            // A fast sine along v adds fine growth streaks of plus or minus 10%
                            // brightness.
                            value *= .9f + .1f * Mathf.Sin(v * 210f + u * 13f + macro * 5f);
                            pixel = new Color(value, value, value);
                            if (surface == Surface.Horn) pixel = new Color(value, value * .96f, value * .83f);
                        }
                        pixel.a = 1f;
                        // Rows are written bottom-up at y * 128 + x, the layout SetPixels expects
                        // for a 128-wide texture.
                        pixels[y * 128 + x] = pixel;
                    }
                }
                texture.SetPixels(pixels);
                // Builds the mipmaps and then releases the CPU-side copy, so the pixels cannot be
                // read back or edited afterwards.
                texture.Apply(true, true);
                Textures[surface] = texture;
            }
            material.mainTexture = texture;
            return material;
        }

        /// <summary>
        /// Cheap deterministic hash of an integer cell coordinate into [0, 1) from the fractional
        /// part of a scaled sine; the same cell always yields the same jitter, so the texture is
        /// repeatable.
        /// </summary>
        private static float Hash(int x, int y) => Mathf.Repeat(Mathf.Sin(x * 127.1f + y * 311.7f) * 43758.5453f, 1f);

        /// <summary>
        /// Adds a named child GameObject that renders one mesh; worldPositionStays false keeps its
        /// local transform at zero, so it sits at the root's origin.
        /// </summary>
        private static void Part(Transform root, string name, Mesh mesh, Material material)
        {
            var go = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
            go.transform.SetParent(root, false);
            go.GetComponent<MeshFilter>().sharedMesh = mesh;
            go.GetComponent<MeshRenderer>().sharedMaterial = material;
        }

        /// <summary>
        /// Shaft runs along local z from -1.05 to 2.04, and the grip, bands, butt cap, tie and
        /// tails are placed by fixed z values on that axis; abyssal only changes the butt cap's
        /// shape and material.
        /// </summary>
        internal static void BuildShaft(Transform root, bool abyssal)
        {
            var timber = new List<Vector3>(); var indices = new List<int>(); var uv = new List<Vector2>();
            FittingItemArt.Shape shape;
            for (int ring = 0; ring < 39; ring++)
            {
                for (int side = 0; side < 10; side++)
                {
                    // 39 rings of 10 vertices; Connect is called only for the first 38 rings
                    // because each call links a ring to the one after it.
                    float z = Mathf.Lerp(-1.05f, 2.04f, ring / 38f);
                    float angle = side * Mathf.PI * 2f / 10f;
                    // Two slow sines wobble the 0.045 radius by up to about 7% so the timber looks
                    // hand-carved rather than turned.
                    float radius = .045f * (1f + .035f * Mathf.Sin(ring * .8f + side * 2.2f) + .035f * Mathf.Sin(ring * .19f + side * 1.3f));
                    timber.Add(new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, z));
                    // V runs 0 to 3 along the shaft, so with Repeat wrap the wood texture tiles
                    // three times down its length.
                    uv.Add(new Vector2(side / 10f, ring / 38f * 3f));
                    if (ring < 38) Connect(indices, ring, side, 10);
                }
            }
            Part(root, "Weathered carved timber shaft", Mesh("Carved pike shaft", timber, uv, indices), Material(Surface.Wood, new Color(.53f,.32f,.15f)));

            // Permanent non-slip winding is overlapping leather rather than a cosmetic grid.
            shape = new FittingItemArt.Shape(); shape.Rod(new Vector3(0, 0, -.10f), new Vector3(0, 0, .93f), .055f); shape.Finish(root, "Oxblood leather grip", Material(Surface.Leather, new Color(.37f,.18f,.11f)));
            var winding = new FittingItemArt.Shape(); var seam = new FittingItemArt.Shape();
            // Two helices over the grip: nine turns of the wide winding, and 4.5 turns of thin
            // stitching wound the opposite way (direction -1) so the two cross.
            Helix(winding, -.10f, .93f, .057f, 9f, .0045f, 1f);
            Helix(seam, -.09f, .92f, .058f, 4.5f, .0016f, -1f);
            winding.Finish(root, "Overlapping leather seam", Material(Surface.Leather, new Color(.42f,.21f,.12f)));
            seam.Finish(root, "Crossed grip stitching", MarineItemArt.Material(new Color(.59f,.4f,.21f)));
            // Small collars at both grip ends and at the butt; each radius is slightly above the
            // grip or shaft it covers.
            AddBand(root, -.12f, -.065f, .060f, .060f, false); AddBand(root, .89f, .955f, .062f, .062f, false); AddBand(root, -1.055f, -.980f, .059f, .059f, false);

            // Butt cap, hand tie, and tapered/frayed tails over the tail cap.
            shape = new FittingItemArt.Shape();
            // The normal pike gets a rounded ellipsoid knob; the abyssal one gets a thin flat disc
            // with a white-tinted patina texture.
            if (!abyssal) shape.Ellipsoid(new Vector3(0, 0, -1.075f), new Vector3(.077f, .077f, .052f), 10, 5);
            else shape.Rod(new Vector3(0, 0, -1.072f), new Vector3(0, 0, -1.051f), .059f);
            shape.Finish(root, "Worn butt cap", Material(abyssal ? Surface.Patina : Surface.Wood, abyssal ? Color.white : new Color(.53f,.31f,.13f)));
            var tie = new FittingItemArt.Shape(); Helix(tie, -.6f, -.5f, .051f, 4f, .007f, 1f); tie.Finish(root, "Lower shaft twine tie", MarineItemArt.Material(new Color(.56f,.39f,.2f)));

            var binding = new FittingItemArt.Shape();
            binding.Rod(new Vector3(0, 0, -.94f), new Vector3(0, 0, -.86f), .053f);
            binding.Finish(root, "Leather tail binding", Material(Surface.Leather, new Color(.45f,.22f,.12f)));
            BuildLeatherTails(root);
        }

        /// <summary>
        /// Two flat leather strips hang down from the tail binding; each has 10 centre points that
        /// narrow, curve with a sine and drop lower for the second tail.
        /// </summary>
        private static void BuildLeatherTails(Transform root)
        {
            var top = new FittingItemArt.Shape(); var frayed = new FittingItemArt.Shape();
            for (int tail = 0; tail < 2; tail++)
            {
                var left = Vector3.zero; var right = Vector3.zero;
                for (int i = 0; i <= 9; i++)
                {
                    float t = i / 9f;
                    // Width tapers to 32% at the end, e.g. at t = 1 it is 0.023 * 0.32, about
                    // 0.0074, before the sine ripple of plus or minus 16%.
                    float width = .023f * (1f - .68f * t) * (1f + .16f * Mathf.Sin(i * 3 + tail));
                    var center = new Vector3(.012f + tail * .034f + .018f * Mathf.Sin(t * 4 + tail), -.048f - t * (.25f + tail * .06f), -.91f - .10f * t + tail * .025f);
                    var a = center + Vector3.forward * width; var b = center - Vector3.forward * width;
                    // Each segment adds the same quad twice with opposite winding so the strip is
                    // visible from both sides, and thin rods trace both long edges as frayed
                    // borders.
                    if (i > 0) { top.Quad(left,right,b,a); top.Quad(a,b,right,left); frayed.Rod(left,a,.0015f); frayed.Rod(right,b,.0015f); }
                    left = a; right = b;
                }
            }
            top.Finish(root, "Split worn leather tails", Material(Surface.Leather, new Color(.48f,.24f,.135f)));
            frayed.Finish(root, "Frayed leather edges", MarineItemArt.Material(new Color(.55f,.30f,.15f)));
        }

        /// <summary>
        /// tip is the z value the head is built around: the socket runs from tip - 0.58 to tip -
        /// 0.14, and the blades start at tip - 0.23.
        /// </summary>
        internal static void BuildHead(Transform root, float tip, bool chitin)
        {
            // A solid barb socket completely covers the shaft end.
            var wood = new FittingItemArt.Shape();
            // Socket starts at 0.045, the shaft's base radius, and flares to 0.155 in two tapers
            // so the head covers the end of the shaft.
            wood.Taper(new Vector3(0, 0, tip - .58f), new Vector3(0, 0, tip - .40f), .045f, .110f);
            wood.Taper(new Vector3(0, 0, tip - .40f), new Vector3(0, 0, tip - .14f), .11f, .155f);
            wood.Finish(root, "Solid head socket", Material(Surface.Leather, new Color(.27f,.14f,.08f)));

            if (chitin) BuildAbyssalHead(root, tip); else BuildBeakHead(root, tip);
            AddBand(root, tip - .290f, tip - .170f, .166f, .185f, true);
            // The strap band sits within the collar's length and is slightly wider, so it shows on
            // top of the collar.
            var strap = new FittingItemArt.Shape(); Band(strap, tip - .265f, tip - .215f, .172f, .192f, 12);
            strap.Finish(root, "Leather strap over head clamp", Material(Surface.Leather, new Color(.34f,.14f,.08f)));
        }

        /// <summary>
        /// Describes one elliptical cross-section of a blade at t from 0 (base) to 1 (point). The
        /// chitin blade and the upper and lower beak jaws differ in length, curvature and
        /// thickness.
        /// </summary>
        private static void Profile(bool chitin, bool lower, float t, float tip, out Vector3 center, out float rx, out float ry)
        {
            float reach = chitin ? 1.10f : lower ? .87f : 1.14f;
            // lift bends the blade: for the upper beak at t = 0.5 it is 0.045 + 0.17 - 0.0525 =
            // 0.1625 upward, and the lower jaw uses opposite signs so it curves down.
            float lift = chitin ? (.06f + .13f * Mathf.Sin(t * Mathf.PI) - .15f * t * t) : lower ? (-.135f - .16f * Mathf.Sin(t * Mathf.PI) + .18f * t * t) : (.045f + .17f * Mathf.Sin(t * Mathf.PI) - .21f * t * t);
            center = new Vector3(0, lift, tip - .23f + reach * t);
            // Radii shrink as a power of (1 - t); e.g. the upper beak at t = 0.5 gives rx about
            // 0.16 * 0.63 = 0.10, and the 0.001 floor keeps the last ring from collapsing to one
            // point.
            rx = Mathf.Max(.001f, (chitin ? .145f : lower ? .120f : .160f) * Mathf.Pow(1f - t, .67f));
            ry = Mathf.Max(.001f, (chitin ? .145f : lower ? .115f : .200f) * Mathf.Pow(1f - t, .60f) * (.90f + .22f * Mathf.Sin(t * Mathf.PI)));
        }

        /// <summary>
        /// Point on the blade surface at one angle around the cross-section; two sines add a ripple
        /// of about 3.5%, and offset pushes the point outward past the scaled radius for layers
        /// that sit on the skin.
        /// </summary>
        private static Vector3 Skin(bool chitin, bool lower, float t, float angle, float tip, float offset = 0f)
        {
            Profile(chitin, lower, t, tip, out Vector3 center, out float rx, out float ry);
            float growth = 1f + .022f * Mathf.Sin(angle * 5f + t * 21f) + .013f * Mathf.Sin(angle * 9f - t * 33f);
            return center + new Vector3(Mathf.Cos(angle) * (rx * growth + offset), Mathf.Sin(angle) * (ry * growth + offset), 0f);
        }

        /// <summary>
        /// Builds one blade as 39 rings of 18 vertices from Skin, then adds a narrow edge strip
        /// along its top, or along its bottom for the lower jaw.
        /// </summary>
        private static void MainBlade(Transform root, float tip, bool chitin, bool lower)
        {
            var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var indices = new List<int>();
            int sides = 18;
            for (int ring = 0; ring < 39; ring++)
                for (int side = 0; side < sides; side++)
                {
                    float t = ring / 38f;
                    vertices.Add(Skin(chitin, lower, t, side * Mathf.PI * 2f / sides, tip));
                    uv.Add(new Vector2(side / (float)sides, t));
                    if (ring < 38) Connect(indices, ring, side, sides);
                }
            Part(root, chitin ? "Curved abyssal carapace blade" : (lower ? "Full lower beak jaw" : "Deep hooked upper beak"), Mesh("Organic pike blade", vertices, uv, indices), Material(chitin ? Surface.Chitin : Surface.Beak, chitin ? new Color(.23f,.43f,.35f) : new Color(.25f,.17f,.18f)));

            // Separate worn growth edge: a second high-frequency chipped ring keeps the
            // long uneven boundary distinct from the matte fitted material.
            var lip = new FittingItemArt.Shape();
            // Upper blades get the edge strip at pi/2 (top of the section) and the lower jaw at
            // -pi/2; its half-width of 0.12 plus or minus 0.035 radians makes the chipped outline.
            float lipAngle = lower ? -Mathf.PI * .5f : Mathf.PI * .5f;
            for (int ring = 0; ring < 38; ring++)
            {
                float t0 = ring / 38f, t1 = (ring + 1) / 38f;
                float lipAngle0 = lipAngle - (.12f + .035f * Mathf.Sin(ring * 2.1f));
                float lipAngle1 = lipAngle + (.12f + .035f * Mathf.Sin(ring * 2.1f));
                // The 0.0018 outward offset lifts the strip just above the blade surface so the
                // two meshes do not overlap at the same depth.
                lip.Quad(Skin(chitin, lower, t0, lipAngle0, tip, .0018f), Skin(chitin, lower, t0, lipAngle1, tip, .0018f), Skin(chitin, lower, t1, lipAngle1, tip, .0018f), Skin(chitin, lower, t1, lipAngle0, tip, .0018f));
            }
            lip.Finish(root, "Chipped growth edge", Material(Surface.Horn, chitin ? new Color(.70f,.69f,.43f) : new Color(.65f,.32f,.14f)));
        }

        /// <summary>
        /// Chitin head: one curved blade wrapped in four overlapping plate collars, each with a rim
        /// band and a pair of swept hooks.
        /// </summary>
        private static void BuildAbyssalHead(Transform root, float tip)
        {
            MainBlade(root, tip, true, false);
            var plates = new FittingItemArt.Shape(); var bands = new FittingItemArt.Shape(); var hook = new FittingItemArt.Shape(); var hookTip = new FittingItemArt.Shape();
            for (int i = 0; i < 4; i++)
            {
                // Plates start at t = 0.015, 0.175, 0.335 and 0.495 and each spans 0.24, so every
                // plate overlaps the base of the next by 0.08.
                float t0 = .015f + i * .16f, t1 = t0 + .24f;
                for (int ring = 0; ring < 5; ring++)
                    for (int side = 0; side < 16; side++)
                    {
                        float a0 = side * Mathf.PI * 2f / 16f, a1 = (side + 1) * Mathf.PI * 2f / 16f;
                        float u0 = Mathf.Lerp(t0, t1, ring / 5f), u1 = Mathf.Lerp(t0, t1, (ring + 1) / 5f);
                        // Offset shrinks from 0.028 at the plate's rear ring to 0.006 at its
                        // front, so each plate flares out at the back and lies down over the next.
                        float off0 = .006f + .022f * (1f - ring / 5f), off1 = .006f + .022f * (1f - (ring + 1) / 5f);
                        plates.Quad(Skin(true,false,u0,a0,tip,off0), Skin(true,false,u0,a1,tip,off0), Skin(true,false,u1,a1,tip,off1), Skin(true,false,u1,a0,tip,off1));
                        // Rim rods are added only for the first ring, tracing the raised rear lip
                        // of each plate.
                        if (ring == 0) bands.Rod(Skin(true,false,u0,a0,tip,off0+.001f), Skin(true,false,u0,a1,tip,off0+.001f), .0035f);
                    }
                foreach (float side in new[] { -1f, 1f })
                {
                    float t = t0 + .085f;
                    // The two angles differ by pi and mirror each other left and right, both below
                    // centre; the -0.015 offset sinks each hook's root into the blade.
                    float hookAngle = side < 0f ? 3.6442475f : -.50265485f;
                    var a = Skin(true,false,t,hookAngle,tip,-.015f);
                    var b = a + new Vector3(side * .095f, -.11f, -.045f);
                    var c = a + new Vector3(side * .17f, -.17f, -.18f);
                    CurvedTooth(hook, a, b, c, .058f, 8);
                    // A thinner tooth over the last 35% of the hook's path is added as its
                    // separate worn tip.
                    CurvedTooth(hookTip, Vector3.Lerp(b,c,.65f), Vector3.Lerp(b,c,.85f), c, .012f, 6);
                }
            }
            plates.Finish(root, "Overlapping curved chitin plates", Material(Surface.Chitin, new Color(.22f,.40f,.32f)));
            bands.Finish(root, "Weathered shell growth lips", Material(Surface.Horn, new Color(.58f,.58f,.35f)));
            hook.Finish(root, "Rooted swept chitin hooks", Material(Surface.Chitin, new Color(.31f,.46f,.33f)));
            hookTip.Finish(root, "Worn hook tips", Material(Surface.Horn, new Color(.68f,.65f,.40f)));
        }

        /// <summary>
        /// Beak head: upper and lower jaws plus two rows of outward, backward-curving teeth on each
        /// side, each seated in a leather ellipsoid.
        /// </summary>
        private static void BuildBeakHead(Transform root, float tip)
        {
            MainBlade(root, tip, false, false);
            MainBlade(root, tip, false, true);
            var teeth = new FittingItemArt.Shape(); var seats = new FittingItemArt.Shape();
            for (int i = 0; i < 2; i++)
                foreach (float side in new[] { -1f, 1f })
                {
                    var root0 = new Vector3(side * .075f, -.018f, tip - .42f + i * .08f);
                    var control = root0 + new Vector3(side * .11f, -.035f, -.075f);
                    // The second row (i = 1) sits 0.08 further forward with slightly shorter reach
                    // and a thinner root radius.
                    var tipPoint = root0 + new Vector3(side * (.20f - i * .025f), -.065f, -.19f + i * .015f);
                    CurvedTooth(teeth, root0, control, tipPoint, .044f - i * .004f, 9);
                    seats.Ellipsoid(root0 + new Vector3(side * .042f, -.008f, -.025f), new Vector3(.034f, .047f, .045f), 8, 5);
                }
            seats.Finish(root, "Leather seats around embedded tooth roots", Material(Surface.Leather, new Color(.32f,.16f,.08f)));
            teeth.Finish(root, "Worn whale-tooth collar barbs", Material(Surface.Horn, new Color(.84f,.71f,.46f)));
        }

        /// <summary>
        /// Sweeps a tapered tube along a quadratic Bezier from a to c with b as control, one Taper
        /// per segment.
        /// </summary>
        private static void CurvedTooth(FittingItemArt.Shape shape, Vector3 a, Vector3 b, Vector3 c, float radius, int segments)
        {
            Vector3 previous = a;
            for (int i = 1; i <= segments; i++)
            {
                float t = (float)i / segments;
                float inverse = 1f - t;
                Vector3 point = inverse * inverse * a + 2f * inverse * t * b + t * t * c;
                float r0 = radius * Mathf.Pow(1f - (float)(i - 1) / segments, .75f);
                // Radius falls as (1 - t)^0.75; at the last segment this would be zero, so it is
                // floored at 0.0005, e.g. segments = 8 gives r0 = radius * 0.125^0.75 and r1 =
                // 0.0005.
                float r1 = Mathf.Max(.0005f, radius * Mathf.Pow(1f - t, .75f));
                shape.Taper(previous, point, r0, r1);
                previous = point;
            }
        }

        /// <summary>
        /// Collar made of an elliptical tube, two slightly larger border rings at its ends and
        /// evenly spaced rivet spheres around its middle; large selects 8 bigger rivets instead of
        /// 6.
        /// </summary>
        private static void AddBand(Transform root, float start, float end, float rx, float ry, bool large)
        {
            var braid = new FittingItemArt.Shape(); var band = new FittingItemArt.Shape(); var bolts = new FittingItemArt.Shape();
            Band(braid, start, end, rx, ry, 12);
            // Close the cylinder at both visible borders with a raised worn border.
            Band(band, start - .002f, start + .006f, rx + .002f, ry + .002f, 12);
            Band(band, end - .006f, end + .002f, rx + .002f, ry + .002f, 12);
            int boltCount = large ? 8 : 6;
            for (int i = 0; i < boltCount; i++)
            {
                float angle = i * Mathf.PI * 2f / boltCount;
                // Rivets sit 0.004 outside the collar surface at its lengthwise midpoint.
                Vector3 p = new Vector3(Mathf.Cos(angle) * (rx + .004f), Mathf.Sin(angle) * (ry + .004f), (start + end) * .5f);
                bolts.Ellipsoid(p, Vector3.one * (large ? .013f : .008f), 8, 5);
            }
            braid.Finish(root, "Verdigris riveted collar", Material(Surface.Patina, Color.white));
            band.Finish(root, "Worn collar borders", Material(Surface.Horn, new Color(.57f,.36f,.15f)));
            bolts.Finish(root, "Dull hammered rivets", Material(Surface.Horn, new Color(.64f,.43f,.19f)));
        }

        /// <summary>
        /// Open elliptical tube from start to end along z, built from one quad per side with no end
        /// caps.
        /// </summary>
        private static void Band(FittingItemArt.Shape shape, float start, float end, float rx, float ry, int sides)
        {
            for (int i = 0; i < sides; i++)
            {
                float a0 = i * Mathf.PI * 2f / sides, a1 = (i + 1) * Mathf.PI * 2f / sides;
                Vector3 v0 = new Vector3(Mathf.Cos(a0) * rx, Mathf.Sin(a0) * ry, start), v1 = new Vector3(Mathf.Cos(a1) * rx, Mathf.Sin(a1) * ry, start);
                shape.Quad(v0, v1, v1 + Vector3.forward * (end - start), v0 + Vector3.forward * (end - start));
            }
        }

        private static void Helix(FittingItemArt.Shape shape, float start, float end, float radius, float turns, float width, float direction)
        {
            // 32 segments per turn, e.g. 9 turns gives 288 rod pieces; the sign of direction sets
            // which way the coil winds.
            int segments = Mathf.CeilToInt(turns * 32);
            Vector3 previous = Vector3.zero;
            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float angle = t * Mathf.PI * 2f * turns * direction;
                Vector3 point = new Vector3(Mathf.Cos(angle) * radius, Mathf.Sin(angle) * radius, Mathf.Lerp(start, end, t));
                // The first point only seeds previous; a rod is added from the second point on.
                if (i > 0) shape.Rod(previous, point, width);
                previous = point;
            }
        }

        /// <summary>
        /// Adds two triangles joining vertex side of this ring to the same side of the next ring;
        /// the modulo links the last side back to side 0, so the caller must skip the final ring.
        /// </summary>
        private static void Connect(List<int> triangles, int ring, int side, int sides)
        {
            int a = ring * sides + side, b = ring * sides + (side + 1) % sides, c = a + sides, d = b + sides;
            triangles.AddRange(new[] { a, b, c, b, d, c });
        }

        private static Mesh Mesh(string name, List<Vector3> vertices, List<Vector2> uv, List<int> triangles)
        {
            var mesh = new Mesh { name = name };
            // Normals are computed from the shared vertices, so the ring meshes shade smoothly
            // across side boundaries.
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
            return mesh;
        }
    }
}
