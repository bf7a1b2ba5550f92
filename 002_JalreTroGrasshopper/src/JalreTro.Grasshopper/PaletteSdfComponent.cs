/*
 * Colors a field with a two-color orbit palette by wrapping it in a PaletteNode. Inputs are read
 * by index 0–5 in registration order. The field is unwrapped and checked, both colors become 0–1
 * RGB, and the trap channel is clamped before the node is built. Frequency and phase pass through
 * unclamped, narrowed to float.
 */
using Grasshopper.Kernel;
using JalreTro.Core;
using System;
using System.Drawing;

namespace JalreTro.Grasshopper;

public sealed class PaletteSdfComponent : GH_Component
{
    public PaletteSdfComponent()
        : base("Orbit Palette (Legacy)", "Palette", "Legacy two-color orbit palette. Prefer Material Ramp SDF with Mask Mode 3 (Orbit Trap), which also controls physical material channels.", "Fractal SDF", "07 Materials") {}
    public override Guid ComponentGuid => new Guid("7e077462-64f1-4fb0-aab7-496e82347d74");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Palette);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Field", "F", "SDF field", GH_ParamAccess.item);
        // The channel is an index where 0–2 select X, Y, Z and 3 selects radius, which is the
        // default.
        p.AddIntegerParameter("Trap Channel", "T", "0 X, 1 Y, 2 Z, 3 radius", GH_ParamAccess.item, 3);
        p.AddNumberParameter("Frequency", "F", "Palette frequency", GH_ParamAccess.item, 8);
        p.AddNumberParameter("Phase", "P", "Palette phase in radians", GH_ParamAccess.item, 0);
        p.AddColourParameter("Color A", "A", "First color", GH_ParamAccess.item, System.Drawing.Color.MidnightBlue);
        p.AddColourParameter("Color B", "B", "Second color", GH_ParamAccess.item, System.Drawing.Color.Gold);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "Palette-colored SDF", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da)
    {
        object x = null; Color a = Color.MidnightBlue, b = Color.Gold; int ch = 3; double f = 8, p = 0;
        // The GetData chain stops at the first input that fails, so a missing field or color ends
        // the solve with no output.
        if (!da.GetData(0, ref x) || !da.GetData(1, ref ch) || !da.GetData(2, ref f) || !da.GetData(3, ref p) || !da.GetData(4, ref a) || !da.GetData(5, ref b)) return;
        ISdfNode field = ComponentUtil.Unwrap(x);
        if (field is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Input is not a Fractal SDF field."); return; }
        // Math.Clamp keeps the channel in the range 0–3, so -1 becomes 0 and 7 becomes 3. The node
        // therefore never receives an unknown channel.
        da.SetData(0, new PaletteNode(field, ComponentUtil.ToNumerics(a), ComponentUtil.ToNumerics(b), Math.Clamp(ch,0,3), (float)f, (float)p));
    }
}
