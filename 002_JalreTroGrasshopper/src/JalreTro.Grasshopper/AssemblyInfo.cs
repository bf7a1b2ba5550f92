using System;
using System.Drawing;
using Grasshopper.Kernel;

namespace JalreTro.Grasshopper;

public sealed class FractalSdfAssemblyInfo : GH_AssemblyInfo
{
    public override string Name => "Fractal SDF";
    public override Bitmap Icon => IconFactory.Get(ComponentIcon.RayMarch);
    public override string Description => "Composable SDF and fractal fields with ray-marched preview and renderable mesh output.";
    public override Guid Id => new Guid("24c8a0e0-86e5-4aaf-846e-a68e8779f2bf");
    public override string AuthorName => "Fractal SDF";
    public override string AuthorContact => "";
    public override string Version => "0.5.0";
}
