/*
 * Builds procedural art for the marine crafted items and changes how boarding pikes aim and hit
 * ships. Art is the entry point for each prefab: it sets the icon, swaps in a model through
 * MarineItemArt.Replace, and gathers geometry into four FittingItemArt.Shape buckets by material
 * before finishing each onto the model. Pikes also get a twine wrapping, built as separate child
 * meshes, and every material under the model is made matte. The two Harmony patches key off IsPike
 * on the wielded item's drop prefab name.
 */
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BetterAngling
{
    internal static class MarineCrafting
    {
        internal const string Harpoon = "BA_WhaleHarpoon";
        internal const string Pike = "BA_BoardingPike";
        internal const string Lamp = "BA_BlubberLamp";
        internal const string Steak = "BA_SearedWhaleSteak";
        internal const string Stuffed = "BA_StuffedSquid";
        internal const string AbyssalPike = "BA_AbyssalBoardingPike";

        /// <summary>
        /// Both the plain and the abyssal pike share all pike art and both patches; a null name
        /// compares unequal, so it yields false.
        /// </summary>
        internal static bool IsPike(string id) { return id == Pike || id == AbyssalPike; }
        internal static void Art(GameObject prefab)
        {
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { FittingItemArt.LoadIcon(prefab.name) };
            var model = MarineItemArt.Replace(prefab);
            // Pike models are shifted, tilted along a fixed diagonal and scaled to three quarters
            // before their parts are built.
            if (IsPike(prefab.name))
            {
                model.localPosition = new Vector3(-.01f, -.009f, .002f);
                model.localRotation = Quaternion.FromToRotation(Vector3.forward, new Vector3(.333f, -.138f, .933f).normalized);
                model.localScale = Vector3.one * .75f;
            }
            // Parts are grouped by material, and each shape is finished once at the end, so a
            // part's colour depends on which shape it is added to.
            var shaft = new FittingItemArt.Shape(); var metal = new FittingItemArt.Shape();
            var ivory = new FittingItemArt.Shape(); var organic = new FittingItemArt.Shape();
            if (prefab.name == Harpoon || IsPike(prefab.name))
            {
                // tip is the z of the head end, 2.25 for pikes and 1.65 for the harpoon; later
                // offsets are measured back from it.
                var pike = IsPike(prefab.name); var tip = pike ? 2.25f : 1.65f;
                if (pike)
                    PikeItemArt.BuildShaft(model, prefab.name == AbyssalPike);
                else
                {
                    shaft.Rod(new Vector3(0f, 0f, -1.05f), new Vector3(0f, 0f, tip - 0.25f), .038f);
                    // Five bands .035 long and .12 apart: at i=0 they span z -.1 to -.065, and at
                    // i=4 they span .38 to .415.
                    for (int i = 0; i < 5; i++) metal.Rod(new Vector3(0f, 0f, -.1f + i * .12f), new Vector3(0f, 0f, -.065f + i * .12f), .052f);
                }
                // The harpoon's socket collar spans tip-.45 to tip-.16, which is 1.2 to 1.49.
                if (!pike) metal.Rod(new Vector3(0f, 0f, tip - .45f), new Vector3(0f, 0f, tip - .16f), .085f);
                if (pike)
                {
                    PikeItemArt.BuildHead(model, tip, prefab.name == AbyssalPike);
                    BuildPikeWrapping(model, tip);
                }
                else
                {
                    // The main ivory point lies along the shaft, a short barb angles back toward
                    // the butt, and a loop sits near the butt end.
                    MarineItemArt.Tooth(ivory, new Vector3(0f, 0f, tip - .2f), Vector3.forward, .75f, .13f);
                    MarineItemArt.Tooth(ivory, new Vector3(.03f, 0f, tip + .02f), new Vector3(.5f, 0f, -.8f).normalized, .35f, .06f);
                    ivory.Loop(new Vector3(.1f, 0f, -.8f), .2f, .24f, .023f);
                }
            }
            else if (prefab.name == Lamp) BuildLamp(shaft, metal, ivory);
            else
            {
                // Any prefab not matched above lands here: a flat disc along y serves as a plate,
                // then a steak or, otherwise, the squid.
                shaft.Rod(new Vector3(0f, -.025f, 0f), new Vector3(0f, .015f, 0f), .28f);
                if (prefab.name == Steak)
                {
                    organic.Box(new Vector3(0f, .065f, 0f), new Vector3(.31f, .1f, .22f));
                    ivory.Box(new Vector3(0f, .12f, -.07f), new Vector3(.32f, .025f, .06f));
                    for (int i = 0; i < 4; i++) metal.Rod(new Vector3(-.12f + i * .07f, .12f, -.05f), new Vector3(-.12f + i * .07f, .12f, .09f), .008f);
                }
                else for (int i = 0; i < 2; i++) { ivory.Taper(new Vector3(-.12f, .1f, (i - .5f) * .19f), new Vector3(.15f, .1f, (i - .5f) * .19f), .085f, .035f); organic.Rod(new Vector3(-.125f, .1f, (i - .5f) * .19f), new Vector3(-.12f, .1f, (i - .5f) * .19f), .065f); }
            }
            shaft.Finish(model, "Carved wood", MarineItemArt.Material(new Color(.22f, .12f, .07f)));
            // Binding colour depends on the item: a warm brass tone for the lamp, dark brown for
            // pikes and grey otherwise.
            metal.Finish(model, "Bindings", MarineItemArt.Material(prefab.name == Lamp ? new Color(.55f, .34f, .12f) : IsPike(prefab.name) ? new Color(.27f, .14f, .08f) : new Color(.22f,.24f,.24f)));
            ivory.Finish(model, "Ivory", MarineItemArt.Material(new Color(.86f, .76f, .55f)));
            organic.Finish(model, "Organic head or meal", MarineItemArt.Material(prefab.name == Steak ? new Color(.45f, .15f, .08f) : new Color(.27f,.12f,.065f)));
            // Runs after every part has been finished, so each MeshRenderer under the model has
            // its materials stripped of gloss.
            if (IsPike(prefab.name))
                foreach (var r in model.GetComponentsInChildren<MeshRenderer>()) foreach (var m in r.sharedMaterials) MakePikeMatte(m);
        }

        /// <summary>
        /// Zeroes whichever gloss, metallic and specular properties the shader exposes, while the
        /// two keywords are enabled on any shader.
        /// </summary>
        static void MakePikeMatte(Material material)
        {
            foreach (var property in new[] { "_Glossiness", "_Smoothness", "_GlossMapScale", "_Metallic", "_MetalGloss", "_UseGlossmap", "_AddRain", "_SpecularHighlights", "_GlossyReflections" })
                if (material.HasProperty(property)) material.SetFloat(property, 0f);
            if (material.HasProperty("_SpecColor")) material.SetColor("_SpecColor", Color.black);
            material.EnableKeyword("_SPECULARHIGHLIGHTS_OFF");
            material.EnableKeyword("_GLOSSYREFLECTIONS_OFF");
        }

        static void BuildPikeWrapping(Transform root, float tip)
        {
            // Gives the pike's outer radius at depth z: .045 on the shaft, rising to .11 over the
            // .18 below tip-.4, then to .155 over the next .26. For tip 2.25, z 1.76 is halfway up
            // the first ramp, giving .0775.
            Func<float, float> head = z => z < tip - .58f ? .045f : z < tip - .4f ? Mathf.Lerp(.045f, .11f, (z - tip + .58f) / .18f) : Mathf.Lerp(.11f, .155f, (z - tip + .4f) / .26f);
            var fibres = new FittingItemArt.Shape();
            // Each strand becomes its own child object carrying a tube mesh from PikeTwineMesh,
            // instead of being added to a Shape.
            Action<string, Vector3[], float[], Color> strand = (name, points, radii, color) =>
            {
                var part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                part.transform.SetParent(root, false);
                part.GetComponent<MeshFilter>().sharedMesh = PikeTwineMesh(points, radii);
                part.GetComponent<MeshRenderer>().sharedMaterial = MarineItemArt.Material(color);
            };

            // 1681 samples over 42 turns give 40 samples per turn; the whipping runs from tip-1.25
            // to tip-.29, which is 1.0 to 1.96 on a pike.
            var close = new Vector3[1681]; var closeRadius = new float[1681];
            for (int i = 0; i <= 1680; i++)
            {
                var u = i / 1680f;
                // A tight rope helix of forty-two turns reads as twisted fibres rather than a coloured band.
                var angle = u * Mathf.PI * 2f * 42f;
                var z = tip - 1.25f + .96f * u + .002f * Mathf.Sin(angle * 1.7f);
                var outward = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
                // Two sines of unrelated frequency vary the thickness around .009, and the same
                // value later sets the tube radius.
                var wave = .009f + .0012f * Mathf.Sin(i * 1.37f) + .0006f * Mathf.Sin(i * .53f);
                // The centre sits outside the head surface by 60% of the twine radius, so the tube
                // partly sinks into the shaft.
                close[i] = outward * (head(z) + wave * .6f) + Vector3.forward * z;
                closeRadius[i] = wave;
                // Taking every 13th sample, indices 0 to 1677, gives 130 loose fibres.
                if (i % 13 == 0)
                {
                    // Loose individual flax fibres lift away from the twist, so the wrapping has
                    // visible thickness and a material-bound end rather than being a painted line.
                    var start = close[i] + outward * wave * .6f;
                    var end = start + outward * (.009f + .004f * Mathf.Sin(i)) + new Vector3(-outward.y, outward.x, .8f) * .007f;
                    fibres.Taper(start, end, .0013f, .00025f);
                }
            }
            strand("Close weathered twine whipping", close, closeRadius, new Color(.57f,.42f,.24f));
            // Two thinner strands orbit the close twine half a turn apart, one orbit per about 7.1
            // samples (2π/.88), at 72% of the local twine radius.
            for (int side = 0; side < 2; side++)
            {
                var points = new Vector3[1681]; var radii = new float[1681];
                for (int i = 0; i <= 1680; i++)
                {
                    // The radial direction drops z, so each orbit stays in the plane of the
                    // helix's outward direction and its length.
                    var radial = new Vector3(close[i].x, close[i].y, 0f).normalized;
                    var lay = i * .88f + side * Mathf.PI;
                    points[i] = close[i] + (radial * Mathf.Cos(lay) + Vector3.forward * Mathf.Sin(lay)) * closeRadius[i] * .72f;
                    radii[i] = .0019f;
                }
                strand("Twisted flax strand " + side, points, radii, side == 0 ? new Color(.7f,.54f,.32f) : new Color(.39f,.27f,.14f));
            }
            // The locking tie makes two turns in the opposite direction, from tip-.54 to tip-.31,
            // sitting .015 outside the head surface.
            var transition = new Vector3[101]; var transitionRadius = new float[101];
            for (int i = 0; i <= 100; i++)
            {
                var u = i / 100f; var z = tip - .54f + .23f * u; var angle = -u * Mathf.PI * 4f;
                transition[i] = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f) * (head(z) + .015f) + Vector3.forward * z;
                transitionRadius[i] = .006f;
            }
            strand("Socket locking tie", transition, transitionRadius, new Color(.57f,.42f,.24f));

            // The knot sits on the tie's last point, and five loose ends trail back toward the
            // butt, each longer than the last.
            var clasp = transition[100];
            fibres.Ellipsoid(clasp, new Vector3(.012f, .013f, .019f), 7, 4);
            for (int i = 0; i < 5; i++)
                fibres.Taper(clasp + new Vector3(.008f, -.006f, 0f), clasp + new Vector3(.008f, -.006f, 0f) + new Vector3(.009f + i * .003f, -.012f - i * .004f, -.055f - i * .006f), .0024f, .0003f);
            fibres.Finish(root, "Frayed flax fibres and tied ends", MarineItemArt.Material(new Color(.54f,.42f,.28f)));
        }

        /// <summary>
        /// Sweeps a six-sided tube along the points: ring i holds vertices 6i to 6i+5, and each
        /// side joins the same side of ring i+1. So n points give 6n vertices and 36(n-1) triangle
        /// indices.
        /// </summary>
        static Mesh PikeTwineMesh(Vector3[] points, float[] radii)
        {
            var vertices = new List<Vector3>(); var triangles = new List<int>(); var uv = new List<Vector2>();
            for (int i = 0; i < points.Length; i++)
            {
                // A central difference, which becomes one-sided at the two ends.
                var tangent = (points[Math.Min(i + 1, points.Length - 1)] - points[Math.Max(0, i - 1)]).normalized;
                // The cross section is set relative to the item's forward axis, and the .82 factor
                // below flattens it into an ellipse.
                var sideway = Vector3.Cross(tangent, Vector3.forward).normalized;
                var up = Vector3.Cross(tangent, sideway).normalized;
                for (int side = 0; side < 6; side++)
                {
                    var ring = side * Mathf.PI * 2f / 6f;
                    vertices.Add(points[i] + (sideway * Mathf.Cos(ring) * .82f + up * Mathf.Sin(ring)) * radii[i]);
                    uv.Add(new Vector2(side / 6f, (float)i / (points.Length - 1)));
                    // The last ring has no next ring to join, so it only adds vertices.
                    if (i == points.Length - 1) continue;
                    var a = i * 6 + side; var b = i * 6 + (side + 1) % 6; var c = a + 6; var d = b + 6;
                    triangles.AddRange(new[] { a, b, c, b, d, c });
                }
            }
            var mesh = new Mesh { name = "Hand-bound flax twine" };
            mesh.SetVertices(vertices); mesh.SetUVs(0, uv); mesh.SetTriangles(triangles, 0);
            mesh.RecalculateNormals(); mesh.RecalculateBounds(); return mesh;
        }

        /// <summary>
        /// Builds a wooden foot below y 0 and a metal bowl widening from .13 to .23 up to a rim at
        /// y .17. Three hanger arms meet at y .48, and eight ivory teeth point down around the rim.
        /// </summary>
        internal static void BuildLamp(FittingItemArt.Shape wood, FittingItemArt.Shape metal, FittingItemArt.Shape ivory)
        {
            wood.Taper(new Vector3(0f, -.12f, 0f), Vector3.zero, .21f, .16f);
            metal.Taper(Vector3.zero, new Vector3(0f, .17f, 0f), .13f, .23f); metal.Loop(new Vector3(0f, .17f, 0f), .23f, .23f, .025f);
            for (int i = 0; i < 3; i++)
            {
                var a = i * Mathf.PI * 2f / 3f; var top = new Vector3(Mathf.Cos(a) * .22f, .17f, Mathf.Sin(a) * .22f);
                // Each arm bends at y .39, at 60% of its rim radius, before reaching the apex.
                metal.Rod(top, new Vector3(top.x * .6f, .39f, top.z * .6f), .018f); metal.Rod(new Vector3(top.x * .6f, .39f, top.z * .6f), new Vector3(0f, .48f, 0f), .018f);
            }
            for (int i = 0; i < 8; i++) { var a = i * Mathf.PI / 4f; MarineItemArt.Tooth(ivory, new Vector3(Mathf.Cos(a) * .2f, .16f, Mathf.Sin(a) * .2f), Vector3.down, .1f, .03f); }
        }
    }

    [HarmonyPatch(typeof(Attack), nameof(Attack.GetMeleeAttackDir))]
    static class BoardingPikeAimPatch
    {
        /// <summary>
        /// For pikes, unless MobyRealm reports the player aboard, aim is raised to at least .16
        /// upward. For example, (0,0,1) becomes about (0,.158,.987) after normalising; pike aim is
        /// normalised even when the player is aboard.
        /// </summary>
        static void Postfix(Attack __instance, ref Vector3 attackDir)
        {
            if (!MarineCrafting.IsPike(__instance.m_weapon?.m_dropPrefab?.name)) return;
            // A null anywhere in the chain, or an attacker that is not a Player, fails the == true
            // test and counts as not aboard.
            bool aboard = MobyRealm.Active?.Boss?.Boarding?.IsAboard(__instance.m_character as Player) == true;
            if (!aboard) attackDir.y = Mathf.Max(.16f, attackDir.y);
            attackDir.Normalize();
        }
    }

    [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
    static class BoardingPikeDeckPatch
    {
        /// <summary>
        /// Returning false skips the original Damage, so a pike swung from inside a boat leaves
        /// that boat unharmed. Any other attacker, piece or weapon proceeds normally.
        /// </summary>
        static bool Prefix(WearNTear __instance, HitData hit)
        {
            var player = hit.GetAttacker() as Player;
            var ship = __instance.GetComponent<Ship>();
            return !(player != null && ship != null && ship.IsPlayerInBoat(player) &&
                     MarineCrafting.IsPike(player.GetCurrentWeapon()?.m_dropPrefab?.name));
        }
    }
}
