/*
 * Drives a progressive ray-marched overlay in the active Rhino viewport by handing an SDF node and
 * PreviewSettings to the static RayMarchPreviewService, whose state is shared by every instance of
 * this component. SolveInstance resolves a focus center and radius and stores them as a clipping
 * box, which serves as Grasshopper's preview bounds and as the target of the zoom menu item. It
 * also merges the optional Lighting and Display records into the settings. BeforeSolveInstance, a
 * missing or disabled Field, and removal from the document all clear the service. Custom
 * attributes draw a status badge from the service's BadgePhase.
 */
using System;
using System.Drawing;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using Grasshopper.Kernel.Attributes;
using Grasshopper.Kernel.Types;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

/// <summary>Progressive ray-marched preview in the active Rhino viewport.</summary>
public sealed class RayMarchPreviewComponent : GH_Component
{
    /// <summary>
    /// A cube around the preview focus, or Unset while the preview is cleared; ClippingBox returns
    /// it and ZoomSdf does nothing while it is Unset.
    /// </summary>
    private BoundingBox _clippingBox = BoundingBox.Unset;

    public RayMarchPreviewComponent()
        : base("Ray March Preview", "RayMarch", "Progressive ray-marched overlay in the active Rhino viewport.",
               "Fractal SDF", "08 Rendering") { }

    public override Guid ComponentGuid => new("05cf7c89-029c-4baa-a107-bcd0bb4849bf");
    protected override Bitmap Icon => IconFactory.Get(ComponentIcon.RayMarch);
    public override GH_Exposure Exposure => GH_Exposure.primary;
    public override bool IsPreviewCapable => true;
    public override BoundingBox ClippingBox => _clippingBox;

    protected override void RegisterInputParams(GH_InputParamManager p)
    {
        p.AddGenericParameter("Field", "F", "SDF field", GH_ParamAccess.item);
        p.AddBooleanParameter("Enabled", "E", "Show the preview", GH_ParamAccess.item, true);
        p.AddIntegerParameter("Iterations", "I", "Maximum ray steps", GH_ParamAccess.item, 128);
        p.AddNumberParameter("Cone Ratio", "CR", "Conservative march-distance multiplier (step scale)", GH_ParamAccess.item, 0.65);
        p.AddIntegerParameter("Quality", "Q", "Render width in pixels", GH_ParamAccess.item, 480);
        p.AddBooleanParameter("Transparent Background", "T", "Show the Rhino viewport behind the field", GH_ParamAccess.item, true);
        p.AddBooleanParameter("Use GPU", "GPU", "Use OpenCL GPU renderer when supported", GH_ParamAccess.item, true);
        p.AddPointParameter("Center", "C", "Preview focus center", GH_ParamAccess.item, Point3d.Origin);
        p.AddNumberParameter("Radius", "R", "Preview focus radius; 0 derives the bounds from the SDF", GH_ParamAccess.item, 0.0);
        p.AddGenericParameter("Lighting", "L", "One-wire Ray March Lighting component", GH_ParamAccess.item);
        p.AddGenericParameter("Display", "D", "Optional one-wire Ray March Display component", GH_ParamAccess.item);
        // Lighting and Display are optional; without them the Default records are used.
        p[9].Optional = true;
        p[10].Optional = true;
    }

    protected override void RegisterOutputParams(GH_OutputParamManager p)
        => p.AddTextParameter("Status", "S", "Preview state", GH_ParamAccess.item);

    protected override void BeforeSolveInstance()
    {
        base.BeforeSolveInstance();
        // Runs before any SolveInstance call; clearing here covers a Field input with no source or
        // no data.
        if (Params.Input.Count == 0 || Params.Input[0].SourceCount == 0 || Params.Input[0].VolatileData.DataCount == 0)
        {
            _clippingBox = BoundingBox.Unset;
            RayMarchPreviewService.Clear();
        }
    }

    protected override void SolveInstance(IGH_DataAccess DA)
    {
        object? input = null;
        bool enabled = true;
        int quality = 480;
        int iterations = 128;
        double coneRatio = 0.65;
        double radius = 0.0; // 0 = automatic from SDF
        bool transparentBackground = true;
        bool useGpu = true;
        Point3d center = Point3d.Origin;

        // A missing Field clears the overlay and says so, rather than leaving the last preview on
        // screen.
        if (!DA.GetData(0, ref input))
        {
            _clippingBox = BoundingBox.Unset;
            RayMarchPreviewService.Clear();
            DA.SetData(0, "No Field ??preview cleared");
            return;
        }

        // Any failed read here returns without calling the service, so the current preview stays
        // as it is.
        if (!DA.GetData(1, ref enabled) || !DA.GetData(2, ref iterations) ||
            !DA.GetData(3, ref coneRatio) || !DA.GetData(4, ref quality) ||
            !DA.GetData(5, ref transparentBackground) || !DA.GetData(6, ref useGpu))
            return;
        if (!DA.GetData(7, ref center) || !DA.GetData(8, ref radius)) return;

        ISdfNode? node = ComponentUtil.Unwrap(input);
        // Both a disabled preview and an input that does not unwrap to an ISdfNode clear the
        // overlay.
        if (!enabled || node is null)
        {
            _clippingBox = BoundingBox.Unset;
            RayMarchPreviewService.Clear();
            DA.SetData(0, "Disabled");
            return;
        }

        System.Numerics.Vector3 center3 = ComponentUtil.ToNumerics(center);
        // Negative radii are floored to 0 and so also request automatic bounds.
        float radius3 = (float)Math.Max(radius, 0.0);
        Bounds3 estimatedBounds = default;
        // Center zero is a valid user-authored value. Only radius zero means
        // "derive from SDF"; do not treat (0,0,0) as a special center sentinel.
        if (radius3 <= 0f && SdfBoundsEstimator.TryEstimate(node, out estimatedBounds))
        {
            // On success the estimate replaces both the user's center and radius.
            center3 = SdfBoundsEstimator.Center(estimatedBounds);
            radius3 = SdfBoundsEstimator.Radius(estimatedBounds);
        }
        // Fallback when estimation fails or yields a non-positive radius: with radius 0, center
        // (1,2,3) and no estimate, the box spans (−1.5,−0.5,0.5) to (3.5,4.5,5.5).
        if (radius3 <= 0f) radius3 = 2.5f;
        // The box is a cube with half-size radius3 on each axis.
        var extent = new System.Numerics.Vector3(radius3);
        _clippingBox = new BoundingBox(ComponentUtil.ToRhino(center3 - extent), ComponentUtil.ToRhino(center3 + extent));

        object? shadingInput = null; RayMarchShading shading = RayMarchShading.Default;
        if (DA.GetData(9, ref shadingInput) && shadingInput is GH_ObjectWrapper sw && sw.Value is RayMarchShading opts) shading = opts;
        object? displayInput = null; RayMarchDisplay display = RayMarchDisplay.Default;
        if (DA.GetData(10, ref displayInput) && displayInput is GH_ObjectWrapper dw && dw.Value is RayMarchDisplay dsp) display = dsp;

        // Quality is clamped to 64–1920, iterations to 16–512 and cone ratio to 0.05–1; the focus
        // center and radius are passed along with the lighting and display values.
        var settings = new PreviewSettings(
            Math.Clamp(quality, 64, 1920), Math.Clamp(iterations, 16, 512), display.ColorMode,
            shading.Light, shading.LightColor, shading.LightIntensity, 1.0f,
            display.Metallic, display.Roughness, shading.EnvironmentColor, shading.EnvironmentIntensity,
            shading.ReflectionBounces, display.Transmission, display.Ior, shading.Fog, shading.FogColor,
            shading.Ao, shading.AoRadius, (float)Math.Clamp(coneRatio, 0.05, 1.0),
            shading.VolumeStep, transparentBackground, useGpu, display.Gradient,
            center3, radius3);

        // Set replaces the shared preview; the Status read right after reports whatever state the
        // service holds at that moment.
        RayMarchPreviewService.Set(node, settings);
        DA.SetData(0, RayMarchPreviewService.Status);
    }

    protected override void AppendAdditionalComponentMenuItems(System.Windows.Forms.ToolStripDropDown menu)
    {
        base.AppendAdditionalComponentMenuItems(menu);
        Menu_AppendSeparator(menu);
        // The menu item zooms the active Rhino view to the current clipping box.
        Menu_AppendItem(menu, "Zoom SDF in active Rhino view", (_, _) => ZoomSdf());
    }

    private void ZoomSdf()
    {
        if (!_clippingBox.IsValid) return;
        var view = RhinoDoc.ActiveDoc?.Views.ActiveView;
        if (view is null) return;
        // Zooms to the cube from the last solution, then redraws so the change shows at once.
        view.ActiveViewport.ZoomBoundingBox(_clippingBox);
        view.Redraw();
    }

    /// <summary>
    /// Replaces the default attributes so the component body carries the status badge.
    /// </summary>
    public override void CreateAttributes() => m_attributes = new RayMarchPreviewAttributes(this);

    public override void RemovedFromDocument(GH_Document document)
    {
        // Clears the shared service so the overlay does not outlive the component.
        RayMarchPreviewService.Clear();
        base.RemovedFromDocument(document);
    }
}

/// <summary>
/// Draws the standard component, then a status badge read from the shared service's BadgePhase.
/// </summary>
internal sealed class RayMarchPreviewAttributes : GH_ComponentAttributes
{
    public RayMarchPreviewAttributes(IGH_Component owner) : base(owner) { }
    protected override void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
    {
        base.Render(canvas, graphics, channel);
        // The badge is drawn only on the Objects channel, on top of the component body.
        if (channel != GH_CanvasChannel.Objects) return;
        var bounds = Bounds;
        // An 11×11 box inset 4 px from the bottom-right corner: Right − 15 + 11 = Right − 4.
        var dot = new RectangleF(bounds.Right - 15, bounds.Bottom - 15, 11, 11);
        graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
        var phase = RayMarchPreviewService.BadgePhase;
        // Red for Failed, green for Completed, amber for any other phase.
        var colour = phase switch
        {
            PreviewPhase.Failed => Color.FromArgb(235, 80, 90),
            PreviewPhase.Completed => Color.FromArgb(62, 210, 130),
            _ => Color.FromArgb(255, 188, 70)
        };
        using var pen = new Pen(colour, 1.8f) { StartCap = System.Drawing.Drawing2D.LineCap.Round, EndCap = System.Drawing.Drawing2D.LineCap.Round };
        // Completed draws a check mark and Failed a cross; any other phase gets an open arc that
        // starts 35° clockwise from the positive x-axis and sweeps 285°, leaving a 75° gap.
        if (phase == PreviewPhase.Completed)
        {
            graphics.DrawLine(pen, dot.Left + 2, dot.Top + 6, dot.Left + 4.5f, dot.Bottom - 2);
            graphics.DrawLine(pen, dot.Left + 4.5f, dot.Bottom - 2, dot.Right - 1, dot.Top + 2);
        }
        else if (phase == PreviewPhase.Failed)
        {
            graphics.DrawLine(pen, dot.Left + 2, dot.Top + 2, dot.Right - 2, dot.Bottom - 2);
            graphics.DrawLine(pen, dot.Right - 2, dot.Top + 2, dot.Left + 2, dot.Bottom - 2);
        }
        else
        {
            // An open arc is intentionally different from Grasshopper's
            // solid warning triangle.
            graphics.DrawArc(pen, dot, 35, 285);
        }
    }
}
