/*
 * Grasshopper components that turn Rhino inputs (vectors, points, planes, colours and numbers)
 * into SDF node objects from JalreTro.Core and emit each node on a single generic output. Every
 * SolveInstance reads its inputs in registration order and stops without output as soon as one
 * read fails. It then narrows Rhino's double-precision values to System.Numerics floats and
 * constructs one node. The plane-based components share the same reduction of a Rhino plane to a
 * normal plus a scalar offset. Both hull components limit the plane count to 64, and the material
 * component wraps an incoming SDF node with clamped material parameters.
 */
using Grasshopper.Kernel;
using Rhino.Geometry;
using JalreTro.Core;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using VectorNumerics = System.Numerics.Vector3;

namespace JalreTro.Grasshopper;

/// <summary>
/// Rounded box primitive: a half-extent vector and a corner radius go straight into a BoxNode.
/// </summary>
public sealed class BoxComponent : GH_Component
{
    public BoxComponent()
        : base("SDF Box", "Box", "Rounded box distance primitive.", "Fractal SDF", "01 Primitives")
    {
    }

    /// <summary>
    /// The GUID is how saved Grasshopper definitions find this component, so it must stay stable
    /// and unique across all components.
    /// </summary>
    public override Guid ComponentGuid => new("BF0256CC-75A5-4805-9CE5-F3711CB60802");
    /// <summary>
    /// Places the component in the second group of its panel tab; components without an override
    /// use the default group.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.Box);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddVectorParameter("Half Size", "B", "Half-size in X/Y/Z", GH_ParamAccess.item, new Vector3d(1, 1, 1));
        p.AddNumberParameter("Round", "R", "Corner radius", GH_ParamAccess.item, 0.0);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.Orange);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // These locals repeat the registered defaults; GetData overwrites them with the actual
        // input values.
        Vector3d b = new(1, 1, 1);
        double r = 0;
        Color c = Color.Orange;
        // The || chain short-circuits, so the first failed read ends the solve and leaves the
        // output empty for this iteration.
        if (!da.GetData(0, ref b) || !da.GetData(1, ref r) || !da.GetData(2, ref c)) return;
        // The radius is narrowed from double to float, so values below single precision are lost.
        da.SetData(
            0,
            new BoxNode(
                b.ToNumerics(),
                (float)r,
                ComponentUtil.ToNumerics(c)
            )
        );
    }
}

/// <summary>
/// Torus lying around the Z axis, built from a major radius and a tube radius.
/// </summary>
public sealed class TorusComponent : GH_Component
{
    public TorusComponent()
        : base("SDF Torus", "Torus", "Torus distance primitive around the Z axis.", "Fractal SDF", "01 Primitives")
    {
    }

    public override Guid ComponentGuid => new("9147F55B-F1EB-4620-8DC1-B89C3489B150");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.Torus);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Major Radius", "R", "Major radius", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Minor Radius", "r", "Tube radius", GH_ParamAccess.item, 0.25);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.MediumPurple);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // M is the major radius and m is the tube radius, in the same order as the inputs at
        // indices 0 and 1.
        double M = 1, m = 0.25;
        Color c = Color.MediumPurple;
        if (!da.GetData(0, ref M) || !da.GetData(1, ref m) || !da.GetData(2, ref c)) return;
        da.SetData(
            0,
            new TorusNode((float)M, (float)m, ComponentUtil.ToNumerics(c))
        );
    }
}

/// <summary>
/// Capsule, meaning a swept sphere, between two Rhino points A and B with a given radius.
/// </summary>
public sealed class CapsuleComponent : GH_Component
{
    public CapsuleComponent()
        : base("SDF Capsule", "Capsule", "Capsule between two Rhino points.", "Fractal SDF", "01 Primitives")
    {
    }

    public override Guid ComponentGuid => new("00F3E21D-A61E-40F6-B91E-E792E0AEDF5F");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.Capsule);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddPointParameter("A", "A", "Start point", GH_ParamAccess.item, Point3d.Origin);
        p.AddPointParameter("B", "B", "End point", GH_ParamAccess.item, new Point3d(0, 0, 2));
        p.AddNumberParameter("Radius", "R", "Radius", GH_ParamAccess.item, 0.3);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.SeaGreen);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // The defaults give a vertical segment from the origin to (0,0,2), matching the registered
        // defaults.
        Point3d a = Point3d.Origin, b = new(0, 0, 2);
        double r = 0.3;
        Color c = Color.SeaGreen;
        // Four inputs are read in index order: A, B, radius and colour.
        if (!da.GetData(0, ref a) || !da.GetData(1, ref b) || !da.GetData(2, ref r) || !da.GetData(3, ref c)) return;
        da.SetData(
            0,
            new CapsuleNode(
                a.ToNumerics(),
                b.ToNumerics(),
                (float)r,
                ComponentUtil.ToNumerics(c)
            )
        );
    }
}

/// <summary>
/// Capped cylinder aligned with the local Z axis; its total height is twice the half-height input.
/// </summary>
public sealed class CylinderComponent : GH_Component
{
    public CylinderComponent()
        : base("SDF Cylinder", "Cylinder", "Capped cylinder around the local Z axis.", "Fractal SDF", "01 Primitives")
    {
    }

    public override Guid ComponentGuid => new("02B9BD13-2C5E-4DB9-BFB9-BB4B80F47CC2");
    /// <summary>
    /// The member name quarternary is used as the Grasshopper enum spells it and selects the fourth
    /// panel group.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.Cylinder);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Radius", "R", "Radius", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Half Height", "H", "Half-height", GH_ParamAccess.item, 1.0);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.SteelBlue);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        // r is the radius and h is the half-height.
        double r = 1, h = 1;
        Color c = Color.SteelBlue;
        if (!da.GetData(0, ref r) || !da.GetData(1, ref h) || !da.GetData(2, ref c)) return;
        da.SetData(
            0,
            new CylinderNode((float)r, (float)h, ComponentUtil.ToNumerics(c))
        );
    }
}

/// <summary>
/// Infinite plane primitive derived from a Rhino plane's normal and origin.
/// </summary>
public sealed class PlanePrimitiveComponent : GH_Component
{
    public PlanePrimitiveComponent()
        : base("SDF Plane", "Plane", "Infinite signed-distance plane from a Rhino plane.", "Fractal SDF", "01 Primitives")
    {
    }

    public override Guid ComponentGuid => new("787AC68C-9DE0-48F1-BEE2-3D268BC749C4");
    public override GH_Exposure Exposure => GH_Exposure.quinary;
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.Plane);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddPlaneParameter("Plane", "P", "Rhino plane", GH_ParamAccess.item, Plane.WorldXY);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.LightGray);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        Plane plane = Plane.WorldXY;
        Color color = Color.LightGray;
        if (!da.GetData(0, ref plane) || !da.GetData(1, ref color)) return;
        var normal = plane.Normal.ToNumerics();
        var origin = plane.Origin.ToNumerics();
        // The offset is minus the origin projected onto the unit normal. Example: WorldXY moved to
        // origin (0,0,2) with normal (0,0,1) gives an offset of -2, so n·p + offset is zero at z =
        // 2. The normal itself is passed as Rhino returns it; only the offset uses the normalized
        // copy.
        da.SetData(0, new PlaneNode(normal, -VectorNumerics.Dot(origin, VectorNumerics.Normalize(normal)), ComponentUtil.ToNumerics(color)));
    }
}

/// <summary>
/// Convex polyhedron built as the intersection of half-spaces, one per input plane, each keeping
/// the side opposite its normal.
/// </summary>
public sealed class PlaneHullComponent : GH_Component
{
    public PlaneHullComponent()
        : base("SDF Convex Polyhedron", "PlaneHull", "GPU-compatible convex polyhedron made by intersecting outward-facing Rhino planes. Use it for Archimedean, Catalan and custom symmetric plane hulls.", "Fractal SDF", "03 Construction")
    {
    }

    public override Guid ComponentGuid => new("B9E56E16-82A4-4E7D-B9B1-E619A4F8A332");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.ConvexHull);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // List access hands the whole plane list to a single SolveInstance call instead of running
        // once per plane.
        p.AddPlaneParameter("Planes", "P", "Bounding planes; their normals must face outward.", GH_ParamAccess.list);
        p.AddBooleanParameter("Flip Normals", "F", "Reverse all input plane normals when they point inward.", GH_ParamAccess.item, false);
        p.AddNumberParameter("Round", "R", "Inset/round amount in SDF units.", GH_ParamAccess.item, 0.0);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.Goldenrod);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
        => p.AddGenericParameter("SDF", "S", "GPU SDF field", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess d)
    {
        var planes = new List<Plane>();
        bool flip = false;
        double round = 0; Color c = Color.Goldenrod;
        // Only a missing or empty list is rejected here, with a warning; any nonzero count,
        // including fewer than four planes, continues.
        if (!d.GetDataList(0, planes) || planes.Count == 0) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "Supply at least four outward-facing planes to form a bounded convex polyhedron."); return; }
        if (!d.GetData(1, ref flip) || !d.GetData(2, ref round) || !d.GetData(3, ref c)) return;
        // Take and Select are lazy, so the conversion runs only when PlaneHullNode enumerates the
        // sequence, and at most the first 64 planes are converted.
        IEnumerable<PolyhedronPlane> converted = planes.Take(64).Select(plane =>
        {
            var normal = plane.Normal.ToNumerics();
            // Flipping happens before the offset is computed, which also flips its sign. Example:
            // origin (0,0,2) with normal (0,0,1) flipped to (0,0,-1) gives an offset of +2 instead
            // of -2.
            if (flip) normal = -normal;
            var origin = plane.Origin.ToNumerics();
            return new PolyhedronPlane(normal, -VectorNumerics.Dot(origin, VectorNumerics.Normalize(normal)));
        });
        // A remark, not a warning: the output is still produced from the truncated list.
        if (planes.Count > 64) AddRuntimeMessage(GH_RuntimeMessageLevel.Remark, "Plane Hull uses the first 64 planes for a predictable GPU program.");
        d.SetData(0, new PlaneHullNode(converted, (float)round, ComponentUtil.ToNumerics(c)));
    }
}

/// <summary>
/// Convex solid from a point cloud: ConvexHullPlanes turns the vertices into support planes, and
/// those planes feed the same PlaneHullNode used by the plane-based component.
/// </summary>
public sealed class PointHullComponent : GH_Component
{
    public PointHullComponent()
        : base("SDF Convex Point Hull", "PointHull", "GPU-compatible convex SDF built from point vertices. This is the direct path for complete Archimedean/Catalan vertex catalogues and custom convex symmetric forms.", "Fractal SDF", "03 Construction")
    {
    }

    public override Guid ComponentGuid => new("646BD578-BD32-4341-9B18-7346D6375A82");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.PointHull);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddPointParameter("Vertices", "V", "At least four non-coplanar vertices. The convex hull is generated on solve.", GH_ParamAccess.list);
        p.AddNumberParameter("Round", "R", "Inset/round amount in SDF units.", GH_ParamAccess.item, 0.0);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.Goldenrod);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
        => p.AddGenericParameter("SDF", "S", "GPU SDF field", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess d)
    {
        var pts = new List<Point3d>();
        double round = 0; Color c = Color.Goldenrod;
        if (!d.GetDataList(0, pts) || !d.GetData(1, ref round) || !d.GetData(2, ref c)) return;
        try
        {
            // 0.0001f is the tolerance handed to the hull builder. The points are converted
            // eagerly with ToArray before the call.
            var hull = ConvexHullPlanes.FromPoints(pts.Select(p => p.ToNumerics()).ToArray(), 0.0001f);
            // Unlike the plane component, which truncates, a hull with more than 64 planes
            // produces no output at all, because dropping planes would change the shape.
            if (hull.Count > 64) { AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, "This hull has more than 64 support planes and cannot be compiled predictably on GPU."); return; }
            d.SetData(0, new PlaneHullNode(hull, (float)round, ComponentUtil.ToNumerics(c)));
        }
        catch (ArgumentException ex)
        {
            // Any ArgumentException raised while building the hull becomes a warning carrying its
            // message, so the solve ends without output instead of failing.
            AddRuntimeMessage(GH_RuntimeMessageLevel.Warning, ex.Message);
        }
    }
}

/// <summary>
/// Wraps a child SDF so that a procedural mask (gradient, checker, bands, orbit trap or distance
/// bands) blends colour, metallic, roughness, transmission and IOR between two material sets A and
/// B.
/// </summary>
public sealed class ProceduralMaterialSdfComponent : GH_Component
{
    public ProceduralMaterialSdfComponent()
        : base("Procedural Material SDF", "PMaterial", "Use one position/fractal mask to blend colour and all physical material properties between A and B on one SDF branch.", "Fractal SDF", "07 Materials") { }
    public override Guid ComponentGuid => new("BF1130D8-39F3-4A68-A876-B919BBF7E19F");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.ProceduralMaterial);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Field", "F", "Child SDF", GH_ParamAccess.item);
        // The mode integer is passed through unclamped; this component does not check that it
        // falls in 0–4.
        p.AddIntegerParameter("Mode", "M", "0 Linear Gradient, 1 Checker, 2 Bands, 3 Orbit Trap, 4 Distance Bands", GH_ParamAccess.item, 0);
        p.AddColourParameter("Color A", "A", "Material A colour", GH_ParamAccess.item, Color.MidnightBlue);
        p.AddColourParameter("Color B", "B", "Material B colour", GH_ParamAccess.item, Color.Gold);
        p.AddVectorParameter("Axis", "Axis", "Gradient/band axis; Checker uses XYZ; orbit and distance modes ignore it", GH_ParamAccess.item, Vector3d.ZAxis);
        p.AddNumberParameter("Scale", "S", "Gradient span, pattern repetitions, or fractal band frequency", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Metallic A", "MA", "0 dielectric, 1 metal", GH_ParamAccess.item, 0.0);
        p.AddNumberParameter("Roughness A", "RA", "0 sharp, 1 broad", GH_ParamAccess.item, 0.5);
        p.AddNumberParameter("Transmission A", "TA", "0 opaque, 1 transmitting", GH_ParamAccess.item, 0.0);
        p.AddNumberParameter("IOR A", "IA", "Index of refraction", GH_ParamAccess.item, 1.45);
        p.AddNumberParameter("Metallic B", "MB", "0 dielectric, 1 metal", GH_ParamAccess.item, 0.0);
        p.AddNumberParameter("Roughness B", "RB", "0 sharp, 1 broad", GH_ParamAccess.item, 0.5);
        p.AddNumberParameter("Transmission B", "TB", "0 opaque, 1 transmitting", GH_ParamAccess.item, 0.0);
        p.AddNumberParameter("IOR B", "IB", "Index of refraction", GH_ParamAccess.item, 1.45);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "Procedurally material-bearing SDF", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess d)
    {
        // The child is read as a plain object because the Field input is generic; Unwrap later
        // turns it into an ISdfNode.
        object? child = null; int mode = 0;
        Color a = Color.MidnightBlue, b = Color.Gold;
        Vector3d axis = Vector3d.ZAxis;
        double scale = 1, mA = 0, rA = 0.5, tA = 0, iA = 1.45, mB = 0, rB = 0.5, tB = 0, iB = 1.45;
        // All fourteen inputs are read in index order, and the first failed read ends the solve
        // with no output.
        if (!d.GetData(0, ref child) || !d.GetData(1, ref mode) || !d.GetData(2, ref a) || !d.GetData(3, ref b) || !d.GetData(4, ref axis) || !d.GetData(5, ref scale) || !d.GetData(6, ref mA) || !d.GetData(7, ref rA) || !d.GetData(8, ref tA) || !d.GetData(9, ref iA) || !d.GetData(10, ref mB) || !d.GetData(11, ref rB) || !d.GetData(12, ref tB) || !d.GetData(13, ref iB)) return;
        // Unwrap yields null for data that is not a Fractal SDF, and that case gets an error
        // message instead of output.
        ISdfNode? node = ComponentUtil.Unwrap(child);
        if (node is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Field must be a Fractal SDF."); return; }
        // Unlike the other components, this one wraps its node in GH_ObjectWrapper before setting
        // the output. The scale becomes max(0.0001, |scale|), so -2 becomes 2 and 0 becomes
        // 0.0001. Metallic and transmission are clamped to 0–1, roughness to 0.02–1 and IOR to
        // 1–3; for example, a roughness of 0 becomes 0.02 and an IOR of 5 becomes 3.
        d.SetData(0, new global::Grasshopper.Kernel.Types.GH_ObjectWrapper(
            new ProceduralMaterialNode(node, mode, ComponentUtil.ToNumerics(a), ComponentUtil.ToNumerics(b), ComponentUtil.ToNumerics(axis),
                (float)Math.Max(0.0001, Math.Abs(scale)), (float)Math.Clamp(mA, 0, 1), (float)Math.Clamp(rA, 0.02, 1), (float)Math.Clamp(tA, 0, 1), (float)Math.Clamp(iA, 1, 3),
                (float)Math.Clamp(mB, 0, 1), (float)Math.Clamp(rB, 0.02, 1), (float)Math.Clamp(tB, 0, 1), (float)Math.Clamp(iB, 1, 3))));
    }
}
