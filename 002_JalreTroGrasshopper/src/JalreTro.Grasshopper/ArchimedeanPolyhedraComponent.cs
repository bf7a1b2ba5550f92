/*
 * Wraps ArchimedeanPolyhedra.Create as a Grasshopper component. Five inputs choose an integer
 * solid type, a handedness value, a radius, a rounding amount and a colour. SolveInstance forwards
 * them to the factory and outputs the field it returns. An ArgumentException from the factory
 * becomes an error message on the component instead of an output.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

public sealed class ArchimedeanPolyhedraComponent : GH_Component
{
    /// <summary>
    /// Secondary exposure places the component in the second group of its ribbon panel.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public ArchimedeanPolyhedraComponent()
        : base("SDF Archimedean Polyhedra", "Archimedean", "GPU convex Archimedean solids: 0 Truncated Tetrahedron; 1 Cuboctahedron; 2 Truncated Cube; 3 Truncated Octahedron; 4 Rhombicuboctahedron; 5 Icosidodecahedron; 6 Truncated Dodecahedron; 7 Truncated Icosahedron; 8 Truncated Cuboctahedron; 9 Rhombicosidodecahedron; 10 Truncated Icosidodecahedron; 11 Snub Cube; 12 Snub Dodecahedron. Hand selects either valid chiral form for snub solids.", "Fractal SDF", "02 Polyhedra") { }

    public override Guid ComponentGuid => new Guid("c431757d-7760-4c04-899c-2dc1edb3f82b");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Archimedean);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Type", "T", "0 Truncated Tetrahedron; 1 Cuboctahedron; 2 Truncated Cube; 3 Truncated Octahedron; 4 Rhombicuboctahedron; 5 Icosidodecahedron; 6 Truncated Dodecahedron; 7 Truncated Icosahedron; 8 Truncated Cuboctahedron; 9 Rhombicosidodecahedron; 10 Truncated Icosidodecahedron; 11 Snub Cube; 12 Snub Dodecahedron.", GH_ParamAccess.item, 1);
        // Handedness is passed to the factory as the last argument, after the colour, rather than
        // in input order.
        p.AddIntegerParameter("Handedness", "H", "0 or 1. Only changes the two chiral snub solids.", GH_ParamAccess.item, 0);
        p.AddNumberParameter("Radius", "R", "Circumscribed radius", GH_ParamAccess.item, 1);
        p.AddNumberParameter("Round", "K", "SDF inset/round amount", GH_ParamAccess.item, 0);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.Teal);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "GPU polyhedron field", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess d)
    {
        int t = 1, h = 0;
        double r = 1, k = 0; Color c = Color.Teal;
        if (!d.GetData(0, ref t) || !d.GetData(1, ref h) || !d.GetData(2, ref r) || !d.GetData(3, ref k) || !d.GetData(4, ref c)) return;
        // Radius and round are narrowed to float. Only ArgumentException is caught: it leaves the
        // output unset and shows its message as an Error. Any other exception type propagates out
        // of SolveInstance.
        try { d.SetData(0, ArchimedeanPolyhedra.Create(t, (float)r, (float)k, ComponentUtil.ToNumerics(c), h)); }
        catch (ArgumentException ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
    }
}
