/*
 * Builds a stilted seaside cabin at runtime, with its porch, gangway, furnishings and a resident
 * figure, once this component starts on an object with a valid ZNetView. Geometry comes by two
 * routes: Part places scaled cube primitives, with or without colliders, directly under this
 * transform, while FittingItemArt.Shape instances collect quads, rods, boxes, tapers, loops and
 * ellipsoids and are each passed to Finish with the exterior transform, a name and a material.
 * Materials from Material, Pigment and ChimneySmoke, and the generated plank, timber, smoke and
 * folio textures, are kept in fields so OnDestroy can destroy them along with the meshes under
 * exterior. Start fixes the order: the exterior container and TimberMaterials must exist before
 * any panel or Finish call, and the resident is built last.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using UnityEngine;
using Jotunn.Managers;

namespace BetterAngling;

/// <summary>
/// A salt-stained cabin on stilts with a porch, a gangway and Ishmael living
/// inside it, assembled at runtime from primitives and generated meshes.
/// </summary>
public sealed class IshmaelShack : MonoBehaviour
{
    /// <summary>
    /// Height of the main roof's ridge line; Roof measures every point of the main roof down from
    /// it.
    /// </summary>
    private const float Ridge = 5.9f;
    /// <summary>
    /// Fall of the main roof per unit of horizontal run from the ridge, shared by Roof, the
    /// sheathing tilt and the gable boards.
    /// </summary>
    private const float Pitch = 0.73f;

    /// <summary>
    /// Every material made through Material, Pigment or ChimneySmoke is added here so OnDestroy can
    /// destroy it.
    /// </summary>
    private readonly List<Material> materials = new();
    /// <summary>
    /// Texture decoded from the embedded folio image in BuildFolios, kept so OnDestroy can release
    /// it.
    /// </summary>
    private Texture2D folioAtlas;
    /// <summary>
    /// Set by BuildResident to the figure's IshmaelResident, whose Home points back here; stays
    /// null if Start returns early or fails before its last step.
    /// </summary>
    internal IshmaelResident Resident;
    /// <summary>
    /// Parent for every Finish call and for the folio mesh; created in Start before any builder
    /// runs, and OnDestroy walks it to destroy the meshes found there.
    /// </summary>
    private Transform exterior;
    /// <summary>
    /// Generated once by TimberMaterials and shared by panelWood and beamWood.
    /// </summary>
    private Texture2D heavyGrain;
    /// <summary>
    /// Carries heavyGrain; used for panel uprights, the hidden panel blocks and the gable boards,
    /// so TimberMaterials must run before TimberPanel or BuildExterior.
    /// </summary>
    private Material panelWood;
    /// <summary>
    /// Same grain texture as panelWood in a warmer tint, used for the posts and rails of each
    /// timber panel.
    /// </summary>
    private Material beamWood;
    /// <summary>
    /// Created lazily by the first PlankGrain call and then shared by every Wood-kind material.
    /// </summary>
    private Texture2D plankGrain;
    /// <summary>
    /// Set only when ChimneySmoke finds its shader, so it stays null in batch mode or when the
    /// shader is absent.
    /// </summary>
    private Texture2D smokeTexture;

    /// <summary>
    /// Two shelves of corked, sealed and labelled bottles on the side wall.
    /// </summary>
    private void StockBottleShelves(FittingItemArt.Shape boards, FittingItemArt.Shape cork,
        FittingItemArt.Shape cord, FittingItemArt.Shape label, FittingItemArt.Shape ink,
        FittingItemArt.Shape green)
    {
        // Amber, blue and red are finished at the end of this method; the green glass, boards,
        // corks, cord, label and ink shapes belong to the caller, which finishes them.
        FittingItemArt.Shape amber = new();
        FittingItemArt.Shape blue = new();
        FittingItemArt.Shape red = new();
        // Bottle bodies cycle through these three glasses; red never colours a body and is used
        // only for the wax seals.
        FittingItemArt.Shape[] glasses = { green, amber, blue };
        const int BottleKinds = 4;
        // Two shelves: the lower board sits at height 1.55, the upper one at 2.26.
        for (int tile = 0; tile < 2; tile++)
        {
            float level = 1.55f + tile * 0.71f;
            boards.Box(new Vector3(-2.96f, level, 0.55f),
                new Vector3(0.49f, 0.09f, 1.68f));
            const int BottleCount = 4;
            // Four bottles per shelf, spaced 0.34 along z from 0.01 to 1.03.
            for (int bottle = 0; bottle < BottleCount; bottle++)
            {
                // Shifting by two kinds per shelf varies the layout: the lower shelf shows kinds
                // 0, 1, 2, 3 and the upper one 2, 3, 0, 1.
                int kind = (bottle + 2 * tile) % BottleKinds;
                // Indexed by kind: the overall height and the body radius of each of the four
                // bottle shapes.
                float[] heights = { 0.39f, 0.31f, 0.435f, 0.34f };
                float[] sizes = { 0.089f, 0.101f, 0.078f, 0.096f };
                float height = heights[kind];
                float width = sizes[kind];
                // The foot sits 0.045 above the board's centre, which is the top face of the
                // 0.09-thick board.
                Vector3 foot = new(-2.91f, level + 0.045f, 0.01f + bottle * 0.34f);
                // Glass index (bottle + tile) % 3: the lower shelf runs green, amber, blue, green
                // and the upper one amber, blue, green, amber.
                FittingItemArt.Shape glass = glasses[(bottle + tile) % glasses.Length];

                // Turns each bottle's facet seams by a different angle so neighbours do not line
                // up; for example, bottle 3 on the upper shelf turns by 0.2 radians.
                float spin = (bottle - tile) * 0.1f;

                // Maps an angle, a fraction s of the bottle's height and a radius to a point
                // around this bottle's axis, with the bottle's spin applied.
                Vector3 Point(float angle, float s, float radius)
                {
                    angle += spin;
                    return foot + new Vector3(radius * Mathf.Cos(angle),
                        height * s, radius * Mathf.Sin(angle));
                }

                // Adds one 12-sided band of the bottle wall, from height fraction low at radius
                // rLow up to high at radius rHigh; equal heights give a flat ring instead.
                void Course(FittingItemArt.Shape mesh, float low, float rLow,
                    float high, float rHigh)
                {
                    const int Facets = 12;
                    for (int across = 0; across < Facets; across++)
                    {
                        float angleA = across * 2 * Mathf.PI / Facets;
                        float angleB = (across + 1) * 2 * Mathf.PI / Facets;
                        mesh.Quad(Point(angleA, low, rLow), Point(angleA, high, rHigh),
                            Point(angleB, high, rHigh), Point(angleB, low, rLow));
                    }
                }

                // Places a label point on the faceted wall rather than on a true circle, so the
                // label lies flat on the glass. u from 0 to 1 spans four facets (raw from -2 to
                // 2), and v spans height fractions 0.2 to 0.48, skewed slightly with u. For u =
                // 0.625, raw is 0.5 and across is 0, so the point falls halfway along the facet
                // between 0 and 30 degrees.
                Vector3 LabelPoint(float u, float v, float lift)
                {
                    float raw = u * 4f - 2f;
                    int across = Mathf.FloorToInt(raw);
                    float s = 0.2f + 0.28f * v + 0.011f * (u - 0.5f);
                    return Vector3.Lerp(Point(across * 2 * Mathf.PI / 12f, s, width + lift),
                        Point((across + 1) * 2 * Mathf.PI / 12f, s, width + lift), raw - across);
                }

                // Draws one ink line from (u, v) to (x, z) in label coordinates as four short
                // rods, so a long stroke bends with the facets. The 0.004 lift keeps the ink just
                // outside the label, which sits at 0.002.
                void Stroke(float u, float v, float x, float z)
                {
                    for (int segment = 0; segment < 4; segment++)
                    {
                        float a = segment / 4f;
                        float b = (segment + 1) / 4f;
                        ink.Rod(LabelPoint(Mathf.Lerp(u, x, a), Mathf.Lerp(v, z, a), 0.004f),
                            LabelPoint(Mathf.Lerp(u, x, b), Mathf.Lerp(v, z, b), 0.004f), 0.0023f);
                    }
                }

                // Kind 3 has a broad neck at 0.55 of the body radius; the other kinds have a
                // narrow one at 0.4.
                float neck = width * (kind == 3 ? 0.55f : 0.4f);
                // The profile runs up from a narrowed base, past a slight bulge near the heel,
                // along the straight body, in at the shoulder and up the neck to a lip ring. The
                // last band has equal heights and closes the lip inward as a flat ring.
                Course(glass, 0.000f, 0.78f * width, 0.041f, width);
                Course(glass, 0.041f, width, 0.089f, width * 1.04f);
                Course(glass, 0.089f, width * 1.04f, 0.130f, width);
                Course(glass, 0.130f, width, 0.550f, width);
                Course(glass, 0.550f, width, 0.650f, width * 0.91f);
                Course(glass, 0.650f, width * 0.91f, 0.760f, neck);
                Course(glass, 0.760f, neck, 0.860f, neck);
                Course(glass, 0.860f, neck, 0.880f, neck + 0.007f);
                Course(glass, 0.880f, neck + 0.007f, 0.925f, neck + 0.007f);
                Course(glass, 0.925f, neck + 0.007f, 0.925f, neck - 0.003f);
                // The cork rises from 0.91 of the height to the full height, so it stands above
                // the lip at 0.925 and stays slightly narrower than the neck.
                cork.Taper(foot + Vector3.up * (0.91f * height),
                    foot + Vector3.up * height, neck - 0.004f, neck - 0.002f);
                // Kinds 1 and 3 get red wax over the neck and lip; kinds 0 and 2 get two cord
                // turns around the neck instead.
                if (kind == 1 || kind == 3)
                {
                    Course(red, 0.86f, neck + 0.004f, 0.885f, neck + 0.009f);
                    Course(red, 0.885f, neck + 0.009f, 0.94f, neck + 0.009f);
                    Course(red, 0.94f, neck + 0.009f, 0.956f, neck - 0.002f);
                }
                else
                {
                    cord.Loop(foot + Vector3.up * (0.790f * height), neck + 0.003f, neck + 0.003f, 0.005f);
                    cord.Loop(foot + Vector3.up * (0.815f * height), neck + 0.003f, neck + 0.003f, 0.005f);
                }
                // The label is four quads along u, each following one facet, running from v 0 to
                // 1.
                for (int across = 0; across < 4; across++)
                {
                    float a = across * 0.25f, b = (across + 1) * 0.25f;
                    label.Quad(LabelPoint(a, 0f, 0.002f), LabelPoint(a, 1f, 0.002f),
                        LabelPoint(b, 1f, 0.002f), LabelPoint(b, 0f, 0.002f));
                }
                // Each kind carries its own inked mark, drawn in label coordinates where (0.5,
                // 0.5) is the label's centre.
                switch (kind)
                {
                    case 0: // Triangle
                        Stroke(0.5f, 0.83f, .28f, 0.28f);
                        Stroke(0.28f, 0.28f, 0.72f, 0.28f);
                        Stroke(0.72f, 0.28f, 0.5f, 0.83f);
                        break;
                    case 1: // Diamond
                        Stroke(0.5f, 0.83f, .31f, 0.43f);
                        Stroke(0.31f, 0.43f, 0.5f, 0.22f);
                        Stroke(0.5f, 0.22f, 0.69f, 0.43f);
                        Stroke(0.69f, 0.43f, 0.5f, 0.83f);
                        break;
                    case 2: // Waves
                        for (int fret = 0; fret < 2; fret++)
                        {
                            // The two chevron waves sit 0.28 apart in label height.
                            float waveHeight = 0.35f + fret * 0.28f;
                            Stroke(0.22f, waveHeight, .5f, waveHeight + 0.1f);
                            Stroke(0.5f, waveHeight + 0.1f, 0.78f, waveHeight);
                        }
                        break;
                    case 3: // A small cross
                        Stroke(0.5f, 0.22f, .5f, 0.8f);
                        Stroke(0.26f, 0.5f, 0.74f, 0.5f);
                        break;
                }
            }
        }

        // The three shapes made in this method get their colours here.
        amber.Finish(exterior, "Amber oil bottles", Pigment(0.57f, 0.35f, 0.16f));
        blue.Finish(exterior, "Sea-blue flasks", Pigment(0.23f, 0.45f, 0.50f));
        red.Finish(exterior, "Oxide-red wax seals", Pigment(0.56f, 0.22f, 0.14f));
    }

    /// <summary>
    /// Builds the bunk frame from solid primitives, and the draped bedding, pillows and rolled
    /// blanket from shapes, all placed relative to one centre point.
    /// </summary>
    private void BuildBunk(Material wood, Material dark)
    {
        // All bunk geometry is offset from this point; the head end lies towards negative z, where
        // the tall end board and the pillows sit.
        Vector3 center = new(2.00f, 1.08f, -1.6f);
        // Maps h, which runs from -1 to 1 across the bunk, and z, which runs along it, to a point
        // on the draped cover. At h = 0 the top sits 0.184 above the centre plus a small ruffle;
        // at h = 1 it sits at -0.04 plus ruffle and lift, hanging over the rail.
        Vector3 Draped(float h, float z, float lift)
        {
            // edge is 0 up to |h| = 0.84 and reaches 1 at |h| = 1; for example, |h| = 0.92 gives
            // 0.5. It drops the cloth by up to 0.18 and pushes it out by 0.021.
            float edge = Mathf.Clamp01((Mathf.Abs(h) - 0.84f) / 0.16f);
            // Sheet lies in ruffled folds, not a cylinder.
            float ruffle = 0.02f * Mathf.Sin(z * 9f + h * 2f)
                + 0.012f * Mathf.Sin(z * 16f - h * 5f);
            // The half-width stays 0.70 along most of the bunk and narrows to 0.655 at the ends,
            // beyond |z| = 1.24.
            float arch = 0.70f - 0.045f * Mathf.InverseLerp(1.11f, 1.24f,
                Mathf.Abs(z));
            return center + new Vector3(
                Mathf.Sign(h) * (arch * Mathf.Min(Mathf.Abs(h) / 0.92f, 1f)
                    + 0.021f * edge),
                0.14f + 0.044f * (1f - h * h) - 0.18f * edge + ruffle * (0.36f + edge) + lift, z);
        }
        // Lays a grid of Draped quads, 16 strips across by the given number of courses, from z =
        // start to z = stop; more courses follow the ruffles more closely along z.
        void Cover(FittingItemArt.Shape shape, float start, float stop, float lift,
            int courses)
        {
            const int Strips = 16;
            for (var x = 0; x < Strips; x++)
            {
                for (var y = 0; y < courses; y++)
                {
                    // Strips step 0.125 across h, so the 16 strips cover -1 to 1 exactly.
                    float h = -1 + x / 8f;
                    float h2 = h + 0.125f;
                    float z = Mathf.Lerp(start, stop, y / (float)courses);
                    float z2 = Mathf.Lerp(start, stop, (y + 1f) / courses);
                    shape.Quad(Draped(h, z, lift), Draped(h, z2, lift),
                        Draped(h2, z2, lift), Draped(h2, z, lift));
                }
            }
        }

        // Wraps the cover over the foot. uv from 0 to 1 turns a quarter circle, pushing z out by
        // up to 0.068 beyond z = 1.2 and pulling y down to 0.018 below the centre height.
        Vector3 Hem(float up, float uv)
        {
            Vector3 v = Draped(up, 1.2f, 0.022f);
            float wrap = uv * Mathf.PI * 0.5f;
            v.z += 0.068f * Mathf.Sin(wrap);
            v.y = Mathf.Lerp(v.y, center.y - 0.018f, 1f - Mathf.Cos(wrap));
            return v;
        }

        // Radius of the leather ties, a little under the blanket roll's 0.155 radius.
        const float wrapCenter = 0.152f;
        FittingItemArt.Shape pillows = new();
        FittingItemArt.Shape bedding = new();
        FittingItemArt.Shape cloth = new();
        FittingItemArt.Shape settee = new();
        FittingItemArt.Shape blanket = new();
        FittingItemArt.Shape pegs = new();

        Part("Bunk slats", center - Vector3.up * 0.08f,
            new Vector3(1.48f, 0.16f, 2.59f), dark, true);
        foreach (int side in new[] { -1, 1 })
        {
            Part("Bunk side rail", center + new Vector3(0.765f * side, -0.09f, 0f),
                new Vector3(0.10f, 0.22f, 2.68f), wood, true);
            // On the negative side the end board is the tall headboard, 0.51 high at z = -1.3; on
            // the positive side it is a low footboard, 0.2 high at z = 1.3.
            Part("Bunk end board", center +
                new Vector3(0f, side < 0 ? 0.04f : -0.1f, 1.3f * side),
                new Vector3(1.48f, side < 0 ? 0.51f : 0.2f, 0.09f), wood, true);
            foreach (int end in new[] { -1, 1 })
            {
                // The posts stand at the four corners, 0.75 out across the bunk and 1.28 along it
                // from the centre.
                Vector3 post = center
                    + new Vector3(side * 0.75f, -0.10f, end * 1.28f);
                Part("Bunk corner post", post, new Vector3(0.12f, 0.53f, 0.12f),
                    dark, true);
                // Each post keeps a turned peg on its outer face.
                pegs.Ellipsoid(post + new Vector3(side * 0.062f, 0.04f, 0f),
                    new Vector3(0.009f, 0.022f, 0.022f), 8, 4);
            }
        }
        // The flax sheet under the pillows ends at z = -0.41, just past where the wool cover
        // starts at -0.43, so the two overlap slightly.
        Cover(pillows, -1.23f, -0.41f, 0f, 12);
        // The wool cover runs from -0.43 to the foot at 1.2, lifted 0.022 above the sheet; the hem
        // below starts at that same foot edge.
        Cover(bedding, -0.43f, 1.2f, 0.022f, 20);
        // The hem uses the same 16 strips across h as Cover, so its seams meet the cover's last
        // row.
        for (int x = 0; x < 16; x++)
        {
            for (int y = 0; y < 5; y++)
            {
                float h = -1 + x / 8f;
                float h2 = h + 0.125f;
                float v = y / 5f;
                float v2 = (y + 1) / 5f;
                bedding.Quad(Hem(h, v), Hem(h, v2), Hem(h2, v2), Hem(h2, v));
            }
        }
        // Lifted 0.043, above the cover's 0.022, so the folded sheet shows over the cover.
        Cover(pillows, -0.47f, -0.24f, 0.043f, 4); // The upper sheet, turned down.
        // The woven stripes are thin bands 0.021 long. The two near the head sit on the
        // turned-down sheet with a lift of 0.052, and the rest sit on the cover at 0.032.
        foreach (float z in new[] { -0.42f, -0.37f, 0.56f, 0.61f, 0.77f })
        {
            Cover(cloth, z, z + 0.021f, z < 0f ? 0.052f : 0.032f, 1);
        }

        // Two pillows where a head lies, piped along their seams.
        for (int head = 0; head < 2; head++)
        {
            // The two pillows sit apart across the bunk and are turned by -7 and 6 degrees so they
            // do not look alike.
            Vector3 pillow = center + new Vector3(head == 0 ? -0.335f : 0.313f,
                0.225f, head == 0 ? -0.87f : -0.91f);
            Quaternion turn = Quaternion.Euler(0f, head == 0 ? -7f : 6f, 0f);

            // Gives a point on a rounded-rectangle outline at height h above the pillow's centre.
            // Raising |cos| and |sin| to the power 0.48 squares off the ellipse, which is 0.315 by
            // 0.235 at scale 1.
            Vector3 Edge(float xz, float scale, float h)
            {
                float x = Mathf.Cos(xz), z = Mathf.Sin(xz);
                return pillow + turn * new Vector3(
                    Mathf.Sign(x) * Mathf.Pow(Mathf.Abs(x), 0.48f) * 0.315f * scale,
                    h,
                    Mathf.Sign(z) * Mathf.Pow(Mathf.Abs(z), 0.48f) * 0.235f * scale);
            }
            const int EdgeSegments = 20;
            // Each of the 20 segments around the outline adds a skirt under the seam, the upper
            // slope, the flat top and a fan to the centre; the last quad repeats the centre point,
            // so it is a triangle.
            for (var segment = 0; segment < EdgeSegments; segment++)
            {
                float a0 = -segment * 2f * Mathf.PI / EdgeSegments;
                float a1 = -(segment + 1f) * 2f * Mathf.PI / EdgeSegments;
                Vector3 o0 = Edge(a0, 1f, 0.015f), o1 = Edge(a1, 1f, 0.015f);
                pillows.Quad(Edge(a0, 0.88f, -0.045f), Edge(a1, 0.88f, -0.045f),
                    o1, o0);
                pillows.Quad(o0, o1, Edge(a1, 0.77f, 0.096f), Edge(a0, 0.77f, 0.096f));
                pillows.Quad(Edge(a0, 0.77f, 0.096f), Edge(a1, 0.77f, 0.096f),
                    Edge(a1, 0.15f, 0.102f), Edge(a0, 0.15f, 0.102f));
                pillows.Quad(Edge(a0, 0.15f, 0.102f), Edge(a1, 0.15f, 0.102f),
                    pillow + Vector3.up * 0.092f, pillow + Vector3.up * 0.092f);
                // Piping follows the seam ring at height 0.015.
                cloth.Rod(o0, o1, 0.006f);
            }
        }

        // The rolled blanket lies across the foot of the bunk, with its axis along x.
        Vector3 roll = center + new Vector3(0f, 0.327f, 0.96f);
        // Gives a point on a circle of the given radius around the roll's axis, at angle aft in
        // the y-z plane and offset age along x.
        Vector3 Wrap(float aft, float radius, float age)
        {
            return roll + new Vector3(age,
                Mathf.Cos(aft) * radius, Mathf.Sin(aft) * radius);
        }
        blanket.Rod(roll - Vector3.right * 0.57f, roll + Vector3.right * 0.57f,
            0.155f);
        // Each end of the roll gets a tie ring 0.36 from the middle and a spiral on its end face
        // that shows the rolled layers.
        foreach (int end in new[] { -1, 1 })
        {
            const int Rings = 22;
            for (var ring = 0; ring < Rings; ring++)
            {
                float angle = ring * 2 * Mathf.PI / Rings,
                    angle2 = (ring + 1) * 2 * Mathf.PI / Rings;

                // The 22 rods join into a closed ring, because angle2 of the last segment equals 2
                // pi.
                settee.Rod(Wrap(angle, wrapCenter, end * 0.36f),
                    Wrap(angle2, wrapCenter, end * 0.36f), 0.014f);
            }
            const int Stripes = 34;
            for (var across = 0; across < Stripes; across++)
            {
                // The spiral turns through 10 radians while its radius grows from 0.022 to 0.132.
                // It is drawn at x = ±0.572, 0.002 beyond the roll's ends.
                float tA = across / (float)Stripes, tB = (across + 1f) / Stripes;

                cloth.Rod(Wrap(tA * 10f, 0.022f + 0.11f * tA, end * 0.572f),
                    Wrap(tB * 10f, 0.022f + 0.11f * tB, end * 0.572f), 0.004f);
            }
        }

        // The pillows shape holds both the flax sheets and the pillows; pegs use the bunk's wood
        // material rather than a new pigment.
        pillows.Finish(exterior, "Flax sheets and piped pillows", Pigment(0.76f, 0.71f, 0.54f));
        bedding.Finish(exterior, "Storm-blue wool cover", Pigment(0.24f, 0.36f, 0.39f));
        cloth.Finish(exterior, "Woven stripes, piping and roll edges", Pigment(0.44f, 0.53f, 0.50f));
        blanket.Finish(exterior, "Rolled sea blanket", Pigment(0.29f, 0.31f, 0.27f));
        settee.Finish(exterior, "Leather bedroll ties", Pigment(0.38f, 0.23f, 0.13f));
        pegs.Finish(exterior, "Bunk pegs", wood);
    }

    /// <summary>
    /// Builds the wall charts and the open book as one hand-made mesh textured from a 3 by 2 atlas.
    /// It also adds the brass pins, the book boards, the stacked page blocks and an ink mark to the
    /// caller's shapes.
    /// </summary>
    private void BuildFolios(FittingItemArt.Shape brass, FittingItemArt.Shape paper,
        FittingItemArt.Shape boards, FittingItemArt.Shape ink)
    {
        // This mesh is not a Shape, so it is parented under exterior by hand further down; being
        // under exterior is what lets OnDestroy destroy it.
        Mesh covers = new() { name = "Ishmael's chart folios" };
        List<Vector3> vertices = new();
        List<Vector2> uv = new();
        List<int> triangles = new();

        // Each surface is a grid laid into its own tile of the folio atlas.
        void Surface(int tile, System.Func<float, float, Vector3> surface)
        {
            // Each surface is a grid of 11 by 9 vertices (10 by 8 cells) appended to the shared
            // lists; first records where this grid's vertices begin.
            const int Across = 10, Along = 8;
            int first = vertices.Count;
            for (int b = 0; b <= Along; b++)
            for (int across = 0; across <= Across; across++)
            {
                float a = across / (float)Across, h = b / (float)Along;
                vertices.Add(surface(a, h));
                // The atlas has three columns and two rows; tiles 0 to 2 take the upper half and
                // tiles 3 to 5 the lower half. The 0.01 to 0.99 inset keeps sampling off
                // neighbouring tiles, so tile 4 spans u from 0.337 to 0.663 and v from 0.005 to
                // 0.495.
                uv.Add(new Vector2((tile % 3 + Mathf.Lerp(0.01f, 0.99f, a)) / 3f,
                    (1 - tile / 3 + Mathf.Lerp(0.01f, 0.99f, h)) / 2f));
                // Vertices on the last column or the last row are still added but start no cell.
                if (across == Across || b == Along) continue;
                // i is this vertex and j is the vertex one row further along b; the two triangles
                // cover the cell formed by i, i + 1, j and j + 1.
                int i = first + b * (Across + 1) + across, j = i + Across + 1;
                triangles.AddRange(new[] { i, j, i + 1, i + 1, j, j + 1 });
            }
        }

        // Four charts pinned to the rear wall, each curling away from it
        // towards its foot and its sides, held by a brass pin.
        for (int chart = 0; chart < 4; chart++)
        {
            // Charts step 0.51 along the rear wall and alternate between two heights, with odd
            // charts 0.34 higher.
            Vector3 pinned = new(-2.63f + chart * 0.51f, 2.18f + chart % 2 * 0.34f, -3.175f);
            Quaternion tilt = Quaternion.Euler(0f, 0f, new[] { -4f, 3.5f, -2f, 5f }[chart]);
            // Maps a chart coordinate onto the wall. u runs across and is mirrored, so u = 0 lands
            // on the +x side before the tilt; v runs from foot to top. The sheet lifts 0.005 off
            // the wall, plus up to 0.022 at the sides (edge is |2u - 1| cubed) and up to 0.032 at
            // the foot (curl is (1 - v) cubed), and the foot ripples slightly with a phase that
            // differs per chart.
            Vector3 Sheet(float u, float v)
            {
                float edge = Mathf.Pow(Mathf.Abs(2f * u - 1f), 3f);
                float curl = Mathf.Pow(1f - v, 3f);
                return pinned + tilt * new Vector3((0.5f - u) * 0.44f,
                    (v - 0.5f) * 0.56f + curl * 0.011f * Mathf.Sin(u * 15f + chart),
                    0.005f + 0.022f * edge + 0.032f * curl * (0.4f + 0.6f * edge));
            }
            // The charts use atlas tiles 0 to 3; the book's two pages take tiles 4 and 5.
            Surface(chart, Sheet);
            // The pin sits near the top centre, where curl and edge are almost zero, and 0.006
            // further out from the wall.
            brass.Ellipsoid(Sheet(0.5f, 0.95f) + Vector3.forward * 0.006f,
                new Vector3(0.014f, 0.013f, 0.007f), 8, 4);
        }

        // An open book on the desk, its two pages spread over the boards.
        Vector3 book = new(-1.09f, 1.935f, -2.02f);
        boards.Box(book, new Vector3(0.70f, 0.042f, 0.47f));
        for (int side = 0; side < 2; side++)
        {
            // Each page lies 0.17 to one side of the spine at the book's centre.
            float offset = side == 0 ? 0.17f : -0.17f;
            // a mirrors u on the first page, so a = 0 at the spine and a = 1 at each outer edge.
            // The sine lifts the page by up to 0.038 at mid-page, and the 0.006 a term raises the
            // outer edge slightly.
            Vector3 Spread(float u, float v)
            {
                float a = side == 0 ? 1 - u : u;
                return book + new Vector3(offset + (0.5f - u) * 0.34f,
                    0.063f + 0.038f * Mathf.Sin(a * Mathf.PI) + 0.006f * a,
                    (0.5f - v) * 0.436f);
            }
            // The pages beneath ride above the boards.
            for (int leaf = 0; leaf < 4; leaf++)
            {
                // The four page blocks stack 0.008 apart; alternate blocks shift 0.003 along z and
                // each one is 0.003 shorter, so the edges look uneven.
                paper.Box(book + new Vector3(offset, 0.029f + leaf * 0.008f,
                        0.003f * (leaf % 2)), new Vector3(0.33f, 0.007f, 0.435f - 0.003f * leaf));
            }
            Surface(4 + side, Spread);
        }
        ink.Box(book + new Vector3(-0.017f, 0.027f, 0.23f), new Vector3(0.027f, 0.009f, 0.069f));

        // Surface has filled every vertex and uv before the mesh is written; the normals come from
        // the final triangle list.
        covers.SetVertices(vertices);
        covers.SetUVs(0, uv);
        covers.SetTriangles(triangles, 0);
        covers.RecalculateNormals();
        covers.RecalculateBounds();
        GameObject part = new(covers.name, typeof(MeshFilter), typeof(MeshRenderer));
        part.transform.SetParent(exterior, false);
        part.GetComponent<MeshFilter>().sharedMesh = covers;
        Material material = Pigment(0.91f, 0.89f, 0.84f);
        // The 2 by 2 size is only a starting point, since LoadImage replaces both the size and the
        // pixels with the decoded image; the constructor flag turns mipmaps on.
        folioAtlas = new Texture2D(2, 2, TextureFormat.RGB24, true)
            { name = "Salt-stained folios" };
        folioAtlas.filterMode = FilterMode.Bilinear;
        folioAtlas.anisoLevel = 4;
        // GetManifestResourceStream returns null when the resource is missing, and CopyTo then
        // throws. Any exception here ends Start early, but folioAtlas is already assigned, so
        // OnDestroy still releases it.
        using (Stream source = typeof(IshmaelShack).Assembly
            .GetManifestResourceStream("BetterAngling.Ishmael.Folio.png")!)
        using (MemoryStream copy = new())
        {
            source.CopyTo(copy);
            // The true argument makes the texture non-readable after upload. A false return,
            // meaning the bytes did not decode as an image, becomes an InvalidDataException.
            if (!folioAtlas.LoadImage(copy.ToArray(), true))
                throw new InvalidDataException("Invalid folio artwork.");
        }
        material.mainTexture = folioAtlas;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
    }

    /// <summary>
    /// Adds the desk's ink pot, its collar and lid, and a curved quill to the caller's shapes; the
    /// method is static because it touches no fields.
    /// </summary>
    private static void QuillAndInk(FittingItemArt.Shape paper, FittingItemArt.Shape iron,
        FittingItemArt.Shape brass, FittingItemArt.Shape glass)
    {
        // The pot stands at the same desk height as the book, 1.935.
        Vector3 well = new(-0.610f, 1.935f, -2.18f);
        // The ink pot, brass-collared, its body and shoulders tapering.
        glass.Taper(well, well + Vector3.up * 0.070f, 0.070f, 0.083f);
        glass.Taper(well + Vector3.up * 0.070f, well + Vector3.up * 0.120f,
            0.083f, 0.043f);
        brass.Loop(well + Vector3.up * 0.120f, 0.045f, 0.045f, 0.007f);
        // The quill stands in the well, its shaft bending as it rises.
        Vector3 nib = well + Vector3.up * 0.110f;
        // The quill's shaft as a function of t, from 0 at the nib to 1 at the top. It rises 0.38
        // while leaning 0.15 along x and -0.065 along z, curving because of the t-squared terms.
        Vector3 Spine(float t) =>
            nib + new Vector3(0.2f * t - 0.05f * t * t, 0.38f * t, -0.065f * t * t);
        brass.Taper(nib, Spine(1f), 0.006f, 0.002f);
        foreach (int side in new[] { -1, 1 })
        { // Each vane is drawn from both faces, two of its barbs cut short.
            const int Barbs = 11;
            // The vane's width follows a sine that is zero at t = 0.15, widest (0.055) at t =
            // 0.575 and zero again at the tip.
            Vector3 Vane(float t) => Spine(t) + new Vector3(side * 0.055f
                * Mathf.Sin((t - 0.15f) / 0.85f * Mathf.PI), 0.029f, side * 0.012f);
            for (var barb = 0; barb < Barbs; barb++)
            {
                // Barbs start at t = 0.19 and step by 0.07 while each spans 0.067, leaving small
                // gaps; the last barb ends at 0.957.
                float t0 = 0.19f + barb * 0.07f, t1 = t0 + 0.067f;
                Vector3 tip = Vane(t1);
                // Barbs 3 and 8 reach only 63 percent of the way to the vane's edge.
                if (barb == 3 || barb == 8) tip = Vector3.Lerp(Spine(t1), tip, 0.63f);
                // The two quads list their vertices in opposite orders, so the vane has a face on
                // each side.
                paper.Quad(Spine(t0), Vane(t0), tip, Spine(t1));
                paper.Quad(Spine(t1), tip, Vane(t0), Spine(t0));
            }
        }
        // A flat iron disc over the pot's mouth.
        iron.Rod(well + Vector3.up * 0.121f, well + Vector3.up * 0.123f, 0.037f);
    }

    /// <summary>
    /// Builds everything in a fixed order. The early return means a copy without a valid network
    /// view gets nothing at all, not even the refuge.
    /// </summary>
    private void Start()
    {
        ZNetView view = GetComponent<ZNetView>();
        if (view == null || !view.IsValid())
        {
            return;
        }

        // Runs only for a valid view, before any of the shack's geometry exists.
        IshmaelRefuge.Create(transform);

        // exterior must exist before any builder calls Finish, and TimberMaterials must run before
        // TimberPanel, which uses panelWood and beamWood.
        exterior = new GameObject("Ishmael's shore workshop").transform;
        exterior.SetParent(transform, false);
        TimberMaterials();
        // The three Wood-kind materials share the plank grain texture in different tints; rope
        // gets a flat colour.
        Material wood = Material(new Color(0.610f, 0.500f, 0.390f), RigMaterialKind.Wood);
        Material pale = Material(new Color(0.840f, 0.720f, 0.530f), RigMaterialKind.Wood);
        Material dark = Material(new Color(0.370f, 0.300f, 0.220f), RigMaterialKind.Wood);
        Material rope = Material(new Color(0.650f, 0.530f, 0.340f), RigMaterialKind.Rope);

        const float floor = 0.65f; // Floor height on planted posts.
        // There are 15 planks, each 0.45 wide, on a 0.48 pitch starting at x = -3.575. The last
        // one is clamped at 3.296, so plank 14 runs from 3.145 to 3.296 and is only 0.151 wide.
        for (int i = 0; i < 15; i++)
        {
            float from = -3.575f + i * 0.48f, to = Mathf.Min(from + 0.45f, 3.296f);
            Part("Salt-worn floor plank", new Vector3((from + to) * 0.5f, floor, 0f),
                new Vector3(to - from, 0.22f, 7f), wood, true);
        }
        // side is -1 and then 1, giving the two side walls at x = ±3.25 and their stilts.
        for (int side = -1; side <= 1; side += 2)
        {
            for (int i = 0; i < 4; i++)
            {
                // The stilts are 11.8 tall and centred at -5.35, so they reach from -11.25 up to
                // 0.55, just under the floor planks at 0.65.
                Part("Seaward stilts", new Vector3(side * 3.2f, -5.35f, -2.9f + i * 1.9f),
                    new Vector3(0.32f, 11.8f, 0.32f), dark, true);
            }
            // The +x wall stops at z = 0.86 to leave the pier doorway open, with its centre at
            // -1.27 and a span of 4.26. The -x wall runs the full 6.8 from z = -3.4 to 3.4.
            float inner = side > 0 ? 0.86f : 3.4f;
            TimberPanel("Crooked plank wall", new Vector3(side * 3.25f, 2.17f,
                (inner - 3.4f) * 0.5f), inner + 3.4f, 2.745f, true);
        }
        // This wall runs along x, so crosswise is false.
        TimberPanel("Rear weather boards", new Vector3(0f, 2.17f, -3.35f), 6.6f, 2.745f, false);

        BuildExterior(wood, pale, dark, rope);
        BuildPorch(wood, pale, dark);
        // The gangway running out from the porch, on its own pier supports.
        for (int i = 0; i < 48; i++)
        {
            // The 48 planks on a 0.55 pitch run the gangway from z = 3.24 back to -22.61 at x =
            // 4.15.
            Part("Shore gangway plank", new Vector3(4.15f, floor, 3.24f - i * 0.55f),
                new Vector3(1.70f, 0.20f, 0.52f), wood, true);
        }
        for (int i = 0; i < 6; i++)
        {
            // Six supports 4.4 apart, from z = 2 to -20.
            Part("Pier support", new Vector3(4.6f, -5.35f, 2f - i * 4.40f),
                new Vector3(0.25f, 11.8f, 0.25f), dark, true);
        }

        // The drafting desk, books and sea charts of an old man's workshop.
        Part("Driftwood desk", new Vector3(-1.6f, 1.8f, -1.8f),
            new Vector3(2.3f, 0.18f, 1.2f), pale, true);
        for (int side = -1; side <= 1; side += 2)
        {
            Part("Desk trestle", new Vector3(-1.6f + side * 0.8f, 1.2f, -1.8f),
                new Vector3(0.14f, 1.2f, 0.8f), wood, true);
        }
        // Made as a Rope kind, so the parchment gets no plank grain.
        Material parchment = Material(new Color(0.650f, 0.550f, 0.34f), RigMaterialKind.Rope);
        Part("Obsessive sea chart", new Vector3(-1.6f, 1.91f, -1.8f),
            new Vector3(1.65f, 0.02f, 0.8f), parchment, solid: false);
        for (int i = 0; i < 9; i++) // Harpoon tally on the wall.
        {
            // Every fourth mark (i = 3 and i = 7) is tipped to 50 degrees, and the rest lean 4
            // degrees.
            Part("Harpoon tally on wall", new Vector3(-2.7f + i * 0.3f, 2.5f, -3.22f),
                new Vector3(0.045f, 0.42f, 0.03f), pale,
                solid: false, Quaternion.Euler(0f, 0f, i % 4 == 3 ? 50f : 4f));
        }

        // Both calls need exterior and the tracked materials. BuildWorkroom also loads the folio
        // texture and can throw if that fails.
        BuildBunk(wood, dark);
        BuildWorkroom(wood, pale, dark, rope, parchment);

        // Charcoal scratching: a whale scribbled over the sea chart.
        LineRenderer line = new GameObject("Whale scratched on sea chart")
            .AddComponent<LineRenderer>();
        // The line is a child of this transform and uses local space, so its points follow the
        // shack. Its nine points trace a closed outline with a tail at y = 1.93, just above the
        // chart's top face at 1.92.
        line.transform.SetParent(transform, false);
        line.useWorldSpace = false;
        line.sharedMaterial = dark; line.widthMultiplier = 0.018f;
        line.positionCount = 9;
        line.SetPositions(new[] {
            new Vector3(-2.15f, 1.93f, -1.9f), new Vector3(-1.9f, 1.93f, -1.57f), new Vector3(-1.25f, 1.93f, -1.58f),
            new Vector3(-1.0f, 1.93f, -1.8f), new Vector3(-1.28f, 1.93f, -2.0f), new Vector3(-1.9f, 1.93f, -2.0f),
            new Vector3(-2.15f, 1.93f, -1.9f), new Vector3(-2.30f, 1.93f, -2.15f),
            new Vector3(-2.30f, 1.93f, -1.55f)});

        // The figure is built last, after all the geometry, and is handed the same network view.
        BuildResident(view);
    }

    /// <summary>
    /// Wraps MarineItemArt.Material. Wood kinds all share the one plank grain texture, other kinds
    /// keep a flat colour, and every result is tracked for OnDestroy.
    /// </summary>
    private Material Material(Color color, RigMaterialKind kind)
    {
        Material material = MarineItemArt.Material(color);
        if (kind == RigMaterialKind.Wood)
        {
            // A plank grain map: pale boards with darker splits.
            material.mainTexture = PlankGrain();
        }
        materials.Add(material);
        return material;
    }

    /// <summary>
    /// Places one scaled cube under this transform rather than under exterior, so OnDestroy never
    /// destroys the built-in cube mesh. Position, scale and rotation are local, and the object is
    /// returned so callers can add components to it.
    /// </summary>
    private GameObject Part(string name, Vector3 p, Vector3 size,
        Material mat, bool solid, Quaternion? rotation = null)
    {
        GameObject part = GameObject.CreatePrimitive(PrimitiveType.Cube);
        part.name = name;
        part.transform.SetParent(transform, false);
        part.transform.localPosition = p;
        part.transform.localScale = size;
        part.transform.localRotation = rotation ?? Quaternion.identity;
        // Every primitive, solid or not, goes on the game's piece layer.
        part.layer = LayerMask.NameToLayer("piece");
        part.GetComponent<Renderer>().sharedMaterial = mat;
        if (!solid)
        {
            // Destroy takes effect at the end of the frame, so the collider exists until then;
            // after that the part is visual only.
            Destroy(part.GetComponent<Collider>());
        }
        return part;
    }

    /// <summary>
    /// Builds a standing figure from a copy of the Player prefab's Visual child. The figure gets
    /// its own VisEquipment pointed at the copied bones, a capsule collider, and an IshmaelResident
    /// that refers back to this shack.
    /// </summary>
    private void BuildResident(ZNetView view)
    {
        GameObject playerPrefab = PrefabManager.Instance.GetPrefab("Player");
        VisEquipment original = playerPrefab.GetComponent<VisEquipment>();

        GameObject figure = new("Ishmael");
        // The figure is kept inactive while components are added, so their Awake runs only at
        // SetActive(true), after the fields below are filled in.
        figure.SetActive(false);
        figure.transform.SetParent(transform, false);
        figure.transform.localPosition = new Vector3(0.15f, 0.8f, -1.2f);
        figure.layer = LayerMask.NameToLayer("piece");

        GameObject visual = Instantiate(playerPrefab.transform.Find("Visual").gameObject,
            figure.transform, false);
        visual.name = "Visual";
        // DestroyImmediate removes every script copied with the Visual, inactive ones included, so
        // none of the player's behaviour runs on the figure.
        foreach (MonoBehaviour script in visual.GetComponentsInChildren<MonoBehaviour>(true))
        {
            DestroyImmediate(script);
        }

        VisEquipment equipment = figure.AddComponent<VisEquipment>();
        // Copies each public Transform field of the prefab's VisEquipment by finding the child
        // with the same name under the copied Visual; fields that are null on the prefab stay
        // unset.
        foreach (FieldInfo field in typeof(VisEquipment).GetFields(BindingFlags.Instance | BindingFlags.Public))
        {
            if (field.FieldType == typeof(Transform) && field.GetValue(original) is Transform bone && bone != null)
            {
                field.SetValue(equipment, Utils.FindChild(visual.transform, bone.name));
            }
        }
        // First throws if no renderer under the copy carries the name of the prefab's body model.
        equipment.m_bodyModel = visual.GetComponentsInChildren<SkinnedMeshRenderer>(true)
            .First(r => r.name == original.m_bodyModel.name);
        // The models array is the prefab's own reference, shared rather than rebuilt.
        equipment.m_models = original.m_models;
        equipment.m_isPlayer = true;
        equipment.m_nViewOverride = view;
        equipment.m_playerComponent = null; // This copy never belongs to a player.

        CapsuleCollider body = figure.AddComponent<CapsuleCollider>();
        body.center = Vector3.up * 0.9f;
        body.height = 1.8f;
        body.radius = 0.35f;

        Resident = figure.AddComponent<IshmaelResident>();
        Resident.Home = this;
        // Activation comes before SetModel and the item calls, so those run after Awake.
        figure.SetActive(true);
        equipment.SetModel(0);
        equipment.SetHairColor(new Vector3(0.67f, 0.64f, 0.56f));
        equipment.SetSkinColor(new Vector3(0.82f, 0.70f, 0.57f));
        // Items are identified by the stable hash of their prefab names.
        equipment.SetBeardItem("Beard10".GetStableHashCode());
        equipment.SetHairItem("Hair4".GetStableHashCode());
        equipment.SetChestItem("ArmorTunic1".GetStableHashCode());
        equipment.SetLegItem("ArmorRagsLegs".GetStableHashCode());

        Animator animator = visual.GetComponent<Animator>();
        if (animator != null)
        {
            // Root motion is off and forward speed is zero, so the animator keeps the figure
            // standing in place.
            animator.applyRootMotion = false;
            animator.SetFloat("forward_speed", 0f);
        }
    }

    /// <summary>
    /// Releases what this component created at runtime: the shared mesh of each active MeshFilter
    /// under exterior (the folio mesh among them), every tracked material, and the generated
    /// textures. Cube primitives from Part sit outside exterior, so their shared mesh is left
    /// alone.
    /// </summary>
    private void OnDestroy()
    {
        if (exterior != null)
        {
            foreach (var part in exterior.GetComponentsInChildren<MeshFilter>())
            {
                Destroy(part.sharedMesh);
            }
        }
        foreach (var material in materials)
        {
            Destroy(material);
        }
        if (plankGrain != null) Destroy(plankGrain);
        if (smokeTexture != null) Destroy(smokeTexture);
        if (folioAtlas != null) Destroy(folioAtlas);
        if (heavyGrain != null) Destroy(heavyGrain);
    }

    /// <summary>
    /// Builds the shell above the walls: the main roof's sheathing and shakes, the gables, the door
    /// and window frames, then the porch roof, rib lantern, drying net, barrel, bench, harpoons,
    /// skiff and chimney. Several shapes are passed to helpers that add unrelated pieces to them,
    /// so each shape's one material covers all of those pieces.
    /// </summary>
    private void BuildExterior(Material wood, Material pale, Material dark, Material rope)
    {
        FittingItemArt.Shape framing = new();
        FittingItemArt.Shape window = new();
        FittingItemArt.Shape iron = new();
        FittingItemArt.Shape ropework = new();
        FittingItemArt.Shape gables = new();
        FittingItemArt.Shape rib = new();
        FittingItemArt.Shape salt = new();
        // Overlapping shakes laid in courses, plus dry, yellow-green turf
        // along the eave and where they weather.
        FittingItemArt.Shape[] shakes = { new(), new(), new() };
        FittingItemArt.Shape[] moss = { new(), new() };
        // A fixed seed makes the shake widths, overlaps, materials and moss choices come out the
        // same on every build. Adding or removing any draw from weather shifts every later choice.
        System.Random weather = new(1851);

        for (int side = -1; side <= 1; side += 2)
        {
            // The sheathing is centred 1.9 out and covers 3.8 of run. Its length, 3.8 times sqrt(1
            // + 0.73 squared), is about 4.70, the slope length, and it tilts by atan(0.73), about
            // 36.1 degrees. Its height 4.513 equals 5.9 minus 1.9 times 0.73, which puts its
            // centre on the roof line.
            Part("Roof sheathing", new Vector3(side * 1.9f, 4.513f, 0f),
                new Vector3(3.8f * Mathf.Sqrt(1f + Pitch * Pitch), 0.14f, 7.9f),
                dark, true, Quaternion.Euler(0f, 0f, -side * Mathf.Atan(Pitch) * Mathf.Rad2Deg));
            const int Courses = 7;
            const float shakeW = 0.54f;
            // Seven courses step 0.54 down the slope from the ridge. Each shake reaches 0.55 to
            // 0.65 below its top, so it overlaps the course below.
            for (int course = 0; course < Courses; course++)
            {
                float run = course * shakeW;
                // Walks along z in random widths of 0.32 to 0.57; next is clamped at 4, so the
                // loop ends once a shake reaches the far end.
                for (float z = -4f; z < 3.99f;)
                {
                    float next = Mathf.Min(4f, z + 0.32f + 0.25f * (float)weather.NextDouble());
                    float under = run + 0.55f + 0.1f * (float)weather.NextDouble();
                    Shake(shakes[weather.Next(shakes.Length)], side, run, under, z, next, 0.10f);
                    // rift is a smooth pattern over z and course. Moss covers every shake in the
                    // top course and wherever rift exceeds 0.65, which gives weathered patches.
                    float rift = Mathf.Sin(z * 1.45f + course * 0.65f + side)
                        + Mathf.Cos(z * 0.9f - course * 0.5f);
                    if (course == 0 || rift > 0.65f)
                    {
                        // The moss sits 0.035 further down the slope and 0.06 higher than its
                        // shake, and is slightly narrower in z.
                        Shake(moss[weather.Next(2)], side, run, under + 0.035f, z + 0.004f,
                            next - 0.004f, 0.16f);
                        // Hanging strands appear only on the lowest course, and only where moss
                        // was laid there.
                        if (course == Courses - 1)
                        {
                            // Dry turf strands hanging from the lowest course.
                            for (float tufted = z + 0.05f; tufted < next; tufted += 0.09f)
                            {
                                var tuft = Roof(side, under, tufted, 0.17f);
                                moss[weather.Next(2)].Taper(tuft, tuft + new Vector3(
                                    side * 0.04f, -0.12f - 0.18f * (float)weather.NextDouble(), 0.03f),
                                    0.030f, 0.003f);
                            }
                        }
                    }
                    z = next;
                }
            }
            // The gable ends at z = -3.55 and 3.66 each get a brace running from low on one side
            // to near the ridge on the other, plus ten boards per side.
            foreach (float z in new[] { -3.55f, 3.66f })
            {
                framing.Rod(Roof(side, 3.85f, z, -0.10f),
                    Roof(-side, 0.52f, z, 0.21f), 0.14f);
                const int Boards = 10;
                for (var across = 0; across < Boards; across++)
                {
                    // Boards step 0.33 out from the middle, each running from the wall top at 3.4
                    // up to 0.10 under the roof line. The first board sits at 0.165 and reaches
                    // 5.9 - 0.12 - 0.10 = 5.68, so it is 2.28 tall.
                    float along = side * (across + 0.5f) * 0.33f;
                    float high = Ridge - Mathf.Abs(along) * Pitch - 0.10f;
                    gables.Box(new Vector3(along, (3.4f + high) * 0.5f, z),
                        new Vector3(0.326f, high - 3.4f, 0.12f));
                }
            }
        }
        // Ridge beam along z at y = 6, just above the 5.9 ridge line, overhanging both gables.
        framing.Rod(new Vector3(0f, 6f, -4.1f), new Vector3(0f, 6f, 4.2f), 0.14f);
        foreach (int side in new[] { -1, 1 })
        {
            Part("Door jamb", new Vector3(side * 1.47f, 2.10f, 3.44f),
                new Vector3(0.22f, 2.7f, 0.27f), pale, true);
        }
        Part("Door lintel", new Vector3(0f, 3.49f, 3.44f),
            new Vector3(3.16f, 0.22f, 0.28f), pale, true);
        // The siding right of the door and the two walls below and above the window leave the door
        // opening between the jambs at ±1.47, and the window opening between heights 1.85 and
        // 2.98.
        TimberPanel("Front siding", new Vector3(2.44f, 2.10f, 3.40f),
            1.72f, 2.7f, false);
        TimberPanel("Window sill wall", new Vector3(-2.44f, 1.30f, 3.40f),
            1.72f, 1.1f, false);
        TimberPanel("Window head", new Vector3(-2.44f, 3.20f, 3.40f),
            1.72f, 0.44f, false);
        foreach (float face in new[] { 0.92f, 3.25f })
        {
            // The jambs at z = 0.92 and 3.25 frame the gap left in the +x side wall, which ends at
            // 0.86.
            Part("Pier doorway jamb", new Vector3(3.25f, 2.08f, face),
                new Vector3(0.22f, 2.66f, 0.20f), pale, true);
        }
        Part("Pier doorway lintel", new Vector3(3.25f, 3.34f, 2.08f),
            new Vector3(0.24f, 0.18f, 2.53f), pale, true);
        // gables is finished here with the heavy grain material, so panelWood must already exist.
        gables.Finish(exterior, "Heavy gable boards", panelWood);

        // The front window's mullions and transoms.
        foreach (float x in new[] { -3.22f, -2.44f, -1.66f })
        {
            window.Box(new Vector3(x, 2.42f, 3.5f), new Vector3(0.095f, 1.23f, 0.16f));
        }
        foreach (float y in new[] { 1.83f, 2.42f, 2.99f })
        {
            window.Box(new Vector3(-2.44f, y, 3.54f), new Vector3(1.65f, 0.09f, 0.2f));
        }

        // These helpers add to the shapes passed in: the net's rail goes into framing and its
        // floats into window, and the barrel's staves use the shake materials.
        PorchRoof(shakes, moss, framing);
        RibLantern(rib, iron, ropework);
        DryingNet(ropework, framing, window);
        Barrel(shakes, iron, new Vector3(2.63f, 0.76f, 3.72f));

        // The blue bench by the window.
        Vector3 bench = new Vector3(-2.55f, 1.24f, 4.12f);
        // window also holds the bench, which therefore shares the pale material.
        window.Box(bench, new Vector3(0.77f, 0.10f, 0.65f));
        foreach (int side in new[] { -1, 1 })
        {
            Vector3 top = bench + new Vector3(side * 0.28f, 0f, -0.24f);
            framing.Rod(top + Vector3.down * 0.49f, top + new Vector3(0f, 0.66f, -0.12f), 0.047f);
            Vector3 front = bench + new Vector3(side * 0.28f, 0f, 0.23f);
            framing.Rod(front + Vector3.down * 0.49f, front, 0.047f);
        }
        window.Box(bench + new Vector3(0f, 0.51f, -0.33f), new Vector3(0.69f, 0.24f, 0.08f));

        // Three harpoons leaned by the door, iron heads and barbs at the top.
        for (int i = 0; i < 3; i++)
        {
            // Three shafts lean from porch level towards the wall. Each has an iron cone head 0.35
            // tall and a barb that slopes out along x from 0.18 up the head.
            Vector3 start = new Vector3(1.95f + i * 0.14f, 0.76f, 3.88f);
            Vector3 hitch = start + new Vector3(0.21f, 1.70f + i * 0.12f, -0.28f);
            window.Rod(start, hitch, 0.027f);
            iron.Taper(hitch, hitch + Vector3.up * 0.35f, 0.052f, 0.002f);
            iron.Taper(hitch + Vector3.up * 0.18f, hitch + new Vector3(0.085f, 0f, 0f), 0.023f, 0.003f);
        }
        Skiff(shakes, framing);

        // The fieldstone chimney on the roof, breathing a thin plume.
        Vector3 chimney = new Vector3(2.15f, 4.19f, -1.45f);
        // Nine layers of four stones, 0.24 apart. Odd layers are turned 45 degrees so their stones
        // cover the joints below. The top layer sits at 1.92, and the smoke starts at 2.05.
        for (int layer = 0; layer < 9; layer++)
        {
            for (int stoneIndex = 0; stoneIndex < 4; stoneIndex++)
            {
                float angle = (stoneIndex + layer % 2 * 0.5f) * Mathf.PI * 0.5f;
                salt.Ellipsoid(chimney + new Vector3(0.28f * Mathf.Cos(angle), layer * 0.24f,
                    0.28f * Mathf.Sin(angle)), new Vector3(0.32f, 0.19f, 0.32f), 7, 4);
            }
        }
        // No smoke is made in batch mode, where nothing is rendered.
        if (!Application.isBatchMode)
        {
            ChimneySmoke(chimney + Vector3.up * 2.05f);
        }

        framing.Finish(exterior, "Salt-worn framing and keel", wood);
        window.Finish(exterior, "Window and fittings", pale);
        ropework.Finish(exterior, "Drying net and flax bindings", rope);
        iron.Finish(exterior, "Blackened iron", Pigment(0.22f, 0.21f, 0.19f));
        rib.Finish(exterior, "Weathered whale rib", Pigment(0.82f, 0.76f, 0.62f));
        salt.Finish(exterior, "Fieldstone chimney", Pigment(0.40f, 0.41f, 0.40f));
        // The shake materials are created only here, after every helper has added to the shapes,
        // as Wood kinds with plank grain.
        shakes[0].Finish(exterior, "Salt-grey cedar",
            Material(new Color(0.85f, 0.76f, 0.64f), RigMaterialKind.Wood));
        shakes[1].Finish(exterior, "Oak planking",
            Material(new Color(0.70f, 0.53f, 0.39f), RigMaterialKind.Wood));
        shakes[2].Finish(exterior, "Tarred shingles",
            Material(new Color(0.52f, 0.45f, 0.38f), RigMaterialKind.Wood));
        moss[0].Finish(exterior, "Dry roof turf", Pigment(0.40f, 0.38f, 0.19f));
        moss[1].Finish(exterior, "Wet roof moss", Pigment(0.26f, 0.31f, 0.15f));
    }

    /// <summary>
    /// Builds the porch deck, its pilings, the porch roof's sheathing and posts, the rail with its
    /// snap points, and a sea stair running down from the porch edge.
    /// </summary>
    private void BuildPorch(Material wood, Material pale, Material dark)
    {
        const float porchDeckY = 0.65f;
        // The planked porch deck on its own pilings, with an edge beam.
        for (int i = 0; i < 9; i++)
        {
            // Nine rows sit 0.36 apart, from z = 3.68 to 6.56. Each row is two planks meeting at a
            // staggered joint with a 0.01 gap: for i = 0 the joint is at 0.85, so the dark plank
            // spans -4.115 to 0.845 and the pale one 0.855 to 5.115. Odd rows move the joint to
            // -0.65.
            float run = 3.5f + (i + 0.5f) * 0.36f;
            float span = i % 2 == 0 ? 0.85f : -0.65f;
            Part("Porch deck plank", new Vector3((span - 4.12f) / 2f, porchDeckY, run),
                new Vector3(span + 4.11f, 0.22f, 0.352f), wood, true);
            Part("Porch deck plank", new Vector3((span + 5.12f) / 2f, porchDeckY, run),
                new Vector3(5.11f - span, 0.22f, 0.352f), pale, true);
        }
        foreach (float x in new[] { -4f, 5f })
        {
            Part("Porch piling", new Vector3(x, -2.7f, 6.5f),
                new Vector3(0.30f, 6.50f, 0.32f), dark, true);
        }
        // The edge beam spans -4.12 to 5.12, under the seaward ends of the planks.
        Part("Porch edge beam", new Vector3(0.50f, 0.39f, 6.55f),
            new Vector3(9.24f, 0.30f, 0.27f), dark, true);
        foreach (int side in new[] { -1, 1 })
        {
            // About 25.2 degrees, the tilt of a 0.47 fall per unit of run, which matches
            // PorchRoof's rise.
            float roofRun = Mathf.Atan(0.47f) * Mathf.Rad2Deg;
            // The length, 3.16 times sqrt(1 + 0.47 squared), is about 3.49, the slope length over
            // 3.16 of run, centred at a run of 1.58. The centre sits 0.14 below PorchRoof's
            // surface at that run, which is 4.75 - 0.47 × 1.58 = 4.007.
            Part("Porch roof sheathing", new Vector3(side * 1.58f, 3.8674f, 5.11f),
                new Vector3(3.16f * Mathf.Sqrt(1f + 0.47f * 0.47f), 0.12f, 3.48f), dark,
                true, Quaternion.Euler(0f, 0f, -side * roofRun));
            Part("Porch roof post", new Vector3(side * 2.83f, 2.05f, 6.38f),
                new Vector3(0.21f, 3.0f, 0.21f), wood, true);
            float outer = side < 0 ? -4f : 5f;
            // The porch rail runs along the seaward edge and turns down each
            // end towards the cabin wall.
            Vector2 corner = new(outer, 6.5f);
            // The posts run from the stair opening at x = ±2 out to the corner, then back along
            // the end to z = 3.5; only the +x side has an extra post at x = 4. The gap between x =
            // -2 and 2 is left open for the stair.
            List<Vector2> posts = new() { new Vector2(side * 2f, 6.5f) };
            if (side > 0) posts.Add(new Vector2(4f, 6.5f));
            posts.Add(corner);
            posts.Add(new Vector2(outer, 4.5f));
            posts.Add(new Vector2(outer, 3.5f));
            for (int i = 0; i < posts.Count; i++)
            {
                Vector2 post = posts[i];
                GameObject railPost = Part("Porch rail post",
                    new Vector3(post.x, 1.20f, post.y),
                    new Vector3(0.18f, 1.12f, 0.18f), dark, true);
                // The rail post becomes a Piece that cannot be removed, and the snap points below
                // are its children.
                railPost.AddComponent<Piece>().m_canBeRemoved = false;
                foreach (float snapHeight in new[] { 0.76f, 1.76f })
                {
                    Transform joint = new GameObject("Porch joint").transform;
                    joint.SetParent(railPost.transform, false);
                    joint.tag = "snappoint";
                    // The joint sits in the post's scaled local space, so heights are converted.
                    // 0.76 gives (0.76 - 1.20) / 1.12 ≈ -0.393, which scales back to 0.44 below
                    // the centre, at 0.76. 1.76 gives 0.5, the post's top face.
                    joint.localPosition = Vector3.up * ((snapHeight - 1.20f) / 1.12f);
                }
                // Rails join each post to the one before it, so the list's order is the rail's
                // path.
                if (i > 0) PorchRailSpan(posts[i - 1], post, wood, pale);
            }
            // On the -x side the last rail continues from (-4, 3.5) to the cabin wall at x =
            // -3.25.
            if (side < 0)
            {
                PorchRailSpan(posts[posts.Count - 1], new Vector2(-3.25f, 3.5f), wood, pale);
            }
        }

        // The sea stair: a solid carriage, with the treads laid on it as scenery.
        Vector3 to = new(0f, 0.76f, 6.74f);
        // Twenty-two steps of 0.175 down and 0.36 out put the bottom 3.85 lower and 7.92 further
        // out than the top.
        Vector3 sea = to + new Vector3(0f, -0.175f, 0.36f) * 22f;
        // A positive x rotation of atan2(0.175, 0.36), about 25.9 degrees, tips the carriage's
        // forward axis down the same slope.
        Quaternion slope = Quaternion.Euler(
            Mathf.Atan2(0.175f, 0.36f) * Mathf.Rad2Deg, 0f, 0f);
        // Moved down 0.11, half its thickness, along the slope's normal so its top face lies on
        // the line from to to sea.
        Part("Sea stair carriage", (to + sea) * 0.5f - slope * Vector3.up * 0.11f,
            new Vector3(3.20f, 0.22f, Vector3.Distance(to, sea)), dark, true, slope);
        FittingItemArt.Shape treads = new();
        const int Steps = 22;
        for (int i = 0; i < Steps; i++)
        {
            // Each tread sits at its step's midpoint, lowered by half of its 0.11 thickness.
            treads.Box(to + new Vector3(0f, -0.175f, 0.36f) * (i + 0.5f) - Vector3.up * 0.055f,
                new Vector3(3.24f, 0.11f, 0.348f));
        }
        treads.Finish(exterior, "Salt-worn sea stair treads", wood);
    }

    /// <summary>
    /// One length of porch rail between two posts: the pale top rail and the
    /// dark lower rail, true along whatever edge it spans.
    /// </summary>
    private void PorchRailSpan(Vector2 from, Vector2 to, Material wood, Material pale)
    {
        // LookRotation points each rail's local z along the span, so a z scale equal to the span's
        // length runs the rail post to post at any angle.
        Vector2 mid = (from + to) * 0.5f;
        Vector2 span = to - from;
        Quaternion facing = Quaternion.LookRotation(new Vector3(span.x, 0f, span.y));
        Part("Porch handrail", new Vector3(mid.x, 1.65f, mid.y),
            new Vector3(0.13f, 0.14f, span.magnitude), pale, true, facing);
        Part("Porch lower rail", new Vector3(mid.x, 1.11f, mid.y),
            new Vector3(0.085f, 0.10f, span.magnitude), wood, true, facing);
    }

    /// <summary>
    /// The porch's own pitched roof: eave joists, fascia and ridge, covered
    /// by courses of shakes with moss along the ridge, each covering closed
    /// on its lower edge.
    /// </summary>
    private static void PorchRoof(FittingItemArt.Shape[] shakes, FittingItemArt.Shape[] moss,
        FittingItemArt.Shape frame)
    {
        const float rise = 0.47f; // Fall per unit run; the roof's slope.
        const int Rafters = 5, Courses = 8;
        for (int side = -1; side <= 1; side += 2)
        {
            // Maps a run out from the ridge at x = 0, and a z, to the roof surface on the current
            // side; the ridge is at 4.75.
            Vector3 RoofPoint(float x, float z) => new(side * x, 4.75f - rise * x, z);
            // The eave joist, the fascia over the posts and the post braces.
            frame.Rod(RoofPoint(2.83f, 3.52f), RoofPoint(2.83f, 6.74f), 0.11f);
            frame.Rod(RoofPoint(3.13f, 6.55f), RoofPoint(0f, 6.55f), 0.11f);
            frame.Rod(new Vector3(side * 2.83f, 2.88f, 6.38f), RoofPoint(2.25f, 6.38f), 0.075f);
            for (int rafter = 0; rafter < Rafters; rafter++)
            {
                for (int course = 0; course < Courses; course++)
                {
                    // Shakes step 0.63 down the slope and 0.44 along z, but each spans 0.67 and
                    // 0.445, so they overlap. Their lower edge is raised 0.06 so it rests over the
                    // next row. For rafter 0 and course 0, hi is (0, 4.75, 3.37) and top is (0.67,
                    // 4.495, 3.37).
                    float runBack = rafter * 0.63f,
                        alongWall = 3.37f + course * 0.44f;
                    Vector3 hi = RoofPoint(runBack, alongWall), toe = RoofPoint(runBack, alongWall + 0.445f);
                    Vector3 lo = RoofPoint(runBack + 0.67f, alongWall + 0.445f) + Vector3.up * 0.06f;
                    Vector3 top = RoofPoint(runBack + 0.67f, alongWall) + Vector3.up * 0.06f;
                    // The first three courses of the ridge row are moss, alternating dry and wet;
                    // the other shakes cycle through the three materials by a mix of course and
                    // rafter.
                    FittingItemArt.Shape material = runBack == 0f && course < 3
                        ? moss[course % 2] : shakes[(course * 3 + rafter + course / 2) % 3];
                    // Mirroring x flips the winding, so each side lists its vertices in the
                    // opposite order to face outward; the second quad is a 0.08 drop face on the
                    // lower edge.
                    if (side > 0)
                    {
                        material.Quad(hi, toe, lo, top);
                        material.Quad(top, lo, lo - Vector3.up * 0.08f, top - Vector3.up * 0.08f);
                    }
                    else
                    {
                        material.Quad(top, lo, toe, hi);
                        material.Quad(lo, top, top - Vector3.up * 0.08f, lo - Vector3.up * 0.08f);
                    }
                }
            }
        }
        // The ridge.
        frame.Rod(new Vector3(0f, 4.75f, 3.35f), new Vector3(0f, 4.75f, 6.99f), 0.10f);
    }

    /// <summary>
    /// A flat-colour material with no texture, tracked for OnDestroy.
    /// </summary>
    private Material Pigment(float r, float g, float b)
    {
        Material material = MarineItemArt.Material(new Color(r, g, b));
        materials.Add(material);
        return material;
    }

    /// <summary>
    /// The chimney's low drift: a soft white puff texture made once at
    /// runtime, emitted slowly from the chimney mouth, growing and fading
    /// as it rises.
    /// </summary>
    private void ChimneySmoke(Vector3 mouth)
    {
        // Without the shader, no smoke is made and smokeTexture stays null.
        Shader shader = Shader.Find("Sprites/Default");
        if (shader == null)
        {
            return;
        }

        // Each pixel's alpha falls from the centre at (15.5, 15.5) to zero at radius 15.5 and is
        // then squared for a soft edge. Pixel (15, 15) gets about 0.91, and the corners get 0.
        smokeTexture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
        smokeTexture.wrapMode = TextureWrapMode.Clamp;
        for (int row = 0; row < 32; row++)
        {
            for (int column = 0; column < 32; column++)
            {
                float radius = new Vector2(column - 15.5f, row - 15.5f).magnitude / 15.5f;
                float alpha = Mathf.Clamp01(1f - radius);
                smokeTexture.SetPixel(column, row, new Color(1f, 1f, 1f, alpha * alpha));
            }
        }
        // No mipmaps are built, and the pixel copy is released because nothing reads it back.
        smokeTexture.Apply(false, true);

        Material material = new(shader) { mainTexture = smokeTexture };
        materials.Add(material);

        GameObject host = new("Chimney smoke");
        host.transform.SetParent(transform, false);
        host.transform.localPosition = mouth;
        // The cone emits along local z. Turning -73 degrees about x points it mostly upward,
        // tilted 17 degrees towards +z.
        host.transform.localRotation = Quaternion.Euler(-73f, 0f, 0f);

        ParticleSystem fume = host.AddComponent<ParticleSystem>();
        // Stopped and cleared before setup; Play restarts it once everything is configured.
        fume.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = fume.main;
        main.startColor = new Color(0.48f, 0.46f, 0.42f, 0.30f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.58f, 1.08f);
        main.startLifetime = 3.3f;
        main.startSpeed = 0.91f;
        // At 3 per second with a 3.3-second life, about 10 puffs are alive at once, well under the
        // cap of 20.
        main.maxParticles = 20;
        // World space keeps released puffs where they were emitted even if the shack moves.
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        var emission = fume.emission;
        emission.rateOverTime = 3f;
        var cone = fume.shape;
        cone.shapeType = ParticleSystemShapeType.Cone;
        cone.radius = 0.08f;
        cone.angle = 10f;
        var grows = fume.sizeOverLifetime;
        grows.enabled = true;
        // The size multiplier grows linearly from 0.5 to 1.8 over each puff's life.
        grows.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.5f, 1f, 1.8f));
        var fades = fume.colorOverLifetime;
        fades.enabled = true;
        Gradient glow = new();
        // Alpha fades in over the first 16 percent of life and out by the end; both colour keys
        // are white, so the start colour sets the tint.
        glow.SetKeys(new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
            new[] { new GradientAlphaKey(0f, 0f), new GradientAlphaKey(1f, 0.16f), new GradientAlphaKey(0f, 1f) });
        fades.color = glow;
        fume.GetComponent<ParticleSystemRenderer>().sharedMaterial = material;
        fume.Play();
    }

    /// <summary>
    /// Gives a point on the main roof for a side: run out from the ridge, with height falling by
    /// Pitch per unit of run, plus lift. A run of 3.85 gives 5.9 - 2.81 = 3.09 before lift.
    /// </summary>
    private static Vector3 Roof(int side, float run, float z, float lift) =>
        new(side * run, Ridge - run * Pitch + lift, z);

    /// <summary>
    /// Adds one shake from run start to run foot, between z and end. The lower corners are raised
    /// 0.065 more so the shake tilts out over the one below, the lower corner at z is pulled back
    /// 0.034 so the butt edge is skewed, and a 0.065 face closes the butt underneath.
    /// </summary>
    private static void Shake(FittingItemArt.Shape mesh, int side, float start,
        float foot, float z, float end, float lift)
    {
        var aa = Roof(side, start, z, lift);
        var ab = Roof(side, start, end, lift);
        var tail = Roof(side, foot, end, lift + 0.065f);
        var nib = Roof(side, foot - 0.034f, z, lift + 0.065f);
        Vector3 under = Vector3.down * 0.065f;
        // Each side winds its faces so they render from outside.
        if (side > 0)
        {
            mesh.Quad(aa, ab, tail, nib);
            mesh.Quad(nib, tail, tail + under, nib + under);
            return;
        }
        mesh.Quad(nib, tail, ab, aa);
        mesh.Quad(tail, nib, nib + under, tail + under);
    }

    /// <summary>
    /// A whale rib arching up beside the door, bound with cord, with an oil
    /// lantern hung beside it.
    /// </summary>
    private void RibLantern(FittingItemArt.Shape bone, FittingItemArt.Shape iron,
        FittingItemArt.Shape cord)
    {
        // Gives a point on the rib's surface. t from 0 at the foot to 1 at the top follows a
        // quarter ellipse from (1.97, 0.76) to (0.72, 3.71) at z = 3.9. The cross-section is an
        // ellipse around that point that thins from 0.205 by 0.15 down to 0.035 by 0.03; extra
        // enlarges it so bindings lie on the surface.
        static Vector3 Bone(float t, float angle, float extra = 0f)
        {
            float theta = t * Mathf.PI * 0.5f;
            Vector3 bow = new Vector3(
                Mathf.Cos(theta) * 2.88f, Mathf.Sin(theta) * 1.9f, 0f).normalized;
            return new Vector3(0.72f + 1.25f * Mathf.Cos(theta),
                0.76f + 2.95f * Mathf.Sin(theta), 3.9f)
                + bow * ((0.205f - 0.17f * t + extra) * Mathf.Cos(angle))
                + Vector3.forward * ((0.15f - 0.12f * t + extra) * Mathf.Sin(angle));
        }

        // Eighteen steps along the rib, and ten facets of 36 degrees that close the cross-section.
        const int Sections = 18, Facets = 10;
        for (var along = 0; along < Sections; along++)
        {
            for (var facet = 0; facet < Facets; facet++)
            {
                float a0 = along / (float)Sections, a1 = (along + 1) / (float)Sections,
                    h0 = facet * Mathf.PI / 5f, h1 = (facet + 1) * Mathf.PI / 5f;
                bone.Quad(Bone(a0, h0, 0f), Bone(a1, h0, 0f),
                    Bone(a1, h1, 0f), Bone(a0, h1, 0f));
            }
        }
        // Cord bindings near the foot and the crown of the rib.
        foreach (float h in new[] { 0.1f, 0.125f, 0.15f, 0.87f, 0.89f })
        {
            // Each binding is a ring of rods 0.014 outside the bone: three rings at the foot and
            // two at the crown.
            for (var across = 0; across < Facets; across++)
            {
                cord.Rod(Bone(h, across * Mathf.PI / 5f, 0.014f),
                    Bone(h, (across + 1) * Mathf.PI / 5f, 0.014f), 0.02f);
            }
        }
        // The lantern hangs from a rod up to 3.7, between two iron plates 0.22 above and below its
        // centre, with four corner bars.
        Vector3 lampHook = new Vector3(0.84f, 3.34f, 3.9f);
        iron.Rod(lampHook + Vector3.up * 0.24f, new Vector3(0.84f, 3.7f, 3.9f), 0.017f);
        foreach (float h in new[] { -0.22f, 0.22f })
        {
            iron.Box(lampHook + Vector3.up * h, new Vector3(0.36f, 0.065f, 0.32f));
        }
        foreach (int side in new[] { -1, 1 })
        {
            foreach (int along in new[] { -1, 1 })
            {
                iron.Box(lampHook + new Vector3(side * 0.15f, 0f, along * 0.13f),
                    new Vector3(0.026f, 0.44f, 0.026f));
            }
        }
        // Emission is set only when the shader exposes _EmissionColor; colour values above 1 make
        // the glass read as lit.
        Material flame = Pigment(0.98f, 0.62f, 0.22f);
        flame.EnableKeyword("_EMISSION");
        if (flame.HasProperty("_EmissionColor"))
        {
            flame.SetColor("_EmissionColor", new Color(1.45f, 0.59f, 0.11f));
        }
        // The lantern body is a non-solid cube with a Light at its centre.
        Light lanternLight = Part("Rib-hung oil lantern", lampHook,
            new Vector3(0.28f, 0.38f, 0.24f), flame, solid: false).AddComponent<Light>();
        lanternLight.color = new Color(1f, 0.58f, 0.25f);
        lanternLight.range = 7f;
        lanternLight.intensity = 2.2f;
    }

    /// <summary>
    /// A fishing net hung to dry along the side wall from its rail, with
    /// floats along the top.
    /// </summary>
    private static void DryingNet(FittingItemArt.Shape cord, FittingItemArt.Shape rail,
        FittingItemArt.Shape floats)
    {
        // Gives the position of a knot. Odd rows are offset by half a mesh, the net sags along z
        // by a sine (0.32 at the middle), and rows spread further apart where it sags. Knot(6, 0)
        // gives along 0.5 and sag 1, so the knot is at (3.51, 2.72, -1.2).
        Vector3 Knot(int col, int row)
        {
            float along = (col + row % 2 * 0.5f) / 12f;
            float sag = Mathf.Sin(along * Mathf.PI);
            return new Vector3(3.51f + 0.17f * sag * Mathf.Sin(row * Mathf.PI / 6f),
                3.04f - 0.32f * sag - row * (0.15f + 0.11f * sag), -3f + along * 3.6f);
        }

        rail.Rod(new Vector3(3.51f, 3.13f, -3.15f), new Vector3(3.51f, 3.13f, 0.72f), 0.087f);
        for (int row = 0; row < 6; row++)
        {
            // Even rows have 13 knots (columns 0 to 12), and odd rows have 12 (columns 0 to 11).
            bool even = row % 2 == 0;
            for (int col = 0; col <= (even ? 12 : 11); col++)
            {
                Vector3 knot = Knot(col, row);
                for (int step = 0; step <= 1; step++)
                {
                    // Each knot links down to two neighbours: an even-row knot to columns col - 1
                    // and col, an odd-row knot to col and col + 1. The bounds check drops links
                    // past the ends of the next row. Row 5 links down to row 6, which exists only
                    // as those rod ends.
                    int below = col + step - (even ? 1 : 0);
                    if (below >= 0 && below <= (even ? 11 : 12))
                    {
                        cord.Rod(knot, Knot(below, row + 1), 0.018f);
                    }
                }
            }
        }
        // Five floats hang at columns 0, 3, 6, 9 and 12 of the top row, each tied up to the rail
        // at 3.19.
        for (int col = 0; col <= 12; col += 3)
        {
            Vector3 knot = Knot(col, 0);
            cord.Rod(knot, new Vector3(knot.x, 3.19f, knot.z), 0.028f);
            floats.Ellipsoid(knot + Vector3.down * 0.1f, new Vector3(0.13f, 0.17f, 0.13f), 8, 4);
        }
    }

    /// <summary>
    /// A bellied, iron-hooped barrel standing on the porch.
    /// </summary>
    private static void Barrel(FittingItemArt.Shape[] staves, FittingItemArt.Shape iron,
        Vector3 origin)
    {
        // Gives a point on stave edge number stave, out of 14 edges pi/7 apart, at height y and
        // the given radius.
        Vector3 P(int stave, float y, float radius)
        {
            float angle = stave * Mathf.PI / 7f;
            return origin + new Vector3(radius * Mathf.Cos(angle), y, radius * Mathf.Sin(angle));
        }

        // The profile has radius 0.28 at the bottom and top and 0.34 across the belly from 0.2 to
        // 0.62.
        float[] levels = { 0f, 0.2f, 0.62f, 0.9f };
        float[] radii = { 0.28f, 0.34f, 0.34f, 0.28f };
        for (int stave = 0; stave < 14; stave++)
        {
            // Staves cycle through the three shake materials.
            FittingItemArt.Shape wood = staves[stave % 3];
            for (int band = 0; band < 3; band++)
            {
                wood.Quad(P(stave, levels[band], radii[band]),
                    P(stave, levels[band + 1], radii[band + 1]),
                    P(stave + 1, levels[band + 1], radii[band + 1]),
                    P(stave + 1, levels[band], radii[band]));
            }
            // The lid is a fan from the centre; each quad repeats the centre point, so it is a
            // triangle. The barrel has no bottom.
            wood.Quad(origin + Vector3.up * levels[3], P(stave + 1, levels[3], radii[3]),
                P(stave, levels[3], radii[3]), origin + Vector3.up * levels[3]);
            foreach (float hoop in new[] { 0.22f, 0.56f })
            {
                // The hoops at radius 0.35 stand just outside the 0.34 belly.
                iron.Quad(P(stave, hoop, 0.35f), P(stave, hoop + 0.06f, 0.35f),
                    P(stave + 1, hoop + 0.06f, 0.35f), P(stave + 1, hoop, 0.35f));
            }
        }
    }

    /// <summary>
    /// A clinker-built skiff hauled up on trestles beside the gangway.
    /// </summary>
    private static void Skiff(FittingItemArt.Shape[] strakes, FittingItemArt.Shape frame)
    {
        // u runs bow to stern, with z from -2.6 to 2.3, and level runs from 0 to 1 across the
        // strakes. At level 0 every point lies on the centre line at height 0.95 + 0.43 beam; at
        // level 1 it is about 0.74 beam out and 0.22 beam lower, so the hull lies keel up. beam is
        // zero at both ends, closing bow and stern to points.
        Vector3 Hull(float u, float level, int side)
        {
            float beam = Mathf.Sin(u * Mathf.PI);
            return new Vector3(5.97f + side * beam * 0.75f * Mathf.Sin(level * 1.42f),
                0.95f + beam * (0.43f - level * level * 0.65f), -2.6f + u * 4.9f);
        }

        for (int side = -1; side <= 1; side += 2)
        {
            for (int strake = 0; strake < 5; strake++)
            {
                for (int station = 0; station < 12; station++)
                {
                    float u0 = station / 12f;
                    float u1 = (station + 1) / 12f;
                    float l0 = strake / 5f;
                    float l1 = (strake + 1) / 5f;
                    Vector3 a = Hull(u0, l0, side);
                    Vector3 b = Hull(u1, l1, side);
                    Vector3 c = Hull(u0, l1, side);
                    Vector3 d = Hull(u1, l0, side);
                    if (side > 0)
                    {
                        // Strakes cycle through the three materials starting at index 1, and the
                        // -x side reverses the vertex order.
                        strakes[(strake + 1) % 3].Quad(a, d, b, c);
                    }
                    else
                    {
                        strakes[(strake + 1) % 3].Quad(c, b, d, a);
                    }
                    // The keel rod runs along the level-0 edge that both sides share, so it is
                    // drawn only once, from the +x side.
                    if (strake == 0 && side > 0)
                    {
                        frame.Rod(a, d, 0.038f);
                    }
                }
            }
        }
        foreach (float z in new[] { -1.45f, 0.9f })
        {
            // Two trestles, each made of a bar under the hull and a leg rising from y = -4 up to
            // it.
            frame.Rod(new Vector3(4.65f, 0.47f, z), new Vector3(6.8f, 0.67f, z), 0.1f);
            frame.Rod(new Vector3(6.61f, -4f, z), new Vector3(6.61f, 0.65f, z), 0.14f);
        }
    }

    /// <summary>
    /// A rack of harpoons and a broom inside the cabin door.
    /// </summary>
    private static void HarpoonRack(FittingItemArt.Shape wood, FittingItemArt.Shape trim,
        FittingItemArt.Shape iron, FittingItemArt.Shape brass, FittingItemArt.Shape cord)
    {
        Vector3 rack = new Vector3(-2.13f, 0.78f, 2.42f);
        wood.Box(rack + Vector3.up * 0.09f, new Vector3(1.31f, 0.18f, 0.38f));
        foreach (int side in new[] { -1, 1 })
        {
            Vector3 upright = rack + new Vector3(side * 0.59f, 0.48f, 0.095f);
            wood.Box(upright, new Vector3(0.09f, 0.95f, 0.11f));
            brass.Ellipsoid(upright + new Vector3(0f, 0.32f, -0.066f),
                new Vector3(0.022f, 0.022f, 0.009f), 8, 4);
        }
        trim.Box(rack + new Vector3(0f, 0.8f, 0.1f), new Vector3(1.25f, 0.14f, 0.085f));
        // Shaft lengths per slot; slot 2 holds the short broom handle.
        float[] lengths = { 1.58f, 1.82f, 1.05f, 1.65f };
        for (int slot = 0; slot < 4; slot++)
        {
            // Slots sit 0.29 apart, and their heads splay outward by 0.051 per slot away from the
            // middle.
            float x = (slot - 1.5f) * 0.29f;
            Vector3 butt = rack + new Vector3(x, 0.15f, -0.065f);
            Vector3 head = butt + new Vector3((slot - 1.5f) * 0.051f, lengths[slot], 0.15f);
            wood.Taper(butt, head, 0.035f, 0.028f);
            Vector3 strap = rack + new Vector3(x, 0.79f, -0.025f);
            cord.Rod(strap - Vector3.right * 0.056f, strap + Vector3.right * 0.056f, 0.016f);
            if (slot == 2)
            {
                // A broom's bristles in the third slot.
                for (int tuft = 0; tuft < 3; tuft++)
                {
                    Vector3 root = head + new Vector3((tuft - 1) * 0.016f, 0f, 0f);
                    trim.Taper(root, root + new Vector3((tuft - 1) * 0.014f, 0.045f + 0.03f * tuft, 0f),
                        0.012f, 0.001f);
                }
            }
            else
            {
                // The iron head's parts are placed along the shaft's own axis, so they follow its
                // lean.
                Vector3 axis = (head - butt).normalized;
                Vector3 socket = head + axis * 0.12f;
                iron.Taper(head - axis * 0.14f, socket, 0.043f, 0.032f);
                for (int wrap = 0; wrap < 3; wrap++)
                {
                    cord.Loop(head - axis * (0.08f + wrap * 0.03f), 0.043f, 0.043f, 0.007f);
                }
                // Slot 0's blade is mirrored, so its barb faces the other way.
                float hand = slot == 0 ? -1 : 1;
                Vector3 across = Vector3.Cross(axis, Vector3.forward).normalized * hand;
                Vector3 face = Vector3.Cross(across, axis).normalized;
                Vector3 neck = socket - axis * 0.045f;
                // Six points outline a flat barbed blade around the socket; its point lies 0.29
                // plus 0.024 per slot along the axis.
                Vector3[] outline =
                {
                    neck - across * 0.022f,
                    socket - across * 0.068f + axis * 0.07f,
                    socket + axis * (0.29f + slot * 0.024f) + across * 0.025f,
                    socket + across * 0.116f - axis * 0.014f,
                    socket + across * 0.038f + axis * 0.025f,
                    neck + across * 0.022f,
                };
                Vector3 middle = socket + axis * 0.085f;
                // Each outline edge is joined to a centre point pushed 0.029 towards either face,
                // with the two quads wound oppositely. This gives a double-sided blade that is
                // thickest in the middle; the repeated centre vertex makes each quad a triangle.
                for (int i = 0; i < outline.Length; i++)
                {
                    Vector3 from = outline[i];
                    Vector3 to = outline[(i + 1) % outline.Length];
                    iron.Quad(to, from, middle + face * 0.029f, middle + face * 0.029f);
                    iron.Quad(from, to, middle - face * 0.029f, middle - face * 0.029f);
                }
                iron.Taper(socket - axis * 0.055f, socket + axis * 0.03f, 0.042f, 0.034f);
            }
        }
    }

    /// <summary>
    /// Generates the heavy timber texture and the two materials that use it; it must run before
    /// TimberPanel and before BuildExterior finishes its gables.
    /// </summary>
    private void TimberMaterials()
    {
        heavyGrain = new Texture2D(48, 96, TextureFormat.RGB24, true)
            { name = "Weathered heavy timber" };
        heavyGrain.filterMode = FilterMode.Point;
        for (int row = 0; row < 96; row++)
        {
            for (int column = 0; column < 48; column++)
            {
                float u = column / 48f;
                float v = row / 96f;
                // warp bends the board noise so the boards do not run perfectly straight.
                float warp = Mathf.PerlinNoise(u * 3f, v * 4f) * 0.85f;
                float board = Mathf.PerlinNoise(u * 15f + warp, v * 4f);
                float fleck = Mathf.PerlinNoise(u * 35f + warp, v * 7f);
                // Board noise is stepped into shades 0.09 apart above 0.48, with pale flecks:
                // board 0.5 gives 0.48 + 3 × 0.09 = 0.75, or 0.87 with a fleck. Below 0.3 the
                // shade drops to 0.54 of that value to draw a split.
                float shade = 0.48f + Mathf.Floor(board * 6f) * 0.09f + (fleck > 0.65f ? 0.12f : 0f);
                if (board < 0.3f)
                {
                    shade *= 0.54f;
                }
                heavyGrain.SetPixel(column, row, new Color(shade, shade * 0.94f, shade * 0.85f));
            }
        }
        // Builds mipmaps and then drops the readable copy.
        heavyGrain.Apply(true, true);
        panelWood = Pigment(0.46f, 0.34f, 0.24f);
        panelWood.mainTexture = heavyGrain;
        beamWood = Pigment(0.73f, 0.51f, 0.32f);
        beamWood.mainTexture = heavyGrain;
    }

    /// <summary>
    /// A wall of upright boards with framing posts and rails, over a hidden
    /// solid block that carries the collision.
    /// </summary>
    private void TimberPanel(string name, Vector3 center, float span, float height, bool crosswise)
    {
        // Crosswise walls run along z with their depth along x; the others run along x with their
        // depth along z.
        Vector3 depth = crosswise ? Vector3.right : Vector3.forward;
        Vector3 across = crosswise ? Vector3.forward : Vector3.right;

        // Adds a closed box of six quads centred at at.
        void Board(FittingItemArt.Shape target, Vector3 at, float width, float tall, float thick)
        {
            Vector3 w = across * width * 0.5f;
            Vector3 h = Vector3.up * tall * 0.5f;
            Vector3 d = depth * thick * 0.5f;
            // Swapping the axes for crosswise walls mirrors the box, so w is negated to keep the
            // faces wound the same way.
            if (crosswise)
            {
                w = -w;
            }
            target.Quad(at + w + h + d, at - w + h + d, at - w - h + d, at + w - h + d);
            target.Quad(at - w + h - d, at + w + h - d, at + w - h - d, at - w - h - d);
            target.Quad(at - w + h + d, at - w + h - d, at - w - h - d, at - w - h + d);
            target.Quad(at + w + h - d, at + w + h + d, at + w - h + d, at + w - h - d);
            target.Quad(at + w + h + d, at + w + h - d, at - w + h - d, at - w + h + d);
            target.Quad(at + w - h - d, at + w - h + d, at - w - h + d, at - w - h - d);
        }

        // The solid collision block, 0.2 deep, is invisible; the boards and framing drawn over it
        // carry the look.
        Part(name, center, across * span + depth * 0.2f + Vector3.up * height, panelWood, true)
            .GetComponent<Renderer>().enabled = false;
        FittingItemArt.Shape uprights = new();
        FittingItemArt.Shape framing = new();
        // The board count comes from a 0.36 target width, with at least two boards. The rear
        // wall's 6.6 span gives 18 boards of about 0.367, each drawn 0.007 narrower to leave gaps,
        // with thicknesses cycling 0.174, 0.180 and 0.186.
        int boards = Mathf.Max(2, Mathf.RoundToInt(span / 0.36f));
        float boardWidth = span / boards;
        for (int i = 0; i < boards; i++)
        {
            Board(uprights, center + across * ((i + 0.5f) * boardWidth - span * 0.5f),
                boardWidth - 0.007f, height, 0.174f + 0.006f * (i % 3));
        }
        // A framing post stands on every fourth board seam, clamped 0.07 in from each end. For 18
        // boards that means seams 0, 4, 8, 12 and 16, so the far end gets a post only when the
        // count is a multiple of four.
        for (int i = 0; i <= boards; i += 4)
        {
            float offset = Mathf.Clamp(i * boardWidth, 0.07f, span - 0.07f) - span * 0.5f;
            Board(framing, center + across * offset, 0.13f, height, 0.22f);
        }
        foreach (int side in new[] { -1, 1 })
        {
            // The top and bottom rails are centred 0.075 in from the panel's edges and run its
            // whole span.
            framing.Box(center + Vector3.up * side * (height * 0.5f - 0.075f),
                across * span + Vector3.up * 0.12f + depth * 0.225f);
        }
        uprights.Finish(exterior, name + " uprights", panelWood);
        framing.Finish(exterior, name + " framing", beamWood);
    }

    /// <summary>
    /// Lazily builds one shared plank texture; later calls return the same instance, so OnDestroy
    /// destroys it once however many Wood materials use it.
    /// </summary>
    private Texture2D PlankGrain()
    {
        if (plankGrain != null)
        {
            return plankGrain;
        }
        plankGrain = new Texture2D(96, 48, TextureFormat.RGBA32, true)
            { name = "Salt-grey plank grain" };
        plankGrain.filterMode = FilterMode.Point;
        for (int row = 0; row < 48; row++)
        {
            for (int column = 0; column < 96; column++)
            {
                float u = column / 96f;
                float v = row / 48f;
                float warp = Mathf.PerlinNoise(u * 3f, v * 5f);
                // The high frequency along v (65) against the low one along u (5) stretches the
                // grain into streaks along u.
                float grain = Mathf.PerlinNoise(u * 5f, v * 65f + warp * 2f);
                // Shade ranges from about 0.68 to 0.98 and drops to 78 percent where grain falls
                // under 0.27, marking splits.
                float shade = 0.68f + 0.3f * grain;
                if (grain < 0.27f)
                {
                    shade *= 0.78f;
                }
                plankGrain.SetPixel(column, row, new Color(shade, shade * 0.96f, shade * 0.92f));
            }
        }
        plankGrain.Apply(true, true);
        return plankGrain;
    }

    /// <summary>
    /// Fills the cabin interior: beams, folios, quill, harpoon rack, compass, coins, scrolls,
    /// wheel, bottle shelves, tackle block, line coil, stove and flue, anchor and two lamps. Nine
    /// shapes are shared across all of these and finished together at the end, so each shape's
    /// material covers every piece added to it, including pieces added by helper methods.
    /// </summary>
    private void BuildWorkroom(Material wood, Material pale, Material dark, Material rope,
        Material parchment)
    {
        FittingItemArt.Shape shelves = new();
        FittingItemArt.Shape corks = new();
        FittingItemArt.Shape iron = new();
        FittingItemArt.Shape brass = new();
        FittingItemArt.Shape lines = new();
        FittingItemArt.Shape paper = new();
        FittingItemArt.Shape ink = new();
        FittingItemArt.Shape glass = new();
        FittingItemArt.Shape lamplight = new();

        // Ceiling beams.
        foreach (float z in new[] { -0.45f, -2.5f })
        {
            shelves.Rod(new Vector3(-3.17f, 3.58f, z), new Vector3(3.17f, 3.58f, z), 0.12f);
        }
        // BuildFolios loads its texture here; if that throws, nothing after it in this method or
        // in Start runs.
        BuildFolios(brass, paper, shelves, ink);
        QuillAndInk(paper, iron, brass, glass);
        HarpoonRack(shelves, corks, iron, brass, lines);

        // A compass on the desk, its needle across the card.
        Vector3 compass = new Vector3(-1.24f, 1.96f, -1.32f);
        brass.Rod(compass, compass + Vector3.up * 0.027f, 0.139f);
        paper.Rod(compass + Vector3.up * 0.027f, compass + Vector3.up * 0.031f, 0.114f);
        iron.Taper(compass + new Vector3(-0.05f, 0.038f, 0.093f),
            compass + new Vector3(0.05f, 0.038f, -0.093f), 0.025f, 0.002f);
        // A scatter of doubloons.
        for (int coin = 0; coin < 7; coin++)
        {
            // Coins step 2.28 radians around a circle of about 0.1, which scatters them instead of
            // lining them up.
            Vector3 at = new Vector3(-0.76f + 0.11f * Mathf.Cos(coin * 2.28f), 1.94f,
                -1.53f + 0.1f * Mathf.Sin(coin * 2.28f));
            brass.Rod(at, at + Vector3.up * 0.009f, 0.029f);
        }
        // Rolled soundings.
        for (int scroll = 0; scroll < 3; scroll++)
        {
            paper.Rod(new Vector3(-2.67f + scroll * 0.096f, 1.95f, -2.27f),
                new Vector3(-2.62f + scroll * 0.096f, 1.95f, -1.81f), 0.052f);
        }

        // A ship's wheel hung on the rear wall.
        Vector3 wheel = new Vector3(2.03f, 2.49f, -3.14f);
        // The rim goes into the shelves shape, so it shares the cabin wood.
        HuntStoryAssets.Ring(shelves, wheel, 0.59f, 0.063f);
        // Eight spokes 45 degrees apart run 0.71 out, past the 0.59 rim, and end in handles at
        // 0.77.
        for (int spoke = 0; spoke < 8; spoke++)
        {
            float angle = spoke * Mathf.PI / 4f;
            Vector3 direction = new Vector3(Mathf.Cos(angle), Mathf.Sin(angle), 0f);
            corks.Rod(wheel, wheel + direction * 0.71f, 0.035f);
            corks.Ellipsoid(wheel + direction * 0.77f, new Vector3(0.06f, 0.06f, 0.05f), 8, 4);
        }
        brass.Rod(wheel, wheel + Vector3.forward * 0.12f, 0.116f);

        StockBottleShelves(shelves, corks, lines, paper, ink, glass);

        // A tackle block hanging from the beam.
        Vector3 block = new Vector3(-1.49f, 3.07f, -0.45f);
        lines.Rod(block, block + Vector3.up * 0.57f, 0.03f);
        iron.Rod(block - Vector3.forward * 0.052f, block + Vector3.forward * 0.052f, 0.117f);
        foreach (int side in new[] { -1, 1 })
        {
            shelves.Ellipsoid(block + Vector3.forward * (side * 0.064f),
                new Vector3(0.114f, 0.182f, 0.024f), 12, 7);
        }
        foreach (int side in new[] { -1, 1 })
        {
            lines.Rod(block + Vector3.right * (side * 0.115f),
                block + new Vector3(side * 0.115f, -0.4f, 0f), 0.016f);
        }
        brass.Rod(block - Vector3.forward * 0.09f, block + Vector3.forward * 0.09f, 0.062f);
        // A coil of line hung on the wall.
        for (int turn = 0; turn < 4; turn++)
        {
            HuntStoryAssets.Ring(lines, new Vector3(-2.73f, 2.87f, -3.12f + turn * 0.027f),
                0.28f - turn * 0.014f, 0.023f);
        }

        // The pot-bellied stove, its flue bending up to the chimney.
        Vector3 stove = new Vector3(2.54f, 0.81f, 0.65f);
        iron.Box(stove + Vector3.up * 0.1f, new Vector3(0.84f, 0.14f, 0.82f));
        iron.Taper(stove + Vector3.up * 0.19f, stove + Vector3.up * 0.48f, 0.32f, 0.43f);
        iron.Taper(stove + Vector3.up * 0.48f, stove + Vector3.up * 1.04f, 0.43f, 0.34f);
        iron.Taper(stove + Vector3.up * 1.04f, stove + Vector3.up * 1.19f, 0.36f, 0.16f);
        // The flue's end matches the chimney base placed in BuildExterior at (2.15, 4.19, -1.45),
        // only 0.02 higher, so moving either one means moving both.
        StoveFlue(iron, stove + Vector3.up * 1.15f, stove + Vector3.up * 2.56f,
            new Vector3(2.15f, 4.21f, -1.45f));
        foreach (float h in new[] { 0.31f, 0.93f })
        {
            brass.Loop(stove + Vector3.up * h, 0.39f, 0.39f, 0.022f);
        }
        for (int bar = -2; bar <= 2; bar++)
        {
            // Five glowing bars on the stove front are set back by 0.009 times bar squared, so the
            // row follows the stove's curve.
            lamplight.Box(stove + new Vector3(bar * 0.075f, 0.68f, 0.409f - 0.009f * bar * bar),
                new Vector3(0.029f, 0.16f, 0.017f));
        }

        // An anchor hung on the side wall.
        Vector3 anchorTop = new Vector3(-3.02f, 2.7f, 1.68f);
        // Sixteen steps of pi/8 trace the anchor ring, a circle of radius 0.098 centred just above
        // the top of the shank.
        Vector3 RingPoint(int step)
        {
            return anchorTop + new Vector3(0f, 0.097f + 0.098f * Mathf.Cos(step * Mathf.PI / 8f),
                0.098f * Mathf.Sin(step * Mathf.PI / 8f));
        }
        iron.Taper(anchorTop, anchorTop + Vector3.down * 0.98f, 0.035f, 0.053f);
        for (int step = 0; step < 16; step++)
        {
            iron.Rod(RingPoint(step), RingPoint(step + 1), 0.018f);
        }
        // The stock crosses the shank along z, 0.23 below its top.
        corks.Rod(anchorTop + new Vector3(0f, -0.23f, -0.35f),
            anchorTop + new Vector3(0f, -0.23f, 0.35f), 0.048f);
        foreach (int side in new[] { -1, 1 })
        {
            Vector3 crown = anchorTop + Vector3.down * 0.96f;
            // Each arm leaves the crown sideways and slightly upward and ends in a tapered fluke
            // pointing up and out.
            Vector3 arm = crown + new Vector3(0f, 0.09f, side * 0.3f);
            iron.Rod(crown, arm, 0.047f);
            iron.Taper(arm, arm + new Vector3(0f, 0.24f, side * 0.12f), 0.076f, 0.008f);
        }

        // Besides its shapes, each lamp adds a separate Light object under this transform.
        CabinLamp(new Vector3(-1.98f, 2.94f, -2.45f), 0.5f, brass, iron, lamplight);
        CabinLamp(new Vector3(1.88f, 2.96f, -0.46f), 0.48f, brass, iron, lamplight);

        shelves.Finish(exterior, "Cabin shelves, book cover and wheel", wood);
        corks.Finish(exterior, "Bottle corks and helm spokes", pale);
        lines.Finish(exterior, "Coiled lines and tackle", rope);
        brass.Finish(exterior, "Old brass and doubloons", Pigment(0.69f, 0.45f, 0.19f));
        iron.Finish(exterior, "Lamp cages and needle", Pigment(0.21f, 0.19f, 0.17f));
        paper.Finish(exterior, "Logbook, quill and soundings", parchment);
        ink.Finish(exterior, "Iron-gall ink", dark);
        glass.Finish(exterior, "Bottle-green glass", Pigment(0.19f, 0.36f, 0.27f));
        // Only the lamp globes and the stove bars share this emissive material.
        Material glow = Pigment(0.98f, 0.74f, 0.36f);
        glow.EnableKeyword("_EMISSION");
        if (glow.HasProperty("_EmissionColor"))
        {
            glow.SetColor("_EmissionColor", new Color(1.2f, 0.59f, 0.16f));
        }
        lamplight.Finish(exterior, "Lamplight behind glass", glow);
    }

    /// <summary>
    /// A round flue pipe from the stove top, with collars either side of a
    /// smooth bend towards the chimney.
    /// </summary>
    private static void StoveFlue(FittingItemArt.Shape iron, Vector3 start, Vector3 elbow,
        Vector3 end)
    {
        // up and over are the flue's two straight legs. side is normal to both and fixes every
        // ring's orientation, so the rings do not twist through the bend. If the legs were
        // parallel, side would be zero and each ring would collapse to its centre.
        Vector3 up = (elbow - start).normalized;
        Vector3 over = (end - elbow).normalized;
        Vector3 side = Vector3.Cross(up, over).normalized;
        // The bend starts 0.28 before the elbow and ends 0.28 after it.
        Vector3 bendStart = elbow - up * 0.28f;
        Vector3 bendEnd = elbow + over * 0.28f;

        // Returns ten points around center, in the plane normal to tangent.
        Vector3[] Ring(Vector3 center, Vector3 tangent, float radius)
        {
            Vector3 normal = Vector3.Cross(tangent, side).normalized;
            Vector3[] ring = new Vector3[10];
            for (int i = 0; i < 10; i++)
            {
                float angle = i * 2f * Mathf.PI / 10f;
                ring[i] = center + radius * (side * Mathf.Cos(angle) + normal * Mathf.Sin(angle));
            }
            return ring;
        }

        // Join stitches each new ring to previous and then replaces it, so the order of the calls
        // below is the order along the pipe.
        Vector3[] previous = Ring(start, up, 0.12f);

        void Join(Vector3 center, Vector3 tangent, float radius)
        {
            Vector3[] ring = Ring(center, tangent, radius);
            for (int i = 0; i < 10; i++)
            {
                int next = (i + 1) % 10;
                iron.Quad(previous[next], ring[next], ring[i], previous[i]);
            }
            previous = ring;
        }

        // A collar of radius 0.134 sits just before the bend, stepping out from 0.12 and back in.
        Join(bendStart - up * 0.05f, up, 0.12f);
        Join(bendStart - up * 0.047f, up, 0.134f);
        Join(bendStart - up * 0.016f, up, 0.134f);
        Join(bendStart, up, 0.12f);
        // Six rings follow a quadratic Bézier from bendStart through elbow to bendEnd, each facing
        // along the curve's tangent b - a.
        for (int step = 1; step <= 6; step++)
        {
            float t = step / 6f;
            Vector3 a = Vector3.Lerp(bendStart, elbow, t);
            Vector3 b = Vector3.Lerp(elbow, bendEnd, t);
            Join(Vector3.Lerp(a, b, t), (b - a).normalized, 0.12f);
        }
        Join(bendEnd + over * 0.016f, over, 0.134f);
        Join(bendEnd + over * 0.047f, over, 0.134f);
        Join(bendEnd + over * 0.05f, over, 0.12f);
        // The last leg runs straight to the chimney.
        Join(end, over, 0.12f);
    }

    /// <summary>
    /// A hanging oil lamp on its chain: brass cap and base, a glass globe in
    /// an iron cage, and a warm light.
    /// </summary>
    private void CabinLamp(Vector3 p, float chain, FittingItemArt.Shape brass,
        FittingItemArt.Shape cage, FittingItemArt.Shape glass)
    {
        // The chain rises chain units above the cap; the two lamps use 0.5 and 0.48.
        cage.Rod(p + Vector3.up * 0.18f, p + Vector3.up * (chain + 0.18f), 0.015f);
        brass.Taper(p + Vector3.up * 0.12f, p + Vector3.up * 0.22f, 0.15f, 0.055f);
        brass.Taper(p - Vector3.up * 0.17f, p - Vector3.up * 0.13f, 0.09f, 0.15f);
        glass.Ellipsoid(p, new Vector3(0.125f, 0.156f, 0.125f), 8, 5);
        // Five cage bars at radius 0.137 stand just outside the 0.125 globe.
        for (int bar = 0; bar < 5; bar++)
        {
            float angle = bar * 2 * Mathf.PI / 5f;
            Vector3 at = p + new Vector3(0.137f * Mathf.Cos(angle), 0f, 0.137f * Mathf.Sin(angle));
            cage.Rod(at - Vector3.up * 0.14f, at + Vector3.up * 0.14f, 0.014f);
        }
        // The light sits at the globe's centre on its own object under this transform.
        GameObject host = new("Hanging oil light");
        host.transform.SetParent(transform, false);
        host.transform.localPosition = p;
        Light light = host.AddComponent<Light>();
        light.color = new Color(1f, 0.77f, 0.53f);
        light.range = 5f;
        light.intensity = 1.35f;
    }
}
