/*
 * Renders a signed-distance scene on the CPU into a BGRA byte buffer by sphere tracing one ray per
 * pixel. Render spreads rows across threads, builds each pixel's camera ray, and lets March find
 * the first surface. Radiance shades that surface with direct light, refraction and a chain of
 * mirror bounces, and IntegrateVolume blends in any density the ray crossed. Every helper samples
 * the same ISdfNode, and every tunable comes from one RayMarchSettings record. The final colour is
 * clamped and gamma-encoded with exponent 1/2.2.
 */
using System.Numerics;

namespace JalreTro.Core;

/// <summary>
/// BaseColor picks the colour source from this value; Material takes the sample's albedo and is
/// never remapped through GradientColors.
/// </summary>
public enum ColorMode { Material, Normal, Position, OrbitTrap, StepBands }

/// <summary>
/// Nullable vectors fall back to the class defaults, and numbers are clamped where they are used:
/// ReflectionBounces to 0..4, LightIntensity to 0..20, and a VolumeSteps of 0 or less means 256.
/// </summary>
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

/// <summary>
/// CPU sphere-tracing renderer: one BGRA pixel per 4 bytes, rows top to bottom.
/// The OpenCL kernel of <see cref="GpuSceneCompiler"/> computes the same image model.
/// </summary>
public static class RayMarcher
{
    /// <summary>
    /// This is the direction the light travels; Direct negates it, so by default surfaces are lit
    /// from +Z, which Background treats as up.
    /// </summary>
    private static readonly Vector3 DefaultLight = new(-.5f, -.7f, -1f);
    /// <summary>
    /// Serves as the environment light, the fog colour, the top of the background gradient and the
    /// flat background when no colours are set.
    /// </summary>
    private static readonly Vector3 DefaultEnvironment = new(.08f, .11f, .18f);
    private static readonly Vector3 DefaultBackgroundLow = new(.015f, .02f, .03f);

    public static byte[] Render(ISdfNode scene, CameraFrame camera, RayMarchSettings settings, CancellationToken token = default)
    {
        // Sizes below 1 become 1, so the buffer is never empty and CameraRay never divides by
        // zero.
        int width = Math.Max(settings.Width, 1), height = Math.Max(settings.Height, 1);
        var pixels = new byte[width * height * 4];
        // Each row is one parallel iteration and writes only its own byte range, so the rows need
        // no locking.
        Parallel.For(0, height, new ParallelOptions { CancellationToken = token }, y =>
        {
            for (int x = 0; x < width; x++)
            {
                // Checking per pixel lets a row stop partway through once cancellation is
                // requested.
                token.ThrowIfCancellationRequested();
                var (origin, direction) = CameraRay(camera, x, y, width, height);
                var color = RenderPixel(scene, origin, direction, settings);
                int i = (y * width + x) * 4;
                // Bytes go out as B, G, R; e.g. a linear 0.5 becomes 0.5^(1/2.2) ≈ 0.73, which
                // rounds to 186. Alpha is written without gamma.
                pixels[i] = ToByte(MathF.Pow(Math.Clamp(color.Z, 0, 1), 1 / 2.2f));
                pixels[i + 1] = ToByte(MathF.Pow(Math.Clamp(color.Y, 0, 1), 1 / 2.2f));
                pixels[i + 2] = ToByte(MathF.Pow(Math.Clamp(color.X, 0, 1), 1 / 2.2f));
                pixels[i + 3] = ToByte(color.W);
            }
        });
        token.ThrowIfCancellationRequested();
        return pixels;
    }

    /// <summary>The ray of pixel (x, y) through the near-plane frustum.</summary>
    private static (Vector3 Origin, Vector3 Direction) CameraRay(CameraFrame camera, int x, int y, int width, int height)
    {
        // Samples pixel centres; v runs from FrustumTop to FrustumBottom, so row 0 is the top of
        // the image.
        float u = (x + .5f) / width, v = (y + .5f) / height;
        float px = camera.FrustumLeft + (camera.FrustumRight - camera.FrustumLeft) * u;
        float py = camera.FrustumTop + (camera.FrustumBottom - camera.FrustumTop) * v;
        var forward = Vector3.Normalize(camera.Forward);
        // Orthographic rays start spread over the frustum plane and all run parallel; perspective
        // rays share one origin and aim through the point at NearDistance.
        if (camera.Orthographic) return (camera.Origin + camera.Right * px + camera.Up * py, forward);
        return (camera.Origin, Vector3.Normalize(forward * camera.NearDistance + camera.Right * px + camera.Up * py));
    }

    /// <summary>
    /// Steps feeds the StepBands colour mode; DensityT stays -1 when no sample with positive
    /// density was met.
    /// </summary>
    private readonly record struct Hit(bool Found, float T, int Steps, SdfSample Sample, float DensityT);

    /// <summary>Sphere tracing; also notes where the ray first met a density (a volume).</summary>
    private static Hit March(ISdfNode scene, Vector3 origin, Vector3 direction, RayMarchSettings settings, float maxDistance)
    {
        float t = 0, densityT = -1;
        int steps = Math.Max(settings.MaxSteps, 1);
        for (int i = 0; i < steps; i++)
        {
            var sample = scene.Evaluate(origin + direction * t);
            if (sample.Density > 0 && densityT < 0) densityT = t;
            float d = sample.Distance;
            if (!float.IsFinite(d)) break;
            // Below t = 1000 the threshold is HitEpsilon itself; at t = 2000 it doubles. Samples
            // with zero SurfaceWeight, such as pure volume, are stepped through rather than hit.
            if (d < settings.HitEpsilon * MathF.Max(1, t * .001f) && sample.SurfaceWeight > 0) return new(true, t, i, sample, densityT);
            // StepScale below 1 shortens each step; the floor of half epsilon keeps the ray moving
            // when the distance is zero or negative.
            t += MathF.Max(d * settings.StepScale, settings.HitEpsilon * .5f);
            if (t > maxDistance) break;
        }
        // A miss reports the full step count and a default sample, which only the volume path
        // reads.
        return new(false, t, steps, default, densityT);
    }

    private static Vector4 RenderPixel(ISdfNode scene, Vector3 origin, Vector3 direction, RayMarchSettings settings)
    {
        var hit = March(scene, origin, direction, settings, settings.MaxDistance);
        Vector3 color = hit.Found ? Radiance(scene, origin, direction, hit, settings) : Background(direction, settings);
        // Misses are transparent only when TransparentBackground is set; hits are always opaque.
        float alpha = hit.Found || !settings.TransparentBackground ? 1 : 0;
        if (hit.DensityT >= 0)
        {
            // Integration runs from the first density to the surface, or with no end on a miss.
            // Its light is added in front and the surface or background is dimmed by what the
            // volume lets through.
            var (light, transmittance) = IntegrateVolume(scene, origin, direction, hit.DensityT, hit.Found ? hit.T : float.MaxValue, settings);
            color = light + color * transmittance;
            if (!hit.Found && settings.TransparentBackground) alpha = 1 - transmittance;
        }
        return new Vector4(color, alpha);
    }

    private readonly record struct Surface(Vector3 Position, Vector3 Normal, Vector3 Albedo, float Metallic, float Roughness, float Transmission, float Ior);

    /// <summary>Follows the reflection path for ReflectionBounces: each surface adds its direct light (and what shows through it
    /// when it transmits), weighted by the reflectance of the surfaces before it.</summary>
    private static Vector3 Radiance(ISdfNode scene, Vector3 origin, Vector3 direction, Hit hit, RayMarchSettings settings)
    {
        // Bounce 0 is the primary surface; the loop ends after shading bounce index equal to this
        // count, or on a miss.
        int bounces = Math.Clamp(settings.ReflectionBounces, 0, 4);
        float eps = MathF.Max(settings.HitEpsilon, 1e-4f);
        Vector3 color = Vector3.Zero, weight = Vector3.One;
        for (int bounce = 0; ; bounce++)
        {
            // Only a reflected ray can miss here, because Radiance is called only for found hits.
            if (!hit.Found) { color += weight * Background(direction, settings); break; }
            var surface = SurfaceAt(scene, origin, direction, hit, settings);
            var local = Direct(scene, surface, direction, settings);
            // Refraction uses the bounce budget too, so with ReflectionBounces 0 transmission has
            // no effect.
            if (surface.Transmission > 0 && bounce < bounces)
            {
                // Assumes the ray enters from a medium of index 1; Refract falls back to a
                // reflection on total internal reflection.
                var refracted = Refract(direction, surface.Normal, 1 / surface.Ior);
                // Starts just inside the surface, and Exit walks out of the solid from there.
                var exit = Exit(scene, surface.Position - surface.Normal * eps * 4, refracted, settings);
                var behindHit = March(scene, exit, refracted, settings, settings.MaxDistance);
                // What shows through gets direct light and fog over its own distance, but no
                // further bounces.
                var behind = behindHit.Found ? Fog(Direct(scene, SurfaceAt(scene, exit, refracted, behindHit, settings), refracted, settings), behindHit.T, settings) : Background(refracted, settings);
                // Tints what shows through halfway toward the albedo: albedo (1,0,0) gives a
                // (1,.5,.5) tint. The tinted result is then blended in by Transmission.
                local = Vector3.Lerp(local, behind * Vector3.Lerp(Vector3.One, surface.Albedo, .5f), surface.Transmission);
            }
            // Fog uses the distance along this segment only, not the whole path from the camera.
            color += weight * Fog(local, hit.T, settings);
            if (bounce >= bounces) break;
            // Schlick approximation with F0 of 0.04: 0.04 head-on, rising to 1 at grazing angles.
            float fresnel = .04f + .96f * MathF.Pow(1 - MathF.Max(Vector3.Dot(surface.Normal, -direction), 0), 5);
            // For metallic 0 the reflection weight is fresnel × (1 − roughness); for metallic 1 it
            // is albedo × (1 − roughness). At roughness 1 later bounces are still marched but add
            // nothing.
            weight *= Vector3.Lerp(new Vector3(fresnel), Vector3.Lerp(new Vector3(.04f), surface.Albedo, surface.Metallic), surface.Metallic) * (1 - surface.Roughness);
            // Moves the origin off the surface so the next march does not stop at t = 0 on the
            // same point.
            origin = surface.Position + surface.Normal * eps * 4;
            direction = Vector3.Reflect(direction, surface.Normal);
            hit = March(scene, origin, direction, settings, settings.MaxDistance);
        }
        return color;
    }

    private static Vector3 Background(Vector3 direction, RayMarchSettings settings)
    {
        // With neither background colour set, the background is flat.
        if (settings.BackgroundTop is null && settings.BackgroundBottom is null) return settings.FogColor ?? DefaultEnvironment;
        // Gradient by height: Z = −1 gives the bottom colour, Z = 1 the top, and horizontal rays
        // the midpoint.
        return Vector3.Lerp(settings.BackgroundBottom ?? DefaultBackgroundLow, settings.BackgroundTop ?? DefaultEnvironment, .5f + .5f * direction.Z);
    }

    /// <summary>
    /// Exponential fog: density 0.015 at t = 100 gives 1 − e^−1.5 ≈ 0.78 of the fog colour. A
    /// negative density counts as 0.
    /// </summary>
    private static Vector3 Fog(Vector3 color, float t, RayMarchSettings settings)
        => Vector3.Lerp(color, settings.FogColor ?? DefaultEnvironment, 1 - MathF.Exp(-MathF.Max(settings.FogDensity, 0) * t));

    private static Vector3 Normal(ISdfNode scene, Vector3 p, float epsilon)
    {
        // Central differences over six scene evaluations; a near-zero gradient yields +Z rather
        // than a NaN.
        float h = MathF.Max(epsilon, 1e-4f);
        var n = new Vector3(
            scene.Evaluate(p + new Vector3(h, 0, 0)).Distance - scene.Evaluate(p - new Vector3(h, 0, 0)).Distance,
            scene.Evaluate(p + new Vector3(0, h, 0)).Distance - scene.Evaluate(p - new Vector3(0, h, 0)).Distance,
            scene.Evaluate(p + new Vector3(0, 0, h)).Distance - scene.Evaluate(p - new Vector3(0, 0, h)).Distance);
        return n.LengthSquared() < 1e-20f ? Vector3.UnitZ : Vector3.Normalize(n);
    }

    /// <summary>The colour a ColorMode gives; other modes than Material are remapped through the gradient when it has 2 to 8 colours.</summary>
    private static Vector3 BaseColor(SdfSample sample, Vector3 p, Vector3 n, int steps, RayMarchSettings settings)
    {
        // Normal mode maps −1..1 to 0..1; OrbitTrap maps Trap.W 0..4 onto one palette cycle;
        // StepBands gives four cycles across the step range.
        var color = settings.ColorMode switch
        {
            ColorMode.Normal => n * .5f + new Vector3(.5f),
            ColorMode.Position => Vector3.Clamp(p * .5f + new Vector3(.5f), Vector3.Zero, Vector3.One),
            ColorMode.OrbitTrap => Cosine(Math.Clamp(sample.Trap.W, 0, 4) * .25f),
            ColorMode.StepBands => Cosine(steps / (float)Math.Max(settings.MaxSteps, 1) * 4),
            _ => sample.Albedo,
        };
        var gradient = settings.GradientColors;
        if (gradient is not { Length: >= 2 } || settings.ColorMode == ColorMode.Material) return color;
        // Colours past the eighth are ignored.
        int count = Math.Min(gradient.Length, 8);
        // Luminance picks the position along the gradient. With 3 colours, luminance 0.75 gives
        // value 1.5: index 1, halfway to colour 2. Luminance 1 gives value 2, index min(2,1) = 1
        // and t = 1, so exactly the last colour.
        float value = Math.Clamp(Vector3.Dot(color, new Vector3(.299f, .587f, .114f)), 0, 1) * (count - 1);
        int index = Math.Min((int)value, count - 2);
        return Vector3.Lerp(gradient[index], gradient[index + 1], value - index);
    }

    private static Vector3 Cosine(float t)
        => new(.5f + .5f * MathF.Cos(MathF.Tau * t), .5f + .5f * MathF.Cos(MathF.Tau * (t + .33f)), .5f + .5f * MathF.Cos(MathF.Tau * (t + .67f)));

    private static Surface SurfaceAt(ISdfNode scene, Vector3 origin, Vector3 direction, Hit hit, RayMarchSettings settings)
    {
        var p = origin + direction * hit.T;
        var n = Normal(scene, p, MathF.Max(settings.HitEpsilon, 1e-4f));
        var sample = hit.Sample;
        // A negative material value in the sample means the setting is used instead. Roughness is
        // kept at 0.02 or above because Direct divides by its square, and Ior is kept between 1
        // and 3.
        return new Surface(p, n, BaseColor(sample, p, n, hit.Steps, settings),
            Math.Clamp(sample.Metallic >= 0 ? sample.Metallic : settings.Metallic, 0, 1),
            Math.Clamp(sample.Roughness >= 0 ? sample.Roughness : settings.Roughness, .02f, 1),
            Math.Clamp(sample.Transmission >= 0 ? sample.Transmission : settings.Transmission, 0, 1),
            Math.Clamp(sample.Ior >= 0 ? sample.Ior : settings.Ior, 1, 3));
    }

    /// <summary>Diffuse and specular light with soft shadows, plus the environment with ambient occlusion.</summary>
    private static Vector3 Direct(ISdfNode scene, Surface surface, Vector3 direction, RayMarchSettings settings)
    {
        var (p, n) = (surface.Position, surface.Normal);
        float eps = MathF.Max(settings.HitEpsilon, 1e-4f);
        var toLight = -Vector3.Normalize(settings.LightDirection ?? DefaultLight);
        var light = (settings.LightColor ?? Vector3.One) * Math.Clamp(settings.LightIntensity, 0, 20);
        var environment = (settings.EnvironmentColor ?? DefaultEnvironment) * Math.Clamp(settings.EnvironmentIntensity, 0, 20);
        // The shadow ray starts off the surface along the normal so it does not report the surface
        // itself as an occluder.
        float shadow = settings.EnableShadows ? SoftShadow(scene, p + n * eps * 4, toLight, settings) : 1;
        // Strength blends the occlusion in: with 0.65 and an AO of 0.2, 1 − 0.65 × 0.8 = 0.48.
        float occlusion = settings.EnableAmbientOcclusion ? 1 - Math.Clamp(settings.AmbientOcclusion, 0, 1) * (1 - AmbientOcclusion(scene, p, n, settings.AmbientOcclusionRadius)) : 1;
        float diffuse = MathF.Max(Vector3.Dot(n, toLight), 0);
        var half = Vector3.Normalize(toLight - direction);
        // Blinn-Phong exponent 2/r² + 2: roughness 0.5 gives 10, and 0.02 gives 5002. Multiplying
        // by diffuse removes highlights where the normal faces away from the light.
        float specular = Math.Clamp(settings.Specular, 0, 1) * MathF.Pow(MathF.Max(Vector3.Dot(n, half), 0), 2 / (surface.Roughness * surface.Roughness) + 2) * diffuse;
        var f0 = Vector3.Lerp(new Vector3(.04f), surface.Albedo, surface.Metallic);
        // Metallic removes the diffuse and environment terms and tints the highlight by f0.
        return surface.Albedo * (1 - surface.Metallic) * (light * diffuse * shadow + environment * occlusion) + f0 * light * specular * shadow;
    }

    /// <summary>Walks a refracted ray through the inside of the solid to where it leaves it.</summary>
    private static Vector3 Exit(ISdfNode scene, Vector3 p, Vector3 direction, RayMarchSettings settings)
    {
        float eps = MathF.Max(settings.HitEpsilon, 1e-4f);
        // Takes at most 64 steps, each moving by the depth inside the solid (at least eps). It
        // stops at the first point with non-negative distance and then pushes 4 eps further out.
        for (int i = 0; i < 64; i++)
        {
            float d = scene.Evaluate(p).Distance;
            if (d >= 0) break;
            p += direction * MathF.Max(-d, eps);
        }
        return p + direction * eps * 4;
    }

    private static Vector3 Refract(Vector3 direction, Vector3 n, float eta)
    {
        // Vector form of Snell's law; k < 0 means total internal reflection.
        float cos = Vector3.Dot(-direction, n), k = 1 - eta * eta * (1 - cos * cos);
        return k < 0 ? Vector3.Reflect(direction, n) : Vector3.Normalize(eta * direction + (eta * cos - MathF.Sqrt(k)) * n);
    }

    private static float SoftShadow(ISdfNode scene, Vector3 p, Vector3 toLight, RayMarchSettings settings)
    {
        // Starting at 10 eps along the ray keeps the surface from shadowing itself. At most 48
        // steps are taken, out to the smaller of MaxDistance and 50.
        float result = 1, t = MathF.Max(settings.HitEpsilon, 1e-4f) * 10;
        for (int i = 0; i < 48 && t < MathF.Min(settings.MaxDistance, 50); i++)
        {
            float h = scene.Evaluate(p + toLight * t).Distance;
            // A near-contact occluder gives a full shadow at once.
            if (h < settings.HitEpsilon * .5f) return 0;
            // Penumbra estimate: clearance 0.05 at distance 1 gives 0.4; the smallest value along
            // the ray wins.
            result = MathF.Min(result, 8 * h / t);
            // Steps are kept between 0.01 and 0.5 so thin gaps are still sampled and the loop
            // keeps moving.
            t += Math.Clamp(h, .01f, .5f);
        }
        return Math.Clamp(result, 0, 1);
    }

    private static float AmbientOcclusion(ISdfNode scene, Vector3 p, Vector3 n, float radius)
    {
        // Takes five samples along the normal at radius/5 spacing with weights 1, .5, .25 and so
        // on. Where the scene distance equals the sample height there is no occlusion, and the
        // result is 1.
        radius = MathF.Max(radius, .001f);
        float occlusion = 0, weight = 1;
        for (int i = 1; i <= 5; i++)
        {
            float h = radius * i / 5;
            occlusion += (h - scene.Evaluate(p + n * h).Distance) / radius * weight;
            weight *= .5f;
        }
        return Math.Clamp(1 - occlusion, 0, 1);
    }

    /// <summary>Front-to-back integration of density from where the ray met a volume until the surface or VolumeSteps.</summary>
    private static (Vector3 Light, float Transmittance) IntegrateVolume(ISdfNode scene, Vector3 origin, Vector3 direction, float start, float end, RayMarchSettings settings)
    {
        // Fixed-size steps start one step before the first density, but never before 0. The loop
        // stops at the surface, after the step count, or once transmittance reaches 0.01 or less.
        float step = MathF.Max(settings.VolumeStepSize, 1e-3f), transmittance = 1;
        int steps = settings.VolumeSteps > 0 ? settings.VolumeSteps : 256;
        var light = Vector3.Zero;
        var lightColor = (settings.LightColor ?? Vector3.One) * Math.Clamp(settings.LightIntensity, 0, 20);
        var environment = (settings.EnvironmentColor ?? DefaultEnvironment) * Math.Clamp(settings.EnvironmentIntensity, 0, 20);
        float t = MathF.Max(start - step, 0);
        for (int i = 0; i < steps && t < end && transmittance > .01f; i++, t += step)
        {
            var sample = scene.Evaluate(origin + direction * t);
            if (sample.Density <= 0) continue;
            // Beer–Lambert absorption per step: density 1, VolumeDensity 1 and step 0.035 absorb 1
            // − e^−0.035 ≈ 0.034.
            float absorbed = 1 - MathF.Exp(-sample.Density * MathF.Max(settings.VolumeDensity, 0) * step);
            // The medium is lit evenly by 0.6 of the light, the environment and a constant 0.25,
            // with no shadowing. Each contribution is weighted by what earlier steps let through.
            light += transmittance * absorbed * sample.Albedo * (lightColor * .6f + environment + new Vector3(.25f));
            transmittance *= 1 - absorbed;
        }
        return (light, transmittance);
    }

    /// <summary>
    /// Rounds to the nearest step and clamps, so values outside 0..1 saturate.
    /// </summary>
    private static byte ToByte(float value) => (byte)Math.Clamp((int)MathF.Round(value * 255), 0, 255);
}
