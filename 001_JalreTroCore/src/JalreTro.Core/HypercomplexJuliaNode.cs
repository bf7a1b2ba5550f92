/*
 * Estimates the distance from a 3D point to a 4D hypercomplex Julia set sliced at a fixed W, and
 * also returns orbit-trap data for colouring. Evaluate lifts the point to 4D and, on each step,
 * applies Iterate for the chosen mode, adds Constant, and applies Rotate4, while tracking a
 * running derivative. The constructor clamps its inputs so that Evaluate always runs at least one
 * step against a bailout above 1.
 */
using System.Numerics;

namespace JalreTro.Core;

public enum HypercomplexMode { Hypercomplex, SplitQuaternion, QuaternionCubic, Quaternion, Biquaternion }

public sealed class HypercomplexJuliaNode : SdfNode
{
    public HypercomplexMode Mode { get; }
    public int Iterations { get; }
    public float Bailout { get; }
    public Vector4 Constant { get; }
    public float SliceW { get; }
    public Vector3 AxisScale { get; }
    public Vector3 RotationA { get; }
    public Vector3 RotationB { get; }
    public float DeSafety { get; }
    public Vector3 Color { get; }
    public override string Name => $"Hypercomplex {Mode}";

    public HypercomplexJuliaNode(HypercomplexMode mode, int iterations, float bailout, Vector4 constant, float sliceW, Vector3 axisScale, Vector3 rotationA, Vector3 rotationB, float deSafety, Vector3 color)
    {
        // Clamping keeps the loop bounded: 100 iterations become 48 and 0 becomes 1. A bailout of
        // -0.5 becomes 1.01.
        Mode = mode; Iterations = Math.Clamp(iterations, 1, 48); Bailout = MathF.Max(MathF.Abs(bailout), 1.01f); Constant = constant; SliceW = sliceW;
        // A zero vector means unset, so AxisScale and Color fall back to defaults.
        AxisScale = axisScale == Vector3.Zero ? Vector3.One : axisScale; RotationA = rotationA; RotationB = rotationB;
        DeSafety = Math.Clamp(MathF.Abs(deSafety), 0.02f, 1f); Color = color == Vector3.Zero ? new Vector3(.45f,.55f,1f) : color;
    }

    // Distance estimate for the 4D Julia set sliced at W = SliceW: 0.5 log|z| |z| / |z'|, scaled
    // by DeSafety. Optional per-step rotations mix the W axis into the visible dimensions.
    public override SdfSample Evaluate(Vector3 p)
    {
        Vector4 z = new(p, SliceW);
        float derivative = 1;
        // Every component starts at MaxValue, so the first Min takes the first orbit point's |x|,
        // |y|, |z| and length.
        Vector4 trap = new(float.MaxValue);
        for (var i = 0; i < Iterations; i++)
        {
            var length = MathF.Max(z.Length(), 1e-7f);
            trap = Vector4.Min(trap, new Vector4(Abs(new Vector3(z.X,z.Y,z.Z)), length));
            // The trap is updated before this check, so the escaping point is counted too.
            if (length > Bailout) break;
            z = Iterate(z, Mode, AxisScale) + Constant;
            z = Rotate4(z, RotationA, RotationB);
            // The growth factor uses the length from before this step: 3|z|² for the cubic mode
            // and 2|z| for the others. For example, length 2 gives 12 or 4.
            var scale = Mode == HypercomplexMode.QuaternionCubic ? 3f * length * length : 2f * length;
            derivative = scale * derivative + 1;
        }
        var final = MathF.Max(z.Length(), 1e-6f);
        // With final = e, a derivative of 10 and DeSafety 1, the distance is 0.5·1·e/10 ≈ 0.136.
        // If |z| stays below 1, the log makes the result negative.
        return new SdfSample(DeSafety * .5f * MathF.Log(final) * final / MathF.Max(derivative, 1e-6f), Color, trap, 0, 1);
    }

    public static Vector4 Iterate(Vector4 q, HypercomplexMode mode, Vector3 axis)
    {
        static Vector2 Mul(Vector2 u, Vector2 v) => new(u.X * v.X - u.Y * v.Y, u.X * v.Y + u.Y * v.X);
        var a = new Vector2(q.X, q.Y);
        var b = new Vector2(q.Z, q.W);
        if (mode == HypercomplexMode.Hypercomplex)
        {
            // (x,y) and (z,w) are read as complex numbers a and b, and the result is (a²−b², 2ab).
            // W is never scaled by axis.
            var real = Mul(a, a) - Mul(b, b);
            var ab = 2f * Mul(a, b);
            return new Vector4(real.X * axis.X, real.Y * axis.Y, ab.X * axis.Z, ab.Y);
        }
        var xyz = new Vector3(q.X, q.Y, q.Z);
        if (mode == HypercomplexMode.SplitQuaternion)
        {
            // W is the scalar part. The signs of y² and z² are flipped compared with the
            // quaternion square.
            var product = new Vector4(2f * q.W * xyz, q.W * q.W + xyz.X * xyz.X - xyz.Y * xyz.Y - xyz.Z * xyz.Z);
            return new Vector4(new Vector3(product.X,product.Y,product.Z) * axis, product.W);
        }
        // Quaternion square with W as the scalar part: (2wv, w²−|v|²).
        var square = new Vector4(2f * q.W * xyz, q.W * q.W - Vector3.Dot(xyz,xyz));
        var s = new Vector3(square.X,square.Y,square.Z);
        if (mode == HypercomplexMode.Quaternion) return new Vector4(s * axis, square.W);
        // Any mode not handled above, which includes both QuaternionCubic and Biquaternion,
        // multiplies the square by q to form the cube.
        return new Vector4((square.W * xyz + q.W * s + Vector3.Cross(s,xyz)) * axis, square.W * q.W - Vector3.Dot(s,xyz));
    }

    // Rotate all six coordinate planes of 4D space by independent angles so geometry in the
    // dropped W axis can project into the three visible dimensions.
    internal static Vector4 Rotate4(Vector4 q, Vector3 a, Vector3 b) { RotatePlane(ref q.X,ref q.Y,a.X); RotatePlane(ref q.Y,ref q.Z,a.Y); RotatePlane(ref q.X,ref q.Z,a.Z); RotatePlane(ref q.X,ref q.W,b.X); RotatePlane(ref q.Y,ref q.W,b.Y); RotatePlane(ref q.Z,ref q.W,b.Z); return q; }
    /// <summary>
    /// A zero angle leaves the pair unchanged. An angle of π/2 maps (1,0) to (0,-1).
    /// </summary>
    internal static void RotatePlane(ref float x,ref float y,float angle){var c=MathF.Cos(angle);var s=MathF.Sin(angle);var nx=x*c+y*s;var ny=-x*s+y*c;x=nx;y=ny;}
}
