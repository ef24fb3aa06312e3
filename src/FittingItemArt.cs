/*
 * Gives a fishing item prefab an embedded PNG icon and a replacement model. The original renderers
 * and LOD groups are hidden, and a new BA_ItemArt object is hung under the prefab's "attach"
 * child. For prefabs that NetCatalog gives a positive tier, the model comes from HuntRelicArt. For
 * every other prefab, a spool-like rig is assembled procedurally in three Shape builders (wood,
 * metal, rope), each of which becomes one mesh child with a material cloned from the VikingShip
 * prefab. Shape accumulates raw quads and turns them into a Mesh only when Finish is called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jotunn.Managers;
using UnityEngine;

namespace BetterAngling
{
    internal static class FittingItemArt
    {
        /// <summary>
        /// Name of the generated model root. It sits alongside the prefab's own hidden children
        /// under the attach point.
        /// </summary>
        internal const string Node = "BA_ItemArt";

        /// <summary>
        /// The icon is loaded by the prefab's name, so an embedded PNG must exist for every prefab
        /// passed here, or LoadIcon throws before the model is built.
        /// </summary>
        internal static void Apply(GameObject prefab)
        {
            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            // Replaces the whole icons array with a single sprite, so any variant icons the item
            // had are dropped.
            drop.m_itemData.m_shared.m_icons = new[] { LoadIcon(prefab.name) };
            BuildModel(prefab);
        }

        /// <summary>
        /// Reads the embedded resource BetterAngling.ItemIcons.&lt;name&gt;.png into memory,
        /// decodes it and wraps the whole texture in a sprite. A missing resource and a PNG that
        /// will not decode each raise InvalidOperationException naming the sprite.
        /// </summary>
        internal static Sprite LoadIcon(string name)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(
                $"BetterAngling.ItemIcons.{name}.png");
            if (stream == null) throw new InvalidOperationException($"Missing item sprite: {name}");
            using var buffer = new MemoryStream();
            stream.CopyTo(buffer);
            // The 2x2 size is only a placeholder, because LoadImage resizes the texture to the
            // PNG's real dimensions.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = $"{name}_Icon" };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            if (!ImageConversion.LoadImage(texture, buffer.ToArray())) {
                throw new InvalidOperationException($"Unreadable item sprite: {name}");
            }

            // Uses the full decoded size, a centred pivot, 100 pixels per unit and a full-rect
            // mesh. A 64x64 icon therefore spans 0.64 units.
            var sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height),
                new Vector2(0.5f, 0.5f), 100f, 0, SpriteMeshType.FullRect);
            sprite.name = $"{name}_Icon";
            return sprite;
        }

        /// <summary>
        /// Builds the visible item model. Hiding includes inactive children, so nothing of the
        /// original mesh shows once the new parts are added.
        /// </summary>
        private static void BuildModel(GameObject prefab)
        {
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true)) {
                renderer.enabled = false;
            }
            foreach (LODGroup group in prefab.GetComponentsInChildren<LODGroup>(true)) {
                group.enabled = false;
            }
            // Falls back to the prefab root when there is no child named "attach".
            Transform attach = prefab.transform.Find("attach") ?? prefab.transform;
            var root = new GameObject(Node);
            root.transform.SetParent(attach, false);
            // A positive tier hands modelling to HuntRelicArt. The salvage trawl prefab gets a
            // distinct variant flag, and only the root's layer is set before returning.
            int relicTier = NetCatalog.Tier(prefab.name);
            if (relicTier > 0) {
                root.layer = prefab.layer;
                HuntRelicArt.Build(root.transform,
                    NetCatalog.Model(relicTier, prefab.name == "BA_SalvageTrawl", true), Vector3.zero);
                return;
            }
            GameObject viking = PrefabManager.Cache.GetPrefab<GameObject>("VikingShip");
            // Each call clones a material from the ship prefab, so the tints below change private
            // copies rather than the ship's own materials.
            Material oak = RigVisual.CloneNativeMaterial(viking, RigMaterialKind.Wood);
            Material brass = RigVisual.CloneNativeMaterial(viking, RigMaterialKind.Metal);
            Material hemp = RigVisual.CloneNativeMaterial(viking, RigMaterialKind.Rope);
            brass.color = new Color(0.78f, 0.55f, 0.25f);
            hemp.color = new Color(0.83f, 0.67f, 0.43f);

            var body = new Shape();
            var hardware = new Shape();
            var coil = new Shape();

            // The base slab is 0.09 tall with its centre at y 0.045, so it spans y 0 to 0.09 and
            // rests on the attach origin. The post above spans y 0.04 to 0.52.
            body.Box(new Vector3(0, 0.045f, 0), new Vector3(0.60f, 0.09f, 0.42f));
            body.Box(new Vector3(0, 0.28f, 0), new Vector3(0.19f, 0.48f, 0.19f));
            hardware.Box(new Vector3(0, 0.45f, 0), new Vector3(0.21f, 0.065f, 0.21f));
            hardware.Rod(new Vector3(-0.27f, 0.55f, 0), new Vector3(0.27f, 0.55f, 0), 0.043f);
            // The side value mirrors each part across x. This produces both crank arm ends, two
            // short uprights and, with the two z values, four small feet at x ±0.22 and z ±0.13.
            foreach (float side in new[] { -1f, 1f }) {
                hardware.Rod(new Vector3(side * 0.27f, 0.55f, 0), new Vector3(side * 0.31f, 0.61f, 0), 0.043f);
                hardware.Rod(new Vector3(side * 0.08f, 0.49f, 0), new Vector3(side * 0.08f, 0.55f, 0), 0.035f);
                foreach (float z in new[] { -0.13f, 0.13f }) {
                    hardware.Rod(new Vector3(side * 0.22f, 0.09f, z), new Vector3(side * 0.22f, 0.105f, z), 0.025f);
                }
            }

            // Three elliptical rope rings are stacked at y 0.13, 0.175 and 0.22 around the post.
            for (int ring = 0; ring < 3; ring++) {
                coil.Loop(new Vector3(0, 0.13f + ring * 0.045f, 0), 0.15f, 0.12f, 0.023f);
            }

            // Each builder becomes one child named after its material kind. A builder with no
            // geometry only destroys its material.
            body.Finish(root.transform, "Wood", oak);
            hardware.Finish(root.transform, "Metal", brass);
            coil.Finish(root.transform, "Rope", hemp);
            // Runs after all children exist, so every generated mesh inherits the prefab's layer.
            foreach (Transform transform in root.GetComponentsInChildren<Transform>()) {
                transform.gameObject.layer = prefab.layer;
            }
        }

        /// <summary>
        /// Collects unshared vertices for independent quads. Because no vertex is shared,
        /// RecalculateNormals gives each quad flat shading.
        /// </summary>
        internal sealed class Shape
        {
            private readonly List<Vector3> _vertices = new List<Vector3>();
            private readonly List<int> _triangles = new List<int>();
            private readonly List<Vector2> _uv = new List<Vector2>();

            /// <summary>
            /// Adds four vertices and two triangles (a,b,c) and (a,c,d), with UVs 0,0 / 1,0 / 1,1 /
            /// 0,1 assigned in corner order. Winding follows the a-b-c-d order.
            /// </summary>
            internal void Quad(Vector3 a, Vector3 b, Vector3 c, Vector3 d)
            {
                int start = _vertices.Count;
                _vertices.AddRange(new[] { a, b, c, d });
                _uv.AddRange(new[] { Vector2.zero, Vector2.right, Vector2.one, Vector2.up });
                _triangles.AddRange(new[] { start, start + 1, start + 2, start, start + 2, start + 3 });
            }

            /// <summary>
            /// Emits six faces from the half extents around centre c, adding 24 vertices per box.
            /// </summary>
            internal void Box(Vector3 c, Vector3 size)
            {
                Vector3 x = Vector3.right * size.x / 2, y = Vector3.up * size.y / 2, z = Vector3.forward * size.z / 2;
                Quad(c - x - y - z, c - x + y - z, c + x + y - z, c + x - y - z);
                Quad(c + x - y + z, c + x + y + z, c - x + y + z, c - x - y + z);
                Quad(c - x - y + z, c - x + y + z, c - x + y - z, c - x - y - z);
                Quad(c + x - y - z, c + x + y - z, c + x + y + z, c + x - y + z);
                Quad(c - x + y - z, c - x + y + z, c + x + y + z, c + x + y - z);
                Quad(c - x - y + z, c - x - y - z, c + x - y - z, c + x - y + z);
            }

            /// <summary>
            /// Samples polar angle v from 0 to π over the rings and azimuth u from 0 to 2π over the
            /// sides, giving sides×rings quads. The default settings give 96.
            /// </summary>
            internal void Ellipsoid(Vector3 center, Vector3 radii, int sides = 12, int rings = 8)
            {
                Func<float, float, Vector3> Point = (v, u) => center + Vector3.Scale(radii, new Vector3(
                    Mathf.Sin(v) * Mathf.Cos(u), Mathf.Cos(v), Mathf.Sin(v) * Mathf.Sin(u)));
                for (int y = 0; y < rings; y++) {
                    for (int x = 0; x < sides; x++) {
                        float v0 = y * Mathf.PI / rings, v1 = (y + 1) * Mathf.PI / rings;
                        float u0 = x * Mathf.PI * 2 / sides, u1 = (x + 1) * Mathf.PI * 2 / sides;
                        Quad(Point(v0, u0), Point(v0, u1), Point(v1, u1), Point(v1, u0));
                    }
                }
            }

            internal void Rod(Vector3 a, Vector3 b, float radius) => Taper(a, b, radius, radius);

            /// <summary>
            /// Builds a six-sided prism from a to b whose radius scales linearly from radius at a
            /// to endRadius at b, with both ends closed.
            /// </summary>
            internal void Taper(Vector3 a, Vector3 b, float radius, float endRadius)
            {
                Vector3 axis = (b - a).normalized;
                // A zero-length segment normalizes to the zero vector, so coincident endpoints add
                // no geometry.
                if (axis.sqrMagnitude < 0.5f) return;
                // Crosses with up unless the axis is nearly vertical (|y| ≥ 0.9), where forward is
                // used instead, so the perpendicular never collapses toward zero.
                Vector3 across = Vector3.Cross(axis, Math.Abs(axis.y) < 0.9f ? Vector3.up : Vector3.forward).normalized * radius;
                Vector3 down = Vector3.Cross(axis, across).normalized * radius;
                const int sides = 6;
                for (int i = 0; i < sides; i++) {
                    float u0 = i * Mathf.PI * 2 / sides, u1 = (i + 1) * Mathf.PI * 2 / sides;
                    Vector3 r0 = across * Mathf.Cos(u0) + down * Mathf.Sin(u0);
                    Vector3 r1 = across * Mathf.Cos(u1) + down * Mathf.Sin(u1);
                    // This is the ratio applied to the b-end offsets. The 0.0001 floor avoids
                    // dividing by a zero start radius.
                    float tipScale = endRadius / Mathf.Max(0.0001f, radius);
                    Quad(a + r1, b + r1 * tipScale, b + r0 * tipScale, a + r0);
                    // Each cap quad repeats its centre point, so the caps fan around a and b one
                    // slice per side.
                    Quad(a, a + r1, a + r0, a);
                    Quad(b, b + r0 * tipScale, b + r1 * tipScale, b);
                }
            }

            /// <summary>
            /// Approximates an ellipse in the horizontal plane with 16 straight rods. Each rod adds
            /// 18 quads, so one loop adds 288.
            /// </summary>
            internal void Loop(Vector3 center, float rx, float rz, float thickness)
            {
                const int segments = 16;
                for (int i = 0; i < segments; i++) {
                    float a = i * Mathf.PI * 2 / segments, b = (i + 1) * Mathf.PI * 2 / segments;
                    Rod(center + new Vector3(rx * Mathf.Cos(a), 0, rz * Mathf.Sin(a)),
                        center + new Vector3(rx * Mathf.Cos(b), 0, rz * Mathf.Sin(b)), thickness);
                }
            }

            /// <summary>
            /// Turns the accumulated lists into a mesh on a new child of parent. UInt32 indices let
            /// a builder exceed 65535 vertices.
            /// </summary>
            internal void Finish(Transform parent, string name, Material material)
            {
                if (_vertices.Count == 0) {
                    UnityEngine.Object.Destroy(material);
                    return;
                }
                var mesh = new Mesh {
                    name = (parent.parent != null ? parent.parent.name : parent.name) + "_" + name,
                    indexFormat = UnityEngine.Rendering.IndexFormat.UInt32
                };
                mesh.SetVertices(_vertices);
                mesh.SetUVs(0, _uv);
                mesh.SetTriangles(_triangles, 0);
                mesh.RecalculateNormals();
                mesh.RecalculateBounds();

                var child = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
                child.transform.SetParent(parent, false);
                child.GetComponent<MeshFilter>().sharedMesh = mesh;
                child.GetComponent<MeshRenderer>().sharedMaterial = material;
            }
        }
    }
}
