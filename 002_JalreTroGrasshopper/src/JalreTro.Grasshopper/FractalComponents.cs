/*
 * Grasshopper components that each read their typed inputs and output one fractal distance-field
 * node from JalreTro.Core. Every SolveInstance starts its locals at the same defaults the inputs
 * were registered with. It then reads the inputs in registration order, and the first failed
 * GetData returns before any output is set. Surviving values are narrowed from double to float,
 * and Rhino vectors, points and colours are converted to System.Numerics types. Angles given in
 * degrees are turned into radians. The quaternion Julia and pseudo-Kleinian components also
 * replace stale default values when the relevant inputs have no wires.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Numerics;
using Grasshopper.Kernel;
using JalreTro.Core;
using RhinoPoint3d = Rhino.Geometry.Point3d;
using RhinoVector3d = Rhino.Geometry.Vector3d;

namespace JalreTro.Grasshopper;

/// <summary>
/// Mandelbulb component with fifteen inputs, which it forwards to MandelbulbNode with degree angles
/// turned into radians.
/// </summary>
public sealed class MandelbulbComponent : GH_Component
{
    /// <summary>
    /// The base arguments are name, nickname, description, category and subcategory, so all these
    /// components share the Fractal SDF tab's 04 Fractals panel.
    /// </summary>
    public MandelbulbComponent() : base("Mandelbulb", "Bulb", "3D Mandelbulb distance estimator.", "Fractal SDF", "04 Fractals") { }
    /// <summary>
    /// Grasshopper identifies the component by this GUID in saved definitions, so changing it
    /// orphans existing instances.
    /// </summary>
    public override Guid ComponentGuid => new("14b30870-8cc4-4aeb-9c83-13e1cb9e0fcb");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Mandelbulb);
    /// <summary>
    /// Registration order defines the indices 0 to 14 that SolveInstance reads, so adding or
    /// reordering inputs means changing both places together.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations", "I", "Iteration count", GH_ParamAccess.item, 12);
        p.AddNumberParameter("Power", "P", "Bulb power", GH_ParamAccess.item, 8.0);
        p.AddNumberParameter("Bailout", "B", "Escape radius", GH_ParamAccess.item, 4.0);
        p.AddVectorParameter("Julia", "J", "Per-iteration Julia offset", GH_ParamAccess.item, RhinoVector3d.Zero);
        p.AddVectorParameter("Axis Scale", "AS", "Per-iteration XYZ deformation scale", GH_ParamAccess.item, new RhinoVector3d(1, 1, 1));
        p.AddBooleanParameter("ABS Fold", "AF", "Mirror each iteration across the origin", GH_ParamAccess.item, false);
        // Entered in degrees; SolveInstance converts it with π/180 before it reaches the node.
        p.AddNumberParameter("Polar Phase", "PP", "North-to-south polar flow phase in degrees; matches Mandelbulb Flight Lab", GH_ParamAccess.item, 0.0);
        p.AddNumberParameter("Azimuth Phase", "AP", "Rotation phase around the polar axis in degrees", GH_ParamAccess.item, 0.0);
        p.AddNumberParameter("Polar Power", "PT", "Multiplier for theta/polar power", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Azimuth Power", "PA", "Multiplier for phi/azimuth power", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Radial Power", "PR", "Multiplier for radial exponent", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Polar Bias", "PB", "Asymmetric north/south deformation in degrees", GH_ParamAccess.item, 0.0);
        // Each XYZ component is in degrees and is scaled to radians as a whole vector.
        p.AddVectorParameter("Iteration Rotation", "R", "XYZ rotation applied every iteration in degrees", GH_ParamAccess.item, RhinoVector3d.Zero);
        p.AddVectorParameter("C Scale", "CS", "XYZ multiplier for the original sample added each iteration", GH_ParamAccess.item, new RhinoVector3d(1, 1, 1));
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.DeepSkyBlue);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da)
    {
        // These locals repeat the registered defaults, one for each input index 0 to 14.
        int iterations = 12; double power = 8, bailout = 4; double polarPhase = 0, azimuthPhase = 0, polarBias = 0; double polarPower = 1, azimuthPower = 1, radialPower = 1; RhinoVector3d julia = RhinoVector3d.Zero, rotation = RhinoVector3d.Zero; RhinoVector3d axisScale = new(1, 1, 1), sourceScale = new(1, 1, 1); bool absFold = false; Color color = Color.DeepSkyBlue;
        // The reads are split into two short-circuit chains. A failure at any index stops further
        // reads and leaves output 0 unset for this solve.
        if (!da.GetData(0, ref iterations) || !da.GetData(1, ref power) || !da.GetData(2, ref bailout) ||
            !da.GetData(3, ref julia) || !da.GetData(4, ref axisScale) || !da.GetData(5, ref absFold))
            return;
        if (!da.GetData(6, ref polarPhase) || !da.GetData(7, ref azimuthPhase) ||
            !da.GetData(8, ref polarPower) || !da.GetData(9, ref azimuthPower) || !da.GetData(10, ref radialPower) ||
            !da.GetData(11, ref polarBias) || !da.GetData(12, ref rotation) || !da.GetData(13, ref sourceScale) ||
            !da.GetData(14, ref color))
            return;
        // The node's argument order differs from the input order, with colour coming fourth.
        // Degree values become radians, for example a polar phase of 90 gives 90·π/180 ≈ 1.5708 as
        // a float, and the rotation vector is multiplied by π/180 before conversion.
        da.SetData(0, new MandelbulbNode(
            iterations,
            (float)power,
            (float)bailout,
            ComponentUtil.ToNumerics(color),
            ComponentUtil.ToNumerics(julia),
            ComponentUtil.ToNumerics(axisScale),
            absFold,
            (float)(polarPhase * Math.PI / 180.0),
            (float)(azimuthPhase * Math.PI / 180.0),
            (float)polarPower,
            (float)azimuthPower,
            (float)radialPower,
            (float)(polarBias * Math.PI / 180.0),
            ComponentUtil.ToNumerics(rotation * (Math.PI / 180.0)),
            ComponentUtil.ToNumerics(sourceScale)));
    }
}

/// <summary>
/// Extruded 2D Mandelbrot component with four inputs.
/// </summary>
public sealed class Mandelbrot2DComponent : GH_Component
{
    public Mandelbrot2DComponent() : base("Mandelbrot 2D", "Mandel2D", "2D Mandelbrot distance field extruded along Z.", "Fractal SDF", "04 Fractals") { }
    /// <summary>
    /// quinary places the component in the fifth exposure group of the panel, apart from the other
    /// fractals.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.quinary;
    public override Guid ComponentGuid => new("9e6e7fb7-f904-417e-a415-b384254cfcd9");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Mandelbrot);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations", "I", "Iteration count", GH_ParamAccess.item, 64);
        p.AddNumberParameter("Half Height", "H", "Extrusion half-height", GH_ParamAccess.item, 0.1);
        // Only X and Y of this point are used; Z is dropped when the Vector2 is built.
        p.AddPointParameter("Offset", "O", "XY formula offset", GH_ParamAccess.item, RhinoPoint3d.Origin);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.Gold);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da)
    {
        RhinoPoint3d offset = RhinoPoint3d.Origin; int iterations = 64; double height = 0.1; Color color = Color.Gold;
        if (!da.GetData(0, ref iterations) || !da.GetData(1, ref height) || !da.GetData(2, ref offset) || !da.GetData(3, ref color)) return;
        // The argument order is offset, iterations, a fixed 8f that no input controls, half-height
        // and colour.
        da.SetData(0, new MandelbrotExtrusionNode(new Vector2((float)offset.X, (float)offset.Y), iterations, 8f, (float)height, ComponentUtil.ToNumerics(color)));
    }
}

/// <summary>
/// Menger IFS component that takes an iteration count, scale and colour.
/// </summary>
public sealed class MengerComponent : GH_Component
{
    public MengerComponent() : base("Menger IFS", "Menger", "Menger-style 3D IFS distance field.", "Fractal SDF", "04 Fractals") { }
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    public override Guid ComponentGuid => new("4be81e87-a735-45fd-87e1-63ea59245655");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Menger);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations", "I", "Iteration count", GH_ParamAccess.item, 5);
        p.AddNumberParameter("Scale", "S", "IFS scale", GH_ParamAccess.item, 3.0);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.IndianRed);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da)
    {
        int iterations = 5; double scale = 3; Color color = Color.IndianRed;
        if (!da.GetData(0, ref iterations) || !da.GetData(1, ref scale) || !da.GetData(2, ref color)) return;
        // Scale is narrowed to float with no range check, so any value supplied upstream reaches
        // the node.
        da.SetData(0, new MengerNode(iterations, (float)scale, ComponentUtil.ToNumerics(color)));
    }
}

/// <summary>
/// Kaleidoscopic IFS component with offset, rotation, axis-scale and mirror-mask vectors.
/// </summary>
public sealed class KaleidoscopicIfsComponent : GH_Component
{
    public KaleidoscopicIfsComponent() : base("Kaleidoscopic IFS", "KIFS", "3D fold/sort/scale kaleidoscopic IFS.", "Fractal SDF", "04 Fractals") { }
    public override GH_Exposure Exposure => GH_Exposure.secondary;
    public override Guid ComponentGuid => new("e6e81f92-d924-4d2f-adb8-3f57ca28154c");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Kaleidoscope);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations", "I", "Iteration count", GH_ParamAccess.item, 8);
        p.AddNumberParameter("Scale", "S", "IFS scale", GH_ParamAccess.item, 2.0);
        p.AddVectorParameter("Offset", "O", "Fold offset", GH_ParamAccess.item, new RhinoVector3d(1, 1, 1));
        // Unlike the other rotation inputs here, this one is documented in radians and passed
        // through without conversion.
        p.AddVectorParameter("Rotation", "R", "Per-iteration XYZ rotation (radians)", GH_ParamAccess.item, RhinoVector3d.Zero);
        p.AddVectorParameter("Axis Scale", "AS", "Per-iteration XYZ scale", GH_ParamAccess.item, new RhinoVector3d(1, 1, 1));
        // The mask is a plain vector, so values other than 0 and 1 are forwarded unchanged.
        p.AddVectorParameter("Mirror Mask", "M", "1 mirrors an axis, 0 preserves it", GH_ParamAccess.item, new RhinoVector3d(1, 1, 1));
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.HotPink);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "SDF field", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da)
    {
        int iterations = 8; double scale = 2; RhinoVector3d offset = new(1, 1, 1), rotation = RhinoVector3d.Zero, axisScale = new(1, 1, 1), mirror = new(1, 1, 1); Color color = Color.HotPink;
        if (!da.GetData(0, ref iterations) || !da.GetData(1, ref scale) || !da.GetData(2, ref offset) || !da.GetData(3, ref rotation) || !da.GetData(4, ref axisScale) || !da.GetData(5, ref mirror) || !da.GetData(6, ref color)) return;
        // The constructor takes colour before rotation, axis scale and mirror, which is not the
        // order the inputs are read.
        da.SetData(0, new KaleidoscopicIfsNode(iterations, (float)scale, ComponentUtil.ToNumerics(offset), ComponentUtil.ToNumerics(color), ComponentUtil.ToNumerics(rotation), ComponentUtil.ToNumerics(axisScale), ComponentUtil.ToNumerics(mirror)));
    }
}

/// <summary>
/// Quaternion Julia component. It builds a 4D constant and two sets of plane rotations, and can
/// replace earlier default constants.
/// </summary>
public sealed class QuaternionJuliaComponent : GH_Component
{
    public QuaternionJuliaComponent() : base("Quaternion Julia","QuatJulia","4D hypercomplex Julia with slice, anisotropy and six-plane rotation.","Fractal SDF","04 Fractals"){}
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    public override Guid ComponentGuid => new("d3afd42b-e15f-4d3e-a1a4-84fb8d90ea83");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.QuaternionJulia);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations","I","Iterations",GH_ParamAccess.item,16);
        p.AddNumberParameter("Bailout","B","Escape radius",GH_ParamAccess.item,4.0);
        // The XYZ part of the constant comes in as a point and the real part as a separate number;
        // SolveInstance packs them into one Vector4.
        p.AddPointParameter("Constant XYZ","C","Quaternion imaginary XYZ constant",GH_ParamAccess.item,new RhinoPoint3d(0.7,0,0));
        p.AddNumberParameter("Constant W","W","Quaternion real constant",GH_ParamAccess.item,-0.2);
        p.AddNumberParameter("Slice W","SW","Initial 4D W slice; changing it reveals different 3D sections",GH_ParamAccess.item,0.0);
        p.AddVectorParameter("Axis Scale","AS","XYZ multiplier after quaternion squaring",GH_ParamAccess.item,new RhinoVector3d(1,1,1));
        // Rotation A and B together cover the six 4D rotation planes, three per vector, and both
        // are converted from degrees.
        p.AddVectorParameter("Rotation A","RA","XY, YZ, XZ four-dimensional rotation angles in degrees",GH_ParamAccess.item,RhinoVector3d.Zero);
        p.AddVectorParameter("Rotation B","RB","XW, YW, ZW four-dimensional rotation angles in degrees",GH_ParamAccess.item,RhinoVector3d.Zero);
        p.AddColourParameter("Color","Col","Color",GH_ParamAccess.item,Color.CornflowerBlue);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","S","Field",GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess d)
    {
        int iterations=16; double bailout=4, sliceW=0; RhinoPoint3d constant=new(0.7,0,0); Color color=Color.CornflowerBlue;
        RhinoVector3d axisScale=new(1,1,1), rA=RhinoVector3d.Zero, rB=RhinoVector3d.Zero; double constantW=-0.2;
        if(!d.GetData(0,ref iterations)||!d.GetData(1,ref bailout)||!d.GetData(2,ref constant)||!d.GetData(3,ref constantW)
            ||!d.GetData(4,ref sliceW)||!d.GetData(5,ref axisScale)||!d.GetData(6,ref rA)||!d.GetData(7,ref rB)||!d.GetData(8,ref color)) return;

        // Unwired inputs still holding the earlier defaults (constant 0.2, 0.3, 0.1 and W 0.1) get the current defaults.
        if (Params.Input.Take(4).All(x => x.SourceCount == 0) && Math.Abs(constant.X - 0.2) < 1e-9 && Math.Abs(constant.Y - 0.3) < 1e-9 && Math.Abs(constant.Z - 0.1) < 1e-9 && Math.Abs(constantW - 0.1) < 1e-9)
        {
            // The check needs all of the first four inputs (iterations, bailout, constant and W)
            // to be unwired, but only compares the constant and W values, each with a 1e-9
            // tolerance. A wire on iterations or bailout alone is therefore enough to keep the old
            // constant.
            constant = new(0.7,0,0);
            constantW = -0.2;
        }

        // The Vector4 holds the constant's X, Y and Z and constantW as W. Both rotation vectors
        // are scaled by π/180 first, so (90, 0, 0) becomes about (1.5708, 0, 0).
        d.SetData(0,new QuaternionJuliaNode(iterations,(float)bailout,new System.Numerics.Vector4((float)constant.X,(float)constant.Y,(float)constant.Z,(float)constantW),
            ComponentUtil.ToNumerics(color),(float)sliceW,ComponentUtil.ToNumerics(axisScale),
            ComponentUtil.ToNumerics(rA * (Math.PI/180)),ComponentUtil.ToNumerics(rB * (Math.PI/180))));
    }
}

/// <summary>
/// Trig bulb component with five inputs. It does not override Exposure, so it uses the base class's
/// default placement.
/// </summary>
public sealed class TrigBulbComponent : GH_Component
{
    public TrigBulbComponent() : base("Xenodreambuie Trig Bulb","TrigBulb","Trigonometric bulb family used by Mandelbulber.","Fractal SDF","04 Fractals"){}
    public override Guid ComponentGuid => new Guid("a68cdfea-8f9a-4c20-960e-6de8ad9e6d57");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.TrigBulb);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations","I","Iterations",GH_ParamAccess.item,14);
        p.AddNumberParameter("Power","P","Power",GH_ParamAccess.item,6);
        p.AddNumberParameter("Bailout","B","Escape radius",GH_ParamAccess.item,4);
        p.AddVectorParameter("Julia","J","Julia offset",GH_ParamAccess.item,RhinoVector3d.Zero);
        p.AddColourParameter("Color","C","Color",GH_ParamAccess.item,Color.MediumTurquoise);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","S","Field",GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess d)
    {
        int it=14; double power=6,b=4; RhinoVector3d julia=RhinoVector3d.Zero; Color c=Color.MediumTurquoise;
        if(!d.GetData(0,ref it)||!d.GetData(1,ref power)||!d.GetData(2,ref b)||!d.GetData(3,ref julia)||!d.GetData(4,ref c)) return;
        // The Julia vector and colour are converted; power and bailout are narrowed to float
        // unchanged.
        d.SetData(0,new TrigBulbNode(it,(float)power,(float)b,ComponentUtil.ToNumerics(julia),ComponentUtil.ToNumerics(c)));
    }
}

/// <summary>
/// Pseudo-Kleinian component with box fold, inversion radius, offset, rotation, derivative tweak
/// and thickness inputs, and a remap from stale first-release defaults.
/// </summary>
public sealed class PseudoKleinianComponent : GH_Component
{
    public PseudoKleinianComponent() : base("Pseudo Kleinian","Kleinian","Knighty/Theli-at box-fold and inversion Kleinian with plane-based DE.","Fractal SDF","04 Fractals"){}
    public override GH_Exposure Exposure => GH_Exposure.tertiary;
    public override Guid ComponentGuid => new("3389748c-f2c3-4103-bc2d-106676bbad40");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.PseudoKleinian);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations","I","Iterations",GH_ParamAccess.item,14);
        // The default of 1 is also one of the values the stale-default check requires, so a scale
        // other than 1 blocks the remap.
        p.AddNumberParameter("Scale","S","Post-inversion scale; keep near 1 for stable DE",GH_ParamAccess.item,1);
        p.AddVectorParameter("Box Size","B","Fold box; classic starting point 0.924, 0.924, 1.3",GH_ParamAccess.item,new RhinoVector3d(0.924,0.924,1.3));
        p.AddNumberParameter("Minimum R2","R2","Minimum squared inversion radius used by k=max(R2/dot(z,z),1)",GH_ParamAccess.item,0.5);
        p.AddVectorParameter("Offset","O","Per-iteration offset; Z around 1 exposes Kleinian detail",GH_ParamAccess.item,new RhinoVector3d(0,0,1));
        p.AddVectorParameter("Rotation","Rot","XYZ per-iteration rotation in degrees",GH_ParamAccess.item,RhinoVector3d.Zero);
        p.AddNumberParameter("DE Tweak","DT","Derivative added after each inversion; usually 0 to 0.2",GH_ParamAccess.item,0.0);
        // Forwarded as entered. The meaning of 0 depends on the node, as the description states.
        p.AddNumberParameter("Thickness","T","Optional signed surface thickness; 0 uses the classic abs(z.z) surface",GH_ParamAccess.item,0.01);
        p.AddColourParameter("Color","C","Color",GH_ParamAccess.item,Color.Plum);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p)=>p.AddGenericParameter("SDF","S","Field",GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess d)
    {
        int it=14; double scale=1,r2=.5,dt=0,th=0.01; RhinoVector3d box=new(0.924,0.924,1.3),off=new(0,0,1),rot=RhinoVector3d.Zero; Color c=Color.Plum;
        if(!d.GetData(0,ref it)||!d.GetData(1,ref scale)||!d.GetData(2,ref box)||!d.GetData(3,ref r2)||!d.GetData(4,ref off)||!d.GetData(5,ref rot)||!d.GetData(6,ref dt)||!d.GetData(7,ref th)||!d.GetData(8,ref c)) return;

        // The first release used different defaults (8 iterations, unit box, R2 of 1, offset 0.1, 0.2, 0.3).
        // If those inputs are unwired and still hold them, use the classic Kleinian parameters.
        if (Params.Input.Take(5).All(x => x.SourceCount == 0) && it == 8 && Math.Abs(scale - 1) < 1e-9 && Math.Abs(box.X - 1) < 1e-9 && Math.Abs(box.Y - 1) < 1e-9 && Math.Abs(box.Z - 1) < 1e-9 && Math.Abs(r2 - 1) < 1e-9 && Math.Abs(off.X - 0.1) < 1e-9 && Math.Abs(off.Y - 0.2) < 1e-9 && Math.Abs(off.Z - 0.3) < 1e-9)
        {
            // The remap needs inputs 0 to 4 to be unwired and every one of those values to match.
            // Scale is checked but kept, while iterations, box, R2 and offset are replaced.
            // Rotation, DE tweak, thickness and colour are never checked.
            it = 14;
            box = new(0.924,0.924,1.3);
            r2 = 0.5;
            off = new(0,0,1);
        }

        // Rotation is converted from degrees with π/180. Box, offset and colour go through
        // ToNumerics, and the remaining numbers are narrowed to float.
        d.SetData(0,new PseudoKleinianNode(it,(float)scale,ComponentUtil.ToNumerics(box),(float)r2,
            ComponentUtil.ToNumerics(off),ComponentUtil.ToNumerics(c),ComponentUtil.ToNumerics(rot * (Math.PI/180)),(float)dt,(float)th));
    }
}
