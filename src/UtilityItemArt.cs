using UnityEngine;

namespace BetterAngling;

// Carved models for the utility items and trophies: the boat hook, the catalogued fish
// holds, the ink flask, the whale hide, the whale call, the scrimshaw and Moby's tooth
// trophy, plus the buoys. The bag kit has its own models: see TackleBagArt.cs.
internal static class UtilityItemArt
{
    /// <summary>
    /// Apply draws any id accepted here that no earlier branch handles as a whale trophy tooth with
    /// scrimshaw marks, so each new id needs its own branch in Apply.
    /// </summary>
    internal static bool HasArt(string id)
    {
        // Bags, hook, holds, whale trophies and buoys.
        return TackleBagCatalog.Find(id) != null || id == "BA_BoatHook"
            || FishHoldCatalog.Find(id) != null || id == "BA_SquidInk" || id == "BA_WhiteWhaleScrimshaw"
            || id == "BA_WhiteWhaleCall" || id == "BA_MobyTrophy" || id == "BA_WhaleHide"
            || id.StartsWith("BA_Buoy", System.StringComparison.Ordinal);
    }

    // Carved models for this file's items. The prefab, recipe and fit patch are untouched.
    internal static void Apply(GameObject prefab)
    {
        // The prefab's own mesh is replaced first.
        Transform root = MarineItemArt.Replace(prefab);
        // The icon is set before the early returns, so buoys, bags, fish holds and the tooth
        // trophy all get the icon loaded by prefab name.
        prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { FittingItemArt.LoadIcon(prefab.name) };
        if (prefab.name == "BA_MobyTrophy") { HuntRelicArt.AttachTooth(prefab, root); return; }   // Moby's tooth
        // Every prefab with this prefix needs a BuoyCatalog entry, because the result is
        // dereferenced without a check.
        if (prefab.name.StartsWith("BA_Buoy", System.StringComparison.Ordinal)) { BuildBuoy(root, BuoyCatalog.Find(prefab.name).Id); return; }
        TackleBagDefinition bag = TackleBagCatalog.Find(prefab.name);
        if (bag != null) { TackleBagArt.Attach(prefab, root, bag); return; }
        var body = new FittingItemArt.Shape();     // the item's own material
        var trim = new FittingItemArt.Shape();     // its darker fittings
        var bind = new FittingItemArt.Shape();     // wrapped bindings
        var ivory = new FittingItemArt.Shape();    // carved ivory
        // These colours are defaults. Some branches below replace them, and the Finish calls at
        // the end read them.
        Color bodyDark = new Color(0.30f, 0.16f, 0.07f), trimDark = new Color(0.13f, 0.08f, 0.035f);
        Color bindLight = new Color(0.68f, 0.48f, 0.23f);
        // ---- the boat hook: a shaft, a curved hook with its tip, and a wrapped grip ----
        if (prefab.name == "BA_BoatHook")
        {
            body.Rod(new Vector3(0f, 0f, -0.6f), new Vector3(0f, 0f, 0.65f), 0.025f);
            // Nine 20° segments of a half circle centred at (0.1, 0.65) with radius 0.1. The arc
            // starts at the shaft top (0, 0.65), peaks at (0.1, 0.75) and ends at (0.2, 0.65).
            for (int k = 0; k < 9; k++)
            {
                float a = k * Mathf.PI / 9, b = (k + 1) * Mathf.PI / 9;
                trim.Rod(new Vector3(0.1f - 0.1f * Mathf.Cos(a), 0f, 0.65f + 0.1f * Mathf.Sin(a)),
                         new Vector3(0.1f - 0.1f * Mathf.Cos(b), 0f, 0.65f + 0.1f * Mathf.Sin(b)), 0.017f);
            }
            // The spike runs straight on from the shaft top to 0.83 and narrows from 0.024 to
            // 0.005.
            trim.Taper(new Vector3(0f, 0f, 0.65f), new Vector3(0f, 0f, 0.83f), 0.024f, 0.005f);
            // Seven bands, each 0.01 long and 0.023 apart, run from -0.36 to -0.212.
            for (int i = 0; i < 7; i++)
                bind.Rod(new Vector3(0f, 0f, -0.36f + i * 0.023f), new Vector3(0f, 0f, -0.35f + i * 0.023f), 0.03f);
        }
        // ---- fish holds: the catalogued relic model on its own ----
        else if (FishHoldCatalog.Find(prefab.name) != null)
        {
            // Returning here skips the Finish calls, so the four shapes are never finished for
            // fish holds.
            HuntRelicArt.Build(root, FishHoldCatalog.Find(prefab.name).Model, Vector3.zero, 0.6f);
            return;
        }
        else if (prefab.name == "BA_SquidInk")   // ink flask with neck and loop
        {
            body.Ellipsoid(new Vector3(0f, 0.15f, 0f), new Vector3(0.15f, 0.21f, 0.14f), 12, 8);
            // The neck is offset 0.03 in x at the top and widens from 0.035 to 0.06 toward the
            // lip.
            body.Taper(new Vector3(0f, 0.30f, 0f), new Vector3(0.03f, 0.41f, 0f), 0.035f, 0.06f);
            bind.Loop(new Vector3(0f, 0.32f, 0f), 0.04f, 0.04f, 0.012f);
            bodyDark = new Color(0.09f, 0.035f, 0.12f);
        }
        else if (prefab.name == "BA_WhaleHide")  // three stacked hide layers with a seam on top
        {
            // The layers sit 0.06 apart at y 0.06, 0.12 and 0.18. Each ivory strip sits 0.015
            // below its layer at z -0.16.
            for (int r = 0; r < 3; r++)
            {
                body.Ellipsoid(new Vector3(0f, 0.060f + r * 0.060f, 0f), new Vector3(0.280f, 0.045f, 0.200f), 10, 4);
                ivory.Box(new Vector3(0f, 0.045f + r * 0.060f, -0.160f), new Vector3(0.470f, 0.035f, 0.070f));
            }
            bind.Box(new Vector3(0f, 0.230f, 0f), new Vector3(0.028f, 0.010f, 0.410f));  // seam
            bodyDark = new Color(0.25f, 0.28f, 0.29f);
        }
        else
        {
            // whale trophies: a carved ivory tooth.
            MarineItemArt.Tooth(ivory, new Vector3(0, 0.07f, -0.25f), Vector3.forward, 0.55f, 0.11f);
            // the whale call gets three rings and a mouthpiece; the scrimshaw gets an
            // engraved line and three scratched marks.
            if (prefab.name == "BA_WhiteWhaleCall")
            {
                // Rings at z -0.22, -0.05 and 0.12, each 0.03 long. Their radii shrink from 0.115
                // to 0.09 to 0.065.
                for (int r = 0; r < 3; r++)
                    bind.Rod(new Vector3(0, 0.08f, -0.22f + r * 0.17f), new Vector3(0, 0.08f, -0.19f + r * 0.17f), 0.115f - r * 0.025f);
                body.Rod(new Vector3(0, 0.08f, -0.33f), new Vector3(0, 0.08f, -0.25f), 0.04f);
                bindLight = new Color(0.58f, 0.61f, 0.63f);
            }
            else
            {
                trim.Taper(new Vector3(-0.06f, 0.185f, -0.14f), new Vector3(0.04f, 0.185f, 0.02f), 0.025f, 0.012f);
                // Three scratches run across the tooth at z 0.07, 0.10 and 0.13.
                for (int r = 0; r < 3; r++)
                    trim.Rod(new Vector3(-0.055f, 0.16f, 0.07f + r * 0.03f), new Vector3(0.055f, 0.16f, 0.07f + r * 0.03f), 0.005f);
                trimDark = new Color(0.12f, 0.19f, 0.25f);
            }
        }
        // All four shapes are finished on every path that reaches here, including empty ones such
        // as the boat hook's ivory.
        body.Finish(root, "Natural body", MarineItemArt.Material(bodyDark));
        trim.Finish(root, "Details", MarineItemArt.Material(trimDark));
        bind.Finish(root, "Bindings", MarineItemArt.Material(bindLight));
        ivory.Finish(root, "Ivory", MarineItemArt.Material(new Color(0.83f, 0.79f, 0.65f)));
    }
    internal static void BuildBuoy(Transform root, string id)
    {
        // Any id not listed here gets the last colour.
        Color hide = id == "Troll" ? new Color(0.20f, 0.38f, 0.59f) : id == "Wolf" ? new Color(0.61f, 0.63f, 0.63f) :
            id == "Lox" ? new Color(0.33f, 0.20f, 0.095f) : id == "Gjall" ? new Color(0.56f, 0.19f, 0.07f) :
            id == "Asksvin" ? new Color(0.18f, 0.28f, 0.17f) : id == "Seal" ? new Color(0.68f, 0.65f, 0.52f) :
            id == "Whale" ? new Color(0.28f, 0.33f, 0.35f) : new Color(0.64f, 0.41f, 0.21f);
        var body = new FittingItemArt.Shape(); var harness = new FittingItemArt.Shape(); var marks = new FittingItemArt.Shape();
        body.Ellipsoid(new Vector3(0, 0.05f, 0), new Vector3(0.23f, 0.22f, 0.43f), 12, 8);
        // The front taper starts inside the 0.43 ellipsoid and ends at 0.56. The plug below begins
        // just inside that tip.
        body.Taper(new Vector3(0, 0.05f, 0.35f), new Vector3(0, 0.05f, 0.56f), 0.10f, 0.045f);
        body.Taper(new Vector3(0, 0.05f, -0.34f), new Vector3(0, 0.05f, -0.48f), 0.11f, 0.035f);
        // Two bands, each 0.024 long, sit at z -0.40 and 0.45.
        foreach (float cap in new[] { -0.40f, 0.45f }) harness.Rod(new Vector3(0, 0.05f, cap - 0.012f), new Vector3(0, 0.05f, cap + 0.012f), 0.06f);
        for (int i = 0; i < 16; i++)
        {
            float a = i * Mathf.PI * 2 / 16, b = (i + 1) * Mathf.PI * 2 / 16;
            // Two hoops at x ±0.11, each made of 16 segments of 22.5°, with a vertical radius of
            // 0.205 and a lengthwise radius of 0.41.
            foreach (float z in new[] { -0.11f, 0.11f }) harness.Rod(new Vector3(z, 0.05f + 0.205f * Mathf.Sin(a), 0.41f * Mathf.Cos(a)),
                new Vector3(z, 0.05f + 0.205f * Mathf.Sin(b), 0.41f * Mathf.Cos(b)), 0.012f);
        }
        // Ten stitches from -0.32 to 0.283 follow the ellipse top: y = 0.05 + 0.225·√(1 −
        // x²/0.43²). At x = 0 this gives y = 0.275. The Max keeps the root defined.
        for (int i = 0; i < 10; i++) { float x = -0.32f + i * 0.067f, y = 0.05f + 0.225f * Mathf.Sqrt(Mathf.Max(0f, 1f - x * x / (0.43f * 0.43f))); harness.Rod(new Vector3(-0.023f, y, x - 0.013f), new Vector3(0.023f, y, x + 0.013f), 0.005f); }
        marks.Rod(new Vector3(0, 0.05f, 0.54f), new Vector3(0, 0.05f, 0.6f), 0.031f);
        if (id == "Seal" || id == "Asksvin" || id == "Whale")
            for (int i = 0; i < 12; i++) { float x = -0.28f + (i % 4) * 0.17f, y = -0.13f + (i / 4) * 0.13f, z = 0.05f + 0.225f * Mathf.Sqrt(Mathf.Max(0f, 1 - y * y / 0.055f - x * x / 0.19f)); marks.Ellipsoid(new Vector3(y, z, x), new Vector3(0.022f, 0.009f, 0.031f), 6, 3); }
        body.Finish(root, "Inflated hide", MarineItemArt.Material(hide));
        harness.Finish(root, "Harness and stitches", MarineItemArt.Material(new Color(0.67f, 0.52f, 0.30f)));
        // The marks use 60% of the hide colour.
        marks.Finish(root, "Hide marks and plug", MarineItemArt.Material(hide * 0.6f));
    }
}
