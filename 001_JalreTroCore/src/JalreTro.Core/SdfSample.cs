/*
 * Holds the result of evaluating a distance field at one point: the distance plus colour, trap and
 * material values.
 */
using System.Numerics;

namespace JalreTro.Core;

public record struct SdfSample(
    float Distance,
    Vector3 Albedo,
    Vector4 Trap,
    float Density = 0.0f,
    float SurfaceWeight = 1.0f,
    float Metallic = -1.0f,
    float Roughness = -1.0f,
    float Transmission = -1.0f,
    float Ior = -1.0f
)
{
    /// <summary>
    /// Uses a 0.72 grey albedo and a zero trap, and sets every other field to its declared default.
    /// </summary>
    public static SdfSample Plain(float distance)
    {
        return new SdfSample(
            distance,
            new Vector3(0.72f),
            Vector4.Zero,
            0.0f,
            1.0f,
            -1.0f,
            -1.0f,
            -1.0f,
            -1.0f
        );
    }

    public SdfSample WithDistance(float distance)
    {
        // The with expression copies every other field and replaces only Distance.
        return this with { Distance = distance };
    }
}
