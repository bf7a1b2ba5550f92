/*
 * Builds distance primitives centred on the origin. Each constructor clamps its sizes to small
 * positive minimums, so zero or negative parameters still give a finite shape. Each `Evaluate`
 * computes a signed distance from the point `p`, negative inside. It passes that distance with the
 * colour and further values to `SdfSample`. Several shapes use `Abs(p)` to fold the point into one
 * octant. The polyhedra take the largest of several plane distances, and the boxes and prisms
 * combine side and cap distances with `max`.
 */
using System.Numerics;

namespace JalreTro.Core;

/// <summary>Exact sphere.</summary>
public sealed class SphereNode : SdfNode
{
    public SphereNode(float radius, Vector3 color) { Radius = MathF.Max(radius, 1e-6f); Color = color; }
    public float Radius { get; }
    public Vector3 Color { get; }
    public override string Name => "Sphere";
    /// <summary>
    /// Distance is `|p|` minus the radius, so with radius 1 the point (3,0,0) gives 2.
    /// </summary>
    public override SdfSample Evaluate(Vector3 p)
        => new(p.Length() - Radius, Color, new(Abs(p), p.Length()), 0, 1, -1, -1, -1, -1);
}

/// <summary>Exact rounded box.</summary>
public sealed class BoxNode : SdfNode
{
    public BoxNode(Vector3 halfSize, float round, Vector3 color) { _halfSize = Max(Abs(halfSize), 1e-6f); _round = MathF.Max(0, round); Color = color; }
    private readonly Vector3 _halfSize;
    private readonly float _round;
    public Vector3 HalfSize => _halfSize;
    public float Round => _round;
    public Vector3 Color { get; }
    public override string Name => "Box";
    public override SdfSample Evaluate(Vector3 p)
    {
        // `q` holds the per-axis excess over the half size. Positive parts give the outside
        // distance, and the largest part, capped at 0, gives the inside depth. With half size
        // (1,1,1), the point (2,0,0) gives q=(1,-1,-1) and distance 1, while the origin gives -1.
        // `_round` then grows the box outward.
        var q = Abs(p) - _halfSize; var d = Max(q, 0).Length() + MathF.Min(MathF.Max(q.X, MathF.Max(q.Y, q.Z)), 0) - _round;
        return new(d, Color, new(Abs(p), q.Length()), 0, 1);
    }
}

/// <summary>Half-space bounded by a plane with a normalised normal.</summary>
public sealed class PlaneNode : SdfNode
{
    /// <summary>
    /// A zero normal falls back to `UnitZ`. Unlike `PolyhedronPlane.Normalized`, the offset is not
    /// rescaled, so normal (0,0,5) with offset 1 gives the plane z = -1.
    /// </summary>
    public PlaneNode(Vector3 normal, float offset, Vector3 color) { _normal = normal.LengthSquared() < 1e-12f ? Vector3.UnitZ : Vector3.Normalize(normal); Offset = offset; Color = color; }
    private readonly Vector3 _normal;
    public Vector3 Normal => _normal;
    public float Offset { get; }
    public Vector3 Color { get; }
    public override string Name => "Plane";
    /// <summary>
    /// The distance is positive on the side the normal points to.
    /// </summary>
    public override SdfSample Evaluate(Vector3 p) => new(Vector3.Dot(p, _normal) + Offset, Color, new(Abs(p), 0), 0, 1);
}

/// <summary>A proper torus with finite major and minor radii.</summary>
public sealed class TorusNode : SdfNode
{
    public TorusNode(float majorRadius, float minorRadius, Vector3 color) { _major = MathF.Max(majorRadius, 1e-6f); _minor = MathF.Max(minorRadius, 1e-6f); Color = color; }
    private readonly float _major, _minor;
    public float MajorRadius => _major;
    public float MinorRadius => _minor;
    public Vector3 Color { get; }
    public override string Name => "Torus";
    public override SdfSample Evaluate(Vector3 p)
    {
        // The ring lies in the XY plane around the Z axis. `q` is the offset from the nearest
        // point of the major circle: with major radius 2 and minor radius 0.5, the point (2,0,0)
        // gives q=(0,0) and distance -0.5.
        var q = new Vector2(new Vector2(p.X, p.Y).Length() - _major, p.Z);
        return new(q.Length() - _minor, Color, new(Abs(p), q.Length()), 0, 1);
    }
}

/// <summary>Finite capsule between two points.</summary>
public sealed class CapsuleNode : SdfNode
{
    public CapsuleNode(Vector3 a, Vector3 b, float radius, Vector3 color) { A = a; _ab = b - a; _radius = MathF.Max(radius, 1e-6f); Color = color; B = b; }
    public Vector3 A { get; }
    public Vector3 B { get; }
    private readonly Vector3 _ab;
    private readonly float _radius;
    public float Radius => _radius;
    public Vector3 Color { get; }
    public override string Name => "Capsule";
    public override SdfSample Evaluate(Vector3 p)
    {
        var pa = p - A;
        // `t` is the projection of `p` onto segment AB, clamped to [0,1]. The 1e-12 floor keeps
        // the division finite when A equals B, and the capsule then becomes a sphere at A.
        var t = Math.Clamp(Vector3.Dot(pa, _ab) / MathF.Max(Vector3.Dot(_ab, _ab), 1e-12f), 0, 1);
        return new((pa - _ab * t).Length() - _radius, Color, new(Abs(p), t), 0, 1);
    }
}

/// <summary>Finite cylinder with caps.</summary>
public sealed class CylinderNode : SdfNode
{
    public CylinderNode(float radius, float halfHeight, Vector3 color) { _radius = MathF.Max(radius, 1e-6f); _halfHeight = MathF.Max(halfHeight, 1e-6f); Color = color; }
    private readonly float _radius, _halfHeight;
    public float Radius => _radius;
    public float HalfHeight => _halfHeight;
    public Vector3 Color { get; }
    public override string Name => "Cylinder";
    public override SdfSample Evaluate(Vector3 p)
    {
        // The Z axis is the cylinder axis. `d` holds the radial excess and the height excess.
        var d = new Vector2(new Vector2(p.X, p.Y).Length() - _radius, MathF.Abs(p.Z) - _halfHeight);
        // Radius 1, half height 1 and the point (2,0,2) give d=(1,1) and distance about 1.414. The
        // origin gives -1.
        return new(MathF.Min(MathF.Max(d.X, d.Y), 0) + new Vector2(MathF.Max(d.X, 0), MathF.Max(d.Y, 0)).Length(), Color, new(Abs(p), d.Length()), 0, 1);
    }
}

/// <summary>Finite cone joining two circular caps.</summary>
public sealed class CappedConeNode : SdfNode
{
    public CappedConeNode(float radiusBottom, float radiusTop, float halfHeight, Vector3 color)
    { RadiusBottom = MathF.Max(radiusBottom, 1e-5f); RadiusTop = MathF.Max(radiusTop, 1e-5f); HalfHeight = MathF.Max(halfHeight, 1e-5f); Color = color; }
    public float RadiusBottom { get; }
    public float RadiusTop { get; }
    public float HalfHeight { get; }
    public Vector3 Color { get; }
    public override string Name => "CappedCone";
    public override SdfSample Evaluate(Vector3 p)
    {
        var radius = new Vector2(p.X, p.Y).Length();
        // `t` maps z from -HalfHeight to +HalfHeight onto 0..1, so the bottom radius sits at
        // negative z.
        var t = Math.Clamp((p.Z + HalfHeight) / (2 * HalfHeight), 0, 1);
        var rAtZ = RadiusBottom + (RadiusTop - RadiusBottom) * t;
        // The radial and height excesses are combined with `max`. With bottom radius 2, top radius
        // 1 and half height 1, the origin has rAtZ 1.5 and distance max(-1.5,-1) = -1.
        var d = MathF.Max(radius - rAtZ, MathF.Abs(p.Z) - HalfHeight);
        return new(d, Color, new(Abs(p), radius), 0, 1);
    }
}

/// <summary>Vertical hexagonal prism with flat side faces.</summary>
public sealed class HexPrismNode : SdfNode
{
    public HexPrismNode(float radius, float halfHeight, Vector3 color)
    { Radius = MathF.Max(radius, 1e-5f); HalfHeight = MathF.Max(halfHeight, 1e-5f); Color = color; }
    public float Radius { get; }
    public float HalfHeight { get; }
    public Vector3 Color { get; }
    public override string Name => "HexPrism";
    public override SdfSample Evaluate(Vector3 p)
    {
        var q = Abs(p);
        // Folding with `Abs` lets two face terms stand for all six sides. `Radius` is the distance
        // from the axis to a flat face; the point (0,Radius,0) gives 0.
        var hex = MathF.Max(q.X * .8660254f + q.Y * .5f, q.Y) - Radius;
        return new(MathF.Max(hex, q.Z - HalfHeight), Color, new(q, hex), 0, 1);
    }
}

/// <summary>Three-sided prism with flat side faces.</summary>
public sealed class TriPrismNode : SdfNode
{
    public TriPrismNode(float radius, float halfHeight, Vector3 color)
    { Radius = MathF.Max(radius, 1e-5f); HalfHeight = MathF.Max(halfHeight, 1e-5f); Color = color; }
    public float Radius { get; }
    public float HalfHeight { get; }
    public Vector3 Color { get; }
    public override string Name => "TriPrism";
    public override SdfSample Evaluate(Vector3 p)
    {
        var q = new Vector2(p.X, p.Y);
        // The XY plane is not folded here, because three half-planes form the triangle. The `q.Y`
        // term puts one flat face at y = Radius.
        var tri = MathF.Max(MathF.Max(q.Y, -.5f * q.Y + .8660254f * q.X), -.5f * q.Y - .8660254f * q.X) - Radius;
        // Only z is folded, and the caps at ±HalfHeight are intersected with `max`.
        return new(MathF.Max(tri, MathF.Abs(p.Z) - HalfHeight), Color, new(Abs(p), tri), 0, 1);
    }
}

/// <summary>Exact capsule-swept torus, the classical SDF Link.</summary>
public sealed class LinkNode : SdfNode
{
    public LinkNode(float majorRadius, float minorRadius, float halfLength, Vector3 color)
    { MajorRadius = MathF.Max(majorRadius, 1e-5f); MinorRadius = MathF.Max(minorRadius, 1e-5f); HalfLength = MathF.Max(halfLength, 0); Color = color; }
    public float MajorRadius { get; }
    public float MinorRadius { get; }
    public float HalfLength { get; }
    public Vector3 Color { get; }
    public override string Name => "Link";
    public override SdfSample Evaluate(Vector3 p)
    {
        // Clamping |y| − HalfLength at 0 stretches a torus along Y. With HalfLength 1, any point
        // with |y| <= 1 is measured like the torus at y = 0.
        var q = new Vector3(p.X, MathF.Max(MathF.Abs(p.Y) - HalfLength, 0), p.Z);
        // As for `TorusNode`, the ring lies in the XY plane and z forms the second component of
        // the cross-section.
        var ring = new Vector2(q.X, q.Y); ring = new(ring.Length() - MajorRadius, q.Z);
        return new(ring.Length() - MinorRadius, Color, new(Abs(p), q.Length()), 0, 1);
    }
}

/// <summary>Regular tetrahedron as the exact intersection of four distance planes.</summary>
public sealed class TetrahedronNode : SdfNode
{
    public TetrahedronNode(float radius, Vector3 color) { Radius = MathF.Max(radius, 1e-5f); Color = color; }
    public float Radius { get; }
    public Vector3 Color { get; }
    public override string Name => "Tetrahedron";
    public override SdfSample Evaluate(Vector3 p)
    {
        // `s` makes each of the four face normals unit length, so `Radius` is the distance from
        // the origin to every face.
        var s = 1 / MathF.Sqrt(3);
        var d = MathF.Max(MathF.Max(Vector3.Dot(p, new(s, s, s)), Vector3.Dot(p, new(s, -s, -s))), MathF.Max(Vector3.Dot(p, new(-s, s, -s)), Vector3.Dot(p, new(-s, -s, s)))) - Radius;
        return new(d, Color, new(Abs(p), d), 0, 1);
    }
}

/// <summary>Regular octahedron expressed by its eight support planes.</summary>
public sealed class OctahedronNode : SdfNode
{
    public OctahedronNode(float radius, Vector3 color) { Radius = MathF.Max(radius, 1e-5f); Color = color; }
    public float Radius { get; }
    public Vector3 Color { get; }
    public override string Name => "Octahedron";
    public override SdfSample Evaluate(Vector3 p)
    {
        // The faces satisfy |x|+|y|+|z| = Radius, so vertices sit at ±Radius on the axes. The
        // factor turns that sum into a distance, and (Radius,0,0) gives 0.
        var d = (MathF.Abs(p.X) + MathF.Abs(p.Y) + MathF.Abs(p.Z) - Radius) * .57735026f;
        return new(d, Color, new(Abs(p), d), 0, 1);
    }
}

/// <summary>Regular dodecahedron expressed by its twelve support planes.</summary>
public sealed class DodecahedronNode : SdfNode
{
    public DodecahedronNode(float radius, Vector3 color) { Radius = MathF.Max(radius, 1e-5f); Color = color; }
    public float Radius { get; }
    public Vector3 Color { get; }
    public override string Name => "Dodecahedron";
    public override SdfSample Evaluate(Vector3 p)
    {
        var q = Abs(p);
        // After folding, three normals cover all faces, since each has one zero component and its
        // two nonzero components take four sign pairs: 3 × 4 = 12. They use the same 1.618034
        // value that the icosahedron code names `phi`.
        var a = Vector3.Normalize(new(0, 1, 1.618034f)); var b = Vector3.Normalize(new(1, 1.618034f, 0)); var c = Vector3.Normalize(new(1.618034f, 0, 1));
        // `Radius` is the distance from the origin to each face.
        var d = MathF.Max(Vector3.Dot(q, a), MathF.Max(Vector3.Dot(q, b), Vector3.Dot(q, c))) - Radius;
        return new(d, Color, new(q, d), 0, 1);
    }
}

/// <summary>Regular icosahedron expressed by its twenty support planes.</summary>
public sealed class IcosahedronNode : SdfNode
{
    public IcosahedronNode(float radius, Vector3 color) { Radius = MathF.Max(radius, 1e-5f); Color = color; }
    public float Radius { get; }
    public Vector3 Color { get; }
    public override string Name => "Icosahedron";
    public override SdfSample Evaluate(Vector3 p)
    {
        var q = Abs(p); var phi = 1.618034f; var invPhi = .618034f;
        // After folding, (1,1,1) stands for eight faces through its sign patterns, and each of the
        // other three normals stands for four, giving twenty.
        var n1 = Vector3.Normalize(new(1, 1, 1)); var n2 = Vector3.Normalize(new(0, invPhi, phi)); var n3 = Vector3.Normalize(new(invPhi, phi, 0));
        var d = MathF.Max(Vector3.Dot(q, n1), MathF.Max(Vector3.Dot(q, n2), MathF.Max(Vector3.Dot(q, n3), Vector3.Dot(q, Vector3.Normalize(new(phi, 0, invPhi)))))) - Radius;
        return new(d, Color, new(q, d), 0, 1);
    }
}
