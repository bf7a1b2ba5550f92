/*
 * Publishes one Catalan polyhedron field as a Grasshopper component. It reads the type index,
 * handedness, radius, round amount and color, narrows the numbers to float and converts the color
 * to 0–1 RGB. It then asks CatalanPolyhedra.Create for the field and sends the result to the
 * single generic output.
 */
using Grasshopper.Kernel;
using System;
using System.Drawing;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

public sealed class CatalanPolyhedraComponent : GH_Component
{
    public override GH_Exposure Exposure => GH_Exposure.secondary;

    public CatalanPolyhedraComponent()
        : base("SDF Catalan Polyhedra", "Catalan", "GPU Catalan duals of the Archimedean presets: 0 Triakis Tetrahedron; 1 Rhombic Dodecahedron; 2 Triakis Octahedron; 3 Tetrakis Hexahedron; 4 Deltoidal Icositetrahedron; 5 Rhombic Triacontahedron; 6 Pentakis Dodecahedron; 7 Triakis Icosahedron; 8 Disdyakis Dodecahedron; 9 Deltoidal Hexecontahedron; 10 Disdyakis Triacontahedron; 11 Pentagonal Icositetrahedron; 12 Pentagonal Hexecontahedron.", "Fractal SDF", "02 Polyhedra") { }

    public override Guid ComponentGuid => new Guid("8fda9c43-813a-4695-9ed5-2d2fd8f2cbeb");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Catalan);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Type", "T", "0 Triakis Tetrahedron; 1 Rhombic Dodecahedron; 2 Triakis Octahedron; 3 Tetrakis Hexahedron; 4 Deltoidal Icositetrahedron; 5 Rhombic Triacontahedron; 6 Pentakis Dodecahedron; 7 Triakis Icosahedron; 8 Disdyakis Dodecahedron; 9 Deltoidal Hexecontahedron; 10 Disdyakis Triacontahedron; 11 Pentagonal Icositetrahedron; 12 Pentagonal Hexecontahedron.", GH_ParamAccess.item, 1);
        // Handedness is read second but passed last to Create, after the color, so the argument
        // order does not follow the input order.
        p.AddIntegerParameter("Handedness", "H", "0 or 1. Selects the matching chiral Catalan dual for snub types.", GH_ParamAccess.item, 0);
        p.AddNumberParameter("Radius", "R", "Dual scale / approximate circumscribed radius", GH_ParamAccess.item, 1);
        p.AddNumberParameter("Round", "K", "SDF inset/round amount", GH_ParamAccess.item, 0);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.Teal);
    }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "GPU polyhedron field", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess d)
    {
        // These locals start at the registered defaults, so a GetData call that leaves one
        // untouched still leaves a sensible value.
        int t = 1, h = 0;
        double r = 1, k = 0; Color c = Color.Teal;
        // The chain short-circuits: the first input that fails to read ends the solve before any
        // later input is read, and no output is set.
        if (!d.GetData(0, ref t) || !d.GetData(1, ref h) || !d.GetData(2, ref r) || !d.GetData(3, ref k) || !d.GetData(4, ref c)) return;
        // An ArgumentException thrown by Create becomes an error message on the component, and the
        // output stays empty. Other exception types are not caught here.
        try { d.SetData(0, CatalanPolyhedra.Create(t, (float)r, (float)k, ComponentUtil.ToNumerics(c), h)); }
        catch (ArgumentException ex) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, ex.Message); }
    }
}
