/*
 * Registers the doubloon coin item and builds relic models from mesh and material data stored as
 * JSON resources embedded in the assembly. `Load` turns one model id into an array of parts, each
 * a mesh with its material and optional pivot. It keeps these in static caches, so every later
 * `Build` of the same id reuses the same `Mesh`, `Material` and `Texture2D` objects. `Build`
 * creates a fresh holder `GameObject` with one child per part, grouping parts that share a pivot.
 * `RegisterCoin` and `AttachTooth` both rely on `Build` for their visible models.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Jotunn.Entities;
using Jotunn.Managers;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterAngling;

internal static class HuntRelicArt
{
    /// <summary>
    /// Used as the item prefab name and also as a material texture tag, which makes that material
    /// use the coin icon's texture.
    /// </summary>
    internal const string Doubloon = "BA_PequodDoubloon";
    private static Sprite coinIcon;
    /// <summary>
    /// Keyed by model id, so a model is parsed once and every built copy shares its meshes and
    /// materials.
    /// </summary>
    private static readonly Dictionary<string, Part[]> cache = new Dictionary<string, Part[]>();
    private static readonly Dictionary<string, Texture2D> textures = new Dictionary<string, Texture2D>();
    /// <summary>
    /// The relic wood texture is held apart from the `textures` dictionary and loaded on first use.
    /// </summary>
    private static Texture2D wood;

    /// <summary>
    /// Loaded once on first access, then reused both as the item icon and as a relic material
    /// texture.
    /// </summary>
    internal static Sprite CoinIcon => coinIcon ?? (coinIcon = FittingItemArt.LoadIcon(Doubloon));

    /// <summary>
    /// Builds the coin item from the `Coins` prefab: it does not stack, has one quality level and
    /// no trade value. The doubloon model is placed at quarter scale under the transform returned
    /// by `MarineItemArt.Replace`.
    /// </summary>
    internal static void RegisterCoin()
    {
        var item = new CustomItem(Doubloon, "Coins");
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = "The Pequod's gold doubloon";
        shared.m_description = "A hand-struck gold pledge, carved with the whale, sun and sea-knots. An iron nail once held it to the Pequod's mast. Use it on the empty nail to return it.";
        shared.m_maxStackSize = 1;
        shared.m_maxQuality = 1;
        shared.m_weight = .1f;
        shared.m_value = 0;
        shared.m_icons = new[] { CoinIcon };
        Build(MarineItemArt.Replace(item.ItemPrefab), "doubloon", Vector3.zero, .25f);
        ItemManager.Instance.AddItem(item);
    }

    internal static void AttachTooth(GameObject prefab, Transform art)
    {
        var attach = ItemStand.GetAttachPrefab(prefab).transform;
        var offset = ItemStand.GetAttachGameObject(attach.gameObject).transform;
        // Zeroing the attach point, and below it any separate offset child, makes the tooth model
        // sit exactly at the attach origin.
        attach.localPosition = Vector3.zero; attach.localRotation = Quaternion.identity; attach.localScale = Vector3.one;
        if (offset != attach) { offset.localPosition = Vector3.zero; offset.localRotation = Quaternion.identity; offset.localScale = Vector3.one; }
        art.SetParent(offset, false);
        Build(art, "moby-tooth", Vector3.zero, 5f);

        // Every existing collider, including inactive ones, is disabled, so only the box added
        // next shapes the tooth.
        foreach (var collider in prefab.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
        var box = prefab.AddComponent<BoxCollider>();
        // The box is sized in the model's unscaled units and multiplied by 5, the same scale
        // passed to `Build` above.
        box.center = new Vector3(-.0128f, .0337f, -.0008f) * 5;
        box.size = new Vector3(.592f, .303f, .204f) * 5;

        var otherPrefab = Jotunn.Managers.PrefabManager.Instance.GetPrefab("itemstand");
        var stand = otherPrefab.GetComponent<ItemStand>();
        // This is the inverse of the stand's attach rotation measured relative to the stand root.
        // It undoes the rotation the stand applies, so an orientation chosen in stand space comes
        // out as chosen.
        var standRotation =
            Quaternion.Inverse(
                Quaternion.Inverse(stand.transform.rotation) * stand.m_attachOther.rotation);
        // A tilt of −50° about X, then a roll of −34° about Z.
        var worldOrientation = Quaternion.Euler(0, 0, -34) * Quaternion.Euler(-50, 0, 0);
        var worldFloorOffset = new Vector3(-.146f, .173f, .03f) * 5;
        // Subtracting the rotated model-space offset and adding a small forward push moves the
        // tooth's resting point onto the stand. The result is then carried into the attach frame
        // by `standRotation`.
        var floorOffset = standRotation *
            (Vector3.forward * 0.052f - worldOrientation * worldFloorOffset);

        // Floor placement uses the derived rotation and offset. Wall placement uses a fixed 90° X
        // rotation and lifts the tooth 0.505 units.
        prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_itemStandOffsets = new List<ItemStand.OrientationSettings> {
            new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.Floor,
                m_rotation = (standRotation * worldOrientation).eulerAngles,
                m_position = floorOffset },
            new ItemStand.OrientationSettings { m_orientations = ItemStand.Orientation.Wall,
                m_rotation = new Vector3(90, 0, 0),
                m_position = Vector3.up * .505f }
        };
    }

    /// <summary>
    /// Packs a flat float array into triples. Leftover values are dropped by integer division, so 7
    /// floats give 2 vectors.
    /// </summary>
    private static Vector3[] V(float[] raw)
    {
        var values = new Vector3[raw.Length / 3];
        for (var i = 0; i < values.Length; i++) values[i] = new Vector3(raw[i * 3], raw[i * 3 + 1], raw[i * 3 + 2]);
        return values;
    }
    private static Part[] Load(string id)
    {
        if (cache.TryGetValue(id, out var built)) return built;
        AssetData data;
        // Reads `BetterAngling.HuntRelics.<id>.json` from the assembly and throws if that resource
        // is absent.
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("BetterAngling.HuntRelics." + id + ".json") ?? throw new InvalidOperationException("Missing hunt relic model: " + id)) using (var reader = new StreamReader(stream)) data = JsonConvert.DeserializeObject<AssetData>(reader.ReadToEnd());
        // A null result also fails this check, because `null?.version` is not 1.
        if (data?.version != 1) throw new InvalidOperationException("Unsupported hunt relic model: " + id);
        var materials = new Material[data.materials.Length];
        for (var i = 0; i < materials.Length; i++)
        {
            var source = data.materials[i];
            var value = source.color;
            // The color array is read as RGBA and needs four entries.
            var color = new Color(value[0], value[1], value[2], value[3]);
            Material material;
            // Emissive materials get the Standard shader, or Sprites/Default when Standard is not
            // found. All other materials come from `MarineItemArt.Material`.
            if (source.emission > 0)
            {
                material = new Material(Shader.Find("Standard") ?? Shader.Find("Sprites/Default"));
                material.color = color;
            }
            else material = MarineItemArt.Material(color);
            material.name = "BA_Relic_" + source.name;
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", source.metallic);
            if (source.texture == Doubloon) material.mainTexture = CoinIcon.texture;
            // Only these names and prefixes load a PNG of the same name. Any other texture tag,
            // apart from `relic-wood` and the doubloon, leaves the material untextured.
            if (source.texture == "pelagic-palette" || source.texture == "swordfish-skin" ||
                source.texture == "ashlands-rod-patina" ||
                source.texture == "tooth-patina" || source.texture == "ahab-forged-patina" ||
                source.texture == "salvage-patina" ||
                source.texture?.StartsWith("pequod-") == true ||
                source.texture?.StartsWith("tackle-") == true || source.texture?.StartsWith("feast-") == true)
            {
                if (!textures.TryGetValue(source.texture, out var texture))
                {
                    using var png = Assembly.GetExecutingAssembly().GetManifestResourceStream("BetterAngling.HuntRelics." + source.texture + ".png") ?? throw new InvalidOperationException("Missing relic texture: " + source.texture);
                    using var bytes = new MemoryStream(); png.CopyTo(bytes);
                    // The 2×2 size is a placeholder. `LoadImage` resizes the texture to the PNG's
                    // own dimensions.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = source.texture };
                    // Only `pequod-chart` tiles; every other texture clamps at its edges.
                    texture.wrapMode = source.texture == "pequod-chart" ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                    if (!texture.LoadImage(bytes.ToArray())) throw new InvalidOperationException("Invalid relic texture: " + source.texture);
                    // The texture is cached only after a successful decode, since a failure throws
                    // first.
                    textures.Add(source.texture, texture);
                }
                material.mainTexture = texture;
                // When the shader has an emission map, the texture glows at white × emission.
                // Otherwise the base color is brightened instead, so emission 0.5 multiplies the
                // color by 1.5.
                if (source.emission > 0 && material.HasProperty("_EmissionMap"))
                {
                    material.EnableKeyword("_EMISSION");
                    material.SetColor("_EmissionColor", Color.white * source.emission);
                    material.SetTexture("_EmissionMap", texture);
                }
                else if (source.emission > 0) material.color = color * (1 + source.emission);
            }
            if (source.texture == "relic-wood")
            {
                if (wood == null)
                {
                    using var png = Assembly.GetExecutingAssembly().GetManifestResourceStream("BetterAngling.HuntRelics.relic-wood.png") ?? throw new InvalidOperationException("Missing relic wood texture");
                    using var bytes = new MemoryStream(); png.CopyTo(bytes);
                    wood = new Texture2D(2, 2, TextureFormat.RGBA32, true) { name = "BA_RelicWood" };
                    wood.wrapMode = TextureWrapMode.Clamp;
                    if (!wood.LoadImage(bytes.ToArray())) throw new InvalidOperationException("Invalid relic wood texture");
                }
                material.mainTexture = wood;
            }
            materials[i] = material;
        }

        built = new Part[data.meshes.Length];
        for (var i = 0; i < built.Length; i++)
        {
            var source = data.meshes[i];
            var mesh = new Mesh { name = "BA_Relic_" + id + "_" + i };
            // The index format must be chosen before vertices are assigned. For example, 210000
            // floats give 70000 vertices, which is over 65535 and needs 32-bit indices.
            if (source.vertices.Length / 3 > 65535) mesh.indexFormat = IndexFormat.UInt32;
            mesh.vertices = V(source.vertices);
            mesh.normals = V(source.normals);
            var uv = new Vector2[source.uv.Length / 2];
            for (var j = 0; j < uv.Length; j++) uv[j] = new Vector2(source.uv[j * 2], source.uv[j * 2 + 1]);
            mesh.uv = uv;
            // Normals come from the data and are not recalculated. Bounds are recalculated because
            // the vertices were set by hand.
            mesh.triangles = source.triangles;
            mesh.RecalculateBounds();
            // The `material` field indexes the materials array built above.
            var part = new Part { Name = source.name, Mesh = mesh, Material = materials[source.material], Pivot = source.pivot };
            if (part.Pivot != null)
            {
                // The pivot name must exist in `pivots`; its first three values become the part's
                // origin.
                var pivot = data.pivots[part.Pivot];
                part.Origin = new Vector3(pivot[0], pivot[1], pivot[2]);
            }
            built[i] = part;
        }
        cache.Add(id, built);
        return built;
    }

    /// <summary>
    /// Each call creates new GameObjects but shares the cached meshes and materials. Changing a
    /// shared mesh or material therefore changes every copy.
    /// </summary>
    internal static GameObject Build(Transform parent, string id, Vector3 position, float scale = 1)
    {
        var holder = new GameObject("BA_Relic_" + id);
        holder.transform.SetParent(parent, false);
        holder.transform.localPosition = position;
        holder.transform.localScale = Vector3.one * scale;
        // Copying the parent's layer onto the holder, pivots and meshes keeps the whole model on
        // one layer.
        holder.layer = parent.gameObject.layer;
        foreach (var source in Load(id)) {
            var mesh = new GameObject(source.Name, typeof(MeshFilter), typeof(MeshRenderer));
            var parentObject = holder.transform;
            // Parts with the same pivot share one pivot object, created at its origin on first
            // use. `Find` only looks among the holder's direct children.
            if (source.Pivot != null) {
                parentObject = holder.transform.Find(source.Pivot);
                if (!parentObject) {
                    parentObject = new GameObject(source.Pivot).transform;
                    parentObject.SetParent(holder.transform, false);
                    parentObject.localPosition = source.Origin;
                    parentObject.gameObject.layer = holder.layer;
                }
            }
            // With `false` the mesh sits at its parent's origin, so its vertices are placed
            // relative to the pivot when it has one.
            mesh.transform.SetParent(parentObject, false); mesh.layer = holder.layer;
            mesh.GetComponent<MeshFilter>().sharedMesh = source.Mesh;
            mesh.GetComponent<MeshRenderer>().sharedMaterial = source.Material;
        }
        return holder;
    }

    private sealed class MaterialData { public string name { get; set; } public string texture { get; set; } public float[] color { get; set; } public float metallic { get; set; } public float emission { get; set; } }
    private sealed class MeshData { public string name { get; set; } public string pivot { get; set; } public int material { get; set; } public float[] vertices { get; set; } public float[] normals { get; set; } public float[] uv { get; set; } public int[] triangles { get; set; } }
    private sealed class AssetData { public int version { get; set; } public MaterialData[] materials { get; set; } public MeshData[] meshes { get; set; } public Dictionary<string, float[]> pivots { get; set; } }
    /// <summary>
    /// `Origin` is only set when `Pivot` is non-null; a null `Pivot` places the part directly under
    /// the holder.
    /// </summary>
    private sealed class Part { internal string Name, Pivot; internal Vector3 Origin; internal Mesh Mesh; internal Material Material; }
}
