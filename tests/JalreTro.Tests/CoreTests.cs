/*
 * Tests the core SDF nodes directly, without Grasshopper. Each test builds node trees by hand,
 * evaluates them at chosen points and compares the distances and material channels with values
 * worked out from the geometry. It also covers meshing, the polyhedron builders and their argument
 * checks, and the order of the public enums that components select by index.
 */
using System.Numerics;
using JalreTro.Core;
using Xunit;

namespace JalreTro.Tests;

public class CoreTests
{
    /// <summary>
    /// A neutral albedo for nodes whose colour the test does not check.
    /// </summary>
    static readonly Vector3 Grey = new(.5f);

    [Fact]
    public void PrimitivesAreNegativeInsideZeroOnTheSurfaceAndPositiveOutside()
    {
        var sphere = new SphereNode(1, Grey);
        Assert.Equal(-1, sphere.Evaluate(Vector3.Zero).Distance, 4);
        Assert.Equal(0, sphere.Evaluate(Vector3.UnitX).Distance, 4);
        Assert.Equal(1, sphere.Evaluate(new Vector3(0, 2, 0)).Distance, 4);
        // The half-sizes are (1, 2, 3). The centre is 1 from the nearest face, at x = 1, and (0,
        // 2.5, 0) is .5 beyond the y face.
        var box = new BoxNode(new Vector3(1, 2, 3), 0, Grey);
        Assert.Equal(-1, box.Evaluate(Vector3.Zero).Distance, 4);
        Assert.Equal(0.5f, box.Evaluate(new Vector3(0, 2.5f, 0)).Distance, 4);
        // 2 + .5 along x is on the surface of a torus with radii 2 and .5.
        Assert.Equal(0, new TorusNode(2, .5f, Grey).Evaluate(new Vector3(2.5f, 0, 0)).Distance, 4);
        var shell = new TriangleShellNode([Vector3.Zero, Vector3.UnitX, Vector3.UnitY], [0, 1, 2], .1f, Vector3.UnitX);
        // The shell is .1 thick, so a point 1 above the triangle reads .9. (-1, 0, 0) is also 1
        // from its nearest point, vertex 0.
        Assert.Equal(.9f, shell.Evaluate(new Vector3(.2f, .2f, 1)).Distance, 4);
        Assert.Equal(.9f, shell.Evaluate(new Vector3(-1, 0, 0)).Distance, 4);
        Assert.Equal(Vector3.UnitX, shell.Evaluate(Vector3.Zero).Albedo);
        // Negative sizes are sanitized, and the rounding is clamped to the sanitized sizes.
        Assert.Equal(1, new RoundedCylinderNode(-1, 1, .1f, Grey).Evaluate(new Vector3(0, 0, 2)).Distance, 3);
        Assert.Equal(new RoundedConeNode(1, .5f, 0, 0, Grey).Evaluate(Vector3.One).Distance, new RoundedConeNode(1, .5f, -1, .1f, Grey).Evaluate(Vector3.One).Distance, 3);
    }

    [Fact]
    public void BooleanModesCombineDistancesAndSmoothModesBlendColourAndMaterial()
    {
        // a is a unit sphere at the origin with red albedo and metallic 1; b is a unit sphere at x
        // = 1.5 with green albedo and metallic 0.
        var a = new MaterialNode(new SphereNode(1, Grey), Vector3.UnitX, metallic: 1);
        var b = new MaterialNode(new TransformNode(new SphereNode(1, Grey), Matrix4x4.CreateTranslation(1.5f, 0, 0)), Vector3.UnitY, metallic: 0);
        var p = new Vector3(.25f, 0, 0);
        // At (.25, 0, 0), a reads -.75 and b reads .25, so union takes -.75 and intersection takes
        // .25.
        Assert.Equal(-.75f, new BooleanNode([a, b], BooleanMode.Union).Evaluate(p).Distance, 4);
        Assert.Equal(.25f, new BooleanNode([a, b], BooleanMode.Intersection).Evaluate(p).Distance, 4);
        // At (1.25, 0, 0), a reads .25 and b reads -.75; difference is max(.25, .75) = .75.
        Assert.Equal(.75f, new BooleanNode([a, b], BooleanMode.Difference).Evaluate(new Vector3(1.25f, 0, 0)).Distance, 4);
        var middle = new Vector3(.75f, 0, 0);
        // At (.75, 0, 0) both spheres read -.25, so blending must go below the sharp -.25 and mix
        // the colour and metallic values of both.
        var smooth = new BooleanNode([a, b], BooleanMode.SmoothUnion, .5f).Evaluate(middle);
        Assert.True(smooth.Distance < -.25f);
        Assert.True(smooth.Albedo.X is > 0 and < 1 && smooth.Albedo.Y is > 0 and < 1);
        Assert.InRange(smooth.Metallic, .01f, .99f);
        Assert.True(new BooleanNode([a, b], BooleanMode.SmoothIntersection, .5f).Evaluate(middle).Distance > -.25f);
        // At (-.9, 0, 0), a reads -.1 and b reads 1.4, so the point must stay inside after
        // smoothing.
        Assert.True(new BooleanNode([a, b], BooleanMode.SmoothDifference, .5f).Evaluate(new Vector3(-.9f, 0, 0)).Distance < 0);
        // An empty child list is rejected.
        Assert.Throws<ArgumentException>(() => new BooleanNode([], BooleanMode.Union));
    }

    [Fact]
    public void FoldsScaleDistancesAndContainClipsToTheFoldRegion()
    {
        var sphere = new SphereNode(.5f, Grey);
        var doubled = new FoldIterationTransform(Vector3.UnitZ, 0, Vector3.UnitY, 0, 2, 1, Vector3.Zero, 1);
        var box = new BoxFoldNode(sphere, Vector3.One, 1, default, doubled);
        // The sphere reads -.5 at the origin, and the doubled transform halves that to -.25.
        Assert.Equal(-.25f, box.Evaluate(Vector3.Zero).Distance, 4);
        var contained = new BoxFoldNode(sphere, Vector3.One, contain: true);
        // With contain set, (3, 0, 0) reads its distance to the fold box, 3 - 1 = 2. Without
        // contain, it reads less, because a folded image of the sphere is nearer.
        Assert.Equal(2, contained.Evaluate(new Vector3(3, 0, 0)).Distance, 3);
        Assert.True(new BoxFoldNode(sphere, Vector3.One).Evaluate(new Vector3(3, 0, 0)).Distance < 2);
        var sphereFold = new SphereFoldNode(new SphereNode(3, Grey), .5f, 1, contain: true);
        // (2, 0, 0) is inside the child sphere (-1), yet with contain set it reads 2 - 1 = 1.
        Assert.Equal(1, sphereFold.Evaluate(new Vector3(2, 0, 0)).Distance, 3);
        var plane = new PlaneFoldNode(new TransformNode(sphere, Matrix4x4.CreateTranslation(1, 0, 0)), Vector3.Zero, Vector3.UnitX);
        // The fold plane through the origin with normal x mirrors the sphere at x = 1 onto x = -1.
        Assert.Equal(-.5f, plane.Evaluate(new Vector3(-1, 0, 0)).Distance, 4);
        var boundary = new SdfBoundaryFoldNode(sphere, new SphereNode(1, Grey));
        // Bounded by the unit sphere, (2, 0, 0) reads 2 - 1 = 1.
        Assert.Equal(1, boundary.Evaluate(new Vector3(2, 0, 0)).Distance, 3);
    }

    [Fact]
    public void FormulaStepsAndEveryPresetGiveFiniteFieldsThatReachASurface()
    {
        // One step of every kind with identical parameters, each evaluated alone and then all
        // together.
        var steps = Enum.GetValues<FormulaStepKind>().Select(k => new FormulaStep(k, 0, 63, Vector3.One * .5f, Vector3.Zero, 1.5f, 1, 0, .5f)).ToArray();
        foreach (var step in steps)
            Assert.True(float.IsFinite(new FormulaSequenceNode([step], 6).Evaluate(new Vector3(.3f, -.2f, .1f)).Distance), step.Kind.ToString());
        IEnumerable<FormulaSequenceNode> nodes = [new FormulaSequenceNode(steps, 6)];
        for (int preset = 0; preset < FormulaPresetLibrary.Names.Length; preset++)
            nodes = nodes.Append(FormulaPresetLibrary.Create(preset, 10, 2, new Vector3(.2f, .1f, .3f), new Vector3(.1f), Vector3.UnitX, Vector3.UnitY));
        foreach (var node in nodes)
        {
            // A 10 × 10 × 2 grid scaled by .4: x and y run from -1.8 to 1.8, and z is ±.2, since i
            // / 100 is only 0 or 1.
            var samples = Enumerable.Range(0, 200).Select(i => node.Evaluate(new Vector3(i % 10 - 4.5f, i / 10 % 10 - 4.5f, i / 100 - .5f) * .4f).Distance).ToArray();
            Assert.All(samples, d => Assert.True(float.IsFinite(d)));
            // A minimum below .05 and a positive maximum mean the grid straddles a surface; the
            // first step's kind names a failing node.
            Assert.True(samples.Min() < .05f && samples.Max() > 0, node.Steps[0].Kind.ToString());
        }
    }

    [Fact]
    public void MeshingASphereGivesOutwardTrianglesOnItsSurface()
    {
        // The 12 cells across the range 3 make each cell .25 wide.
        var mesh = MarchingTetrahedra.Build(new SphereNode(1, Grey), new Bounds3(new Vector3(-1.5f), new Vector3(1.5f)), 12, 12, 12);
        Assert.True(mesh.Indices.Count > 300);
        Assert.All(mesh.Vertices, v => Assert.InRange(v.Length(), .95f, 1.02f));
        for (int i = 0; i < mesh.Indices.Count; i += 3)
        {
            var (a, b, c) = (mesh.Vertices[mesh.Indices[i]], mesh.Vertices[mesh.Indices[i + 1]], mesh.Vertices[mesh.Indices[i + 2]]);
            // A positive dot product of the face normal with three times the centroid means the
            // triangle faces away from the sphere's centre.
            Assert.True(Vector3.Dot(Vector3.Cross(b - a, c - a), a + b + c) >= 0);
        }
        // A box whose Min exceeds its Max is rejected.
        Assert.Throws<ArgumentException>(() => MarchingTetrahedra.Build(new SphereNode(1, Grey), new Bounds3(Vector3.One, Vector3.Zero), 4, 4, 4));
    }

    [Fact]
    public void PolyhedronBuildersGiveClosedHullsAndRejectOpenOnes()
    {
        var solids = new List<ISdfNode>();
        // Indices 0 to 12 for both catalogues.
        for (int type = 0; type < 13; type++)
        {
            solids.Add(ArchimedeanPolyhedra.Create(type, 1, 0, Grey));
            solids.Add(CatalanPolyhedra.Create(type, 1, 0, Grey, 1));
        }
        solids.Add(RegularStarPolyhedra.SmallStellatedDodecahedron(1, 0, Grey));
        solids.Add(RegularStarPolyhedra.GreatStellatedDodecahedron(1, 0, Grey));
        solids.Add(RegularStarPolyhedra.GreatDodecahedron(1, 0, Grey));
        var greatIcosahedron = RegularStarPolyhedra.GreatIcosahedron(1, 0, Grey);
        solids.Add(greatIcosahedron);
        // Its hull is the icosahedron: outside the hull's face planes on the threefold axes, a vertex on each fivefold axis.
        Assert.True(greatIcosahedron.Evaluate(Vector3.Normalize(Vector3.One) * .85f).Distance > 0);
        Assert.True(greatIcosahedron.Evaluate(Vector3.Normalize(new Vector3(0, 1, 1.618034f)) * .95f).Distance < 0);
        solids.Add(RegularStarPolyhedra.HullFaceSpikes(ArchimedeanPolyhedra.Create(1, 1, 0, Grey), .5f, 1, 1, 0, Grey));
        foreach (var solid in solids)
        {
            Assert.True(solid.Evaluate(Vector3.Zero).Distance < 0, solid.Name);
            foreach (var direction in new[] { Vector3.UnitX, -Vector3.UnitY, Vector3.Normalize(Vector3.One) })
                Assert.True(solid.Evaluate(direction * 3).Distance > 0, solid.Name + direction);
        }
        var flat = new[] { Vector3.Zero, Vector3.UnitX, Vector3.UnitY, Vector3.One with { Z = 0 } };
        // Four points in the z = 0 plane have no closed hull.
        Assert.Throws<ArgumentException>(() => ConvexHullPlanes.FromPoints(flat));
        // Only the planes x = ±1, an open slab, so the spike and dual builders must reject it.
        var open = new PlaneHullNode([new PolyhedronPlane(Vector3.UnitX, -1), new PolyhedronPlane(-Vector3.UnitX, -1)], 0, Grey);
        Assert.Throws<ArgumentException>(() => RegularStarPolyhedra.HullFaceSpikes(open, 1, 1, 1, 0, Grey));
        Assert.Throws<ArgumentException>(() => PolyhedronDual.FromHull(open, 1, 0, Grey));
    }

    [Fact]
    public void EnumsStandInTheOrderTheirInputDescriptionsNumber()
    {
        // The components pick these values by number, so their order is pinned here. Only the
        // first three hypercomplex modes are checked.
        Assert.Equal("AbsSymmetry DotFold BoxFold SphereFold Rotate ScaleOffset AddConstant MandelbulbPower DifsKnot DifsHelix DifsCayley DifsGreek DifsSupershape DifsSphere DifsBox", string.Join(' ', Enum.GetNames<FormulaStepKind>()));
        Assert.Equal("AbsSymmetry DotSymmetry Bend Mirror ClipBox Offset Kaleidoscope", string.Join(' ', Enum.GetNames<DomainTransformMode>()));
        Assert.Equal("Knot Helix Cayley Greek Supershape Sphere Box", string.Join(' ', Enum.GetNames<DifsShape>()));
        Assert.Equal("Hypercomplex SplitQuaternion QuaternionCubic", string.Join(' ', Enum.GetNames<HypercomplexMode>().Take(3)));
        Assert.Equal("Union Intersection Difference SmoothUnion SmoothIntersection SmoothDifference", string.Join(' ', Enum.GetNames<BooleanMode>()));
        Assert.Equal("Material Normal Position OrbitTrap StepBands", string.Join(' ', Enum.GetNames<ColorMode>()));
    }

    [Fact]
    public void CoreNodesThatNoComponentReachesDoWhatTheirNamesSay()
    {
        // System.Numerics applies the scale and then the translation, giving a sphere of radius 2
        // centred at (3, 0, 0): -2 at the centre and 3 - 2 = 1 at (6, 0, 0).
        var moved = new TransformNode(new SphereNode(1, Grey), Matrix4x4.CreateScale(2) * Matrix4x4.CreateTranslation(3, 0, 0));
        Assert.Equal(-2, moved.Evaluate(new Vector3(3, 0, 0)).Distance, 4);
        Assert.Equal(1, moved.Evaluate(new Vector3(6, 0, 0)).Distance, 4);
        var repeated = new RepeatNode(new SphereNode(.3f, Grey), new Vector3(2, 0, 0), new Vector3(1, -1, -1));
        Assert.Equal(-.3f, repeated.Evaluate(new Vector3(2, 0, 0)).Distance, 4);
        // 1.7 is (4 - 2) - .3, the distance to the copy at x = 2, so with these arguments no copy
        // sits at x = 4.
        Assert.Equal(1.7f, repeated.Evaluate(new Vector3(4, 0, 0)).Distance, 4);
        var slab = new BoxNode(new Vector3(1, .2f, 2), 0, Grey);
        // The π/2 twist brings (0, .9, 1), which is outside the untwisted slab, inside it.
        Assert.True(new TwistNode(slab, MathF.PI / 2).Evaluate(new Vector3(0, .9f, 1)).Distance < 0 && slab.Evaluate(new Vector3(0, .9f, 1)).Distance > 0);
        var ball = new SphereNode(1, Grey);
        var p = new Vector3(.5f, .9f, .2f);
        // Minimum fusion reads .65 times the smaller child distance.
        Assert.Equal(.65f * MathF.Min(ball.Evaluate(p).Distance, slab.Evaluate(p).Distance), new FieldFusionNode(ball, slab, FusionMode.Minimum).Evaluate(p).Distance, 5);
        // A warp strength of 0 leaves the field unchanged, and .3 changes it.
        Assert.Equal(ball.Evaluate(p).Distance, new OrbitWarpNode(ball, slab, 0).Evaluate(p).Distance, 5);
        Assert.NotEqual(ball.Evaluate(p).Distance, new OrbitWarpNode(ball, slab, .3f).Evaluate(p).Distance, 3);
        var cube = new PlaneHullNode([new(Vector3.UnitX, -1), new(-Vector3.UnitX, -1), new(Vector3.UnitY, -1), new(-Vector3.UnitY, -1), new(Vector3.UnitZ, -1), new(-Vector3.UnitZ, -1)], 0, Grey);
        var octahedron = PolyhedronDual.FromHull(cube, 1, 0, Grey);
        // The dual's vertex on the x axis sits at √3, the cube's corner distance.
        Assert.Equal(0, octahedron.Evaluate(new Vector3(MathF.Sqrt(3), 0, 0)).Distance, 3);
        Assert.True(octahedron.Evaluate(new Vector3(1, 1, 0)).Distance > 0);
        var truncated = PolyhedronTruncation.FromHull(cube, 1 / 3f, 0, Grey);
        // Truncating by 1/3 cuts off the corner region at (.95, .95, .95) but keeps the face
        // centre (1, 0, 0) on the surface.
        Assert.True(truncated.Evaluate(new Vector3(.95f)).Distance > 0 && cube.Evaluate(new Vector3(.95f)).Distance < 0);
        Assert.Equal(0, truncated.Evaluate(Vector3.UnitX).Distance, 3);
        var scaled = new PlaneHullNode(cube.Planes.Select(plane => new PolyhedronPlane(plane.Normal * 2, plane.Offset * 2)), 0, Grey);
        // Doubling each normal and offset describes the same cube. The expected 1 rather than 2
        // shows that the distance is divided by the normal's length.
        Assert.Equal(1, scaled.Evaluate(new Vector3(2, 0, 0)).Distance, 4);
        var q = new Quaternion(.3f, -.2f, .5f, .7f);
        var squared = q * q;
        // In Quaternion mode with these arguments, Iterate must return q², in X, Y, Z, W order.
        Assert.True(Vector4.Distance(new(squared.X, squared.Y, squared.Z, squared.W), HypercomplexJuliaNode.Iterate(new(.3f, -.2f, .5f, .7f), HypercomplexMode.Quaternion, Vector3.One)) < 1e-6f);
    }
}
