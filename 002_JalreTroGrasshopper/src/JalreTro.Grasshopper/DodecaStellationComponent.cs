/*
 * Outputs a closed solid made of pentagonal face spikes on a dodecahedron. The radius, apex
 * extension, shell thickness and color are read, narrowed to float, and handed to
 * RegularStarPolyhedra.DodecaFaceSpikes. No argument checking or exception handling happens here,
 * so any validation is left to that factory.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

public sealed class DodecaStellationComponent : GH_Component
{
    public DodecaStellationComponent()
        : base("SDF Dodeca Face Spikes", "DodecaSpikes", "Twelve symmetric pentagonal pyramids on a dodecahedron. This artistic face-spike construction is not a mathematical stellation.", "Fractal SDF", "02 Polyhedra")
    { }

    public override Guid ComponentGuid => new Guid("ea6732a1-1a13-4bb5-8e1b-0b1bfa62b9cb");
    /// <summary>
    /// Quarternary puts the component in the fourth exposure group of the "02 Polyhedra" panel.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.DodecaFaceSpikes);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Radius", "R", "Circumradius", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Extension", "E", "Face apex extension", GH_ParamAccess.item, 0.70);
        p.AddNumberParameter("Thickness", "H", "Shell thickness", GH_ParamAccess.item, 0.035);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.MediumPurple);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) =>
        p.AddGenericParameter("SDF", "S", "Closed GPU dodecahedral face-spike solid", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess d)
    {
        double r = 1, e = 0.70, h = 0.035; Color c = Color.MediumPurple;
        // If any input fails to read, the solve returns before the factory is called and the
        // output is left unset.
        if (!d.GetData(0, ref r) || !d.GetData(1, ref e) || !d.GetData(2, ref h) || !d.GetData(3, ref c)) return;
        d.SetData(0, RegularStarPolyhedra.DodecaFaceSpikes((float)r,(float)e,(float)h,ComponentUtil.ToNumerics(c)));
    }
}
