/*
 * Packages a color mode, a gradient of up to eight colors and fallback material values (metallic,
 * roughness, transmission, IOR) into a RayMarchDisplay record and outputs it wrapped in
 * GH_ObjectWrapper. The capture and preview components unwrap that record from their Display input
 * and use RayMarchDisplay.Default when none arrives.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

/// <summary>
/// Gradient is an array, so record equality compares it by reference rather than by contents; the
/// Default palette divides 0–255 channel values by 255 to give 0–1 components.
/// </summary>
public sealed record RayMarchDisplay(JalreTro.Core.ColorMode ColorMode, System.Numerics.Vector3[] Gradient, float Metallic, float Roughness, float Transmission, float Ior)
{
    // Display palette and the component's global neutral fallback material.
    public static RayMarchDisplay Default { get; } = new(
        JalreTro.Core.ColorMode.Material,
        new[]
        {
            new System.Numerics.Vector3(25/255f, 48/255f, 145/255f),
            new System.Numerics.Vector3(20/255f, 190/255f, 215/255f),
            new System.Numerics.Vector3(244/255f, 220/255f, 80/255f),
            new System.Numerics.Vector3(238/255f, 80/255f, 135/255f)
        },
        0f, .5f, 0f, 1.45f);
}

public sealed class RayMarchDisplayComponent : GH_Component
{
    public RayMarchDisplayComponent()
        : base("Ray March Display", "Display",
               "One-wire display palette and global fallback material. Material SDF/Ramp overrides M/R/TR/IOR per branch.", "Fractal SDF", "08 Rendering") { }
    public override Guid ComponentGuid => new("75862795-7cc4-44ff-932e-99aa64dd9289");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.RayMarchDisplay);

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddIntegerParameter("Color Mode", "CM", "0 Material, 1 Normal, 2 Position, 3 Orbit trap, 4 Step bands", GH_ParamAccess.item, 0);
        p.AddColourParameter("Gradient Colors", "G", "Optional 2 to 8 colour remap palette", GH_ParamAccess.list);
        p.AddNumberParameter("Metallic", "M", "Fallback metallic", GH_ParamAccess.item, 0);
        p.AddNumberParameter("Roughness", "R", "Fallback roughness", GH_ParamAccess.item, .5);
        p.AddNumberParameter("Transmission", "TR", "Fallback transmission", GH_ParamAccess.item, 0);
        p.AddNumberParameter("IOR", "IOR", "Fallback index of refraction", GH_ParamAccess.item, 1.45);
        // Only Gradient Colors is optional; every other input has a default value.
        p[1].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p) =>
        p.AddGenericParameter("Display", "D", "Connect to Ray March D", GH_ParamAccess.item);

    protected override void SolveInstance(IGH_DataAccess d)
    {
        int mode = 0;
        double m = 0, r = .5, transmission = 0, ior = 1.45;
        var colors = new List<Color>();
        // Any failed scalar read returns without producing a Display record.
        if (!d.GetData(0, ref mode) || !d.GetData(2, ref m) || !d.GetData(3, ref r)
            || !d.GetData(4, ref transmission) || !d.GetData(5, ref ior)) return;
        // The list read's result is discarded, so an empty or unconnected palette still yields a
        // record with an empty Gradient array.
        _ = d.GetDataList(1, colors);
        // Clamps: mode 0–4 (7 becomes 4, Step bands), metallic and transmission 0–1, roughness
        // 0.02–1, IOR 1–3; colors beyond the eighth are dropped.
        d.SetData(0, new GH_ObjectWrapper(new RayMarchDisplay(
            (ColorMode)Math.Clamp(mode, 0, 4), colors.Take(8).Select(ComponentUtil.ToNumerics).ToArray(),
            (float)Math.Clamp(m, 0, 1), (float)Math.Clamp(r, .02, 1), (float)Math.Clamp(transmission, 0, 1), (float)Math.Clamp(ior, 1, 3))));
    }
}
