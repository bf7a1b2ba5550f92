/*
 * Signed-distance primitives built around the origin. Each constructor clamps its sizes to small
 * positive minimums, and some also clamp counts, angles or rounding. Evaluate returns an SdfSample
 * holding the distance, the color and a Vector4 made of Abs(p) plus a per-shape scalar. Most
 * shapes put that scalar equal to the distance. Round, pyramid, cone and prism shapes use Z as
 * their axis. RegularAntiprism does not evaluate directly: it builds corner points and hands them
 * to ConvexHullPlanes to get a PlaneHullNode.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class EllipsoidNode : SdfNode
{
    public EllipsoidNode(Vector3 radii, Vector3 color)
    {
        Radii = Max(Abs(radii), 1e-5f);
        Color = color;
    }

    public Vector3 Radii { get; }
    public Vector3 Color { get; }
    public override string Name => "Ellipsoid";

    public override SdfSample Evaluate(Vector3 p)
    {
        // k0 is the point's scaled radius, which is 1 on the surface. Dividing k0(k0 - 1) by k1
        // turns it into an approximate Euclidean distance. Example: radii (2,2,2) and p = (4,0,0)
        // give k0 = 2 and k1 = 1, so the distance is 2.
        float k0 = (p / Radii).Length();
        float k1 = (p / (Radii * Radii)).Length();
        // The 1e-6 floor on k1 avoids a division by zero at the centre.
        return new SdfSample(k0 * (k0 - 1f) / MathF.Max(k1, 1e-6f), Color, new Vector4(Abs(p), k0));
    }
}

public sealed class RoundedCylinderNode : SdfNode
{
    public RoundedCylinderNode(float radius, float halfHeight, float round, Vector3 color)
    {
        Radius = MathF.Max(radius, 1e-5f);
        HalfHeight = MathF.Max(halfHeight, 1e-5f);
        // Round is capped at the smaller of radius and half height, so the inner core sizes below
        // never go negative.
        Round = Math.Clamp(round, 0f, MathF.Min(Radius, HalfHeight));
        Color = color;
    }

    public float Radius { get; }
    public float HalfHeight { get; }
    public float Round { get; }
    public Vector3 Color { get; }
    public override string Name => "RoundedCylinder";

    public override SdfSample Evaluate(Vector3 p)
    {
        // d is the point's offset from a core cylinder shrunk by Round on every side. The result
        // below is a 2D box distance minus Round. Example: Radius 1, HalfHeight 2, Round 0.2 and p
        // = (0,0,3) give d = (-0.8, 1.2), so the distance is 1.2 - 0.2 = 1.
        var d = new Vector2(new Vector2(p.X, p.Y).Length() - Radius + Round, MathF.Abs(p.Z) - HalfHeight + Round);
        var outside = new Vector2(MathF.Max(d.X, 0f), MathF.Max(d.Y, 0f));
        return new SdfSample(MathF.Min(MathF.Max(d.X, d.Y), 0f) + outside.Length() - Round, Color,
            new Vector4(Abs(p), d.Length()));
    }
}

public sealed class CappedTorusNode : SdfNode
{
    public CappedTorusNode(float majorRadius, float minorRadius, float capAngleDegrees, Vector3 color)
    {
        MajorRadius = MathF.Max(majorRadius, 1e-5f);
        MinorRadius = MathF.Max(minorRadius, 1e-5f);
        // The cap angle is stored in radians after being clamped to ±180 degrees.
        CapAngle = Math.Clamp(capAngleDegrees, -180f, 180f) * MathF.PI / 180f;
        Color = color;
    }

    public float MajorRadius { get; }
    public float MinorRadius { get; }
    public float CapAngle { get; }
    public Vector3 Color { get; }
    public override string Name => "CappedTorus";

    public override SdfSample Evaluate(Vector3 p)
    {
        // Mirroring X makes the arc symmetric about the Y axis.
        p.X = MathF.Abs(p.X);
        var sincos = new Vector2(MathF.Sin(CapAngle), MathF.Cos(CapAngle));
        var xy = new Vector2(p.X, p.Y);
        // On one side of the cap direction, k is the projection onto the end direction (sin, cos).
        // The distance formula then measures to the arc's end point R·(sin, cos, 0). Otherwise k
        // is the planar radius, and the same formula reduces to sqrt((|xy| - R)² + z²), the
        // distance to the full ring.
        float k = sincos.Y * p.X > sincos.X * p.Y ? Vector2.Dot(xy, sincos) : xy.Length();
        float distance = MathF.Sqrt(Vector3.Dot(p, p) + MajorRadius * MajorRadius - 2f * MajorRadius * k) - MinorRadius;
        return new SdfSample(distance, Color, new Vector4(Abs(p), k));
    }
}

public sealed class SquarePyramidNode : SdfNode
{
    public SquarePyramidNode(float baseHalfSize, float halfHeight, Vector3 color)
    {
        BaseHalfSize = MathF.Max(baseHalfSize, 1e-5f);
        HalfHeight = MathF.Max(halfHeight, 1e-5f);
        Color = color;
    }

    public float BaseHalfSize { get; }
    public float HalfHeight { get; }
    public Vector3 Color { get; }
    public override string Name => "SquarePyramid";

    public override SdfSample Evaluate(Vector3 p)
    {
        // The side planes satisfy |x| + slope·z = BaseHalfSize/2. At z = -HalfHeight this gives
        // |x| = BaseHalfSize, and at z = +HalfHeight it gives |x| = 0. So the base has half-width
        // BaseHalfSize and the apex sits at the top.
        float slope = BaseHalfSize / (2f * HalfHeight);
        float inverseLength = 1f / MathF.Sqrt(1f + slope * slope);
        float distance = MathF.Max(p.Z - HalfHeight, -p.Z - HalfHeight);
        // Each plane term is normalised by 1/sqrt(1 + slope²). Taking the max of the plane
        // distances is exact near faces, but outside near edges and corners it gives a lower
        // bound.
        distance = MathF.Max(distance, (MathF.Abs(p.X) + slope * p.Z - BaseHalfSize * 0.5f) * inverseLength);
        distance = MathF.Max(distance, (MathF.Abs(p.Y) + slope * p.Z - BaseHalfSize * 0.5f) * inverseLength);
        return new SdfSample(distance, Color, new Vector4(Abs(p), distance));
    }
}

public sealed class CutSphereNode : SdfNode
{
    public CutSphereNode(float radius, float cutHeight, Vector3 color)
    {
        Radius = MathF.Max(radius, 1e-5f);
        // CutHeight is not clamped. A value at or below -Radius leaves nothing, and a value at or
        // above Radius leaves the whole sphere.
        CutHeight = cutHeight;
        Color = color;
    }

    public float Radius { get; }
    public float CutHeight { get; }
    public Vector3 Color { get; }
    public override string Name => "CutSphere";

    public override SdfSample Evaluate(Vector3 p)
    {
        // The sphere is intersected with the half-space z <= CutHeight.
        float distance = MathF.Max(p.Length() - Radius, p.Z - CutHeight);
        return new SdfSample(distance, Color, new Vector4(Abs(p), distance));
    }
}

public sealed class HollowSphereNode : SdfNode
{
    public HollowSphereNode(float radius, float thickness, Vector3 color)
    {
        Radius = MathF.Max(radius, 1e-5f);
        Thickness = MathF.Max(thickness, 1e-5f);
        Color = color;
    }

    public float Radius { get; }
    public float Thickness { get; }
    public Vector3 Color { get; }
    public override string Name => "HollowSphere";

    public override SdfSample Evaluate(Vector3 p)
    {
        // The result is a shell spanning Radius ± Thickness. Example: radius 1 and thickness 0.1
        // give a solid from 0.9 to 1.1.
        float distance = MathF.Abs(p.Length() - Radius) - Thickness;
        return new SdfSample(distance, Color, new Vector4(Abs(p), distance));
    }
}

public sealed class RoundedConeNode : SdfNode
{
    public RoundedConeNode(float bottomRadius, float topRadius, float halfHeight, float round, Vector3 color)
    {
        BottomRadius = MathF.Max(bottomRadius, 1e-5f);
        TopRadius = MathF.Max(topRadius, 1e-5f);
        HalfHeight = MathF.Max(halfHeight, 1e-5f);
        // Rounding cannot exceed either radius or the half height, which keeps the shrunken core
        // values below positive.
        Round = Math.Clamp(round, 0f, MathF.Min(MathF.Min(BottomRadius, TopRadius), HalfHeight));
        Color = color;
    }

    public float BottomRadius { get; }
    public float TopRadius { get; }
    public float HalfHeight { get; }
    public float Round { get; }
    public Vector3 Color { get; }
    public override string Name => "RoundedCone";

    public override SdfSample Evaluate(Vector3 p)
    {
        float height = MathF.Max(HalfHeight - Round, 1e-5f);
        float bottom = MathF.Max(BottomRadius - Round, 1e-5f);
        float top = MathF.Max(TopRadius - Round, 1e-5f);
        // The core is the tangent hull of a sphere of radius bottom centred at z = -height and a
        // sphere of radius top centred at z = +height. cp is the point in (radial,
        // height-above-bottom-centre) coordinates.
        var cp = new Vector2(new Vector2(p.X, p.Y).Length(), p.Z + height);
        float delta = (bottom - top) / (2f * height);
        // delta is the sine of the side's slant and s its cosine. The floor keeps the square root
        // real when the radius difference exceeds the centre distance.
        float s = MathF.Sqrt(MathF.Max(1f - delta * delta, 1e-6f));
        float crossing = Vector2.Dot(cp, new Vector2(-delta, s));
        float distance;
        // crossing measures how far along the slanted side the point projects. Below zero the
        // bottom sphere is nearest, and past s·2·height the top sphere is nearest. In between, the
        // straight side is nearest.
        if (crossing < 0f)
        {
            distance = cp.Length() - bottom;
        }
        else if (crossing > s * 2f * height)
        {
            distance = (cp - new Vector2(0f, 2f * height)).Length() - top;
        }
        else
        {
            distance = Vector2.Dot(cp, new Vector2(s, delta)) - bottom;
        }
        // After the core distance, Round inflates the core back out.
        distance -= Round;
        return new SdfSample(distance, Color, new Vector4(Abs(p), distance));
    }
}

public sealed class SolidAngleNode : SdfNode
{
    public SolidAngleNode(float radius, float halfAngleDegrees, Vector3 color)
    {
        Radius = MathF.Max(radius, 1e-5f);
        // The half-angle is kept between 1 and 89 degrees, which keeps both its sine and cosine
        // away from zero.
        HalfAngle = Math.Clamp(halfAngleDegrees, 1f, 89f) * MathF.PI / 180f;
        Color = color;
    }

    public float Radius { get; }
    public float HalfAngle { get; }
    public Vector3 Color { get; }
    public override string Name => "SolidAngle";

    public override SdfSample Evaluate(Vector3 p)
    {
        // The first term is zero on a cone with its apex at the origin opening toward +Z. For
        // example, at 45 degrees the point (1,0,1) gives cos·1 - sin·1 = 0. The sphere term caps
        // the cone at Radius.
        float distance = MathF.Max(
            MathF.Cos(HalfAngle) * new Vector2(p.X, p.Y).Length() - MathF.Sin(HalfAngle) * p.Z,
            p.Length() - Radius);
        return new SdfSample(distance, Color, new Vector4(Abs(p), distance));
    }
}

public sealed class RegularPrismNode : SdfNode
{
    public RegularPrismNode(int sides, float radius, float halfHeight, float rotationDegrees, Vector3 color)
    {
        Sides = Math.Clamp(sides, 3, 32);
        Radius = MathF.Max(radius, 1e-5f);
        HalfHeight = MathF.Max(halfHeight, 1e-5f);
        Rotation = rotationDegrees * MathF.PI / 180f;
        Color = color;
    }

    public int Sides { get; }
    public float Radius { get; }
    public float HalfHeight { get; }
    public float Rotation { get; }
    public Vector3 Color { get; }
    public override string Name => "RegularPrism";

    public override SdfSample Evaluate(Vector3 p)
    {
        float shape = float.MinValue;
        for (int i = 0; i < Sides; i++)
        {
            // Face normals sit halfway between vertex directions, so vertices fall at angles
            // Rotation + i·2π/Sides.
            float angle = Rotation + (i + 0.5f) * MathF.Tau / Sides;
            // Radius·cos(π/Sides) is the apothem, which makes Radius the distance to the vertices.
            // Example: 4 sides with radius √2 give faces 1 from the centre.
            shape = MathF.Max(shape, p.X * MathF.Cos(angle) + p.Y * MathF.Sin(angle) - Radius * MathF.Cos(MathF.PI / Sides));
        }
        shape = MathF.Max(shape, MathF.Abs(p.Z) - HalfHeight);
        return new SdfSample(shape, Color, new Vector4(Abs(p), shape));
    }
}

public static class RegularAntiprism
{
    public static PlaneHullNode Create(int sides, float radius, float halfHeight, float rotationDegrees, float round, Vector3 color)
    {
        sides = Math.Clamp(sides, 3, 32);
        radius = MathF.Max(radius, 1e-5f);
        halfHeight = MathF.Max(halfHeight, 1e-5f);
        float rotation = rotationDegrees * MathF.PI / 180f;
        var points = new List<Vector3>();
        for (int i = 0; i < sides; i++)
        {
            // Each step adds a top-ring point at z = +halfHeight. It then adds a bottom-ring point
            // turned half a step further, so the two rings alternate and the hull has triangular
            // sides.
            float angle = rotation + i * MathF.Tau / sides;
            points.Add(new Vector3(radius * MathF.Cos(angle), radius * MathF.Sin(angle), halfHeight));
            angle += MathF.PI / sides;
            points.Add(new Vector3(radius * MathF.Cos(angle), radius * MathF.Sin(angle), -halfHeight));
        }
        // The 2·sides points are handed to ConvexHullPlanes to get the bounding planes. round and
        // color pass through to the node.
        return new PlaneHullNode(ConvexHullPlanes.FromPoints(points, 0.0001f), round, color);
    }
}
