/*
 * Grasshopper components that turn canvas inputs into signed-distance-field nodes from
 * JalreTro.Core: a Koch-style IFS fractal, three regular star polyhedra, and face spikes built on
 * a convex plane hull. Each SolveInstance first seeds locals with the same defaults it registers.
 * It then reads every input in order and stops without writing output as soon as one read fails.
 * Rhino vectors and System.Drawing colors are converted through ComponentUtil.ToNumerics, and
 * doubles are narrowed to float before the node is built and sent to the single "SDF" output.
 */
using System;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Rhino.Geometry;
using JalreTro.Core;

namespace JalreTro.Grasshopper;
/// <summary>
/// Builds a KochIfsNode from nine inputs, reading them by the index order set in
/// RegisterInputParams, so reordering inputs means changing the GetData indices too.
/// </summary>
public sealed class KochIfsComponent:GH_Component
{
    public KochIfsComponent():base("Koch IFS","KochIFS","Mandelbulber-style Koch IFS with Y and one-third branch folds.","Fractal SDF","04 Fractals"){}
    public override GH_Exposure Exposure=>GH_Exposure.secondary;
    /// <summary>
    /// Grasshopper identifies the component type in saved definitions by this GUID, so changing it
    /// disconnects existing files from this class.
    /// </summary>
    public override Guid ComponentGuid=>new Guid("2a22db33-a55e-4cd6-8e9b-5d85076df43f");
    protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.KochIfs);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations","I","Iterations",GH_ParamAccess.item,7);
        p.AddNumberParameter("Scale","S","IFS scale; 3 is the Koch-like starting value",GH_ParamAccess.item,3);
        p.AddVectorParameter("Offset","O","Scale pivot/offset",GH_ParamAccess.item,new Vector3d(-1,0,0));
        p.AddNumberParameter("Y Fold","Y","Y-fold height multiplier",GH_ParamAccess.item,1);
        p.AddBooleanParameter("Negative Third","N3","Use -1/3 rather than +1/3 branch orientation",GH_ParamAccess.item,false);
        // Each axis is read as a switch: the default (1,1,0) turns the absolute fold on for X and
        // Y and leaves Z signed.
        p.AddVectorParameter("ABS Mask","AM","1 enables absolute fold on X/Y/Z",GH_ParamAccess.item,new Vector3d(1,1,0));
        p.AddNumberParameter("Surface Radius","SR","World-space terminal radius; 1.7 is the visible Koch starting point",GH_ParamAccess.item,1.7);
        p.AddVectorParameter("Rotation","R","XYZ rotation per iteration in degrees",GH_ParamAccess.item,Vector3d.Zero);
        p.AddColourParameter("Color","C","Color",GH_ParamAccess.item,Color.Goldenrod);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p){p.AddGenericParameter("SDF","S","Field",GH_ParamAccess.item);}
    protected override void SolveInstance(IGH_DataAccess d)
    {
        // These locals repeat the registered defaults; GetData overwrites each one only when its
        // read succeeds.
        int iter=7; double scale=3,yfold=1,radius=1.7;Vector3d off=new(-1,0,0),amask=new(1,1,0),rot=Vector3d.Zero;Color c=Color.Goldenrod;bool negative=false;
        // The || chain short-circuits, so the first failed read skips the remaining reads and
        // returns with the output left unset.
        if(!d.GetData(0,ref iter)||!d.GetData(1,ref scale)||!d.GetData(2,ref off)||!d.GetData(3,ref yfold)||!d.GetData(4,ref negative)||!d.GetData(5,ref amask)||!d.GetData(6,ref radius)||!d.GetData(7,ref rot)||!d.GetData(8,ref c))return;

        // Legacy definitions whose first three inputs are unconnected and still hold the old values are migrated to the Koch defaults.
        if(Params.Input.Take(3).All(x=>x.SourceCount==0)&&iter==6&&Math.Abs(scale-2)<1e-9&&Math.Abs(off.X-1)<1e-9&&Math.Abs(off.Y-0.6)<1e-9&&Math.Abs(off.Z-0.3)<1e-9)
        {
            // Only the old signature (6 iterations, scale 2, offset (1, 0.6, 0.3), compared to
            // within 1e-9) triggers this. Radius is reset to 1.7 as well even though it is input
            // 6, outside the three checked sources. Y fold, mask, rotation and color keep whatever
            // was read.
            iter=7;scale=3;off=new Vector3d(-1,0,0);radius=1.7;
        }
        // Rotation is converted from degrees to radians before narrowing, e.g. (90,0,0) becomes
        // about (1.5708,0,0). Scale, Y fold and radius are cast to float here.
        d.SetData(0,new KochIfsNode(iter,(float)scale,ComponentUtil.ToNumerics(off),ComponentUtil.ToNumerics(c),(float)yfold,negative,ComponentUtil.ToNumerics(amask),ComponentUtil.ToNumerics(rot*Math.PI/180.0),(float)radius));
    }
}
/// <summary>
/// This component and the two that follow share one layout: radius, thickness and color are read
/// and passed unchanged to a RegularStarPolyhedra factory.
/// </summary>
public sealed class GreatDodecahedronComponent:GH_Component
{
    public GreatDodecahedronComponent():base("SDF Great Dodecahedron","GreatDodeca","Opaque symmetric solid realization of {5,5/2}, using twenty inward triangular face cells instead of mutually occluding self-intersecting full faces.","Fractal SDF","02 Polyhedra"){}
    public override Guid ComponentGuid=>new("e4cc3307-b6f0-4f07-973d-00d4a0a44ea1");
    public override GH_Exposure Exposure=>GH_Exposure.tertiary;
    protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.GreatDodeca);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Radius","R","Circumradius",GH_ParamAccess.item,1);
        p.AddNumberParameter("Thickness","H","Finite shell thickness",GH_ParamAccess.item,.035);
        p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.MediumPurple);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {p.AddGenericParameter("SDF","S","GPU regular star-polyhedron shell",GH_ParamAccess.item);}
    protected override void SolveInstance(IGH_DataAccess d)
    {
        double r=1,h=.035; Color c=Color.MediumPurple;
        // Any failed read returns early, so no partial shell is produced.
        if(!d.GetData(0,ref r)||!d.GetData(1,ref h)||!d.GetData(2,ref c))return;
        // Circumradius and thickness are narrowed to float, and the node is built entirely inside
        // GreatDodecahedron.
        d.SetData(0,RegularStarPolyhedra.GreatDodecahedron((float)r,(float)h,ComponentUtil.ToNumerics(c)));
    }
}
/// <summary>
/// Same flow as the dodecahedron component, but it calls the GreatIcosahedron factory.
/// </summary>
public sealed class GreatIcosahedronComponent:GH_Component
{
    public GreatIcosahedronComponent():base("SDF Great Icosahedron","GreatIcosa","Opaque symmetric solid realization of {3,5/2}, using twelve inward pentagonal face cells instead of a broken self-intersecting triangle shell.","Fractal SDF","02 Polyhedra"){}
    public override Guid ComponentGuid=>new("c4ac2f65-7571-479e-b92b-c0e2b9e9a41a");
    public override GH_Exposure Exposure=>GH_Exposure.tertiary;
    protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.GreatIcosa);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Radius","R","Circumradius",GH_ParamAccess.item,1);
        p.AddNumberParameter("Thickness","H","Shell thickness",GH_ParamAccess.item,.035);
        p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.MediumPurple);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {p.AddGenericParameter("SDF","S","GPU regular star-polyhedron shell",GH_ParamAccess.item);}
    protected override void SolveInstance(IGH_DataAccess d)
    {
        double r=1,h=.035; Color c=Color.MediumPurple;
        if(!d.GetData(0,ref r)||!d.GetData(1,ref h)||!d.GetData(2,ref c))return;
        d.SetData(0,RegularStarPolyhedra.GreatIcosahedron((float)r,(float)h,ComponentUtil.ToNumerics(c)));
    }
}
/// <summary>
/// Same flow again, with GreatStellatedDodecahedron as the factory.
/// </summary>
public sealed class GreatStellatedDodecahedronComponent:GH_Component
{
    public GreatStellatedDodecahedronComponent():base("SDF Great Stellated Dodecahedron","GreatStellDodeca","Opaque GPU solid realization of {5/2,3}: an icosahedral core with twenty symmetric triangular tips.","Fractal SDF","02 Polyhedra"){}
    public override Guid ComponentGuid=>new("673f69dc-62b9-428c-9354-58c248b1d8bd");
    public override GH_Exposure Exposure=>GH_Exposure.tertiary;
    protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.GreatStellatedDodeca);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Radius","R","Circumradius",GH_ParamAccess.item,1);
        p.AddNumberParameter("Thickness","H","Shell thickness",GH_ParamAccess.item,.035);
        p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.MediumPurple);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {p.AddGenericParameter("SDF","S","GPU regular star-polyhedron shell",GH_ParamAccess.item);}
    protected override void SolveInstance(IGH_DataAccess d)
    {
        double r=1,h=.035; Color c=Color.MediumPurple;
        if(!d.GetData(0,ref r)||!d.GetData(1,ref h)||!d.GetData(2,ref c))return;
        d.SetData(0,RegularStarPolyhedra.GreatStellatedDodecahedron((float)r,(float)h,ComponentUtil.ToNumerics(c)));
    }
}
/// <summary>
/// Wraps an incoming PlaneHullNode in pyramid layers through RegularStarPolyhedra.HullFaceSpikes
/// and reports an invalid hull or factory arguments as component errors.
/// </summary>
public sealed class HullStellationComponent:GH_Component
{
    public HullStellationComponent():base("SDF Hull Face Spikes","HullSpikes","Build one or two symmetric pyramid layers on every face of a PlaneHull-compatible convex polyhedron. This is a face-spike construction, not a mathematical stellation.","Fractal SDF","03 Construction"){}
    public override Guid ComponentGuid=>new("9336f083-29b8-4536-9a4a-fbd0bd34bbef");
    public override GH_Exposure Exposure=>GH_Exposure.tertiary;
    protected override System.Drawing.Bitmap Icon=>IconFactory.Get(ComponentIcon.HullFaceSpikes);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Convex Hull","H","PlaneHull-compatible SDF",GH_ParamAccess.item);
        p.AddNumberParameter("Extension","E","Outward apex distance",GH_ParamAccess.item,.5);
        p.AddIntegerParameter("Stages","N","Apex layers, 1 or 2",GH_ParamAccess.item,1);
        p.AddNumberParameter("Growth","G","Extension multiplier for the second layer",GH_ParamAccess.item,1.6);
        p.AddNumberParameter("Round","T","Small edge rounding for the closed spike solids",GH_ParamAccess.item,.035);
        p.AddColourParameter("Color","C","Base color",GH_ParamAccess.item,Color.Teal);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {p.AddGenericParameter("SDF","S","Closed GPU hull face-spike solid",GH_ParamAccess.item);}
    protected override void SolveInstance(IGH_DataAccess d)
    {
        // The hull arrives as an untyped object because the input is generic; its type is checked
        // only after all reads succeed.
        object? value=null; double e=.5,g=1.6,round=.035;int stages=1;Color c=Color.Teal;
        if(!d.GetData(0,ref value)||!d.GetData(1,ref e)||!d.GetData(2,ref stages)||!d.GetData(3,ref g)||!d.GetData(4,ref round)||!d.GetData(5,ref c))return;
        // ComponentUtil.Unwrap removes the Grasshopper wrapper before the pattern test. Any other
        // SDF node type ends the solve with an error and no output.
        if(ComponentUtil.Unwrap(value) is not PlaneHullNode hull)
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Hull Face Spikes requires a PlaneHull-compatible input.");
            return;
        }
        // Stages and growth are passed through without range checks here. An ArgumentException
        // from HullFaceSpikes becomes a runtime error message, while other exception types are not
        // caught by this block.
        try{d.SetData(0,RegularStarPolyhedra.HullFaceSpikes(hull,(float)e,stages,(float)g,(float)round,ComponentUtil.ToNumerics(c)));}
        catch(ArgumentException ex){AddRuntimeMessage(GH_RuntimeMessageLevel.Error,ex.Message);}
    }
}
