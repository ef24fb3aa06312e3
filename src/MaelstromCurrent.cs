/*
 * Turns a point into a visible whirlpool that sinks nearby water surfaces and draws spiralling
 * foam streaks and a dark disc as child meshes. Initialize must run first, since LateUpdate does
 * nothing until the foam mesh exists. All instances share a static list of currents and a
 * dictionary of replacement water tiles. The first instance updated in a frame rescans tiles every
 * .35 s and reshapes them every .065 s; each instance then rebuilds its own foam and disc every
 * .045 s. Displacement is the single height function used by tiles, foam and disc, so all three
 * agree.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace BetterAngling;

// A local whirlpool: it depresses the nearby sea surface and draws spiralling foam streaks
// and a dark translucent disc over its throat.
sealed class MaelstromCurrent : MonoBehaviour
{
	/// <summary>
	/// Every live current; tiles consult all of them, so overlapping maelstroms combine.
	/// </summary>
	static readonly List<MaelstromCurrent> currents = new();
	/// <summary>
	/// Replacement tiles keyed by water surface filter, so a surface near two currents is reshaped
	/// only once.
	/// </summary>
	static readonly Dictionary<MeshFilter, WaterTile> tiles = new();
	/// <summary>
	/// Scratch list, because the dictionary cannot be modified while it is being enumerated.
	/// </summary>
	static readonly List<MeshFilter> expired = new();
	/// <summary>
	/// Timers shared by all instances; Initialize zeroes nextScan to force a scan on the next
	/// frame.
	/// </summary>
	static float nextScan, nextShape;
	static int lastFrame = -1;

	/// <summary>
	/// strength stays within 0..1 through SetStrength; at 0, Displacement returns 0 and every alpha
	/// is zero.
	/// </summary>
	float radius, strength, nextFoam;
	const int Streams = 34, Steps = 17, Rings = 13, Sectors = 52;
	/// <summary>
	/// Index 0 is the disc centre; ring r (1..Rings), sector s sits at 1 + (r−1)·Sectors + s.
	/// </summary>
	readonly Vector3[] eyeVertices = new Vector3[1 + Rings * Sectors]; readonly Color[] eyeColors = new Color[1 + Rings * Sectors];
	/// <summary>
	/// Water volume caches, one per disc sector and one per streak end, passed by ref to each water
	/// level query.
	/// </summary>
	readonly WaterVolume[] eyeSamples = new WaterVolume[Sectors], samples = new WaterVolume[2 * Streams];
	Mesh foam, eye;
	Material eyeMaterial, material;
	Texture2D froth;
	Vector3[] vertices;
	Color[] colors;
	/// <summary>
	/// Effective radius runs from 45% of radius at strength 0 to 100% at strength 1; radius 20 at
	/// strength .5 gives 20·.725 = 14.5.
	/// </summary>
	float Width => radius * Mathf.Lerp(0.45f, 1f, strength);

	internal void Initialize(float size)
	{
		radius = size; currents.Add(this); nextScan = 0;
		var go = new GameObject("Shear lines and breaking crests", typeof(MeshFilter), typeof(MeshRenderer));
		go.transform.SetParent(transform, false);
		var renderer = go.GetComponent<MeshRenderer>(); renderer.shadowCastingMode = ShadowCastingMode.Off; renderer.receiveShadows = false;
		material = new(Shader.Find("Sprites/Default"));
		// Repeat wrapping lets u values above 1 tile the noise along a streak.
		froth = new(64, 16, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Repeat, name = "Shredded salt foam" };
		var pixels = new Color32[64 * 16];
		for (int v = 0; v < 16; ++v)
		{
			for (int u = 0; u < 64; ++u)
			{
				float across = (v + .5f) / 16f, noise = Mathf.PerlinNoise(u * .14f + 8, v * .26f) * .7f + Mathf.PerlinNoise(u * .42f, v * .46f + 5) * .3f;
				float thickness = Mathf.SmoothStep(0, 1, Mathf.InverseLerp(.31f, .66f, noise));
				// The alpha's sine across the 16 rows makes the streak edges nearly clear: the
				// first row gets sin(.031·PI) ≈ .098.
				pixels[v * 64 + u] = new Color(1f, 1f, 1f, thickness * Mathf.Sin(across * Mathf.PI));
			}
		}
		froth.SetPixels32(pixels); froth.Apply(false, true);
		material.mainTexture = froth; renderer.sharedMaterial = material;
		// Each streak step has two vertices, one on each side of the ribbon.
		vertices = new Vector3[2 * Streams * Steps];
		colors = new Color[vertices.Length];
		int[] triangles = new int[6 * Streams * (Steps - 1)];
		int triangle = 0;
		for (int stream = 0; stream < Streams; ++stream)
		{
			for (int step = 0; step < Steps - 1; ++step)
			{
				// packet is a step's first vertex; two triangles join its pair to the next step's
				// pair. Because step stops at Steps−2, no strip bridges into the next stream.
				int packet = (stream * Steps + step) * 2;
				triangles[triangle++] = packet;
				triangles[triangle++] = packet + 2;
				triangles[triangle++] = packet + 1;
				triangles[triangle++] = packet + 1;
				triangles[triangle++] = packet + 2;
				triangles[triangle++] = packet + 3;
			}
		}
		foam = new() { name = "Inward breaking crests" };
		foam.MarkDynamic();
		foam.vertices = vertices; foam.triangles = triangles;
		var uvs = new Vector2[vertices.Length];
		for (int stream = 0; stream < Streams; ++stream)
		{
			for (int step = 0; step < Steps; ++step)
			{
				int vertex = 2 * (stream * Steps + step);
				// Along a streak, u covers 1.75 texture repeats, offset by .719 per stream so
				// neighbouring streaks show different froth.
				float texture = stream * .719f + step / 16f * 1.75f;
				uvs[vertex] = new(texture, 0); uvs[vertex + 1] = new(texture, 1);
			}
		}
		foam.uv = uvs; go.GetComponent<MeshFilter>().sharedMesh = foam;

		// A dark translucent disc covers the water inside the vortex.
		var eyeGo = new GameObject("Dark water folding into the throat", typeof(MeshFilter), typeof(MeshRenderer));
		eyeGo.transform.SetParent(transform, false);
		// A render queue one lower draws the disc before the foam, so the foam lies over it.
		eyeMaterial = new(Shader.Find("Sprites/Default")) { renderQueue = material.renderQueue - 1 };
		eyeGo.GetComponent<MeshRenderer>().sharedMaterial = eyeMaterial;
		eyeGo.GetComponent<MeshRenderer>().shadowCastingMode = ShadowCastingMode.Off;
		eye = new() { name = "Shaded inner current" };
		eye.MarkDynamic(); eye.vertices = eyeVertices;
		var eyeTriangles = new List<int>();
		for (int sector = 0; sector < Sectors; ++sector)
		{
			// Each sector gets a fan triangle from the centre to ring 1 and then quads between
			// successive rings; next wraps the last sector back to 0.
			int next = (sector + 1) % Sectors; eyeTriangles.Add(0); eyeTriangles.Add(1 + sector); eyeTriangles.Add(1 + next);
			for (int ring = 1; ring < Rings; ++ring)
			{
				int inner = 1 + (ring - 1) * Sectors;
				eyeTriangles.Add(inner + sector); eyeTriangles.Add(inner + Sectors + sector); eyeTriangles.Add(inner + next);
				eyeTriangles.Add(inner + next); eyeTriangles.Add(inner + Sectors + sector); eyeTriangles.Add(inner + Sectors + next);
			}
		}
		eye.SetTriangles(eyeTriangles, 0); eyeGo.GetComponent<MeshFilter>().sharedMesh = eye;
	}

	internal void SetStrength(float value) => strength = Mathf.Clamp01(value);

	float Displacement(Vector3 point, float time)
	{
		var center = transform.position; float dx = point.x - center.x, dz = point.z - center.z, width = Width;
		// r is distance as a fraction of Width; points at or beyond the rim, or any point at zero
		// strength, are left flat.
		float r = Mathf.Sqrt(dx * dx + dz * dz) / width; if (r >= 1 || strength <= 0) return 0;
		// A smooth bowl with a deeper throat, plus a three-armed spiral ripple
		// whose sign flips on opposite sides of the centre.
		float angle = Mathf.Atan2(dx, dz), bowl = 1 - Mathf.SmoothStep(0, 1, r);
		float throat = Mathf.Exp(-r * r * 15), wave = Mathf.Sin(3 * angle + r * 11 + time * .85f) * Mathf.Sin(Mathf.PI * r) * bowl;
		// The wave term never exceeds .049·bowl, so the result is never positive. At the centre,
		// bowl and throat are 1 and the wave is 0; with width 14.5 and strength .5 that is
		// .5·14.5·−.39 ≈ −2.83.
		return strength * width * (-.19f * bowl - .20f * throat + .049f * wave);
	}

	static bool Near(Bounds bounds, MaelstromCurrent c)
	{
		var position = c.transform.position; var nearest = bounds.ClosestPoint(position);
		// The current must lie within 12 units vertically of the bounds, and its horizontal
		// distance to the nearest point of the bounds must be under radius, not Width.
		return position.y >= bounds.min.y - 12 && position.y <= bounds.max.y + 12
			&& new Vector2(position.x - nearest.x, position.z - nearest.z).sqrMagnitude < c.radius * c.radius;
	}

	static void Scan()
	{
		// The first pass adds tiles for enabled, active water surfaces near any current; the
		// second restores and drops tiles near no current.
		foreach (var volume in WaterVolume.Instances)
		{
			var surface = volume != null ? volume.m_waterSurface : null;
			if (surface == null || !surface.enabled || !surface.gameObject.activeInHierarchy) continue;
			bool relevant = false;
			foreach (var c in currents) { if (Near(surface.bounds, c)) { relevant = true; break; } }
			if (!relevant) continue;
			var filter = surface.GetComponent<MeshFilter>();
			// Grid height comes from the volume's y position plus its surface offset.
			if (filter != null && filter.sharedMesh != null && !tiles.ContainsKey(filter)) tiles.Add(filter, new(filter, surface.bounds, volume.transform.position.y + volume.m_surfaceOffset));
		}
		expired.Clear();
		foreach (var tile in tiles)
		{
			bool relevant = false;
			// A destroyed filter counts as irrelevant, so its entry is dropped.
			if (tile.Key != null) foreach (var c in currents) { if (Near(tile.Value.Bounds, c)) { relevant = true; break; } }
			if (!relevant) { tile.Value.Restore(); expired.Add(tile.Key); }
		}
		foreach (var key in expired) tiles.Remove(key);
	}

	// A localized replacement mesh avoids rewriting Valheim's shared surface mesh: the oceans of all
	// other biomes and unrelated maelstroms retain their original geometry and bounds.
	sealed class WaterTile
	{
		readonly MeshFilter filter;
		readonly Mesh original, shaped;
		/// <summary>
		/// rest holds local positions, world holds their world positions computed once, and points
		/// is the reshaped buffer.
		/// </summary>
		readonly Vector3[] rest, world, points;
		readonly Vector3 up;
		internal readonly Bounds Bounds;

		internal WaterTile(MeshFilter filter, Bounds bounds, float waterLevel)
		{
			this.filter = filter; Bounds = bounds; original = filter.sharedMesh;
			// World up expressed in the filter's local space, including its scale.
			up = filter.transform.InverseTransformVector(Vector3.up);
			// Only copy an unusually dense original chunk; ordinary and large seas get a local replacement grid.
			if (original.isReadable && original.vertexCount >= 500 && bounds.size.x < 180 && bounds.size.z < 180)
			{
				shaped = Instantiate(original); shaped.name = "Local maelstrom sea surface"; shaped.MarkDynamic();
				rest = original.vertices;
				world = new Vector3[rest.Length]; points = new Vector3[rest.Length];
				for (int i = 0; i < rest.Length; ++i) world[i] = filter.transform.TransformPoint(rest[i]);
				filter.sharedMesh = shaped;
			}
			else
			{
				var origin = new Vector3(bounds.min.x, waterLevel, bounds.min.z);
				float width = bounds.size.x, depth = bounds.size.z;
				var tileOrigin = Vector2.zero; var uAxis = Vector2.right; var vAxis = Vector2.up;
				if (original.isReadable)
				{
					var originalVertices = original.vertices; var originalUV = original.uv;
					if (originalUV.Length == originalVertices.Length && originalUV.Length > 0)
					{
						// Finds the original vertices nearest the min corner, the +x corner and
						// the +z corner, and borrows their UVs so the grid maps UV linearly
						// between them. Without readable, matching UVs, UV runs 0..1 across the
						// bounds.
						float a = float.MaxValue, b = float.MaxValue, c = float.MaxValue;
						for (int i = 0; i < originalUV.Length; ++i)
						{
							var point = filter.transform.TransformPoint(originalVertices[i]) - origin;
							float da = point.x * point.x + point.z * point.z;
							float db = (point.x - width) * (point.x - width) + point.z * point.z;
							float dc = point.x * point.x + (point.z - depth) * (point.z - depth);
							if (da < a) { a = da; tileOrigin = originalUV[i]; }
							if (db < b) { b = db; uAxis = originalUV[i]; }
							if (dc < c) { c = dc; vAxis = originalUV[i]; }
						}
						uAxis -= tileOrigin; vAxis -= tileOrigin;
					}
				}
				List<float> xs = Axis(origin.x, width, true), zs = Axis(origin.z, depth, false);
				int count = xs.Count * zs.Count; world = new Vector3[count]; rest = new Vector3[count]; points = new Vector3[count];
				var textures = new Vector2[count]; var normals = new Vector3[count]; var triangles = new int[6 * (xs.Count - 1) * (zs.Count - 1)]; int t = 0;
				for (int z = 0; z < zs.Count; ++z) for (int x = 0; x < xs.Count; ++x)
					{
						int i = z * xs.Count + x; world[i] = new Vector3(xs[x], origin.y, zs[z]); rest[i] = filter.transform.InverseTransformPoint(world[i]);
						normals[i] = filter.transform.InverseTransformDirection(Vector3.up);
						textures[i] = tileOrigin + uAxis * ((xs[x] - origin.x) / width) + vAxis * ((zs[z] - origin.z) / depth);
						if (x == xs.Count - 1 || z == zs.Count - 1) continue;
						triangles[t++] = i; triangles[t++] = i + xs.Count; triangles[t++] = i + 1; triangles[t++] = i + 1; triangles[t++] = i + xs.Count; triangles[t++] = i + xs.Count + 1;
					}
				// More than 65535 vertices requires 32-bit indices.
				shaped = new() { name = "Local maelstrom sea surface" }; if (count > 65535) shaped.indexFormat = IndexFormat.UInt32;
				shaped.MarkDynamic(); shaped.vertices = rest; shaped.uv = textures; shaped.normals = normals; shaped.triangles = triangles;
				filter.sharedMesh = shaped;
			}
			// Enlarge the bounds along the up axis so displaced vertices are not culled.
			var local = shaped.bounds;
			// The bounds grow by 75 along the local up axis.
			local.Expand(new Vector3(Mathf.Abs(up.x), Mathf.Abs(up.y), Mathf.Abs(up.z)) * 75);
			shaped.bounds = local;
		}

		static List<float> Axis(float start, float span, bool x)
		{
			// Spacing is 12 for spans over 180 and 2 otherwise, refined within radius+14 of any
			// current to radius/18, clamped to 1.1..3. For example, radius 36 gives 2 and radius
			// 72 gives 3. The last value is clipped exactly to end.
			var values = new List<float> { start }; float end = start + span;
			for (float next = start; next < end;)
			{
				float step = span > 180 ? 12 : 2;
				foreach (var c in currents)
				{
					float centre = x ? c.transform.position.x : c.transform.position.z;
					if (Mathf.Abs(next - centre) < c.radius + 14) step = Mathf.Min(step, Mathf.Clamp(c.radius / 18, 1.1f, 3));
				}
				next = Mathf.Min(end, next + step); values.Add(next);
			}
			return values;
		}

		internal void Update(float time)
		{
			// Skips work when the filter is gone or now holds a different mesh.
			if (filter == null || filter.sharedMesh != shaped) return;
			for (int i = 0; i < rest.Length; ++i)
			{
				float offset = 0;
				// Only currents within 12 units vertically apply; taking the minimum keeps the
				// deepest depression where currents overlap.
				foreach (var c in currents) if (Mathf.Abs(world[i].y - c.transform.position.y) < 12) offset = Mathf.Min(offset, c.Displacement(world[i], time));
				points[i] = rest[i] + up * offset;
			}
			shaped.vertices = points; shaped.RecalculateNormals();
		}

		internal void Restore()
		{
			// The original mesh is put back only if the tile still owns the filter; the
			// replacement mesh is destroyed, so the tile must not be updated afterwards.
			if (filter != null && filter.sharedMesh == shaped) filter.sharedMesh = original;
			Destroy(shaped);
		}
	}

	void LateUpdate()
	{
		if (foam == null) return;
		float time = Time.time;
		// Shared work runs once per frame however many currents exist.
		if (lastFrame != Time.frameCount)
		{
			lastFrame = Time.frameCount;
			if (time >= nextScan) { Scan(); nextScan = time + 0.35f; }
			if (time >= nextShape)
			{
				foreach (var tile in tiles.Values) tile.Update(time);
				nextShape = time + 0.065f;
			}
		}
		if (time < nextFoam) return;
		nextFoam = time + .045f;
		var center = transform.position;
		float size = Width;
		for (int stream = 0; stream < Streams; ++stream)
		{
			// Golden-ratio multiples spread f evenly over 0..1, and phase loops at a per-stream
			// rate. from moves the streak inward from .96 to .14 of Width, and fade reaches 1 once
			// phase is .125 from either end of its cycle.
			float f = Mathf.Repeat(stream * 0.618034f, 1), phase = Mathf.Repeat(0.113f * time * (.85f + .25f * f) + f, 1);
			float from = .96f - .82f * phase, fade = Mathf.SmoothStep(0, 1, Mathf.Min(phase, 1 - phase) * 8);
			bool lit = stream % 3 == 0;
			var tint = lit ? new Color(0.53f, 0.60f, 0.60f) : stream % 3 == 1 ? new Color(0.20f, 0.28f, 0.29f) : new Color(0.09f, 0.16f, 0.17f);
			float sweep = .05f + .15f * f;
			// The golden angle spaces the streaks, and −.33·time turns the whole spiral.
			float angle0 = stream * 2.39996f + .3f * Mathf.Sin(stream * 18.3f) - .33f * time;
			// A logarithmic spiral winds the streaks ever tighter toward the throat.
			Vector3 Radial(float r) { float a = angle0 + 2.1f * Mathf.Log(Mathf.Max(.08f, r)) + .1f * Mathf.Sin(8 * r + stream) + .014f * Mathf.Sin(43 * r + stream * 4 + time * .55f); return new(Mathf.Sin(a), 0, Mathf.Cos(a)); }
			float WaveAt(float radiusFraction, int end)
			{
				// The query falls back to the centre height when there is no volume or the level
				// is more than 12 away.
				float level = Floating.GetWaterLevel(center + Radial(radiusFraction) * (radiusFraction * size), ref samples[2 * stream + end]);
				return samples[2 * stream + end] != null && Mathf.Abs(level - center.y) < 12 ? level : center.y;
			}
			// Only the two ends query water; the steps in between interpolate.
			float start = WaveAt(from + sweep, 0), finish = WaveAt(from, 1);
			for (int step = 0; step < Steps; ++step)
			{
				// r runs from from+sweep at step 0 to from at step 16.
				float along = step / 16f, r = from + (1 - along) * sweep;
				var direction = Radial(r);
				var point = center + direction * (r * size);
				float level = Mathf.Lerp(start, finish, along);
				point.y = level + Displacement(point, time) + 0.07f;
				var local = transform.InverseTransformPoint(point);
				float envelope = Mathf.Sin(along * Mathf.PI);
				// Lit streaks are narrower and taper to 25% width at the ends; at size 14.5, a lit
				// streak's middle half-width is .145.
				float half = size * (lit ? .010f : .017f) * (.25f + .75f * envelope);
				int v = 2 * (stream * Steps + step);
				// The width offset runs radially, across the spiral arm.
				vertices[v] = local - direction * half;
				vertices[v + 1] = local + direction * half;
				tint.a = fade * envelope * strength * (lit ? .74f : .65f);
				colors[v] = colors[v + 1] = tint;
			}
		}
		foam.vertices = vertices; foam.colors = colors; foam.RecalculateBounds();
		ShadeThroat(center, size, time);
	}

	void ShadeThroat(Vector3 center, float size, float time)
	{
		// The water level at the centre serves as the datum for the disc.
		float datum = Floating.GetWaterLevel(center, ref eyeSamples[0]);
		// Without a volume, or with a level more than 12 away, the transform height is used.
		if (eyeSamples[0] == null || Mathf.Abs(datum - center.y) > 12) datum = center.y;
		eyeVertices[0] = Vector3.up * (datum - center.y + Displacement(center, time) + .1f);
		eyeColors[0] = new(0.05f, 0.09f, 0.10f, 0.83f * strength);
		for (int sector = 0; sector < Sectors; ++sector)
		{
			float angle = sector * 2 * Mathf.PI / Sectors;
			var direction = new Vector3(Mathf.Sin(angle), 0, Mathf.Cos(angle));
			float level = Floating.GetWaterLevel(center + direction * size, ref eyeSamples[sector]);
			// A sector without usable water reuses the centre datum, so its rings stay flat.
			if (eyeSamples[sector] == null || Mathf.Abs(level - center.y) > 12) level = datum;
			for (int ring = 1; ring <= Rings; ++ring)
			{
				float fraction = ring / (float)Rings;
				var point = direction * (fraction * size);
				// Uses the same three-armed angle term as Displacement, raised to the fifth power
				// to sharpen it into thin bands.
				float grain = Mathf.Pow(.5f + .5f * Mathf.Sin(3 * angle + fraction * 11 + time * .85f), 5) * Mathf.Sin(fraction * Mathf.PI);
				point.y = Mathf.Lerp(datum, level, fraction) - center.y + Displacement(center + point, time) + .1f;
				int index = 1 + (ring - 1) * Sectors + sector;
				eyeVertices[index] = point;
				var color = Color.Lerp(new(.05f, .09f, .10f), new(.20f, .26f, .27f), fraction * .45f + grain * .55f);
				// Alpha reaches 0 at the rim, and bands lighten while thinning by up to .24.
				color.a = strength * (1 - Mathf.SmoothStep(0, 1, fraction)) * (.83f - .24f * grain);
				eyeColors[index] = color;
			}
		}
		eye.vertices = eyeVertices; eye.colors = eyeColors; eye.RecalculateBounds();
	}

	void OnDestroy()
	{
		// Removing this current before scanning lets tiles that are now near no current restore
		// their original meshes.
		currents.Remove(this); Scan();
		if (eye != null) Destroy(eye);
		if (eyeMaterial != null) Destroy(eyeMaterial);
		if (froth != null) Destroy(froth);
		if (foam != null) Destroy(foam);
		if (material != null) Destroy(material);
	}
}
