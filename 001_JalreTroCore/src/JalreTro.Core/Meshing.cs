/*
 * Turns a distance field into a triangle soup by sampling the scene at the eight corners of every
 * grid cell inside the bounds. Cells whose corners all share one sign are skipped. Each remaining
 * cell is split into six tetrahedra that PolygonizeTet handles one by one. AddTriangle appends
 * three new vertices for each triangle, so no vertex is shared between triangles. The corners and
 * value arrays are reused from cell to cell.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class MeshData
{
    public List<Vector3> Vertices { get; } = new();
    public List<int> Indices { get; } = new();
}

public static partial class MarchingTetrahedra
{
    /// <summary>
    /// Each row holds four cube corner indices, and all six tetrahedra share the diagonal from
    /// corner 0 to corner 6.
    /// </summary>
    private static readonly int[,] Tets = {
        {0,5,1,6},{0,1,2,6},{0,2,3,6},
        {0,3,7,6},{0,7,4,6},{0,4,5,6}
    };

    /// <summary>
    /// These are the six vertex pairs of one tetrahedron, given as positions within a Tets row.
    /// </summary>
    private static readonly int[,] Edges = {
        {0,1},{1,2},{2,0},{0,3},{1,3},{2,3}
    };

    public static MeshData Build(
        ISdfNode scene,
        Bounds3 bounds,
        int cellsX,
        int cellsY,
        int cellsZ,
        CancellationToken token = default)
    {
        if (!bounds.IsValid)
            throw new ArgumentException("Invalid bounds.");

        // Out-of-range counts are clamped, so 0 becomes 2 and 1000 becomes 512.
        cellsX = Math.Clamp(cellsX, 2, 512);
        cellsY = Math.Clamp(cellsY, 2, 512);
        cellsZ = Math.Clamp(cellsZ, 2, 512);

        var mesh = new MeshData();
        var size = bounds.Size;
        // For example, a size of 2 split into 4 cells gives a step of 0.5.
        var step = size / new Vector3(cellsX, cellsY, cellsZ);

        var corners = new Vector3[8];
        var value = new float[8];

        for (int z = 0; z < cellsZ; z++)
        for (int y = 0; y < cellsY; y++)
        for (int x = 0; x < cellsX; x++)
        {
            // Cancellation is checked once per cell.
            token.ThrowIfCancellationRequested();

            var min = bounds.Min + step * new Vector3(x, y, z);

            // Corners 0 to 3 go around the low-Z face, and corners 4 to 7 sit directly above them.
            corners[0] = min;
            corners[1] = min + new Vector3(step.X, 0, 0);
            corners[2] = min + new Vector3(step.X, step.Y, 0);
            corners[3] = min + new Vector3(0, step.Y, 0);
            corners[4] = min + new Vector3(0, 0, step.Z);
            corners[5] = min + new Vector3(step.X, 0, step.Z);
            corners[6] = min + step;
            corners[7] = min + new Vector3(0, step.Y, step.Z);

            bool anyInside = false;
            bool anyOutside = false;

            for (int i = 0; i < 8; i++)
            {
                value[i] = scene.Evaluate(corners[i]).Distance;
                // A distance of exactly zero counts as inside.
                anyInside |= value[i] <= 0;
                anyOutside |= value[i] > 0;
            }

            // Without a sign change the surface cannot cross this cell.
            if (!anyInside || !anyOutside)
                continue;

            for (int t = 0; t < 6; t++)
                PolygonizeTet(mesh, corners, value, t);
        }

        return mesh;
    }

    private static void AddTriangle(MeshData mesh, Vector3 a, Vector3 b, Vector3 c)
    {
        // The triangle's first index is the vertex count taken before the adds.
        int index = mesh.Vertices.Count;

        mesh.Vertices.Add(a);
        mesh.Vertices.Add(b);
        mesh.Vertices.Add(c);

        mesh.Indices.Add(index);
        mesh.Indices.Add(index + 1);
        mesh.Indices.Add(index + 2);
    }
}
