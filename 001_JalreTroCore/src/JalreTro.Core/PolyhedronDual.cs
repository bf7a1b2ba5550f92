/*
 * Turns a convex plane hull into its polar dual. Each face plane becomes a point: its normal
 * divided by the plane's absolute offset. The convex hull of those points becomes the new
 * PlaneHullNode. The source hull's corners are found only to measure its farthest vertex from the
 * origin. The dual points are then rescaled so that their farthest one sits at that radius times
 * |scale|.
 */
using System.Numerics;

namespace JalreTro.Core;

public static class PolyhedronDual
{
    public static PlaneHullNode FromHull(PlaneHullNode hull, float scale, float round, Vector3 color)
    {
        if (hull.Planes.Count < 4)
        {
            throw new ArgumentException("A closed convex hull needs at least four planes.", nameof(hull));
        }

        float originalMaxRadius = VerticesFromPlanes(hull.Planes).Max(p => p.Length());
        var reciprocal = hull.Planes
            .Select(p =>
            {
                // Clamping the absolute offset to 1e-5 stops a plane through the origin from
                // dividing by zero.
                float offset = MathF.Max(MathF.Abs(p.Offset), 1e-5f);
                return p.Normal / offset;
            })
            .ToArray();

        // Dual convex hulls have no single valid inscribed radius, so establish a clear scale envelope and stay inside it.
        float targetRadius = MathF.Max(originalMaxRadius * MathF.Abs(scale), 1e-5f);
        float rawRadius = reciprocal.Max(p => p.Length());
        // Example: the farthest original corner is at radius 2 and scale is 0.5, so the target is
        // 1. If the longest reciprocal point has length 4, every point is multiplied by 0.25.
        float normalizedScale = targetRadius / MathF.Max(rawRadius, 1e-5f);
        return new PlaneHullNode(ConvexHullPlanes.FromPoints(reciprocal.Select(p => p * normalizedScale).ToArray(), 0.0001f), round, color);
    }

    private static IReadOnlyList<Vector3> VerticesFromPlanes(IReadOnlyList<PolyhedronPlane> planes)
    {
        var vertices = new List<Vector3>();
        for (int i = 0; i < planes.Count - 2; i++)
        {
            for (int j = i + 1; j < planes.Count - 1; j++)
            {
                for (int k = j + 1; k < planes.Count; k++)
                {
                    var a = planes[i];
                    var b = planes[j];
                    var c = planes[k];
                    var cross = Vector3.Cross(b.Normal, c.Normal);
                    float denom = Vector3.Dot(a.Normal, cross);
                    // A triple product near zero means the three normals are coplanar, so the
                    // planes have no single common point.
                    if (MathF.Abs(denom) < 1e-6f)
                    {
                        continue;
                    }

                    var p = (-a.Offset * cross +
                             -b.Offset * Vector3.Cross(c.Normal, a.Normal) +
                             -c.Offset * Vector3.Cross(a.Normal, b.Normal)) / denom;
                    // An intersection is kept only if it lies inside every plane within 2e-4 and
                    // is more than 1e-4 from a kept vertex. This way a corner shared by four or
                    // more planes is stored once.
                    if (!planes.Any(q => Vector3.Dot(p, q.Normal) + q.Offset > 2e-4f) &&
                        !vertices.Any(v => Vector3.DistanceSquared(v, p) < 1e-8f))
                    {
                        vertices.Add(p);
                    }
                }
            }
        }

        if (vertices.Count < 4)
        {
            throw new ArgumentException("Hull does not form a closed convex polyhedron.", nameof(planes));
        }

        return vertices;
    }
}
