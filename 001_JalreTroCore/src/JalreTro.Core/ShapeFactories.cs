/*
 * Builds signed-distance shapes. Pyramids, bipyramids and the polyhedra are built as vertex
 * clouds, which ConvexHullPlanes.FromPoints turns into a PlaneHullNode with a 0.0001 tolerance.
 * The rhombus prism and the superquadric compute their own distance in Evaluate. Polyhedron
 * vertices come from sign and coordinate permutations and are rescaled so the farthest vertex lies
 * at the requested radius. Some Archimedean types truncate an icosahedron or dodecahedron hull
 * instead. CatalanPolyhedra passes a unit-radius Archimedean hull to PolyhedronDual.FromHull.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;

namespace JalreTro.Core;

public static class RegularPyramid
{
    public static PlaneHullNode Create(int sides, float radius, float halfHeight, float rotationDegrees, float round, Vector3 color)
    {
        // Out-of-range side counts are clamped, so 2 gives a triangular base and 100 gives a
        // 32-gon.
        sides = Math.Clamp(sides, 3, 32);
        // The apex sits on +Z at halfHeight and the base ring at -halfHeight, so the total height
        // is twice halfHeight.
        var points = new List<Vector3> { new(0, 0, halfHeight) };
        var phase = rotationDegrees * MathF.PI / 180;
        for (var i = 0; i < sides; i++)
        {
            // Degrees become radians in phase. With sides = 4 and rotation 0, the base corners
            // land at (r,0), (0,r), (-r,0) and (0,-r).
            var angle = phase + i * MathF.Tau / sides;
            points.Add(new Vector3(radius * MathF.Cos(angle), radius * MathF.Sin(angle), -halfHeight));
        }
        return new PlaneHullNode(ConvexHullPlanes.FromPoints(points, 0.0001f), round, color);
    }
}

public static class RegularBipyramid
{
    public static PlaneHullNode Create(int sides, float radius, float halfHeight, float rotationDegrees, float round, Vector3 color)
    {
        sides = Math.Clamp(sides, 3, 32);
        // Two apexes at ±halfHeight on Z, around a ring of side points at z = 0.
        var points = new List<Vector3> { new(0, 0, halfHeight), new(0, 0, -halfHeight) };
        var phase = rotationDegrees * MathF.PI / 180;
        for (var i = 0; i < sides; i++)
        {
            var angle = phase + i * MathF.Tau / sides;
            points.Add(new Vector3(radius * MathF.Cos(angle), radius * MathF.Sin(angle), 0));
        }
        return new PlaneHullNode(ConvexHullPlanes.FromPoints(points, 0.0001f), round, color);
    }
}

/// <summary>
/// Evaluate intersects three slabs. The Y and Z slabs are axis aligned, while the X slab's centre
/// moves by Shear times Y, so the XY cross-section slants into a parallelogram.
/// </summary>
public sealed class RhombusPrismNode : SdfNode
{
    public RhombusPrismNode(float halfWidth, float halfHeight, float halfDepth, float shear, Vector3 color)
    {
        // Half extents are floored at 1e-5, so a zero or negative size still yields a thin solid.
        HalfWidth = MathF.Max(halfWidth, 1e-5f);
        HalfHeight = MathF.Max(halfHeight, 1e-5f);
        HalfDepth = MathF.Max(halfDepth, 1e-5f);
        Shear = shear;
        Color = color;
    }

    public float HalfWidth { get; }
    public float HalfHeight { get; }
    public float HalfDepth { get; }
    public float Shear { get; }
    public Vector3 Color { get; }
    public override string Name => "RhombusPrism";

    public override SdfSample Evaluate(Vector3 p)
    {
        // The max of the slab distances is negative only when p is inside all three slabs. For
        // example, with Shear 0.5 at y = 2 the X slab is centred on x = 1.
        var d = MathF.Max(MathF.Abs(p.Y) - HalfHeight, MathF.Abs(p.X - Shear * p.Y) - HalfWidth);
        d = MathF.Max(d, MathF.Abs(p.Z) - HalfDepth);
        return new SdfSample(d, Color, new Vector4(Abs(p), d), 0f, 1f, -1f, -1f, -1f, -1f);
    }
}

public sealed class SuperquadricNode : SdfNode
{
    public SuperquadricNode(Vector3 radii, float exponent, Vector3 color)
    {
        // Radii take their absolute value and are floored at 1e-5, so the division in Evaluate
        // never divides by zero. Exponent is clamped to [0.25, 16].
        Radii = Max(Abs(radii), 1e-5f);
        Exponent = Math.Clamp(exponent, 0.25f, 16f);
        Color = color;
    }

    public Vector3 Radii { get; }
    public float Exponent { get; }
    public Vector3 Color { get; }
    public override string Name => "Superquadric";

    public override SdfSample Evaluate(Vector3 p)
    {
        var q = Abs(p) / Radii;
        var norm = MathF.Pow(MathF.Pow(q.X, Exponent) + MathF.Pow(q.Y, Exponent) + MathF.Pow(q.Z, Exponent), 1 / Exponent);
        // The generalised norm is 1 on the surface and below 1 inside. With Exponent 2 and radii
        // (2,1,1), p = (4,0,0) gives q = (2,0,0), norm 2 and d = (2 - 1) * 1 = 1, because the
        // offset is scaled by the smallest radius.
        var d = (norm - 1f) * MathF.Min(Radii.X, MathF.Min(Radii.Y, Radii.Z));
        return new SdfSample(d, Color, new Vector4(Abs(p), norm), 0f, 1f, -1f, -1f, -1f, -1f);
    }
}

public static class ArchimedeanPolyhedra
{
    public static PlaneHullNode Create(int type, float radius, float round, Vector3 color, int handedness = 0)
    {
        // Only types 11 and 12 read handedness. Types 8–10 go through HullFrom on permutation
        // sets, 5–7 truncate a base hull, and 0–4 reach the switch below.
        type = Math.Clamp(type, 0, 12);
        if (type == 11) return HullFrom(SnubCubeVertices(handedness), radius, color, round);
        if (type == 12) return HullFrom(SnubDodecahedronVertices(handedness), radius, color, round);
        if (type == 8) return HullFrom(SignedPermutations(1, 1 + MathF.Sqrt(2), 1 + 2 * MathF.Sqrt(2)), radius, color, round);
        if (type == 9) return HullFrom(EvenSignedPermutations(1, 1, 4.2360682f).Concat(EvenSignedPermutations(2.6180341f, 1.618034f, 3.236068f)).Concat(EvenSignedPermutations(3.618034f, 0, 2.6180341f)).ToArray(), radius, color, round);
        if (type == 10) { var p = .618034f; return HullFrom(EvenSignedPermutations(p, p, 4.618034f).Concat(EvenSignedPermutations(2 * p, 1.618034f, 4.236068f)).Concat(EvenSignedPermutations(p, 2.6180341f, 3.8541021f)).Concat(EvenSignedPermutations(2.236068f, 2, 3.618034f)).Concat(EvenSignedPermutations(1.618034f, 3, 3.236068f)).ToArray(), radius, color, round); }
        // Types 5 and 7 truncate an icosahedron and type 6 a dodecahedron, at fractions .4999, 1/3
        // and .2763932. The base hull is built with round 0, and round is applied only to the
        // truncated result.
        if (type == 5 || type == 6 || type == 7) return PolyhedronTruncation.FromHull(type == 6 ? HullFrom(DodecahedronVertices(), radius, color) : HullFrom(IcosahedronVertices(), radius, color), type == 5 ? .4999f : type == 6 ? .2763932f : 1f / 3f, round, color);
        // Only types 0–4 get here, so the default arm serves type 4 alone.
        var unit = type switch
        {
            0 => TruncatedTetrahedron(),
            1 => SignedPermutations(1, 1, 0),
            2 => SignedPermutations(MathF.Sqrt(2) - 1, 1, 1),
            3 => SignedPermutations(0, 1, 2),
            _ => SignedPermutations(1, 1, 1 + MathF.Sqrt(2)),
        };
        var max = unit.Max(p => p.Length());
        // Scales so the farthest vertex sits at radius. Permutations of (1,1,0) have max length
        // √2, so radius 1 gives scale ≈ 0.707. Both terms are floored at 1e-5 to avoid division by
        // zero.
        var scale = MathF.Max(radius, 1e-5f) / MathF.Max(max, 1e-5f);
        return new PlaneHullNode(ConvexHullPlanes.FromPoints(unit.Select(p => p * scale).ToArray(), 0.0001f), round, color);
    }

    /// <summary>
    /// Takes four alternate corners of the cube [-1,1]³. For each of their 6 pairs it adds the
    /// points one third of the way from each end, giving 12 vertices.
    /// </summary>
    private static Vector3[] TruncatedTetrahedron()
    {
        var basis = new[] { new Vector3(1, 1, 1), new Vector3(1, -1, -1), new Vector3(-1, 1, -1), new Vector3(-1, -1, 1) };
        var points = new List<Vector3>();
        for (var i = 0; i < basis.Length - 1; i++)
        for (var j = i + 1; j < basis.Length; j++)
        {
            points.Add(Vector3.Lerp(basis[i], basis[j], 1f / 3f));
            points.Add(Vector3.Lerp(basis[j], basis[i], 1f / 3f));
        }
        return points.ToArray();
    }

    /// <summary>
    /// Visits all 6 orderings; k = 3 - i - j is the leftover index because 0+1+2 = 3. With 8 sign
    /// choices that makes 48 candidates, and near-duplicates are dropped, so (1,1,0) collapses to
    /// 12 points.
    /// </summary>
    private static Vector3[] SignedPermutations(float x, float y, float z)
    {
        var raw = new[] { x, y, z };
        var result = new List<Vector3>();
        foreach (var i in Enumerable.Range(0, 3))
        foreach (var j in Enumerable.Range(0, 3))
        {
            if (j == i) continue;
            var k = 3 - i - j;
            foreach (var sx in new[] { -1f, 1f }) foreach (var sy in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
            {
                var point = new Vector3(sx * raw[i], sy * raw[j], sz * raw[k]);
                if (!result.Any(existing => Vector3.DistanceSquared(existing, point) < 1e-8f)) result.Add(point);
            }
        }
        return result.ToArray();
    }

    private static PlaneHullNode HullFrom(Vector3[] vertices, float radius, Vector3 color, float round = 0)
    {
        // Uses the same farthest-vertex-to-radius scaling as the tail of Create. round defaults to
        // 0 for the truncation bases.
        var scale = MathF.Max(radius, 1e-5f) / MathF.Max(vertices.Max(point => point.Length()), 1e-5f);
        return new PlaneHullNode(ConvexHullPlanes.FromPoints(vertices.Select(point => point * scale).ToArray(), 0.0001f), round, color);
    }

    /// <summary>
    /// Like SignedPermutations but with only the 3 cyclic orderings, so at most 24 points. A zero
    /// coordinate halves that count through the duplicate check.
    /// </summary>
    private static Vector3[] EvenSignedPermutations(float x, float y, float z)
    {
        var raw = new[] { x, y, z };
        var result = new List<Vector3>();
        foreach (var order in new[] { new[] { 0, 1, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 } })
        foreach (var sx in new[] { -1f, 1f })
        foreach (var sy in new[] { -1f, 1f })
        foreach (var sz in new[] { -1f, 1f })
        {
            var point = new Vector3(sx * raw[order[0]], sy * raw[order[1]], sz * raw[order[2]]);
            if (!result.Any(existing => Vector3.DistanceSquared(existing, point) < 1e-8f)) result.Add(point);
        }
        return result.ToArray();
    }

    /// <summary>
    /// 12 vertices in three groups of 4, cycling the 0, ±1 and ±phi coordinates through the axes.
    /// </summary>
    private static Vector3[] IcosahedronVertices()
    {
        const float phi = 1.618033988749894848f;
        var vertices = new List<Vector3>();
        foreach (var y in new[] { -1f, 1f }) foreach (var z in new[] { -phi, phi }) vertices.Add(new Vector3(0f, y, z));
        foreach (var x in new[] { -1f, 1f }) foreach (var y in new[] { -phi, phi }) vertices.Add(new Vector3(x, y, 0f));
        foreach (var x in new[] { -phi, phi }) foreach (var z in new[] { -1f, 1f }) vertices.Add(new Vector3(x, 0f, z));
        return vertices.ToArray();
    }

    /// <summary>
    /// 8 cube corners plus 12 points that cycle (0, ±inv, ±phi) through the axes, 20 in all.
    /// </summary>
    private static Vector3[] DodecahedronVertices()
    {
        const float inv = 0.618033988749894848f, phi = 1.618033988749894848f;
        var vertices = new List<Vector3>();
        foreach (var x in new[] { -1f, 1f }) foreach (var y in new[] { -1f, 1f }) foreach (var z in new[] { -1f, 1f }) vertices.Add(new Vector3(x, y, z));
        foreach (var a in new[] { -1f, 1f }) foreach (var b in new[] { -1f, 1f })
        {
            vertices.Add(new Vector3(0f, a * inv, b * phi));
            vertices.Add(new Vector3(a * inv, b * phi, 0f));
            vertices.Add(new Vector3(a * phi, 0f, b * inv));
        }
        return vertices.ToArray();
    }

    private static Vector3[] SnubCubeVertices(int handedness)
    {
        const float z = 1.839286755214161f;
        float[] raw = { 1f, .5436890126920763f, z };
        var vertices = new List<Vector3>();
        foreach (var order in new[] { new[] { 0, 1, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 0, 2, 1 }, new[] { 2, 1, 0 }, new[] { 1, 0, 2 } })
        {
            // The first three orders are cyclic and keep sign patterns with 0 or 2 positive
            // components. The last three keep patterns with 1 or 3. Each order contributes 4
            // points, so the result has 24, with no duplicate check.
            var evenOrder = order is { Length: 3 } && ((order[0] == 0 && order[1] == 1 && order[2] == 2) || (order[0] == 1 && order[1] == 2 && order[2] == 0) || (order[0] == 2 && order[1] == 0 && order[2] == 1));
            foreach (var sx in new[] { -1f, 1f }) foreach (var sy in new[] { -1f, 1f }) foreach (var sz in new[] { -1f, 1f })
            {
                var positiveCount = (sx > 0 ? 1 : 0) + (sy > 0 ? 1 : 0) + (sz > 0 ? 1 : 0);
                if (evenOrder && positiveCount % 2 != 0) continue;
                if (!evenOrder && positiveCount % 2 != 1) continue;
                var point = new Vector3(sx * raw[order[0]], sy * raw[order[1]], sz * raw[order[2]]);
                // Any handedness other than 0 mirrors X, which gives the mirror-image solid.
                vertices.Add(handedness == 0 ? point : new Vector3(-point.X, point.Y, point.Z));
            }
        }
        return vertices.ToArray();
    }

    private static Vector3[] SnubDodecahedronVertices(int handedness)
    {
        var seeds = new[] { new Vector3(-.66184205f, .7496433f, 4.1941075f), new Vector3(-.38578743f, 3.492373f, 2.4990077f), new Vector3(1.2860591f, 1.1354308f, 3.955678f), new Vector3(1.4566703f, 2.8305306f, 2.9080484f), new Vector3(-1.6951001f, 2.2063136f, 3.2938359f) };
        var vertices = new List<Vector3>();
        foreach (var seed in seeds)
        foreach (var order in new[] { new[] { 0, 1, 2 }, new[] { 1, 2, 0 }, new[] { 2, 0, 1 } })
        foreach (var sx in new[] { -1f, 1f })
        foreach (var sy in new[] { -1f, 1f })
        foreach (var sz in new[] { -1f, 1f })
        {
            // 5 seeds × 3 cyclic orders × 4 sign patterns with an even number of negatives gives
            // 60 vertices. As in the snub cube, a non-zero handedness mirrors X.
            if (((sx < 0 ? 1 : 0) + (sy < 0 ? 1 : 0) + (sz < 0 ? 1 : 0)) % 2 != 0) continue;
            var point = new Vector3(sx * seed[order[0]], sy * seed[order[1]], sz * seed[order[2]]);
            vertices.Add(handedness == 0 ? point : new Vector3(-point.X, point.Y, point.Z));
        }
        return vertices.ToArray();
    }
}

public static class CatalanPolyhedra
{
    /// <summary>
    /// Builds the Archimedean hull at radius 1 with no rounding, then passes the radius (floored at
    /// 1e-5) and round to PolyhedronDual.FromHull.
    /// </summary>
    public static PlaneHullNode Create(int type, float radius, float round, Vector3 color, int handedness = 0) =>
        PolyhedronDual.FromHull(ArchimedeanPolyhedra.Create(type, 1f, 0f, color, handedness), MathF.Max(radius, 1e-5f), round, color);
}
