/*
 * Turns the inside of an SDF field into an adjustable fBm cloud density by wrapping it in a
 * VolumeNode. All eight inputs are read in registration order. The field is unwrapped and rejected
 * with an error if it is not an ISdfNode. Then the numbers are narrowed to float and the threshold
 * is clamped before the node is built.
 */
using Grasshopper.Kernel;
using JalreTro.Core;
using System;
using System.Drawing;

namespace JalreTro.Grasshopper;

public sealed class VolumeSdfComponent : GH_Component
{
    public VolumeSdfComponent()
        : base("SDF Cloud Volume", "Volume", "Turn the inside of any SDF/fractal into an adjustable fBm cloud density.", "Fractal SDF", "07 Materials") {}
    public override Guid ComponentGuid => new Guid("8b34443f-a1ea-4e39-b7e1-f34ced42fe3d");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Volume);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Field", "F", "SDF field defining the cloud volume", GH_ParamAccess.item);
        p.AddNumberParameter("Density", "D", "Volume density", GH_ParamAccess.item, 3.0);
        p.AddNumberParameter("Edge Width", "E", "Soft interior edge width", GH_ParamAccess.item, 0.25);
        p.AddIntegerParameter("Octaves", "O", "fBm octaves", GH_ParamAccess.item, 4);
        p.AddNumberParameter("Noise Scale", "N", "Noise frequency", GH_ParamAccess.item, 1.5);
        p.AddNumberParameter("Threshold", "T", "Cloud coverage threshold 0..1", GH_ParamAccess.item, 0.25);
        p.AddBooleanParameter("Keep Surface", "S", "Also render the original surface", GH_ParamAccess.item, false);
        p.AddBooleanParameter("Unsigned Fractal", "UF", "Use a distance-shell density for Mandelbulb/Mandelbox/IFS fields without a signed interior.", GH_ParamAccess.item, false);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) =>
        p.AddGenericParameter("Field", "F", "Volumetric field for Ray March Preview", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess da)
    {
        // The variable margin holds the Edge Width input. Every default matches its registered
        // default.
        object x = null; double density = 3.0, margin = 0.25, ns = 1.5, th = 0.25; int oct = 4;
        bool keep = false, unsigned = false;
        // The reads short-circuit, so the first input that fails ends the solve and no volume
        // field is produced.
        if (!da.GetData(0, ref x) || !da.GetData(1, ref density) || !da.GetData(2, ref margin) ||
            !da.GetData(3, ref oct) || !da.GetData(4, ref ns) || !da.GetData(5, ref th) || !da.GetData(6, ref keep) || !da.GetData(7, ref unsigned)) return;
        JalreTro.Core.ISdfNode f = ComponentUtil.Unwrap(x);
        if (f is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error,"Input is not a Fractal SDF field."); return; }
        // VolumeNode takes noise scale before octaves, which is the reverse of the input order.
        // The threshold is clamped to 0–0.999, so 1.5 becomes 0.999 and -0.2 becomes 0. Density,
        // edge width, octaves and noise scale are passed through unclamped.
        da.SetData(0, new VolumeNode(f, (float)density, (float)margin, (float)ns, oct, (float)Math.Clamp(th,0,0.999), keep, unsigned));
    }
}
