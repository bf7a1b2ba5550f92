/*
 * Evaluates three fractal distance estimators, each turning a point into an SdfSample with an
 * approximate distance, a color and an orbit trap. Constructors clamp their inputs once, so
 * Evaluate loops without range checks. MandelbulbNode iterates a spherical power map and divides
 * by a running derivative. MengerNode carves crosses out of a cube at ever finer scales.
 * KaleidoscopicIfsNode folds, sorts and rescales the point toward an offset. Each trap keeps the
 * smallest absolute coordinates and radius met along the orbit.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class MandelbulbNode(int iterations, float power, float bailout, Vector3 color, Vector3 julia = default, Vector3 axisScale = default, bool absFold = false, float polarPhase = 0f, float azimuthPhase = 0f, float polarPower = 1f, float azimuthPower = 1f, float radialPower = 1f, float polarBias = 0f, Vector3 iterationRotation = default, Vector3 cScale = default) : SdfNode
{
    private readonly int _iterations = Math.Clamp(iterations, 1, 64);
    private readonly float _power = Math.Clamp(power, 1.01f, 32f);
    private readonly float _bailout = MathF.Max(bailout, 2f);
    public int Iterations => _iterations;
    public float Power => _power;
    public float Bailout => _bailout;
    public Vector3 Color { get; } = color;
    public Vector3 Julia { get; } = julia;
    /// <summary>
    /// A zero vector means unset and becomes (1,1,1); otherwise each component is made positive and
    /// at least .001, so (0,-2,.0001) becomes (.001,2,.001).
    /// </summary>
    public Vector3 AxisScale { get; } = axisScale == Vector3.Zero ? Vector3.One : Vector3.Max(Vector3.Abs(axisScale), new Vector3(.001f));
    public bool AbsFold { get; } = absFold;
    public float PolarPhase { get; } = polarPhase;
    public float AzimuthPhase { get; } = azimuthPhase;
    public float PolarPower { get; } = Math.Clamp(polarPower, .05f, 8f);
    public float AzimuthPower { get; } = Math.Clamp(azimuthPower, .05f, 8f);
    public float RadialPower { get; } = Math.Clamp(radialPower, .05f, 4f);
    public float PolarBias { get; } = Math.Clamp(polarBias, -MathF.PI, MathF.PI);
    public Vector3 IterationRotation { get; } = iterationRotation;
    public Vector3 CScale { get; } = cScale == Vector3.Zero ? Vector3.One : cScale;
    public override string Name => "Mandelbulb";
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector3 z = p; float dr = 1f, r = 0f; Vector4 trap = new(float.MaxValue);
        int i = 0;
        for (; i < _iterations; i++)
        {
            if (AbsFold) z = Abs(z);
            z *= AxisScale;
            // The trap is updated before the bailout test, so it includes the escaping point, and
            // r keeps the radius that triggered the break for the distance formula.
            r = z.Length(); trap = Vector4.Min(trap, new Vector4(Abs(z), r)); if (r > _bailout) break;
            float rr = MathF.Max(r, 1e-8f);
            float polar = MathF.Acos(Math.Clamp(z.Z / rr, -1f, 1f));
            float azimuth = MathF.Atan2(z.Y, z.X);
            float exponent = _power * RadialPower;
            float zrp = MathF.Pow(rr, exponent);
            // Running radius derivative dr = e*r^(e-1)*dr + 1 with e the combined exponent; for
            // power 8, RadialPower 1 and r = 1 it becomes 8*dr + 1.
            dr = MathF.Pow(rr, exponent - 1f) * MathF.Abs(exponent) * dr + 1f;
            float basePolar = polar;
            // basePolar keeps the unscaled angle so the bias term sees the original polar angle,
            // not the multiplied one.
            polar = polar * _power * PolarPower - PolarPhase + PolarBias * MathF.Sin(2f * basePolar); azimuth = azimuth * _power * AzimuthPower + AzimuthPhase;
            z = Rotate(zrp * new Vector3(MathF.Sin(polar) * MathF.Cos(azimuth), MathF.Sin(polar) * MathF.Sin(azimuth), MathF.Cos(polar)), IterationRotation) + p * CScale + Julia;
        }
        // Clamping r and dr at 1e-8 keeps the log and the division finite when the orbit sits at
        // the origin.
        float d = .175f * MathF.Log(MathF.Max(r, 1e-8f)) * r / MathF.Max(dr, 1e-8f);
        // i counts finished iterations, so escaping at i = 3 of 12 gives Color * .75 and a point
        // that never escapes gets Color * 1.35.
        Vector3 c = Vector3.Lerp(Color * .55f, Color * 1.35f, i / (float)_iterations);
        return new SdfSample(d, c, trap, 0, 1, -1, -1, -1, -1);
    }
    private static Vector3 Rotate(Vector3 p, Vector3 a) { float cx = MathF.Cos(a.X), sx = MathF.Sin(a.X); float cy = MathF.Cos(a.Y), sy = MathF.Sin(a.Y); float cz = MathF.Cos(a.Z), sz = MathF.Sin(a.Z); p = new(p.X, p.Y * cx - p.Z * sx, p.Y * sx + p.Z * cx); p = new(p.X * cy + p.Z * sy, p.Y, -p.X * sy + p.Z * cy); return new(p.X * cz - p.Y * sz, p.X * sz + p.Y * cz, p.Z); }
}

public sealed class MengerNode(int iterations, float scale, Vector3 color) : SdfNode
{
    private readonly int _iterations = Math.Clamp(iterations, 0, 10); private readonly float _scale = MathF.Max(scale, 1.01f);
    public int Iterations => _iterations;
    public float Scale => _scale;
    public Vector3 Color { get; } = color;
    public override string Name => "MengerIFS";
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector3 a = Abs(p);
        // Exact distance to the cube spanning -1..1; with zero iterations this is the whole
        // result.
        float d = MathF.Max(a.X, MathF.Max(a.Y, a.Z)) - 1f;
        float s = 1f;
        Vector4 trap = new(a, a.Length());
        for (int i = 0; i < _iterations; i++)
        {
            // Mod wraps into 0..2 even for negative input, so r is the position inside the
            // repeating cell, in -1..1, at the current scale s.
            Vector3 r = new(Mod(a.X * s, 2f) - 1f, Mod(a.Y * s, 2f) - 1f, Mod(a.Z * s, 2f) - 1f);
            s *= _scale;
            Vector3 h = Abs(new Vector3(1f) - _scale * Abs(r));
            // Distance to this level's cross-shaped hole, divided by the grown scale to return to
            // world units; taking the max with d cuts the hole out of the solid.
            float cross = (MathF.Min(MathF.Max(h.X, h.Y), MathF.Min(MathF.Max(h.Y, h.Z), MathF.Max(h.Z, h.X))) - 1f) / s;
            d = MathF.Max(d, cross);
            trap = Vector4.Min(trap, new Vector4(h, cross));
        }
        return new SdfSample(d, Color, trap, 0, 1, -1, -1, -1, -1);
    }
    /// <summary>
    /// Floored modulo, unlike the % operator: Mod(-0.5, 2) = 1.5.
    /// </summary>
    private static float Mod(float x, float y) => x - y * MathF.Floor(x / y);
}

public sealed class KaleidoscopicIfsNode(int iterations, float scale, Vector3 offset, Vector3 color, Vector3 rotation = default, Vector3 axisScale = default, Vector3 mirrorMask = default) : SdfNode
{
    private readonly int _iterations = Math.Clamp(iterations, 1, 32);
    private readonly float _scale = MathF.Max(scale, 1.01f);
    public int Iterations => _iterations;
    public float Scale => _scale;
    public Vector3 Offset { get; } = offset;
    public Vector3 Color { get; } = color;
    public Vector3 Rotation { get; } = rotation;
    public Vector3 AxisScale { get; } = axisScale == Vector3.Zero ? Vector3.One : Vector3.Max(Vector3.Abs(axisScale), new Vector3(.001f));
    /// <summary>
    /// After clamping, a component above .5 mirrors that axis; a zero mask mirrors all three.
    /// </summary>
    public Vector3 MirrorMask { get; } = mirrorMask == Vector3.Zero ? Vector3.One : Vector3.Clamp(mirrorMask, Vector3.Zero, Vector3.One);
    public override string Name => "KaleidoscopicIFS";
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector3 z = p;
        Vector4 trap = new(float.MaxValue);
        float scaleProduct = 1f;
        for (int i = 0; i < _iterations; i++)
        {
            z = new Vector3(
                MirrorMask.X > .5f ? MathF.Abs(z.X) : z.X,
                MirrorMask.Y > .5f ? MathF.Abs(z.Y) : z.Y,
                MirrorMask.Z > .5f ? MathF.Abs(z.Z) : z.Z);
            z *= AxisScale;
            z = Rotate(z, Rotation);
            // Deterministic descending sort; no array allocation in the hot path.
            if (z.X < z.Y) (z.X, z.Y) = (z.Y, z.X);
            if (z.X < z.Z) (z.X, z.Z) = (z.Z, z.X);
            if (z.Y < z.Z) (z.Y, z.Z) = (z.Z, z.Y);
            // Scales about Offset, the fixed point of this map: z = Offset stays where it is.
            z = z * _scale - Offset * (_scale - 1f);
            scaleProduct *= _scale;
            trap = Vector4.Min(trap, new Vector4(Abs(z), z.Length()));
        }
        // scaleProduct is Scale^n, e.g. 8 for scale 2 and three iterations, so the unit-sphere
        // distance shrinks to match the folded space.
        float d = (z.Length() - 1f) / scaleProduct;
        return new SdfSample(d, Color, trap, 0, 1, -1, -1, -1, -1);
    }
    private static Vector3 Rotate(Vector3 p, Vector3 a) { float cx = MathF.Cos(a.X), sx = MathF.Sin(a.X); float cy = MathF.Cos(a.Y), sy = MathF.Sin(a.Y); float cz = MathF.Cos(a.Z), sz = MathF.Sin(a.Z); p = new(p.X, p.Y * cx - p.Z * sx, p.Y * sx + p.Z * cx); p = new(p.X * cy + p.Z * sy, p.Y, -p.X * sy + p.Z * cy); return new(p.X * cz - p.Y * sz, p.X * sz + p.Y * cz, p.Z); }
}
