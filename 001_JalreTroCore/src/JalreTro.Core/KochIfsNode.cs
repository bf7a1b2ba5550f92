/*
 * Computes a distance estimate for a Koch-style folded fractal. Each iteration folds the point
 * with per-axis absolute values, coordinate swaps and a reflection in Y, then scales it about
 * Offset and rotates it. The running derivative de is multiplied by Scale plus one on each step.
 * The smallest value of length divided by de, minus SurfaceRadius, becomes the distance, while
 * trap keeps per-component minima. The property initializers clamp the inputs, so Evaluate always
 * runs at least one iteration with a scale above one.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class KochIfsNode(
    int iterations,
    float scale,
    Vector3 offset,
    Vector3 color,
    float yFold = 1f,
    bool negativeThird = false,
    Vector3 absMask = default,
    Vector3 rotation = default,
    float surfaceRadius = 1.7f) : SdfNode
{
    public int Iterations { get; } = Math.Clamp(iterations, 1, 32);
    public float Scale { get; } = MathF.Max(MathF.Abs(scale), 1.01f);
    public Vector3 Offset { get; } = offset;
    public Vector3 Color { get; } = color;
    public float YFold { get; } = yFold;
    public bool NegativeThird { get; } = negativeThird;
    /// <summary>
    /// A zero mask defaults to folding only X and Y. After clamping, each component above 0.5
    /// enables the absolute-value fold for that axis.
    /// </summary>
    public Vector3 AbsMask { get; } = absMask == Vector3.Zero ? new(1f, 1f, 0f) : Vector3.Clamp(absMask, Vector3.Zero, Vector3.One);
    public Vector3 Rotation { get; } = rotation;
    public float SurfaceRadius { get; } = MathF.Max(surfaceRadius, 0f);
    public override string Name => "Koch IFS";
    public override SdfSample Evaluate(Vector3 p)
    {
        var z = p; var de = 1f; var distance = float.MaxValue; var trap = new Vector4(float.MaxValue);
        var third = (NegativeThird ? -1f : 1f) / 3f;
        for (int i = 0; i < Iterations; i++) {
            z = new Vector3(AbsMask.X > .5f ? MathF.Abs(z.X) : z.X, AbsMask.Y > .5f ? MathF.Abs(z.Y) : z.Y, AbsMask.Z > .5f ? MathF.Abs(z.Z) : z.Z);
            // Ordering the pair so that X is at least Y makes the later folds act on the same
            // side.
            if (z.Y > z.X) (z.X, z.Y) = (z.Y, z.X);
            var y = YFold * Scale / 3f;
            // This reflects Y about y and caps it there. For example, YFold 1 and Scale 3 give y =
            // 1, so a Y of 1.5 becomes 0.5.
            z.Y = y - MathF.Abs(z.Y - y);
            // The three X shifts add +third, -2·third and +third, which cancel out. Only the two Z
            // swaps between them change the point.
            z.X += third;
            if (z.Z > z.X) (z.X, z.Z) = (z.Z, z.X);
            z.X -= 2f * third;
            if (z.Z > z.X) (z.X, z.Z) = (z.Z, z.X);
            z.X += third;
            z -= Offset; z *= Scale; de = de * MathF.Abs(Scale) + 1f; z += Offset;
            z = Rotate(z, Rotation);
            // The distance is the minimum over all iterations, not only the last one.
            distance = MathF.Min(distance, z.Length() / MathF.Max(de, 1e-6f) - SurfaceRadius);
            trap = Vector4.Min(trap, new Vector4(Abs(z), z.Length()));
        }
        return new SdfSample(distance, Color, trap, 0f);
    }
    static Vector3 Rotate(Vector3 p, Vector3 a)
    {
        // This applies X, then Y, then Z rotations in radians.
        float sx = MathF.Sin(a.X), cx = MathF.Cos(a.X), sy = MathF.Sin(a.Y), cy = MathF.Cos(a.Y), sz = MathF.Sin(a.Z), cz = MathF.Cos(a.Z);
        p = new Vector3(p.X, p.Y * cx - p.Z * sx, p.Y * sx + p.Z * cx);
        p = new Vector3(p.X * cy + p.Z * sy, p.Y, -p.X * sy + p.Z * cy);
        return new(p.X * cz - p.Y * sz, p.X * sz + p.Y * cz, p.Z);
    }
}
