/*
 * Builds the in-world model and the inventory icon for the mod's food items. Apply first swaps the
 * prefab's visuals through MarineItemArt.Replace and sets the icon, then picks a builder: four
 * named dishes reuse HuntRelicArt models, lobster dishes go to BuildLobster by tier, and every
 * other dish is built here. For those, a style index picks the vessel, broth, seafood, garnish and
 * herb shapes and colours. Each part is collected in its own FittingItemArt.Shape and finished
 * against the root with a name and a material.
 */
using System;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace BetterAngling
{
    internal static class FoodItemArt
    {
        /// <summary>
        /// Covers catalogue dishes, lobster dishes and the two named extras. The FoodCatalog.All
        /// check is a linear scan on every call.
        /// </summary>
        internal static bool HasArt(string name) => FoodCatalog.All.Any(f => f.Prefab == name) || LobsterFoodCatalog.Find(name) != null || name == "BA_SailorsCalamari" || name == "BA_WhaleStew";

        internal static void Apply(GameObject prefab)
        {
            // Every builder below attaches its parts to the transform returned here.
            Transform root = MarineItemArt.Replace(prefab);
            prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { FittingItemArt.LoadIcon(prefab.name) };
            // These four dishes return right after the hunt-relic build, which uses zero offset
            // and unit scale, so no bowl is added.
            string huntRelic = prefab.name switch { "BA_PickledSilverHerring" => "pickled-herring", "BA_ShoalBroth" => "herring-broth", "BA_BorealSharkStew" => "shark-stew", "BA_SwordfishSteaks" => "swordfish-steaks", _ => null };
            if (huntRelic != null)
            {
                HuntRelicArt.Build(root, huntRelic, Vector3.zero, 1f);
                return;
            }
            // Lobster dishes are checked before the generic catalogue, so a name found by both
            // gets the lobster build.
            FoodDefinition lobster = LobsterFoodCatalog.Find(prefab.name);
            if (lobster != null)
            {
                BuildLobster(root, lobster.Tier);
                return;
            }
            string id = prefab.name;
            // The position in FoodCatalog.All is the style index that every switch below reads.
            // Names missing from it fall back to 15 for BA_LobsterBroth, 16 for
            // BA_SailorsCalamari, and 17 for anything else, such as BA_WhaleStew. Index 17 is the
            // last of the 18 broth colours.
            int index = Array.FindIndex(FoodCatalog.All, f => f.Prefab == id);
            if (index < 0) index = id == "BA_LobsterBroth" ? 15 : id == "BA_SailorsCalamari" ? 16 : 17;
            Color[] liquids =
            {
                new(.43f, .17f, .08f), new(.83f, .48f, .09f), new(.85f, .64f, .24f), new(.21f, .11f, .07f),
                new(.39f, .19f, .10f), new(.76f, .47f, .15f), new(.82f, .76f, .54f), new(.58f, .34f, .14f),
                new(.32f, .10f, .45f), new(.76f, .65f, .30f), new(.67f, .15f, .035f), new(.36f, .08f, .25f), new(.81f, .73f, .53f), new(.66f, .39f, .10f),
                new(.40f, .62f, .69f), new(.80f, .48f, .16f), new(.80f, .58f, .25f), new(.28f, .10f, .065f)
            };
            // Styles 1, 13 and 16 make a shallow platter with a .045 rim instead of .14. The pan
            // flags only choose the vessel material, and darkPan also adds side handles.
            bool flat = index is 1 or 13 or 16;
            bool darkPan = index is 3 or 10;
            bool ironPan = index is 6 or (>= 11 and <= 14);
            FittingItemArt.Shape bin = new(), liquid = new(), meat = new(), herb = new(), menuMark = new();
            // The broth, seafood, garnish and handle heights are all offsets from rim, so changing
            // rim moves the whole filling.
            float rim = flat ? .045f : .14f;
            bin.Taper(Vector3.zero, Vector3.up * rim, .21f, .28f);
            bin.Loop(Vector3.up * rim, .28f, .28f, .022f);
            liquid.Rod(Vector3.up * (rim - .015f), Vector3.up * (rim + .002f), .252f);
            // Crock and sauté handles are separate cooking gear so the dish never reads as a bucket.
            if (darkPan) foreach (float side in new[] { -1f, 1f }) bin.Rod(new(side * .27f, rim * .6f, -.07f), new(side * .34f, rim * .9f, .07f), .025f);
            Color meatColor = index switch { 4 or >= 12 and <= 14 => new(.83f, .36f, .25f), 17 => new(.30f, .055f, .04f), 10 => new(.90f, .24f, .03f), _ => new(.88f, .78f, .56f) };
            // The three servings sit 120° apart on a .12 circle. For example, i = 1 gives a ≈
            // 2.094 rad and p ≈ (-.06, rim + .028, .104).
            for (int i = 0; i < 3; i++)
            {
                float a = i * Mathf.PI * 2f / 3f;
                Vector3 p = new(Mathf.Cos(a) * .12f, rim + .028f, Mathf.Sin(a) * .12f);
                if (index == 16) meat.Loop(p, .07f, .055f, .018f);
                else if (index == 13)
                {
                    meat.Ellipsoid(p, new(.10f, .028f, .085f), 12, 8);
                    herb.Ellipsoid(p + Vector3.up * .026f, new(.060f, .016f, .045f), 12, 8);
                }
                else meat.Ellipsoid(p, new(.075f, .045f, .05f), 8, 4);
                // The garnish point is .9 rad further round, on a wider .17 circle, so it falls
                // between servings. The herb mark is placed relative to this same point.
                Vector3 a0 = new(Mathf.Cos(a + .9f) * .17f, rim + .026f, Mathf.Sin(a + .9f) * .17f);
                bool tentacle = index is 2 or 6 or 8 or 11;
                if (tentacle)
                {
                    herb.Rod(a0, a0 + Vector3.up * .05f, .016f);
                    herb.Ellipsoid(a0 + Vector3.up * .05f, new(.055f, .022f, .055f), 8, 4);
                }
                else if (index is 3 or 5 or 9 or 12 or 14 or 17) herb.Loop(a0, .045f, .032f, .013f);
                else herb.Ellipsoid(a0, new(.028f, .025f, .028f), 7, 4);
                if (index == 10) menuMark.Loop(a0 + Vector3.up * .027f, .038f, .045f, .010f);
                else menuMark.Box(a0 + new Vector3(-.025f, .022f, .035f), new(.045f, .008f, .018f));
            }
            // Style 15 adds a tapered piece and two thin tips toward +z. It also recolours the
            // whole meat shape, including the three servings, because meatColor is read only at
            // Finish.
            if (index == 15)
            {
                Vector3 handle = new(.03f, rim + .04f, 0f);
                meat.Taper(handle, handle + new Vector3(.06f, .04f, .13f), .06f, .045f);
                foreach (float side in new[] { -1f, 1f }) meat.Taper(handle + new Vector3(.06f + side * .03f, .04f, .12f), handle + new Vector3(.06f + side * .01f, .04f, .21f), .025f, .003f);
                meatColor = new(.67f, .12f, .035f);
            }
            // Each shape is finished once, after all its parts are added. The vessel is dark for
            // styles 3 and 10, iron-toned for 6 and 11–14, and a third colour otherwise. These two
            // lists do not overlap.
            bin.Finish(root, flat ? "Carved platter" : "Carved bowl", MarineItemArt.Material(darkPan ? new(.13f, .12f, .11f) : ironPan ? new(.30f, .32f, .32f) : new(.29f, .15f, .055f)));
            liquid.Finish(root, "Broth", MarineItemArt.Material(liquids[index]));
            meat.Finish(root, "Seafood", MarineItemArt.Material(meatColor));
            // Garnish colour by style: the first colour for 0, 1 and 13, the second for 8 and 11,
            // the third for 2, 6 and 7, and the last for all others.
            herb.Finish(root, "Recipe garnish", MarineItemArt.Material(index is 0 or 1 or 13 ? new(.65f, .06f, .045f) : index is 8 or 11 ? new(.35f, .23f, .7f) : index is 2 or 6 or 7 ? new(.88f, .56f, .08f) : new(.88f, .81f, .63f)));
            menuMark.Finish(root, "Herbs", MarineItemArt.Material(new(.23f, .38f, .08f)));
        }

        /// <summary>
        /// Tier is a 1-based index into the seven broths, so it must be 1–7. Tier 4 lowers the rim
        /// to .075, and tiers 2 and 6 add side loops. Tier also picks the crop shape, the herb
        /// shape and the pot and crop materials.
        /// </summary>
        private static void BuildLobster(Transform root, int tier)
        {
            Color[] broths = { new(.76f,.45f,.12f), new(.40f,.24f,.10f), new(.86f,.70f,.43f), new(.64f,.40f,.13f), new(.56f,.62f,.30f), new(.64f,.12f,.035f), new(.80f,.79f,.65f) };
            FittingItemArt.Shape pot = new(), broth = new(), shell = new(), meat = new(), crops = new(), herbs = new();
            float rim = tier == 4 ? .075f : .14f;
            pot.Taper(Vector3.zero, Vector3.up * rim, .21f, .28f);
            pot.Loop(Vector3.up * rim, .28f, .28f, .022f);
            broth.Rod(Vector3.up * (rim - .012f), Vector3.up * rim, .252f);
            if (tier is 2 or 6) foreach (float side in new[] { -1f, 1f }) pot.Loop(new(side * .29f, rim * .65f, 0f), .07f, .045f, .015f);
            // Four overlapping shell segments step forward and upward, each .006 narrower than the
            // last. For example, i = 3 sits at (-.005, rim + .036, .025) with width .047. A
            // smaller meat piece rides .022 above each segment.
            for (int i = 0; i < 4; i++)
            {
                Vector3 position = new(-.08f + i * .025f, rim + .027f + i * .003f, -.11f + i * .045f);
                shell.Ellipsoid(position, new(.065f - i * .006f, .036f, .029f), 9, 4);
                meat.Ellipsoid(position + new Vector3(.01f, .022f, 0f), new(.035f - i * .003f, .016f, .022f), 8, 4);
            }
            Vector3 tail = new(.13f, rim + .040f, -.06f);
            shell.Ellipsoid(tail, new(.058f, .035f, .075f), 9, 4);
            foreach (float side in new[] { -1f, 1f }) shell.Taper(tail + new Vector3(side * .04f, 0f, .045f), tail + new Vector3(side * .025f, .015f, .14f), .025f, .003f);
            // Crops sit at 1.2, 2.6 and 4.0 rad on a .17 circle, spanning about 160° rather than
            // the full ring.
            for (int i = 0; i < 3; i++)
            {
                float angle = 1.2f + i * 1.4f;
                Vector3 position = new(Mathf.Cos(angle) * .17f, rim + .025f, Mathf.Sin(angle) * .17f);
                if (tier == 3) crops.Loop(position, .047f, .034f, .014f);
                else if (tier == 5)
                {
                    crops.Rod(position, position + Vector3.up * .035f, .014f);
                    crops.Ellipsoid(position + Vector3.up * .040f, new(.055f, .029f, .045f), 8, 4);
                }
                else if (tier == 4)
                {
                    for (int j = 0; j < 3; j++) crops.Ellipsoid(position + new Vector3(j * .014f, .004f, 0f), new(.019f, .012f, .030f), 6, 3);
                }
                else crops.Ellipsoid(position, new(.040f, .027f, .035f), 7, 4);
                if (tier == 6) herbs.Loop(position + Vector3.up * .029f, .032f, .042f, .011f);
                else herbs.Box(position + new Vector3(.03f, .025f, -.025f), new(tier == 7 ? .075f : .045f, .009f, .022f));
            }
            pot.Finish(root, "Lobster dish bowl", MarineItemArt.Material(tier is 2 or 6 ? new(.16f,.16f,.14f) : tier is 3 or 7 ? new(.35f,.36f,.34f) : new(.29f,.15f,.055f)));
            broth.Finish(root, "Regional broth", MarineItemArt.Material(broths[tier - 1]));
            shell.Finish(root, "Cooked lobster shell", MarineItemArt.Material(new(.75f,.15f,.045f)));
            meat.Finish(root, "Tail meat", MarineItemArt.Material(new(.94f,.83f,.64f)));
            crops.Finish(root, "Regional crops", MarineItemArt.Material(tier == 6 ? new(.65f,.08f,.12f) : tier == 1 ? new(.93f,.43f,.06f) : tier == 5 ? new(.75f,.69f,.29f) : new(.88f,.78f,.49f)));
            herbs.Finish(root, "Herbs and greens", MarineItemArt.Material(new(.23f,.39f,.08f)));
        }
    }
}
