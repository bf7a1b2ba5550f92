/*
 * Defines three Grasshopper components that turn input values into GPU signed-distance-field nodes
 * from JalreTro.Core. Each SolveInstance reads its inputs by index in registration order and
 * returns without setting any output if a read fails. Otherwise it narrows doubles to float,
 * converts colours and vectors with ComponentUtil.ToNumerics, and writes a new node to output 0.
 * The symmetry compound is the only one that takes another field. It unwraps the incoming object
 * into an ISdfNode and reports an error when that gives null.
 */
using System;
using System.Drawing;
using Grasshopper.Kernel;
using JalreTro.Core;
using Rhino.Geometry;

namespace JalreTro.Grasshopper;

public sealed class SolidAngleComponent : GH_Component
{
    public SolidAngleComponent() : base("SDF Solid Angle", "SolidAngle", "Finite cone/solid-angle SDF aligned to +Z.", "Fractal SDF", "01 Primitives") { }
    /// <summary>
    /// Grasshopper identifies the component in saved definitions by this GUID, so changing it
    /// breaks existing files that use the component.
    /// </summary>
    public override Guid ComponentGuid => new("e05d2ce6-3024-46f3-9f12-12cc79384750");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.SolidAngle);
    /// <summary>
    /// Registration order fixes the indices 0, 1 and 2 that GetData uses in SolveInstance. The
    /// defaults given here are what those inputs hold when nothing is wired.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager p)
    { p.AddNumberParameter("Radius", "R", "Maximum radius", GH_ParamAccess.item, 1.0); p.AddNumberParameter("Half Angle", "A", "Half angle in degrees", GH_ParamAccess.item, 30.0); p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.Teal); }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "GPU field", GH_ParamAccess.item);
    /// <summary>
    /// The half angle is passed in degrees as entered, so the default 30 reaches SolidAngleNode as
    /// 30f.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess d)
    { double r = 1, a = 30; Color c = Color.Teal; if (!d.GetData(0, ref r) || !d.GetData(1, ref a) || !d.GetData(2, ref c)) return; d.SetData(0, new SolidAngleNode((float)r, (float)a, ComponentUtil.ToNumerics(c))); }
}

public sealed class SuperquadricComponent : GH_Component
{
    public SuperquadricComponent() : base("SDF Superquadric", "Superquadric", "GPU superquadric: exponent 2 is ellipsoid, higher values become box-like, lower values become diamond-like.", "Fractal SDF", "01 Primitives") { }
    public override Guid ComponentGuid => new("f4aa12ed-7edc-46b1-b022-a9055ea30535");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.Superquadric);
    protected override void RegisterInputParams(GH_InputParamManager p)
    { p.AddVectorParameter("Radii", "R", "XYZ radii", GH_ParamAccess.item, new Vector3d(1,1,1)); p.AddNumberParameter("Exponent", "E", "2 ellipsoid; >2 box-like; <2 diamond-like", GH_ParamAccess.item, 2.0); p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, Color.Teal); }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "GPU field", GH_ParamAccess.item);
    /// <summary>
    /// The local defaults, radii (1,1,1) and exponent 2, match the registered defaults and only
    /// hold until GetData overwrites them.
    /// </summary>
    protected override void SolveInstance(IGH_DataAccess d)
    { Vector3d radii = new(1,1,1); double exponent = 2; Color c = Color.Teal; if (!d.GetData(0, ref radii) || !d.GetData(1, ref exponent) || !d.GetData(2, ref c)) return; d.SetData(0, new SuperquadricNode(ComponentUtil.ToNumerics(radii), (float)exponent, ComponentUtil.ToNumerics(c))); }
}

public sealed class SymmetryCompoundComponent : GH_Component
{
    public SymmetryCompoundComponent() : base("SDF Symmetry Compound", "Compound", "Finite rotational or dihedral GPU compound of one SDF around Z. Transform input first to select another axis.", "Fractal SDF", "02 Polyhedra") { }
    /// <summary>
    /// Quinary exposure puts this component in a later ribbon group of the 02 Polyhedra panel than
    /// the tertiary and quaternary components in the sibling files.
    /// </summary>
    public override GH_Exposure Exposure => GH_Exposure.quinary;
    public override Guid ComponentGuid => new("84959118-31c5-43fb-bc89-ea8e3fdd2b0c");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.SymmetryCompound);
    protected override void RegisterInputParams(GH_InputParamManager p)
    { p.AddGenericParameter("Field", "F", "SDF field", GH_ParamAccess.item); p.AddIntegerParameter("Copies", "N", "Rotational copies", GH_ParamAccess.item, 5); p.AddNumberParameter("Twist", "A", "Starting rotation in degrees", GH_ParamAccess.item, 0); p.AddBooleanParameter("Mirror", "M", "Add reflected copies (dihedral symmetry)", GH_ParamAccess.item, false); }
    protected override void RegisterOutputParams(GH_OutputParamManager p) => p.AddGenericParameter("SDF", "S", "Compound GPU field", GH_ParamAccess.item);
    protected override void SolveInstance(IGH_DataAccess d)
    {
        object? obj = null; int copies = 5; double angle = 0; bool mirror = false;
        // Any missing input aborts the solve with no output set, so downstream components receive
        // no data.
        if (!d.GetData(0, ref obj) || !d.GetData(1, ref copies) || !d.GetData(2, ref angle) || !d.GetData(3, ref mirror)) return;
        // Unwrap turns the generic object from input 0 into a core node, and a null result means
        // there is no usable field.
        JalreTro.Core.ISdfNode? child = ComponentUtil.Unwrap(obj);
        if (child is null) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Connect an SDF field."); return; }
        // Copies, twist in degrees and the mirror flag are forwarded as read, with only the twist
        // narrowed to float.
        d.SetData(0, new SymmetryCompoundNode(child, copies, (float)angle, mirror));
    }
}
