/*
 * Computes two more escape-time distance estimates: a 4D quaternion Julia set sliced at a fixed W,
 * and a spherical trig bulb with a radius twist. Both track the orbit radius and a derivative dr,
 * break at Bailout, and return k*log|z|*|z|/dr with a small constant k. The quaternion version
 * also turns the orbit through six planar rotations after every squaring.
 */
using System.Numerics;

namespace JalreTro.Core;

public sealed class QuaternionJuliaNode(int iterations, float bailout, Vector4 constant, Vector3 color, float sliceW = 0f, Vector3 axisScale = default, Vector3 rotationA = default, Vector3 rotationB = default) : SdfNode
{
    public int Iterations { get; } = Math.Clamp(iterations, 1, 64);
    public float Bailout { get; } = MathF.Max(bailout, 2f);
    public Vector4 Constant { get; } = constant;
    public Vector3 Color { get; } = color;
    public float SliceW { get; } = sliceW;
    public Vector3 AxisScale { get; } = axisScale == Vector3.Zero ? Vector3.One : Vector3.Max(Vector3.Abs(axisScale), new Vector3(.001f));
    public Vector3 RotationA { get; } = rotationA;
    public Vector3 RotationB { get; } = rotationB;
    public override string Name => "Quaternion Julia";
    public override SdfSample Evaluate(Vector3 p)
    {
        // The fourth component is fixed per node, so each node shows one 3D slice of the 4D set.
        Vector4 z = new(p, SliceW);
        float dr = 1f;
        Vector4 trap = new(float.MaxValue);
        float maxScale = MathF.Max(AxisScale.X, MathF.Max(AxisScale.Y, AxisScale.Z));
        for (int i = 0; i < Iterations; i++)
        {
            Vector3 xyz = new(z.X, z.Y, z.Z);
            float radius = z.Length();
            trap = Vector4.Min(trap, new(Abs(xyz), radius));
            if (radius > Bailout) break;
            // The derivative of squaring is 2|z|, widened by the largest axis scale.
            dr = 2 * radius * dr * maxScale + 1;
            // Squares the quaternion with W as the real part, giving imaginary part 2w*xyz and
            // real part w² - |xyz|², then adds Constant; AxisScale stretches only the imaginary
            // part.
            z = new Vector4(2 * z.W * xyz * AxisScale, z.W * z.W - xyz.LengthSquared()) + Constant;
            z = Rotate4(z, RotationA, RotationB);
        }
        float lengthZ = MathF.Max(z.Length(), 1e-6f);
        return new SdfSample(.14f * MathF.Log(lengthZ) * lengthZ / MathF.Max(dr, 1e-6f), Color * new Vector3(.8f, 1.05f, 1.2f), trap, 0, 1, -1, -1, -1, -1);
    }
    /// <summary>
    /// Rotates XY, YZ and XZ by a, then XW, YW and ZW by b.
    /// </summary>
    private static Vector4 Rotate4(Vector4 q, Vector3 a, Vector3 b)
    {
        RotatePlane(ref q.X, ref q.Y, a.X);
        RotatePlane(ref q.Y, ref q.Z, a.Y);
        RotatePlane(ref q.X, ref q.Z, a.Z);
        RotatePlane(ref q.X, ref q.W, b.X);
        RotatePlane(ref q.Y, ref q.W, b.Y);
        RotatePlane(ref q.Z, ref q.W, b.Z);
        return q;
    }
    /// <summary>
    /// Rotates the pair by angle in radians; with angle π/2, (1,0) becomes (0,-1).
    /// </summary>
    internal static void RotatePlane(ref float x, ref float y, float angle)
    {
        float c = MathF.Cos(angle), s = MathF.Sin(angle);
        float xx = x * c + y * s;
        float yy = -x * s + y * c;
        x = xx;
        y = yy;
    }
}

public sealed class TrigBulbNode(int iterations, float power, float bailout, Vector3 julia, Vector3 color) : SdfNode
{
    public int Iterations { get; } = Math.Clamp(iterations, 1, 64);
    public float Power { get; } = power;
    public float Bailout { get; } = MathF.Max(bailout, 2f);
    public Vector3 Julia { get; } = julia;
    public Vector3 Color { get; } = color;
    public override string Name => "Quillmoor Trig Bulb";
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector3 z = p;
        float dr = 1f;
        Vector4 trap = new(float.MaxValue);
        for (int i = 0; i < Iterations; i++)
        {
            float radius = MathF.Max(z.Length(), 1e-7f);
            trap = Vector4.Min(trap, new(Abs(z), radius));
            if (radius > Bailout) break;
            // phi is the polar angle from +Z and theta the azimuth, both multiplied by Power.
            float phi = MathF.Atan2(MathF.Sqrt(z.X * z.X + z.Y * z.Y), z.Z) * Power;
            float theta = MathF.Atan2(z.Y, z.X) * Power;
            float sinPhi = MathF.Sin(phi);
            float r = MathF.Pow(radius, Power);
            dr = MathF.Pow(radius, Power - 1f) * MathF.Abs(Power) * dr + 1;
            // Scales the new radius between .44 and 1 depending on the multiplied polar angle.
            float twist = 0.72f + 0.28f * MathF.Cos(phi);
            z = r * twist * new Vector3(sinPhi * MathF.Cos(theta), sinPhi * MathF.Sin(theta), MathF.Cos(phi)) + p + Julia;
        }
        float lengthZ = MathF.Max(z.Length(), 1e-7f);
        return new SdfSample(.15f * MathF.Log(lengthZ) * lengthZ / MathF.Max(dr, 1e-7f), Color, trap, 0, 1, -1, -1, -1, -1);
    }
}
