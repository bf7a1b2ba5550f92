/*
 * Cuts one tetrahedron of sampled field values by the zero level. It adds one triangle when one or
 * three corners lie inside, and two triangles when two do. Each triangle is wound so its normal
 * faces away from the inside corners.
 */
using System.Numerics;

namespace JalreTro.Core;

public static partial class MarchingTetrahedra
{
    private static void PolygonizeTet(MeshData mesh, Vector3[] corners, float[] values, int tet)
    {
        var points = new List<Vector3>(4);
        var edges = new List<(int A, int B)>(4);
        Vector3 inside = Vector3.Zero, outside = Vector3.Zero;
        int insideCount = 0;
        for (int i = 0; i < 4; i++)
        {
            int corner = Tets[tet, i];
            // A value of exactly zero counts as inside.
            if (values[corner] <= 0) { inside += corners[corner]; insideCount++; }
            else outside += corners[corner];
        }
        if (insideCount == 0 || insideCount == 4) return;
        for (int e = 0; e < 6; e++)
        {
            int a = Tets[tet, Edges[e, 0]], b = Tets[tet, Edges[e, 1]];
            float va = values[a], vb = values[b];
            if (va <= 0 == vb <= 0) continue;
            // va / (va - vb) is where the values reach zero along the edge. For example, va = -1
            // and vb = 3 give .25, a quarter of the way from a. The signs differ here, so the
            // denominator is never zero.
            points.Add(Vector3.Lerp(corners[a], corners[b], va / (va - vb)));
            edges.Add((a, b));
        }
        // Normals point from the inside corners toward the outside ones.
        var outward = outside / (4 - insideCount) - inside / insideCount;
        if (points.Count == 3)
        {
            AddOriented(mesh, points[0], points[1], points[2], outward);
            return;
        }
        // Four crossings form a quad: the crossing opposite the first shares no corner with it.
        int opposite = 1;
        while (edges[opposite].A == edges[0].A || edges[opposite].A == edges[0].B || edges[opposite].B == edges[0].A || edges[opposite].B == edges[0].B) opposite++;
        // The other two crossings each neighbour both of these. Splitting the quad along the
        // diagonal from point 0 to the opposite point gives two triangles.
        int[] others = Enumerable.Range(1, 3).Where(i => i != opposite).ToArray();
        AddOriented(mesh, points[0], points[others[0]], points[opposite], outward);
        AddOriented(mesh, points[0], points[opposite], points[others[1]], outward);
    }

    private static void AddOriented(MeshData mesh, Vector3 a, Vector3 b, Vector3 c, Vector3 outward)
    {
        // A negative dot product means the winding faces inward, so b and c are swapped.
        if (Vector3.Dot(Vector3.Cross(b - a, c - a), outward) < 0) AddTriangle(mesh, a, c, b);
        else AddTriangle(mesh, a, b, c);
    }
}
