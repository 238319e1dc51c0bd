/*
 * Builds bevelled plank meshes textured from regions of an existing wood atlas. TableSurfaces
 * scans the readable meshes of the given renderers for upward-facing triangles near the tabletop
 * height that use the given material. It records each distinct UV rectangle with its grain
 * direction, averaged vertex colour and size, largest first. Create turns one surface into a plank
 * whose every UV lies inside that rectangle, and keeps the mesh so Release can destroy all created
 * meshes together.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BoozeVasya.Integration;

/// <summary>
/// Builds a bounded rectangular card from a sampled atlas rectangle.
/// UVs are clamped at runtime, so no neighbouring plank can be sampled.
/// </summary>
internal static class RusticWoodMesh
{
    /// <summary>
    /// LongAxisV is true when the texture advances more in V along the triangle's longest edge;
    /// Area is twice the triangle's area and is used only for ordering.
    /// </summary>
    internal struct Surface
    {
        public Rect UV;
        public Color Mask;
        public bool LongAxisV;
        public float Area;
    }

    /// <summary>
    /// Every mesh made by Create, kept until Release.
    /// </summary>
    private static readonly List<Mesh> meshes = new List<Mesh>();

    /// <summary>Collect distinct vanilla sub-rectangles from the visible upper tabletop.</summary>
    internal static Surface[] TableSurfaces(Transform table, MeshRenderer[] renderers,
        Material material, float top)
    {
        var result = new List<Surface>();
        foreach (var renderer in renderers)
        {
            var filter = renderer.GetComponent<MeshFilter>();
            if (!filter || !filter.sharedMesh || !filter.sharedMesh.isReadable) continue;
            var mesh = filter.sharedMesh;
            var vertices = mesh.vertices;
            var uvs = mesh.uv;
            var colors = mesh.colors;
            // Meshes without one UV per vertex are skipped.
            if (uvs.Length != vertices.Length) continue;
            // Maps mesh space into table-local space, so height and the up direction are measured
            // against the table.
            var m = table.worldToLocalMatrix * renderer.transform.localToWorldMatrix;
            for (var sub = 0; sub < mesh.subMeshCount; ++sub)
            {
                if (sub >= renderer.sharedMaterials.Length ||
                    renderer.sharedMaterials[sub] != material) continue;
                var triangles = mesh.GetTriangles(sub);
                for (var i = 0; i < triangles.Length; i += 3)
                {
                    var a = triangles[i];
                    var b = triangles[i + 1];
                    var c = triangles[i + 2];
                    var p0 = m.MultiplyPoint3x4(vertices[a]);
                    var p1 = m.MultiplyPoint3x4(vertices[b]);
                    var p2 = m.MultiplyPoint3x4(vertices[c]);
                    var normal = Vector3.Cross(p1 - p0, p2 - p0);
                    // Keeps triangles whose normal lies within about 26 degrees of up and whose
                    // centroid is no more than 0.07 below top.
                    if (normal.normalized.y < .9f || (p0.y + p1.y + p2.y) / 3f < top - .07f)
                        continue;

                    var min = Vector2.Min(uvs[a], Vector2.Min(uvs[b], uvs[c]));
                    var max = Vector2.Max(uvs[a], Vector2.Max(uvs[b], uvs[c]));
                    // UV spans under 0.005 in either direction are skipped.
                    if (max.x - min.x < .005f || max.y - min.y < .005f) continue;
                    var uv = Rect.MinMaxRect(min.x, min.y, max.x, max.y);
                    // A rectangle whose corners both lie within about 0.0003 of an earlier one is
                    // a duplicate; the check scans every result so far.
                    if (result.Any(s => (s.UV.min - uv.min).sqrMagnitude < .0000001f &&
                        (s.UV.max - uv.max).sqrMagnitude < .0000001f)) continue;

                    // Finds the longest edge in table space and its UV change, which sets the
                    // grain axis.
                    var longSide = p1 - p0;
                    var texture = uvs[b] - uvs[a];
                    var side = p2 - p0;
                    if (side.sqrMagnitude > longSide.sqrMagnitude)
                    {
                        longSide = p2 - p0;
                        texture = uvs[c] - uvs[a];
                    }
                    side = p2 - p1;
                    if (side.sqrMagnitude > longSide.sqrMagnitude)
                    {
                        longSide = p2 - p1;
                        texture = uvs[c] - uvs[b];
                    }
                    result.Add(new Surface {
                        UV = uv,
                        LongAxisV = Mathf.Abs(texture.y) > Mathf.Abs(texture.x),
                        Mask = colors.Length == vertices.Length ? (colors[a] + colors[b] + colors[c]) / 3f : new Color(0, 0, 0, 1),
                        Area = normal.magnitude
                    });
                }
            }
        }
        if (result.Count == 0) throw new System.InvalidOperationException(
            "Could not sample vanilla tabletop wood atlas.");
        return result.OrderByDescending(s => s.Area).ToArray();
    }

    /// <summary>
    /// Vertices span the unit cube -0.5..0.5; size only shapes the bevel ratios, the irregularity
    /// and the UV orientation.
    /// </summary>
    internal static Mesh Create(Vector3 size, Surface surface, int variant)
    {
        // Chamfers keep exact dimensions and remain clear of UV seams.
        var bevel = Mathf.Min(.012f, Mathf.Min(size.y * .12f, size.z * .18f));
        // Bevel expressed as fractions of the unit box; the x inset is capped at 0.12.
        var yBevel = Mathf.Min(.12f, bevel / size.x);
        var sideY = bevel / size.y;
        var sideZ = bevel / size.z;
        // An octagonal cross-section in the unit y-z square with the corners cut by the bevel,
        // listed around the outline.
        var sideUV = new[] {
            new Vector2(-.5f + sideY, -.5f), new Vector2(.5f - sideY, -.5f),
            new Vector2(.5f, -.5f + sideZ), new Vector2(.5f, .5f - sideZ),
            new Vector2(.5f - sideY, .5f), new Vector2(-.5f + sideY, .5f),
            new Vector2(-.5f, .5f - sideZ), new Vector2(-.5f, -.5f + sideZ)
        };
        var shape = new Vector3[4, 8];
        // Four rings along x: the end caps at ±0.5 and two inner rings inset by the x bevel; the
        // cap rings shrink by the bevel so the ends are chamfered.
        var xs = new[] { -.5f, -.5f + yBevel, .5f - yBevel, .5f };
        for (var x = 0; x < 4; ++x)
            for (var p = 0; p < 8; ++p)
            {
                var uv = sideUV[p];
                var cap = x == 0 || x == 3;
                // Deterministic per variant, ring and point: a sine term from 0 to 0.0026 / size.y
                // pulls y toward the centre, so variants differ slightly.
                var irregularity = (Mathf.Sin((variant + 1) * 2.17f + x * 1.31f + p * .71f) + 1) *
                    .0013f / size.y;
                var y = uv.x * (cap ? 1 - sideY * 2 : 1);
                y -= Mathf.Sign(y) * irregularity;
                shape[x, p] = new Vector3(xs[x], y, uv.y * (cap ? 1 - sideZ * 2 : 1));
            }

        var points = new List<Vector3>();
        var coords = new List<Vector2>();
        var faces = new List<int>();
        // Adds a triangle with its own vertices and planar UVs taken from the two axes the face
        // normal does not dominate; unshared vertices keep faces flat after RecalculateNormals.
        var add = (Vector3 a, Vector3 b, Vector3 c) => {
            var n = Vector3.Cross(b - a, c - a).normalized;
            var start = points.Count;
            foreach (var p in new[] { a, b, c })
            {
                points.Add(p);
                Vector2 uv;
                if (Mathf.Abs(n.z) > .7f) uv = new Vector2(p.x + .5f, p.y + .5f);
                else if (Mathf.Abs(n.y) > .7f) uv = new Vector2(p.x + .5f, p.z + .5f);
                else uv = new Vector2(p.z + .5f, p.y + .5f);
                // Axes are swapped for planks taller than long and again when the atlas grain runs
                // along V.
                if (size.y > size.x) uv = new Vector2(uv.y, uv.x);
                if (surface.LongAxisV) uv = new Vector2(uv.y, uv.x);
                // Clamping keeps every UV inside the sampled rectangle: u 0.5 on a rectangle at x
                // 0.2 with width 0.1 gives 0.25.
                coords.Add(new Vector2(surface.UV.x + Mathf.Clamp01(uv.x) * surface.UV.width,
                    surface.UV.y + Mathf.Clamp01(uv.y) * surface.UV.height));
            }
            faces.AddRange(new[] { start, start + 1, start + 2 });
        };

        // Two triangles per quad between neighbouring rings, wrapping from point 7 back to point
        // 0.
        for (var x = 0; x < 3; ++x)
            for (var p = 0; p < 8; ++p)
            {
                var next = (p + 1) % 8;
                add(shape[x, p], shape[x, next], shape[x + 1, next]);
                add(shape[x, p], shape[x + 1, next], shape[x + 1, p]);
            }
        // Fans each end cap from point 0, with opposite winding at the two ends so both face
        // outward.
        for (var p = 1; p < 7; ++p)
        {
            add(shape[0, 0], shape[0, p + 1], shape[0, p]);
            add(shape[3, 0], shape[3, p], shape[3, p + 1]);
        }

        var mesh = new Mesh { name = "BV_RusticPlank_" + variant };
        mesh.SetVertices(points);
        mesh.SetUVs(0, coords);
        mesh.SetTriangles(faces, 0);
        mesh.colors = Enumerable.Repeat(surface.Mask, points.Count).ToArray();
        mesh.RecalculateNormals();
        mesh.RecalculateTangents();
        mesh.RecalculateBounds();
        meshes.Add(mesh);
        return mesh;
    }

    internal static void Release()
    {
        // Unity's null check skips meshes that were already destroyed.
        foreach (var mesh in meshes) if (mesh) Object.Destroy(mesh);
        meshes.Clear();
    }
}
