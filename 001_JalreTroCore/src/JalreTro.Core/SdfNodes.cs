/*
 * Distance-field nodes that warp space before sampling a child node, then correct the child's
 * distance for that warp, plus nodes that recolor a child or turn it into volume density. Box and
 * sphere folds run a clamped number of iterations, and each iteration ends with
 * FoldIterationTransform.Apply. The product of the distance scales that Apply reports is divided
 * out of the child's distance. The boundary fold mirrors points across another node's surface
 * using a finite-difference gradient. The palette node maps one trap channel through a cosine onto
 * a colour blend. The volume node turns distance into coverage and multiplies it by fractal value
 * noise.
 */
using System;
using System.Numerics;

namespace JalreTro.Core;

public readonly record struct FoldIterationTransform(Vector3 Axis, float AngleRadians, Vector3 PrecessionAxis, float PrecessionRadians, float Scale, float ScaleMultiplier, Vector3 Offset, float OffsetScale)
{
    /// <summary>
    /// Identity settings: no rotation, unit scale and multiplier, zero offset. The folds substitute
    /// this for an all-zero struct, whose zero Scale would collapse every point.
    /// </summary>
    public static FoldIterationTransform Default => new(Vector3.UnitZ, 0, Vector3.UnitY, 0, 1, 1, Vector3.Zero, 1);

    /// <summary>
    /// Axis directions are not checked, because with both angles near zero they have no effect.
    /// </summary>
    public bool IsIdentity =>
        MathF.Abs(AngleRadians) < 1e-7f && MathF.Abs(PrecessionRadians) < 1e-7f &&
        MathF.Abs(Scale - 1) < 1e-7f && MathF.Abs(ScaleMultiplier - 1) < 1e-7f &&
        Offset.LengthSquared() < 1e-14f && MathF.Abs(OffsetScale - 1) < 1e-7f;

    /// <summary>
    /// Per-iteration parameters grow with i: scale = Scale·ScaleMultiplier^i. For example, Scale 2
    /// with multiplier 0.5 gives 2, 1 and 0.5 for i = 0, 1 and 2.
    /// </summary>
    public Vector3 Apply(Vector3 p, int i, out float distanceScale)
    {
        // A near-zero axis falls back to Z, so Normalize never divides by zero.
        var axis = Axis.LengthSquared() < 1e-8f ? Vector3.UnitZ : Vector3.Normalize(Axis);
        if (MathF.Abs(PrecessionRadians) > 1e-7f)
        {
            var precession = PrecessionAxis.LengthSquared() < 1e-8f ? Vector3.UnitY : Vector3.Normalize(PrecessionAxis);
            // The precession angle accumulates as PrecessionRadians·i, so the rotation axis sweeps
            // further on each iteration.
            axis = Vector3.Transform(axis, Quaternion.CreateFromAxisAngle(precession, PrecessionRadians * i));
        }
        p = Vector3.Transform(p, Quaternion.CreateFromAxisAngle(axis, AngleRadians));
        float scale = Scale * MathF.Pow(ScaleMultiplier, i);
        // The scale magnitude is floored at 1e-4 with its sign kept, so callers dividing by the
        // accumulated scale never divide by zero.
        if (MathF.Abs(scale) < 1e-4f) scale = scale < 0 ? -1e-4f : 1e-4f;
        // A negative scale mirrors the point but still stretches lengths by |scale|.
        distanceScale = MathF.Abs(scale);
        // The offset is added after scaling, so it does not change the distance scale.
        return p * scale + Offset * MathF.Pow(OffsetScale, i);
    }
}

public sealed class BoxFoldNode(ISdfNode child, Vector3 limit, int iterations = 1, Vector3 center = default, FoldIterationTransform transform = default, bool contain = false) : SdfNode
{
    public ISdfNode Child { get; } = child;
    /// <summary>
    /// Limit is made positive and at least 1e-4 per axis, keeping the Clamp bounds ordered.
    /// </summary>
    public Vector3 Limit { get; } = Vector3.Max(Vector3.Abs(limit), new Vector3(1e-4f));
    public int Iterations { get; } = Math.Clamp(iterations, 1, 32);
    public Vector3 Center { get; } = center;
    /// <summary>
    /// An all-zero transform compares equal to default and is replaced by the identity.
    /// </summary>
    public FoldIterationTransform Transform { get; } = transform == default ? FoldIterationTransform.Default : transform;
    public bool Contain { get; } = contain;
    public override string Name => "BoxFold(" + Child.Name + ")";

    public override SdfSample Evaluate(Vector3 p)
    {
        var original = p;
        float distanceScale = 1;
        for (int i = 0; i < Iterations; i++)
        {
            var local = p - Center;
            // Components beyond ±Limit are reflected back: with limit 1, x = 1.5 becomes 2·1 − 1.5
            // = 0.5. Components inside the limit are unchanged, since 2x − x = x.
            local = Vector3.Clamp(local, -Limit, Limit) * 2 - local;
            local = Transform.Apply(local, i, out float iterationScale);
            // Reflection preserves lengths, so only the transform's scale is accumulated.
            distanceScale *= iterationScale;
            p = local + Center;
        }
        var sample = Child.Evaluate(p);
        // Dividing by the accumulated scale converts the folded-space distance back to
        // original-space units.
        float distance = sample.Distance / distanceScale;
        if (Contain)
        {
            var delta = Vector3.Abs(original - Center) - Limit;
            // Box distance to the Limit box around Center; the max below intersects the result
            // with that box.
            float outside = Max(delta, 0).Length() + MathF.Min(MathF.Max(delta.X, Math.Max(delta.Y, delta.Z)), 0);
            distance = MathF.Max(distance, outside);
        }
        return sample with { Distance = distance };
    }
}

public sealed class SphereFoldNode(ISdfNode child, float minRadius, float fixedRadius, int iterations = 1, Vector3 center = default, FoldIterationTransform transform = default, bool contain = false) : SdfNode
{
    public ISdfNode Child { get; } = child;
    public float MinRadius { get; } = MathF.Max(minRadius, 0.001f);
    /// <summary>
    /// FixedRadius is forced at least 0.001 above MinRadius, so fixed2/min2 exceeds 1.
    /// </summary>
    public float FixedRadius { get; } = MathF.Max(fixedRadius, MathF.Max(minRadius, 0.001f) + 0.001f);
    public int Iterations { get; } = Math.Clamp(iterations, 1, 32);
    public Vector3 Center { get; } = center;
    public FoldIterationTransform Transform { get; } = transform == default ? FoldIterationTransform.Default : transform;
    public bool Contain { get; } = contain;
    public override string Name => "SphereFold(" + Child.Name + ")";

    public override SdfSample Evaluate(Vector3 p)
    {
        var original = p;
        float distanceScale = 1;
        float min2 = MinRadius * MinRadius, fixed2 = FixedRadius * FixedRadius;
        for (int i = 0; i < Iterations; i++)
        {
            var local = p - Center;
            float r2 = local.LengthSquared();
            // Inside MinRadius the scale is the constant fixed²/min²; between the radii it is the
            // inversion fixed²/r²; outside it is 1. With min 0.5 and fixed 1: r² 0.16 gives 4, r²
            // 0.5 gives 2, and r² 2 gives 1.
            float scale = r2 < min2 ? fixed2 / min2 : (r2 < fixed2 ? fixed2 / MathF.Max(r2, 1e-8f) : 1f);
            local = Transform.Apply(local * scale, i, out float iterationScale);
            p = local + Center;
            distanceScale *= MathF.Abs(scale) * iterationScale;
        }
        var sample = Child.Evaluate(p);
        float distance = sample.Distance / MathF.Max(distanceScale, 1e-8f);
        // Containment uses a sphere of radius FixedRadius around Center.
        if (Contain) distance = MathF.Max(distance, (original - Center).Length() - FixedRadius);
        return sample with { Distance = distance };
    }
}

/// <summary>
/// Reflects across the current boundary surface of another node using the boundary SDF's local
/// gradient. Iterations allow multiple reflection passes for a tight gasket-like fold.
/// </summary>
public sealed class SdfBoundaryFoldNode(ISdfNode child, ISdfNode boundary, int iterations = 1, bool contain = true) : SdfNode
{
    public ISdfNode Child { get; } = child;
    public ISdfNode Boundary { get; } = boundary;
    public int Iterations { get; } = Math.Clamp(iterations, 1, 16);
    public bool Contain { get; } = contain;
    public override string Name => "BoundaryFold(" + Child.Name + ")";

    public override SdfSample Evaluate(Vector3 p)
    {
        var original = p;
        for (int i = 0; i < Iterations; i++)
        {
            float d = Boundary.Evaluate(p).Distance;
            // A point on or inside the boundary is left unmoved. Since p is unchanged, every later
            // pass skips it as well.
            if (d <= 0) continue;
            // Central differences cost six extra boundary evaluations per pass. The differences
            // are not divided by the step, because only their direction is used.
            const float step = 0.0025f;
            float dx = Boundary.Evaluate(p + new Vector3(step, 0, 0)).Distance - Boundary.Evaluate(p - new Vector3(step, 0, 0)).Distance;
            float dy = Boundary.Evaluate(p + new Vector3(0, step, 0)).Distance - Boundary.Evaluate(p - new Vector3(0, step, 0)).Distance;
            float dz = Boundary.Evaluate(p + new Vector3(0, 0, step)).Distance - Boundary.Evaluate(p - new Vector3(0, 0, step)).Distance;
            var gradient = new Vector3(dx, dy, dz);
            // A vanishing gradient falls back to +Z.
            var normal = gradient.LengthSquared() < 1e-10f ? Vector3.UnitZ : Vector3.Normalize(gradient);
            // Stepping 2d along the outward normal carries a point at distance d to about −d,
            // mirroring it across the surface when d is an accurate distance.
            p -= 2 * d * normal;
        }
        var sample = Child.Evaluate(p);
        // The boundary is evaluated at the unfolded point, so the fold never extends beyond the
        // boundary shape.
        if (Contain) sample = sample with { Distance = MathF.Max(sample.Distance, Boundary.Evaluate(original).Distance) };
        return sample;
    }
}

public sealed class PaletteNode(ISdfNode child, Vector3 colorA, Vector3 colorB, int trapChannel, float frequency, float phase) : SdfNode
{
    public ISdfNode Child { get; } = child;
    public Vector3 ColorA { get; } = colorA;
    public Vector3 ColorB { get; } = colorB;
    public int TrapChannel { get; } = trapChannel;
    public float Frequency { get; } = frequency;
    public float Phase { get; } = phase;
    public override string Name => "Palette(" + Child.Name + ")";

    public override SdfSample Evaluate(Vector3 p)
    {
        var input = Child.Evaluate(p);
        // Channels 0–2 pick X, Y and Z; any other value, including a negative one, picks W.
        float value = TrapChannel switch
        {
            0 => input.Trap.X,
            1 => input.Trap.Y,
            2 => input.Trap.Z,
            _ => input.Trap.W
        };
        // t stays in [0,1]: an argument of 0 gives t = 1 (ColorB), and π gives t = 0 (ColorA).
        float t = 0.5f + 0.5f * MathF.Cos(value * Frequency + Phase);
        return input with { Albedo = Vector3.Lerp(ColorA, ColorB, t) };
    }
}

/// <summary>
/// Hybrid analytic volumetric density. A fractal distance is treated as coverage rather than as
/// a literal signed distance: a narrow shell also reports nearby air so that thin filigree can
/// survive finite-camera distance estimation and be merged with a renderer's opaque geometry.
/// </summary>
public sealed class VolumeNode : SdfNode
{
    public ISdfNode Child { get; }
    public float Threshold { get; }
    public bool KeepSurface { get; }
    public bool UnsignedFractal { get; }

    private readonly float _density;
    private readonly float _edge;
    private readonly float _noiseScale;
    private readonly int _octaves;

    public VolumeNode(ISdfNode child, float density, float edgeWidth, float noiseScale, int octaves, float threshold, bool keepSurface, bool unsignedFractal = false)
    {
        Child = child;
        Threshold = threshold;
        KeepSurface = keepSurface;
        _density = MathF.Max(0, density);
        // These floors keep the coverage and noise divisions positive.
        _edge = MathF.Max(edgeWidth, 1e-5f);
        _noiseScale = MathF.Max(noiseScale, 1e-5f);
        _octaves = Math.Clamp(octaves, 1, 8);
        UnsignedFractal = unsignedFractal;
    }

    public float Density => _density;
    public float EdgeWidth => _edge;
    public float NoiseScale => _noiseScale;
    public int Octaves => _octaves;
    public override string Name => "Volume(" + Child.Name + ")";

    public override SdfSample Evaluate(Vector3 p)
    {
        var inner = Child.Evaluate(p);
        float unsignedDistance = MathF.Abs(inner.Distance);
        // In unsigned mode coverage decays as exp(−|d|/edge), giving 1 on the surface and about
        // 0.37 at one edge width on either side. In signed mode a linear ramp applies inside only:
        // d = −edge/2 gives 0.5, and any positive d gives 0.
        float coverage = UnsignedFractal
            ? MathF.Exp(-unsignedDistance / _edge)
            : Math.Clamp(-inner.Distance / _edge, 0, 1);
        float noise = Fbm(p * _noiseScale);
        // Noise above Threshold is rescaled to [0,1]: threshold 0.6 with noise 0.8 gives 0.5. The
        // floor on the denominator covers Threshold 1.
        float texture = Math.Clamp((noise - Threshold) / MathF.Max(1 - Threshold, 1e-4f), 0, 1);
        float density = _density * coverage * texture;
        // Without KeepSurface the reported distance is never negative and never below a fifth of
        // the edge width, so the child's surface is not exposed and SurfaceWeight is 0.
        return inner with { Distance = KeepSurface ? inner.Distance : MathF.Max(MathF.Abs(inner.Distance), _edge * .2f), Density = density, SurfaceWeight = KeepSurface ? 1 : 0 };
    }

    private float Fbm(Vector3 p)
    {
        float sum = 0, amp = .5f;
        for (int i = 0; i < _octaves; i++)
        {
            sum += amp * ValueNoise(p);
            // Each octave samples at 2.03 times the previous frequency, shifted, so successive
            // octaves do not share lattice points.
            p = p * 2.03f + new Vector3(17.1f, 9.2f, 13.7f);
            amp *= .5f;
        }
        // The amplitudes sum to 1 − 0.5^n (0.75 for two octaves), so dividing by that sum rescales
        // the result toward the full [0,1] range.
        return Math.Clamp(sum / (1f - MathF.Pow(.5f, _octaves)), 0, 1);
    }

    private static float ValueNoise(Vector3 p)
    {
        static float Hash(float x, float y, float z)
        {
            // The sine-based hash keeps only the fractional part, so each value lies in [0,1).
            float n = MathF.Sin(Vector3.Dot(new(x, y, z), new(127.1f, 311.7f, 74.7f))) * 43758.5453f;
            return n - MathF.Floor(n);
        }
        var i = new Vector3(MathF.Floor(p.X), MathF.Floor(p.Y), MathF.Floor(p.Z));
        var f = p - i;
        // Smoothstep fade (3f² − 2f³) removes creases at cell borders.
        f = f * f * (new Vector3(3f) - 2f * f);
        // Trilinear blend of the eight corner hashes: along X here, then along Y, then along Z.
        float c00 = Hash(i.X, i.Y, i.Z) + (Hash(i.X + 1, i.Y, i.Z) - Hash(i.X, i.Y, i.Z)) * f.X;
        float c10 = Hash(i.X, i.Y + 1, i.Z) + (Hash(i.X + 1, i.Y + 1, i.Z) - Hash(i.X, i.Y + 1, i.Z)) * f.X;
        float c01 = Hash(i.X, i.Y, i.Z + 1) + (Hash(i.X + 1, i.Y, i.Z + 1) - Hash(i.X, i.Y, i.Z + 1)) * f.X;
        float c11 = Hash(i.X, i.Y + 1, i.Z + 1) + (Hash(i.X + 1, i.Y + 1, i.Z + 1) - Hash(i.X, i.Y + 1, i.Z + 1)) * f.X;
        float c0 = c00 + (c10 - c00) * f.Y, c1 = c01 + (c11 - c01) * f.Y;
        return c0 + (c1 - c0) * f.Z;
    }
}
