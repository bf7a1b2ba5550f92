/*
 * Checks that the OpenCL kernel produced by GpuSceneCompiler draws the same picture as the CPU
 * RayMarcher, with PoclKernel running the kernel on a CPU OpenCL device. Scenes groups nodes into
 * families, most combined under one BooleanNode so a single render exercises many node types. The
 * theory compiles each scene, adjusts the shared settings or camera for a few families, renders
 * both ways and compares the RGBA buffers pixel by pixel. Two facts cover the refusal to compile
 * unknown nodes and the stability of Fingerprint.
 */
using System.Numerics;
using JalreTro.Core;
using Xunit;

namespace JalreTro.Tests;

public class GpuKernelTests
{
    static readonly Vector3 Grey = new(.6f, .5f, .4f);
    /// <summary>
    /// Looks from (2.5, -4.5, 2) back through the world origin; the right vector (4.5, 2.5, 0) is
    /// perpendicular to that direction because the dot product -11.25 + 11.25 + 0 is 0, and up is
    /// the normalised cross product of right and forward, so the frame is orthonormal with a
    /// symmetric ±0.2 window.
    /// </summary>
    static readonly CameraFrame Camera = new(new Vector3(2.5f, -4.5f, 2), Vector3.Normalize(new Vector3(-2.5f, 4.5f, -2)), Vector3.Normalize(new Vector3(4.5f, 2.5f, 0)),
        Vector3.Normalize(Vector3.Cross(Vector3.Normalize(new Vector3(4.5f, 2.5f, 0)), Vector3.Normalize(new Vector3(-2.5f, 4.5f, -2)))), -.2f, .2f, -.2f, .2f, 1, 100);
    /// <summary>
    /// Kept tiny so both renderers finish quickly, with an explicit light direction and a nonzero
    /// fog density so those terms take part in every comparison.
    /// </summary>
    static readonly RayMarchSettings Small = new(32, 32, 160, 40, LightDirection: new Vector3(-.4f, .6f, -1f), FogDensity: .02f);

    /// <summary>
    /// Each entry pairs a family label, which the theory uses to choose settings and to name
    /// failures, with one scene; unions and smooth unions bundle many nodes so one kernel compile
    /// covers all of them.
    /// </summary>
    public static TheoryData<string, ISdfNode> Scenes()
    {
        // The sphere and box are reused as children in several families, so the fold, operator,
        // fusion and material cases wrap known primitives.
        var sphere = new SphereNode(.8f, Grey);
        var box = new BoxNode(new Vector3(.6f), .05f, Vector3.UnitX);
        // One fold transform shared by both fold families.
        var fold = new FoldIterationTransform(Vector3.UnitZ, .3f, Vector3.UnitY, .1f, 1, 1, new Vector3(.05f), 1);
        var data = new TheoryData<string, ISdfNode>
        {
            { "primitives", new BooleanNode([new TorusNode(.6f, .2f, Grey), new CapsuleNode(-Vector3.One * .5f, Vector3.One * .5f, .2f, Grey), new CylinderNode(.3f, .9f, Grey),
                new CappedConeNode(.5f, .2f, .6f, Grey), new HexPrismNode(.4f, .5f, Grey), new TriPrismNode(.4f, .6f, Grey), new LinkNode(.4f, .1f, .3f, Grey),
                new TetrahedronNode(.5f, Grey), new OctahedronNode(.7f, Grey), new DodecahedronNode(.6f, Grey), new IcosahedronNode(.6f, Grey), new EllipsoidNode(new(.9f, .5f, .3f), Grey),
                new RoundedCylinderNode(.5f, .4f, .1f, Grey), new CappedTorusNode(.6f, .15f, 120, Grey), new SquarePyramidNode(.8f, .5f, Grey), new CutSphereNode(.8f, .3f, Grey),
                new HollowSphereNode(.7f, .05f, Grey), new RoundedConeNode(.5f, .2f, .6f, .05f, Grey), new SolidAngleNode(.9f, 30, Grey), new RegularPrismNode(5, .5f, .4f, 10, Grey),
                new RhombusPrismNode(.4f, .3f, .5f, .3f, Grey), new SuperquadricNode(new(.6f, .5f, .4f), 3, Grey), new PlaneNode(Vector3.UnitZ, 1, Grey)], BooleanMode.Union) },
            { "polyhedra", new BooleanNode([ArchimedeanPolyhedra.Create(3, .8f, .02f, Grey), RegularStarPolyhedra.SmallStellatedDodecahedron(.9f, .05f, Grey),
                new RadialStellationNode(2, .5f, .2f, 3, Grey), new SharpStellationNode(1, .5f, .3f, .4f, Grey), new FacetStellationNode(0, 4, .5f, .3f, .4f, Grey)], BooleanMode.SmoothUnion, .1f) },
            { "triangle shell", new TriangleShellNode([new(-1, -1, 0), new(1, -1, 0), new(0, 1, .5f), new(0, 0, 1)], [0, 1, 2, 0, 1, 3], .05f, Grey) },
            { "mandelbulb", new MandelbulbNode(6, 8, 4, Grey, absFold: true, iterationRotation: new(.1f, 0, .2f)) },
            { "menger", new MengerNode(3, 3, Grey) },
            { "kaleidoscopic", new KaleidoscopicIfsNode(6, 2, Vector3.One, Grey, new(.1f, .2f, 0)) },
            { "mandelbox", new MandelboxNode(8, -1.8f, 1, .5f, 1, Vector3.Zero, Grey, rotationRadians: new(.1f, 0, 0)) },
            { "kaliset", new KaliSetNode(6, 1.5f, 1, .5f, 1, Vector3.Zero, Grey) },
            { "sierpinski", new SierpinskiNode(8, 2, Vector3.One * .8f, Grey) },
            { "quaternion julia", new QuaternionJuliaNode(8, 4, new(-.2f, .6f, .2f, .1f), Grey) },
            { "trig bulb", new TrigBulbNode(6, 6, 4, Vector3.Zero, Grey) },
            { "mandelbrot", new MandelbrotExtrusionNode(new(-.5f, 0), 24, 4, .2f, Grey) },
            { "koch", new KochIfsNode(4, 3, new(1, 0, 0), Grey) },
            { "pseudo kleinian", new PseudoKleinianNode(6, 1, new(.9f, .9f, .6f), 1, Vector3.Zero, Grey) },
            { "amazing surface", new AmazingSurfaceNode(6, 1.5f, 1, .5f, 1, Vector3.Zero, Grey, cylindricalFold: false) },
            { "jos kleinian", new JosKleinianNode(6, 1, new(.9f, .9f, .6f), .8f, Vector3.Zero, Grey) },
            { "ifs", new BooleanNode([new SphereIfsNode(4, 2, .5f, Vector3.One * .5f, .4f, Grey), new BoxIfsNode(3, 2, new(.8f), Vector3.One * .4f, .02f, Grey)], BooleanMode.Union) },
            { "hypercomplex", new BooleanNode([new HypercomplexJuliaNode(HypercomplexMode.Hypercomplex, 8, 4, new(.2f, .3f, .1f, .05f), 0, Vector3.One, Vector3.Zero, Vector3.Zero, .5f, Grey),
                new HypercomplexJuliaNode(HypercomplexMode.QuaternionCubic, 8, 4, new(.2f, .3f, .1f, .05f), 0, Vector3.One, new(.1f, 0, 0), new(0, .1f, 0), .5f, Grey),
                new HypercomplexJuliaNode(HypercomplexMode.Quaternion, 8, 4, new(-.2f, .6f, .2f, .1f), 0, Vector3.One, Vector3.Zero, Vector3.Zero, .5f, Grey)], BooleanMode.Union) },
            { "difs", new BooleanNode(Enum.GetValues<DifsShape>().Select((s, i) => (ISdfNode)new TransformNode(new DifsLibraryNode(s, .4f, 1, .1f, 5, new(.5f, 1, 1), new(5, .6f, 1.4f), Grey), Matrix4x4.CreateTranslation(i * .3f - 1, 0, 0))).ToList(), BooleanMode.Union) },
            { "formula", FormulaPresetLibrary.Create(1, 8, 2, new(.2f, .1f, .3f), Vector3.Zero, Vector3.UnitX, Vector3.UnitY) },
            { "formula steps", new FormulaSequenceNode(Enum.GetValues<FormulaStepKind>().Select(k => new FormulaStep(k, 0, 5, new(.5f, .5f, 1), new(.1f), 1.2f, .9f, .1f, .3f)).ToList(), 6) },
            { "folds", new BoxFoldNode(new SphereFoldNode(new PlaneFoldNode(sphere, Vector3.Zero, Vector3.UnitX, 2), .2f, .5f, 2, default, fold, true), new(.7f), 2, default, fold, true) },
            { "plane folds", new MultiPlaneFoldNode(new SdfBoundaryFoldNode(box, new SphereNode(1, Grey), 2), [(Vector3.Zero, Vector3.UnitX), (Vector3.Zero, Vector3.UnitY)], 2, default, fold, true, 4) },
            { "operators", new BooleanNode([new DomainTransformNode(sphere, DomainTransformMode.Bend, Vector3.UnitX, Vector3.Zero, .5f, .1f, 3),
                new DomainTransformNode(box, DomainTransformMode.Kaleidoscope, Vector3.UnitX, Vector3.Zero, .2f, .1f, 5), new DomainTransformNode(box, DomainTransformMode.ClipBox, new(.5f), Vector3.Zero, 0, 0, 1),
                new TwistNode(box, .7f), new RepeatNode(new SphereNode(.2f, Grey), new(.6f, 0, .6f), new(2, 0, -1)), new SymmetryCompoundNode(new TransformNode(box, Matrix4x4.CreateScale(.3f) * Matrix4x4.CreateTranslation(.8f, 0, 0)), 5, 10, true)], BooleanMode.SmoothUnion, .2f) },
            { "fusion", new BooleanNode([new FieldFusionNode(sphere, box, FusionMode.Multiply, 1.2f), new OrbitWarpNode(box, new MandelbulbNode(4, 8, 4, Grey), .1f, 1)], BooleanMode.SmoothDifference, .1f) },
            { "materials", new BooleanNode([new PaletteNode(new MaterialNode(sphere, Vector3.UnitY, .8f, .2f), Vector3.UnitX, Vector3.UnitZ, 3, 4, .5f),
                new ProceduralMaterialNode(box, 1, Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ, 3, 0, .3f, -1, -1, 1, .6f),
                new MaterialRampNode(new TransformNode(sphere, Matrix4x4.CreateTranslation(0, 0, 1)), 2, Vector3.UnitZ, 2, [Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ], [0, 1], [.2f], [0, .5f], [1.3f, 1.6f]),
                new ColorNode(new FieldFusionNode(sphere, box, FusionMode.Add), Vector3.One)], BooleanMode.Union) },
            { "fog and ao", new BooleanNode([new BoxNode(new Vector3(.6f), .05f, Grey), new TorusNode(.8f, .2f, Grey)], BooleanMode.SmoothUnion, .2f) },
            { "volume", new BooleanNode([new VolumeNode(new SphereNode(.9f, Grey), 8, .2f, 3, 3, .2f, false), new VolumeNode(new SphereNode(.4f, Vector3.UnitX), 4, .1f, 2, 2, 0, true)], BooleanMode.Union) },
        };
        return data;
    }

    [Theory]
    [MemberData(nameof(Scenes))]
    public void KernelBuildsAndDrawsTheCpuRenderersPicture(string family, ISdfNode scene)
    {
        // The compiler's reason is the assertion message, so a rejected node names itself in the
        // failure.
        Assert.True(GpuSceneCompiler.TryCompile(scene, out string source, out string reason), reason);
        // Only three families change settings: materials turns on orbit-trap colouring with a
        // three-colour gradient and transmission, primitives renders an opaque background with two
        // reflection bounces, and fog and ao adds a fog colour and an occlusion radius; with
        // copies Small, so every other case keeps it unchanged.
        var settings = family == "materials" ? Small with { ColorMode = ColorMode.OrbitTrap, GradientColors = [Vector3.UnitX, Vector3.UnitY, Vector3.UnitZ], Transmission = .3f }
            : family == "primitives" ? Small with { TransparentBackground = false, ReflectionBounces = 2 }
            : family == "fog and ao" ? Small with { FogColor = Vector3.One, AmbientOcclusionRadius = 1 } : Small;
        // Polyhedra switch to an orthographic projection with a ±1.5 window.
        var camera = family == "polyhedra" ? Camera with { Orthographic = true, FrustumLeft = -1.5f, FrustumRight = 1.5f, FrustumBottom = -1.5f, FrustumTop = 1.5f } : Camera;
        // Both renderers get the same camera and settings and return RGBA bytes, four per pixel,
        // row by row.
        var gpu = PoclKernel.Render(source, camera, settings);
        var cpu = RayMarcher.Render(scene, camera, settings);
        int w = settings.Width, h = settings.Height, maskMismatch = 0, colourMismatch = 0, hits = 0;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Row-major RGBA: with w = 32, pixel (2, 1) starts at (1·32 + 2)·4 = 136 and its
                // alpha is byte 139.
                int i = (y * w + x) * 4;
                // Any nonzero CPU alpha counts as a hit, partial coverage included, while the mask
                // test below splits coverage at alpha 127.
                hits += cpu[i + 3] > 0 ? 1 : 0;
                // A pixel whose coverage differs counts once, as a mask mismatch, and is not
                // checked for colour; otherwise any channel, alpha included, more than 24 of 255
                // apart makes it a colour mismatch.
                if ((cpu[i + 3] > 127) != (gpu[i + 3] > 127)) maskMismatch++;
                else if (Enumerable.Range(0, 4).Any(c => Math.Abs(cpu[i + c] - gpu[i + c]) > 24)) colourMismatch++;
            }
        // Thresholds use integer division: a 32 by 32 image has 1024 pixels, so more than 51 must
        // be hit, at most 20 may differ in coverage and at most 51 in colour.
        Assert.True(hits > w * h / 20, $"{family}: the scene is barely in view ({hits} pixels)");
        Assert.True(maskMismatch <= w * h / 50, $"{family}: {maskMismatch} pixels differ in coverage");
        Assert.True(colourMismatch <= w * h / 20, $"{family}: {colourMismatch} pixels differ in colour");
    }

    /// <summary>
    /// A unit-sphere field that GpuSceneCompiler has no translation for, used to show how the
    /// compiler and the fingerprint treat an unknown node type.
    /// </summary>
    private sealed class ForeignNode : ISdfNode
    {
        public string Name => "Foreign";
        public SdfSample Evaluate(Vector3 point) => SdfSample.Plain(point.Length() - 1);
    }

    [Fact]
    public void OnlyWholeKernelsAreMadeAndTheirReplacementTextsArePresent()
    {
        // A plain sphere must compile, and its source must still contain these exact texts, so a
        // change to them in the compiler's output is caught here rather than silently defeating
        // the settings replacements.
        Assert.True(GpuSceneCompiler.TryCompile(new SphereNode(1, Grey), out string source, out _));
        Assert.Contains("ambient_occlusion(p,n,hitEps)", source);
        Assert.Contains("float ambient_occlusion_radius(float3 p, float3 n, float hitEps, float radius)", source);
        Assert.Contains("mix((float3)(0.015f,0.02f,0.03f),(float3)(0.08f,0.11f,0.18f),0.5f+0.5f*ray.z)", source);
        // One unknown node nested inside a twist inside a union fails the whole compile: the
        // source comes back empty rather than partial, and the reason names the foreign node.
        Assert.False(GpuSceneCompiler.TryCompile(new BooleanNode([new SphereNode(1, Grey), new TwistNode(new ForeignNode(), 1)], BooleanMode.Union), out source, out string reason));
        Assert.Equal(string.Empty, source);
        Assert.Contains("Foreign", reason);
    }

    [Fact]
    public void FingerprintChangesExactlyWhenTheSceneChanges()
    {
        // Builds a smooth union of a twisted sphere and a box, or of the twisted sphere and an
        // extra node, so each argument changes exactly one parameter or child.
        static ISdfNode Scene(float radius, float twist, ISdfNode? extra = null) =>
            new BooleanNode([new TwistNode(new SphereNode(radius, Grey), twist), extra ?? new BoxNode(Vector3.One, 0, Grey)], BooleanMode.SmoothUnion, .3f);
        // Scenes built separately with equal values must give equal fingerprints, so the
        // fingerprint follows content rather than object identity; a 1% radius change, a twist
        // change or a different second child each have to change it.
        string reference = GpuSceneCompiler.Fingerprint(Scene(1, .5f));
        Assert.Equal(reference, GpuSceneCompiler.Fingerprint(Scene(1, .5f)));
        Assert.NotEqual(reference, GpuSceneCompiler.Fingerprint(Scene(1.01f, .5f)));
        Assert.NotEqual(reference, GpuSceneCompiler.Fingerprint(Scene(1, .6f)));
        Assert.NotEqual(reference, GpuSceneCompiler.Fingerprint(Scene(1, .5f, new SphereNode(1, Grey))));
        // Fingerprint also works on scenes that cannot compile: the foreign twist fingerprints
        // stably and still reflects its twist amount.
        Assert.Equal(GpuSceneCompiler.Fingerprint(new TwistNode(new ForeignNode(), 1)), GpuSceneCompiler.Fingerprint(new TwistNode(new ForeignNode(), 1)));
        Assert.NotEqual(GpuSceneCompiler.Fingerprint(new TwistNode(new ForeignNode(), 1)), GpuSceneCompiler.Fingerprint(new TwistNode(new ForeignNode(), 2)));
    }
}
