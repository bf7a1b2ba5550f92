/*
 * Computes a distance estimate for a pseudo-Kleinian fractal. Each iteration box-folds the point
 * against BoxSize, inverts it in a sphere when it lies inside InversionRadius, then scales,
 * rotates and offsets it. Meanwhile de accumulates |k·Scale| plus DeTweak. After the loop, the
 * final point is tested against two distances, and the larger is damped by 0.28 and divided by de.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class PseudoKleinianNode(
    int iterations,
    float scale,
    Vector3 boxSize,
    float inversionRadius,
    Vector3 offset,
    Vector3 color,
    Vector3 rotation = default,
    float deTweak = 0f,
    float thickness = 0f) : SdfNode
{
    public int Iterations { get; } = Math.Clamp(iterations, 1, 48);
    public float Scale { get; } = Math.Clamp(scale, 0.1f, 4f);
    public Vector3 BoxSize { get; } = Vector3.Max(Vector3.Abs(boxSize), new Vector3(0.01f));
    public float InversionRadius { get; } = MathF.Max(inversionRadius, 0.01f);
    public Vector3 Offset { get; } = offset;
    public Vector3 Color { get; } = color;
    public Vector3 Rotation { get; } = rotation;
    public float DeTweak { get; } = deTweak;
    public float Thickness { get; } = MathF.Max(thickness, 0f);
    public override string Name => "Pseudo Kleinian";
    public override SdfSample Evaluate(Vector3 p)
    {
        var z = p;
        var de = 1f;
        var trap = new Vector4(float.MaxValue);
        for (int i = 0; i < Iterations; i++) {
            // Components beyond ±BoxSize are reflected back inside. For example, with BoxSize.X =
            // 1, a z.X of 1.5 becomes 2 − 1.5 = 0.5.
            z = Vector3.Clamp(z, -BoxSize, BoxSize) * 2f - z;
            // The floor prevents division by zero at the origin.
            var r2 = MathF.Max(z.LengthSquared(), 1e-8f);
            // Here k is at least 1, so points with r2 ≥ InversionRadius are only scaled. For
            // example, InversionRadius 1 and r2 0.25 give k = 4.
            var k = MathF.Max(InversionRadius / r2, 1f);
            z = Rotate(z * k * Scale, Rotation) + Offset;
            de = de * MathF.Abs(k * Scale) + DeTweak;
            trap = Vector4.Min(trap, new Vector4(Abs(z), MathF.Sqrt(r2)));
        }
        var cylindrical = MathF.Sqrt(z.X * z.X + z.Y * z.Y);
        var sphericalR = MathF.Max(z.Length(), 1e-6f);
        var spherical = MathF.Abs(cylindrical * z.Z) / sphericalR - Thickness;
        // Taking the max intersects the cylinder bound with the thickened shell, and the 0.28
        // factor shortens each step.
        return new SdfSample(0.28f * MathF.Max(cylindrical - BoxSize.X * 3.5f, spherical) / MathF.Max(MathF.Abs(de), 1e-6f), Color, trap, 0f);
    }
    static Vector3 Rotate(Vector3 p, Vector3 a)
    {
        float sx = MathF.Sin(a.X), cx = MathF.Cos(a.X), sy = MathF.Sin(a.Y), cy = MathF.Cos(a.Y), sz = MathF.Sin(a.Z), cz = MathF.Cos(a.Z);
        p = new Vector3(p.X, p.Y * cx - p.Z * sx, p.Y * sx + p.Z * cx);
        p = new Vector3(p.X * cy + p.Z * sy, p.Y, -p.X * sy + p.Z * cy);
        return new(p.X * cz - p.Y * sz, p.X * sz + p.Y * cz, p.Z);
    }
}
