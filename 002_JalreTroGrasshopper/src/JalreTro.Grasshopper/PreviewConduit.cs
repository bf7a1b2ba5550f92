/*
 * Renders a signed-distance-field preview with a ray marcher and composites it into Rhino
 * viewports. Set and Clear swap the scene under the gate lock, bump stateVersion and dispose every
 * cached frame. DrawForeground paints the cached bitmap for its viewport and calls RequestRender,
 * which hashes camera and scene into a stamp and starts at most one background render at a time.
 * Each render carries the version and stamp taken at dispatch, and its completion runs on the UI
 * thread. InstallBitmap or FinishRender then discards any result whose scene or camera no longer
 * matches. The focus cube also feeds Rhino's bounding and zoom-extents boxes.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Numerics;
using Rhino;
using Rhino.Display;
using Rhino.Geometry;
using JalreTro.Core;

namespace JalreTro.Grasshopper;

internal sealed class PreviewConduit : DisplayConduit
{
    /// <summary>
    /// Guards every mutable field below; the UI thread and the UI-thread completions of render
    /// tasks both read and write them.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// Holds one cached frame per viewport Id, keyed by RhinoViewport.Id; Set and Clear dispose and
    /// empty it.
    /// </summary>
    private readonly Dictionary<Guid, ViewportFrame> frames = [];
    private ISdfNode? node;
    private PreviewSettings? settings;
    /// <summary>
    /// Compared together with settings in Set so that an unchanged update does nothing.
    /// </summary>
    private string sceneKey = string.Empty;
    /// <summary>
    /// Cancels the single in-flight render; it is cancelled on camera change, Set and Clear.
    /// </summary>
    private CancellationTokenSource? cts;
    /// <summary>
    /// Cube spanning FocusRadius on each side of FocusCenter, or Unset when no settings are
    /// present.
    /// </summary>
    private BoundingBox _bounds = BoundingBox.Unset;
    /// <summary>
    /// Stamp of the latest camera and scene seen; reset to 0 by Set and Clear so the next draw
    /// counts as a change.
    /// </summary>
    private long lastCameraStamp;
    /// <summary>
    /// True from dispatch until a matching completion, which blocks a second dispatch.
    /// </summary>
    private bool rendering;
    private long stateVersion;
    /// <summary>
    /// Identity of the most recently dispatched render; only a completion matching both version and
    /// stamp clears rendering.
    /// </summary>
    private long activeStateVersion;
    private long activeCameraStamp;
    private bool activeWasDynamic;
    /// <summary>
    /// Environment.TickCount64 at the last stamp change; used for the 250 ms settle window in
    /// RequestRender.
    /// </summary>
    private long lastCameraMotionMilliseconds;
    private bool debounceScheduled;
    public string Status { get; private set; } = "GPU preview is waiting for the first frame.";
    public PreviewPhase Phase { get; private set; }
    public PreviewPhase BadgePhase
    {
        get
        {
            // Reports Completed as soon as any viewport holds a frame for the current stamp, even
            // while Phase still says Rendering for another request.
            lock (gate) return frames.Values.Any(frame => frame.Display is not null && frame.CameraStamp == lastCameraStamp) ? PreviewPhase.Completed : Phase;
        }
    }
    private bool _showViewportStatus;

    private sealed class ViewportFrame : IDisposable
    {
        public Bitmap? Bitmap { get; private set; }
        public DisplayBitmap? Display { get; private set; }
        public long CameraStamp { get; private set; }
        public bool WasDynamic { get; private set; }
        private Size DisplaySize { get; set; }

        /// <summary>
        /// Takes ownership of bitmap and disposes the previous Bitmap and DisplayBitmap before
        /// wrapping the new one.
        /// </summary>
        public void Replace(Bitmap bitmap, long cameraStamp, bool wasDynamic)
        {
            Bitmap?.Dispose();
            Bitmap = bitmap;
            Display?.Dispose();
            Display = new DisplayBitmap(bitmap);
            DisplaySize = bitmap.Size;
            CameraStamp = cameraStamp;
            WasDynamic = wasDynamic;
        }

        public void Dispose()
        {
            Display?.Dispose();
            Display = null;
            Bitmap?.Dispose();
            Bitmap = null;
        }
    }

    public bool Set(ISdfNode? node, PreviewSettings? settings, string sceneKey)
    {
        lock (gate)
        {
            // Equals here is the static object overload, so two null settings also match.
            if (sceneKey == this.sceneKey && Equals(settings, this.settings)) return false;
            this.node = node;
            this.settings = settings;
            // Example: FocusCenter (0,0,0) with FocusRadius 2 gives the box (-2,-2,-2) to (2,2,2).
            _bounds = settings is null ? BoundingBox.Unset : new BoundingBox(
                (settings.FocusCenter - new System.Numerics.Vector3(settings.FocusRadius)).ToRhino(),
                (settings.FocusCenter + new System.Numerics.Vector3(settings.FocusRadius)).ToRhino());
            this.sceneKey = sceneKey;
            lastCameraStamp = 0;
            cts?.Cancel();
            stateVersion++;
            // Old frames belong to the previous scene, so they are disposed rather than kept for
            // redisplay.
            foreach (ViewportFrame frame in frames.Values) frame.Dispose();
            frames.Clear();
            Phase = PreviewPhase.Waiting;
            if (node is null)
            {
                Status = "Disabled";
            }
            else if (settings?.UseGpu != true)
            {
                Status = "CPU renderer selected";
            }
            else if (!GpuSceneCompiler.TryCompile(node, out _, out string gpuReason))
            {
                Status = $"CPU fallback · {gpuReason}";
            }
            else
            {
                Status = $"GPU ready · {OpenClRayMarcher.DeviceName}";
            }
        }
        return true;
    }

    /// <summary>
    /// Unlike Set, this also clears rendering, so the next scene can dispatch without waiting for
    /// the cancelled task's completion.
    /// </summary>
    public void Clear()
    {
        lock (gate)
        {
            node = null;
            settings = null;
            sceneKey = string.Empty;
            lastCameraStamp = 0;
            cts?.Cancel();
            stateVersion++;
            foreach (ViewportFrame frame in frames.Values) frame.Dispose();
            frames.Clear();
            rendering = false;
            _bounds = BoundingBox.Unset;
            Status = "No Field → preview cleared";
            Phase = PreviewPhase.Waiting;
        }
    }

    protected override void CalculateBoundingBox(CalculateBoundingBoxEventArgs e)
    {
        base.CalculateBoundingBox(e);
        lock (gate)
        {
            if (_bounds.IsValid) { e.IncludeBoundingBox(_bounds); }
        }
    }

    protected override void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e)
    {
        base.CalculateBoundingBoxZoomExtents(e);
        lock (gate)
        {
            if (_bounds.IsValid) { e.IncludeBoundingBox(_bounds); }
        }
    }

    protected override void DrawForeground(DrawEventArgs e)
    {
        base.DrawForeground(e);
        bool dynamicView = RhinoDoc.ActiveDoc?.Views.ActiveView?.InDynamicViewChange == true;
        DisplayBitmap? displayBitmap;
        // Only the reference is copied under the lock; drawing happens outside it.
        lock (gate) displayBitmap = frames.TryGetValue(e.Viewport.Id, out ViewportFrame? frame) ? frame.Display : null;
        if (displayBitmap is not null) e.Display.DrawBitmap(displayBitmap, e.Viewport.Bounds.Left, e.Viewport.Bounds.Top);
        if (_showViewportStatus)
        {
            e.Display.Draw2dText($"Fractal SDF · {Status}", System.Drawing.Color.LimeGreen,
                new Point2d(12, 28), false, 14);
        }
        Guid priorityViewport = RhinoDoc.ActiveDoc?.Views.ActiveView?.ActiveViewportID ?? Guid.Empty;
        // Renders only for the active viewport, or for every viewport when no active viewport Id
        // is available.
        RequestRender(e.Viewport, dynamicView, priorityViewport == Guid.Empty || priorityViewport == e.Viewport.Id);
    }

    /// <summary>
    /// Computes the stamp, decides under the lock whether to dispatch, then captures the camera and
    /// starts the render task with the version and stamp it will be judged by.
    /// </summary>
    private void RequestRender(RhinoViewport viewport, bool dynamicView, bool isPriorityViewport)
    {
        if (!isPriorityViewport) { return; }
        ISdfNode? node; PreviewSettings? preview;
        lock (gate) { node = this.node; preview = settings; }
        if (node is null || preview is null) return;
        long stamp = CameraStamp(viewport, node, preview, dynamicView);
        long now = Environment.TickCount64;
        bool cameraChanged = false;
        CancellationToken token;
        long version;
        lock (gate)
        {
            // A new property/geometry state cancels the already-dispatched
            // request. Otherwise its stale frame permanently suppresses this one.
            frames.TryGetValue(viewport.Id, out ViewportFrame? frame);
            // A camera change cancels any running render, and its bitmap would be discarded
            // anyway.
            if (stamp != lastCameraStamp)
            {
                cameraChanged = true;
                lastCameraStamp = stamp;
                lastCameraMotionMilliseconds = now;
                cts?.Cancel();
            }
            // After motion stops, a static redraw that already has a frame waits 250 ms. Example:
            // motion at t=1000 and a redraw at 1100 gives 100 < 250, so it defers; the retry 275
            // ms later passes.
            if (!cameraChanged && !dynamicView && frame is not null
                && now - lastCameraMotionMilliseconds < 250)
            {
                ScheduleDeferredRedraw();
                return;
            }
            // The cached frame already matches this camera and scene.
            if (frame is not null && frame.CameraStamp == stamp) return;
            // Only one render runs at a time; a later redraw picks up the newest stamp after this
            // one finishes.
            if (rendering)
            {
                if (stamp != lastCameraStamp) { lastCameraStamp = stamp; cts?.Cancel(); }
                return;
            }
            rendering = true;
            Phase = PreviewPhase.Rendering;
            lastCameraStamp = stamp;
            cts?.Cancel();
            cts = new CancellationTokenSource();
            token = cts.Token;
            version = stateVersion;
            activeStateVersion = version;
            activeCameraStamp = stamp;
        }
        RayMarchPreviewService.InvalidateCanvasImmediately();
        Rectangle bounds = viewport.Bounds;
        // A camera that just changed is rendered as dynamic, as during interactive navigation.
        bool renderDynamic = dynamicView || cameraChanged;
        lock (gate) activeWasDynamic = renderDynamic;
        // Clamped to at least 1 because RenderFrame divides by displayWidth.
        int displayWidth = Math.Max(bounds.Width, 1), displayHeight = Math.Max(bounds.Height, 1);
        // Rhino's camera Z points back toward the eye, so forward is its negation.
        Vector3 eye = viewport.CameraLocation.ToNumerics(), forward = -viewport.CameraZ.ToNumerics();
        Vector3 right = viewport.CameraX.ToNumerics(), up = viewport.CameraY.ToNumerics();
        // Without a frustum nothing is rendered, and the rendering flag must be released here
        // because no completion will run.
        if (!viewport.GetFrustum(out double left, out double right2, out double bottom, out double top, out double near, out double far))
        {
            lock (gate)
            {
                // A same-stamp cancellation (selection changes use the same
                // camera stamp) otherwise leaves rendering=true permanently.
                if (activeStateVersion == version && activeCameraStamp == stamp) rendering = false;
            }
            return;
        }
        CameraFrame camera = new(eye, forward, right, up, (float)left, (float)right2, (float)bottom,
            (float)top, (float)near, (float)far, viewport.IsParallelProjection);
        Guid viewportId = viewport.Id;
        _ = Task.Run(async () =>
        {
            // The cancellable wait lets a newer request cancel this one before any ray marching
            // starts.
            if (renderDynamic) await Task.Delay(8, token).ConfigureAwait(false); // coalesce bursts without perceptible lag
            token.ThrowIfCancellationRequested();
            return RenderFrame(node, camera, preview, renderDynamic, displayWidth, displayHeight, 1e6f, token);
        }, token)
            .ContinueWith(task =>
            {
                // Cancelled or faulted renders produce no image; FinishRender only releases the
                // flag and triggers a redraw.
                if (task.IsCanceled || task.IsFaulted) { RhinoApp.InvokeOnUiThread(new Action(() => FinishRender(version, stamp))); return; }
                RhinoApp.InvokeOnUiThread(() =>
                    InstallBitmap(task.Result.Pixels, task.Result.Width, task.Result.Height,
                        displayWidth, displayHeight, viewportId, version, stamp, task.Result.Backend));
            }, CancellationToken.None);
    }

    /// <summary>
    /// Picks a render size from the larger of preview.Width and the viewport width and keeps the
    /// viewport aspect. It tries the GPU first, and falls back to the CPU at a smaller cap with
    /// shadows and AO forced on. Example: Width 800 with a 1200x600 viewport gives requested 1200
    /// and height round(1200*600/1200) = 600.
    /// </summary>
    private static RenderFrameResult RenderFrame(ISdfNode node, CameraFrame camera, PreviewSettings preview, bool dynamicView, int displayWidth, int displayHeight, float maxDistance, CancellationToken token)
    {
        int requested = Math.Max(preview.Width, displayWidth);
        int width = Math.Clamp(requested, 64, 3840);
        int height = Math.Clamp((int)Math.Round(width * displayHeight / (double)displayWidth), 64, 2160);
        RayMarchSettings settings = new RayMarchSettings(width, height, preview.Steps, maxDistance, 0.001f) with
        {
            StepScale = preview.StepScale,
            LightDirection = preview.Light, LightColor = preview.LightColor,
            LightIntensity = preview.LightIntensity, Specular = preview.Specular,
            Metallic = preview.Metallic, Roughness = preview.Roughness,
            EnvironmentColor = preview.EnvironmentColor, EnvironmentIntensity = preview.EnvironmentIntensity,
            ReflectionBounces = preview.ReflectionBounces, Transmission = preview.Transmission,
            Ior = preview.Ior, ColorMode = preview.ColorMode, AmbientOcclusion = preview.Ao,
            AmbientOcclusionRadius = preview.AoRadius, FogDensity = preview.Fog, FogColor = preview.FogColor,
            VolumeStepSize = preview.VolumeStep,
            TransparentBackground = preview.Transparent, GradientColors = preview.GradientColors};
        string gpuReason = "GPU disabled";
        // On failure TryRender overwrites gpuReason, which then appears in the CPU fallback
        // status.
        if (preview.UseGpu && OpenClRayMarcher.TryRender(node, camera, settings, token, out byte[] pixels, out gpuReason))
            return new RenderFrameResult(pixels, width, height, gpuReason);
        int cpuWidth = Math.Clamp(requested, 64, 1920);
        int cpuHeight = Math.Clamp((int)Math.Round(cpuWidth * displayHeight / (double)displayWidth), 48, 1080);
        return new RenderFrameResult(RayMarcher.Render(node, camera, settings with
        {
            Width = cpuWidth, Height = cpuHeight, MaxSteps = preview.Steps,
            EnableShadows = true, EnableAmbientOcclusion = true
        }, token), cpuWidth, cpuHeight, $"CPU fallback · {(preview.UseGpu ? gpuReason : "GPU disabled")}");
    }


    /// <summary>
    /// Expects bgra to hold width*height*4 bytes in the B,G,R,A memory order of Format32bppArgb.
    /// The stale check is repeated after scaling because that work runs outside the lock.
    /// </summary>
    private void InstallBitmap(byte[] bgra, int width, int height, int displayWidth, int displayHeight, Guid viewportId, long version, long stamp, string backend)
    {
        lock (gate)
        {
            if (activeStateVersion == version && activeCameraStamp == stamp) rendering = false;
            // A stale result is dropped, but the redraw lets DrawForeground request a current
            // frame.
            if (version != stateVersion || stamp != lastCameraStamp) { RhinoDoc.ActiveDoc?.Views.Redraw(); return; }
        }
        using Bitmap bitmap = new(width, height, PixelFormat.Format32bppArgb);
        Rectangle lockBounds = new(0, 0, width, height);
        BitmapData data = bitmap.LockBits(lockBounds, ImageLockMode.WriteOnly, PixelFormat.Format32bppArgb);
        Marshal.Copy(bgra, 0, data.Scan0, bgra.Length);
        bitmap.UnlockBits(data);
        // Keep the render itself render-resolution, but make Rhino composite a
        // viewport-sized bitmap.
        Bitmap displayBitmap = new(displayWidth, displayHeight, PixelFormat.Format32bppArgb);
        using (Graphics graphics = Graphics.FromImage(displayBitmap))
        {
            // SourceCopy keeps the alpha unchanged, which a transparent background relies on.
            graphics.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.Bilinear;
            graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.Half;
            graphics.DrawImage(bitmap, new Rectangle(0, 0, displayWidth, displayHeight), 0, 0, width, height, GraphicsUnit.Pixel);
        }
        bool installed = false;
        lock (gate)
        {
            if (version != stateVersion || stamp != lastCameraStamp)
            {
                displayBitmap.Dispose();
                RhinoDoc.ActiveDoc?.Views.Redraw();
                return;
            }
            if (!frames.TryGetValue(viewportId, out ViewportFrame? frame))
            {
                frame = new ViewportFrame();
                frames.Add(viewportId, frame);
            }
            // activeWasDynamic is read at install time, so it reflects the most recently
            // dispatched render.
            frame.Replace(displayBitmap, stamp, activeWasDynamic);
            rendering = false;
            Status = backend;
            Phase = PreviewPhase.Completed;
            installed = true;
        }
        if (installed) RayMarchPreviewService.RedrawAndInvalidateCanvas();
        // Follows up after the settle window so a frame rendered during motion is replaced once
        // the camera rests.
        ScheduleDeferredRedraw();
    }

    /// <summary>
    /// Phase returns to Waiting only when the scene has not changed meanwhile; Set has already
    /// reset it otherwise.
    /// </summary>
    private void FinishRender(long version, long stamp)
    {
        lock (gate)
        {
            if (activeStateVersion == version && activeCameraStamp == stamp)
            {
                rendering = false;
                if (stateVersion == version) Phase = PreviewPhase.Waiting;
            }
        }
        RayMarchPreviewService.InvalidateCanvasImmediately();
        RhinoDoc.ActiveDoc?.Views.Redraw();
    }

    /// <summary>
    /// Cancels the running render without touching rendering; its continuation's FinishRender
    /// releases the flag.
    /// </summary>
    private void CancelForNavigation()
    {
        lock (gate)
        {
            cts?.Cancel();
        }
    }

    /// <summary>
    /// Keeps at most one 275 ms timer pending. The flag is cleared on the UI thread before
    /// redrawing, and the redraw reruns DrawForeground and so RequestRender; 275 exceeds the 250 ms
    /// settle window.
    /// </summary>
    private void ScheduleDeferredRedraw()
    {
        if (debounceScheduled) return;
        debounceScheduled = true;
        _ = Task.Run(async () =>
        {
            await Task.Delay(275).ConfigureAwait(false);
            RhinoApp.InvokeOnUiThread(() => { lock (gate) debounceScheduled = false; RhinoDoc.ActiveDoc?.Views.Redraw(); });
        });
    }

    /// <summary>
    /// Combines the node's reference identity (not its contents), the settings, the viewport Id,
    /// the camera pose, projection mode, size and frustum. The result is int-sized, widened to
    /// long.
    /// </summary>
    private static long CameraStamp(RhinoViewport v, ISdfNode node, PreviewSettings settings, bool dynamicView)
    {
        HashCode hash = new();
        hash.Add(RuntimeHelpers.GetHashCode(node));
        hash.Add(settings);
        hash.Add(v.Id);
        hash.Add(v.CameraLocation);
        hash.Add(v.CameraDirection);
        hash.Add(v.CameraUp);
        hash.Add(v.IsParallelProjection);
        hash.Add(v.Bounds.Size);
        // The frustum is part of the stamp only when Rhino can provide it.
        if (v.GetFrustum(out double left, out double right, out double bottom, out double top, out double near, out double far))
        {
            hash.Add(left); hash.Add(right); hash.Add(bottom); hash.Add(top); hash.Add(near); hash.Add(far);
        }
        return hash.ToHashCode();
    }
}

/// <summary>
/// Backend is the status text shown once the bitmap is installed.
/// </summary>
internal sealed record RenderFrameResult(byte[] Pixels, int Width, int Height, string Backend);
