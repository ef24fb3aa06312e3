/*
 * Generates the whale's tail mesh: a tube of 48 sides swept over 33 rings, from an elliptical stub
 * at the body join out to wide, flat lobes. Stock lerps WhaleShape.BodySurface toward the same
 * ellipse that Surface gives at t = 0, which is x = 0.55·cos, y = sin·0.47 above or sin·0.42
 * below, z = JoinZ, so body and fluke can share a seam. JoinNormal returns that ellipse's normals,
 * and Build writes them onto the first ring so the seam shades like the body. Surface places every
 * ring point and TrailingEdge shapes the rear outline.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BetterAngling
{
    internal static class MobyFlukes
    {
        internal const int Sides = 48;
        private const int Sections = 32;
        private const float JoinZ = -9f;
        private const float RootWidth = 0.55f;
        private const float Span = 5.4f;

        internal static Vector3 Stock(float z, float angle)
        {
            Vector3 body = WhaleShape.BodySurface(z, angle);
            float join = WhaleMotion.Smooth(Mathf.InverseLerp(-7.55f, JoinZ, z));
            float vertical = Mathf.Sin(angle);
            Vector3 fold = new Vector3(RootWidth * Mathf.Cos(angle),
                vertical * (vertical > 0f ? 0.47f : 0.42f), z);
            return Vector3.Lerp(body, fold, join);
        }

        internal static Vector3 JoinNormal(float angle)
        {
            float vertical = Mathf.Sin(angle);
            // For an ellipse x = a·cos, y = b·sin the outward normal is proportional to (cos/a,
            // sin/b), so a different half-height is used above and below.
            return new Vector3(Mathf.Cos(angle) / RootWidth,
                vertical / (vertical > 0f ? 0.47f : 0.42f), 0f).normalized;
        }

        private static float TrailingEdge(float x)
        {
            // Softened absolute value: about |x| away from the centre but smooth through x = 0.
            // This gives -11.06 at the centre line and about -11.06 - 1.05 + 0.56 = -11.55 at the
            // tips (x = 5.4).
            float ax = Mathf.Sqrt(x * x + 0.035f * 0.035f) - 0.035f;
            return -11.06f - 1.05f * (1f - Mathf.Exp(-ax / 0.53f)) + 0.56f * Mathf.Pow(Mathf.Abs(x) / Span, 3f);
        }

        private static Vector3 Surface(float t, float angle)
        {
            float c = Mathf.Cos(angle), s = Mathf.Sin(angle);
            // t²(2 − t) reaches 1 at t = 1, so the last ring spans the full 5.4 half-width and the
            // tips lie at x = ±5.4.
            float width = Mathf.Lerp(RootWidth, Span, t * t * (2f - t));
            float x = width * Mathf.Lerp(c, c * (RootWidth + 0.45f * c * c), t);
            float a = Mathf.Abs(x) / Span;
            float edge = Mathf.Lerp(JoinZ, TrailingEdge(Span), 0.3f * t + 0.7f * t * t);
            float z = Mathf.Lerp(JoinZ, TrailingEdge(x), t) + c * c * (edge - Mathf.Lerp(JoinZ, TrailingEdge(width), t));
            // Gaussian bump around the centre line that keeps the middle of the lobes thicker than
            // their outer parts.
            float ring = Mathf.Exp(-(x * x) / 0.93f);
            // Thickness falls off as 1 − t³ and reaches zero at t = 1, so the final ring is flat.
            float edgeFade = t * t * t;
            // Shape changes from stub to lobe over roughly the first 40% of the length.
            float join = WhaleMotion.Smooth(t / 0.40f);
            float stub = s > 0f ? 0.47f : 0.42f;
            float fluke = 0.22f * (1f - 0.54f * a) + (s > 0f ? 0.4f : 0.33f) * ring;
            float vertical = Mathf.Lerp(stub, fluke, join) * (1f - edgeFade);
            // Zero on the centre line and about -0.4 at the tips (a = 1, where the sine term
            // vanishes), which droops the lobe ends.
            float twist = join * (-0.4f * a * a + 0.085f * Mathf.Sin(Mathf.PI * a));
            return new Vector3(x, twist + s * vertical, z);
        }

        internal static Mesh Build()
        {
            var vertices = new List<Vector3>();
            var triangles = new List<int>();
            var uv = new List<Vector2>();
            // Index buffers for the previous and current ring; they are swapped after each section
            // instead of being reallocated.
            var previous = new int[Sides];
            var current = new int[Sides];
            for (int section = 0; section <= Sections; section++)
            {
                for (int side = 0; side < Sides; side++)
                {
                    // At t = 1 the thickness is zero and cos(angle) is the same for side and Sides
                    // − side, so both map to one point. Side 30 therefore reuses side 18, and only
                    // sides 0 to 24 of the last ring get new vertices, 1561 in total.
                    if (section == Sections && side > Sides / 2)
                    {
                        // Close the trailing edge by reusing the mirrored vertices.
                        current[side] = current[Sides - side];
                        continue;
                    }
                    float t = section / (float)Sections;
                    float angle = side * (Mathf.PI * 2f / Sides);
                    Vector3 p = Surface(t, angle);
                    current[side] = vertices.Count;
                    // Maps x from -6 to 6 and z from -13 to -6 into the 0 to 1 UV range.
                    uv.Add(new Vector2((p.x + 6f) / 12f, (p.z + 13f) / 7f));
                    vertices.Add(p + Vector3.forward * 8f);
                }
                // The first ring has no ring before it, so it only becomes previous.
                if (section == 0) { int[] first = previous; previous = current; current = first; continue; }
                for (int side = 0; side < Sides; side++)
                {
                    int next = (side + 1) % Sides;
                    // Two triangles per quad between the two rings; next wraps from side 47 back
                    // to side 0 to close the tube.
                    triangles.Add(previous[side]); triangles.Add(current[side]); triangles.Add(previous[next]);
                    triangles.Add(previous[next]); triangles.Add(current[side]); triangles.Add(current[next]);
                }
                int[] swap = previous; previous = current; current = swap;
            }
            var mesh = new Mesh { name = "Moby's continuous fluke root and lobes" };
            mesh.SetVertices(vertices); mesh.SetTriangles(triangles, 0); mesh.SetUVs(0, uv);
            mesh.RecalculateNormals();
            var normals = mesh.normals;
            // Indices 0 to 47 are the first ring, because section 0 never reuses vertices;
            // overwriting their computed normals with the ellipse normals hides the join.
            for (int side = 0; side < Sides; side++) normals[side] = JoinNormal(side * (Mathf.PI * 2f / Sides));
            mesh.normals = normals;
            mesh.RecalculateBounds();
            return mesh;
        }
    }
}
