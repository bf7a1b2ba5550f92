/*
 * Estimates the distance to an iterated fold-and-scale fractal at a point. Each pass folds X and Y
 * about ±Fold, rescales z from a clamped squared radius, adds a constant and rotates. dr counts
 * how much the passes stretch space, so the final |z|/dr becomes a distance. min keeps the
 * smallest per-axis magnitude and radius seen on the orbit, and is returned in the sample with the
 * distance.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class AmazingSurfaceNode : SdfNode
{
    public AmazingSurfaceNode(int iterations, float scale, float fold, float minRadius, float scale1, Vector3 julia, Vector3 color, bool juliaMode = false, Vector3 rotation = default, Vector3 cScale = default, bool cylindricalFold = true)
    {
        // Iterations is kept to 1..32 and Scale to ±8. Fold and MinRadius get small floors so the
        // sqrt and division below stay positive, and a zero CScale, the default, becomes One so
        // the added constant is not cancelled.
        Iterations = Math.Clamp(iterations, 1, 32);
        Scale = Math.Clamp(scale, -8f, 8f);
        Fold = MathF.Max(fold, 0.01f);
        MinRadius = MathF.Max(minRadius, 0.0001f);
        Scale1 = scale1; Julia = julia; Color = color; JuliaMode = juliaMode;
        Rotation = rotation; CScale = cScale == Vector3.Zero ? Vector3.One : cScale; CylindricalFold = cylindricalFold;
    }

    public int Iterations { get; }
    public float Scale { get; }
    public float Fold { get; }
    public float MinRadius { get; }
    public float Scale1 { get; }
    public Vector3 Julia { get; }
    public Vector3 Color { get; }
    public bool JuliaMode { get; }
    public Vector3 Rotation { get; }
    public Vector3 CScale { get; }
    public bool CylindricalFold { get; }
    public override string Name => "Amazing Surface";

    public override SdfSample Evaluate(Vector3 p)
    {
        var z = p; float dr = 1; var min = new Vector4(float.MaxValue);
        var c = JuliaMode ? Julia : p + Julia;
        for (int k = 0; k < Iterations; k++)
        {
            // When |x| <= Fold this gives x back unchanged; beyond that it reflects, e.g. Fold=1,
            // x=1.5 gives 2.5-0.5-1.5=0.5.
            z.X = MathF.Abs(z.X + Fold) - MathF.Abs(z.X - Fold) - z.X;
            z.Y = MathF.Abs(z.Y + Fold) - MathF.Abs(z.Y - Fold) - z.Y;
            float r2 = CylindricalFold ? z.X * z.X + z.Y * z.Y : z.LengthSquared();
            float m = MathF.Sqrt(MinRadius);
            // r2 is compared with sqrt(MinRadius), e.g. MinRadius 0.25 gives m=0.5, so r2=0.2 uses
            // 0.5 and t=2·Scale, while r2 above 1 uses 1 and t=Scale.
            float fold = r2 < m ? m : MathF.Min(r2, 1);
            float t = Scale / MathF.Max(fold, 1e-7f);
            // With Scale1=1 z takes the full factor t, and with 0 it is left unscaled; dr still
            // grows by |t| either way.
            z *= (t - 1) * Scale1 + 1;
            dr = dr * MathF.Abs(t) + 1;
            // The constant's X and Y are swapped before the per-axis CScale is applied.
            z += new Vector3(c.Y, c.X, c.Z) * CScale;
            z = Rotate(z, Rotation);
            min = Vector4.Min(min, new Vector4(Abs(z), MathF.Sqrt(MathF.Max(r2, 0))));
        }
        // The factor is 0.3 in Julia mode and 0.08 otherwise.
        return new(((JuliaMode ? 0.3f : 0.08f) * z.Length()) / MathF.Max(dr, 1e-6f), Color, min, 0, 1, -1, -1, -1, -1);
    }

    /// <summary>
    /// Rotates about X, then Y, then Z by the radian angles in a; the result depends on this order.
    /// </summary>
    internal static Vector3 Rotate(Vector3 p, Vector3 a)
    {
        float sx = MathF.Sin(a.X), cx = MathF.Cos(a.X), sy = MathF.Sin(a.Y), cy = MathF.Cos(a.Y), sz = MathF.Sin(a.Z), cz = MathF.Cos(a.Z);
        p = new(p.X, p.Y * cx - p.Z * sx, p.Y * sx + p.Z * cx);
        p = new(p.X * cy + p.Z * sy, p.Y, -p.X * sy + p.Z * cy);
        return new(p.X * cz - p.Y * sz, p.X * sz + p.Y * cz, p.Z);
    }
}
