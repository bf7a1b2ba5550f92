/*
 * Hands a scene node and its preview settings to one shared display conduit and keeps the Rhino
 * views and the Grasshopper canvas repainted to match. Set fingerprints the node, passes node,
 * settings and fingerprint to the conduit, and enables it; a null node goes to Clear instead. The
 * status and phase properties read straight from that conduit.
 */
using System.Numerics;
using Grasshopper;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

internal sealed record PreviewSettings(
    int Width,
    int Steps,
    ColorMode ColorMode,
    Vector3 Light,
    Vector3 LightColor,
    float LightIntensity,
    float Specular,
    float Metallic,
    float Roughness,
    Vector3 EnvironmentColor,
    float EnvironmentIntensity,
    int ReflectionBounces,
    float Transmission,
    float Ior,
    float Fog,
    Vector3 FogColor,
    float Ao,
    float AoRadius,
    float StepScale,
    float VolumeStep,
    bool Transparent,
    bool UseGpu,
    Vector3[] GradientColors,
    Vector3 FocusCenter,
    float FocusRadius);

internal static class RayMarchPreviewService
{
    /// <summary>
    /// A single instance for the whole process, so every Set, Clear and status read shares its
    /// state.
    /// </summary>
    private static readonly PreviewConduit Conduit = new();

    public static string Status => Conduit.Status;
    public static PreviewPhase Phase => Conduit.Phase;
    public static PreviewPhase BadgePhase => Conduit.BadgePhase;

    public static void Set(ISdfNode? node, PreviewSettings settings)
    {
        if (node is null)
        {
            Clear();
            return;
        }
        var fingerprint = GpuSceneCompiler.Fingerprint(node);
        var nodeChanged = Conduit.Set(node, settings, fingerprint);
        Conduit.Enabled = true;
        // Only repaint the views and the canvas when the previewed node actually changed.
        if (nodeChanged)
        {
            RedrawAndInvalidateCanvas();
        }
    }

    public static void Clear()
    {
        Conduit.Clear();
        Conduit.Enabled = false;
        // Unlike Set, this always redraws, so the cleared preview vanishes at once.
        RedrawAndInvalidateCanvas();
    }

    public static void RedrawAndInvalidateCanvas()
    {
        RhinoDoc.ActiveDoc?.Views.Redraw();
        InvalidateCanvasImmediately();
    }

    public static void InvalidateCanvasImmediately()
    {
        var canvas = Instances.ActiveCanvas;
        // BeginInvoke and Invalidate need a live window handle, so the repaint is skipped until
        // one exists.
        if (canvas is null || canvas.IsDisposed || !canvas.IsHandleCreated)
        {
            return;
        }
        if (canvas.InvokeRequired)
        {
            // The call is queued asynchronously, so disposal is checked again in case the canvas
            // closes before it runs.
            canvas.BeginInvoke((Action)(() => { if (!canvas.IsDisposed) { canvas.Invalidate(invalidateChildren: true); canvas.Update(); } }));
        }
        else
        {
            if (canvas.IsDisposed) return;
            canvas.Invalidate(invalidateChildren: true);
            canvas.Update();
        }
    }
}
