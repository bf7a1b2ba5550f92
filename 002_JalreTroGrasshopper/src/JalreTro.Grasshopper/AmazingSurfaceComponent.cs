/*
 * Publishes an AmazingSurfaceNode fractal field to Grasshopper. Eleven item inputs are registered
 * in a fixed order, and SolveInstance fetches them by that same index. It casts the numbers to
 * float, converts the vectors and colour to System.Numerics types, and emits one node on the
 * generic SDF output. Nothing is emitted unless all eleven inputs deliver data.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

public sealed class AmazingSurfaceComponent : GH_Component
{
    public AmazingSurfaceComponent()
        : base("Amazing Surface", "ASurf", "Mandelbulber-style smooth box/sphere fold fractal.", "Fractal SDF", "04 Fractals")
    { }

    public override Guid ComponentGuid => new Guid("c1c5f30b-4bf8-46d3-8c42-80565c05cd90");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.AmazingSurface);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Iterations", "I", "Iteration count", GH_ParamAccess.item, 12);
        p.AddNumberParameter("Scale", "S", "Amazing Surface main scale", GH_ParamAccess.item, -1.5);
        p.AddNumberParameter("Fold", "F", "2D XY box-fold half extent", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Min Radius", "Rmin", "Mandelbulber minR05 parameter", GH_ParamAccess.item, 0.5);
        p.AddNumberParameter("Scale 1", "S1", "Mandelbulber scale1 blend (1 = original)", GH_ParamAccess.item, 1.0);
        // This is index 5, so the cylinder flag is read before the Julia inputs, even though the
        // node constructor takes it last.
        p.AddBooleanParameter("Cylinder Fold", "CF", "True = original XY cylinder inversion; false = full sphere", GH_ParamAccess.item, true);
        p.AddVectorParameter("Julia C", "J", "c-pixel offset or fixed Julia C", GH_ParamAccess.item, Vector3d.Zero);
        p.AddBooleanParameter("Julia Mode", "JM", "Use fixed Julia C rather than c = p", GH_ParamAccess.item, false);
        p.AddVectorParameter("C Scale", "CS", "Swapped c.x/c.y multiplier", GH_ParamAccess.item, new Vector3d(1,1,1));
        p.AddVectorParameter("Rotation", "R", "Per-iteration XYZ rotation in degrees", GH_ParamAccess.item, Vector3d.Zero);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.MediumVioletRed);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) =>
        p.AddGenericParameter("SDF", "S", "Amazing Surface field", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess d)
    {
        int it = 12; double s=-1.5,f=1,rmin=.5,scale1=1;
        // C Scale starts at (1,1,1) and the cylinder flag at true, matching the registered
        // defaults.
        Vector3d j=Vector3d.Zero,c=new(1,1,1),rot=Vector3d.Zero; bool julia=false,cylinder=true; Color col=Color.MediumVioletRed;
        if (!d.GetData(0,ref it)||!d.GetData(1,ref s)||!d.GetData(2,ref f)||!d.GetData(3,ref rmin)||!d.GetData(4,ref scale1)||!d.GetData(5,ref cylinder)||!d.GetData(6,ref j)||!d.GetData(7,ref julia)||!d.GetData(8,ref c)||!d.GetData(9,ref rot)||!d.GetData(10,ref col)) return;
        // The constructor's argument order differs from the input order. Colour and the Julia flag
        // come before rotation, and C Scale and the cylinder flag come last, so match arguments by
        // position when editing. Rotation is converted with π/180, so 180° gives about 3.1416 rad.
        d.SetData(0, new AmazingSurfaceNode(it,(float)s,(float)f,(float)rmin,(float)scale1,ComponentUtil.ToNumerics(j),ComponentUtil.ToNumerics(col),julia,ComponentUtil.ToNumerics(rot)*(float)(Math.PI/180.0),ComponentUtil.ToNumerics(c),cylinder));
    }
}
