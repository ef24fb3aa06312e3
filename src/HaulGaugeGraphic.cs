/*
 * Draws a gauge directly into a Canvas mesh. SetProgress stores a fill fraction and marks the
 * vertices dirty, and Unity then calls OnPopulateMesh, which rebuilds every piece from that
 * fraction. Boxes and thick lines both become calls to Quad, so the picture is one list of
 * two-triangle pieces in three flat colors.
 */
using UnityEngine;
using UnityEngine.UI;

namespace BetterAngling;

/// <summary>
/// Drawn gauge: a fill bar beside a net that closes as the haul fills.
/// </summary>
internal sealed class HaulGaugeGraphic : MaskableGraphic
{
    /// <summary>
    /// Fill fraction last passed to SetProgress. At 0 no water box is drawn and the net is fully
    /// open.
    /// </summary>
    private float _progress;

    internal void SetProgress(float value)
    {
        // Changes under 0.0001 are ignored, so a value reported again and again does not force a
        // mesh rebuild.
        if (Mathf.Abs(value - _progress) < 0.0001f) return;
        _progress = value;
        SetVerticesDirty();
    }

    /// <summary>
    /// The corners a, b, c, d must run in order around the quad, because the two triangles share
    /// the a–c diagonal.
    /// </summary>
    private static void Quad(VertexHelper vh, Vector2 a, Vector2 b, Vector2 c, Vector2 d, Color32 tint)
    {
        int i = vh.currentVertCount;
        vh.AddVert(a, tint, Vector2.zero);
        vh.AddVert(b, tint, Vector2.zero);
        vh.AddVert(c, tint, Vector2.zero);
        vh.AddVert(d, tint, Vector2.zero);
        vh.AddTriangle(i, i + 1, i + 2);
        vh.AddTriangle(i, i + 2, i + 3);
    }

    private static void Box(VertexHelper vh, float x, float y, float w, float h, Color32 tint)
    {
        Quad(vh, new Vector2(x, y), new Vector2(x, y + h), new Vector2(x + w, y + h),
            new Vector2(x + w, y), tint);
    }

    private static void Line(VertexHelper vh, Vector2 a, Vector2 b, float width, Color32 tint)
    {
        Vector2 direction = (b - a).normalized;
        // Moving both ends half the width along the perpendicular gives a band centred on the line
        // from a to b.
        Vector2 side = new Vector2(-direction.y, direction.x) * (width * 0.5f);
        Quad(vh, a - side, a + side, b + side, b - side, tint);
    }

    protected override void OnPopulateMesh(VertexHelper vh)
    {
        vh.Clear();
        Box(vh, -30, -49, 13, 98, Brass);
        Box(vh, -28, -47, 9, 94, new Color32(42, 48, 48, 255));
        // The water grows upward from y = -47 and reaches the full 94-unit height at progress 1.
        if (_progress > 0f) Box(vh, -28, -47, 9, 94 * _progress, Water);
        // Five rungs, 23.5 apart, run from y = -48 to y = 46 beside the bar.
        for (int rung = 0; rung <= 4; rung++) Box(vh, -34, -48 + 23.5f * rung, 4, 2, Brass);
        var top = new Vector2(10, 45);
        // The net closes as progress rises. At 0.5 the belly sits at 26, the bow at -12.5, and the
        // mouth half-width shrinks from 21 to 13.5.
        float belly = Mathf.Lerp(18, 34, _progress);
        float bottom = Mathf.Lerp(-45, 20, _progress);
        float half = Mathf.Lerp(21, 6, _progress);
        var left = new Vector2(10 - half, belly);
        var right = new Vector2(10 + half, belly);
        var bow = new Vector2(10, bottom);
        Line(vh, top, left, 2, Brass); Line(vh, top, right, 2, Brass);
        Line(vh, left, right, 3, Brass);
        Line(vh, left, bow, 2.6f, Rope); Line(vh, right, bow, 2.6f, Rope);
        // Four ribs sit at fifths of each side and run from the mouth line toward the bow.
        for (int rib = 1; rib < 5; rib++)
        {
            float amount = rib / 5f;
            Line(vh, Vector2.Lerp(left, right, amount), Vector2.Lerp(left, bow, amount), 1.65f, Rope);
            Line(vh, Vector2.Lerp(right, left, amount), Vector2.Lerp(right, bow, amount), 1.65f, Rope);
        }
        Box(vh, bow.x - 2, bow.y - 2, 4, 4, Brass);
    }

    private static readonly Color32 Brass = new Color32(229, 183, 100, 255);
    private static readonly Color32 Rope = new Color32(242, 227, 190, 255);
    private static readonly Color32 Water = new Color32(82, 190, 185, 255);
}
