/*
 * Builds procedural item art for two prefabs: the prefab named BA_Lobster gets a lobster, and any
 * other prefab passed in gets a domed trap. Apply swaps in a replacement art root and sets a
 * single inventory icon looked up by prefab name. It then adds primitive parts to three shapes,
 * and finishes each shape onto the art root with its own material, so every part in one shape
 * shares a colour.
 */
using UnityEngine;

namespace BetterAngling;

static class LobsterItemArt
{
    internal static void Apply(GameObject prefab)
    {
        Transform art = MarineItemArt.Replace(prefab);
        // The icon array is replaced outright by a one-element array.
        prefab.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons = new[] { FittingItemArt.LoadIcon(prefab.name) };
        // Which shape a part joins decides its colour: shell is dark teal, joints brown, details
        // dark brown.
        FittingItemArt.Shape shell = new();
        FittingItemArt.Shape joints = new();
        FittingItemArt.Shape details = new();
        if (prefab.name == "BA_Lobster")
        {
            // A lobster: segmented tail with a fan, two claws (the left one larger), walking legs, eyes and antennae.
            shell.Taper(new Vector3(0f, .07f, -.08f), new Vector3(0f, .09f, .18f), .09f, .07f);
            // Five tail segments step back .055 along -z from -.10 while both radii shrink by .01:
            // segment 0 spans z -.10 to -.15 with radii .08/.075, and segment 4 starts at -.32
            // with .04/.035. Each gets a joint ring just inside its rear end, .003 narrower than
            // the segment.
            for (int seg = 0; seg < 5; ++seg)
            {
                float z = -.10f - seg * .055f;
                shell.Taper(new Vector3(0f, .06f, z), new Vector3(0f, .055f, z - .05f), .08f - seg * .01f, .075f - seg * .01f);
                joints.Rod(new Vector3(0f, .06f, z - .045f), new Vector3(0f, .06f, z - .05f), .077f - seg * .01f);
            }
            // fin takes -1, 0 and 1, fanning three lobes from one point behind the tail out to x
            // -.065, 0 and .065.
            for (int fin = -1; fin <= 1; ++fin)
            {
                shell.Taper(new Vector3(0f, .04f, -.35f), new Vector3(fin * .065f, .025f, -.42f), .025f, .035f);
            }
            // side takes -1 then +1 to mirror the claws, legs, eyes and antennae; side < 0 widens
            // that claw's tip radius to .06 instead of .045.
            for (int side = -1; side <= 1; side += 2)
            {
                shell.Rod(new Vector3(side * .06f, .07f, .13f), new Vector3(side * .13f, .055f, .23f), .022f);
                shell.Taper(new Vector3(side * .13f, .055f, .23f), new Vector3(side * .15f, .055f, .34f), .045f, side < 0 ? .06f : .045f);
                // Each claw gets two jaws that converge from ±.035 to ±.012 around the claw tip,
                // tapering to .004.
                for (int jaw = -1; jaw <= 1; jaw += 2)
                {
                    shell.Taper(new Vector3(side * .15f + jaw * .035f, .055f, .34f), new Vector3(side * .15f + jaw * .012f, .055f, .44f), .022f, .004f);
                }
                // Four legs per side are rooted at z .10, .045, -.01 and -.065; each is a rod to a
                // knee and then a tapered foot reaching y 0.
                for (int leg = 0; leg < 4; ++leg)
                {
                    float z = .10f - leg * .055f;
                    var knee = new Vector3(side * .16f, .035f, z - .05f);
                    shell.Rod(new Vector3(side * .07f, .07f, z), knee, .011f);
                    shell.Taper(knee, new Vector3(side * .20f, 0, z - .11f), .010f, .003f);
                }
                // Eyes go into details, while antennae go into joints and so take the brown
                // material.
                details.Rod(new Vector3(side * .04f, .10f, .18f), new Vector3(side * .065f, .12f, .21f), .014f);
                joints.Rod(new Vector3(side * .035f, .11f, .18f), new Vector3(side * .10f, .16f, .38f), .005f);
                joints.Taper(new Vector3(side * .10f, .16f, .38f), new Vector3(side * .22f, .13f, .47f), .005f, .002f);
            }
        }
        else
        {
            // A domed trap: iron ribs on timber runners, bound with rope at the top.
            for (int side = -1; side <= 1; side += 2)
            {
                details.Box(new Vector3(side * .28f, -.03f, 0), new Vector3(.08f, .08f, .67f));
            }
            // Five ribs at y 0 to .36 follow an ellipse of radius .30 and half-height .46; for
            // example, y = .36 gives .30·√(1−.7826²) ≈ .187.
            for (int rib = 0; rib < 5; ++rib)
            {
                float y = rib * .09f;
                float r = .30f * Mathf.Sqrt(1f - Mathf.Pow(y / .46f, 2f));
                shell.Loop(new Vector3(0, y, 0), r, r, .013f);
            }
            // Ten meridians spaced PI/5 apart, each made of seven rods, climb from latitude 0 to
            // PI/2, forming a dome .30 wide and .42 high.
            for (int ring = 0; ring < 10; ++ring)
            {
                for (int seg = 0; seg < 7; ++seg)
                {
                    float a = ring * Mathf.PI / 5f, p = seg * Mathf.PI / 14f, n = (seg + 1) * Mathf.PI / 14f;
                    shell.Rod(
                        new Vector3(Mathf.Cos(a) * .30f * Mathf.Cos(p), .42f * Mathf.Sin(p), Mathf.Sin(a) * .30f * Mathf.Cos(p)),
                        new Vector3(Mathf.Cos(a) * .30f * Mathf.Cos(n), .42f * Mathf.Sin(n), Mathf.Sin(a) * .30f * Mathf.Cos(n)), .012f);
                }
            }
            for (int ring = 0; ring < 4; ++ring)
            {
                // Four stacked rope loops sit at y .43, .45, .47 and .49.
                joints.Loop(new Vector3(0f, .43f + ring * .02f, 0), .12f, .12f, .018f);
            }
            joints.Box(new Vector3(.23f, .35f, .08f), new Vector3(.12f, .15f, .10f));
        }

        shell.Finish(art, prefab.name == "BA_Lobster" ? "Segmented shell" : "Iron ribs", MarineItemArt.Material(new Color(0.14f, 0.23f, 0.25f)));
        joints.Finish(art, "Joints and rope", MarineItemArt.Material(new Color(0.55f, 0.36f, 0.17f)));
        details.Finish(art, "Eyes or timber base", MarineItemArt.Material(new Color(0.12f, 0.07f, 0.04f)));
    }
}
