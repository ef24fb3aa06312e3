/*
 * Builds and animates a procedural sperm whale out of Unity meshes. The constructor creates a body
 * made of rings of vertices, an articulated jaw with teeth, flukes, flippers, eyes, a blowhole
 * patch and hidden impact spray. For the white whale it also adds weathering and binds every part
 * to a MobySkeleton. Each frame, Animate blends attack, swim, turn, pitch and death inputs into
 * root, jaw and tail poses: white whales pose through the skeleton, while other whales re-deform
 * the body vertices along a WhaleSpine and rebuild the normals. ApplyPalette regenerates the skin
 * textures, PaintWound writes bruises into them, and Dispose destroys the meshes, materials and
 * textures this object registered.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
using Random = System.Random;

namespace BetterAngling;

/// <summary>The carved original-style whale body, lower jaw, articulated teeth and fluke visual.</summary>
internal sealed class SpermWhaleVisual : IDisposable
{
  /// <summary>
  /// Whale root; every part and pivot is parented under it, and Animate rewrites its local rotation
  /// and position each frame.
  /// </summary>
  internal readonly Transform Root;
  /// <summary>
  /// Jaw pivot at WhaleShape.JawHinge; Part compares parents against it to pick the Jaw skeleton
  /// region, so it must exist before any jaw part is added.
  /// </summary>
  internal readonly Transform Jaw;
  /// <summary>
  /// Fluke hinge pivot at z = -8; for non-white whales Animate moves it onto the bent spine at that
  /// z.
  /// </summary>
  internal readonly Transform Tail;
  /// <summary>
  /// Left (index 0) and right (index 1) flipper pivots, also used by Part to choose the flipper
  /// skeleton regions.
  /// </summary>
  readonly Transform[] _flippers = new Transform[2];
  /// <summary>
  /// Every mesh passed to Part, destroyed in Dispose.
  /// </summary>
  readonly List<Mesh> _meshes = new();
  /// <summary>
  /// Every material made by Surface, destroyed in Dispose.
  /// </summary>
  readonly List<Material> _materials = new();
  Texture2D hempTexture;
  /// <summary>
  /// Material for the hunt scars, created on the first scar ShowHuntScars adds and reused for the
  /// later ones.
  /// </summary>
  Material oldWound;
  readonly Mesh _body;
  /// <summary>
  /// Rest-pose body vertices and the buffer that Animate fills with the deformed pose for non-white
  /// whales; both are laid out as rings of 49 vertices.
  /// </summary>
  readonly Vector3[] _rest, _work;
  /// <summary>
  /// Reused normal list, so the seam averaging in Animate does not allocate a new list each frame.
  /// </summary>
  readonly List<Vector3> _normalWork = new();
  readonly WhaleSpine _spine = new();
  /// <summary>
  /// Count of body rings spanning z -9 to 9.65, not counting the six forehead rings that follow
  /// them in the vertex array.
  /// </summary>
  readonly int _bodyRows;
  /// <summary>
  /// Swim speed eased toward the requested speed, capped at 4.
  /// </summary>
  float _swimSpeed;
  readonly Vector3 _blowOrigin;
  readonly bool white;
  readonly bool distant;
  /// <summary>
  /// For the white whale only: each created part with the skeleton region derived from its parent,
  /// bound to the skeleton once construction finishes.
  /// </summary>
  readonly List<KeyValuePair<GameObject, MobySkeleton.Region>> _skinParts = new();
  /// <summary>
  /// Smoothed animation channels; only the white whale eases them, while other whales take their
  /// targets directly.
  /// </summary>
  float _swimBlend = 1f, _turnBlend, _tailBlend, _jawBlend, _ramBlend;
  float _boardingBlend;
  /// <summary>
  /// Boarding weight set from outside: its smoothed copy fades out the white whale's pitch and
  /// lift, and the raw value scales down the turn roll for every whale.
  /// </summary>
  internal float BoardingBalance;
  /// <summary>
  /// Duel struggle strength; for non-white whales it adds a rocking wobble, makes the root slerp
  /// instead of snap and raises the spine inputs, and death scales it toward zero.
  /// </summary>
  internal float DuelStruggle;
  readonly WhaleSpout _spout;
  internal MobySkeleton Skeleton { get; private set; }
  readonly Material _skin, _pale, _finSkin;
  Texture2D _texture, _jawTexture, _finTexture;
  readonly List<Transform> _impactSpray = new();
  /// <summary>
  /// Palette level set through SetLevel; SkinColor maps 1 and 2 to their own tones and any other
  /// value to the reddish-brown one.
  /// </summary>
  internal int ColorLevel = 1;
  internal Material Hemp { get; private set; }
  /// <summary>
  /// Adds the white whale's close-up weathering: one raised fold strip per MobySkin scar, all
  /// joined into one mesh, then 110 barnacle rims with sunken floors, then five embedded harpoons,
  /// each with a barb and a coiled hemp line. The constructor calls it before skeleton binding, so
  /// these parts get bound as well.
  /// </summary>
  void AddMobyWeathering()
  {
    // Raised, rounded callus folds along each healed scar.
    List<Mesh> scarMeshes = new();
    foreach (MobySkin.Scar scar in MobySkin.Scars)
    {
      List<Vector3> v = new();
      List<Vector2> w = new();
      List<int> t = new();
      // Each scar strip is a grid of 81 rows along its length by 9 columns across: 729 vertices
      // and 80×8 quads.
      const int runRows = 81, runCols = 9;
      for (int row = 0; row < runRows; row++)
      {
        // y runs from 0 to 1 along the scar, and x is the body z lerped from scar.Start to
        // scar.End. arch is 0 at both ends and 1 in the middle, so the fold tapers away at its
        // tips.
        float y = row / (float)(runRows - 1), x = Mathf.Lerp(scar.Start, scar.End, y);
        float arch = Mathf.Sin(y * Mathf.PI);
        for (int c = 0; c < runCols; c++)
        {
          // across spans -3.2 to 3.2; the strip is widest mid-scar through the .35 + .65·arch
          // factor on scar.Width.
          float across = (c / (float)(runCols - 1) * 2f - 1f) * 3.2f;
          float axial = scar.At(y) + across * scar.Width * (.35f + .65f * arch);
          // Gaussian ridge peaking where |across| = 1.6: there boss is 1 and the height reaches
          // .06·arch, while at across = 0 boss is about exp(-7.1), so two raised lips flank a
          // lower seam.
          float boss = Mathf.Exp(-Mathf.Pow((Mathf.Abs(across) - 1.6f) / .6f, 2f));
          float height = (.025f + .035f * boss) * arch;
          v.Add(WhaleShape.BodySurface(x, axial) + MobySkin.Normal(x, axial) * height);
          // Same UV mapping as the body (u from the angle, v = (z+9)/19.65·.8), so the folds
          // sample the matching area of the skin texture.
          w.Add(new Vector2(axial / (Mathf.PI * 2f), (x + 9f) / 19.65f * .8f));
          // After the first row and column, each new vertex closes a quad with its left, upper and
          // upper-left neighbours.
          if (row > 0 && c > 0)
          {
            int i = v.Count - 1;
            t.AddRange(new[] { i - runCols - 1, i - runCols, i - 1, i - 1, i - runCols, i });
          }
        }
      }
      scarMeshes.Add(Mesh(v, t, w));
    }
    Part("Healed scar skin folds", Join(scarMeshes), Root, _skin);

    // Sparse crusty colonies: mostly clean skin, scattered encrustations only, and barnacle
    // hollows left behind where the dried shells have fallen away.
    List<Vector3> bv = new(), hv = new();
    List<int> bt = new(), ht = new();
    List<Vector2> bu = new(), hu = new();
    // Fixed seed, so every whale gets the same colony layout.
    Random r = new(1841);
    for (int colony = 0; colony < 110; colony++)
    {
      // colony % 5 spreads the 110 colonies evenly over five zones: zones 0–2 sit around z 6.9,
      // zone 3 around z -1.6 and zone 4 around z -5.3. Each colony is jittered by up to ±1.7 in z
      // and ±.325 in surface angle.
      int zone = colony % 5;
      float z = (zone < 3 ? 6.9f : zone == 3 ? -1.6f : -5.3f) + ((float)r.NextDouble() - .5f) * 3.4f;
      float x = zone switch { 3 => 2.7f, 2 => 4.55f, 1 => 3.45f, 0 => -.35f, _ => .35f }
        + ((float)r.NextDouble() - .5f) * .65f;
      Vector3 p = WhaleShape.BodySurface(z, x), n = MobySkin.Normal(z, x);
      // inA and inB form a tangent basis at the surface point, used to lay out the rings around
      // it.
      Vector3 inA = Vector3.Cross(n, Vector3.forward).normalized, inB = Vector3.Cross(inA, n);
      float rim = .035f + (float)r.NextDouble() * .075f;
      float depth = rim * (.6f + (float)r.NextDouble() * .65f);
      int start = bv.Count;
      // Two 7-vertex rings: an outer rim lifted .005 off the skin, and an inner ring at 48% of
      // that radius raised by depth, forming a short collar.
      for (int ring = 0; ring < 2; ring++)
        for (int i = 0; i < 7; i++)
        {
          float angle = i * Mathf.PI * 2f / 7f;
          // The radius wobbles by up to ±10% per vertex, with a phase that depends on the colony,
          // so the rims are irregular heptagons.
          float radius = rim * (ring == 0 ? 1f : .48f) * (1f + .1f * Mathf.Sin(i * 7 + colony));
          bv.Add(p + n * (ring == 0 ? .005f : depth)
            + (inA * Mathf.Cos(angle) + inB * Mathf.Sin(angle)) * radius);
          bu.Add(Vector2.zero);
        }
      // Side wall between the outer and inner rings: 14 triangles per colony.
      for (int i = 0; i < 7; i++)
      {
        int next = (i + 1) % 7;
        bt.AddRange(new[] { start + i, start + 7 + i, start + next,
          start + next, start + 7 + i, start + 7 + next });
      }
      // The hollow is a fan from a floor point at 45% of the collar height out to the inner ring,
      // so each shell reads as a cup sunk inside its raised rim.
      int floor = hv.Count;
      hv.Add(p + n * (depth * .45f));
      hu.Add(Vector2.zero);
      for (int i = 0; i < 7; i++) { hv.Add(bv[start + 7 + i]); hu.Add(Vector2.zero); }
      for (int i = 0; i < 7; i++) ht.AddRange(new[] { floor, floor + 1 + ((i + 1) % 7), floor + 1 + i });
    }
    Material encrusted = Surface(new Color(.4f, .4f, .32f), .015f);
    Material hollow = Surface(new Color(.16f, .2f, .19f), .01f);
    Part("Sparse old barnacle colonies", Mesh(bv, bt, bu), Root, encrusted);
    Part("Weathered barnacle hollows", Mesh(hv, ht, hu), Root, hollow);

    // Old harpoon shafts sunk into the hide, in two rust-dark tones.
    Material rust = Surface(new Color(.2f, .16f, .11f), .025f);
    Material rustSeep = Surface(new Color(.28f, .2f, .12f), .015f);
    // Salt-worn hemp line with its own laid-rope texture.
    Hemp = Surface(Color.white, .11f);
    Hemp.name = "Salt-worn sailing hemp";
    hempTexture = MobyHempLine.LayTexture();
    Hemp.mainTexture = hempTexture;
    Hemp.mainTextureScale = Vector2.one;
    Hemp.mainTextureOffset = Vector2.zero;
    // Five harpoon sites, each given as a body z paired with a surface angle.
    float[] s = { -4.5f, -.4f, 3.6f, 6.4f, 7.9f }, lateral = { .5f, 2.8f, .7f, 2.5f, -.15f };
    for (int i = 0; i < 5; i++)
    {
      Vector3 f = WhaleShape.BodySurface(s[i], lateral[i]), normal = MobySkin.Normal(s[i], lateral[i]);
      // The shaft leans from the surface normal slightly toward +z.
      Vector3 dir = (normal + Vector3.forward * .25f).normalized;
      // Harpoon 2 is the long one at 1.35; the others grow from .55 by .08 per index (.55, .63,
      // .79 and .87 for i = 0, 1, 3 and 4).
      float reach = i == 2 ? 1.35f : .55f + i * .08f;
      // The shaft starts .13 below the skin, so its base is buried in the body.
      Vector3 sankTip = f - normal * .13f, tip = f + dir * reach;
      Part($"Splintered embedded harpoon {i}", Along(
          new[] { sankTip, tip },
          new[] { .041f, .025f }, 7),
        Root, i % 2 == 0 ? rustSeep : rust);
      // Barb: a flat four-point blade centred at 80% of the shaft's reach, extending .16 to each
      // side.
      Vector3 aft = f + dir * (reach * .8f);
      Vector3 across = Vector3.Cross(dir, Vector3.up).normalized * .16f;
      Part($"Rusted harpoon barb {i}", Blade(new[] { aft + dir * .34f, aft + across, aft - dir * .08f, aft - across }, .018f), Root, rust);
      // Old rope curls around the shaft in a seizing loop of a few turns, then a frayed tag
      // hangs down from it.
      Vector3[] coil = new Vector3[28];
      Vector3 seal = f + dir * (reach * .65f);
      Vector3 toward = across.normalized;
      Vector3 coilRight = Vector3.Cross(dir, toward);
      // Points 0 to 16 wind two full turns (4π) of radius .044 around the shaft at 65% of its
      // reach, advancing .06 along it.
      for (int c = 0; c <= 16; c++)
      {
        float u = c / 16f, angle = u * Mathf.PI * 4f;
        coil[c] = seal + (.044f * (toward * Mathf.Cos(angle) + coilRight * Mathf.Sin(angle)) + dir * (.06f * u));
      }
      // The remaining 11 points hang the frayed tag from the last coil point: it drops 1.3, curves
      // .42 back on a quadratic and bows slightly sideways.
      for (int tail = 17; tail < coil.Length; tail++)
      {
        float u = (tail - 16) / 11f;
        coil[tail] = coil[16] + Vector3.down * (1.3f * u) + Vector3.back * (.42f * u * u)
          + toward * (.1f * Mathf.Sin(u * Mathf.PI));
      }
      Part($"Seized old harpoon line {i}", new MobyHempLine(coil, .021f, false).Mesh, Root, Hemp);
    }
  }
  /// <summary>
  /// Number of hunt scars added so far; it only grows, and never past 6.
  /// </summary>
  internal int HuntScarCount { get; private set; }
  /// <summary>
  /// Adds hunt wounds until HuntScarCount reaches count clamped to 0..6; a lower count removes
  /// nothing. It does nothing without a skeleton, and only white whales have one.
  /// </summary>
  internal void ShowHuntScars(int count)
  {
    if (Skeleton == null) return;
    while (HuntScarCount < Mathf.Clamp(count, 0, 6))
    {
      int index = HuntScarCount++;
      // Each hunt adds one raised healed wound along the flank, stepping back toward the tail.
      if (oldWound == null)
        oldWound = Surface(new Color(.48f, .4f, .35f), .025f);
      // Scars step back 1.65 in z per index from -4.4 (index 5 starts at 3.85) and alternate
      // between two surface angles.
      float scarX = -4.4f + index * 1.65f, scarLateral = index % 2 == 0 ? .82f : 2.42f;
      List<Vector3> scarV = new(); List<Vector2> scarU = new(); List<int> scarT = new();
      // 17 sections of three strands each: the centre strand is raised .056 and the outer two
      // .025, giving a ridged cross-section whose half-width is largest mid-scar.
      for (int i = 0; i <= 16; i++)
      {
        float w = i / 16f, x = scarX + w * 2.1f;
        float axial = scarLateral + w * .28f + .026f * Mathf.Sin(w * 10f + index);
        float arch = .038f * Mathf.Sin(w * Mathf.PI) + .002f;
        for (int strand = -1; strand <= 1; strand++)
        {
          float z = axial + strand * arch;
          scarV.Add(WhaleShape.BodySurface(x, z) + MobySkin.Normal(x, z) * (strand == 0 ? .056f : .025f));
          scarU.Add(Vector2.zero);
        }
        if (i == 0) continue;
        for (int strand = 0; strand < 2; strand++)
        {
          // Two quads per section join this section's strand vertices (o..o+2) to the previous
          // section's (o-3..o-1).
          int o = i * 3 + strand;
          scarT.AddRange(new[] { o - 3, o - 2, o, o - 2, o + 1, o });
        }
      }
      Part($"Healed Pequod wound {index + 1}", Mesh(scarV, scarT, scarU), Root, oldWound);
      // Part appended this scar as the last skin part; the whale is white here, so Part did record
      // it. It is bound on its own because the construction-time binding has already run.
      KeyValuePair<GameObject, MobySkeleton.Region> scarPart = _skinParts[_skinParts.Count - 1];
      Skeleton.Bind(scarPart.Key, scarPart.Value);
    }
  }

  /// <summary>A capped tube following the path with a radius per path point.</summary>
  static Mesh Along(Vector3[] path, float[] radius, int sides)
  {
    // Builds a tube with sides vertices per path point, and fans from a centre vertex to close
    // both ends.
    List<Vector3> v = new(); List<Vector2> w = new(); List<int> t = new();
    for (int ring = 0; ring < path.Length; ring++)
    {
      // Direction runs from the previous point to the next, clamped at the ends, so each inner
      // ring faces the average of its two segments.
      Vector3 direction = path[Mathf.Min(path.Length - 1, ring + 1)] - path[Mathf.Max(0, ring - 1)];
      // Each ring is laid in the plane perpendicular to that direction.
      Quaternion frame = Quaternion.FromToRotation(Vector3.forward, direction.normalized);
      for (int side = 0; side < sides; side++)
      {
        float angle = side * Mathf.PI * 2f / sides;
        v.Add(path[ring] + frame * new Vector3(Mathf.Cos(angle) * radius[ring], Mathf.Sin(angle) * radius[ring], 0f));
        w.Add(new Vector2(side / (float)sides, ring / (float)(path.Length - 1)));
      }
      // The first ring has no previous ring to stitch to.
      if (ring == 0) continue;
      for (int side = 0; side < sides; side++)
      {
        int a = (ring - 1) * sides + side, b = (ring - 1) * sides + (side + 1) % sides;
        t.AddRange(new[] { a, b, a + sides, b, b + sides, a + sides });
      }
    }
    // End caps fan a centre vertex to the first and last rings, wound in opposite orders. For
    // example, two points and 7 sides give 14 ring vertices plus two centres.
    for (int end = 0; end < 2; end++)
    {
      int c = v.Count, ring = end == 0 ? 0 : path.Length - 1;
      v.Add(path[ring]); w.Add(Vector2.zero);
      for (int side = 0; side < sides; side++)
      {
        int a = ring * sides + side, b = ring * sides + (side + 1) % sides;
        t.AddRange(end == 0 ? new[] { c, b, a } : new[] { c, a, b });
      }
    }
    return Mesh(v, t, w);
  }

  /// <summary>Combines the weathering meshes into one mesh and destroys the sources.</summary>
  static Mesh Join(List<Mesh> sources)
  {
    // Identity transforms because the sources are already in Root space; merging into one submesh
    // lets a single renderer and material draw all the scars.
    CombineInstance[] parts = new CombineInstance[sources.Count];
    for (int i = 0; i < sources.Count; i++)
      parts[i] = new CombineInstance { mesh = sources[i], transform = Matrix4x4.identity };
    Mesh result = new() { name = "Moby original joined weathering" };
    result.CombineMeshes(parts, true, true);
    // The sources are destroyed because only the joined result is registered for Dispose.
    foreach (Mesh source in sources) UnityEngine.Object.Destroy(source);
    return result;
  }
  internal Material HideMaterial => _skin;

  /// <summary>Rest-pose body surface point at the given lateral x and axial z.</summary>
  internal Vector3 BackSurface(Vector2 xz)
  {
    // Maps axial z to a fractional ring index. With 65 rings, z = 0 gives 9/18.65·64 ≈ 30.9, so
    // row 30 is blended .88 toward row 31; the clamp keeps the next ring inside the body rings.
    float continuous = (xz.y + 9f) / 18.65f * (_bodyRows - 1);
    // row becomes the index of that ring's first vertex, at 49 vertices per ring.
    int row = Mathf.Clamp(Mathf.FloorToInt(continuous), 0, _bodyRows - 2) * 49;
    float blend = Mathf.Repeat(continuous, 1f);
    // Binary search over columns 0 to 24 (angles 0 to π) for the adjacent pair that brackets xz.x;
    // it assumes x decreases across that half of the blended ring and stops when b = a + 1.
    int a = 0, b = 24;
    while (b - a > 1)
    {
      int c = (a + b) / 2;
      if (Mathf.Lerp(_rest[row + c].x, _rest[row + 49 + c].x, blend) > xz.x) a = c; else b = c;
    }
    Vector3 front = Vector3.Lerp(_rest[row + a], _rest[row + 49 + a], blend);
    // middle pairs column b of the lower ring with column a of the upper ring, the quad's
    // diagonal; the test below picks which half of the quad to interpolate in.
    Vector3 middle = Vector3.Lerp(_rest[row + b], _rest[row + 49 + a], blend);
    Vector3 rear = Vector3.Lerp(_rest[row + b], _rest[row + 49 + b], blend);
    if (xz.x < middle.x) rear = middle; else front = middle;
    // The result is linear in x between the chosen ends and uses rest vertices, so it ignores the
    // current bend.
    return Vector3.Lerp(front, rear, Mathf.InverseLerp(front.x, rear.x, xz.x));
  }

  /// <summary>Paints a bruised wound of the footprint's shape onto the body skin texture.</summary>
  internal void PaintWound(MobyWoundFootprint shape, int hits)
  {
    // Edits a band from column size/8 to 3·size/8 (angles π/4 to 3π/4). The texture height is 5/4
    // of its width and the body UVs use v·.8, so pixel row = (z+9)/19.65·width, and the band
    // starts at the footprint's z minus .85.
    int size = _texture.width, columns = size / 8, width = size / 4;
    int row = Mathf.FloorToInt((shape.Center.z + 9f - .85f) / 19.65f * size);
    // About .0865·size + 1 rows, e.g. 45 rows for a 512-wide texture.
    int height = Mathf.CeilToInt(.34605598f / 4f * size) + 1;
    Color[] block = _texture.GetPixels(columns, row, width, height);
    Color bruise = new Color(.45f, .27f, .27f);
    for (int r = 0; r < height; r++)
      for (int c = 0; c < width; c++)
      {
        float angle = (c + columns) * 2f * Mathf.PI / size;
        float v = (r + row) / (float)size;
        // Re-evaluates the unbent body surface at each pixel's angle and z to test it against the
        // footprint.
        Vector3 continuousPoint = WhaleShape.BodySurface(v * 19.65f - 9f, angle);
        // Pixels whose footprint coordinates lie beyond radius √1.55 ≈ 1.245 are left unchanged.
        Vector2 p = shape.OnWound(continuousPoint); if (p.sqrMagnitude > 1.55f) continue;
        float harpoonNoise = Mathf.PerlinNoise(continuousPoint.x * 12f + 8f, continuousPoint.z * 12f);
        // core is 1 inside a radius of about .7 and fades to 0 by 1.24, with noise jittering that
        // edge by ±.035.
        float core = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.7f, 1.24f, p.magnitude + .07f * (harpoonNoise - .5f)));
        float frayNoise = Mathf.PerlinNoise(p.x * 1.5f + 17f + shape.Index, p.y * 1.9f + 32f);
        float asymmetry = shape.Index == 1 ? Mathf.Abs(p.y) : shape.Index == 2 ? Mathf.Abs(p.y + .68f * p.x) : (p - new Vector2(.42f, -.38f)).magnitude;
        // Strength rises with hits: hits/9 scales the noisy mix and each complete 3 hits adds
        // .025, so hits = 3 gives .333·mix + .025 and hits = 9 gives mix + .075.
        float bruiseAmount = hits / 9f * (.16f + .48f * frayNoise + .21f * harpoonNoise + .23f * Mathf.Exp(-asymmetry * asymmetry * 5f)) + .025f * (hits / 3);
        // The healthy tone is rebuilt from MobySkin.Body instead of read back, so repainting with
        // more hits replaces the earlier bruise inside the footprint instead of stacking on it.
        Color healthy = Color.Lerp(MobySkin.Body(angle, v), new Color(.83f, .72f, .63f), .23f * core);
        block[c + r * width] = Color.Lerp(healthy, bruise, core * bruiseAmount);
      }
    _texture.SetPixels(columns, row, width, height, block);
    // Apply uploads the edited texture to the GPU.
    _texture.Apply();
  }

  /// <summary>Creates a distant white whale swimming under the given course transform.</summary>
  internal static SpermWhaleVisual CreateSighting(Transform course)
  {
    // The sighting is a white, distant whale scaled 1.9: it gets the coarsest 33-ring body and
    // skips weathering, but still gets a skeleton.
    Transform root = new GameObject("Swimming whale").transform;
    root.SetParent(course, false);
    root.localScale = Vector3.one * 1.9f;
    return new SpermWhaleVisual(root, white: true, distant: true);
  }

  /// <summary>
  /// Construction order matters: Jaw, Tail and the flipper pivots are created before their parts so
  /// Part tags regions correctly, weathering is added before skeleton binding, and the final
  /// Animate call poses the whale once before its first frame.
  /// </summary>
  internal SpermWhaleVisual(Transform root, bool white = false, bool distant = false)
  {
    Root = root;
    this.white = white;
    this.distant = distant;
    // Distant whales get the coarsest body mesh, the white whale the densest.
    _bodyRows = distant ? 33 : white ? 129 : 65;
    _skin = Surface(Color.white, white ? .025f : .13f);
    _pale = Surface(white ? new Color(.79f, .78f, .69f) : new Color(.36f, .35f, .31f), .05f);
    // Non-white whales reuse the body material for their fins; only the white whale gets its own
    // fin material and texture.
    _finSkin = white ? Surface(Color.white, .025f) : _skin;
    Material blackMouth = Surface(new Color(.035f, .035f, .031f), .08f);
    Material ivory = Surface(new Color(.64f, .58f, .43f), .12f);
    Material eye = Surface(new Color(.045f, .065f, .065f), .35f);

    _body = Body(_bodyRows, white);
    _rest = _body.vertices;
    // _rest keeps the rest pose for BackSurface and deformation; _work is the buffer rewritten
    // each frame.
    _work = (Vector3[])_rest.Clone();
    Part("Massive wrinkled head and body", _body, Root, _skin);

    Jaw = Pivot("Articulated narrow lower jaw", WhaleShape.JawHinge);
    Part("Joined forward mandible", JawStem(false), Jaw, _pale);
    for (int side = -1; side <= 1; side += 2)
    {
      Vector3[] path = new Vector3[14];
      float[] rad = new float[14];
      for (int i = 0; i < path.Length; i++)
      {
        // Each rear branch runs from z -.15 to 3.3, narrowing from 1.15 to .17 off centre with a
        // .1 outward bow, and thinning from radius .25 to .18.
        float t = i / 13f, z = Mathf.Lerp(-.15f, 3.3f, t);
        path[i] = new Vector3(side * (Mathf.Lerp(1.15f, .17f, t) + .1f * Mathf.Sin(t * Mathf.PI)),
          WhaleShape.JawCenterY(z) - .04f * Mathf.Sin(t * Mathf.PI), z);
        rad[i] = Mathf.Lerp(.25f, .18f, t);
      }
      Part(side < 0 ? "Left rear jaw branch" : "Right rear jaw branch", MarineVisual.Tube(path, rad, 16, .64f), Jaw, _pale);
    }
    Vector3[] floor = new Vector3[19];
    float[] floorR = new float[19];
    for (int i = 0; i < floor.Length; i++)
    {
      // Mouth floor: 19 rings from z -.1 to 3.3, sagging up to .13 at mid-length, with the radius
      // tapering from 1.1 to .24 plus a mid bulge.
      float t = i / 18f, z = Mathf.Lerp(-.1f, 3.3f, t);
      floor[i] = new Vector3(0f, -.04f - .09f * Mathf.Sin(t * Mathf.PI), z);
      floorR[i] = Mathf.Lerp(1.1f, .24f, t) + .09f * Mathf.Sin(t * Mathf.PI);
    }
    Part("Flexible triangular mouth floor", MarineVisual.Tube(floor, floorR, 20, .16f), Jaw, _pale);
    Part("Inner forward gum", JawStem(true), Jaw, _pale);
    Part("Two rows of lower teeth", Teeth(), Jaw, ivory);
    Part("Recessed Y-shaped upper palate", MouthRoof(), Root, blackMouth);

    Tail = Pivot("Vertical fluke hinge", new Vector3(0, 0, -8));
    // Others clone WhaleShape.Flukes because Blade may reverse the edge array in place.
    Part("Broad notched flukes", white ? MobyFlukes.Build() : Blade((Vector3[])WhaleShape.Flukes.Clone(), .17f), Tail, _finSkin);

    for (int side = 0; side < 2; side++)
    {
      float s = side == 0 ? -1 : 1;
      // The pivot sits at z 1.3, the same spine position Animate uses to place the flippers.
      Transform flipper = Pivot(side == 0 ? "Left paddle flipper" : "Right paddle flipper",
        new Vector3(s * 2.02f, -1.15f, 1.3f));
      _flippers[side] = flipper;
      Part("Small rounded paddle", FinUV(Blade(new[]
      {
        new Vector3(0, 0, .8f), new Vector3(s * .9f, -.25f, .65f), new Vector3(s * 2.25f, -.7f, -.85f),
        new Vector3(s * 2.3f, -.72f, -1.45f), new Vector3(s * 1.75f, -.55f, -1.7f), new Vector3(0, 0, -.45f)
      }, .1f)), flipper, _finSkin);
      // A small raised eye fold with a small dark eye set in it.
      Vector3 eyePoint = WhaleShape.BodySurface(3.5f, side == 0 ? Mathf.PI + .3f : -.3f);
      Ellipsoid("Fleshy eye fold", Root, eyePoint, new Vector3(.19f, .32f, .52f), _skin);
      // The eye is pushed .09 outward toward its own side.
      Ellipsoid("Small dark eye", Root, eyePoint + Vector3.right * s * .09f, new Vector3(.12f, .16f, .2f), eye);
    }

    _blowOrigin = WhaleShape.Blowhole;
    Part("Left offset blowhole", BlowholePatch(), Root, blackMouth);
    // Found by name, so the blowhole patch must stay the only Root child with that name; its
    // shadow casting is turned off.
    Root.Find("Left offset blowhole").GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
    Material spray = Surface(new Color(.54f, .68f, .7f), .03f);
    _spout = new WhaleSpout(Root, distant);
    // Contact-only debris, hidden until an impact is animated.
    for (int i = 0; i < 12; i++)
    {
      // Each spray piece starts at the origin, hidden; AnimateImpact places and shows it. Its
      // holder is named "Contact spray", so Part leaves its mesh out of the skin parts.
      Transform ray = Ellipsoid("Contact spray", Root, Vector3.zero, Vector3.one * .2f, spray);
      ray.gameObject.SetActive(false);
      _impactSpray.Add(ray);
    }
    if (white && !distant) AddMobyWeathering();

    ApplyPalette();
    if (white)
    {
      Skeleton = new MobySkeleton(Root);
      // Bind every skin part to its skeleton region.
      foreach (KeyValuePair<GameObject, MobySkeleton.Region> skin in _skinParts)
        Skeleton.Bind(skin.Key, skin.Value);
    }
    // Initial pose with the ram attack at age -10, zero speed and no death, so the body vertices
    // and pivots are set before the first rendered frame.
    Animate(0f, .016f, WhaleAttack.Ram, -10, 0f, 0f, 0f, 0, 0, -10);
  }

  internal void SetLevel(int level)
  {
    // Level is normalised through SquidEcology.Level; textures are rebuilt only when the level
    // actually changes, because ApplyPalette regenerates them completely.
    level = SquidEcology.Level(level);
    if (level != ColorLevel) { ColorLevel = level; ApplyPalette(); }
  }

  internal Color SkinColor
  {
    get
    {
      // The white whale ignores ColorLevel.
      if (white) return new Color(.64f, .62f, .55f);
      if (ColorLevel == 1) return new Color(.23f, .25f, .26f);
      if (ColorLevel == 2) return new Color(.19f, .34f, .46f);
      return new Color(.47f, .25f, .15f);
    }
  }

  /// <summary>Regenerates the body, fin and mouth textures for the current skin colour.</summary>
  void ApplyPalette()
  {
    // The previous texture is destroyed before rebuilding, so repeated palette changes do not
    // accumulate textures.
    if (_texture != null) UnityEngine.Object.Destroy(_texture);
    int width = distant ? 128 : white ? 512 : 256;
    // Rows below width hold the body band (v from 0 to 1 covers z -9 to 10.65); rows above hold
    // the white whale's face sheet or the other whales' mouth sheet.
    int height = width * 5 / 4;
    _texture = new Texture2D(width, height, TextureFormat.RGBA32, true)
    { name = white ? "Moby aged ivory, slate mottling and healed scars" : "Original mottled whale skin and folds", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Bilinear };
    // Repeat horizontally for the wrap-around angle, clamp vertically so the top and bottom edges
    // do not wrap into each other.
    _texture.wrapModeV = TextureWrapMode.Clamp;
    Color[] pixels = new Color[width * height];
    Color darkSkin = SkinColor;
    for (int y = 0; y < height; y++)
      for (int x = 0; x < width; x++)
      {
        // White skin: body rows first, then the forehead face sheet above them.
        if (white) pixels[y * width + x] = y < width
          ? MobySkin.Body(x / (float)width * Mathf.PI * 2, y / (float)width)
          : MobySkin.Face(x / (float)width, (y - width) / (float)(height - width));
        else
      {
        if (y >= width)
        {
          // A separate lower mouth sheet: pale below the corners, dark in the raised slit.
          float fold = Mathf.PerlinNoise(x * .035f + 71f, (y - width) * .13f + 37f);
          float broken = Mathf.PerlinNoise(x * .19f + 17f, (y - width) * .54f + 91f);
          Color mouth = darkSkin * (.82f + fold * .24f + broken * .05f); mouth.a = 1f;
          pixels[y * width + x] = mouth;
          continue;
        }
        // Mottling everywhere with darker pigment veins, not one smooth dark body.
        float a = x / (float)width * Mathf.PI * 2, v = y / (float)width;
        float cx = Mathf.Cos(a), cz = Mathf.Sin(a);
        float mottling = Mathf.PerlinNoise(cx * 3f + 11f + v * 7f, cz * 3f + 17f + v * 2f);
        float veins = Mathf.PerlinNoise(cx * 21f + v * 31f + 51f, cz * 21f + v * 9f + 61f);
        // ventral rises from 0 at v .55 to 1 at v .78.
        float ventral = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.55f, .78f, v));
        float ventralMottle = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(a * 23f + v * 9f + mottling * 5f)), 12f) * (1f - ventral * .72f);
        float tone = .73f + mottling * .42f + veins * .1f - ventralMottle * .18f;
        Color c = darkSkin * tone;
        // -cz peaks where sin(a) = -1, and the ninth power limits the pale dorsal patches to a
        // narrow stripe there.
        float dorsal = Mathf.Pow(Mathf.Max(0f, -cz), 9f) * ventral * Mathf.Clamp01((mottling + veins * .4f - .42f) * 2.3f);
        c = Color.Lerp(c, new Color(.52f, .52f, .47f), dorsal * .65f);
        // The lower jaw meets the mouth opening from roughly x=3.25 to its flexible tip, then
        // the opening closes toward the fluke fillet.
        float jawT = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(2.6f, 3.3f, v * 19.65f - 9f))
          * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(9.25f, 9.7f, v * 19.65f - 9f)));
        // Pixels whose |cx| lies within slit of the mouth line's |cos| at this z, on the side
        // where cz < 0, fade to the pale jaw colour.
        float mouthAngle = Mathf.Abs(Mathf.Cos(WhaleShape.MouthAngle(v * 19.65f - 9f, 1f)));
        float slit = .06f + mottling * .085f;
        float jawMouth = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(1f - Mathf.Abs(Mathf.Abs(cx) - mouthAngle) / slit))
          * jawT * Mathf.Clamp01(-cz * 3f);
        c = Color.Lerp(c, new Color(.9f, .9f, .83f), jawMouth * (.75f + veins * .25f));
        // Rare small coral/algae spots.
        float alga = Mathf.Clamp01((veins - .72f) * 8f) * Mathf.Clamp01((mottling - .48f) * 3f);
        c = Color.Lerp(c, darkSkin * 1.7f, alga * .35f);
        c.a = 1f;
        pixels[y * width + x] = c;
      }
      }
    _texture.SetPixels(pixels);
    _texture.Apply();
    // The HasProperty guard skips the texture when the shader has no _MainTex.
    if (_skin.HasProperty("_MainTex")) _skin.SetTexture("_MainTex", _texture);
    if (white)
    {
      if (_finTexture != null) UnityEngine.Object.Destroy(_finTexture);
      _finTexture = new Texture2D(256, 256, TextureFormat.RGBA32, true)
      { name = "Moby planar fluke skin", filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Clamp };
      Color[] fluke = new Color[256 * 256];
      // The fin texture samples MobySkin.Fin over 0..1 in both axes, the same range FinUV's planar
      // coordinates cover.
      for (int y = 0; y < 256; y++) for (int x = 0; x < 256; x++) fluke[y * 256 + x] = MobySkin.Fin(x / 255f, y / 255f);
      _finTexture.SetPixels(fluke); _finTexture.Apply();
      _finSkin.SetTexture("_MainTex", _finTexture);
    }

    // Worn ivory gum inside the mouth.
    if (_jawTexture != null) UnityEngine.Object.Destroy(_jawTexture);
    _jawTexture = new Texture2D(64, 128, TextureFormat.RGBA32, true)
    { name = "Original worn ivory mouth lining", filterMode = FilterMode.Bilinear };
    Color[] gum = new Color[64 * 128];
    for (int y = 0; y < 128; y++) for (int x = 0; x < 64; x++)
      {
        float a = x / 64f * Mathf.PI * 2f;
        float texture = Mathf.PerlinNoise(x * .14f + 31, y * .17f + 7);
        Color c = darkSkin * (.85f + texture * .25f);
        // Keep the interior mouth dark above the jaw stem; only the upper rim meets teeth.
        float rim = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(.1f, .65f, Mathf.Sin(a)));
        c = Color.Lerp(c, new Color(.77f, .77f, .69f), rim * (.65f + texture * .35f));
        c.a = 1; gum[y * 64 + x] = c;
      }
    _jawTexture.SetPixels(gum); _jawTexture.Apply();
    // _pale's colour is reset to white so the jaw texture shows unmodulated, overriding the tint
    // Surface gave it.
    if (_pale.HasProperty("_Color")) _pale.SetColor("_Color", Color.white);
    if (_pale.HasProperty("_MainTex")) _pale.SetTexture("_MainTex", _jawTexture);
  }
  /// <summary>
  /// Each whale material starts as a clone of the native rope material; its maps and keywords are
  /// stripped, its gloss and colour are set, and it is registered in _materials so Dispose destroys
  /// it.
  /// </summary>
  Material Surface(Color color, float gloss)
  {
    // Start from a clone of Valheim's native Rope material so its shader setup is kept.
    Material m = RigVisual.CloneNativeMaterial(null, RigMaterialKind.Rope);
    m.name = "BA original sperm whale";
    // Strip every PBR map/keyword inherited from Rope.
    foreach (string map in new[] { "_MetallicGlossMap", "_SpecGlossMap", "_BumpMap" })
      if (m.HasProperty(map)) m.SetTexture(map, null);
    foreach (string keyword in new[] { "_NORMALMAP", "_METALLICGLOSSMAP", "_SPECGLOSSMAP", "_EMISSION" })
      m.DisableKeyword(keyword);
    // Hard low-gloss skin: raked light may reveal the giant mesh's facets and creases, but must
    // not skate smooth black highlights over the carcass.
    foreach (string glossProperty in new[] { "_Glossiness", "_Smoothness", "_GlossMapScale" })
      if (m.HasProperty(glossProperty)) m.SetFloat(glossProperty, gloss);
    if (m.HasProperty("_Metallic")) m.SetFloat("_Metallic", 0);
    if (m.HasProperty("_SpecColor")) m.SetColor("_SpecColor", new Color(.1f, .1f, .1f));
    if (m.HasProperty("_Color")) m.SetColor("_Color", color);
    // The white texture makes the colour alone decide the look until a palette texture replaces
    // it.
    if (m.HasProperty("_MainTex")) m.SetTexture("_MainTex", Texture2D.whiteTexture);
    _materials.Add(m);
    return m;
  }
  Transform Pivot(string name, Vector3 position)
  {
    // Empty child of Root at the given local position, used as a hinge for the parts parented to
    // it.
    Transform t = new GameObject(name).transform;
    t.SetParent(Root, false); t.localPosition = position; return t;
  }

  /// <summary>Planar UVs for the white whale's fin texture; other whales keep the blade UVs.</summary>
  Mesh FinUV(Mesh mesh)
  {
    // Only the white whale gets planar UVs; they map x from -6..6 and z from -5..2 to 0..1.
    if (!white) return mesh;
    Vector3[] v = mesh.vertices; Vector2[] uv = new Vector2[v.Length];
    for (int i = 0; i < uv.Length; i++) uv[i] = new Vector2((v[i].x + 6) / 12, (v[i].z + 5) / 7);
    mesh.uv = uv; return mesh;
  }
  void Part(string name, Mesh mesh, Transform parent, Material material)
  {
    // Registering the mesh here makes Dispose its owner.
    _meshes.Add(mesh);
    GameObject g = new(name, typeof(MeshFilter), typeof(MeshRenderer));
    g.transform.SetParent(parent, false);
    g.GetComponent<MeshFilter>().sharedMesh = mesh;
    g.GetComponent<MeshRenderer>().sharedMaterial = material;
    // Parents named "Contact spray" are skipped so the spray pieces stay unbound; any parent other
    // than the jaw, tail or flippers maps to Body, including ellipsoid holders such as the eyes.
    if (white && parent.name != "Contact spray")
    {
      MobySkeleton.Region region = parent == Jaw ? MobySkeleton.Region.Jaw
        : parent == Tail ? MobySkeleton.Region.Flukes
        : parent == _flippers[0] ? MobySkeleton.Region.LeftFlipper
        : parent == _flippers[1] ? MobySkeleton.Region.RightFlipper : MobySkeleton.Region.Body;
      _skinParts.Add(new KeyValuePair<GameObject, MobySkeleton.Region>(g, region));
    }
  }
  Transform Ellipsoid(string name, Transform parent, Vector3 pos, Vector3 scale, Material material)
  {
    // The shape has unit diameter and the holder carries scale, so scale gives the full extents.
    GameObject g = new(name); g.transform.SetParent(parent, false);
    g.transform.localPosition = pos; g.transform.localScale = scale;
    Vector3[] path = new Vector3[9]; float[] rad = new float[9];
    for (int i = 0; i < path.Length; i++)
    {
      // Closed ellipsoid: a tube along the axis whose radius follows a half circle.
      float a = i * Mathf.PI / 8f; path[i] = new Vector3(0, 0, -.5f * Mathf.Cos(a)); rad[i] = Mathf.Max(.001f, .5f * Mathf.Sin(a));
    }
    Part("Surface", MarineVisual.Tube(path, rad, 12, 1), g.transform, material);
    return g.transform;
  }

  static Mesh Body(int rows, bool moby)
  {
    // Lays down rows rings of 49 vertices from z -9 to 9.65, where column 48 repeats column 0's
    // angle for the UV seam, then six forehead rings. For example, rows = 65 gives 3185 + 294 =
    // 3479 ring vertices in 71 rings.
    List<Vector3> v = new(); List<Vector2> uv = new(); List<int> t = new();
    for (int row = 0; row < rows; row++)
      for (int c = 0; c <= 48; c++)
      {
        float z = Mathf.Lerp(-9f, 9.65f, row / (float)(rows - 1)), angle = c * Mathf.PI * 2f / 48f;
        // The white whale takes rings behind z -7.55 from MobyFlukes.Stock instead of the plain
        // body shape.
        v.Add(moby && z < -7.55f ? MobyFlukes.Stock(z, angle) : WhaleShape.BodySurface(z, angle));
        uv.Add(new Vector2(c / 48f, (z + 9f) / 19.65f * .8f));
      }
    foreach (float heightT in new[] { .92f, .84f, .72f, .54f, .34f, .16f })
      for (int c = 0; c <= 48; c++)
      {
        Vector3 p = WhaleShape.Forehead(heightT, c * Mathf.PI * 2f / 48f); v.Add(p);
        uv.Add(new Vector2(.5f + p.x / 3.2f, .9f + (p.y - .12f) / 4.7f * .2f));
      }
    // rings counts body and forehead rings together, so the loop below also stitches the last body
    // ring to the first forehead ring.
    int bodyVertices = v.Count, rings = bodyVertices / 49;
    for (int row = 0; row < rings - 1; row++)
      for (int c = 0; c < 48; c++)
      {
        int a = row * 49 + c, b = a + 1;
        t.AddRange(new[] { a, b, a + 49, b, b + 49, a + 49 });
      }
    int rear = v.Count;
    // Only non-white bodies get a rear cap vertex at z -9; the white whale's tail end stays open.
    if (!moby) { v.Add(new Vector3(0, 0, -9)); uv.Add(new Vector2(.5f, 0)); }
    // The crown vertex closes the topmost forehead ring.
    int crown = v.Count; v.Add(WhaleShape.Forehead(0f, 0f)); uv.Add(new Vector2(.5f, .9f));
    for (int c = 0; c < 48; c++)
    {
      int last = (rings - 1) * 49 + c;
      if (!moby) t.AddRange(new[] { rear, c + 1, c });
      t.AddRange(new[] { crown, last, last + 1 });
    }
    Mesh body = Mesh(v, t, uv);
    if (moby)
    {
      Vector3[] normals = body.normals;
      // Replaces the normals of the first ring, at the tail end, with MobyFlukes.JoinNormal.
      for (int i = 0; i <= 48; i++) normals[i] = MobyFlukes.JoinNormal(i * Mathf.PI * 2 / 48);
      body.normals = normals;
    }
    return body;
  }
  static Mesh Blade(Vector3[] edge, float thickness)
  {
    List<Vector3> v = new(); List<Vector2> uv = new(); List<int> t = new();
    // Builds a flat plate from an outline in x-z: top and bottom fans from the centroid at
    // ±thickness, a rim at ±.18·thickness, and a side wall between the two rims.
    Vector3 c = Vector3.zero; foreach (Vector3 p in edge) c += p; c /= edge.Length;
    // Force CCW horizontal orientation, otherwise closed blades become internal.
    float twice = 0; for (int i = 0; i < edge.Length; i++) { Vector3 a = edge[i], b = edge[(i + 1) % edge.Length]; twice += a.x * b.z - b.x * a.z; }
    if (twice > 0) Array.Reverse(edge);
    for (int s = 0; s < 2; s++)
    {
      int first = v.Count; float sign = s == 0 ? 1 : -1;
      v.Add(c + Vector3.up * (thickness * sign)); uv.Add(new Vector2(.5f, .5f));
      foreach (Vector3 p in edge) { v.Add(p + Vector3.up * (thickness * .18f * sign)); uv.Add(new Vector2(p.x * .07f + .5f, p.z * .12f + .5f)); }
      for (int i = 0; i < edge.Length; i++)
      {
        int a = first + 1 + i, b = first + 1 + (i + 1) % edge.Length;
        t.AddRange(s == 0 ? new[] { first, a, b } : new[] { first, b, a });
      }
    }
    for (int i = 0; i < edge.Length; i++)
    {
      // Top rim vertices are 1..n and bottom rim vertices n+2..2n+1, so a's bottom counterpart is
      // a + n + 1.
      int a = 1 + i, b = 1 + (i + 1) % edge.Length, c2 = a + edge.Length + 1, d = b + edge.Length + 1;
      t.AddRange(new[] { a, c2, b, b, c2, d });
    }
    return Mesh(v, t, uv);
  }
  static Mesh JawStem(bool gum)
  {
    Vector3[] path = new Vector3[19];
    float[] rad = new float[path.Length];
    for (int i = 0; i < path.Length; i++)
    {
      // Nineteen rings from z 3.1 to 7; the gum variant sits .14 higher at 87% of the jaw
      // half-width.
      float t = i / (float)(path.Length - 1), z = Mathf.Lerp(3.1f, 7f, t);
      path[i] = new Vector3(0, WhaleShape.JawCenterY(z) + (gum ? .14f : 0f), z);
      rad[i] = WhaleShape.JawHalfWidth(z) * (gum ? .87f : 1f);
    }
    return MarineVisual.Tube(path, rad, 20, gum ? .12f : .5f);
  }
  static Mesh MouthRoof()
  {
    List<Vector3> v = new(); List<Vector2> uv = new(); List<int> t = new();
    const int lengthRings = 33, widthRings = 13;
    for (int row = 0; row < lengthRings; row++)
      for (int c = 0; c < widthRings; c++)
      {
        float z = WhaleShape.JawHinge.z + Mathf.Lerp(-.15f, 7f,
          row / (float)(lengthRings - 1));
        // side runs from -1 to 1 and is scaled by .92 before it is turned into a mouth angle.
        float side = c / (float)(widthRings - 1) * 2f - 1f;
        Vector3 p = WhaleShape.BodySurface(z, WhaleShape.MouthAngle(z, side * .92f));
        // Lowering the palate .035 keeps it from lying in the same plane as the body surface.
        p.y -= .035f; // A real recessed palate, not a second coplanar flap on the body.
        v.Add(p); uv.Add(new Vector2(c / (widthRings - 1f), row / (float)(lengthRings - 1)));
        if (row < lengthRings - 1 && c < widthRings - 1)
        {
          int i = row * widthRings + c; t.AddRange(new[] { i, i + 1, i + widthRings, i + 1, i + widthRings + 1, i + widthRings });
        }
      }
    return Mesh(v, t, uv);
  }
  static Mesh Teeth()
  {
    List<Vector3> v = new(); List<int> t = new(); List<Vector2> uv = new();
    for (int side = 0; side < 2; side++)
      for (int i = 0; i < 22; i++)
      {
        // Two rows of 22 teeth from z 3.25 to 6.7, placed at 72% of the jaw half-width and .15
        // above the jaw centre.
        float s = i / 21f, z = 3.25f + s * 3.45f, x = (side == 0 ? -1 : 1) * WhaleShape.JawHalfWidth(z) * .72f, y = WhaleShape.JawCenterY(z) + .15f;
        int first = v.Count;
        for (int k = 0; k < 7; k++) { float a = k * Mathf.PI * 2 / 7; v.Add(new Vector3(x + Mathf.Cos(a) * .058f, y, z + Mathf.Sin(a) * .058f)); uv.Add(Vector2.zero); }
        // Each tooth is a cone from a 7-vertex base of radius .058 to an apex .2 high, rising to
        // .32 mid-row; the base is left open. That gives 44 teeth × 8 = 352 vertices.
        v.Add(new Vector3(x, y + .2f + Mathf.Sin(s * Mathf.PI) * .12f, z + .025f)); uv.Add(Vector2.one);
        for (int k = 0; k < 7; k++) t.AddRange(new[] { first + k, first + 7, first + (k + 1) % 7 });
      }
    return Mesh(v, t, uv);
  }

  static Mesh Mesh(List<Vector3> v, List<int> t, List<Vector2> uv)
  {
    Mesh m = new() { name = "BA original sperm-whale mesh" };
    // Normals and bounds are recalculated after the triangles are set, so lighting and culling
    // match the new geometry.
    m.SetVertices(v); m.SetTriangles(t, 0); m.SetUVs(0, uv); m.RecalculateNormals(); m.RecalculateBounds(); return m;
  }
  static Mesh BlowholePatch()
  {
    // A small dark disk around the offset blowhole.
    List<Vector3> v = new() { WhaleShape.Blowhole }; List<Vector2> uv = new() { new Vector2(.5f, .5f) }; List<int> t = new();
    for (int i = 0; i < 32; i++)
    {
      float a = i * Mathf.PI / 16;
      // 32 points around z 9.1 ± .19 and angle 1.94 ± .11, lifted .008 off the skin.
      v.Add(WhaleShape.BodySurface(9.1f + Mathf.Sin(a) * .19f, 1.94f + Mathf.Cos(a) * .11f) + Vector3.up * .008f);
      uv.Add(Vector2.zero);
    }
    for (int i = 0; i < 32; i++) t.AddRange(new[] { 0, 1 + i, 1 + (i + 1) % 32 });
    return Mesh(v, t, uv);
  }

  /// <summary>
  /// The white whale maps points through the skeleton's body region; other whales bend them along
  /// their spine.
  /// </summary>
  internal Vector3 SkinPoint(Vector3 p) => white
    ? Skeleton.Point(p, MobySkeleton.Region.Body) : _spine.Bend(p);
  void SpineAt(float z, out Vector3 center, out Quaternion frame)
  {
    if (white) { center = Skeleton.Point(new Vector3(0, 0, z), MobySkeleton.Region.Body); frame = Skeleton.Frame(z); }
    else _spine.At(z, out center, out frame);
  }
  /// <summary>
  /// Only the white whale moves the blowhole with its skin; other whales report its rest position.
  /// </summary>
  internal Vector3 BlowholeWorld => Root.TransformPoint(white ? SkinPoint(_blowOrigin) : _blowOrigin);

  internal void Animate(float time, float dt, WhaleAttack attack, double age, float speed, float turn,
    float pitch, float hurtAge, float deathAge, float blowAge = -10f)
  {
    // Death progress comes from deathAge over 3.5 s, passed through WhaleMotion.Smooth.
    float death = WhaleMotion.Smooth(deathAge / 3.5);
    // The flinch is a half-sine over the first .5 s after a hurt.
    float flinch = hurtAge >= 0f && hurtAge < .5f ? Mathf.Sin(hurtAge / .5f * Mathf.PI) : 0f;

    // Frame-rate independent smoothing factor.
    float blend = 1f - Mathf.Exp(-Mathf.Max(.001f, dt) * 4f);
    if (white)
    {
      _turnBlend = Mathf.Lerp(_turnBlend, Mathf.Clamp(turn, -1f, 1f), blend);
      turn = _turnBlend;
      _boardingBlend = Mathf.Lerp(_boardingBlend, BoardingBalance, blend);
    }
    // Pitch is faded by the boarding blend for the white whale. Roll comes from turn, up to 15°
    // for the white whale or 8° for others, scaled by 1 - BoardingBalance, plus up to 68° as the
    // whale dies.
    Quaternion rootRotation = Quaternion.Euler((pitch + WhaleMotion.BodyPitch(attack, age) + flinch * 3)
      * (white ? 1f - _boardingBlend : 1f)
      , 0, -Mathf.Clamp(turn, -1f, 1f) * (white ? 15 : 8) * (1f - BoardingBalance) + death * 68f);
    if (!white && DuelStruggle > 0f)
      rootRotation *= Quaternion.Euler(Mathf.Sin(time * 2.1f) * DuelStruggle * 4f, 0f,
        Mathf.Sin(time * 2.65f) * DuelStruggle * 9f);
    // Non-white whales snap to the target rotation unless they are struggling.
    Root.localRotation = white || DuelStruggle > 0f
      ? Quaternion.Slerp(Root.localRotation, rootRotation, blend) : rootRotation;
    float rootY = WhaleMotion.BodyLift(attack, age) * (white ? 1f - _boardingBlend : 1f) - death * .8f;
    Vector3 rootPosition = new(0, rootY, 0);
    Root.localPosition = white ? Vector3.Lerp(Root.localPosition, rootPosition, blend) : rootPosition;
    float targetJaw = WhaleMotion.JawAngle(attack, age) * (1f - death) + death * 18f;
    _jawBlend = white ? Mathf.Lerp(_jawBlend, targetJaw, blend * 1.5f) : targetJaw;
    Jaw.localRotation = Quaternion.Euler(_jawBlend, 0, 0);
    _swimSpeed = Mathf.Lerp(_swimSpeed, Mathf.Min(4f, speed), 1f - Mathf.Exp(-Mathf.Max(.001f, dt) * 3f));
    float swimTarget = WhaleMotion.SwimWeight(attack, age) * (1f - death);
    _swimBlend = white ? Mathf.Lerp(_swimBlend, swimTarget, blend) : swimTarget;
    float swim = _swimBlend;
    // Combat keys only apply while their attack is running.
    float ramTarget = attack == WhaleAttack.Ram ? WhaleMotion.RamDrive(age) : 0f;
    _ramBlend = white ? Mathf.Lerp(_ramBlend, ramTarget, blend) : ramTarget;
    float ram = _ramBlend;
    float struggle = DuelStruggle * (1f - death);
    // The tail lash counts only while its attack age lies within WhaleMotion.Duration.
    bool lashing = attack == WhaleAttack.Tail && age >= 0 && age < WhaleMotion.Duration(attack);
    float tailTarget = lashing ? WhaleMotion.TailAngle(attack, age, 0, 0) * (1f - death) : 0f;
    _tailBlend = white ? Mathf.Lerp(_tailBlend, tailTarget, blend * 1.5f) : tailTarget;
    float tailLash = _tailBlend;
    if (white)
    {
      Skeleton.Pose(time, dt, _swimSpeed, swim, ram, turn, _boardingBlend, _jawBlend, tailLash, death);
      // The skeleton's jaw and fluke-root bones are copied onto the pivots so the parts parented
      // there follow them.
      var jaw = Skeleton.Bones[Skeleton.Jaw]; Jaw.localPosition = jaw.Position; Jaw.localRotation = jaw.Rotation;
      var tail = Skeleton.Bones[Skeleton.FlukeRoot]; Tail.localPosition = tail.Position; Tail.localRotation = tail.Rotation;
    }
    else
    {
      // The spine takes the larger of the normal inputs and the struggle-driven ones, so a duel
      // animates even without swimming.
      _spine.Pose(time, Mathf.Max(_swimSpeed, Mathf.Max(ram * 3.5f, struggle * 4f)),
        Mathf.Max(swim, struggle), Mathf.Max(ram, struggle * .85f), 0f);
      SpineAt(-8f, out Vector3 tailCenter, out Quaternion tailFrame);
      Tail.localPosition = tailCenter;
      Quaternion flukeBend = Quaternion.Euler(WhaleMotion.FlukeFeather(time, _swimSpeed) * swim + tailLash, 0f, 0f);
      Vector3 TailSkin(Vector3 rest, Vector3 bent)
      {
        // The peduncle weight is driven from z -6 (input 0) to z -8 (input 1), blending the bent
        // body into the fluke's rigid transform behind it.
        float peduncle = WhaleMotion.Smooth((-rest.z - 6f) / 2f);
        // The rest offset is taken from the hinge at z -8 and rotated by the spine frame and the
        // fluke bend.
        Vector3 fluke = tailCenter + tailFrame * flukeBend * new Vector3(rest.x, rest.y, rest.z + 8f);
        return Vector3.Lerp(bent, fluke, peduncle);
      }
      Tail.localRotation = tailFrame * flukeBend;
      for (int row = 0; row < _bodyRows; row++)
      {
        // Each ring uses the spine centre and frame at its own rest z, rotating its x-y offsets.
        SpineAt(_rest[row * 49].z, out Vector3 center, out Quaternion frame);
        for (int c = 0; c < 49; c++)
        {
          int i = row * 49 + c; Vector3 p = _rest[i];
          _work[i] = TailSkin(p, center + frame * new Vector3(p.x, p.y, 0f));
        }
      }
      // Forehead cap rings follow the bent spine as whole points.
      for (int i = _bodyRows * 49; i < _work.Length; i++) _work[i] = TailSkin(_rest[i], SkinPoint(_rest[i]));
      _body.vertices = _work; _body.RecalculateNormals(); _body.RecalculateBounds();
      _body.GetNormals(_normalWork);
      // (_work.Length - 2)/49 counts every ring, since non-white bodies carry exactly two extra
      // vertices; averaging columns 0 and 48 hides the seam in the lighting.
      for (int c = 0; c < (_work.Length - 2) / 49; c++)
      {
        int a = c * 49, b = a + 48;
        Vector3 average = (_normalWork[a] + _normalWork[b]).normalized;
        _normalWork[a] = _normalWork[b] = average;
      }
      _body.SetNormals(_normalWork);
      // The flippers ride the spine at z 1.3 and roll with a slow sway, the turn and death.
      SpineAt(1.3f, out Vector3 sideCenter, out Quaternion sideFrame);
      for (int side = 0; side < 2; side++)
      {
        _flippers[side].localPosition = sideCenter + sideFrame * new Vector3((side == 0 ? -1 : 1) * 2.02f, -1.15f, 0f);
        _flippers[side].localRotation = sideFrame * Quaternion.Euler(0, 0, (side == 0 ? 1 : -1)
          * (Mathf.Sin(time * .8f) * 5f + turn * 9f + death * 20f));
      }
    }

    // Distant whales skip the spout unless a blow is running.
    if (!distant || blowAge >= 0f) AnimateBreath(blowAge, death == 0f);
  }

  /// <summary>Drives the spout; it only blows while alive and with the blowhole above water.</summary>
  internal void AnimateBreath(float blowAge, bool alive = true)
  {
    WaterVolume volume = null;
    Vector3 blow = BlowholeWorld;
    // Without a ZNet instance the blowhole counts as above water.
    bool above = alive && (ZNet.instance == null || WhaleMotion.BreathAboveWater(blow.y,
      Floating.GetWaterLevel(blow, ref volume)));
    SpineAt(_blowOrigin.z, out Vector3 center, out Quaternion frame);
    // Only the white whale passes a skinned blowhole point and frame to the spout.
    _spout.Animate(blowAge, above, white ? SkinPoint(_blowOrigin) : null,
      white ? frame : null);
  }

  public void Dispose()
  {
    // The spout is disposed first, then every registered mesh and material, then the generated
    // textures.
    _spout.Dispose();
    foreach (Mesh mesh in _meshes) UnityEngine.Object.Destroy(mesh);
    foreach (Material material in _materials) UnityEngine.Object.Destroy(material);
    if (_texture != null) UnityEngine.Object.Destroy(_texture);
    if (_jawTexture != null) UnityEngine.Object.Destroy(_jawTexture);
    if (_finTexture != null) UnityEngine.Object.Destroy(_finTexture);
    if (hempTexture != null) UnityEngine.Object.Destroy(hempTexture);
  }
  /// <summary>Brief splash spraying out from the contact point.</summary>
  internal void AnimateImpact(double age, Vector3 point)
  {
    // The twelve spray pieces share one age; each one's index sets its direction, reach and lift.
    for (int i = 0; i < _impactSpray.Count; i++)
    {
      // The spray shows for 0.75s after contact and is hidden otherwise.
      bool active = age >= 0 && age < .75;
      Transform r = _impactSpray[i]; r.gameObject.SetActive(active);
      if (!active) continue;
      // Yaw steps by the golden angle, about 137.5°, spreading the pieces evenly around the
      // contact point; reach is 1.4, 1.9 or 2.4 units per second.
      float a = (float)age; float yaw = i * 2.39996f, reach = 1.4f + (i % 3) * .5f;
      // World-space ballistic path: upward speed 3.5 to 5.15 minus 5·a², so for i = 0 at a = .5
      // the height is 1.75 - 1.25 = .5.
      r.position = point + new Vector3(Mathf.Sin(yaw) * reach * a,
        (3.5f + (i % 4) * .55f) * a - 5f * a * a,
        Mathf.Cos(yaw) * reach * a);
      // Scale shrinks from .28; at a = .75 it is about .033, and it never reaches zero while
      // shown.
      r.localScale = Vector3.one * (.28f * (1f - a / .85f));
    }
  }
}
