/*
 * Represents convex polyhedra as lists of half-spaces `x·Normal + Offset <= 0` and evaluates them
 * as distance nodes. `ConvexHullPlanes.FromPoints` derives those half-spaces from a point cloud.
 * `PlaneHullNode` normalises them, keeps at most 128, and returns the largest signed plane
 * distance minus a rounding radius.
 */
using System.Numerics;

namespace JalreTro.Core;

/// <summary>
/// One support half-space <c>x·normal + offset &lt;= 0</c> of a convex 3D polyhedron.
/// </summary>
public readonly record struct PolyhedronPlane(Vector3 Normal, float Offset)
{
    /// <summary>
    /// A normal shorter than about 1e-6 becomes `UnitZ` and keeps its offset. Otherwise both parts
    /// are divided by the normal's length, so the half-space is unchanged: normal (0,0,2) with
    /// offset 4 becomes (0,0,1) with offset 2.
    /// </summary>
    public PolyhedronPlane Normalized => new(
        Normal.LengthSquared() < 1e-12f ? Vector3.UnitZ : Vector3.Normalize(Normal),
        Normal.LengthSquared() < 1e-12f ? Offset : Offset / Normal.Length());
}

/// <summary>Exact supporting-plane polyhedron. Runtime distance primitive.</summary>
public sealed class PlaneHullNode : SdfNode
{
    private readonly PolyhedronPlane[] _planes;

    public PlaneHullNode(IEnumerable<PolyhedronPlane> planes, float round, Vector3 color)
    {
        // Planes past the 128th normalised entry are dropped.
        _planes = [.. planes.Select(p => p.Normalized).Take(128)];
        Round = MathF.Max(round, 0f);
        Color = color;
    }

    public IReadOnlyList<PolyhedronPlane> Planes => _planes;
    public float Round { get; }
    public Vector3 Color { get; }
    public override string Name => "PlaneHull";

    public override SdfSample Evaluate(Vector3 p)
    {
        // With no planes the distance stays +infinity, so the node is empty everywhere.
        var distance = _planes.Length == 0 ? float.PositiveInfinity : float.MinValue;
        foreach (var pl in _planes)
            distance = MathF.Max(distance, Vector3.Dot(p, pl.Normal) + pl.Offset);
        // Subtracting `Round` pushes the surface outward by `Round`.
        distance -= Round;
        return new(distance, Color, new(Abs(p), distance), 0f, 1f);
    }
}

/// <summary>Computes the supporting planes of the convex hull of a point set.</summary>
public static class ConvexHullPlanes
{
    public static IReadOnlyList<PolyhedronPlane> FromPoints(IReadOnlyList<Vector3> points, float tolerance = 1e-4f)
    {
        if (points.Count < 4) throw new ArgumentException("A convex 3D hull needs at least four points.", nameof(points));
        List<PolyhedronPlane> planes = [];
        // Every triple of points is tried as a face, so the work grows with the fourth power of
        // the point count.
        for (var a = 0; a < points.Count - 2; a++)
            for (var b = a + 1; b < points.Count - 1; b++)
                for (var c = b + 1; c < points.Count; c++)
                {
                    var normal = Vector3.Cross(points[b] - points[a], points[c] - points[a]);
                    var length = normal.Length();
                    // Near-collinear triples give a tiny cross product and no usable normal.
                    if (length < tolerance) continue;
                    normal /= length;
                    var offset = -Vector3.Dot(normal, points[a]);
                    var positive = false;
                    var negative = false;
                    // The loop stops early once points lie on both sides, because the triple
                    // cannot be a hull face.
                    foreach (var point in points)
                    {
                        var distance = Vector3.Dot(normal, point) + offset;
                        positive |= distance > tolerance;
                        negative |= distance < -tolerance;
                        if (positive && negative) break;
                    }
                    if (positive && negative) continue;
                    // Points were found only on the positive side, so the plane is flipped so that
                    // every point satisfies `distance <= tolerance`.
                    if (positive) { normal = -normal; offset = -offset; }
                    // A plane is a duplicate when its normal nearly matches an existing one and
                    // its offset lies within four tolerances of it; the first plane found is kept.
                    if (planes.Any(p => Vector3.Dot(p.Normal, normal) > 1f - tolerance && MathF.Abs(p.Offset - offset) < tolerance * 4f)) continue;
                    planes.Add(new(normal, offset));
                }
        // A coplanar input yields only its one plane in either orientation, so fewer than four
        // planes leads to this exception.
        if (planes.Count < 4) throw new ArgumentException("The points are coplanar or do not form a closed convex hull.", nameof(points));
        return planes;
    }
}
