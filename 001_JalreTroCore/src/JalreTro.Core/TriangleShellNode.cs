/*
 * Distance field of a thin shell around an indexed triangle mesh. Evaluate takes the smallest
 * squared distance to any triangle, takes one square root and subtracts the thickness, so points
 * nearer than the thickness come out negative. Every sample carries the same color.
 */
using System.Numerics;

namespace JalreTro.Core;

/// <summary>
/// A thin shell around a triangle soup: the distance to the nearest triangle minus the thickness.
/// </summary>
public sealed class TriangleShellNode : SdfNode
{
    public TriangleShellNode(IReadOnlyList<Vector3> vertices, IReadOnlyList<int> triangles, float thickness, Vector3 color)
    {
        Vertices = vertices.ToArray();
        // Trailing indices that do not fill a whole triangle are dropped, so 7 indices keep 6.
        Triangles = triangles.Take(triangles.Count / 3 * 3).ToArray();
        Thickness = thickness;
        Color = color;
    }

    public Vector3[] Vertices { get; }
    public int[] Triangles { get; }
    public float Thickness { get; }
    public Vector3 Color { get; }
    public override string Name => "TriangleShell";

    public override SdfSample Evaluate(Vector3 p)
    {
        float best = float.MaxValue;
        for (int i = 0; i < Triangles.Length; i += 3)
            best = MathF.Min(best, TriangleDistanceSquared(p, Vertices[Triangles[i]], Vertices[Triangles[i + 1]], Vertices[Triangles[i + 2]]));
        // With no triangles, best stays float.MaxValue and every point reads as far outside.
        return SdfSample.Plain(MathF.Sqrt(best) - Thickness) with { Albedo = Color };
    }

    private static float TriangleDistanceSquared(Vector3 p, Vector3 a, Vector3 b, Vector3 c)
    {
        Vector3 ba = b - a, pa = p - a, cb = c - b, pb = p - b, ac = a - c, pc = p - c;
        var n = Vector3.Cross(ba, ac);
        // Each sign is +1 when p lies on the triangle's side of that edge. A sum below 2 means p
        // projects outside the triangle, so the nearest point lies on an edge. A near-zero normal
        // also falls back to the edges.
        bool outside = MathF.Sign(Vector3.Dot(Vector3.Cross(ba, n), pa)) + MathF.Sign(Vector3.Dot(Vector3.Cross(cb, n), pb)) + MathF.Sign(Vector3.Dot(Vector3.Cross(ac, n), pc)) < 2;
        if (!outside && n.LengthSquared() > 1e-20f)
            return Vector3.Dot(n, pa) * Vector3.Dot(n, pa) / n.LengthSquared();
        return MathF.Min(MathF.Min(
            SegmentDistanceSquared(pa, ba),
            SegmentDistanceSquared(pb, cb)),
            SegmentDistanceSquared(pc, ac));
    }

    private static float SegmentDistanceSquared(Vector3 p, Vector3 edge)
    {
        // t is p's projection onto the edge, clamped to 0..1. MathF.Max keeps a zero-length edge
        // from dividing by zero, which gives the distance to its endpoint.
        float t = Math.Clamp(Vector3.Dot(edge, p) / MathF.Max(edge.LengthSquared(), 1e-20f), 0, 1);
        return (edge * t - p).LengthSquared();
    }
}
