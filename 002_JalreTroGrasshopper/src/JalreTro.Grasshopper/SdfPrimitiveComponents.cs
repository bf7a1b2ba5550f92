/*
 * Provides four Grasshopper components, each building one analytic distance-field primitive:
 * ellipsoid, rounded cylinder, capped torus and square pyramid. Each SolveInstance starts its
 * locals at the registered defaults and reads inputs by position in registration order. It returns
 * without output if any read fails. Otherwise it narrows doubles to float, converts colors and
 * vectors to System.Numerics, and constructs the node. The Exposure overrides only choose which
 * ribbon tier a component appears in.
 */
using System;
using Grasshopper.Kernel;
using Rhino.Geometry;
using JalreTro.Core;

namespace JalreTro.Grasshopper
{
    public sealed class EllipsoidComponent : GH_Component
    {
        public EllipsoidComponent() : base("SDF Ellipsoid", "Ellipsoid", "Analytic ellipsoid distance primitive.", "Fractal SDF", "01 Primitives") { }
        /// <summary>
        /// Grasshopper reconnects saved definitions to each component by its GUID, so the four
        /// GUIDs in this file must stay unique and unchanged.
        /// </summary>
        public override Guid ComponentGuid => new Guid("39b8e20f-f8dc-4ec5-a8b0-df270e8b8e41");
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.Ellipsoid);
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // The whole Radii vector is converted in one step, so each component of it is one
            // semi-axis. Zero or negative components are not checked here.
            p.AddVectorParameter("Radii", "R", "XYZ semi-axis radii", GH_ParamAccess.item, new Vector3d(1, 1, 1));
            p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, System.Drawing.Color.CadetBlue);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF", "S", "Field", GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess d)
        {
            var r = new Vector3d(1,1,1); var c = System.Drawing.Color.CadetBlue;
            if (!d.GetData(0, ref r) || !d.GetData(1, ref c)) return;
            d.SetData(0, new EllipsoidNode(r.ToNumerics(), c.ToNumerics()));
        }
    }

    public sealed class RoundedCylinderComponent : GH_Component
    {
        public RoundedCylinderComponent() : base("SDF Rounded Cylinder", "RCylinder", "Capped cylinder with filleted rim.", "Fractal SDF", "01 Primitives") { }
        /// <summary>
        /// Quarternary places this component in the fourth ribbon group of its subcategory, while
        /// the ellipsoid and capped torus keep the default tier.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        public override Guid ComponentGuid => new Guid("0b6bb0f2-1c23-4fce-a969-8514f2623337");
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.RoundedCylinder);
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddNumberParameter("Radius", "R", "Outer radius", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Half Height", "H", "Outer half height", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Round", "K", "Rim radius", GH_ParamAccess.item, .15);
            p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, System.Drawing.Color.SteelBlue);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF", "S", "Field", GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess d)
        {
            double r = 1, h = 1, k = .15; var c = System.Drawing.Color.SteelBlue;
            if (!d.GetData(0, ref r) || !d.GetData(1, ref h) || !d.GetData(2, ref k) || !d.GetData(3, ref c)) return;
            // Radius, half height and rim radius are passed in input order after float narrowing.
            // Round is not checked against Radius or Half Height here.
            d.SetData(0, new RoundedCylinderNode((float)r, (float)h, (float)k, c.ToNumerics()));
        }
    }

    public sealed class CappedTorusComponent : GH_Component
    {
        public CappedTorusComponent() : base("SDF Capped Torus", "CTorus", "Torus segment capped by an angular plane pair.", "Fractal SDF", "01 Primitives") { }
        public override Guid ComponentGuid => new Guid("cd158eed-a3d1-4c2d-9a9d-1d0af3768c58");
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.CappedTorus);
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddNumberParameter("Major Radius", "R", "Loop radius", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Minor Radius", "r", "Tube radius", GH_ParamAccess.item, .2);
            p.AddNumberParameter("Cap Angle", "A", "Cap angle in degrees", GH_ParamAccess.item, 45);
            p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, System.Drawing.Color.MediumPurple);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF", "S", "Field", GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess d)
        {
            // The local a holds the tube radius, not an angle; ang holds the cap angle.
            double r = 1, a = .2, ang = 45; var c = System.Drawing.Color.MediumPurple;
            if (!d.GetData(0, ref r) || !d.GetData(1, ref a) || !d.GetData(2, ref ang) || !d.GetData(3, ref c)) return;
            // Cap Angle reaches CappedTorusNode still in degrees. The fold transform reader, by
            // contrast, converts its angles to radians.
            d.SetData(0, new CappedTorusNode((float)r, (float)a, (float)ang, c.ToNumerics()));
        }
    }

    public sealed class SquarePyramidComponent : GH_Component
    {
        public SquarePyramidComponent() : base("SDF Square Pyramid", "Pyramid", "Square-base pyramid with apex along local +Z.", "Fractal SDF", "01 Primitives") { }
        /// <summary>
        /// Tertiary places the pyramid in the third ribbon group, ahead of the quarternary rounded
        /// cylinder.
        /// </summary>
        public override GH_Exposure Exposure => GH_Exposure.tertiary;
        public override Guid ComponentGuid => new Guid("c0f7f9af-cfd0-4ae1-bc0f-8d05b928d7ae");
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.Pyramid);
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddNumberParameter("Base Half Size", "B", "Half side length of the square base", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Half Height", "H", "Half height; apex is at +H", GH_ParamAccess.item, 1);
            p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, System.Drawing.Color.Peru);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF", "S", "Field", GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess d)
        {
            double b = 1, h = 1; var c = System.Drawing.Color.Peru;
            if (!d.GetData(0, ref b) || !d.GetData(1, ref h) || !d.GetData(2, ref c)) return;
            // Base half size and half height are passed in that order after float narrowing.
            d.SetData(0, new SquarePyramidNode((float)b, (float)h, c.ToNumerics()));
        }
    }
}
