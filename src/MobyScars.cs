/*
 * Renders up to three scars on the whale's back whose damage grows with harpoon hits.
 * MobyWoundPalette builds one material whose main texture is a twelve-color strip. ScarFacets
 * collects flat triangles whose UVs pick one slot of that strip. MobyWound uses both to rebuild
 * its scar mesh whenever Show brings a new count. MobyWoundFootprint maps each scar's local uv
 * onto back coordinates, and MobyWound lifts those through the whale rig and re-anchors its
 * artwork every LateUpdate. The first Show call runs Build, so Index and the rig must be ready
 * before any geometry is made.
 */
using System.Collections.Generic;
using Splatform;
using UnityEngine;

namespace BetterAngling;

/// <summary>
/// Owns a point-filtered strip texture and a copy of the whale skin material that samples it.
/// Dispose destroys both, so the material must not be used after that.
/// </summary>
internal sealed class MobyWoundPalette : System.IDisposable
{
    internal readonly Material Material;
    private readonly Texture2D strip;

    internal MobyWoundPalette(Material whaleSkin)
    {
        var colors = new[]
        {
            new Color32(179, 126, 111, 255), new Color32(194, 149, 130, 255),
            new Color32(151, 103, 94, 255), new Color32(161, 99, 96, 255),
            new Color32(123, 94, 86, 255), new Color32(80, 57, 57, 255),
            new Color32(204, 177, 152, 255), new Color32(122, 79, 47, 255),
            new Color32(89, 61, 41, 255), new Color32(204, 153, 92, 255),
            new Color32(68, 65, 62, 255), new Color32(129, 86, 63, 255),
        };
        // One pixel per color, with point filtering and clamping, keeps each slot a single flat
        // color with no blending from its neighbours.
        strip = new Texture2D(colors.Length, 1, TextureFormat.RGBA32, false)
        {
            name = "Weathered flesh, iron and oak", filterMode = FilterMode.Point,
            wrapMode = TextureWrapMode.Clamp,
        };
        strip.SetPixels32(colors);
        // makeNoLongerReadable drops the CPU copy after upload, so the pixels cannot be read back
        // or changed later.
        strip.Apply(updateMipmaps: false, makeNoLongerReadable: true);
        Material = new Material(whaleSkin)
        {
            name = "Matte boarding scars", mainTexture = strip,
        };
        // Unit scale and zero offset let the UVs from ScarFacets address the strip directly.
        Material.mainTextureScale = Vector2.one;
        Material.mainTextureOffset = Vector2.zero;
    }

    public void Dispose()
    {
        Object.Destroy(Material);
        Object.Destroy(strip);
    }
}

/// <summary>
/// Collects flat-shaded triangles, each tinted by one slot of the palette strip.
/// </summary>
internal sealed class ScarFacets
{
    private readonly List<Vector3> points = new List<Vector3>();
    private readonly List<Vector2> uv = new List<Vector2>();
    private readonly List<int> triangles = new List<int>();

    /// <summary>
    /// Every triangle gets three new vertices that are never shared, so RecalculateNormals gives
    /// each face its own normal and the faceted look.
    /// </summary>
    internal void Face(ScarInk ink, Vector3 a, Vector3 b, Vector3 c)
    {
        int first = points.Count;
        points.Add(a); points.Add(b); points.Add(c);
        // UV x lands in the centre of the ink's pixel among the twelve. For an ink value of 3 it
        // is 3.5 / 12, about 0.29.
        var palette = new Vector2(((float)ink + 0.5f) / 12f, 0.5f);
        for (int i = 0; i < 3; i++) { triangles.Add(first + i); uv.Add(palette); }
    }

    internal void Quad(ScarInk ink, Vector3 a, Vector3 b, Vector3 c, Vector3 d)
    {
        Face(ink, a, b, c); Face(ink, a, c, d);
    }

    internal void Apply(Mesh mesh)
    {
        // Clear comes first so a reused mesh loses its old triangles. Call this only after all
        // faces are added.
        mesh.Clear(); mesh.SetVertices(points); mesh.SetUVs(0, uv);
        mesh.SetTriangles(triangles, 0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
    }
}

/// <summary>Magnified scar artwork on the whale's back that shows harpoon damage.</summary>
public sealed class MobyWound : MonoBehaviour, Hoverable
{
    internal MobyBoarding Boarding;
    /// <summary>
    /// Picks which scar shape, name and footprint this instance draws. It must be set before the
    /// first Show, because Build reads it.
    /// </summary>
    internal int Index;
    private MobyWoundFootprint footprint;
    private SpermWhaleVisual rig;
    internal Transform Artwork { get { return art; } }

    /// <summary>
    /// Counts which of the three harpoon fragment objects are active. Show switches the second and
    /// third on at six and nine whole hits.
    /// </summary>
    internal int VisibleFragments
    {
        get
        {
            return (fragments[0].activeSelf ? 1 : 0) +
                (fragments[1].activeSelf ? 1 : 0) +
                (fragments[2].activeSelf ? 1 : 0);
        }
    }
    private static readonly string[] Names = { "Round scar", "Long scar", "Crescent scar" };
    /// <summary>
    /// Whole hits last drawn, or -1 before the first Show.
    /// </summary>
    internal int Shown { get; private set; } = -1;
    private readonly GameObject[] fragments = new GameObject[3];
    private Transform art;
    private Mesh surface;
    private readonly List<Mesh> meshes = new List<Mesh>();
    /// <summary>
    /// Raw count last drawn. The value -1 means nothing has been shown yet, which suppresses the
    /// impact burst on the first call.
    /// </summary>
    private int shownRaw = -1;
    /// <summary>
    /// Back-surface point under the scar's centre, fixed at build time. Geometry is stored relative
    /// to it, so moving the art transform carries the whole scar.
    /// </summary>
    private Vector3 restCenter;
    private ParticleSystem chips;

    internal void Show(int raw, int crew, SpermWhaleVisual whale, MobyWoundPalette palette)
    {
        if (art == null) Build(whale, palette.Material);
        // Raw counts are divided by crew. With raw 5 and crew 2, hits is 2.5, which drives partial
        // crack growth, and visible is 2, which drives whole-hit features. crew must be nonzero.
        float hits = (float)raw / crew;
        int visible = raw / crew;
        // Nothing is rebuilt when both the raw count and the whole hits match the last draw.
        if (raw == shownRaw && visible == Shown) return;
        var mesh = new ScarFacets();
        Rim(mesh, visible);
        Marks(mesh, hits);
        mesh.Apply(surface);
        rig.PaintWound(footprint, visible);
        // Extra fragments appear at six and nine whole hits and are hidden again when the count
        // falls below those.
        fragments[1].SetActive(visible >= 6);
        fragments[2].SetActive(visible >= 9);
        // A burst plays only when the raw count rose after an earlier draw. Each multiple of crew
        // × 3 counts as a milestone, so with crew 2 a raw count of 6 gives the larger burst.
        if (shownRaw >= 0 && raw > shownRaw) Impact(Mathf.CeilToInt(hits), raw % (crew * 3) == 0);
        shownRaw = raw;
        Shown = visible;
    }

    /// <summary>
    /// Creates the scar mesh, the harpoon fragments and the impact particles,
    /// anchored to the animated back so they follow the whale.
    /// </summary>
    private void Build(SpermWhaleVisual whale, Material material)
    {
        // The footprint and rest centre must exist before FollowHide and Point run, since both
        // read them.
        rig = whale; footprint = new MobyWoundFootprint(Index);
        restCenter = rig.BackSurface(footprint.OnBack(Vector2.zero));
        art = new GameObject(Names[Index]).transform; art.SetParent(transform, false);
        // Everything under art is built in footprint units and then enlarged 2.1 times.
        art.localScale = Vector3.one * 2.1f;
        FollowHide();

        surface = Part(art, "Raised scar and fissures", material, out GameObject surfacePart);
        Vector2 fragmentAt = Index == 1 ? new Vector2(0.75f, 0.12f) :
            Index == 2 ? new Vector2(-0.10f, 0.30f) : new Vector2(-0.08f, 0.12f);
        fragments[0] = Fragment("Old harpoon", fragmentAt,
            new Vector3(0.095f, 0.48f, 0.072f), 0.041f, material);
        fragments[1] = Fragment("Harpoon splinter at six", new Vector2(0.47f, -0.48f),
            new Vector3(0.095f, 0.21f, 0.04f), 0.032f, material);
        fragments[2] = Fragment("Harpoon splinter at nine", new Vector2(0.55f, 0.35f),
            new Vector3(-0.032f, 0.155f, 0.075f), 0.026f, material);

        var burst = new GameObject("Splinters at the strike");
        burst.transform.SetParent(art, false);
        // The system is stopped, with emission and shape off, so chips come only from the explicit
        // Emit calls in Impact.
        chips = burst.AddComponent<ParticleSystem>(); chips.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        var main = chips.main; main.playOnAwake = false; main.loop = false;
        // Local simulation space keeps emitted chips moving with the scar as the back animates.
        main.maxParticles = 64; main.simulationSpace = ParticleSystemSimulationSpace.Local;
        var emission = chips.emission; emission.enabled = false; var shape = chips.shape; shape.enabled = false;
        var fleck = new Mesh { name = "Wound impact fleck" };
        meshes.Add(fleck);
        var facets = new ScarFacets();
        // The fleck is a four-face tetrahedron with a different palette ink on each face.
        var a = new Vector3(-0.5F, 0, -0.2F); var b = new Vector3(0.5F, 0, -0.2F);
        var c = new Vector3(0, 0, 0.35F); var d = new Vector3(0.08F, 0.35F, 0);
        facets.Face(ScarInk.Pale, a, d, b); facets.Face(ScarInk.Scuff, b, d, c);
        facets.Face(ScarInk.Shadow, c, d, a); facets.Face(ScarInk.Nick, a, b, c);
        facets.Apply(fleck);
        var particles = burst.GetComponent<ParticleSystemRenderer>();
        particles.renderMode = ParticleSystemRenderMode.Mesh; particles.mesh = fleck;
        particles.sharedMaterial = material;
        particles.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// Creates a child object with a new mesh and records the mesh so OnDestroy releases it. The
    /// renderer gets the palette material through sharedMaterial.
    /// </summary>
    private Mesh Part(Transform parent, string name, Material material,
        out GameObject part)
    {
        part = new GameObject(name, typeof(MeshFilter), typeof(MeshRenderer));
        part.transform.SetParent(parent, false);
        var mesh = new Mesh { name = name }; meshes.Add(mesh);
        part.GetComponent<MeshFilter>().sharedMesh = mesh;
        part.GetComponent<MeshRenderer>().sharedMaterial = material;
        return mesh;
    }

    private void LateUpdate()
    {
        // LateUpdate runs after the frame's animation update, so the art follows the back's
        // current pose.
        if (art != null) FollowHide();
    }

    private void FollowHide()
    {
        // The position is the skinned rest centre in world space. The rotation combines the root
        // with the skeleton frame at the rest centre's z.
        art.SetPositionAndRotation(rig.Root.TransformPoint(rig.SkinPoint(restCenter)),
            rig.Root.rotation * rig.Skeleton.Frame(restCenter.z));
    }

    private Vector3 Point(Vector2 uv, float lift)
    {
        // Maps a footprint uv to its back-surface point relative to restCenter, raised by lift,
        // which gives coordinates local to art.
        return rig.BackSurface(footprint.OnBack(uv)) - restCenter + Vector3.up * lift;
    }

    private Vector3 Lip(float angle, float radius, float lift)
    {
        // The ripple, seeded by Index, keeps the rim from being a perfect circle and varies the
        // radius by at most about 5.7 percent.
        float ripple = 1f + 0.035f * Mathf.Sin(5f * angle + Index) + 0.022f * Mathf.Cos(9f * angle - Index);
        return Point(new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * radius * ripple, lift);
    }

    private void Rim(ScarFacets mesh, int hits)
    {
        // The round and long scars sweep a full 2π. The crescent covers a shorter arc that starts
        // at 0.9 radians, leaving its gap.
        float sweep = Index == 2 ? 5.0893803F : 6.2831855F, start = Index == 2 ? 0.9F : 0;
        // The rim has 34 segments, each made of two quads, an inner and an outer slope, that share
        // the crown row.
        for (int step = 0; step < 34; step++)
        {
            // More segments chip as hits grow: one at 4, three at 6, four at 7, five at 8, and
            // seven at exactly 9.
            bool chipped = hits >= 4 && step == 9 || hits >= 6 && (step == 3 || step == 23) ||
                hits >= 7 && step == 29 || hits >= 8 && step == 15 || hits == 9 && (step == 6 || step == 19);
            float pinch = chipped ? 0.27f : 0;
            // A chipped segment is pinched by 0.27 of a step at each end, which opens a gap to its
            // neighbours.
            float t0 = start + (step + pinch) * sweep / 34, t1 = start + (step + 1 - pinch) * sweep / 34;
            Morsel(t0, out Vector3 a, out Vector3 b, out Vector3 c, chipped);
            Morsel(t1, out Vector3 j, out Vector3 k, out Vector3 l, chipped);
            mesh.Quad(chipped ? ScarInk.Rose : ScarInk.Pale, a, j, k, b);
            mesh.Quad(chipped ? ScarInk.Flushed : ScarInk.Shadow, b, k, l, c);
            // End caps close the exposed cross-section on chipped segments and at both ends of the
            // crescent.
            if (chipped || Index == 2 && (step == 0 || step == 33))
            { mesh.Face(ScarInk.Shadow, a, b, c); mesh.Face(ScarInk.Nick, j, l, k); }
        }

        // Gives three rim points at an angle: the inner foot, the raised crown and the outer foot.
        // For the crescent, settle scales width and height down to zero at the arc ends and
        // reaches full size 1/4.5 radian in; at 0.1 radian from an end it is 0.45. On chipped
        // segments the crown's variable height is scaled by 0.52.
        void Morsel(float angle, out Vector3 inner, out Vector3 crown, out Vector3 outer, bool chipped)
        {
            // The crescent tapers into the flank at both ends.
            float settle = Index == 2 ? Mathf.Clamp01(Mathf.Min(angle - start, start + sweep - angle) * 4.5F) : 1f;
            float width = (Index == 1 ? 0.116f : 0.09f) * (1f + 0.23f * Mathf.Sin(angle * 7f + Index)) * settle;
            float lift = (0.034f + 0.007f * Mathf.Sin(5f * angle) + 0.004f * Mathf.Cos(angle * 11f)) * settle * (chipped ? 0.52f : 1f);
            inner = Lip(angle, 1f - width, 0.008f);
            crown = Lip(angle, 1f + 0.016f * Mathf.Sin(angle * 9f), lift + 0.010f);
            outer = Lip(angle, 1f + width, 0.005f);
        }
    }

    /// <summary>
    /// Builds a crack as six tapering quads from a to b. The sideways wobble is multiplied by
    /// sin(uπ), so both ends stay exactly on a and b, and seed changes the wobble's shape. The
    /// width falls linearly to 8 percent of its starting value at b.
    /// </summary>
    private void Line(ScarFacets mesh, Vector2 a, Vector2 b, int seed, float width, ScarInk tint)
    {
        var across = new Vector2(b.y - a.y, a.x - b.x).normalized;
        Vector2 outer = a; float outerWidth = width;
        for (int i = 1; i <= 6; i++)
        {
            float u = i / 6f;
            var inner = Vector2.Lerp(a, b, u) + across * (Mathf.Sin(u * Mathf.PI) *
                (0.036f * Mathf.Sin(seed + u * 19f) + 0.018f * Mathf.Cos(seed * 2 + u * 30f)));
            float innerWidth = width * (1f - 0.92f * u);
            mesh.Quad(tint, Point(outer - across * outerWidth, 0.011f),
                Point(inner - across * innerWidth, 0.011f), Point(inner + across * innerWidth, 0.011f),
                Point(outer + across * outerWidth, 0.011f));
            // Each step reuses the previous inner edge as the next outer edge, so the quads join
            // without gaps.
            outer = inner; outerWidth = innerWidth;
        }
    }
    private Vector2 StrikePoint(int hit)
    {
        // The angle advances 2.4 radians per hit, offset per scar, so successive strikes spread
        // around the scar. Every third hit lands farther out, at radius 0.76 instead of 0.48.
        float angle = hit * 2.4f + 0.6f * Index;
        return new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * (hit % 3 == 0 ? 0.76f : 0.48f);
    }

    private void Marks(ScarFacets mesh, float hits)
    {
        // start and end set the base crack. The crescent also uses them to place its per-strike
        // cracks.
        var start = Index == 0 ? new Vector2(-0.08f, 0.12f) : new Vector2(-0.78f, Index == 1 ? -0.02f : 0.6f);
        var end = Index == 0 ? new Vector2(0.36f, -0.18f) : new Vector2(0.8f, Index == 1 ? 0.12f : -0.54f);
        // The base crack thickens and switches to the split ink once hits reaches 3.
        Line(mesh, start, end, 18 + Index, hits >= 3 ? 0.023f : 0.013f,
            hits >= 3 ? ScarInk.Split : ScarInk.Nick);
        // Rounding up also draws the strike in progress: at hits 2.5, rounds is 3.
        int rounds = Mathf.CeilToInt(hits);
        for (int i = 1; i <= rounds; i++)
        {
            // Each strike leaves nicks and a crack; every third strike cuts deeper.
            bool stun = i % 3 == 0;
            var strike = StrikePoint(i);
            for (int chip = 0; chip < 3; chip++)
            {
                var nick = strike + new Vector2(chip * 0.04f, Mathf.Sin(chip * 3 + i) * 0.045f);
                float reach = 0.018f + 0.006f * (chip % 2);
                mesh.Face(ScarInk.Nick, Point(nick + Vector2.left * reach, 0.012f),
                    Point(nick + Vector2.up * reach, 0.012f), Point(nick + Vector2.right * reach, 0.012f));
            }
            Vector2 from, to;
            if (Index == 0)
            { from = stun ? start : strike * 0.59f; to = strike * (stun ? 1.18f : 1.04f); }
            else if (Index == 1)
            {
                from = stun ? new Vector2(-0.60f + (i % 4) * 0.18f, -0.08f) : strike * 0.75f;
                to = from + new Vector2(stun ? 0.98f : 0.27f + 0.11f * (i % 2), strike.y * 0.43f + (i % 2 == 0 ? .13f : -.13f));
            }
            else
            {
                // Cracks are spread along the crescent rather than placed at a fixed radius.
                float at = (i + 0.5f) / 10;
                from = Vector2.Lerp(start, end, at);
                to = Vector2.ClampMagnitude(from + new Vector2(.19f, (i % 2 == 0 ? 1 : -1) * (stun ? .61f : .33f)), .94f);
            }
            // A partial strike grows its crack by the fractional part. At hits 2.5 the third crack
            // reaches half length and the earlier ones are full.
            to = Vector2.Lerp(from, to, Mathf.Clamp01(hits - i + 1));
            Line(mesh, from, to, i + Index * 29, stun ? 0.026f : 0.013f, stun ? ScarInk.Split : ScarInk.Nick);
            // The extra cracks from the base line appear only for completed third strikes on the
            // round scar, because i <= hits excludes a partial one.
            if (stun && Index == 0 && i <= hits)
            {
                var across = new Vector2(-strike.y, strike.x);
                Line(mesh, start, across * 0.95f, i + 42, 0.018f, ScarInk.Split);
                Line(mesh, Vector2.Lerp(start, across, 0.45f), across * 0.55f + strike * 0.25f, i + 19, 0.01f, ScarInk.Nick);
            }
            // From the third strike on, each crack gets a side branch that starts 57 percent of
            // the way along it.
            if (i >= 3)
            {
                var fork = Vector2.Lerp(from, to, 0.57f);
                var stem = to - from;
                Line(mesh, fork, fork + stem * 0.34f + new Vector2(-stem.y, stem.x) * 0.24f,
                    i + 5, 0.012f, ScarInk.Nick);
            }
        }
    }

    private GameObject Fragment(string name, Vector2 at, Vector3 shaft, float radius, Material material)
    {
        var mesh = Part(art, name, material, out GameObject part);
        // The fragment sits at its footprint point, sunk 0.012 below the surface.
        part.transform.localPosition = Point(at, -0.012f);
        var facets = new ScarFacets();
        var along = shaft.normalized;
        // along, across and around form a perpendicular frame around the shaft, used to lay out
        // the eight sectors.
        var across = Vector3.Cross(along, Vector3.forward).normalized;
        var around = Vector3.Cross(along, across);
        // Returns the point at a fraction length along the shaft, at radius r in the given sector.
        // Sectors are 45 degrees apart.
        Vector3 Edge(int sector, float length, float r)
        {
            float angle = sector * Mathf.PI / 4f;
            return length * shaft + (across * Mathf.Cos(angle) + around * Mathf.Sin(angle)) * r;
        }
        // Each sector adds three pieces: a wooden quad from 0.12 of the shaft to an uneven ring
        // near the tip, a tip triangle meeting at the shaft end, and a wider iron collar band from
        // the base out to 0.22.
        for (int sector = 0; sector < 8; sector++)
        {
            float a = 1f + 0.08f * Mathf.Sin(sector * Mathf.PI * 0.75f);
            float b = 1f + 0.08f * Mathf.Sin((sector + 1) * Mathf.PI * 0.75f);
            var ringA = Edge(sector, a, radius * 0.8f);
            var ringB = Edge(sector + 1, b, radius * 0.8f);
            facets.Quad(sector % 3 == 0 ? ScarInk.Grain : ScarInk.Splinter, Edge(sector, 0.12f, radius),
                Edge(sector + 1, 0.12f, radius), ringB, ringA);
            facets.Face(ScarInk.Splinter, shaft, ringA, ringB);
            facets.Quad(sector % 3 == 1 ? ScarInk.Rust : ScarInk.Iron, Edge(sector, 0, radius * 1.12f),
                Edge(sector + 1, 0, radius * 1.12f), Edge(sector + 1, 0.22f, radius * 1.12f),
                Edge(sector, 0.22f, radius * 1.12f));
        }
        facets.Apply(mesh); return part;
    }

    private void Impact(int hit, bool milestone)
    {
        // Restart the cluster only on real damage, from where the harpoon struck.
        if (!chips.isPlaying) chips.Play();
        // Chips start at the same StrikePoint that Marks uses for this hit, so the burst comes
        // from the newest mark.
        var at = Point(StrikePoint(hit), 0.038f);
        int count = milestone ? 12 : 5;
        for (int i = 0; i < count; i++)
        {
            // Steps of 2.4 radians fan the chips sideways, and i % 3 staggers their upward speed
            // and lifetime into three tiers.
            float angle = i * 2.4f + hit;
            var particle = new ParticleSystem.EmitParams
            {
                position = at,
                velocity = new Vector3(Mathf.Cos(angle) * 0.32f, 0.24f + 0.12f * (i % 3),
                    Mathf.Sin(angle) * 0.32f),
                startSize = milestone ? 0.056f : 0.035f,
                startLifetime = 0.19f + (i % 3) * 0.055f,
                rotation = i * 37f,
            };
            chips.Emit(particle, 1);
        }
    }

    private void OnDestroy()
    {
        // Releases every mesh made by Part plus the fleck. The material and texture stay with
        // MobyWoundPalette.
        foreach (var mesh in meshes) Destroy(mesh);
    }

    public float GetHoverOffset() { return 1f; }

    public string GetHoverName() { return Names[Index]; }

    public string GetHoverText()
    {
        int hits = Boarding.WoundHits(Index);
        // The checks run in order, so a spent scar reads Spent even during the roll. The per-round
        // seal shows only when neither of the earlier cases applies.
        string state = hits == Boarding.MaxWoundHits ? "Spent" :
            Boarding.Intermission ? "Sealed during the roll" :
            Boarding.ScarProgress(Index) >= Boarding.PerWound ? "Sealed until the next round" :
            "Open";
        return GetHoverName() + " — " + state + " (" + hits + " / " + Boarding.MaxWoundHits + ")";
    }
}

/// <summary>
/// Places a wound on the back's x–z plane as a rotated, stretched frame. OnBack turns wound uv into
/// back coordinates, and OnWound inverts that mapping.
/// </summary>
internal sealed class MobyWoundFootprint
{
    internal readonly int Index;
    internal readonly Vector3 Center;
    private readonly Vector2 across;
    private readonly Vector2 along;

    internal MobyWoundFootprint(int index)
    {
        Index = index;
        Center = MobyBoarding.Wounds[index] / 2.625f;
        float degrees = index == 1 ? 37f : index == 2 ? -18f : 9f;
        float yaw = degrees * Mathf.Deg2Rad;
        // across and along are perpendicular. The long scar gets a wider, shorter frame than the
        // other two.
        across = new Vector2(Mathf.Cos(yaw), Mathf.Sin(yaw)) * (index == 1 ? 0.68f : 0.47f);
        along = new Vector2(-Mathf.Sin(yaw), Mathf.Cos(yaw)) * (index == 1 ? 0.265f : 0.45f);
    }

    internal Vector2 OnBack(Vector2 uv)
    {
        return new Vector2(Center.x, Center.z) + across * uv.x + along * uv.y;
    }

    internal Vector2 OnWound(Vector3 point)
    {
        var relative = new Vector2(point.x - Center.x, point.z - Center.z);
        // Because the axes are perpendicular, projecting onto each and dividing by its squared
        // length undoes OnBack: Center plus across maps back to (1, 0). The point's y is ignored.
        return new Vector2(Vector2.Dot(relative, across) / across.sqrMagnitude,
            Vector2.Dot(relative, along) / along.sqrMagnitude);
    }
}
