/*
 * Evaluates one of seven closed-form distance shapes (knot, helix, Cayley surface, Greek pattern,
 * supershape, sphere, and a box for any other value) for the node's stored parameters. Evaluate
 * passes them to the static Distance. Distance divides the point by the scale, measures the chosen
 * shape in that space and multiplies the result back by the scale. Evaluate then wraps that
 * distance with the node's color, packing the absolute point and absolute distance into the
 * sample's Vector4.
 */
using System.Numerics;

namespace JalreTro.Core;

public enum DifsShape { Knot, Helix, Cayley, Greek, Supershape, Sphere, Box }

public sealed class DifsLibraryNode : SdfNode
{
    public DifsShape Shape { get; }
    public float Primary { get; }
    public float Secondary { get; }
    public float Tertiary { get; }
    public float Quaternary { get; }
    public Vector3 A { get; }
    public Vector3 B { get; }
    public Vector3 Color { get; }
    public override string Name => $"dIFS {Shape}";

    public DifsLibraryNode(DifsShape shape, float primary, float secondary, float tertiary, float quaternary, Vector3 a, Vector3 b, Vector3 color)
    {
        // A zero color cannot be stored: it is replaced by the built-in default color.
        Shape = shape; Primary = primary; Secondary = secondary; Tertiary = tertiary; Quaternary = quaternary; A = a; B = b; Color = color == Vector3.Zero ? new Vector3(.14f,.78f,.72f) : color;
    }

    public override SdfSample Evaluate(Vector3 p)
    {
        var d = Distance(Shape, p, Primary, Secondary, Tertiary, Quaternary, A, B);
        return new SdfSample(d, Color, new Vector4(Abs(p), MathF.Abs(d)), 0, 1);
    }

    public static float Distance(DifsShape shape, Vector3 p, float x, float y, float z, float w, Vector3 a, Vector3 b)
    {
        // Superformula radius for one angle; flooring the sum at 1e-6 keeps the negative power
        // finite when both cosine and sine terms vanish.
        static float Super(float angle, float om, float n1, float n2, float n3)
        {
            var t = MathF.Pow(MathF.Abs(MathF.Cos(om * angle / 4f)), n2) + MathF.Pow(MathF.Abs(MathF.Sin(om * angle / 4f)), n3);
            return MathF.Pow(MathF.Max(t, 1e-6f), -1f / n1);
        }
        // x is a uniform scale: shrinking the point by it and multiplying raw by it afterwards
        // keeps the result in world units, and the .0001 floor avoids dividing by zero.
        var scale = MathF.Max(MathF.Abs(x), .0001f);
        var q = p / scale;
        float raw;
        switch (shape)
        {
            case DifsShape.Knot:
            {
                var radius = MathF.Max(MathF.Abs(y), .05f);
                var tube = MathF.Max(MathF.Abs(z), .01f);
                // Wrap count is rounded and clamped to 1..24, so w = 2.6 gives 3 and w = 0 gives
                // 1.
                var wraps = Math.Clamp((int)MathF.Round(MathF.Abs(w)), 1, 24);
                var t = MathF.Atan2(q.Y, q.X);
                // The tube center orbits at the angle of the point, bobbing in Z; a.X of zero
                // falls back to an amplitude of 0.35 × radius.
                var center = new Vector3(radius * MathF.Cos(t), radius * MathF.Sin(t), MathF.Sin(t * wraps) * (a.X == 0 ? radius * .35f : a.X));
                raw = (q - center).Length() - tube;
                break;
            }
            case DifsShape.Helix:
            {
                var axial = MathF.Max(MathF.Abs(y), .05f);
                var tube = MathF.Max(MathF.Abs(z), .01f);
                var pitch = MathF.Max(MathF.Abs(w), .02f);
                var angle = MathF.Atan2(q.Y, q.X);
                var radial = new Vector2(q.X, q.Y).Length() - axial;
                // Height of the point relative to the helix strand at this angle, then folded into
                // ±pitch/2 so the nearest turn is measured, e.g. pitch 1 and coil 1.3 give 0.3.
                var coil = q.Z - pitch * angle / MathF.Tau;
                coil -= MathF.Round(coil / pitch) * pitch;
                raw = new Vector2(radial, coil).Length() - tube;
                break;
            }
            case DifsShape.Cayley:
            {
                var alpha = y == 0 ? 1f : y;
                var beta = z == 0 ? 1f : z;
                var value = q.X * q.X + q.Y * q.Y + q.Z * q.Z - 2f * alpha * q.X * q.Y * q.Z - beta;
                var gradient = new Vector3(2f * q.X - 2f * alpha * q.Y * q.Z, 2f * q.Y - 2f * alpha * q.X * q.Z, 2f * q.Z - 2f * alpha * q.X * q.Y).Length();
                // Dividing |f| by the gradient length gives a first-order distance to the surface
                // f = 0; the 0.2 floor bounds it near critical points, and |w| thickens the
                // surface into a shell.
                raw = MathF.Abs(value) / MathF.Max(gradient, .2f) - MathF.Max(MathF.Abs(w), .01f);
                break;
            }
            case DifsShape.Greek:
            {
                // Sector count is clamped to 3..24; the next lines fold the angle to its offset
                // from the nearest sector center, e.g. n = 8 and angle 1.0 give |1.0 − 0.785| ≈
                // 0.215.
                var n = Math.Clamp((int)MathF.Round(MathF.Abs(w)), 3, 24);
                var angle = MathF.Atan2(q.Y, q.X);
                var sector = MathF.Tau / n;
                angle = MathF.Abs(angle - MathF.Round(angle / sector) * sector);
                var r = new Vector2(q.X, q.Y).Length();
                var annulus = MathF.Abs(r - MathF.Max(MathF.Abs(y), .1f)) - MathF.Max(MathF.Abs(z), .02f);
                // angle × r approximates arc distance to the sector's center ray; the second term
                // caps the shape to the slab |z| < max(|a.Z|, .08).
                var wedge = MathF.Max(MathF.Abs(angle) * r - MathF.Max(MathF.Abs(z), .02f), MathF.Abs(q.Z) - MathF.Max(MathF.Abs(a.Z), .08f));
                raw = MathF.Max(annulus, wedge);
                break;
            }
            case DifsShape.Supershape:
            {
                var m = MathF.Max(MathF.Abs(w), 1f);
                var n1 = MathF.Max(MathF.Abs(a.X), .05f);
                var n2 = MathF.Max(MathF.Abs(a.Y), .05f);
                var n3 = MathF.Max(MathF.Abs(a.Z), .05f);
                var t1 = MathF.Atan2(q.Y, q.X);
                var t2 = MathF.Atan2(q.Z, new Vector2(q.X, q.Y).Length());
                // The latitude term reuses the longitude exponents as floors for the b components,
                // so zero b values repeat the first term's shape.
                var r = MathF.Max(MathF.Abs(y), .1f) * Super(t1, m, n1, n2, n3) * Super(t2, MathF.Max(MathF.Abs(b.X), m), MathF.Max(MathF.Abs(b.Y), n1), MathF.Max(MathF.Abs(b.Z), n2), n3);
                raw = q.Length() - r;
                break;
            }
            case DifsShape.Sphere:
                raw = q.Length() - MathF.Max(MathF.Abs(y), .01f);
                break;
            // Every other value, including Box, lands here: a box whose half-extents are the
            // larger of |a| and |y| per axis, rounded outward by |z|.
            default:
            {
                var extent = Vector3.Max(Vector3.Abs(a), new Vector3(MathF.Max(MathF.Abs(y), .01f)));
                var delta = Vector3.Abs(q) - extent;
                raw = Vector3.Max(delta, Vector3.Zero).Length() + MathF.Min(MathF.Max(delta.X, MathF.Max(delta.Y, delta.Z)), 0) - MathF.Max(MathF.Abs(z), 0);
                break;
            }
        }
        return raw * scale;
    }
}
