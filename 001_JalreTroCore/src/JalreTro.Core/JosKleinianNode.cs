/*
 * Three SdfNode types estimate distance to iterated fractals: each Evaluate repeatedly folds and
 * scales the point, grows the derivative bound dr, and divides a simple final shape's distance by
 * dr. Each loop also keeps a componentwise minimum of the orbit's absolute coordinates and radius,
 * returned with the color. Constructors clamp inputs so at least one iteration runs and fold sizes
 * stay above zero.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class JosKleinianNode : SdfNode
{
    public JosKleinianNode(int iterations, float scale, Vector3 fold, float minRadius, Vector3 julia, Vector3 color, Vector3 rotation = default)
    {
        Iterations = Math.Clamp(iterations, 1, 32);
        Scale = Math.Clamp(scale, 0.1f, 4f);
        Fold = Vector3.Max(Vector3.Abs(fold), new(0.01f)); MinRadius = MathF.Max(minRadius, 0.01f);
        Julia = julia; Color = color; Rotation = rotation;
    }

    public int Iterations { get; }
    public float Scale { get; }
    public Vector3 Fold { get; }
    public float MinRadius { get; }
    public Vector3 Julia { get; }
    public Vector3 Color { get; }
    public Vector3 Rotation { get; }
    public override string Name => "Jos Kleinian";

    public override SdfSample Evaluate(Vector3 p)
    {
        var z = p; float dr = 1; var min = new Vector4(float.MaxValue);
        for (int k = 0; k < Iterations; k++)
        {
            // Reflects components outside the fold box back inside and leaves the rest unchanged:
            // with Fold.X 1, an x of 1.5 becomes 0.5.
            z = Vector3.Clamp(z, -Fold, Fold) * 2 - z;
            // The floor prevents division by zero when z lands on the origin.
            float r2 = MathF.Max(z.LengthSquared(), 1e-7f);
            // MinRadius is compared against the squared length, so t exceeds 1 only near the
            // origin: MinRadius 0.5 and r2 0.25 give t 2. dr grows by the same factor so the final
            // distance stays conservative.
            float t = MathF.Max(MinRadius / r2, 1); z = AmazingSurfaceNode.Rotate(z * t * Scale, Rotation) + p + Julia; dr = dr * MathF.Abs(t * Scale) + 1;
            min = Vector4.Min(min, new Vector4(Abs(z), MathF.Sqrt(r2)));
        }
        // Distance to a Z-aligned cylinder of radius Fold.X and half-height Fold.Z, damped by 0.4.
        float rr = MathF.Sqrt(z.X * z.X + z.Y * z.Y); float d = MathF.Max(rr - Fold.X, MathF.Abs(z.Z) - Fold.Z) * 0.4f;
        return new(d / MathF.Max(dr, 1e-6f), Color, min, 0, 1, -1, -1, -1, -1);
    }
}

public sealed class SphereIfsNode : SdfNode
{
    /// <summary>
    /// Scale is forced to at least 1.01 so dr grows each pass.
    /// </summary>
    public SphereIfsNode(int iterations, float scale, float foldRadius, Vector3 offset, float radius, Vector3 color) { Iterations = Math.Clamp(iterations, 1, 24); Scale = MathF.Max(MathF.Abs(scale), 1.01f); FoldRadius = MathF.Max(foldRadius, 0.01f); Offset = offset; Radius = MathF.Max(radius, 0.01f); Color = color; }
    public int Iterations { get; } public float Scale { get; } public float FoldRadius { get; } public Vector3 Offset { get; } public float Radius { get; } public Vector3 Color { get; }
    public override string Name => "Sphere IFS";
    public override SdfSample Evaluate(Vector3 p)
    {
        var z = p; float dr = 1; var min = new Vector4(float.MaxValue);
        for (int k = 0; k < Iterations; k++)
        {
            // Inverts points inside the fold sphere: FoldRadius 1 and r2 0.25 scale z and dr by 4.
            float r2 = MathF.Max(z.LengthSquared(), 1e-8f); if (r2 < FoldRadius * FoldRadius) { z *= FoldRadius * FoldRadius / r2; dr *= FoldRadius * FoldRadius / r2; }
            // Offset*(Scale-1) keeps a point equal to a non-negative Offset fixed under this map.
            z = Abs(z) * Scale - Offset * (Scale - 1); dr *= Scale; min = Vector4.Min(min, new Vector4(Abs(z), MathF.Sqrt(r2)));
        }
        return new((z.Length() - Radius) / dr, Color, min, 0, 1, -1, -1, -1, -1);
    }
}

public sealed class BoxIfsNode : SdfNode
{
    public BoxIfsNode(int iterations, float scale, Vector3 fold, Vector3 offset, float round, Vector3 color) { Iterations = Math.Clamp(iterations, 1, 24); Scale = MathF.Max(MathF.Abs(scale), 1.01f); Fold = Vector3.Max(Vector3.Abs(fold), new(0.01f)); Offset = offset; Round = MathF.Max(round, 0); Color = color; }
    public int Iterations { get; } public float Scale { get; } public Vector3 Fold { get; } public Vector3 Offset { get; } public float Round { get; } public Vector3 Color { get; }
    public override string Name => "Box IFS";
    public override SdfSample Evaluate(Vector3 p)
    {
        var z = p; float dr = 1; var min = new Vector4(float.MaxValue);
        for (int k = 0; k < Iterations; k++) { z = Vector3.Clamp(z, -Fold, Fold) * 2 - z; z = Abs(z) * Scale - Offset * (Scale - 1); dr *= Scale; min = Vector4.Min(min, new Vector4(Abs(z), z.Length())); }
        // Rounded box distance: the box sized by Fold, shrunk by Round.
        var d = Abs(z) - Fold; float sd = Vector3.Max(d, Vector3.Zero).Length() + MathF.Min(MathF.Max(d.X, MathF.Max(d.Y, d.Z)), 0) - Round;
        return new(sd / dr, Color, min, 0, 1, -1, -1, -1, -1);
    }
}
