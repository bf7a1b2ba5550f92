/*
 * Drives the ray marcher's static Render call with one shared 40-by-40 camera and settings, and
 * tells hits from background by the alpha byte of each returned pixel. Tests vary the shared
 * values with `with` expressions, so each gets its own copy and the fields stay unchanged. The
 * last two tests cover the bounds estimator and the JSON codec for formula graphs.
 */
using System.Numerics;
using JalreTro.Core;
using Xunit;

namespace JalreTro.Tests;

public class RendererTests
{
    static readonly Vector3 Grey = new(.5f);
    // Looks down -Y from y = 5 at the origin, 40 x 40 pixels, frustum +-0.25 at near 1.
    static readonly CameraFrame Camera = new(new Vector3(0, -5, 0), Vector3.UnitY, Vector3.UnitX, Vector3.UnitZ, -.25f, .25f, -.25f, .25f, 1, 100);
    /// <summary>
    /// Fog, shadows and reflection bounces are all off here; tests that need reflections turn them
    /// back on with `with`.
    /// </summary>
    static readonly RayMarchSettings Small = new(40, 40, LightDirection: new Vector3(.2f, 1, -.3f), FogDensity: 0, EnableShadows: false, ReflectionBounces: 0);

    /// <summary>
    /// Pixels are row-major at four bytes each, with alpha at offset 3. For example, (20, 20) at
    /// width 40 reads index (800 + 20) * 4 + 3 = 3283.
    /// </summary>
    static byte Alpha(byte[] image, int x, int y, int width = 40) => image[(y * width + x) * 4 + 3];

    [Fact]
    public void SpheresAndBoxesAreHitInTheirPixelsAndTheBackgroundIsTransparent()
    {
        var sphere = RayMarcher.Render(new SphereNode(.5f, Grey), Camera, Small);
        Assert.Equal(40 * 40 * 4, sphere.Length);
        Assert.Equal(255, Alpha(sphere, 20, 20));
        Assert.Equal(0, Alpha(sphere, 1, 1));
        // At distance 5, the ±0.25 frustum at near 1 spans ±1.25 units, so a pixel covers about
        // 0.0625 units. The radius-0.5 sphere covers only about eight pixels around the centre,
        // which leaves row 39 empty.
        Assert.Equal(0, Alpha(sphere, 20, 39));
        // A box fills the corners that a sphere of the same half size leaves empty.
        var box = RayMarcher.Render(new BoxNode(new Vector3(.5f), 0, Grey), Camera, Small);
        // Pixel 12 lies about half a unit off centre on both axes. That is inside the box's corner
        // but roughly 0.7 units from the sphere's centre.
        Assert.Equal(255, Alpha(box, 12, 12));
        Assert.Equal(0, Alpha(sphere, 12, 12));
        var opaque = RayMarcher.Render(new SphereNode(.5f, Grey), Camera, Small with { TransparentBackground = false });
        Assert.Equal(255, Alpha(opaque, 1, 1));
    }

    [Fact]
    public void ParallelProjectionMovesTheRayOriginAcrossTheFrustum()
    {
        // A ±2 orthographic frustum over 40 pixels gives 0.1 units per pixel. The sphere shifted
        // by 1 therefore centres near column 30.
        var parallel = Camera with { Orthographic = true, FrustumLeft = -2, FrustumRight = 2, FrustumBottom = -2, FrustumTop = 2 };
        var image = RayMarcher.Render(new TransformNode(new SphereNode(.5f, Grey), Matrix4x4.CreateTranslation(1, 0, 0)), parallel, Small);
        Assert.Equal(255, Alpha(image, 30, 20));
        Assert.Equal(0, Alpha(image, 20, 20));
        Assert.Equal(0, Alpha(image, 10, 20));
    }

    [Fact]
    public void ColorModesAndMaterialChannelsChangeThePicture()
    {
        var red = new ColorNode(new SphereNode(.5f, Grey), Vector3.UnitX);
        var material = RayMarcher.Render(red, Camera, Small);
        // The byte at offset 2 is the one that follows the red colour, and offset 1 follows green.
        Assert.True(material[(20 * 40 + 20) * 4 + 2] > 3 * material[(20 * 40 + 20) * 4 + 1]);
        foreach (var mode in new[] { ColorMode.Normal, ColorMode.Position, ColorMode.OrbitTrap, ColorMode.StepBands })
            Assert.NotEqual(material, RayMarcher.Render(red, Camera, Small with { ColorMode = mode }));
        // Gradient colours leave the default material colouring unchanged, and only apply in modes
        // such as Normal.
        Assert.Equal(material, RayMarcher.Render(red, Camera, Small with { GradientColors = [Vector3.UnitY, Vector3.UnitZ] }));
        var gradient = RayMarcher.Render(red, Camera, Small with { ColorMode = ColorMode.Normal, GradientColors = [Vector3.UnitY, Vector3.UnitY * .5f] });
        Assert.True(gradient[(20 * 40 + 20) * 4 + 1] > 3 * gradient[(20 * 40 + 20) * 4 + 2]);
        // Reflections show a difference only because one bounce is enabled.
        var metal = RayMarcher.Render(new MaterialNode(new SphereNode(.5f, Grey), Vector3.UnitX, 1, .1f), Camera, Small with { ReflectionBounces = 1 });
        Assert.NotEqual(RayMarcher.Render(new MaterialNode(new SphereNode(.5f, Grey), Vector3.UnitX), Camera, Small with { ReflectionBounces = 1 }), metal);
    }

    [Fact]
    public void VolumesAreIntegratedAlongTheRay()
    {
        var cloud = new VolumeNode(new SphereNode(.5f, Grey), 40, .3f, 2, 2, 0, false);
        var image = RayMarcher.Render(cloud, Camera, Small with { MaxSteps = 400 });
        // The volume must give some coverage without a hard surface, and the step limit is raised
        // for this case.
        Assert.InRange(Alpha(image, 20, 20), 1, 255);
        Assert.Equal(0, Alpha(image, 1, 1));
    }

    [Fact]
    public void ACancelledTokenStopsTheRender()
    {
        using var cancelled = new CancellationTokenSource();
        cancelled.Cancel();
        // ThrowsAny also accepts types derived from OperationCanceledException.
        Assert.ThrowsAny<OperationCanceledException>(() => RayMarcher.Render(new SphereNode(1, Grey), Camera, Small, cancelled.Token));
    }

    [Fact]
    public void BoundsEnclosTheFieldTightly()
    {
        Assert.True(SdfBoundsEstimator.TryEstimate(new BoxNode(new Vector3(1, 2, .5f), 0, Grey), out var box));
        // The box's half-extent is 2 on Y and 0.5 on Z, and the bounds may overshoot each by up to
        // 0.3.
        Assert.InRange(box.Max.Y, 2, 2.3f);
        Assert.InRange(box.Min.Z, -.8f, -.5f);
        Assert.True(SdfBoundsEstimator.TryEstimate(new SphereNode(1, Grey), out var sphere));
        // A unit sphere's tight box is 2 units wide, so half its diagonal is √3 ≈ 1.73.
        Assert.InRange(SdfBoundsEstimator.Radius(sphere), 1.7f, 2.1f);
        Assert.True(SdfBoundsEstimator.TryEstimate(new TransformNode(new SphereNode(1, Grey), Matrix4x4.CreateTranslation(3, 0, 0)), out var offset));
        Assert.Equal(3, SdfBoundsEstimator.Center(offset).X, 1);
        // A sphere moved 40 units away yields no estimate at all.
        Assert.False(SdfBoundsEstimator.TryEstimate(new TransformNode(new SphereNode(1, Grey), Matrix4x4.CreateTranslation(40, 0, 0)), out _));
    }

    [Fact]
    public void FormulaGraphJsonRoundTripsAndRejectsBadInput()
    {
        var node = FormulaPresetLibrary.Create(2, 9, 1.7f, new Vector3(.1f, .2f, .3f), new Vector3(.4f), Vector3.UnitX, Vector3.UnitZ);
        string json = FormulaGraphCodec.Serialize(node);
        var back = FormulaGraphCodec.Deserialize(json);
        // Serializing the decoded graph must reproduce the exact same string.
        Assert.Equal(json, FormulaGraphCodec.Serialize(back));
        foreach (var p in new[] { Vector3.Zero, new Vector3(.3f, -.7f, .2f), new Vector3(1.5f, .1f, -.4f) })
            Assert.Equal(node.Evaluate(p), back.Evaluate(p));
        Assert.Contains("malformed", Assert.Throws<FormatException>(() => FormulaGraphCodec.Deserialize("{\"steps\": [")).Message);
        // The serialized preset contains a BoxFold step, and renaming it must produce an error
        // that names the unknown step.
        Assert.Contains("Frobnicate", Assert.Throws<FormatException>(() => FormulaGraphCodec.Deserialize(json.Replace("BoxFold", "Frobnicate"))).Message);
    }
}
