/*
 * Builds a Grasshopper component that reads a symmetry index, polygon side count, core radius,
 * spike length, base ratio and color, and outputs the distance field made by
 * FacetStellationNode.Solid. Inputs are read by position in the order they are registered. The
 * node is produced only when all six reads succeed.
 */
using System;
using Grasshopper.Kernel;
using JalreTro.Core;

namespace JalreTro.Grasshopper
{
    public sealed class FacetSpikesComponent : GH_Component
    {
        public FacetSpikesComponent() : base("SDF Facet Spikes", "FacetSpikes", "Bidirectional closed planar-polygon spikes with explicit antipodal pairing. Separate from the exact Kepler-Poinsot family.", "Fractal SDF", "02 Polyhedra") { }
        /// <summary>
        /// Grasshopper uses this GUID to reconnect saved definitions to the component, so changing
        /// it breaks existing files that use it.
        /// </summary>
        public override Guid ComponentGuid => new Guid("9e21b42b-a88c-493d-9c4d-95a2db4a997f");
        public override GH_Exposure Exposure => GH_Exposure.quarternary;
        protected override System.Drawing.Bitmap Icon => IconFactory.Get(ComponentIcon.FacetSpikes);
        protected override void RegisterInputParams(GH_InputParamManager p)
        {
            p.AddIntegerParameter("Symmetry", "Y", "0 tetrahedral; 1 octahedral; 2 icosahedral", GH_ParamAccess.item, 2);
            p.AddIntegerParameter("Sides", "N", "Polygon sides per spike", GH_ParamAccess.item, 5);
            p.AddNumberParameter("Radius", "R", "Core radius", GH_ParamAccess.item, 1.0);
            p.AddNumberParameter("Amplitude", "A", "Spike length", GH_ParamAccess.item, 0.8);
            p.AddNumberParameter("Base Ratio", "B", "Spike base width relative to radius", GH_ParamAccess.item, 0.8);
            p.AddColourParameter("Color", "C", "Base color", GH_ParamAccess.item, System.Drawing.Color.MediumPurple);
        }
        protected override void RegisterOutputParams(GH_OutputParamManager p) { p.AddGenericParameter("SDF", "S", "GPU planar spike field", GH_ParamAccess.item); }
        protected override void SolveInstance(IGH_DataAccess d)
        {
            // The locals start at the same defaults as the registered inputs. The two integers go
            // to the factory unchanged, with no range check here, and the three doubles are
            // narrowed to float.
            int sym = 2, n = 5; double r = 1, a = 0.8, b = 0.8; var c = System.Drawing.Color.MediumPurple;
            if (!d.GetData(0, ref sym) || !d.GetData(1, ref n) || !d.GetData(2, ref r) || !d.GetData(3, ref a) || !d.GetData(4, ref b) || !d.GetData(5, ref c)) return;
            d.SetData(0, FacetStellationNode.Solid(sym, n, (float)r, (float)a, (float)b, c.ToNumerics()));
        }
    }
}
