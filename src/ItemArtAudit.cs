/*
 * Checks that every item prefab whose name starts with BA_ has its own visible icon and an active
 * custom model, and can then photograph those models. Validate picks the BA_ prefabs sorted by
 * name and checks their count. It checks each item's icon, model and renderers, writes a
 * tab-separated report when given a folder, and returns the sorted array that Render consumes. Any
 * failed check throws and ends the run.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
namespace BetterAngling;
internal static class ItemArtAudit
{
    /// <summary>
    /// A null root skips the report file; the name sort keeps report rows and Render output in a
    /// stable order.
    /// </summary>
    internal static GameObject[] Validate(ManualLogSource log, string root = null)
    {
        var prefabs = ObjectDB.instance.m_items.Where(o => o != null && o.name.StartsWith("BA_", StringComparison.Ordinal)).OrderBy(o => o.name).ToArray();
        // The expected total is tied to the catalog sizes, so a catalog entry without a prefab, or
        // a prefab without an entry, makes the check throw.
        int expected = 61 + TackleBagCatalog.All.Length - 1 + LobsterFoodCatalog.All.Length - 1 + NetCatalog.All.Length - 5 + FishHoldCatalog.All.Length - 5;
        if (prefabs.Length != expected) throw new Exception("Expected " + expected + " custom inventory items; found " + prefabs.Length);
        var rows = new System.Collections.Generic.List<string> { "Prefab\tName\tIcon\tModel\tTriangles" };
        var icons = new System.Collections.Generic.HashSet<Sprite>();
        foreach (var item in prefabs)
        {
            var data = item.GetComponent<ItemDrop>().m_itemData;
            var icon = data.GetIcon();
            var art = item.GetComponentsInChildren<Transform>(true).SingleOrDefault(t => t.name == "BA_ItemArt");
            // icons.Add returns false for a sprite an earlier item already used, so shared sprites
            // fail here; the icon must also be named after its prefab, e.g. BA_X needs BA_X_Icon.
            if (icon == null || icon.name != item.name + "_Icon" || !icons.Add(icon) || art == null || !art.gameObject.activeSelf) throw new Exception("Missing or shared placeholder art: " + item.name);
            if (!icon.texture.GetPixels32().Any(p => p.a > 0)) throw new Exception("Invisible fully transparent icon: " + item.name);
            var meshes = art.GetComponentsInChildren<MeshFilter>(true);
            // A triangle list holds three indices per triangle; filters with no mesh count as
            // zero.
            int triangles = meshes.Sum(m => m.sharedMesh == null ? 0 : m.sharedMesh.triangles.Length / 3);
            if (triangles < 1 || meshes.Any(m => m.GetComponent<Renderer>()?.enabled != true || m.GetComponent<Renderer>().sharedMaterial?.shader == null)) throw new Exception("Invalid custom model: " + item.name);
            // Any enabled renderer outside BA_ItemArt fails unless it sits under a wearable
            // template.
            if (item.GetComponentsInChildren<Renderer>(true).Any(r => r.enabled && !r.transform.IsChildOf(art) && !IsWearableTemplate(r.transform, item.transform))) throw new Exception("Visible vanilla placeholder: " + item.name);
            rows.Add(item.name + "\t" + Localization.instance.Localize(data.m_shared.m_name) + "\t" + icon.name + "\t" + art.name + "\t" + triangles);
        }
        // Reverse check: no item outside BA_ may display a BA_ icon.
        if (ObjectDB.instance.m_items.Where(o => !o.name.StartsWith("BA_", StringComparison.Ordinal)).Any(o => o.GetComponent<ItemDrop>()?.m_itemData.GetIcon()?.name.StartsWith("BA_", StringComparison.Ordinal) == true)) throw new Exception("Custom art leaked into a native item.");
        if (root != null) File.WriteAllLines(Path.Combine(root, "item-art-runtime.tsv"), rows);
        log.LogInfo("[ITEM ART PASS] " + expected + " unique custom sprites and active custom pickup models; no visible vanilla placeholders.");
        return prefabs;
    }

    /// <summary>
    /// Climbs to the item's direct child above node; that child qualifies only if it is inactive,
    /// named attach_..., and the item is in the tackle bag catalog.
    /// </summary>
    private static bool IsWearableTemplate(Transform node, Transform item)
    {
        while (node.parent != null && node.parent != item) node = node.parent;
        return !node.gameObject.activeSelf && node.name.StartsWith("attach_") && TackleBagCatalog.Find(item.name) != null;
    }

    internal static void Render(string root, GameObject[] prefabs)
    {
        using (var shots = new SquidCapture(root, true, true))
        {
            foreach (var prefab in prefabs)
            {
                // Only the BA_ItemArt child is copied, so nothing else from the prefab appears in
                // the shot.
                var prop = UnityEngine.Object.Instantiate(prefab.GetComponentsInChildren<Transform>(true).Single(t => t.name == "BA_ItemArt").gameObject);
                prop.transform.SetPositionAndRotation(new Vector3(0, 30, 0), Quaternion.identity);
                foreach (var t in prop.GetComponentsInChildren<Transform>()) t.gameObject.layer = 31;
                var renderers = prop.GetComponentsInChildren<Renderer>();
                // Seeding from a real renderer's bounds keeps the box from stretching to the world
                // origin.
                Bounds b = renderers[0].bounds;
                foreach (var r in renderers) b.Encapsulate(r.bounds);
                // The last argument is at least 0.18, otherwise 1.18 times the bounds'
                // half-diagonal; extents of length 1 give 1.18.
                shots.Still("item-models/" + prefab.name + ".png", b.center, new Vector3(3, 4, -5), Mathf.Max(0.18f, b.extents.magnitude * 1.18f));
                // Destroy only takes effect later, so deactivating first keeps this prop out of
                // the next still.
                prop.SetActive(false);
                UnityEngine.Object.Destroy(prop);
            }
        }
    }
}
