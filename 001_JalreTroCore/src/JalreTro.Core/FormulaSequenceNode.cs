/*
 * Builds a distance estimator from an ordered list of formula steps. Each iteration runs every
 * step active for that iteration, updating z, the derivative, a distance scale and, for shape
 * steps, a running minimum distance. After the steps the orbit radius is tested against Bailout.
 * The result takes the shape distance if any shape step ran, or else a radius-based estimate,
 * which is an escape-time log formula when a power step ran and the orbit escaped. It is scaled by
 * DeSafety, and the colour is blended by how early the orbit escaped.
 */
using System.Numerics;

namespace JalreTro.Core;

public enum FormulaStepKind { AbsSymmetry, DotFold, BoxFold, SphereFold, Rotate, ScaleOffset, AddConstant, MandelbulbPower, DifsKnot, DifsHelix, DifsCayley, DifsGreek, DifsSupershape, DifsSphere, DifsBox }
public sealed record FormulaStep(FormulaStepKind Kind, int StartIteration = 0, int EndIteration = 63, Vector3 A = default, Vector3 B = default, float X = 0, float Y = 0, float Z = 0, float W = 0, bool Enabled = true)
{ public bool IsActive(int iteration) => Enabled && iteration >= Math.Max(0, StartIteration) && iteration <= Math.Max(StartIteration, EndIteration); }

public sealed class FormulaSequenceNode : SdfNode
{
    public FormulaStep[] Steps { get; }
    public int Iterations { get; }
    public float Bailout { get; }
    public Vector3 Julia { get; }
    public bool JuliaMode { get; }
    public float SurfaceRadius { get; }
    public float DeSafety { get; }
    public Vector3 ColorA { get; }
    public Vector3 ColorB { get; }
    public override string Name => "Formula Sequence";

    public FormulaSequenceNode(IReadOnlyList<FormulaStep> steps, int iterations = 12, float bailout = 8f, Vector3 julia = default, bool juliaMode = false, float surfaceRadius = 1f, float deSafety = .35f, Vector3 colorA = default, Vector3 colorB = default)
    {
        // Disabled steps are dropped here and at most 48 enabled ones are kept. Iterations is
        // limited to 1..64 and |bailout| to 1.01..10000.
        Steps = steps.Where(x => x.Enabled).Take(48).ToArray(); Iterations = Math.Clamp(iterations, 1, 64); Bailout = Math.Clamp(MathF.Abs(bailout), 1.01f, 10000f);
        Julia = julia; JuliaMode = juliaMode; SurfaceRadius = MathF.Max(MathF.Abs(surfaceRadius), 1e-4f); DeSafety = Math.Clamp(MathF.Abs(deSafety), .02f, 1f);
        ColorA = colorA == Vector3.Zero ? new(.08f, .55f, .92f) : colorA; ColorB = colorB == Vector3.Zero ? new(.96f, .25f, .65f) : colorB;
    }

    public override SdfSample Evaluate(Vector3 p)
    {
        var z = p; var c = JuliaMode ? Julia : p + Julia;
        float derivative = 1f, distanceScale = 1f, distance = float.MaxValue;
        var min = new Vector4(float.MaxValue);
        // escapeIteration starts at Iterations, so an orbit that never escapes blends fully to
        // ColorB.
        bool escaped = false; int escapeIteration = Iterations; bool hasDifs = false, hasEscape = false;
        for (int iteration = 0; iteration < Iterations; iteration++)
        {
            for (int i = 0; i < Steps.Length; i++) if (Steps[i].IsActive(iteration))
                {
                    ApplyStep(Steps[i], iteration, c, ref z, ref derivative, ref distanceScale, ref distance, ref hasDifs, ref hasEscape);
                    // A non-finite z ends the evaluation with distance 10000, so NaN or infinity
                    // never reaches the result.
                    if (!Finite(z)) return new(10000, ColorA, min, 0, 1, -1, -1, -1, -1);
                }
            float r = z.Length(); min = Vector4.Min(min, new Vector4(Abs(z), MathF.Min(r, 1000000))); if (r > Bailout) { escaped = true; escapeIteration = iteration; break; }
        }
        float rr = MathF.Max(z.Length(), 1e-6f);
        // The escape-time form 0.5·ln r·r/|dr| is used only when a power step ran and the orbit
        // escaped; otherwise the distance is (r − SurfaceRadius)/|dr|.
        float bounded = hasEscape && escaped ? .5f * MathF.Log(rr) * rr / MathF.Max(MathF.Abs(derivative), 1e-6f) : (rr - SurfaceRadius) / MathF.Max(MathF.Abs(derivative), 1e-6f);
        float signed = hasDifs ? distance : bounded; if (hasDifs && hasEscape && escaped) signed = MathF.Min(signed, bounded);
        signed *= DeSafety;
        // Example: Iterations 12, escape at 5, min.W 2, Bailout 8 gives (5+0.25)/12 ≈ 0.44.
        float w = Math.Clamp((escapeIteration + MathF.Min(min.W, Bailout) / Bailout) / MathF.Max(Iterations, 1), 0, 1);
        return new(signed, Vector3.Lerp(ColorA, ColorB, w), min, 0, 1, -1, -1, -1, -1);
    }

    private static void ApplyStep(FormulaStep s, int iteration, Vector3 c, ref Vector3 z, ref float derivative, ref float distanceScale, ref float distance, ref bool hasDifs, ref bool hasEscape)
    {
        switch (s.Kind)
        {
            case FormulaStepKind.AbsSymmetry:
                z = new(s.A.X > .5f ? MathF.Abs(z.X) : z.X, s.A.Y > .5f ? MathF.Abs(z.Y) : z.Y, s.A.Z > .5f ? MathF.Abs(z.Z) : z.Z);
                break;
            // Reflects z across the plane through B with normal A, moved by X along that normal; a
            // zero A uses the X axis.
            case FormulaStepKind.DotFold: { var n = s.A.LengthSquared() < 1e-10f ? Vector3.UnitX : Vector3.Normalize(s.A); float m = Vector3.Dot(z - s.B, n) - s.X; if (m < 0) z -= 2 * m * n; break; }
            // Box fold about centre B with half-size |A|: points outside the box are mirrored back
            // across its face.
            case FormulaStepKind.BoxFold: { var size = Vector3.Max(Vector3.Abs(s.A), new(1e-4f)); var q = z - s.B; z = Vector3.Clamp(q, -size, size) * 2 - q + s.B; break; }
            // Inside the inner radius z is scaled by outer²/inner², between the radii it is
            // inverted by outer²/r2, and outside it stays unchanged; e.g. inner 0.5, outer 1:
            // r2=0.16 gives 4 and r2=0.5 gives 2. Both scales track the factor.
            case FormulaStepKind.SphereFold: { var q = z - s.A; float inner = MathF.Max(MathF.Abs(s.X), 1e-4f), outer = MathF.Max(MathF.Abs(s.Y), inner + 1e-4f); float r2 = MathF.Max(q.LengthSquared(), 1e-9f); float scale = r2 < inner * inner ? outer * outer / (inner * inner) : r2 < outer * outer ? outer * outer / r2 : 1; z = q * scale + s.A; derivative *= MathF.Abs(scale); distanceScale *= MathF.Abs(scale); break; }
            case FormulaStepKind.Rotate:
            {
                var axis = s.A.LengthSquared() < 1e-10f ? Vector3.UnitZ : Vector3.Normalize(s.A);
                // A nonzero Z turns the rotation axis about B (Y by default) by Z·iteration
                // radians.
                if (MathF.Abs(s.Z) > 1e-8f) { var twistAxis = s.B.LengthSquared() < 1e-10f ? Vector3.UnitY : Vector3.Normalize(s.B); axis = Vector3.Transform(axis, Quaternion.CreateFromAxisAngle(twistAxis, s.Z * iteration)); }
                z = Vector3.Transform(z, Quaternion.CreateFromAxisAngle(axis, s.X + s.Y * iteration)); break;
            }
            case FormulaStepKind.ScaleOffset:
            {
                // a = X·Y^iteration, with Y near zero taken as 1, e.g. X=2, Y=0.9 at iteration 2
                // gives 1.62. A tiny a is pushed to ±1e-4, keeping its sign, so the derivative
                // never collapses to zero.
                float a = s.X * MathF.Pow(MathF.Abs(s.Y) < 1e-7f ? 1f : s.Y, iteration); if (MathF.Abs(a) < 1e-4f) a = MathF.CopySign(1e-4f, a == 0 ? 1 : a);
                float rotateExponent = MathF.Abs(s.Z) < 1e-7f ? 1 : MathF.Pow(s.Z, iteration);
                z = z * a + s.A * rotateExponent + s.B; derivative = derivative * MathF.Abs(a) + MathF.Abs(s.W); distanceScale *= MathF.Abs(a); break;
            }
            // A zero A weights the constant by One; |X| is added to the derivative.
            case FormulaStepKind.AddConstant: z += c * (s.A == Vector3.Zero ? Vector3.One : s.A) + s.B; derivative += MathF.Abs(s.X); break;
            case FormulaStepKind.MandelbulbPower:
            {
                hasEscape = true;
                // Power near 0 becomes 8, and every power is clamped to 0.1..32.
                float power = Math.Clamp(MathF.Abs(s.X) < .01f ? 8 : s.X, .1f, 32); float r = MathF.Max(z.Length(), 1e-7f); float theta = MathF.Acos(Math.Clamp(z.Z / r, -1, 1)); float phi = MathF.Atan2(z.Y, z.X);
                derivative = MathF.Pow(r, power - 1) * MathF.Abs(power) * derivative + 1; float rp = MathF.Pow(r, power); theta = theta * power + s.Y; phi = phi * power + s.Z;
                z = rp * new Vector3(MathF.Sin(theta) * MathF.Cos(phi), MathF.Sin(theta) * MathF.Sin(phi), MathF.Cos(theta)) + c * (s.A == Vector3.Zero ? Vector3.One : s.A) + s.B;
                break;
            }
            // Each remaining kind is a shape; DifsBox and any unlisted kind map to Box. The shape
            // distance is divided by the accumulated distanceScale to bring it back to the space
            // of the input point, and the smallest over all shape steps is kept.
            default: hasDifs = true; var shape = s.Kind switch { FormulaStepKind.DifsKnot => DifsShape.Knot, FormulaStepKind.DifsHelix => DifsShape.Helix, FormulaStepKind.DifsCayley => DifsShape.Cayley, FormulaStepKind.DifsGreek => DifsShape.Greek, FormulaStepKind.DifsSupershape => DifsShape.Supershape, FormulaStepKind.DifsSphere => DifsShape.Sphere, _ => DifsShape.Box }; float dz = DifsLibraryNode.Distance(shape, z, s.X, s.Y, s.Z, s.W, s.A, s.B); distance = MathF.Min(distance, dz / MathF.Max(distanceScale, 1e-7f)); break;
        }
    }

    private static bool Finite(Vector3 v) => float.IsFinite(v.X) && float.IsFinite(v.Y) && float.IsFinite(v.Z);
}
