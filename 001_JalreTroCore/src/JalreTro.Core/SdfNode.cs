/*
 * Each node maps a point to an SdfSample. The abstract base adds small per-component vector
 * helpers for subclasses.
 */
using System.Numerics;

namespace JalreTro.Core;

public interface ISdfNode
{
    string Name { get; }

    SdfSample Evaluate(Vector3 point);
}

public abstract class SdfNode : ISdfNode
{
    public abstract string Name { get; }

    public abstract SdfSample Evaluate(Vector3 point);

    protected static float SafeLength(Vector3 v)
    {
        // Flooring the length at 1e-8 keeps callers from dividing by zero.
        return MathF.Max(v.Length(), 1e-8f);
    }

    protected static Vector3 Abs(Vector3 v)
    {
        return new Vector3(
            MathF.Abs(v.X),
            MathF.Abs(v.Y),
            MathF.Abs(v.Z)
        );
    }

    /// <summary>
    /// Clamps each component from below to the scalar x.
    /// </summary>
    protected static Vector3 Max(Vector3 v, float x)
    {
        return new Vector3(
            MathF.Max(v.X, x),
            MathF.Max(v.Y, x),
            MathF.Max(v.Z, x)
        );
    }
}
