/*
 * Computes Mandelbox, Kali set and Sierpinski distance estimates as SdfNodes. Each constructor
 * clamps its parameters once. Evaluate then runs a fixed number of folding iterations while
 * tracking a derivative dr that measures how far the map has stretched space, and divides the
 * final radius by it. Mandelbox and Kali share the box fold and sphere fold steps; Sierpinski uses
 * plane reflections and a uniform scale about an offset.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class MandelboxNode(int iterations, float scale, float foldLimit, float minRadius, float fixedRadius, Vector3 julia, Vector3 color, Vector3 boxFoldCenter = default, Vector3 sphereFoldCenter = default, Vector3 axisScale = default, Vector3 rotationRadians = default, bool juliaMode = false) : SdfNode
{
    public int Iterations { get; } = Math.Clamp(iterations, 1, 32);
    public float Scale { get; } = Math.Clamp(scale, -8f, 8f);
    public float FoldLimit { get; } = MathF.Max(foldLimit, .01f);
    public float MinRadius { get; } = MathF.Max(minRadius, .01f);
    /// <summary>
    /// Forced above the clamped MinRadius, so fixedMin &gt; min and the sphere fold factor is at
    /// least 1; minRadius .5 with fixedRadius .3 gives .501.
    /// </summary>
    public float FixedRadius { get; } = MathF.Max(fixedRadius, MathF.Max(minRadius, .01f) + .001f);
    public Vector3 Julia { get; } = julia;
    public Vector3 Color { get; } = color;
    public Vector3 BoxFoldCenter { get; } = boxFoldCenter;
    public Vector3 SphereFoldCenter { get; } = sphereFoldCenter;
    public Vector3 AxisScale { get; } = axisScale == Vector3.Zero ? Vector3.One : Vector3.Max(Vector3.Abs(axisScale), new Vector3(.001f));
    public Vector3 RotationRadians { get; } = rotationRadians;
    public bool JuliaMode { get; } = juliaMode;
    public override string Name => "Mandelbox";
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector3 z = p;
        float dr = 1, min = MinRadius * MinRadius, fixedMin = FixedRadius * FixedRadius;
        Vector4 trap = new(float.MaxValue);
        // In Julia mode every point shares one constant; otherwise the sample point itself,
        // shifted by Julia, is added each iteration.
        Vector3 c = JuliaMode ? Julia : p + Julia;
        // The derivative uses the largest axis scale as a bound on stretching.
        float maxScale = MathF.Max(AxisScale.X, MathF.Max(AxisScale.Y, AxisScale.Z));
        for (int i = 0; i < Iterations; i++)
        {
            Vector3 local = z - BoxFoldCenter;
            // Reflects each coordinate beyond ±FoldLimit back inside, around BoxFoldCenter: with
            // limit 1, 1.5 becomes .5 and -1.2 becomes -.8.
            z = Vector3.Clamp(local, new(-FoldLimit), new(FoldLimit)) * 2f - local + BoxFoldCenter;
            Vector3 sphereLocal = z - SphereFoldCenter;
            float r2 = sphereLocal.LengthSquared();
            // Sphere fold with min .25 and fixedMin 1: r2 = .1 gives m = 4, r2 = .5 gives 2, r2 =
            // 2 gives 1.
            float m = r2 < min ? fixedMin / min : r2 < fixedMin ? fixedMin / MathF.Max(r2, 1e-8f) : 1f;
            z = sphereLocal * m + SphereFoldCenter; dr *= MathF.Abs(m);
            z = Rotate(z, RotationRadians) * AxisScale;
            z = z * Scale + c; dr = dr * MathF.Abs(Scale) * maxScale + 1f;
            // The trap's last slot holds the radius measured before the sphere fold.
            trap = Vector4.Min(trap, new(Abs(z), MathF.Sqrt(r2)));
        }
        float radius = z.Length();
        // Relaxed factor: this is a distance-estimated IFS, not an exact distance fractal.
        return new SdfSample(.5f * radius / MathF.Max(MathF.Abs(dr), 1e-8f), Color, trap, 0, 1, -1, -1, -1, -1);
    }
    /// <summary>
    /// Applies the X, Y and Z rotations in that order.
    /// </summary>
    private static Vector3 Rotate(Vector3 p, Vector3 a)
    {
        float cx = MathF.Cos(a.X), sx = MathF.Sin(a.X); p = new(p.X, p.Y * cx - p.Z * sx, p.Y * sx + p.Z * cx);
        float cy = MathF.Cos(a.Y), sy = MathF.Sin(a.Y); p = new(p.X * cy + p.Z * sy, p.Y, -p.X * sy + p.Z * cy);
        float cz = MathF.Cos(a.Z), sz = MathF.Sin(a.Z); return new(p.X * cz - p.Y * sz, p.X * sz + p.Y * cz, p.Z);
    }
}

public sealed class KaliSetNode(int iterations, float scale, float foldLimit, float minRadius, float fixedRadius, Vector3 offset, Vector3 color, Vector3 julia = default, bool juliaMode = false, Vector3 cScale = default) : SdfNode
{
    public int Iterations { get; } = Math.Clamp(iterations, 1, 32);
    public float Scale { get; } = Math.Clamp(scale, -8f, 8f);
    public float FoldLimit { get; } = MathF.Max(foldLimit, .01f);
    public float MinRadius { get; } = MathF.Max(minRadius, .01f);
    public float FixedRadius { get; } = MathF.Max(fixedRadius, MathF.Max(minRadius, .01f) + .001f);
    public Vector3 Offset { get; } = offset;
    public Vector3 Color { get; } = color;
    public Vector3 Julia { get; } = julia;
    public bool JuliaMode { get; } = juliaMode;
    public Vector3 CScale { get; } = cScale == Vector3.Zero ? Vector3.One : cScale;
    public override string Name => "KaliSet";
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector3 z = p; float dr = 1, min = MinRadius * MinRadius, fixedMin = FixedRadius * FixedRadius;
        Vector4 trap = new(float.MaxValue);
        // CScale becomes (1,1,1) when zero and scales the point's share of c.
        Vector3 c = JuliaMode ? Julia : p * CScale + Julia;
        for (int i = 0; i < Iterations; i++)
        {
            z = Vector3.Clamp(z, new(-FoldLimit), new(FoldLimit)) * 2f - z;
            float r2 = z.LengthSquared();
            float m = r2 < min ? fixedMin / min : r2 < fixedMin ? fixedMin / MathF.Max(r2, 1e-8f) : 1f;
            z *= m; dr *= MathF.Abs(m);
            // Offset is added every iteration along with c; dr grows by |Scale| with no axis
            // factor.
            z = z * Scale + c + Offset; dr = dr * MathF.Abs(Scale) + 1f;
            trap = Vector4.Min(trap, new(Abs(z), MathF.Sqrt(r2)));
        }
        float radius = z.Length();
        return new SdfSample(.35f * radius / MathF.Max(dr, 1e-8f), Color, trap, 0, 1, -1, -1, -1, -1);
    }
}

public sealed class SierpinskiNode(int iterations, float scale, Vector3 offset, Vector3 color) : SdfNode
{
    public int Iterations { get; } = Math.Clamp(iterations, 1, 24);
    public float Scale { get; } = MathF.Max(scale, 1.01f);
    public Vector3 Offset { get; } = offset;
    public Vector3 Color { get; } = color;
    public override string Name => "SierpinskiIFS";
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector3 z = p;
        float dr = 1f;
        Vector4 trap = new(float.MaxValue);
        for (int i = 0; i < Iterations; i++)
        {
            // Each test reflects across a plane such as x + y = 0 by swapping and negating the two
            // coordinates, moving the point to the side where that pair sums to zero or more.
            if (z.X + z.Y < 0f) (z.X, z.Y) = (-z.Y, -z.X);
            if (z.X + z.Z < 0f) (z.X, z.Z) = (-z.Z, -z.X);
            if (z.Y + z.Z < 0f) (z.Y, z.Z) = (-z.Z, -z.Y);
            z = z * Scale - Offset * (Scale - 1f);
            // After n iterations dr = Scale^n, e.g. 1024 for scale 2 and ten iterations.
            dr *= Scale;
            trap = Vector4.Min(trap, new(Abs(z), z.Length()));
        }
        return new SdfSample((z.Length() - 1f) / dr, Color, trap, 0, 1, -1, -1, -1, -1);
    }
}
