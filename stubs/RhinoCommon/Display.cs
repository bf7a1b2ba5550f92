// Stand-in for Rhino 8's RhinoCommon (Rhino, Rhino.Display, Rhino.DocObjects.Tables): one document with one
// perspective view whose redraw runs the enabled display conduits into a frame image. Only the members that
// Fractal SDF, its example host and its tests call. Not Rhino's code.
using System.Drawing;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using Rhino.Geometry;

namespace Rhino
{
    public sealed class RhinoDoc
    {
        private RhinoDoc() { Views = new ViewTable(); }
        /// <summary>
        /// This stub always has exactly one document, unlike Rhino, where ActiveDoc can be null
        /// when no document is open.
        /// </summary>
        public static RhinoDoc ActiveDoc { get; } = new();
        public ViewTable Views { get; }
    }

    public static class RhinoApp
    {
        /// <summary>Stands for the UI thread: redraws and invoked delegates run one at a time.</summary>
        internal static readonly object Gate = new();

        /// <summary>The stand-in has no UI thread: the delegate runs at once, one call at a time.</summary>
        public static void InvokeOnUiThread(Delegate method, params object[] args)
        {
            lock (Gate) method.DynamicInvoke(args);
        }
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        internal ViewTable() { ActiveView = new RhinoView(); }
        public RhinoView ActiveView { get; }
        public void Redraw() => ActiveView.Redraw();
    }
}

namespace Rhino.Display
{
    public sealed class RhinoView
    {
        private static object Gate => RhinoApp.Gate;
        private Bitmap _frame;
        internal RhinoView() { ActiveViewport = new RhinoViewport(); }
        public RhinoViewport ActiveViewport { get; }
        public Guid ActiveViewportID => ActiveViewport.Id;
        public bool InDynamicViewChange { get; set; }
        /// <summary>How many bitmaps the conduits drew in the last redraw.</summary>
        public int BitmapsDrawn { get; private set; }

        /// <summary>Clears the frame, then lets each enabled conduit add to the scene bounds and draw its foreground.</summary>
        public void Redraw()
        {
            lock (Gate)
            {
                var size = ActiveViewport.Bounds.Size;
                var frame = new Bitmap(size.Width, size.Height);
                using (var graphics = Graphics.FromImage(frame)) graphics.Clear(Color.FromArgb(160, 160, 160));
                var pipeline = new DisplayPipeline(frame);
                var bounds = new CalculateBoundingBoxEventArgs();
                // Only the bounding-box and foreground channels run in this stub, unlike Rhino,
                // whose redraw also calls conduit channels such as PreDrawObjects and
                // PostDrawObjects.
                foreach (var conduit in DisplayConduit.EnabledConduits) conduit.RunCalculateBoundingBox(bounds);
                foreach (var conduit in DisplayConduit.EnabledConduits) conduit.RunDrawForeground(new DrawEventArgs(ActiveViewport, pipeline));
                pipeline.Dispose();
                _frame?.Dispose();
                _frame = frame;
                BitmapsDrawn = pipeline.BitmapsDrawn;
            }
        }

        /// <summary>A copy of the last redrawn frame.</summary>
        public Bitmap CaptureToBitmap()
        {
            lock (Gate)
            {
                if (_frame is null) Redraw();
                return new Bitmap(_frame);
            }
        }
    }

    public sealed class RhinoViewport
    {
        private const double HalfAngle = 20 * Math.PI / 180;
        private Point3d _target = Point3d.Origin;

        internal RhinoViewport() => SetCameraLocations(Point3d.Origin, new Point3d(6, -8, 5));

        public Guid Id { get; } = Guid.NewGuid();
        public Rectangle Bounds { get; set; } = new(0, 0, 480, 270);
        public Point3d CameraLocation { get; private set; }
        public Vector3d CameraDirection => _target - CameraLocation;
        public Vector3d CameraUp => CameraY;
        public Vector3d CameraX { get; private set; }
        public Vector3d CameraY { get; private set; }
        /// <summary>Points from the target to the camera.</summary>
        public Vector3d CameraZ { get; private set; }
        public bool IsParallelProjection { get; private set; }

        public void SetCameraLocations(Point3d targetLocation, Point3d cameraLocation)
        {
            _target = targetLocation;
            CameraLocation = cameraLocation;
            var z = cameraLocation - targetLocation; z.Unitize();
            var x = Vector3d.CrossProduct(-z, Vector3d.ZAxis);
            if (!x.Unitize()) x = Vector3d.XAxis;
            CameraX = x; CameraZ = z; CameraY = Vector3d.CrossProduct(z, x);
        }

        public bool ChangeToParallelProjection(bool symmetricFrustum) { IsParallelProjection = true; return true; }

        /// <summary>
        /// Both arguments are ignored in this stub, unlike RhinoCommon, which sets the lens from
        /// lensLength. The field of view here stays at HalfAngle.
        /// </summary>
        public bool ChangeToPerspectiveProjection(bool symmetricFrustum, double lensLength) { IsParallelProjection = false; return true; }

        /// <summary>The near-plane rectangle (camera X and Y), near and far along the view direction.</summary>
        public bool GetFrustum(out double left, out double right, out double bottom, out double top, out double nearDistance, out double farDistance)
        {
            double distance = CameraDirection.Length, aspect = Bounds.Width / (double)Math.Max(Bounds.Height, 1);
            nearDistance = IsParallelProjection ? 0.01 : Math.Max(distance * 0.01, 1e-3);
            farDistance = distance * 100;
            double half = (IsParallelProjection ? distance : nearDistance) * Math.Tan(HalfAngle);
            top = half; bottom = -half; right = half * aspect; left = -right;
            return distance > 0;
        }

        /// <summary>Keeps the view direction and moves the camera so the box fills the view.</summary>
        public bool ZoomBoundingBox(BoundingBox box)
        {
            if (!box.IsValid) return false;
            double radius = Math.Max(box.Diagonal.Length * 0.5, 1e-6);
            SetCameraLocations(box.Center, box.Center + CameraZ * (radius / Math.Sin(HalfAngle)));
            return true;
        }
    }

    public abstract class DisplayConduit
    {
        private static readonly List<DisplayConduit> Conduits = [];
        private bool _enabled;

        internal static DisplayConduit[] EnabledConduits { get { lock (Conduits) return [.. Conduits]; } }

        public bool Enabled
        {
            get => _enabled;
            set
            {
                _enabled = value;
                lock (Conduits) { Conduits.Remove(this); if (value) Conduits.Add(this); }
            }
        }

        protected virtual void CalculateBoundingBox(CalculateBoundingBoxEventArgs e) { }
        /// <summary>
        /// This stub never calls this, unlike Rhino, which calls it when a view zooms to extents.
        /// </summary>
        protected virtual void CalculateBoundingBoxZoomExtents(CalculateBoundingBoxEventArgs e) { }
        protected virtual void DrawForeground(DrawEventArgs e) { }
        internal void RunCalculateBoundingBox(CalculateBoundingBoxEventArgs e) => CalculateBoundingBox(e);
        internal void RunDrawForeground(DrawEventArgs e) => DrawForeground(e);
    }

    public sealed class CalculateBoundingBoxEventArgs
    {
        public BoundingBox BoundingBox { get; private set; } = BoundingBox.Unset;
        public void IncludeBoundingBox(BoundingBox box) { var b = BoundingBox; b.Union(box); BoundingBox = b; }
    }

    public sealed class DrawEventArgs
    {
        internal DrawEventArgs(RhinoViewport viewport, DisplayPipeline display) { Viewport = viewport; Display = display; }
        public RhinoViewport Viewport { get; }
        public DisplayPipeline Display { get; }
    }

    /// <summary>Draws into the view's frame image.</summary>
    public sealed class DisplayPipeline : IDisposable
    {
        private readonly Graphics _graphics;
        internal DisplayPipeline(Bitmap frame) { _graphics = Graphics.FromImage(frame); }
        internal int BitmapsDrawn { get; private set; }

        public void DrawBitmap(DisplayBitmap bitmap, int left, int top)
        {
            _graphics.DrawImage(bitmap.Bitmap, left, top, bitmap.Bitmap.Width, bitmap.Bitmap.Height);
            BitmapsDrawn++;
        }

        /// <summary>
        /// middleJustified is ignored in this stub: the text's top-left corner sits at
        /// screenCoordinate. Rhino centres the text on that point when the flag is true.
        /// </summary>
        public void Draw2dText(string text, Color color, Point2d screenCoordinate, bool middleJustified, int height)
        {
            using var font = new Font(FontFamily.GenericSansSerif, height, GraphicsUnit.Pixel);
            using var brush = new SolidBrush(color);
            _graphics.DrawString(text, font, brush, (float)screenCoordinate.X, (float)screenCoordinate.Y);
        }

        public void Dispose() => _graphics.Dispose();
    }

    public sealed class DisplayBitmap : IDisposable
    {
        public DisplayBitmap(Bitmap bitmap) { Bitmap = bitmap; }
        internal Bitmap Bitmap { get; }
        /// <summary>
        /// Releases nothing in this stub and leaves the wrapped Bitmap to its owner, unlike
        /// RhinoCommon, which frees the display resource.
        /// </summary>
        public void Dispose() { }
    }
}
