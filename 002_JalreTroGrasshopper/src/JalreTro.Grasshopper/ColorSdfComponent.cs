/*
 * Gives an incoming SDF field a base color by wrapping it in a ColorNode. The input is unwrapped
 * from any Grasshopper object wrappers, and a value that is not an ISdfNode is rejected with an
 * error. The Drawing color is turned into 0–1 RGB floats.
 */
using Grasshopper.Kernel;
using JalreTro.Core;
using System;
using System.Drawing;

namespace JalreTro.Grasshopper;

public sealed class ColorSdfComponent : GH_Component
{
    public ColorSdfComponent()
        : base("Color SDF", "Color", "Assign a base color before combining fields; smooth operations blend child colors.", "Fractal SDF", "07 Materials") {}
    public override Guid ComponentGuid => new Guid("bc242b7d-b9cb-426c-8c12-b1087f45781d");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Color);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Field", "F", "SDF field", GH_ParamAccess.item);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, System.Drawing.Color.White);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "Colored SDF", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da)
    {
        object x = null; Color c = Color.White;
        if (!da.GetData(0, ref x) || !da.GetData(1, ref c)) return;
        // Unwrap removes nested GH_ObjectWrapper layers and returns null for anything that is not
        // a field, including a null input.
        ISdfNode f = ComponentUtil.Unwrap(x);
        if (f is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input is not a Fractal SDF field."); return; }
        da.SetData(0, new ColorNode(f, ComponentUtil.ToNumerics(c)));
    }
}
