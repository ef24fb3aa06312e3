/*
 * Builds a rope tube around a polyline and a tileable texture of laid strands for it. The
 * constructor sizes every array and a fixed triangle list from the path length, then Update places
 * the rings. Later Update calls have to pass a path of the same length, because nothing is
 * resized. LayTexture stands apart and returns a 96×96 repeating texture.
 */
using UnityEngine;

namespace BetterAngling
{
    internal sealed class MobyHempLine
    {
        /// <summary>
        /// Each ring repeats its first vertex at the end, so u runs from 0 to 1 around the rope
        /// without wrapping across the seam.
        /// </summary>
        private const int Sides = 10, Ring = Sides + 1;
        private readonly Vector3[] vertices, normals;
        private readonly Vector2[] uv;
        private readonly float radius;
        internal readonly Mesh Mesh;

        internal MobyHempLine(Vector3[] path, float radius, bool moving = false)
        {
            this.radius = radius;
            vertices = new Vector3[path.Length * Ring];
            normals = new Vector3[vertices.Length];
            uv = new Vector2[vertices.Length];
            // Six indices per quad: a path of 5 points gives 4 × 10 × 6 = 240 indices over 55
            // vertices.
            int[] triangles = new int[(path.Length - 1) * Sides * 6];
            int index = 0;
            for (int ring = 1; ring < path.Length; ring++)
            {
                for (int side = 0; side < Sides; side++)
                {
                    int bottom = (ring - 1) * Ring + side, top = bottom + Ring;
                    triangles[index++] = bottom; triangles[index++] = bottom + 1; triangles[index++] = top;
                    triangles[index++] = top; triangles[index++] = bottom + 1; triangles[index++] = top + 1;
                }
            }
            Mesh = new Mesh { name = "Laid hemp cordage" };
            if (moving) Mesh.MarkDynamic();
            // Vertices have to be set before triangles, because Unity rejects triangle indices
            // beyond the current vertex count.
            Update(path);
            Mesh.triangles = triangles;
        }

        internal void Update(Vector3[] path)
        {
            float distance = 0f;
            Vector3 xAxis = Vector3.zero;
            for (int ring = 0; ring < path.Length; ring++)
            {
                // Central difference for the tangent; the two end rings use a one-sided difference
                // because the indices are clamped.
                Vector3 tangent = (path[Mathf.Min(ring + 1, path.Length - 1)] - path[Mathf.Max(ring - 1, 0)]).normalized;
                // The starting reference axis avoids one nearly parallel to the tangent: forward
                // is used unless the tangent is mostly along z.
                if (ring == 0) xAxis = Mathf.Abs(tangent.z) < 0.85f ? Vector3.forward : Vector3.right;
                // Each ring's side axis is the previous one projected onto the new cross-section
                // plane, which keeps the rings from spinning against each other along the rope.
                xAxis = Vector3.ProjectOnPlane(xAxis, tangent).normalized;
                Vector3 yAxis = Vector3.Cross(tangent, xAxis);
                if (ring > 0) distance += Vector3.Distance(path[ring - 1], path[ring]);
                for (int side = 0; side <= Sides; side++)
                {
                    float t = side / (float)Sides, angle = t * Mathf.PI * 2f;
                    Vector3 n = xAxis * Mathf.Cos(angle) + yAxis * Mathf.Sin(angle);
                    int i = ring * Ring + side;
                    // v is arc length divided by nine radii, so at radius 0.05 the texture repeats
                    // every 0.45 m of rope.
                    vertices[i] = path[ring] + radius * n; normals[i] = n; uv[i] = new Vector2(t, distance / (radius * 9f));
                }
            }
            Mesh.vertices = vertices; Mesh.normals = normals; Mesh.uv = uv; Mesh.RecalculateBounds();
        }

        internal static Texture2D LayTexture()
        {
            const int size = 96; var texture = new Texture2D(size, size, TextureFormat.RGB24, true)
            {
                name = "Salt-worn three-strand hemp", wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Trilinear, anisoLevel = 4
            };
            var pixels = new Color32[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float u = x / (float)size, v = y / (float)size;
                    // The integer coefficient gives three diagonal strands per tile, so the
                    // pattern joins up at the tile edges.
                    float phase = Mathf.Repeat(3f * (u - v), 1f);
                    float ridge = Mathf.Pow(Mathf.Sin(Mathf.PI * phase), 0.65f);
                    // Whole-number frequencies (21, -24) keep the fibre ripple seamless under
                    // Repeat wrapping.
                    float spiral = Mathf.Cos(Mathf.PI * 2f * (21f * u - 24f * v + 0.19f * Mathf.Sin(Mathf.PI * 2f * phase)));
                    float weathering = Mathf.Sin(Mathf.PI * 2f * (11f * u + 17f * v)) * Mathf.Cos(Mathf.PI * 2f * (7f * u - 12f * v));
                    pixels[y * size + x] = Color.Lerp(new Color(.35f, .23f, .14f), new Color(.85f, .70f, .47f), Mathf.Clamp01(.10f + .78f * ridge + .085f * spiral + .035f * weathering));
                }
            }
            // Apply(true, true) builds mipmaps and drops the CPU-side pixel copy, so the texture
            // can't be read or edited afterwards.
            texture.SetPixels32(pixels); texture.Apply(true, true); return texture;
        }
    }
}
