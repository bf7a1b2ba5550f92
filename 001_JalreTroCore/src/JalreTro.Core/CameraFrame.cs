/*
 * Immutable camera description: an origin, three axis vectors, frustum side extents, near and far
 * distances, and an orthographic flag.
 */
using System.Numerics;

namespace JalreTro.Core;

public readonly record struct CameraFrame(
    Vector3 Origin,
    Vector3 Forward,
    Vector3 Right,
    Vector3 Up,
    float FrustumLeft,
    float FrustumRight,
    float FrustumBottom,
    float FrustumTop,
    float NearDistance,
    float FarDistance,
    bool Orthographic = false);
