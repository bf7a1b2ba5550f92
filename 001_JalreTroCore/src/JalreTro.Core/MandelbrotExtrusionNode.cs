/*
 * Extrudes the 2D Mandelbrot set in the XY plane into a slab of thickness 2*HalfHeight along Z.
 * Evaluate iterates z² + c with its derivative, turns the escape into a sheet distance, and
 * intersects it with the height limit by combining inside and outside parts like a box distance.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class MandelbrotExtrusionNode(Vector2 cOffset, int iterations, float bailout, float halfHeight, Vector3 color) : SdfNode
{
    private readonly int _iterations = Math.Clamp(iterations, 1, 256);
    private readonly float _bailout = MathF.Max(bailout, 2f);
    private readonly float _halfHeight = MathF.Max(halfHeight, .00001f);
    public Vector2 COffset { get; } = cOffset;
    public int Iterations => _iterations;
    public float Bailout => _bailout;
    public float HalfHeight => _halfHeight;
    public Vector3 Color { get; } = color;
    public override string Name => "Mandelbrot2DExtrusion";
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector2 c = new Vector2(p.X, p.Y) + COffset, z = Vector2.Zero, dz = Vector2.Zero;
        Vector4 trap = new(float.MaxValue);
        int i = 0;
        for (; i < _iterations; i++)
        {
            // Derivative with respect to c, updated before z so it uses the previous z.
            dz = 2f * ComplexMultiply(z, dz) + Vector2.One;
            z = ComplexMultiply(z, z) + c;
            trap = Vector4.Min(trap, new(MathF.Abs(z.X), MathF.Abs(z.Y), i / (float)_iterations, z.Length()));
            if (z.LengthSquared() > _bailout * _bailout) break;
        }
        float dr = MathF.Max(z.Length(), 1e-8f);
        // Points that never escape count as slightly inside.
        float sheetDistance = i == _iterations ? -1e-3f : .5f * MathF.Log(dr) * dr / MathF.Max(dz.Length(), 1e-8f);
        float heightDistance = MathF.Abs(p.Z) - _halfHeight;
        // Negative only when both distances are negative; outside is the Euclidean length of the
        // positive parts.
        float inside = MathF.Min(MathF.Max(sheetDistance, heightDistance), 0f);
        float outside = new Vector2(MathF.Max(sheetDistance, 0f), MathF.Max(heightDistance, 0f)).Length();
        return new SdfSample(inside + outside, Vector3.Lerp(Color * .5f, Color * 1.4f, i / (float)_iterations), trap, 0, 1, -1, -1, -1, -1);
    }
    private static Vector2 ComplexMultiply(Vector2 a, Vector2 b) => new(a.X * b.X - a.Y * b.Y, a.X * b.Y + a.Y * b.X);
}
