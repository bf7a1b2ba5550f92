using System.Numerics;

namespace JalreTro.Core;

public enum ColorMode { Material, Normal, Position, OrbitTrap, StepBands }

public sealed record RayMarchSettings(
    int Width = 480,
    int Height = 270,
    int MaxSteps = 160,
    float MaxDistance = 100f,
    float HitEpsilon = 0.001f,
    float StepScale = 0.8f,
    Vector3? LightDirection = null,
    Vector3? LightColor = null,
    float LightIntensity = 1f,
    float Specular = 0.35f,
    float Metallic = 0f,
    float Roughness = 0.5f,
    Vector3? EnvironmentColor = null,
    float EnvironmentIntensity = 0.25f,
    int ReflectionBounces = 1,
    float Transmission = 0f,
    float Ior = 1.45f,
    Vector3? BackgroundTop = null,
    Vector3? BackgroundBottom = null,
    ColorMode ColorMode = ColorMode.Material,
    float AmbientOcclusion = 0.65f,
    float AmbientOcclusionRadius = 0.2f,
    float FogDensity = 0.015f,
    Vector3? FogColor = null,
    int VolumeSteps = 0,
    float VolumeDensity = 1f,
    float VolumeStepSize = 0.035f,
    bool TransparentBackground = true,
    bool EnableShadows = true,
    bool EnableAmbientOcclusion = true,
    Vector3[]? GradientColors = null);
