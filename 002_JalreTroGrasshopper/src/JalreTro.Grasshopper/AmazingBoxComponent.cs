/*
 * Exposes a Mandelbox fractal field as a Grasshopper component. Nine item inputs are registered,
 * read back by index in SolveInstance, and packed into one MandelboxNode on the generic SDF
 * output. RegisterInputParams and SolveInstance must agree on input order, because every value is
 * fetched by its position.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using Rhino.Geometry;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

public sealed class AmazingBoxComponent : GH_Component
{
    public AmazingBoxComponent()
        : base("Amazing Box", "ABox", "The original Amazing Box: a 3D Mandelbox with Julia/c-pixel controls.", "Fractal SDF", "04 Fractals")
    { }

    /// <summary>
    /// Grasshopper identifies the component by this GUID in saved definitions, so it must stay
    /// fixed; a new value would orphan existing instances.
    /// </summary>
    public override Guid ComponentGuid => new Guid("cf32f9be-5b69-4711-877f-1e425cbd21a6");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.AmazingBox);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // Registration order fixes the indices 0–8 that SolveInstance reads, so inserting or
        // reordering a parameter here shifts every GetData index.
        p.AddIntegerParameter("Iterations", "I", "Iteration count", GH_ParamAccess.item, 12);
        p.AddNumberParameter("Scale", "S", "Signed scale", GH_ParamAccess.item, -1.5);
        p.AddNumberParameter("Fold", "F", "3D box-fold extent", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Min Radius", "Rmin", "Inner sphere fold", GH_ParamAccess.item, 0.5);
        p.AddNumberParameter("Fixed Radius", "Rfix", "Outer sphere fold", GH_ParamAccess.item, 1.0);
        p.AddVectorParameter("Julia C", "J", "c-pixel offset or fixed Julia C", GH_ParamAccess.item, Vector3d.Zero);
        p.AddBooleanParameter("Julia Mode", "JM", "Use fixed Julia C", GH_ParamAccess.item, false);
        p.AddVectorParameter("Rotation", "R", "Per-iteration XYZ rotation in degrees", GH_ParamAccess.item, Vector3d.Zero);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.MediumPurple);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) =>
        p.AddGenericParameter("SDF", "S", "Amazing Box field", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess d)
    {
        int it = 12; double s = -1.5, f = 1, rmin = .5, rfix = 1;
        Vector3d j = Vector3d.Zero, rot = Vector3d.Zero; bool julia = false; Color c = Color.MediumPurple;
        // Reading stops at the first input that yields no data, and the method then returns
        // without setting any output.
        if (!d.GetData(0, ref it) || !d.GetData(1, ref s) || !d.GetData(2, ref f) ||
            !d.GetData(3, ref rmin) || !d.GetData(4, ref rfix) || !d.GetData(5, ref j) ||
            !d.GetData(6, ref julia) || !d.GetData(7, ref rot) || !d.GetData(8, ref c)) return;
        // Doubles are narrowed to float for the node. Rotation goes from degrees to radians, so
        // (90,0,0) becomes about (1.5708,0,0). The three default arguments are left at their type
        // defaults.
        d.SetData(0, new MandelboxNode(it,(float)s,(float)f,(float)rmin,(float)rfix,
            ComponentUtil.ToNumerics(j),ComponentUtil.ToNumerics(c),
            default,default,default,ComponentUtil.ToNumerics(rot) * (float)(Math.PI / 180.0),julia));
    }
}
