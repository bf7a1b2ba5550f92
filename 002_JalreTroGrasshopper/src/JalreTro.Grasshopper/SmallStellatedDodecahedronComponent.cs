/*
 * Grasshopper component that produces a small stellated dodecahedron field by delegating to
 * RegularStarPolyhedra.SmallStellatedDodecahedron. It reads circumradius, shell thickness and
 * colour by index, and stops with no output if a read fails. Otherwise it emits the returned node
 * after narrowing the numbers to float.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

/// <summary>
/// Opaque small stellated dodecahedron: a true dodecahedral boundary with twelve raised pentagon tips.
/// </summary>
public sealed class SmallStellatedDodecahedronComponent : GH_Component
{
    public SmallStellatedDodecahedronComponent()
        : base("SDF Small Stellated Dodecahedron", "SmallStarDodeca", "Opaque GPU solid realization of {5/2,5}: a dodecahedral core with twelve exact symmetric pentagonal tips, avoiding overlapping full-face artifacts.", "Fractal SDF", "02 Polyhedra") { }

    public override Guid ComponentGuid => new("6f6d7066-cced-4bff-91a0-97e8b3c7bcbe");
    /// <summary>
    /// Tertiary exposure places it in an earlier ribbon group than the cone-spike and
    /// symmetry-compound components.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.tertiary;
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.SmallStarDodeca);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddNumberParameter("Radius", "R", "Circumradius", GH_ParamAccess.item, 1.0);
        p.AddNumberParameter("Thickness", "H", "Finite ray-marching shell thickness", GH_ParamAccess.item, 0.035);
        p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.MediumPurple);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "GPU regular star-polyhedron shell", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess d)
    {
        double radius = 1, thickness = .035;
        Color color = Color.MediumPurple;
        if (!d.GetData(0, ref radius) || !d.GetData(1, ref thickness) || !d.GetData(2, ref color)) return;
        // Unlike the other components, this one calls no node constructor directly. The factory
        // method decides how the inputs, such as radius 1 and thickness 0.035, become the shape.
        d.SetData(0, RegularStarPolyhedra.SmallStellatedDodecahedron((float)radius, (float)thickness, ComponentUtil.ToNumerics(color)));
    }
}
