/*
 * Axis-aligned box between two corners, valid only when it has positive extent on every axis.
 */
using System.Numerics;

namespace JalreTro.Core;

public readonly record struct Bounds3(
    Vector3 Min,
    Vector3 Max
)
{
    public Vector3 Size => Max - Min;

    public bool IsValid =>
        Max.X > Min.X &&
        Max.Y > Min.Y &&
        Max.Z > Min.Z;
}
