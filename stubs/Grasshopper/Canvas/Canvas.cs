// Stand-in for Grasshopper's canvas (Grasshopper, Grasshopper.GUI.Canvas, Grasshopper.Kernel.Attributes):
// a control that paints the document's component attributes into an image. Not Grasshopper's code.
using System.Drawing;
using System.Windows.Forms;
using Grasshopper.GUI.Canvas;
using Grasshopper.Kernel;

namespace Grasshopper
{
    public static class Instances
    {
        /// <summary>Set by the host; null when there is no canvas.</summary>
        public static GH_Canvas ActiveCanvas { get; set; }
    }
}

namespace Grasshopper.GUI.Canvas
{
    public enum GH_CanvasChannel { Groups, Wires, Objects, Overlay }

    public class GH_Canvas : Control
    {
        public GH_Canvas(GH_Document document, Size size) { Document = document; Image = new Bitmap(size.Width, size.Height); }
        public GH_Document Document { get; set; }
        public Bitmap Image { get; }

        protected override void OnPaint()
        {
            using var graphics = Graphics.FromImage(Image);
            graphics.Clear(Color.FromArgb(212, 208, 200));
            foreach (var channel in Enum.GetValues<GH_CanvasChannel>())
                foreach (var obj in Document.Objects) obj.Attributes.RenderToCanvas(this, graphics, channel);
        }
    }
}

namespace Grasshopper.Kernel.Attributes
{
    public class GH_ComponentAttributes
    {
        public GH_ComponentAttributes(IGH_Component owner) { Owner = owner; }
        public IGH_Component Owner { get; }
        public RectangleF Bounds { get; set; } = new(0, 0, 120, 60);

        public void RenderToCanvas(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel) => Render(canvas, graphics, channel);

        protected virtual void Render(GH_Canvas canvas, Graphics graphics, GH_CanvasChannel channel)
        {
            // Here the Objects channel gets only a grey box with the nickname. Grasshopper's
            // attributes also draw parameter grips and wires.
            if (channel != GH_CanvasChannel.Objects) return;
            using var fill = new SolidBrush(Color.FromArgb(200, 200, 200));
            graphics.FillRectangle(fill, Bounds);
            graphics.DrawRectangle(Pens.Black, Bounds.X, Bounds.Y, Bounds.Width, Bounds.Height);
            using var font = new Font(FontFamily.GenericSansSerif, 10, GraphicsUnit.Pixel);
            graphics.DrawString(Owner.NickName, font, Brushes.Black, Bounds.X + 4, Bounds.Y + 4);
        }
    }
}
