/*
 * Drives the ray-march capture and preview components inside a running Rhino session. Each test
 * points the active viewport at the origin, builds a small definition through Definition, solves
 * it and inspects files, bitmaps, runtime messages, viewport drawing and the canvas badge colour.
 * The helpers work on Rhino's active view, so the class joins the non-parallel "Rhino viewport"
 * collection, and the capture test switches back to perspective at its end.
 */
using System.Drawing;
using System.Windows.Forms;
using Grasshopper;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;
using JalreTro.Grasshopper;
using Rhino;
using Rhino.Geometry;
using Xunit;
using static JalreTro.Tests.Definition;

namespace JalreTro.Tests;

[Collection("Rhino viewport")]
public class RenderJobTests
{
    /// <summary>
    /// Puts the camera at (3, -4, 3) aimed at the origin, parallel or perspective with lens length
    /// 50; Rhino's SetCameraLocations takes the target first.
    /// </summary>
    static Rhino.Display.RhinoViewport LookAtOrigin(bool parallel = false)
    {
        var viewport = RhinoDoc.ActiveDoc.Views.ActiveView.ActiveViewport;
        if (parallel) viewport.ChangeToParallelProjection(true); else viewport.ChangeToPerspectiveProjection(true, 50);
        viewport.SetCameraLocations(Point3d.Origin, new Point3d(3, -4, 3));
        return viewport;
    }

    static Color[] Samples(object? image)
    {
        var bitmap = Assert.IsType<Bitmap>(image);
        // A 15 by 15 grid at sixteenths of each side that skips the borders: for a 320-wide image
        // x runs 20, 40 to 300. Two sample arrays compare equal only if every colour matches in
        // order.
        return [.. from y in Enumerable.Range(1, 15) from x in Enumerable.Range(1, 15) select bitmap.GetPixel(x * bitmap.Width / 16, y * bitmap.Height / 16)];
    }

    [Fact]
    public void CaptureRendersTheActiveCameraToAPngWithTheLightingAndDisplayGiven()
    {
        string folder = Path.Combine(Path.GetTempPath(), "fractal-sdf-capture-" + Guid.NewGuid().ToString("N"));
        LookAtOrigin();
        var definition = new Definition();
        var torus = definition.Add<TorusComponent>();
        // Null keeps input 0 at its default and red goes to input 1.
        var lighting = definition.Add<RayMarchShadingComponent>(null, Color.Red);
        var display = definition.Add<RayMarchDisplayComponent>(1);
        string path = Path.Combine(folder, "torus.png");
        var capture = definition.Add<RayMarchCaptureComponent>(torus, true, path, 320, null, 96);
        // Lighting lands on input 10 and display on input 11 with defaults between, so each
        // capture differs from the plain one only by that input.
        var lit = definition.Add<RayMarchCaptureComponent>(torus, true, Path.Combine(folder, "lit.png"), 320, null, 96, null, null, null, null, lighting);
        var shown = definition.Add<RayMarchCaptureComponent>(torus, true, Path.Combine(folder, "shown.png"), 320, null, 96, null, null, null, null, null, display);
        // With input 1 false nothing is written and the status reads Ready.
        var idle = definition.Add<RayMarchCaptureComponent>(torus, false, Path.Combine(folder, "idle.png"), 320);
        var noPath = definition.Add<RayMarchCaptureComponent>(torus, true, "", 64);
        definition.Solve();
        // A width of 320 with no height comes out as 320 by 180.
        using (var png = new Bitmap(path)) Assert.Equal(new Size(320, 180), png.Size);
        var picture = Samples(Output(capture));
        // Both opaque and transparent samples show the torus drawn over a transparent background.
        Assert.Contains(picture, c => c.A == 255);
        Assert.Contains(picture, c => c.A == 0);
        Assert.StartsWith("CPU", (string)Output(capture, 1)!);
        Assert.NotEqual(picture, Samples(Output(lit)));
        Assert.NotEqual(picture, Samples(Output(shown)));
        Assert.False(File.Exists(Path.Combine(folder, "idle.png")));
        Assert.StartsWith("Ready", (string)Output(idle, 1)!);
        Assert.Contains("File Path cannot be empty", Errors(noPath));
        // Solving again after the switch to parallel projection must change the picture, so the
        // capture follows the live camera.
        LookAtOrigin(parallel: true);
        definition.Solve();
        var parallel = Samples(Output(capture));
        Assert.Contains(parallel, c => c.A == 255);
        Assert.NotEqual(picture, parallel);
        LookAtOrigin();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void CaptureKeepsTheViewAspectWhenLockedAndRefusesOverFiftyMegapixels()
    {
        LookAtOrigin();
        var definition = new Definition();
        var torus = definition.Add<TorusComponent>();
        string folder = Path.Combine(Path.GetTempPath(), "fractal-sdf-aspect-" + Guid.NewGuid().ToString("N"));
        // Locked keeps input 9 at its default and asks for 160 by 160 yet gets 160 by 90, while
        // square sets input 9 false and keeps 160 by 160.
        var locked = definition.Add<RayMarchCaptureComponent>(torus, true, Path.Combine(folder, "locked.png"), 160, 160, 32);
        var square = definition.Add<RayMarchCaptureComponent>(torus, true, Path.Combine(folder, "square.png"), 160, 160, 32, null, null, null, false);
        // 8192 × 8192 = 67,108,864 pixels, over 50 million, so it must fail with no file written.
        var huge = definition.Add<RayMarchCaptureComponent>(torus, true, Path.Combine(folder, "huge.png"), 8192, 8192, 32, null, null, null, false);
        definition.Solve();
        Assert.Equal(new Size(160, 90), Assert.IsType<Bitmap>(Output(locked)).Size);
        Assert.Equal(new Size(160, 160), Assert.IsType<Bitmap>(Output(square)).Size);
        Assert.Contains("50 megapixels", Errors(huge));
        Assert.False(File.Exists(Path.Combine(folder, "huge.png")));
        Directory.Delete(folder, true);
    }

    static void RedrawUntilDrawn(Rhino.Display.RhinoView view)
    {
        // The preview draws asynchronously, so the view is redrawn every 50 ms until it reports a
        // drawn bitmap, giving up after a minute and leaving the caller's assertions to fail.
        var deadline = DateTime.UtcNow.AddMinutes(1);
        do { view.Redraw(); Thread.Sleep(50); } while (view.BitmapsDrawn == 0 && DateTime.UtcNow < deadline);
    }

    static Color Badge(GH_Canvas canvas, GH_Component component)
    {
        // Invalidate then Update forces a synchronous repaint, so canvas.Image shows the current
        // state.
        canvas.Invalidate(true);
        canvas.Update();
        var dot = component.Attributes.Bounds;
        // An 11 by 11 patch lying from 15 to 5 pixels inside the bottom-right corner of the
        // component's bounds.
        var pixels = from x in Enumerable.Range((int)dot.Right - 15, 11) from y in Enumerable.Range((int)dot.Bottom - 15, 11) select canvas.Image.GetPixel(x, y);
        // Picks the most saturated pixel: (255, 188, 70) scores |255−188| + |188−70| = 185 while
        // any grey scores 0, so background and outline lose to the coloured dot.
        return pixels.OrderByDescending(c => Math.Abs(c.R - c.G) + Math.Abs(c.G - c.B)).First();
    }

    [Fact]
    public void PreviewDrawsIntoTheViewportZoomsShowsItsPhaseAndClears()
    {
        var viewport = LookAtOrigin();
        var view = RhinoDoc.ActiveDoc.Views.ActiveView;
        var definition = new Definition();
        var field = definition.Add<BoxComponent>(new Vector3d(.5, .5, .5));
        // The field is wired to input 0, inputs 1 to 3 keep their defaults and 160 goes to input
        // 4.
        var preview = definition.Add<RayMarchPreviewComponent>(field, null, null, null, 160);
        var canvas = new GH_Canvas(definition.Document, new Size(400, 100));
        Instances.ActiveCanvas = canvas;
        definition.Solve();
        // This colour is read right after solving, before the view has drawn; the second is read
        // once the phase is Completed, so the badge tracks the phase.
        Assert.Equal(Color.FromArgb(255, 188, 70), Badge(canvas, preview));
        RedrawUntilDrawn(view);
        Assert.Equal(PreviewPhase.Completed, RayMarchPreviewService.Phase);
        Assert.StartsWith("CPU fallback", RayMarchPreviewService.Status);
        using (var frame = view.CaptureToBitmap()) Assert.NotEqual(frame.GetPixel(2, 2), frame.GetPixel(frame.Width / 2, frame.Height / 2));
        Assert.Equal(Color.FromArgb(62, 210, 130), Badge(canvas, preview));

        // Radius 0 derives the bounds from the field; the menu item frames them.
        var bounds = preview.ClippingBox;
        Assert.Equal(0, bounds.Center.X, 1);
        Assert.InRange(bounds.Max.X, .8, 1.3);
        var menu = new ToolStripDropDown();
        preview.AppendMenuItems(menu);
        menu.Items.OfType<ToolStripMenuItem>().Single(i => i.Text == "Zoom SDF in active Rhino view").PerformClick();
        // Zoom frames the sphere round the bounds, radius half the diagonal, at distance radius /
        // sin 20°: a diagonal of 2 gives 1 / 0.342 ≈ 2.92, checked as the length of the camera
        // direction, which spans camera to target.
        Assert.Equal(bounds.Diagonal.Length / 2 / Math.Sin(20 * Math.PI / 180), viewport.CameraDirection.Length, 3);
        // A radius of 2 on input 8 replaces the derived bounds, so the clipping box reaches x = 2.
        preview.Params.Input[8].SetPersistentData(2.0);
        definition.Solve();
        Assert.Equal(2, preview.ClippingBox.Max.X, 5);

        // Disabling, disconnecting and removing each clear the preview.
        preview.Params.Input[1].SetPersistentData(false);
        definition.Solve();
        Assert.Equal("Disabled", Output(preview));
        view.Redraw();
        // Zero bitmaps after one redraw shows the preview drew nothing.
        Assert.Equal(0, view.BitmapsDrawn);
        preview.Params.Input[1].SetPersistentData(true);
        definition.Solve();
        RedrawUntilDrawn(view);
        Assert.True(view.BitmapsDrawn > 0);
        // Clearing the sources leaves input 0 without a field.
        preview.Params.Input[0].Sources.Clear();
        definition.Solve();
        view.Redraw();
        Assert.Equal(0, view.BitmapsDrawn);
        preview.Params.Input[0].AddSource(field.Params.Output[0]);
        definition.Solve();
        RedrawUntilDrawn(view);
        // Removing the component also resets the service status to No Field.
        definition.Document.RemoveObject(preview, false);
        view.Redraw();
        Assert.Equal(0, view.BitmapsDrawn);
        Assert.StartsWith("No Field", RayMarchPreviewService.Status);
        // Clears the global canvas so later tests don't pick up this one.
        Instances.ActiveCanvas = null;
    }
}
