/*
 * Grasshopper component that reads an SDF field and a boundary SDF, with a repeat count and a
 * Contain flag. It unwraps both SDF inputs to ISdfNode and outputs an SdfBoundaryFoldNode built
 * from them. No folding happens in this file; the iteration count is also passed on unclamped.
 */
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

public sealed class SdfBoundaryFoldComponent : GH_Component
{
    public SdfBoundaryFoldComponent()
        : base("SDF Boundary Fold", "SDF Fold", "Fold a field back inside a Sphere, Box, Plane, Torus, Capsule, or Cylinder SDF boundary. Planes fold exactly; curved boundaries reflect along their SDF normal.", "Fractal SDF", "06 Folding") { }

    public override Guid ComponentGuid => new("d18787b1-1ec2-42f4-8e6f-7dfaa31f5a50");
    protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.SdfBoundaryFold);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Field", "F", "SDF/fractal to fold", GH_ParamAccess.item);
        p.AddGenericParameter("Boundary", "B", "Primitive SDF used as the folding boundary", GH_ParamAccess.item);
        p.AddIntegerParameter("Iterations", "I", "Repeated boundary folds", GH_ParamAccess.item, 1);
        p.AddBooleanParameter("Contain", "C", "Keep only the boundary interior after folding", GH_ParamAccess.item, true);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "Folded field", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess da)
    {
        object? fieldGoo = null;
        object? boundaryGoo = null;
        int iterations = 1; bool contain = true;
        // All four inputs must read. Contain defaults to true, so the output is clipped to the
        // boundary interior unless it is turned off.
        if (!da.GetData(0, ref fieldGoo) || !da.GetData(1, ref boundaryGoo) || !da.GetData(2, ref iterations) || !da.GetData(3, ref contain)) return;
        ISdfNode? field = ComponentUtil.Unwrap(fieldGoo);
        ISdfNode? boundary = ComponentUtil.Unwrap(boundaryGoo);
        // Unwrap yields null for anything that is not an SDF node, so wiring non-field data into
        // either input ends the solve with this error.
        if (field is null || boundary is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Field and Boundary must both be Fractal SDF fields."); return; }
        da.SetData(0, new SdfBoundaryFoldNode(field, boundary, iterations, contain));
    }
}
