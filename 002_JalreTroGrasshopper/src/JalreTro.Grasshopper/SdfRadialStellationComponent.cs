/*
 * Builds a Grasshopper component that reads a symmetry index, core radius, spike length, profile
 * exponent and color in registration order, and outputs a RadialStellationNode. If any of the five
 * reads fails, no output is set.
 */
using System;
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper
{
    public sealed class RadialStellationComponent : GH_Component
    {
        public RadialStellationComponent() : base("SDF Radial Spikes", "RadialSpikes", "Rounded radial GPU spike field retained as an artistic style. It is not a mathematical stellation.", "Fractal SDF", "02 Polyhedra") { }
        public override Guid ComponentGuid => new Guid("706bb13f-1ca6-4819-a8f6-8dfcf7141e7c");
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.RadialSpikes);
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            // The default symmetry here is 1, while the facet spike component defaults to 2. The
            // integer is passed to the node unchanged.
            p.AddIntegerParameter("Symmetry", "Y", "0 Tetrahedral; 1 Octahedral; 2 Icosahedral", GH_ParamAccess.item, 1);
            p.AddNumberParameter("Radius", "R", "Core radius", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Amplitude", "A", "Spike length", GH_ParamAccess.item, 0.5);
            p.AddNumberParameter("Sharpness", "K", "Spike profile exponent", GH_ParamAccess.item, 4.0);
            p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, System.Drawing.Color.MediumPurple);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF", "S", "GPU SDF field", GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess d)
        {
            int sym = 1; double r = 1, a = .5, k = 4; var c = System.Drawing.Color.MediumPurple;
            if (!d.GetData(0, ref sym) || !d.GetData(1, ref r) || !d.GetData(2, ref a) || !d.GetData(3, ref k) || !d.GetData(4, ref c)) return;
            // Radius, amplitude and sharpness are narrowed to float and passed in input order.
            // This node is built with its constructor rather than a static factory like the one
            // the facet spikes use.
            d.SetData(0, new RadialStellationNode(sym, (float)r, (float)a, (float)k, c.ToNumerics()));
        }
    }
}
