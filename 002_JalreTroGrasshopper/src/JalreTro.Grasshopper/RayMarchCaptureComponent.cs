/*
 * Renders a signed-distance field from the active Rhino viewport's camera into a PNG file and a
 * Bitmap output, but only while the Capture input is true. SolveInstance reads the inputs and
 * returns early with a Ready status while capture is off. It then reads the viewport frustum,
 * optionally derives the output height from the view's aspect, and builds a CameraFrame and
 * RayMarchSettings from the optional Lighting and Display wires. When Use GPU is set it tries the
 * OpenCL renderer first and falls back to the CPU RayMarcher. The returned BGRA buffer is
 * size-checked, copied into a 32bpp bitmap, saved as PNG, and a copy is sent out with a status
 * line.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Types;
using Rhino;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

/// <summary>Renders to a GH Bitmap — no Rhino dialog, no modal popup.</summary>
public sealed class RayMarchCaptureComponent : GH_Component
{
    /// <summary>
    /// The base arguments are name, nickname, description, tab and panel, placing the component on
    /// the Fractal SDF tab's 08 Rendering panel.
    /// </summary>
    public RayMarchCaptureComponent()
        : base("Ray March Capture", "SDF Capture",
               "Render the active Rhino camera's Fractal SDF directly to a full-resolution PNG using GPU when available.",
               "Fractal SDF", "08 Rendering") { }

    /// <summary>
    /// Grasshopper matches saved instances to this component by this fixed identity, so changing it
    /// stops existing definitions from loading it.
    /// </summary>
    public override Guid ComponentGuid => new("bdbd4c36-b33e-4bcb-9a8d-3c573f1e63d2");

    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.RayMarchCapture);

    /// <summary>
    /// Fourteen parameters are registered first, at indices 0–13, so the Optional flags below use
    /// those original indices; Color Mode (7) and Gradient Colors (8) are then removed, leaving
    /// twelve inputs.
    /// </summary>
    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Field", "F", "SDF field", GH_ParamAccess.item);
        p.AddBooleanParameter("Capture", "C", "Set true to write one capture. Set false again before changing parameters for another capture.", GH_ParamAccess.item, false);
        p.AddTextParameter("File Path", "P", "PNG output path", GH_ParamAccess.item,
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "FractalSDF_Capture.png"));
        p.AddIntegerParameter("Width", "W", "Output width in pixels", GH_ParamAccess.item, 3840);
        p.AddIntegerParameter("Height", "H", "Output height in pixels", GH_ParamAccess.item, 2160);
        p.AddIntegerParameter("Steps", "S", "Maximum ray steps", GH_ParamAccess.item, 256);
        p.AddNumberParameter("Step Scale", "SS", "Conservative march-distance multiplier", GH_ParamAccess.item, 0.65);
        p.AddIntegerParameter("Color Mode", "CM", "0 Material, 1 Normal, 2 Position, 3 Orbit trap, 4 Step bands", GH_ParamAccess.item, 0);
        p.AddColourParameter("Gradient Colors", "G", "Optional 2?? color remap palette", GH_ParamAccess.list);
        p.AddBooleanParameter("Transparent Background", "T", "Preserve alpha for later compositing with a Rhino ViewCapture", GH_ParamAccess.item, true);
        p.AddBooleanParameter("Use GPU", "GPU", "Use OpenCL GPU renderer when supported", GH_ParamAccess.item, true);
        p.AddBooleanParameter("Lock View Aspect", "LVA", "Derive output height from the active Rhino viewport. This is the pixel-aligned default.", GH_ParamAccess.item, true);
        p.AddGenericParameter("Lighting", "L", "One-wire Ray March Lighting component", GH_ParamAccess.item);
        p.AddGenericParameter("Display", "D", "Optional one-wire Ray March Display component. Overrides Color Mode and Gradient Colors.", GH_ParamAccess.item);
        // Indices 12 and 13 are Lighting and Display before the removal below; afterwards they
        // become inputs 10 and 11, which SolveInstance reads.
        p[12].Optional = true;
        p[13].Optional = true;

        // Color Mode and Gradient Colors are supplied by the Display input.
        Params.UnregisterInputParameter(Params.Input[8], true);
        // Index 8 is removed before index 7 so that 7 still points at Color Mode; in the reverse
        // order Color Mode would go first and then Transparent Background, shifted down to 8,
        // would be removed instead of Gradient Colors.
        Params.UnregisterInputParameter(Params.Input[7], true);
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
    {
        // Image carries a copy of the saved bitmap wrapped in GH_ObjectWrapper; Status carries the
        // renderer, size and written path, or the Ready text.
        p.AddGenericParameter("Image", "I", "Captured System.Drawing.Bitmap", GH_ParamAccess.item);
        p.AddTextParameter("Status", "S", "Capture status and written path", GH_ParamAccess.item);
    }

    protected override void SolveInstance(IGH_DataAccess da)
    {
        object? input = null;
        bool doCapture = false;
        string path = string.Empty;
        int width = 3840, height = 2160, steps = 256;
        double stepScale = 0.65;
        bool transparent = true;
        bool useGpu = true;
        bool lockViewAspect = true;

        // Indices follow the twelve inputs left after the removal in RegisterInputParams; any
        // failed read ends the solution with no output.
        if (!da.GetData(0, ref input) || !da.GetData(1, ref doCapture) || !da.GetData(2, ref path)
            || !da.GetData(3, ref width) || !da.GetData(4, ref height) || !da.GetData(5, ref steps)
            || !da.GetData(6, ref stepScale) || !da.GetData(7, ref transparent)
            || !da.GetData(8, ref useGpu) || !da.GetData(9, ref lockViewAspect))
            return;
        if (!doCapture)
        {
            // Do not render or write until the user deliberately enables capture.
            da.SetData(1, "Ready ??set Capture to true.");
            return;
        }

        // Unwrap turns the Field input into an ISdfNode; a null node, a missing document or a
        // missing view all stop with an error.
        ISdfNode? node = ComponentUtil.Unwrap(input);
        var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (node is null || view is null)
        { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "A Fractal SDF Field and an active Rhino viewport are required."); return; }

        // Both sizes are clamped to 64–8192 here; Height is recomputed below when the view aspect
        // is locked.
        width = Math.Clamp(width, 64, 8192);
        height = Math.Clamp(height, 64, 8192);

        // Capture keeps the camera owned by the active Rhino viewport for both
        // perspective and orthographic projection and renders exactly the
        // current Rhino view.
        var vp = view.ActiveViewport;
        // The render must cover the same left/right/bottom/top extents as the viewport to line up
        // with it pixel for pixel.
        if (!vp.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far))
        {
            AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Could not read the active viewport frustum.");
            return;
        }
        // Aspect is frustum width over height with the height and result floored to avoid zero;
        // for example left −2, right 2, bottom −1.125, top 1.125 gives 1.778, so a locked width of
        // 3840 yields height 2160.
        double viewAspect = Math.Max((right - left) / Math.Max(top - bottom, 1.0e-12), 1.0e-12);
        if (lockViewAspect) height = Math.Clamp((int)Math.Round(width / viewAspect), 64, 8192);
        double requestedAspect = (double)width / height;
        // An unlocked output aspect that differs from the viewport widens or
        // narrows the frustum around its horizontal center.
        if (!lockViewAspect && Math.Abs(requestedAspect - viewAspect) > 1.0e-9)
        {
            // The vertical extent is kept and left/right are rebuilt from it: with top − bottom =
            // 2.25 and a 2048×2048 request, halfWidth is 1.125, so left and right become centerX −
            // 1.125 and centerX + 1.125.
            double centerX = (left + right) * 0.5; double halfWidth = (top - bottom) * 0.5 * requestedAspect; left = centerX - halfWidth; right = centerX + halfWidth;
        }
        // The clamps alone still allow 8192×8192 (about 67.1 million pixels), which this check
        // rejects, while 7680×4320 (about 33.2 million) passes.
        if ((long)width * height > 50_000_000) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "Capture is limited to 50 megapixels to protect GPU memory."); return; }
        // Camera axes and frustum come straight from the viewport; Rhino's camera Z axis points
        // opposite the view direction, so it is negated. The parallel-projection flag lets
        // orthographic views render with the same frame.
        var cam = new CameraFrame(
            ComponentUtil.ToNumerics(vp.CameraLocation),
            -ComponentUtil.ToNumerics(vp.CameraZ),
            ComponentUtil.ToNumerics(vp.CameraX),
            ComponentUtil.ToNumerics(vp.CameraY),
            (float)left, (float)right,
            (float)bottom, (float)top,
            (float)near,
            (float)far,
            vp.IsParallelProjection);

        // Lighting and Display fall back to their Default records when unconnected or when the
        // wire carries anything other than the expected wrapped type.
        object? shadingInput = null; RayMarchShading shading = RayMarchShading.Default;
        if (da.GetData(10, ref shadingInput) && shadingInput is GH_ObjectWrapper sw && sw.Value is RayMarchShading opts) shading = opts;
        object? displayInput = null; RayMarchDisplay display = RayMarchDisplay.Default;
        if (da.GetData(11, ref displayInput) && displayInput is GH_ObjectWrapper dw && dw.Value is RayMarchDisplay dsp) display = dsp;
        // Steps are clamped to 16–1024 and step scale to 0.05–1; color mode, gradient and fallback
        // material come only from the Display record, and lighting values only from the Lighting
        // record.
        var settings = new RayMarchSettings(width, height, Math.Clamp(steps, 16, 1024), 1.0e6f, 1.0e-3f,
            (float)Math.Clamp(stepScale, 0.05, 1.0),
            shading.Light, shading.LightColor, shading.LightIntensity, 1f,
            display.Metallic, display.Roughness, shading.EnvironmentColor, shading.EnvironmentIntensity,
            shading.ReflectionBounces, display.Transmission, display.Ior, null, null,
            display.ColorMode, shading.Ao, shading.AoRadius, shading.Fog, shading.FogColor, 0, 1f,
            shading.VolumeStep, transparent, true, true, display.Gradient);
        // The token source is passed to both renderers and disposed in the finally block however
        // the try ends.
        string renderer = "GPU unavailable"; var cts = new System.Threading.CancellationTokenSource();
        byte[] bgra;
        try
        {
            // When TryRender returns false, the CPU renderer runs and the status embeds whatever
            // text TryRender placed in renderer.
            if (useGpu && OpenClRayMarcher.TryRender(node, cam, settings, cts.Token, out bgra, out renderer)) { }
            else { bgra = RayMarcher.Render(node, cam, settings, cts.Token); renderer = useGpu ? $"CPU fallback ??{renderer}" : "CPU renderer"; }
            // Four bytes per pixel; checked throws on overflow instead of wrapping, though the
            // 50-megapixel limit keeps the product at most 200 million.
            int pixelCount = checked(width * height * 4);
            // The renderer contract is one tightly packed BGRA word per pixel.
            // Validate before copying into the bitmap below.
            if (bgra.Length != pixelCount)
            {
                AddRuntimeMessage(GH_RuntimeMessageLevel.Error, $"Capture buffer size mismatch ({bgra.Length:N0} received; {pixelCount:N0} expected). No image was written.");
                return;
            }
            // Format32bppArgb stores each pixel as B, G, R, A bytes, and at 4 bytes per pixel the
            // stride is exactly width × 4, so the packed buffer copies in one block with no row
            // padding.
            using var bmp = new Bitmap(width, height, PixelFormat.Format32bppArgb);
            var data = bmp.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
            // UnlockBits runs in finally so the bitmap is released even if the copy throws.
            try { System.Runtime.InteropServices.Marshal.Copy(bgra, 0, data.Scan0, bgra.Length); }
            finally { bmp.UnlockBits(data); }
            // An empty or whitespace path stops with an error before any file or output is
            // written.
            if (string.IsNullOrWhiteSpace(path)) { AddRuntimeMessage(GH_RuntimeMessageLevel.Error, "File Path cannot be empty."); return; }
            // GetFullPath resolves a relative path against the process's current directory; that
            // absolute path is what the status reports.
            string full = Path.GetFullPath(path);
#pragma warning disable CS8604
            Directory.CreateDirectory(Path.GetDirectoryName(full));
#pragma warning restore CS8604
            bmp.Save(full, ImageFormat.Png);
            // A new Bitmap copy is output because bmp is disposed when its using scope ends.
            da.SetData(0, new GH_ObjectWrapper(new Bitmap(bmp)));
            da.SetData(1, $"{renderer} ??{width}?{height} PNG written: {full}");
        }
        finally
        {
            cts.Dispose();
        }
    }
}
