using System.Numerics;

namespace JalreTro.Core;

public static class PolyhedronTruncation
{
    /// <summary>
    /// Finds the hull's vertices, places two points on each edge at `amount` from either end, and
    /// rebuilds a hull from those points.
    /// </summary>
    public static PlaneHullNode FromHull(PlaneHullNode hull, float amount, float round, Vector3 color)
    {
        // truncate each vertex of hull at `amount` (in [0, 0.5]) by
        // placing new corners on the edges between vertex and its neighbors
        amount = Math.Clamp(amount, 0.0001f, 0.4999f);

        // enumerate vertices of hull
        var vertices = new List<Vector3>();
        var planes = hull.Planes;

        for (int i = 0; i < planes.Count - 2; i++)
        for (int j = i + 1; j < planes.Count - 1; j++)
        for (int k = j + 1; k < planes.Count; k++)
        {
            // solve the plane intersection
            var invertible = Matrix4x4.Invert(new Matrix4x4(
                planes[i].Normal.X, planes[j].Normal.X, planes[k].Normal.X, 0,
                planes[i].Normal.Y, planes[j].Normal.Y, planes[k].Normal.Y, 0,
                planes[i].Normal.Z, planes[j].Normal.Z, planes[k].Normal.Z, 0,
                0, 0, 0, 1), out var inv);

            // Parallel or dependent normals have no single intersection point.
            if (!invertible) continue;

            // The normals are the columns and Transform multiplies a row vector, so this solves
            // v·n = -offset for all three planes.
            var v = Vector3.Transform(
                new Vector3(-planes[i].Offset, -planes[j].Offset, -planes[k].Offset), inv);

            // check if v is inside or on the boundary of hull
            if (planes.All(p => Vector3.Dot(v, p.Normal) + p.Offset <= 0.0001f) &&
                !vertices.Any(x => Vector3.DistanceSquared(x, v) < 1e-8f))
            {
                // A vertex is kept only if it lies within 1e-4 of every half-space and at least
                // 1e-4 (squared 1e-8) from the vertices already kept. Vertices where more than
                // three planes meet are found repeatedly.
                vertices.Add(v);
            }
        }

        if (vertices.Count < 4)
            throw new ArgumentException("Hull does not form a closed convex polyhedron.", nameof(hull));

        // for each polyhedron edge, add two truncation corners offset along the edge
        var corners = new List<Vector3>();

        // Two vertices form an edge when both lie within 8e-4 of at least two common planes.
        for (int i = 0; i < vertices.Count - 1; i++)
        for (int j = i + 1; j < vertices.Count; j++)
        {
            // check if edge (i, j) exists in the original planes
            if (planes.Count(p =>
                    MathF.Abs(Vector3.Dot(vertices[i], p.Normal) + p.Offset) < 8e-4f &&
                    MathF.Abs(Vector3.Dot(vertices[j], p.Normal) + p.Offset) < 8e-4f) < 2) continue;

            // add two truncation corners along the edge
            corners.Add(Vector3.Lerp(vertices[i], vertices[j], amount));
            corners.Add(Vector3.Lerp(vertices[j], vertices[i], amount));
        }

        // Throws if the corners are coplanar or fewer than four.
        return new PlaneHullNode(ConvexHullPlanes.FromPoints(corners, 0.0001f), round, color);
    }
}
