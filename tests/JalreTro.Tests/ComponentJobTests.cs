/*
 * Exercises the Grasshopper components end to end. Each test adds components to a Definition,
 * passing input values positionally and wiring components either by passing one as another's input
 * or through AddSource. It then calls Solve once the wiring is complete and reads the solved
 * results through the statically imported helpers Distance, Field, Output and Errors. The checks
 * cover the sign of primitive and polyhedron fields, sphere tracing into fractals, formula
 * sequences restored from JSON, boolean and fold operators, hull reports given as runtime remarks
 * or warnings, material channels and meshing.
 */
using System.Drawing;
using System.Numerics;
using Grasshopper.Kernel;
using JalreTro.Core;
using JalreTro.Grasshopper;
using Rhino.Geometry;
using Xunit;
using static JalreTro.Tests.Definition;
using Plane = Rhino.Geometry.Plane;

namespace JalreTro.Tests;

public class ComponentJobTests
{
    /// <summary>
    /// Each row names a component built with its default inputs, then a point inside its shape (ix,
    /// iy, iz) and a point on its surface (sx, sy, sz).
    /// </summary>
    [Theory]
    [InlineData(typeof(BoxComponent), 0, 0, 0, 1, 0, 0)]
    [InlineData(typeof(TorusComponent), 1, 0, 0, 1.25, 0, 0)]
    [InlineData(typeof(CapsuleComponent), 0, 0, 1, .3, 0, 1)]
    [InlineData(typeof(CylinderComponent), 0, 0, 0, 0, 0, 1)]
    [InlineData(typeof(PlanePrimitiveComponent), 0, 0, -1, 5, 3, 0)]
    [InlineData(typeof(EllipsoidComponent), .5, 0, 0, 0, 1, 0)]
    [InlineData(typeof(RoundedCylinderComponent), 0, 0, 0, 1, 0, 0)]
    [InlineData(typeof(CappedTorusComponent), 0, 1, 0, 0, 1.2, 0)]
    [InlineData(typeof(SquarePyramidComponent), 0, 0, 0, 0, 0, 1)]
    [InlineData(typeof(CutSphereComponent), 0, 0, 0, 0, 0, .4)]
    [InlineData(typeof(HollowSphereComponent), 1, 0, 0, 1.08, 0, 0)]
    [InlineData(typeof(RoundedConeComponent), 0, 0, 0, 1, 0, -.9)]
    [InlineData(typeof(SolidAngleComponent), 0, 0, .5, 0, 0, 1)]
    [InlineData(typeof(SuperquadricComponent), 0, 0, 0, 1, 0, 0)]
    [InlineData(typeof(CappedConeComponent), 0, 0, 0, 1, 0, -1)]
    [InlineData(typeof(LinkComponent), .8, 0, 0, .95, 0, 0)]
    [InlineData(typeof(HexPrismComponent), 0, 0, 0, 0, 1, 0)]
    [InlineData(typeof(TriPrismComponent), 0, 0, 0, 0, 1, 0)]
    [InlineData(typeof(RegularPrismComponent), 0, 0, 0, .75, .4330127, 0)]
    [InlineData(typeof(RhombusPrismComponent), 0, 0, 0, 1, 0, 0)]
    public void PrimitivesAreNegativeInsideZeroOnTheirSurfaceAndPositiveOutside(Type type, float ix, float iy, float iz, float sx, float sy, float sz)
    {
        var definition = new Definition();
        // No input values are passed, so the row's points describe the component's default shape.
        var component = definition.Add(type);
        definition.Solve();
        Assert.True(Distance(component, ix, iy, iz) < 0);
        // Precision 3 means the surface distance must round to zero at three decimals; (10, 10,
        // 10) is expected to be outside every default shape in the list.
        Assert.Equal(0, Distance(component, sx, sy, sz), 3);
        Assert.True(Distance(component, 10, 10, 10) > 0);
    }

    /// <summary>
    /// Finds every exported, non-abstract GH_Component in the plug-in assembly whose SubCategory is
    /// "02 Polyhedra", so a new component in that subcategory joins the theory without editing a
    /// list. Each type is instantiated here only to read SubCategory, which requires a public
    /// parameterless constructor.
    /// </summary>
    public static TheoryData<Type> Polyhedra() => [.. typeof(FractalSdfAssemblyInfo).Assembly.GetExportedTypes()
        .Where(t => !t.IsAbstract && t.IsSubclassOf(typeof(GH_Component)) && ((GH_Component)Activator.CreateInstance(t)!).SubCategory == "02 Polyhedra")];

    [Theory]
    [MemberData(nameof(Polyhedra))]
    public void PolyhedraAreClosedSolidsAroundTheOrigin(Type type)
    {
        var definition = new Definition();
        var component = definition.Add(type);
        // The symmetry compound works on another field, so a default box is wired into its first
        // input; the other polyhedra are solved with no wiring.
        if (component is SymmetryCompoundComponent) component.Params.Input[0].AddSource(definition.Add<BoxComponent>().Params.Output[0]);
        definition.Solve();
        // The type name is the failure message, so a failing row names its component.
        Assert.True(Distance(component, 0, 0, 0) < 0, type.Name);
        Assert.True(Distance(component, 4, -3, 5) > 0, type.Name);
    }

    [Fact]
    public void PolyhedronCataloguesBuildBothHandsOfTheSnubsAndReportBadInput()
    {
        var definition = new Definition();
        // The same catalogue index is built with 0 and 1 as its second input, giving the two hands
        // that are compared below.
        var left = definition.Add<ArchimedeanPolyhedraComponent>(11, 0);
        var right = definition.Add<ArchimedeanPolyhedraComponent>(11, 1);
        var catalan = definition.Add<CatalanPolyhedraComponent>(12, 1);
        // A third input of 0.0 must make the build fail with an error that mentions a closed
        // convex hull.
        var flat = definition.Add<ArchimedeanPolyhedraComponent>(2, 0, 0.0);
        var truncatedCube = definition.Add<ArchimedeanPolyhedraComponent>(2);
        var truncatedDodecahedron = definition.Add<ArchimedeanPolyhedraComponent>(6);
        definition.Solve();
        // Fifty fixed points from sin and cos of the index, scaled by .95 so that each coordinate
        // stays within ±.95.
        var points = Enumerable.Range(0, 50).Select(i => new Vector3(MathF.Sin(i), MathF.Cos(i * 1.7f), MathF.Sin(i * .3f)) * .95f).ToArray();
        // The two hands must differ somewhere by more than 1e-3, so they are not the same solid.
        Assert.Contains(points, p => MathF.Abs(Field(left).Evaluate(p).Distance - Field(right).Evaluate(p).Distance) > 1e-3f);
        // Negating x maps one hand onto the other: left at (x, y, z) equals right at (-x, y, z) to
        // three decimals.
        Assert.All(points, p => Assert.Equal(Field(left).Evaluate(p).Distance, Field(right).Evaluate(p with { X = -p.X }).Distance, 3));
        Assert.True(Distance(catalan, 0, 0, 0) < 0);
        Assert.Contains("closed convex hull", Errors(flat));
        // 8 triangles and 6 octagons; regular decagons put the triangles 1.1698 times as far out as the decagons.
        Assert.Equal(14, Assert.IsType<PlaneHullNode>(Output(truncatedCube)).Planes.Count);
        // Offsets are negated so that each value is a positive distance from the origin to a face
        // plane. The cube test in CoreTests gives a face at x = 1 the offset -1. The max/min ratio
        // then compares the farthest faces with the nearest ones.
        var offsets = Assert.IsType<PlaneHullNode>(Output(truncatedDodecahedron)).Planes.Select(plane => -plane.Offset).ToArray();
        Assert.Equal(1.1698f, offsets.Max() / offsets.Min(), 3);
    }

    [Fact]
    public void ConstructionBuildsHullsFromPlanesAndPointsAndSpikesOnlyHulls()
    {
        var definition = new Definition();
        // Six planes at distance 1 along ±x, ±y and ±z. Each plane's two axis vectors are ordered
        // so that their cross product points away from the origin. For example, YAxis × ZAxis =
        // XAxis for the plane at x = 1, and ZAxis × YAxis = -XAxis for the plane at x = -1.
        object[] planes = [new Plane(new Point3d(1, 0, 0), Vector3d.YAxis, Vector3d.ZAxis), new Plane(new Point3d(-1, 0, 0), Vector3d.ZAxis, Vector3d.YAxis),
            new Plane(new Point3d(0, 1, 0), Vector3d.ZAxis, Vector3d.XAxis), new Plane(new Point3d(0, -1, 0), Vector3d.XAxis, Vector3d.ZAxis),
            new Plane(new Point3d(0, 0, 1), Vector3d.XAxis, Vector3d.YAxis), new Plane(new Point3d(0, 0, -1), Vector3d.YAxis, Vector3d.XAxis)];
        // The eight corners (±1, ±1, ±1) span the same cube as the six planes.
        object[] corners = [.. from x in new[] { -1, 1 } from y in new[] { -1, 1 } from z in new[] { -1, 1 } select (object)new Point3d(x, y, z)];
        // The cast to object keeps the array as one value for the first input; an uncast object[]
        // would bind as the whole argument list of a params object[] parameter.
        var fromPlanes = definition.Add<PlaneHullComponent>((object)planes);
        var fromPoints = definition.Add<PointHullComponent>((object)corners);
        var spikes = definition.Add<HullStellationComponent>(fromPoints);
        // A torus is not a plane hull, so stellating it must produce an error.
        var notAHull = definition.Add<HullStellationComponent>(definition.Add<TorusComponent>());
        definition.Solve();
        foreach (var hull in new GH_Component[] { fromPlanes, fromPoints })
        {
            // Both hulls are the cube with half-size 1: the centre is exactly 1 inside and (2, 0,
            // 0) is exactly 1 outside, to four decimals.
            Assert.Equal(-1, Distance(hull, 0, 0, 0), 4);
            Assert.Equal(1, Distance(hull, 2, 0, 0), 4);
        }
        // The spikes reach past the cube's face: (1.3, 0, 0) is inside the stellated shape but
        // outside the plain point hull.
        Assert.True(Distance(spikes, 1.3f, 0, 0) < 0 && Distance(fromPoints, 1.3f, 0, 0) > 0);
        Assert.Contains("PlaneHull-compatible", Errors(notAHull));
    }

    public static TheoryData<Type> Fractals() => [typeof(MandelbulbComponent), typeof(Mandelbrot2DComponent), typeof(MengerComponent), typeof(KaleidoscopicIfsComponent),
        typeof(MandelboxComponent), typeof(AmazingBoxComponent), typeof(KaliSetComponent), typeof(SierpinskiIfsComponent), typeof(QuaternionJuliaComponent),
        typeof(TrigBulbComponent), typeof(PseudoKleinianComponent), typeof(KochIfsComponent), typeof(AmazingSurfaceComponent), typeof(JosKleinianComponent),
        typeof(SphereIfsComponent), typeof(BoxIfsComponent), typeof(HypercomplexJuliaComponent), typeof(DifsLibraryComponent)];

    [Theory]
    [MemberData(nameof(Fractals))]
    public void FractalsGiveFiniteDistanceEstimatesWithASurfaceInView(Type type)
    {
        var definition = new Definition();
        var component = definition.Add(type);
        definition.Solve();
        var field = Field(component);
        // Sphere tracing from outside toward the origin reaches the surface, with finite estimates all the way.
        Assert.Contains(new[] { new Vector3(6, 0, .3f), new Vector3(0, .2f, 6), new Vector3(4, 3.5f, 2.5f) }, origin =>
        {
            // Each ray starts at an origin point and aims at the world origin.
            var direction = -Vector3.Normalize(origin);
            // t is the distance travelled along the ray, and d is the current distance estimate,
            // which is also the next step length.
            float t = 0, d = field.Evaluate(origin).Distance;
            // The march stops after 500 steps, once the estimate falls to 2e-3, or once it has
            // gone one unit past the world origin without a hit.
            for (int i = 0; i < 500 && d > 2e-3f && t < origin.Length() + 1; i++)
            {
                // A non-finite estimate fails the whole test, even though Assert.Contains needs
                // only one start point to succeed.
                Assert.True(float.IsFinite(d), type.Name);
                t += d;
                d = field.Evaluate(origin + direction * t).Distance;
            }
            // A hit counts only if the start point was outside, so a ray that begins inside the
            // fractal cannot pass by starting at d ≤ 0.
            return field.Evaluate(origin).Distance > 0 && d <= 2e-3f;
        });
    }

    [Fact]
    public void SphereIfsDistanceFollowsTheInversionInsideTheFoldRadius()
    {
        var definition = new Definition();
        var ifs = definition.Add<SphereIfsComponent>(1);
        definition.Solve();
        const float h = 1e-3f;
        // Central differences with step h at (.2, .1, .1) estimate the field's gradient.
        var gradient = new Vector3(Distance(ifs, .2f + h, .1f, .1f) - Distance(ifs, .2f - h, .1f, .1f), Distance(ifs, .2f, .1f + h, .1f) - Distance(ifs, .2f, .1f - h, .1f),
            Distance(ifs, .2f, .1f, .1f + h) - Distance(ifs, .2f, .1f, .1f - h)) / (2 * h);
        // An exact distance has a gradient of length 1. Values up to 1.05 are accepted, and larger
        // values would let sphere tracing step past the surface; anything down to .1 is allowed as
        // a conservative estimate.
        Assert.InRange(gradient.Length(), .1f, 1.05f);
    }

    [Fact]
    public void LegacyDefaultsOfKochQuaternionJuliaAndPseudoKleinianMigrateToTheCurrentOnes()
    {
        var definition = new Definition();
        var koch = definition.Add<KochIfsComponent>();
        // The legacy rows spell out older input values and must give exactly the current default
        // field. kochChanged differs only in the vector's last component (.3 becomes .4), and it
        // must change the field, which shows the vector input is not ignored.
        var kochLegacy = definition.Add<KochIfsComponent>(6, 2.0, new Vector3d(1, .6, .3));
        var kochChanged = definition.Add<KochIfsComponent>(6, 2.0, new Vector3d(1, .6, .4));
        var julia = definition.Add<QuaternionJuliaComponent>();
        var juliaLegacy = definition.Add<QuaternionJuliaComponent>(null, null, new Point3d(.2, .3, .1), .1);
        var kleinian = definition.Add<PseudoKleinianComponent>();
        var kleinianLegacy = definition.Add<PseudoKleinianComponent>(8, 1.0, new Vector3d(1, 1, 1), 1.0, new Vector3d(.1, .2, .3));
        definition.Solve();
        var points = new[] { new Vector3(.3f, .2f, .1f), new Vector3(-.7f, .4f, .9f), new Vector3(1.1f, -.2f, .5f) };
        foreach (var (current, legacy) in new (GH_Component, GH_Component)[] { (koch, kochLegacy), (julia, juliaLegacy), (kleinian, kleinianLegacy) })
            Assert.All(points, p => Assert.Equal(Field(current).Evaluate(p).Distance, Field(legacy).Evaluate(p).Distance));
        Assert.Contains(points, p => Field(koch).Evaluate(p).Distance != Field(kochChanged).Evaluate(p).Distance);
    }

    [Fact]
    public void FormulaStepsMakeASequenceWhoseJsonRestoresTheSameFieldAndPresetsCarryTheirSteps()
    {
        var definition = new Definition();
        // The first input is the FormulaStepKind index: 2, 3, 5 and 6 are BoxFold, SphereFold,
        // ScaleOffset and AddConstant in the enum order that CoreTests pins.
        var boxFold = definition.Add<FormulaStepComponent>(2, null, null, new Vector3d(1, 1, 1));
        var sphereFold = definition.Add<FormulaStepComponent>(3, null, null, null, null, .5, 1.0);
        var scale = definition.Add<FormulaStepComponent>(5, null, null, null, null, 2.0, 1.0, 0.0, 1.0);
        var addC = definition.Add<FormulaStepComponent>(6);
        var sequence = definition.Add<FormulaSequenceComponent>(new[] { boxFold, sphereFold, scale, addC }, 10);
        var restored = definition.Add<FormulaSequenceComponent>();
        // Input 9 takes the JSON (the broken sequence below passes its JSON string in that tenth
        // position), so this sequence is rebuilt from the first one's second output.
        restored.Params.Input[9].AddSource(sequence.Params.Output[1]);
        // An unknown step kind must be reported by name.
        var broken = definition.Add<FormulaSequenceComponent>(null, null, null, null, null, null, null, null, null, "{\"steps\": [{\"kind\": \"Teleport\"}]}");
        var presets = Enumerable.Range(0, 5).Select(i => definition.Add<FormulaPresetComponent>(i)).ToArray();
        definition.Solve();
        var field = Assert.IsType<FormulaSequenceNode>(Output(sequence));
        Assert.Equal([FormulaStepKind.BoxFold, FormulaStepKind.SphereFold, FormulaStepKind.ScaleOffset, FormulaStepKind.AddConstant], field.Steps.Select(s => s.Kind));
        // With its range inputs left at their defaults, a step's second output is its kind
        // followed by the range [0..63].
        Assert.Equal("BoxFold [0..63]", Output(boxFold, 1));
        foreach (var p in new[] { new Vector3(.4f, .1f, -.3f), new Vector3(1.5f, -1, .2f) })
            Assert.Equal(field.Evaluate(p), Field(restored).Evaluate(p));
        Assert.Contains("Teleport", Errors(broken));
        for (int i = 0; i < presets.Length; i++)
        {
            // For each preset, output 3 must be its library name, output 1 must not be empty, and
            // output 2 must equal the JSON serialization of the field on output 0.
            Assert.Equal(FormulaPresetLibrary.Names[i], Output(presets[i], 3));
            Assert.NotEmpty(presets[i].Params.Output[1].VolatileData.AllData(true));
            Assert.Equal(Output(presets[i], 2), FormulaGraphCodec.Serialize(Assert.IsType<FormulaSequenceNode>(Output(presets[i]))));
        }
    }

    [Fact]
    public void OperatorsCombineFieldsAndDomainTransformFollowsItsNumberedModes()
    {
        var definition = new Definition();
        var box = definition.Add<BoxComponent>();
        // The rod reaches past the default box, whose surface crosses the x axis at 1 according to
        // the primitive theory row. So (1.5, 0, 0) lies only in the rod, and (.5, 0, 0) lies in
        // both shapes.
        var rod = definition.Add<EllipsoidComponent>(new Vector3d(2, .5, .5));
        GH_Component[] both = [box, rod];
        var union = definition.Add<UnionComponent>((object)both);
        var intersection = definition.Add<IntersectionComponent>((object)both);
        var difference = definition.Add<DifferenceComponent>(box, rod);
        var smoothUnion = definition.Add<SmoothUnionComponent>(both, .3);
        var smoothIntersection = definition.Add<SmoothIntersectionComponent>(both, .3);
        var smoothDifference = definition.Add<SmoothDifferenceComponent>(box, rod, .3);
        var combines = Enumerable.Range(0, 6).Select(mode => definition.Add<CombineComponent>(both, mode, .3)).ToArray();
        var lonely = definition.Add<UnionComponent>(box);
        var transforms = Enumerable.Range(0, 7).Select(mode => definition.Add<DomainTransformComponent>(box, mode, null, null, .25)).ToArray();
        definition.Solve();
        Assert.True(Distance(union, 1.5f, 0, 0) < 0 && Distance(intersection, 1.5f, 0, 0) > 0 && Distance(intersection, .5f, 0, 0) < 0);
        // Subtracting the rod empties (.5, 0, 0), while (0, .8, 0) stays inside the box and
        // outside the rod.
        Assert.True(Distance(difference, .5f, 0, 0) > 0 && Distance(difference, 0, .8f, 0) < 0);
        // The smooth variants round off the joins. Smooth union reads lower than the sharp union
        // near the crease, and smooth intersection and smooth difference read higher than their
        // sharp forms.
        Assert.True(Distance(smoothUnion, 1, .6f, 0) < Distance(union, 1, .6f, 0));
        Assert.True(Distance(smoothIntersection, .9f, .45f, 0) > Distance(intersection, .9f, .45f, 0));
        Assert.True(Distance(smoothDifference, 0, .8f, 0) > Distance(difference, 0, .8f, 0));
        GH_Component[] explicitModes = [union, intersection, difference, smoothUnion, smoothIntersection, smoothDifference];
        // The combine mode index follows the BooleanMode order, so modes 0 to 5 must each
        // reproduce the matching dedicated component to five decimals.
        for (int mode = 0; mode < 6; mode++)
            Assert.Equal(Distance(explicitModes[mode], .9f, .45f, .1f), Distance(combines[mode], .9f, .45f, .1f), 5);
        // A union needs at least two fields, so a single input must produce an error.
        Assert.Contains("two SDF fields", Errors(lonely));
        string[] described = ["AbsSymmetry", "DotSymmetry", "Bend", "Mirror", "ClipBox", "Offset", "Kaleidoscope"];
        // The transform mode index must map to the DomainTransformMode names in order.
        for (int mode = 0; mode < 7; mode++) Assert.Equal(described[mode], Assert.IsType<DomainTransformNode>(Output(transforms[mode])).Mode.ToString());
        // Mode 5 is Offset. With .25 as its fifth input, the result is the box distance minus .25,
        // so the box grows by .25.
        Assert.Equal(Distance(box, .5f, 0, 0) - .25f, Distance(transforms[5], .5f, 0, 0), 5);
    }

    /// <summary>
    /// Builds a closed cube with corners at ±size. The bits of vertex index i pick the signs: bit 2
    /// for x, bit 1 for y and bit 0 for z. For example, vertex 5 (binary 101) is (size, -size,
    /// size).
    /// </summary>
    static Mesh Cube(double size = 1)
    {
        var mesh = new Mesh();
        for (int i = 0; i < 8; i++) mesh.Vertices.Add((i & 4) == 0 ? -size : size, (i & 2) == 0 ? -size : size, (i & 1) == 0 ? -size : size);
        // Each quad is split along its a–c diagonal. Every face is wound so that (b - a) × (c - a)
        // points outward; for the x = -size face, (0, 0, 2s) × (0, 2s, 2s) = (-4s², 0, 0).
        foreach (var (a, b, c, d) in new[] { (0, 1, 3, 2), (4, 6, 7, 5), (0, 4, 5, 1), (2, 3, 7, 6), (0, 2, 6, 4), (1, 5, 7, 3) })
        {
            mesh.Faces.AddFace(a, b, c);
            mesh.Faces.AddFace(a, c, d);
        }
        return mesh;
    }

    [Fact]
    public void FoldsMirrorTheFieldAndApplyTheLayerTransform()
    {
        var definition = new Definition();
        // A small blob centred near (.5, 0, 0), placed off the origin so that each fold's mirror
        // image lands where the blob itself is not.
        var blob = definition.Add<CapsuleComponent>(new Point3d(.5, 0, 0), new Point3d(.5, 0, .01), .3);
        var boxFold = definition.Add<BoxFoldComponent>(blob);
        // With 2.0 in the ninth position, (.25, 0, 0) reaches the blob and (.5, 0, 0) no longer
        // does.
        var doubled = definition.Add<BoxFoldComponent>(blob, null, null, null, null, null, null, null, 2.0);
        var sphereFold = definition.Add<SphereFoldComponent>(blob);
        // A plane whose axes are Y and Z has its normal along x, so the blob is mirrored to (-.5,
        // 0, 0).
        var planeFold = definition.Add<PlaneFoldComponent>(blob, null, new object[] { new Plane(Point3d.Origin, Vector3d.YAxis, Vector3d.ZAxis) });
        var boundary = definition.Add<SdfBoundaryFoldComponent>(blob, definition.Add<BoxComponent>());
        // With false as the fourth input, the image at (1.5, 0, 0) survives even though it lies
        // outside the bounding box.
        var unbounded = definition.Add<SdfBoundaryFoldComponent>(blob, definition.Add<BoxComponent>(), null, false);
        var geometry = definition.Add<GeometryFoldComponent>(blob, null, Cube());
        definition.Solve();
        Assert.True(Distance(boxFold, 1.5f, 0, 0) < 0 && Distance(boxFold, .5f, 0, 0) < 0);
        Assert.True(Distance(doubled, .25f, 0, 0) < 0 && Distance(doubled, .5f, 0, 0) > 0);
        Assert.True(Distance(sphereFold, .125f, 0, 0) < 0);
        Assert.True(Distance(planeFold, -.5f, 0, 0) < 0);
        Assert.True(Distance(boundary, 1.5f, 0, 0) > 0 && Distance(unbounded, 1.5f, 0, 0) < 0);
        Assert.True(Distance(geometry, 1.5f, 0, 0) < 0);
        // The twelve-triangle cube reduces to six planes, one for each face.
        Assert.Equal(["GPU Exact Hull: 6 planes · auto-inward"], geometry.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
    }

    [Fact]
    public void FoldInputsAreReadByIndexAndGeometryFoldReportsItsHull()
    {
        var definition = new Definition();
        var field = definition.Add<BoxComponent>();
        // The nulls pad each argument list so that the flag and counts land on the right input
        // index. Contain is at index 12 for BoxFold and at index 13 for SphereFold.
        var box = definition.Add<BoxFoldComponent>(field, null, null, null, null, null, null, null, null, null, null, null, true);
        var sphere = definition.Add<SphereFoldComponent>(field, null, null, null, null, null, null, null, null, null, null, null, null, true);
        var plane = definition.Add<PlaneFoldComponent>(field, null, new object[] { Plane.WorldXY }, null, null, null, null, null, null, null, null, null, true, 5);
        // Here true, 3 and 4 sit at indices 13, 14 and 15. The 4 caps the hull at four of the
        // cube's six planes, which the warning below reports as 4/6.
        var cube = definition.Add<GeometryFoldComponent>(field, null, Cube(), null, null, null, null, null, null, null, null, null, null, true, 3, 4);
        // True at index 3 turns the hull's orientation to exterior.
        var exterior = definition.Add<GeometryFoldComponent>(field, null, new Surface(Cube()), true);
        var open = definition.Add<GeometryFoldComponent>(field, null, new Brep(Cube().DuplicateMesh(), new Mesh()));
        var sheet = new Mesh();
        foreach (var (x, y) in new[] { (-1, -1), (1, -1), (1, 1), (-1, 1) }) sheet.Vertices.Add(x, y, 0);
        sheet.Faces.AddFace(0, 1, 2);
        // A single triangle gives one plane, and that plane is kept open in its original
        // orientation.
        var openSheet = definition.Add<GeometryFoldComponent>(field, null, sheet);
        var empty = definition.Add<GeometryFoldComponent>(field, null, new Mesh());
        definition.Solve();
        Assert.True(Assert.IsType<BoxFoldNode>(Output(box)).Contain && Assert.IsType<SphereFoldNode>(Output(sphere)).Contain);
        var planeNode = Assert.IsType<MultiPlaneFoldNode>(Output(plane));
        Assert.True(planeNode.Contain && planeNode.ResolvePasses == 5);
        var cubeNode = Assert.IsType<MultiPlaneFoldNode>(Output(cube));
        Assert.True(cubeNode.Contain && cubeNode.ResolvePasses == 3 && cubeNode.Planes.Count == 4);
        Assert.Equal(["GPU Reduced Hull: 4/6 planes · auto-inward"], cube.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
        Assert.Equal(["GPU Exact Hull: 6 planes · exterior"], exterior.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        Assert.Equal(["GPU Exact Hull: 6 planes · auto-inward"], open.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        Assert.Equal(["GPU Exact Hull: 1 planes · open/original"], openSheet.RuntimeMessages(GH_RuntimeMessageLevel.Remark));
        Assert.Contains("renderable faces", Errors(empty));
        // A second solve with unchanged inputs reports the reduced hull as cached.
        definition.Solve();
        Assert.Equal(["GPU Reduced Hull: 4/6 planes · auto-inward · cached"], cube.RuntimeMessages(GH_RuntimeMessageLevel.Warning));
    }

    [Fact]
    public void RhinoGeometryFoldsAcrossTheNearestFaceOfTheGeometry()
    {
        // The TransformNode moves a sphere of radius .3 to (0, 0, -.5), just below the z = 0
        // sheet.
        var child = new TransformNode(new SphereNode(.3f, Vector3.One), Matrix4x4.CreateTranslation(0, 0, -.5f));
        var sheet = new Mesh();
        foreach (var (x, y) in new[] { (-2, -2), (2, -2), (2, 2), (-2, 2) }) sheet.Vertices.Add(x, y, 0);
        sheet.Faces.AddFace(0, 1, 2);
        sheet.Faces.AddFace(0, 2, 3);
        var folded = new RhinoGeometryFoldNode(child, sheet, 1, false, Vector3.Zero, default);
        var reversed = new RhinoGeometryFoldNode(child, new Surface(sheet), 1, true, Vector3.Zero, default);
        // Folding across the sheet mirrors the sphere to (0, 0, .5), so both centres read -.3.
        Assert.Equal(-.3f, folded.Evaluate(new Vector3(0, 0, .5f)).Distance, 4);
        Assert.Equal(-.3f, folded.Evaluate(new Vector3(0, 0, -.5f)).Distance, 4);
        // Without folding on that side, (0, 0, .5) is 1 from the sphere's centre, and 1 - .3 = .7.
        Assert.Equal(.7f, reversed.Evaluate(new Vector3(0, 0, .5f)).Distance, 4);
        // This node cannot be compiled for the GPU, and the reason must name it.
        Assert.False(GpuSceneCompiler.TryCompile(folded, out _, out string reason));
        Assert.Contains("RhinoGeometryFoldNode", reason);
    }

    [Fact]
    public void MaterialsSetColourMaterialChannelsAndDensity()
    {
        var definition = new Definition();
        var box = definition.Add<BoxComponent>();
        var red = definition.Add<ColorSdfComponent>(box, Color.Red);
        var metal = definition.Add<MaterialSdfComponent>(box, Color.Gold, .8, .2, .1, 1.6);
        var procedural = definition.Add<ProceduralMaterialSdfComponent>(box, 0, Color.Black, Color.White, new Vector3d(0, 0, 1), 1.0, null, null, null, null, 1.0);
        var ramp = definition.Add<MaterialRampSdfComponent>(box, 0, new Vector3d(0, 0, 1), 1.0, new object[] { Color.Red, Color.Blue }, new object[] { 0.0, 1.0 });
        var palette = definition.Add<PaletteSdfComponent>(box, null, null, null, Color.Black, Color.White);
        var cloud = definition.Add<VolumeSdfComponent>(box);
        var lighting = definition.Add<RayMarchShadingComponent>(null, null, 3.0);
        definition.Solve();
        // Color.Red becomes the albedo (1, 0, 0).
        Assert.Equal(Vector3.UnitX, Field(red).Evaluate(Vector3.Zero).Albedo);
        var sample = Field(metal).Evaluate(Vector3.Zero);
        // The values .8, .2, .1 and 1.6 map in order to Metallic, Roughness, Transmission and Ior.
        Assert.Equal((.8f, .2f, .1f, 1.6f), (sample.Metallic, sample.Roughness, sample.Transmission, sample.Ior));
        var low = Field(procedural).Evaluate(new Vector3(0, 0, -1));
        var high = Field(procedural).Evaluate(new Vector3(0, 0, 1));
        // The procedural material runs along z from black with metallic 0 at z = -1 to white with
        // metallic 1 at z = 1.
        Assert.Equal((Vector3.Zero, 0f), (low.Albedo, low.Metallic));
        Assert.Equal((Vector3.One, 1f), (high.Albedo, high.Metallic));
        Assert.Equal((Vector3.UnitX, 0f), (Field(ramp).Evaluate(new Vector3(0, 0, -1)).Albedo, Field(ramp).Evaluate(new Vector3(0, 0, -1)).Metallic));
        Assert.Equal((Vector3.UnitZ, 1f), (Field(ramp).Evaluate(new Vector3(0, 0, 1)).Albedo, Field(ramp).Evaluate(new Vector3(0, 0, 1)).Metallic));
        var grey = Field(palette).Evaluate(new Vector3(.2f, .3f, .1f)).Albedo;
        // With black and white as the palette ends, the colour is grey: red equals blue, and both
        // lie within [0, 1].
        Assert.True(grey.X == grey.Z && grey.X is >= 0 and <= 1);
        var density = Enumerable.Range(0, 8).Select(i => Field(cloud).Evaluate(new Vector3(i * .1f, .2f, -.1f))).ToArray();
        // The volume gives some positive density but no surface weight at any of the sampled
        // points.
        Assert.True(density.Any(s => s.Density > 0) && density.All(s => s.SurfaceWeight == 0));
        Assert.Equal(3f, Assert.IsType<RayMarchShading>(Output(lighting)).LightIntensity);
    }

    [Fact]
    public void MeshSdfPutsAMeshOnTheSurfaceAndRejectsAnInvalidBox()
    {
        var definition = new Definition();
        var box = definition.Add<BoxComponent>(new Vector3d(1, .8, .6));
        // Meshes the box with 24 as its third input.
        var mesher = definition.Add<MeshSdfComponent>(box, null, 24);
        // A box with a zero-height z interval encloses no volume, so the mesher must report that
        // it needs a finite box.
        var flat = definition.Add<MeshSdfComponent>(box, new Box(Plane.WorldXY, new Interval(-2, 2), new Interval(-2, 2), new Interval(0, 0)));
        definition.Solve();
        var mesh = Assert.IsType<Mesh>(Output(mesher));
        Assert.True(mesh.Faces.Count > 500);
        Assert.All(Enumerable.Range(0, mesh.Vertices.Count), i =>
        {
            var v = mesh.Vertices.Point3dAt(i);
            // Every vertex must lie within .03 of the box's surface.
            Assert.InRange(Distance(box, (float)v.X, (float)v.Y, (float)v.Z), -.03f, .03f);
        });
        Assert.Contains("finite box", Errors(flat));
    }
}
