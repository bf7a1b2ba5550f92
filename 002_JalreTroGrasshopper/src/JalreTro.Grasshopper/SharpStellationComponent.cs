/*
 * Grasshopper component that builds a circular-cone spike field node from a symmetry index, core
 * radius, spike length, base ratio and colour. SolveInstance reads the five inputs by index and
 * returns without output if any read fails. Otherwise it passes the values to SharpStellationNode
 * as floats, along with the converted colour.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

public sealed class SharpStellationComponent : GH_Component
{
    public SharpStellationComponent() : base("SDF Cone Spikes", "ConeSpikes", "Artistic circular-cone spike field. This is intentionally retained as a style variant; it is not a topologically regular Kepler-Poinsot polyhedron.", "Fractal SDF", "02 Polyhedra") { }
    public override Guid ComponentGuid => new("0d3bb0f7-32db-42b1-aa1d-90fa6e1ab917");
    public override GH_Exposure Exposure => GH_Exposure.quarternary;
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.ConeSpikes);
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        // The symmetry choice is an integer code of 0, 1 or 2, as its description states. It is
        // forwarded without being checked here.
        p.AddIntegerParameter("Symmetry", "Y", "0 Tetrahedral; 1 Octahedral; 2 Icosahedral", GH_ParamAccess.item, 2);
        p.AddNumberParameter("Radius", "R", "Core radius", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Amplitude", "A", "Sharp spike length", GH_ParamAccess.item, 0.8);
        p.AddNumberParameter("Base Ratio", "B", "Spike base width relative to radius", GH_ParamAccess.item, 0.8);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.MediumPurple);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "GPU circular-cone spike field", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess d)
    {
        // The local defaults match the registered ones, for example symmetry 2 and amplitude 0.8.
        int symmetry = 2; double r = 1, a = .8, b = .8; Color c = Color.MediumPurple;
        if (!d.GetData(0, ref symmetry) || !d.GetData(1, ref r) || !d.GetData(2, ref a) || !d.GetData(3, ref b) || !d.GetData(4, ref c)) return;
        d.SetData(0, new SharpStellationNode(symmetry, (float)r, (float)a, (float)b, ComponentUtil.ToNumerics(c)));
    }
}
