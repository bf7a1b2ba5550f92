/*
 * Draws and caches 24×24 icons for the component enum `ComponentIcon`, using System.Drawing
 * (GDI+). `Get` is the only entry point. It looks the icon up in a locked dictionary and calls
 * `Draw` only on the first request for each value. `Draw` paints a shared rounded background tile
 * in a colour chosen by `Accent`, then runs one switch case with hand-placed coordinates, helped
 * by `Polar` for points spaced around a circle and by `RoundedRect` for rounded outlines. Each
 * bitmap that is drawn is stored and returned to every later caller, so all callers share the same
 * instance.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;

namespace JalreTro.Grasshopper.UI;

internal static class IconFactory
{
    /// <summary>
    /// Maps each icon value to the bitmap drawn for it. Nothing in this class removes entries, so
    /// each bitmap is built at most once and then lives as long as the process. The dictionary also
    /// serves as the lock object for `Get`, so it must not be handed out anywhere else.
    /// </summary>
    private static readonly Dictionary<ComponentIcon, Bitmap> Cache = new();
    /// <summary>
    /// The lookup and the call to `Draw` both run inside the lock. Two threads asking for the same
    /// icon therefore cannot both draw it, and the second one receives the bitmap the first one
    /// stored. The cost is that drawing one icon blocks lookups of every other icon until it
    /// finishes. The assignment `Cache[icon] = Draw(icon)` stores the new bitmap and also returns
    /// it. The returned object is shared, so callers must not dispose or change it.
    /// </summary>
    public static Bitmap Get(ComponentIcon icon) { lock (Cache) return Cache.TryGetValue(icon, out var existing) ? existing : Cache[icon] = Draw(icon); }

    /// <summary>
    /// Builds a new bitmap for one icon. It always paints the tile and border first, then draws the
    /// symbol for the matching case on top. A value with no case keeps only the empty tile, with no
    /// error. The caller takes ownership of the returned bitmap; here that caller is `Get`, which
    /// stores it.
    /// </summary>
    private static Bitmap Draw(ComponentIcon icon)
    {
        // The size is fixed at 24×24 pixels, and every coordinate in the switch below is written
        // for that grid, with (0,0) at the top left and y growing downward. The 32-bit ARGB format
        // keeps an alpha channel, so the rounded corners outside the tile can be transparent.
        var bitmap = new Bitmap(24, 24, PixelFormat.Format32bppArgb);
        // The `Graphics` object is disposed when this block ends, before the bitmap is returned.
        // The bitmap itself is not disposed, because it is the result of the method.
        using (var g = Graphics.FromImage(bitmap))
        {
            // Anti-aliasing blends the many fractional coordinates used below (such as 3.5f or
            // 1.7f) across neighbouring pixels. Without it they would snap to whole pixels and the
            // small shapes would look jagged.
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Clears every pixel to transparent, so the four corners outside the rounded tile stay
            // see-through wherever the icon is shown.
            g.Clear(Color.Transparent);
            // Computed once per icon. The border, `fill` and `spark` brushes below are all derived
            // from it and differ only in alpha.
            var accent = Accent(icon);
            // `panel` is the near-opaque background of the tile. Some cases, such as Sierpinski
            // and BooleanDifference, also fill shapes with it so those areas look cut out of the
            // symbol. `Color.FromArgb(alpha, accent)` keeps the accent's RGB and replaces only its
            // alpha. This gives 220 for the border, 105 for the translucent `fill` and 245 for the
            // almost solid `spark`. `shape` is the main outline and `detail` is a thinner, lighter
            // secondary line.
            using (var panel = new SolidBrush(Color.FromArgb(238, 27, 31, 42)))
            using (var border = new Pen(Color.FromArgb(220, accent), 1.2f))
            using (var shape = new Pen(Color.FromArgb(245, 245, 248), 1.55f) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            using (var detail = new Pen(Color.FromArgb(210, 225, 231, 240), 1f) { StartCap = LineCap.Round, EndCap = LineCap.Round })
            using (var fill = new SolidBrush(Color.FromArgb(105, accent)))
            using (var spark = new SolidBrush(Color.FromArgb(245, accent)))
            using (var tile = RoundedRect(new RectangleF(1, 1, 22, 22), 5))
            {
                // The fill comes before the outline so the border stroke sits on top of the tile's
                // edge and is not half covered.
                g.FillPath(panel, tile);
                g.DrawPath(border, tile);
                // Each case paints in the same layered order: translucent `fill` areas first, then
                // `shape` outlines, then `detail` or `spark` accents. Later calls paint over
                // earlier ones, so reordering the calls inside a case changes what is visible.
                switch (icon)
                {
                    case ComponentIcon.Sphere:
                        g.FillEllipse(fill, 5, 5, 14, 14);
                        g.DrawEllipse(shape, 5, 5, 14, 14);
                        // The narrower arc, 8 wide against the 14-wide circle, sweeps 200 degrees
                        // from 80 degrees. GDI+ measures angles clockwise from the positive x
                        // axis, so the arc covers the left side of the ellipse's bounding box.
                        g.DrawArc(detail, 8, 5, 8, 14, 80, 200);
                        break;
                    case ComponentIcon.Box:
                        g.FillRectangle(fill, 6, 6, 12, 12);
                        g.DrawRectangle(shape, 6, 6, 12, 12);
                        // These three lines draw the top of the box as an offset parallelogram.
                        // The front square's top corners (6,6) and (18,6) lead up to the back edge
                        // at y = 3.5.
                        g.DrawLine(detail, 6, 6, 10, 3.5f);
                        g.DrawLine(detail, 18, 6, 21, 3.5f);
                        g.DrawLine(detail, 10, 3.5f, 21, 3.5f);
                        break;
                    case ComponentIcon.Torus:
                        g.FillEllipse(fill, 3.5f, 6, 17, 12);
                        g.DrawEllipse(shape, 3.5f, 6, 17, 12);
                        // The hole is a smaller ellipse 7×6 wide, centred at (12,12) like the
                        // outer 17×12 ellipse. It is drawn with the outline pen only, so the hole
                        // gets no separate fill.
                        g.DrawEllipse(shape, 8.5f, 9, 7, 6);
                        break;
                    case ComponentIcon.Capsule:
                        // `RoundedRect` is given a width of 8 and a radius of 4, so the arc
                        // diameter (8) equals the width. The two top arcs then meet and form a
                        // full semicircle, and the same happens at the bottom, which gives a
                        // stadium outline. The path is disposed once it has been drawn.
                        using (var path = RoundedRect(new RectangleF(8, 3, 8, 18), 4))
                        {
                            g.FillPath(fill, path);
                            g.DrawPath(shape, path);
                        }
                        break;
                    case ComponentIcon.Cylinder:
                        g.FillRectangle(fill, 6, 6, 12, 12);
                        // The body is filled with the rectangle plus both end ellipses, so the
                        // ends look rounded. Only the top ellipse gets a full outline. The bottom
                        // ellipse gets only a 0 to 180 degree arc, which in GDI+ is its lower,
                        // front half.
                        g.FillEllipse(fill, 6, 3.5f, 12, 5);
                        g.FillEllipse(fill, 6, 15.5f, 12, 5);
                        g.DrawEllipse(shape, 6, 3.5f, 12, 5);
                        g.DrawLine(shape, 6, 6, 6, 18);
                        g.DrawLine(shape, 18, 6, 18, 18);
                        g.DrawArc(shape, 6, 15.5f, 12, 5, 0, 180);
                        break;
                    case ComponentIcon.Plane:
                        // The same four corners are passed to both the fill and the outline, so
                        // the two stay aligned. Any edit must change both arrays.
                        g.FillPolygon(fill, new[] { new PointF(3, 15), new PointF(15, 5), new PointF(21, 10), new PointF(9, 20) });
                        g.DrawPolygon(shape, new[] { new PointF(3, 15), new PointF(15, 5), new PointF(21, 10), new PointF(9, 20) });
                        g.DrawLine(detail, 9, 20, 9, 8);
                        break;
                    case ComponentIcon.Cone:
                        g.FillPolygon(fill, new[] { new PointF(12, 4), new PointF(19, 17), new PointF(5, 17) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 4), new PointF(19, 17), new PointF(5, 17) });
                        g.DrawEllipse(detail, 5, 14, 14, 6);
                        g.DrawLine(detail, 12, 4, 12, 17);
                        break;
                    case ComponentIcon.HexPrism:
                        g.FillPolygon(fill, new[] { new PointF(6, 7), new PointF(12, 4), new PointF(19, 7), new PointF(19, 12), new PointF(12, 16), new PointF(6, 12) });
                        g.DrawPolygon(shape, new[] { new PointF(6, 7), new PointF(12, 4), new PointF(19, 7), new PointF(19, 12), new PointF(12, 16), new PointF(6, 12) });
                        g.DrawPolygon(detail, new[] { new PointF(6, 12), new PointF(12, 16), new PointF(19, 12), new PointF(19, 17), new PointF(12, 21), new PointF(6, 17) });
                        g.DrawLine(detail, 6, 7, 6, 17);
                        g.DrawLine(detail, 19, 7, 19, 17);
                        g.DrawLine(detail, 12, 16, 12, 21);
                        break;
                    case ComponentIcon.TriPrism:
                        g.FillPolygon(fill, new[] { new PointF(5, 17), new PointF(12, 4), new PointF(19, 17) });
                        g.DrawPolygon(shape, new[] { new PointF(5, 17), new PointF(12, 4), new PointF(19, 17) });
                        g.DrawLine(detail, 5, 17, 9, 20);
                        g.DrawLine(detail, 12, 4, 16, 7);
                        g.DrawLine(detail, 19, 17, 16, 20);
                        g.DrawLine(detail, 9, 20, 16, 20);
                        g.DrawLine(detail, 16, 7, 16, 20);
                        break;
                    case ComponentIcon.Link:
                        g.DrawLine(shape, 7, 7, 17, 7);
                        g.DrawLine(shape, 7, 17, 17, 17);
                        g.DrawArc(shape, 14, 7, 6, 10, 270, 180);
                        g.DrawArc(shape, 4, 7, 6, 10, 90, 180);
                        g.DrawLine(detail, 7, 10, 17, 10);
                        g.DrawLine(detail, 7, 14, 17, 14);
                        break;
                    case ComponentIcon.Tetrahedron:
                        g.FillPolygon(fill, new[] { new PointF(12, 3), new PointF(20, 17), new PointF(5, 19) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 17), new PointF(5, 19) });
                        g.DrawLine(detail, 12, 3, 12, 15);
                        g.DrawLine(detail, 5, 19, 12, 15);
                        g.DrawLine(detail, 20, 17, 12, 15);
                        break;
                    case ComponentIcon.Octahedron:
                        g.FillPolygon(fill, new[] { new PointF(12, 3), new PointF(20, 11), new PointF(13, 21), new PointF(4, 13) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 11), new PointF(13, 21), new PointF(4, 13) });
                        g.DrawLine(detail, 4, 13, 20, 11);
                        g.DrawLine(detail, 12, 3, 13, 21);
                        break;
                    case ComponentIcon.Dodecahedron:
                        // The pentagon is stored once in `pent` and reused for the fill and the
                        // outline, unlike most cases, which repeat their literal arrays.
                        var pent = new[] { new PointF(12, 3), new PointF(20, 8), new PointF(18, 18), new PointF(8, 20), new PointF(4, 10) };
                        g.FillPolygon(fill, pent);
                        g.DrawPolygon(shape, pent);
                        g.DrawLine(detail, 12, 3, 12, 15);
                        g.DrawLine(detail, 4, 10, 18, 18);
                        g.DrawLine(detail, 20, 8, 8, 20);
                        break;
                    case ComponentIcon.Icosahedron:
                        g.FillPolygon(fill, new[] { new PointF(12, 3), new PointF(21, 11), new PointF(16, 21), new PointF(5, 18), new PointF(3, 9) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(21, 11), new PointF(16, 21), new PointF(5, 18), new PointF(3, 9) });
                        g.DrawLine(detail, 12, 3, 5, 18);
                        g.DrawLine(detail, 12, 3, 16, 21);
                        g.DrawLine(detail, 3, 9, 16, 21);
                        g.DrawLine(detail, 21, 11, 5, 18);
                        g.DrawLine(detail, 3, 9, 21, 11);
                        break;
                    case ComponentIcon.ConvexHull:
                        g.FillPolygon(fill, new[] { new PointF(12, 5), new PointF(19, 9), new PointF(17, 18), new PointF(8, 19), new PointF(4, 11) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 5), new PointF(19, 9), new PointF(17, 18), new PointF(8, 19), new PointF(4, 11) });
                        g.DrawLine(detail, 3, 8, 19, 5);
                        g.DrawLine(detail, 5, 5, 21, 12);
                        g.DrawLine(detail, 8, 3, 18, 20);
                        g.DrawLine(detail, 4, 17, 20, 15);
                        break;
                    case ComponentIcon.PointHull:
                        // Places five dots evenly around a circle of radius 7 centred at (12,12).
                        // The first angle, -π/2, points straight up: `Polar` returns (12, 5). Each
                        // step adds 2π/5, which is 72 degrees. Each dot is 3.4 wide and shifted by
                        // half that width so it is centred on its point, and a spoke joins it to
                        // the centre.
                        for (var i = 0; i < 5; i++)
                        {
                            var p = Polar(12, 12, 7, -Math.PI / 2 + i * Math.Tau / 5);
                            g.FillEllipse(spark, p.X - 1.7f, p.Y - 1.7f, 3.4f, 3.4f);
                            g.DrawLine(detail, 12, 12, p.X, p.Y);
                        }
                        g.DrawEllipse(shape, 9.5f, 9.5f, 5, 5);
                        break;
                    case ComponentIcon.PolyhedronCatalog:
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 8), new PointF(19, 17), new PointF(12, 21), new PointF(5, 17), new PointF(4, 8) });
                        g.DrawLine(detail, 4, 8, 19, 17);
                        g.DrawLine(detail, 20, 8, 5, 17);
                        g.DrawLine(detail, 12, 3, 12, 21);
                        break;
                    case ComponentIcon.PolyhedronDual:
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 8), new PointF(18, 18), new PointF(7, 20), new PointF(4, 10) });
                        g.DrawPolygon(detail, new[] { new PointF(12, 6), new PointF(17, 10), new PointF(15, 16), new PointF(9, 17), new PointF(7, 11) });
                        g.DrawLine(detail, 12, 3, 12, 20);
                        break;
                    case ComponentIcon.PolyhedronTruncate:
                        g.FillPolygon(fill, new[] { new PointF(8, 5), new PointF(16, 5), new PointF(20, 10), new PointF(18, 17), new PointF(12, 21), new PointF(5, 17), new PointF(4, 10) });
                        g.DrawPolygon(shape, new[] { new PointF(8, 5), new PointF(16, 5), new PointF(20, 10), new PointF(18, 17), new PointF(12, 21), new PointF(5, 17), new PointF(4, 10) });
                        g.DrawLine(detail, 8, 5, 12, 12);
                        g.DrawLine(detail, 16, 5, 12, 12);
                        g.DrawLine(detail, 5, 17, 12, 12);
                        g.DrawLine(detail, 18, 17, 12, 12);
                        break;
                    case ComponentIcon.PolyhedronRectify:
                        // The dashed pen is created and disposed inside this case because no other
                        // case uses it. It draws a faint box first, so the solid diamond drawn
                        // afterwards lies on top of it.
                        using (var faint = new Pen(Color.FromArgb(180, 225, 231, 240), 1f) { DashStyle = DashStyle.Dash })
                        {
                            g.DrawRectangle(faint, 6, 6, 12, 12);
                            g.DrawLine(faint, 6, 6, 10, 3);
                            g.DrawLine(faint, 18, 6, 21, 3);
                            g.DrawLine(faint, 10, 3, 21, 3);
                        }
                        g.FillPolygon(fill, new[] { new PointF(12, 5), new PointF(19, 12), new PointF(12, 19), new PointF(5, 12) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 5), new PointF(19, 12), new PointF(12, 19), new PointF(5, 12) });
                        g.DrawLine(detail, 12, 5, 12, 19);
                        g.DrawLine(detail, 5, 12, 19, 12);
                        break;
                    case ComponentIcon.Archimedean:
                        g.FillPolygon(fill, new[] { new PointF(8, 4), new PointF(16, 4), new PointF(21, 10), new PointF(18, 18), new PointF(12, 21), new PointF(5, 17), new PointF(3, 10) });
                        g.DrawPolygon(shape, new[] { new PointF(8, 4), new PointF(16, 4), new PointF(21, 10), new PointF(18, 18), new PointF(12, 21), new PointF(5, 17), new PointF(3, 10) });
                        g.DrawLine(detail, 8, 4, 12, 13);
                        g.DrawLine(detail, 16, 4, 12, 13);
                        g.DrawLine(detail, 3, 10, 12, 13);
                        g.DrawLine(detail, 21, 10, 12, 13);
                        break;
                    case ComponentIcon.Catalan:
                        g.FillPolygon(fill, new[] { new PointF(12, 3), new PointF(20, 9), new PointF(17, 19), new PointF(7, 19), new PointF(4, 9) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 9), new PointF(17, 19), new PointF(7, 19), new PointF(4, 9) });
                        g.DrawLine(detail, 12, 3, 12, 15);
                        g.DrawLine(detail, 4, 9, 12, 15);
                        g.DrawLine(detail, 20, 9, 12, 15);
                        g.DrawLine(detail, 7, 19, 12, 15);
                        g.DrawLine(detail, 17, 19, 12, 15);
                        break;
                    case ComponentIcon.KeplerPoinsot:
                        // Builds a five-pointed star from five triangles. `a` and `c` are
                        // neighbouring points on an inner circle of radius 3. `b` lies on the
                        // outer circle of radius 9, halfway between them in angle (the i + 0.5
                        // step), so each triangle forms one point of the star. Even indices use
                        // `fill` and odd ones use `spark`. With five triangles, the last one (i =
                        // 4) and the first one (i = 0) both use `fill` and sit next to each other.
                        for (var i = 0; i < 5; i++)
                        {
                            var a = Polar(12, 12, 3, -Math.PI / 2 + i * Math.Tau / 5);
                            var b = Polar(12, 12, 9, -Math.PI / 2 + (i + 0.5) * Math.Tau / 5);
                            var c = Polar(12, 12, 3, -Math.PI / 2 + (i + 1) * Math.Tau / 5);
                            g.FillPolygon(i % 2 == 0 ? fill : spark, new[] { a, b, c });
                            g.DrawLine(detail, a, b);
                        }
                        g.DrawEllipse(shape, 8, 8, 8, 8);
                        break;
                    case ComponentIcon.RoundKepler:
                        // Six directions 60 degrees apart, starting straight up. `Polar` is called
                        // twice for the same angle to get the x and y of a 4-wide dot centred at
                        // radius 7. The spoke runs a little further, to radius 8, so it passes
                        // through the dot.
                        for (var i = 0; i < 6; i ++)
                        {
                            var a = -Math.PI / 2 + i * Math.PI / 3;
                            g.FillEllipse(i % 2 == 0 ? fill : spark, Polar(12, 12, 7, a).X - 2, Polar(12, 12, 7, a).Y - 2, 4, 4);
                            g.DrawLine(shape, new PointF(12, 12), Polar(12, 12, 8, a));
                        }
                        g.FillEllipse(fill, 7, 7, 10, 10);
                        g.DrawEllipse(shape, 7, 7, 10, 10);
                        break;
                    case ComponentIcon.SmallStarDodeca:
                        // The angle step here is 4π/5, or 144 degrees, so each line skips one
                        // corner of a regular pentagon, and the five lines together trace a
                        // pentagram. Two pentagrams are drawn with different centres and radii,
                        // (13,10) r6 and (10,14) r7. The two lines after the loop join matching
                        // points on them, at -π/2 and at 0.3 radians.
                        for (var i = 0; i < 5; i++) { g.DrawLine(detail, Polar(13, 10, 6, -Math.PI / 2 + i * Math.PI * 4 / 5), Polar(13, 10, 6, -Math.PI / 2 + (i + 1) * Math.PI * 4 / 5)); g.DrawLine(shape, Polar(10, 14, 7, -Math.PI / 2 + i * Math.PI * 4 / 5), Polar(10, 14, 7, -Math.PI / 2 + (i + 1) * Math.PI * 4 / 5)); }
                        g.DrawLine(detail, Polar(13, 10, 6, -Math.PI / 2), Polar(10, 14, 7, -Math.PI / 2));
                        g.DrawLine(detail, Polar(13, 10, 6, 0.3), Polar(10, 14, 7, 0.3));
                        break;
                    case ComponentIcon.GreatDodeca:
                        var outer = new[] { new PointF(13, 3), new PointF(20, 8), new PointF(18, 16), new PointF(10, 18), new PointF(5, 10) };
                        var inner = new[] { new PointF(10, 7), new PointF(17, 10), new PointF(15, 19), new PointF(7, 20), new PointF(3, 12) };
                        g.FillPolygon(fill, inner);
                        g.DrawPolygon(detail, outer);
                        g.DrawPolygon(shape, inner);
                        // Each outer corner is joined to the inner corner with the same index.
                        // Each inner corner is also joined to the corner two places further on,
                        // wrapping with `% 5`, which draws a pentagram inside the inner pentagon.
                        // The `outer` and `inner` arrays must therefore have five points each.
                        for (var i = 0; i < 5; i++) { g.DrawLine(detail, outer[i], inner[i]); g.DrawLine(shape, inner[i], inner[(i + 2) % 5]); }
                        break;
                    case ComponentIcon.GreatStellatedDodeca:
                        for (var i = 0; i < 5; i++)
                        {
                            // Each triangle starts at the centre (10,14) and reaches two points at
                            // radius 8, 0.5 radians apart. The starting angle for index i is i ×
                            // 72 degrees minus 0.6 radians, so the five triangles are evenly
                            // spaced but rotated away from straight up.
                            var a = i * Math.Tau / 5 - 0.6;
                            g.FillPolygon(i % 2 == 0 ? fill : spark, new[] { new PointF(10, 14), Polar(10, 14, 8, a), Polar(10, 14, 8, a + .5) });
                            g.DrawLine(shape, new PointF(10, 14), Polar(10, 14, 8, a));
                        }
                        g.DrawPolygon(detail, new[] { new PointF(8, 8), new PointF(14, 5), new PointF(20, 9), new PointF(18, 15), new PointF(12, 17) });
                        g.DrawLine(detail, 8, 8, 10, 14);
                        g.DrawLine(detail, 20, 9, 10, 14);
                        break;
                    case ComponentIcon.GreatIcosa:
                        g.FillPolygon(fill, new[] { new PointF(12, 3), new PointF(21, 11), new PointF(16, 21), new PointF(5, 18), new PointF(3, 9) });
                        // The end angle is two 144-degree steps past the start, which is 288
                        // degrees, the same as -72 degrees. Each line therefore joins neighbouring
                        // corners of a radius-9 pentagon. Tracing i = 0 to 4, the lines run 0→288,
                        // 144→72, 288→216, 72→0 and 216→144 degrees, measured from straight up.
                        for (var i = 0; i < 5; i++) g.DrawLine(shape, Polar(12, 12, 9, -Math.PI / 2 + i * Math.PI * 4 / 5), Polar(12, 12, 9, -Math.PI / 2 + (i + 2) * Math.PI * 4 / 5));
                        break;
                    case ComponentIcon.HullFaceSpikes:
                        g.DrawPolygon(detail, new[] { new PointF(5, 9), new PointF(14, 4), new PointF(20, 10), new PointF(16, 19), new PointF(7, 18) });
                        g.FillPolygon(fill, new[] { new PointF(5, 9), new PointF(14, 4), new PointF(12, 12) });
                        g.FillPolygon(spark, new[] { new PointF(14, 4), new PointF(20, 10), new PointF(12, 12) });
                        // The three shape lines come last and all start at (12,12), so they lie on
                        // top of the two filled triangles that share that corner.
                        g.DrawLine(shape, 12, 12, 12, 2);
                        g.DrawLine(shape, 12, 12, 5, 9);
                        g.DrawLine(shape, 12, 12, 20, 10);
                        break;
                    case ComponentIcon.DodecaFaceSpikes:
                        for (var i = 0; i < 5; i++)
                        {
                            // Five directions 72 degrees apart, starting straight up. Each spike
                            // is a triangle from (12,13) to two points at radius 8, 0.35 radians
                            // on either side of the direction. A detail line runs along the middle
                            // of each spike, and colours alternate by index.
                            var a = -Math.PI / 2 + i * Math.Tau / 5;
                            g.FillPolygon(i % 2 == 0 ? fill : spark, new[] { new PointF(12, 13), Polar(12, 13, 8, a - .35), Polar(12, 13, 8, a + .35) });
                            g.DrawLine(detail, new PointF(12, 13), Polar(12, 13, 8, a));
                        }
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 9), new PointF(17, 19), new PointF(7, 19), new PointF(4, 9) });
                        break;
                    case ComponentIcon.IcosaFaceSpikes:
                        g.FillPolygon(fill, new[] { new PointF(12, 2), new PointF(21, 12), new PointF(12, 14) });
                        g.FillPolygon(spark, new[] { new PointF(21, 12), new PointF(16, 21), new PointF(12, 14) });
                        g.FillPolygon(fill, new[] { new PointF(16, 21), new PointF(5, 18), new PointF(12, 14) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 2), new PointF(21, 12), new PointF(16, 21), new PointF(5, 18), new PointF(3, 9) });
                        g.DrawLine(shape, 12, 14, 12, 2);
                        g.DrawLine(detail, 12, 14, 21, 12);
                        g.DrawLine(detail, 12, 14, 5, 18);
                        break;
                    case ComponentIcon.FacetSpikes:
                        // Six spikes 60 degrees apart. The base corners `m1` and `m2` sit at
                        // radius 3, 0.5 radians on either side of the spike's direction, and the
                        // tip `o` is at radius 9. Each triangle is filled and then outlined with
                        // the same array. The pentagon drawn after the loop lies over the spike
                        // bases.
                        for (var i = 0; i < 6; i++)
                        {
                            var a = -Math.PI / 2 + i * Math.PI / 3;
                            var o = Polar(12, 12, 9, a);
                            var m1 = Polar(12, 12, 3, a - .5);
                            var m2 = Polar(12, 12, 3, a + .5);
                            g.FillPolygon(i % 2 == 0 ? fill : spark, new[] { m1, o, m2 });
                            g.DrawPolygon(detail, new[] { m1, o, m2 });
                        }
                        g.DrawPolygon(shape, new[] { new PointF(9, 9), new PointF(15, 9), new PointF(17, 14), new PointF(12, 17), new PointF(7, 14) });
                        break;
                    case ComponentIcon.ConeSpikes:
                        g.FillEllipse(fill, 7, 8, 10, 9);
                        // Four spikes 90 degrees apart, starting straight up. The tip is at radius
                        // 9 and the base corners at radius 4, 0.34 radians on either side. Only
                        // the two slanted sides are stroked, leaving the base open over the
                        // ellipse filled before the loop.
                        for (var i = 0; i < 4; i++)
                        {
                            var a = -Math.PI / 2 + i * Math.PI / 2;
                            var tip = Polar(12, 12, 9, a);
                            var left = Polar(12, 12, 4, a - .34);
                            var right = Polar(12, 12, 4, a + .34);
                            g.FillPolygon(i % 2 == 0 ? fill : spark, new[] { left, tip, right });
                            g.DrawLine(shape, left, tip);
                            g.DrawLine(shape, tip, right);
                        }
                        g.DrawEllipse(detail, 7, 8, 10, 9);
                        break;
                    case ComponentIcon.RadialSpikes:
                        // Eight spokes 45 degrees apart. Unlike most loops here, they start at
                        // angle 0, pointing right. The spokes are drawn with the accent `border`
                        // pen from radius 3 to the tip at radius 9, and a 3-wide dot is centred on
                        // each tip.
                        for (var i = 0; i < 8; i++)
                        {
                            var a = i * Math.PI / 4;
                            var tip = Polar(12, 12, 9, a);
                            g.DrawLine(border, Polar(12, 12, 3, a), tip);
                            g.FillEllipse(spark, tip.X - 1.5f, tip.Y - 1.5f, 3, 3);
                        }
                        g.FillEllipse(fill, 7, 7, 10, 10);
                        g.DrawEllipse(shape, 7, 7, 10, 10);
                        break;
                    case ComponentIcon.SymmetryCompound:
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 17), new PointF(5, 19) });
                        g.DrawPolygon(detail, new[] { new PointF(12, 21), new PointF(4, 7), new PointF(19, 5) });
                        g.DrawLine(detail, 12, 3, 12, 21);
                        break;
                    case ComponentIcon.Ellipsoid:
                        g.FillEllipse(fill, 4, 7, 16, 10);
                        g.DrawEllipse(shape, 4, 7, 16, 10);
                        g.DrawArc(detail, 8, 7, 8, 10, 80, 200);
                        break;
                    case ComponentIcon.RoundedCylinder:
                        using (var path = RoundedRect(new RectangleF(5, 4, 14, 16), 5))
                        {
                            g.FillPath(fill, path);
                            g.DrawPath(shape, path);
                        }
                        g.DrawArc(detail, 6, 5, 12, 5, 180, 180);
                        break;
                    case ComponentIcon.CappedTorus:
                        g.DrawArc(shape, 4, 5, 16, 14, 210, 240);
                        g.DrawArc(detail, 8, 8, 8, 8, 210, 240);
                        g.DrawLine(shape, 5, 8, 8, 6);
                        g.DrawLine(shape, 19, 8, 16, 6);
                        break;
                    case ComponentIcon.Pyramid:
                        g.FillPolygon(fill, new[] { new PointF(12, 3), new PointF(20, 19), new PointF(4, 19) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 19), new PointF(4, 19) });
                        g.DrawLine(detail, 12, 3, 12, 19);
                        break;
                    case ComponentIcon.CutSphere:
                        g.FillEllipse(fill, 4, 4, 16, 16);
                        g.DrawEllipse(shape, 4, 4, 16, 16);
                        g.DrawLine(shape, 5, 13, 19, 13);
                        g.DrawLine(detail, 7, 15, 17, 15);
                        break;
                    case ComponentIcon.HollowSphere:
                        g.DrawEllipse(shape, 4, 4, 16, 16);
                        g.DrawEllipse(detail, 7, 7, 10, 10);
                        g.DrawArc(shape, 5, 5, 14, 14, 205, 130);
                        break;
                    case ComponentIcon.RoundedCone:
                        g.FillPolygon(fill, new[] { new PointF(12, 4), new PointF(19, 18), new PointF(5, 18) });
                        g.DrawLines(shape, new[] { new PointF(12, 4), new PointF(19, 18), new PointF(5, 18), new PointF(12, 4) });
                        g.DrawArc(detail, 5, 15, 14, 6, 0, 180);
                        break;
                    case ComponentIcon.SolidAngle:
                        g.FillPie(fill, 5, 5, 14, 14, 210, 120);
                        g.DrawArc(shape, 5, 5, 14, 14, 210, 120);
                        g.DrawLine(shape, 12, 12, 5.8f, 16);
                        g.DrawLine(shape, 12, 12, 18.2f, 16);
                        g.DrawArc(detail, 7, 7, 10, 10, 210, 120);
                        break;
                    case ComponentIcon.RhombusPrism:
                        g.FillPolygon(fill, new[] { new PointF(5, 11), new PointF(13, 5), new PointF(20, 11), new PointF(12, 18) });
                        g.DrawPolygon(shape, new[] { new PointF(5, 11), new PointF(13, 5), new PointF(20, 11), new PointF(12, 18) });
                        g.DrawLine(detail, 5, 11, 8, 15);
                        g.DrawLine(detail, 13, 5, 16, 9);
                        g.DrawLine(detail, 20, 11, 16, 17);
                        g.DrawLine(detail, 8, 15, 16, 17);
                        break;
                    case ComponentIcon.RegularPrism:
                        g.FillPolygon(fill, new[] { new PointF(7, 7), new PointF(14, 4), new PointF(20, 8), new PointF(20, 16), new PointF(13, 20), new PointF(6, 16) });
                        g.DrawPolygon(shape, new[] { new PointF(7, 7), new PointF(14, 4), new PointF(20, 8), new PointF(20, 16), new PointF(13, 20), new PointF(6, 16) });
                        g.DrawPolygon(detail, new[] { new PointF(7, 10), new PointF(14, 7), new PointF(18, 10), new PointF(18, 14), new PointF(13, 17), new PointF(8, 14) });
                        g.DrawLine(detail, 7, 7, 7, 10);
                        g.DrawLine(detail, 20, 8, 18, 10);
                        g.DrawLine(detail, 13, 20, 13, 17);
                        break;
                    case ComponentIcon.Antiprism:
                        g.DrawPolygon(shape, new[] { new PointF(12, 4), new PointF(20, 10), new PointF(16, 20), new PointF(7, 20), new PointF(4, 10) });
                        g.DrawPolygon(detail, new[] { new PointF(12, 7), new PointF(17, 11), new PointF(15, 17), new PointF(9, 17), new PointF(7, 11) });
                        // Each zigzag line joins a point at radius 8, on a corner of the outer
                        // pentagon, to a point at radius 5 that is half a step (36 degrees)
                        // further round. The inner points fall between the outer corners, the way
                        // an antiprism's rings are offset.
                        for (var i = 0; i < 5; i++)
                            g.DrawLine(detail, Polar(12, 12, 8, -Math.PI / 2 + i * Math.Tau / 5), Polar(12, 12, 5, -Math.PI / 2 + (i + .5) * Math.Tau / 5));
                        break;
                    case ComponentIcon.Superquadric:
                        g.FillPolygon(fill, new[] { new PointF(6, 8), new PointF(12, 4), new PointF(19, 8), new PointF(18, 17), new PointF(11, 21), new PointF(5, 16) });
                        g.DrawPolygon(shape, new[] { new PointF(6, 8), new PointF(12, 4), new PointF(19, 8), new PointF(18, 17), new PointF(11, 21), new PointF(5, 16) });
                        g.DrawArc(detail, 7, 7, 10, 11, 195, 150);
                        g.DrawLine(detail, 6, 8, 18, 17);
                        break;
                    case ComponentIcon.RegularPyramid:
                        g.FillPolygon(fill, new[] { new PointF(13, 3), new PointF(20, 16), new PointF(14, 21), new PointF(4, 17) });
                        g.DrawPolygon(shape, new[] { new PointF(13, 3), new PointF(20, 16), new PointF(14, 21), new PointF(4, 17) });
                        g.DrawLine(detail, 13, 3, 14, 17);
                        g.DrawLine(detail, 4, 17, 14, 17);
                        g.DrawLine(detail, 20, 16, 14, 17);
                        break;
                    case ComponentIcon.Bipyramid:
                        g.FillPolygon(fill, new[] { new PointF(12, 3), new PointF(20, 12), new PointF(12, 21), new PointF(4, 12) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(20, 12), new PointF(12, 21), new PointF(4, 12) });
                        g.DrawLine(detail, 12, 3, 12, 21);
                        g.DrawLine(detail, 4, 12, 20, 12);
                        break;
                    case ComponentIcon.Mandelbulb:
                        // Eight discs 6.4 wide, with centres on a radius of 5.3 at 45-degree
                        // steps. Each disc is offset by half its width, 3.2, so it is centred on
                        // its point. Neighbouring discs overlap, and the translucent fill looks
                        // denser where they do.
                        for (var i = 0; i < 8; i++)
                        {
                            var a = i * Math.PI / 4;
                            var x = 12 + 5.3f * (float)Math.Cos(a);
                            var y = 12 + 5.3f * (float)Math.Sin(a);
                            g.FillEllipse(fill, x - 3.2f, y - 3.2f, 6.4f, 6.4f);
                        }
                        g.FillEllipse(spark, 9, 9, 6, 6);
                        g.DrawEllipse(shape, 4.5f, 4.5f, 15, 15);
                        break;
                    case ComponentIcon.Mandelbrot:
                        g.FillEllipse(fill, 7, 6, 10, 12);
                        g.FillEllipse(fill, 4, 9, 7, 7);
                        g.FillEllipse(fill, 15, 10, 4, 4);
                        g.DrawEllipse(shape, 7, 6, 10, 12);
                        g.DrawEllipse(shape, 4, 9, 7, 7);
                        break;
                    case ComponentIcon.Menger:
                        // A 3×3 grid of 4-pixel squares on a 4.7 pitch, leaving a 0.7 gap between
                        // them. The middle cell (r = 1, c = 1) is skipped, so eight squares are
                        // drawn. The last square ends at 5 + 2 × 4.7 + 4 = 18.4.
                        for (var r = 0; r < 3; r++)
                            for (var c = 0; c < 3; c++)
                                if (r != 1 || c != 1)
                                {
                                    var rect = new RectangleF(5f + c * 4.7f, 5f + r * 4.7f, 4, 4);
                                    g.FillRectangle(fill, rect);
                                    g.DrawRectangle(detail, rect.X, rect.Y, rect.Width, rect.Height);
                                }
                        break;
                    case ComponentIcon.Kaleidoscope:
                        // Six 60-degree wedges with their tips at the centre and outer corners at
                        // radius 8. They start at angle 0 and alternate between `fill` and `spark`
                        // by index.
                        for (var i = 0; i < 6; i++)
                        {
                            var a = i * Math.PI / 3;
                            var b = (i + 1) * Math.PI / 3;
                            g.FillPolygon(i % 2 == 0 ? fill : spark,
                                new[] { new PointF(12, 12), Polar(12, 12, 8, a), Polar(12, 12, 8, b) });
                        }
                        g.DrawEllipse(shape, 4, 4, 16, 16);
                        break;
                    case ComponentIcon.Mandelbox:
                        // Three 11×11 squares, each moved 2.2 pixels down and right from the one
                        // before. Only the middle square, i = 1, uses the heavier outline pen.
                        for (var i = 0; i < 3; i++)
                        {
                            var rect = new RectangleF(5 + i * 2.2f, 5 + i * 2.2f, 11, 11);
                            g.DrawRectangle(i == 1 ? shape : detail, rect.X, rect.Y, rect.Width, rect.Height);
                        }
                        g.DrawLine(shape, 4, 12, 20, 12);
                        g.DrawLine(shape, 12, 4, 12, 20);
                        break;
                    case ComponentIcon.AmazingBox:
                        for (var i = 0; i < 3; i++)
                        {
                            // Three concentric squares that all stay centred on (12,12): the
                            // corner moves in by 2.5 while the side shrinks by 5. That gives (4,
                            // 16), (6.5, 11) and (9, 6), and in each case the corner plus half the
                            // side is 12.
                            var rect = new RectangleF(4 + i * 2.5f, 4 + i * 2.5f, 16 - i * 5, 16 - i * 5);
                            g.DrawRectangle(i == 0 ? shape : detail, rect.X, rect.Y, rect.Width, rect.Height);
                        }
                        g.DrawArc(shape, 3, 3, 18, 18, 225, 100);
                        break;
                    case ComponentIcon.KaliSet:
                        for (var i = 0; i < 4; i++)
                        {
                            var a = i * Math.PI / 2;
                            // Four 6-wide discs at radius 6. Because y grows downward, i = 1 at
                            // π/2 lands below the centre at (12,18). The right and left discs use
                            // `fill`, and the bottom and top discs use `spark`.
                            g.FillEllipse(i % 2 == 0 ? fill : spark, 12 + 6f * (float)Math.Cos(a) - 3, 12 + 6f * (float)Math.Sin(a) - 3, 6, 6);
                        }
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(21, 12), new PointF(12, 21), new PointF(3, 12) });
                        break;
                    case ComponentIcon.Sierpinski:
                        g.FillPolygon(fill, new[] { new PointF(12, 3), new PointF(21, 20), new PointF(3, 20) });
                        // The smaller triangle is painted with the tile's own background brush, so
                        // the middle of the filled triangle looks cut out. The outer outline is
                        // drawn afterwards so it is not covered.
                        g.FillPolygon(panel, new[] { new PointF(12, 9), new PointF(16, 16), new PointF(8, 16) });
                        g.DrawPolygon(shape, new[] { new PointF(12, 3), new PointF(21, 20), new PointF(3, 20) });
                        break;
                    case ComponentIcon.QuaternionJulia:
                        g.DrawEllipse(shape, 4, 4, 11, 11);
                        g.DrawEllipse(detail, 9, 9, 11, 11);
                        g.DrawLine(shape, 5, 18, 19, 6);
                        break;
                    case ComponentIcon.TrigBulb:
                        for (var i = 0; i < 3; i++)
                            g.DrawArc(i == 1 ? shape : detail, 4 + i * 2, 4 + i * 2, 16 - i * 4, 16 - i * 4, 20, 280);
                        break;
                    case ComponentIcon.PseudoKleinian:
                        g.DrawRectangle(shape, 4, 4, 16, 16);
                        g.DrawRectangle(detail, 8, 8, 8, 8);
                        g.DrawLine(shape, 4, 12, 20, 12);
                        break;
                    case ComponentIcon.KochIfs:
                        g.DrawLines(shape, new[] { new PointF(3, 16), new PointF(7, 16), new PointF(9, 10), new PointF(12, 16), new PointF(15, 10), new PointF(17, 16), new PointF(21, 16) });
                        break;
                    case ComponentIcon.AmazingSurface:
                        g.DrawRectangle(shape, 5, 5, 14, 14);
                        g.DrawEllipse(detail, 7, 7, 10, 10);
                        g.DrawArc(shape, 3, 3, 18, 18, 215, 115);
                        break;
                    case ComponentIcon.JosKleinian:
                        g.DrawRectangle(shape, 4, 4, 16, 16);
                        g.DrawEllipse(detail, 7, 7, 10, 10);
                        g.DrawLine(shape, 4, 12, 20, 12);
                        break;
                    case ComponentIcon.SphereIfs:
                        g.DrawEllipse(shape, 4, 4, 16, 16);
                        g.DrawEllipse(detail, 7, 7, 10, 10);
                        g.DrawEllipse(detail, 10, 10, 4, 4);
                        break;
                    case ComponentIcon.BoxIfs:
                        for (var i = 0; i < 3; i++)
                        {
                            // Concentric squares shrinking by 6 per step, (4, 16), (7, 10) and
                            // (10, 4), all centred on (12,12). Only the outermost square uses the
                            // outline pen.
                            var rect = new RectangleF(4 + i * 3, 4 + i * 3, 16 - i * 6, 16 - i * 6);
                            g.DrawRectangle(i == 0 ? shape : detail, rect.X, rect.Y, rect.Width, rect.Height);
                        }
                        break;
                    case ComponentIcon.BoxFold:
                        g.DrawRectangle(shape, 5, 5, 14, 14);
                        g.DrawLine(shape, 3, 12, 10, 12);
                        g.DrawLine(shape, 3, 12, 6, 9);
                        g.DrawLine(shape, 3, 12, 6, 15);
                        g.DrawLine(shape, 21, 12, 14, 12);
                        g.DrawLine(shape, 21, 12, 18, 9);
                        g.DrawLine(shape, 21, 12, 18, 15);
                        break;
                    case ComponentIcon.SphereFold:
                        g.DrawEllipse(shape, 4, 4, 16, 16);
                        g.DrawEllipse(detail, 8, 8, 8, 8);
                        g.DrawArc(shape, 2, 2, 20, 20, 225, 90);
                        g.DrawLine(shape, 4, 6, 7, 6);
                        g.DrawLine(shape, 4, 6, 5, 9);
                        break;
                    case ComponentIcon.FormulaStep:
                        g.FillEllipse(spark, 3, 10, 4, 4);
                        g.FillEllipse(spark, 10, 4, 4, 4);
                        g.FillEllipse(spark, 17, 13, 4, 4);
                        g.DrawBezier(shape, 7, 12, 9, 12, 8, 7, 10, 6);
                        g.DrawBezier(shape, 14, 6, 17, 7, 15, 14, 17, 15);
                        break;
                    case ComponentIcon.FormulaSequence:
                        g.DrawLines(shape, new[] { new PointF(3, 17), new PointF(7, 8), new PointF(11, 14), new PointF(15, 5), new PointF(21, 11) });
                        // The same five points are used for the polyline and for the dots. Each
                        // 3-wide dot is shifted by 1.5 so it is centred on a vertex, and editing
                        // the points means editing both arrays.
                        foreach (var p in new[] { new PointF(3, 17), new PointF(7, 8), new PointF(11, 14), new PointF(15, 5), new PointF(21, 11) })
                            g.FillEllipse(spark, p.X - 1.5f, p.Y - 1.5f, 3, 3);
                        break;
                    case ComponentIcon.FormulaPreset:
                        g.DrawRectangle(detail, 5, 5, 12, 12);
                        g.DrawRectangle(detail, 7, 7, 12, 12);
                        // Each line runs from a point at radius 2 to a point at radius 7 one
                        // 144-degree step further on. Across the loop, these offset lines sweep
                        // around the centre over the two staggered squares.
                        for (var i = 0; i < 5; i++)
                            g.DrawLine(shape, Polar(12, 12, 2, -Math.PI / 2 + i * Math.PI * 4 / 5), Polar(12, 12, 7, -Math.PI / 2 + (i + 1) * Math.PI * 4 / 5));
                        break;
                    case ComponentIcon.DifsLibrary:
                        g.DrawBezier(shape, 3, 12, 7, 3, 17, 3, 21, 12);
                        g.DrawBezier(shape, 21, 12, 17, 21, 7, 21, 3, 12);
                        g.DrawBezier(detail, 4, 12, 9, 20, 15, 4, 20, 12);
                        break;
                    case ComponentIcon.Hypercomplex:
                        g.DrawEllipse(shape, 4, 4, 10, 10);
                        g.DrawRectangle(detail, 10, 10, 10, 10);
                        g.DrawLine(shape, 6, 18, 18, 6);
                        g.FillEllipse(spark, 10, 10, 4, 4);
                        break;
                    case ComponentIcon.DomainTransform:
                        g.DrawLine(detail, 4, 6, 20, 6);
                        g.DrawLine(detail, 4, 12, 20, 12);
                        g.DrawLine(detail, 4, 18, 20, 18);
                        g.DrawBezier(shape, 5, 20, 9, 15, 15, 9, 19, 4);
                        g.DrawLine(shape, 19, 4, 15, 5);
                        g.DrawLine(shape, 19, 4, 18, 8);
                        break;
                    case ComponentIcon.BooleanUnion:
                        g.FillEllipse(fill, 3, 6, 11, 12);
                        g.FillEllipse(fill, 10, 6, 11, 12);
                        g.DrawEllipse(shape, 3, 6, 11, 12);
                        g.DrawEllipse(shape, 10, 6, 11, 12);
                        break;
                    case ComponentIcon.BooleanIntersection:
                        g.DrawEllipse(detail, 3, 6, 11, 12);
                        g.DrawEllipse(detail, 10, 6, 11, 12);
                        using (var path = new GraphicsPath())
                        {
                            // Both arcs are added to one path. GDI+ joins them with connecting
                            // segments, and `CloseFigure` ends the shape. The arc from -60 to 60
                            // degrees is the right side of the left ellipse, and the arc from 120
                            // to 240 is the left side of the right ellipse, so together they
                            // enclose the lens-shaped overlap. That region is then filled and
                            // outlined over the two faint ellipses.
                            path.AddArc(3, 6, 11, 12, -60, 120);
                            path.AddArc(10, 6, 11, 12, 120, 120);
                            path.CloseFigure();
                            g.FillPath(fill, path);
                            g.DrawPath(shape, path);
                        }
                        break;
                    case ComponentIcon.BooleanDifference:
                        g.FillEllipse(fill, 3, 6, 12, 12);
                        // The right circle is filled with the tile's background brush, which
                        // erases the part of the left fill it covers. The two crossed lines in the
                        // corner are drawn last so they stay visible.
                        g.FillEllipse(panel, 10, 6, 12, 12);
                        g.DrawEllipse(shape, 3, 6, 12, 12);
                        g.DrawEllipse(detail, 10, 6, 12, 12);
                        g.DrawLine(shape, 18, 5, 21, 8);
                        g.DrawLine(shape, 21, 5, 18, 8);
                        break;
                    case ComponentIcon.SmoothUnion:
                        g.DrawBezier(shape, 3, 14, 6, 5, 10, 19, 12, 12);
                        g.DrawBezier(shape, 12, 12, 14, 5, 18, 19, 21, 10);
                        g.FillEllipse(spark, 10, 10, 4, 4);
                        break;
                    case ComponentIcon.SmoothIntersection:
                        g.DrawBezier(shape, 3, 10, 6, 19, 10, 5, 12, 12);
                        g.DrawBezier(shape, 12, 12, 14, 19, 18, 5, 21, 14);
                        g.FillEllipse(spark, 10, 10, 4, 4);
                        break;
                    case ComponentIcon.SmoothDifference:
                        g.DrawArc(shape, 3, 5, 14, 14, 60, 240);
                        g.DrawArc(detail, 9, 5, 12, 14, 120, 240);
                        g.DrawBezier(shape, 5, 18, 10, 12, 14, 20, 20, 9);
                        break;
                    case ComponentIcon.Transform:
                        g.DrawLine(shape, 5, 18, 19, 18);
                        g.DrawLine(shape, 5, 18, 5, 4);
                        g.DrawLine(shape, 19, 18, 16, 15);
                        g.DrawLine(shape, 19, 18, 16, 21);
                        g.DrawLine(shape, 5, 4, 2, 7);
                        g.DrawLine(shape, 5, 4, 8, 7);
                        g.FillEllipse(spark, 9, 9, 6, 6);
                        break;
                    case ComponentIcon.Twist:
                        g.DrawBezier(shape, 5, 5, 20, 6, 3, 18, 19, 19);
                        g.DrawBezier(detail, 4, 9, 16, 4, 8, 20, 20, 15);
                        break;
                    case ComponentIcon.Repeat:
                        // A 3×3 grid of 3.8-wide dots on a 6.2 pitch, spanning x and y from 4 to 4
                        // + 2 × 6.2 + 3.8 = 20.2. Only the centre dot (r = 1, c = 1) is also
                        // outlined.
                        for (var r = 0; r < 3; r++)
                            for (var c = 0; c < 3; c++)
                            {
                                g.FillEllipse(fill, 4 + c * 6.2f, 4 + r * 6.2f, 3.8f, 3.8f);
                                if (c == 1 && r == 1) g.DrawEllipse(shape, 4 + c * 6.2f, 4 + r * 6.2f, 3.8f, 3.8f);
                            }
                        break;
                    case ComponentIcon.Fusion:
                        g.DrawBezier(shape, 3, 6, 8, 6, 8, 18, 21, 18);
                        g.DrawBezier(shape, 3, 18, 8, 18, 8, 6, 21, 6);
                        g.FillEllipse(spark, 10, 10, 4, 4);
                        break;
                    case ComponentIcon.OrbitWarp:
                        g.DrawArc(shape, 4, 4, 16, 16, 20, 300);
                        g.DrawArc(detail, 8, 8, 8, 8, 200, 260);
                        g.DrawLine(shape, 18, 5, 21, 7);
                        break;
                    case ComponentIcon.PlaneFold:
                        g.DrawLine(shape, 12, 3, 12, 21);
                        g.DrawArc(shape, 3, 6, 8, 12, 270, 180);
                        g.DrawArc(shape, 13, 6, 8, 12, 90, 180);
                        g.DrawLine(detail, 8, 6, 10, 8);
                        g.DrawLine(detail, 16, 18, 14, 16);
                        break;
                    case ComponentIcon.GeometryFold:
                        g.DrawBezier(shape, 4, 19, 7, 2, 17, 22, 20, 5);
                        g.DrawLine(detail, 5, 7, 9, 11);
                        g.DrawLine(detail, 19, 17, 15, 13);
                        g.FillEllipse(spark, 3.5f, 5.5f, 3, 3);
                        g.FillEllipse(spark, 17.5f, 15.5f, 3, 3);
                        break;
                    case ComponentIcon.SdfBoundaryFold:
                        g.DrawEllipse(shape, 4, 4, 16, 16);
                        g.DrawLine(shape, 3, 12, 21, 12);
                        g.DrawLine(detail, 6, 7, 10, 11);
                        g.DrawLine(detail, 18, 17, 14, 13);
                        break;
                    case ComponentIcon.Color:
                        // Each dot's brush is created and disposed in one statement. These three
                        // colours are fixed and do not depend on the accent, which here affects
                        // only the tile border. Later dots paint over earlier ones where they
                        // overlap, and only the first dot gets an outline.
                        using (var dot = new SolidBrush(Color.FromArgb(240, 244, 77, 93))) g.FillEllipse(dot, 4, 6, 8, 8);
                        using (var dot = new SolidBrush(Color.FromArgb(230, 62, 190, 150))) g.FillEllipse(dot, 9, 4, 8, 8);
                        using (var dot = new SolidBrush(Color.FromArgb(230, 71, 132, 242))) g.FillEllipse(dot, 10, 11, 8, 8);
                        g.DrawEllipse(shape, 4, 6, 8, 8);
                        break;
                    case ComponentIcon.Material:
                        g.FillEllipse(fill, 5, 5, 14, 14);
                        g.DrawEllipse(shape, 5, 5, 14, 14);
                        g.DrawArc(detail, 7, 7, 10, 10, 215, 160);
                        g.FillEllipse(spark, 9, 8, 4, 4);
                        break;
                    case ComponentIcon.ProceduralMaterial:
                        for (var r = 0; r < 3; r++)
                            for (var c = 0; c < 3; c++)
                            {
                                // `(r + c) % 2` gives a checkerboard: cells whose row and column
                                // add up to an even number use `fill`, and the rest use `spark`.
                                // Nine 5-pixel cells cover 5 to 20, matching the 15×15 outline
                                // drawn afterwards.
                                var brush = (r + c) % 2 == 0 ? fill : spark;
                                g.FillRectangle(brush, 5 + c * 5, 5 + r * 5, 5, 5);
                            }
                        g.DrawRectangle(shape, 5, 5, 15, 15);
                        break;
                    case ComponentIcon.MaterialRamp:
                        // With an angle of 0, the gradient runs left to right. The brush rectangle
                        // is the same as the filled rectangle, so the two end colours land exactly
                        // on its left and right edges. The ticks below sit at x = 4, 9.3, 14.6 and
                        // 19.9.
                        using (var gradient = new LinearGradientBrush(new Rectangle(4, 8, 16, 8), Color.FromArgb(48, 92, 220), Color.FromArgb(247, 174, 52), 0f))
                            g.FillRectangle(gradient, 4, 8, 16, 8);
                        g.DrawRectangle(shape, 4, 8, 16, 8);
                        for (var i = 0; i < 4; i++)
                            g.DrawLine(detail, 4 + i * 5.3f, 17, 4 + i * 5.3f, 20);
                        break;
                    case ComponentIcon.Palette:
                        using (var gradient = new LinearGradientBrush(new Rectangle(4, 7, 16, 10), Color.FromArgb(255, 47, 55, 120), Color.FromArgb(255, 255, 195, 55), 0f))
                            g.FillRectangle(gradient, 4, 7, 16, 10);
                        g.DrawRectangle(shape, 4, 7, 16, 10);
                        break;
                    case ComponentIcon.Volume:
                        g.FillEllipse(fill, 4, 10, 10, 8);
                        g.FillEllipse(fill, 8, 6, 10, 11);
                        g.FillEllipse(fill, 13, 10, 8, 8);
                        g.DrawArc(shape, 4, 10, 17, 9, 180, 180);
                        g.DrawArc(shape, 8, 6, 10, 12, 180, 180);
                        break;
                    case ComponentIcon.Mesh:
                        var mesh = new[] { new PointF(4, 18), new PointF(8, 5), new PointF(20, 8), new PointF(17, 20) };
                        g.FillPolygon(fill, mesh);
                        g.DrawPolygon(shape, mesh);
                        g.DrawLine(detail, 4, 18, 20, 8);
                        g.DrawLine(detail, 8, 5, 17, 20);
                        break;
                    case ComponentIcon.RayMarch:
                        g.FillEllipse(fill, 13, 7, 7, 10);
                        g.DrawArc(shape, 13, 7, 7, 10, 70, 220);
                        for (var i = 0; i < 3; i++)
                        {
                            // Three lines start at x = 3, at y = 7, 12 and 17, and end at x = 12,
                            // at y = 9, 12 and 15. They converge toward the half-drawn ellipse on
                            // the right. Each 2.5-wide dot sits just to the left of the start of
                            // its line.
                            g.DrawLine(shape, 3, 7 + i * 5, 12, 9 + i * 3);
                            g.FillEllipse(spark, 2, 6 + i * 5, 2.5f, 2.5f);
                        }
                        break;
                    case ComponentIcon.RayMarchCapture:
                        g.DrawRectangle(shape, 4, 6, 16, 12);
                        g.DrawRectangle(detail, 7, 8, 10, 8);
                        g.FillEllipse(spark, 14, 3, 5, 5);
                        g.DrawLine(shape, 6, 18, 10, 21);
                        g.DrawLine(shape, 10, 21, 14, 18);
                        break;
                    case ComponentIcon.RayMarchShading:
                        g.FillEllipse(fill, 5, 5, 14, 14);
                        g.DrawEllipse(shape, 5, 5, 14, 14);
                        // Eight spokes of length 8 at 45-degree steps from the centre. They are
                        // computed inline with `Math.Cos` and `Math.Sin` instead of `Polar`, which
                        // gives the same points.
                        for (var i = 0; i < 8; i++)
                        {
                            var a = i * Math.PI / 4;
                            g.DrawLine(detail, 12, 12, 12 + 8 * (float)Math.Cos(a), 12 + 8 * (float)Math.Sin(a));
                        }
                        g.FillEllipse(spark, 9, 9, 6, 6);
                        break;
                    case ComponentIcon.RayMarchDisplay:
                        // The same left-to-right gradient arrangement as MaterialRamp, using its
                        // own pair of fixed end colours. The brush is disposed right after its
                        // single fill.
                        using (var gradient = new LinearGradientBrush(new Rectangle(4, 8, 16, 8), Color.FromArgb(35, 76, 184), Color.FromArgb(245, 96, 65), 0f))
                            g.FillRectangle(gradient, 4, 8, 16, 8);
                        g.DrawRectangle(shape, 4, 8, 16, 8);
                        g.DrawLine(detail, 4, 18, 20, 18);
                        break;
                }
            }
        }
        return bitmap;
    }

    /// <summary>
    /// Switch arms are tested from top to bottom and the first match wins. The relational patterns
    /// compare the enum's underlying values, so the colour of a member depends on where it is
    /// declared in `ComponentIcon`. Adding or moving a member can silently move it into a different
    /// colour range. A value matched by an earlier arm keeps that colour even if it also falls
    /// inside a later range, and anything matched by no arm gets the final default colour.
    /// </summary>
    private static Color Accent(ComponentIcon icon) => icon switch
    {
        <= ComponentIcon.Bipyramid => Color.FromArgb(54, 196, 190),
        >= ComponentIcon.Mandelbulb and <= ComponentIcon.BoxIfs => Color.FromArgb(193, 92, 255),
        ComponentIcon.BoxFold or ComponentIcon.SphereFold or ComponentIcon.DomainTransform or
        (>= ComponentIcon.Fusion and <= ComponentIcon.SdfBoundaryFold) => Color.FromArgb(67, 145, 255),
        >= ComponentIcon.FormulaStep and <= ComponentIcon.Hypercomplex => Color.FromArgb(193, 92, 255),
        >= ComponentIcon.BooleanUnion and <= ComponentIcon.Repeat => Color.FromArgb(255, 161, 74),
        _ => Color.FromArgb(255, 93, 126)
    };

    /// <summary>
    /// Converts a centre, a radius and an angle in radians to a point. Because GDI+'s y axis points
    /// down, increasing angles turn clockwise on screen, and -π/2 points straight up. Example:
    /// `Polar(12, 12, 7, -π/2)` gives (12 + 7·0, 12 + 7·(-1)) = (12, 5). The result is converted to
    /// float, so it carries only float precision.
    /// </summary>
    private static PointF Polar(float x, float y, float radius, double angle) => new(x + radius * (float)Math.Cos(angle), y + radius * (float)Math.Sin(angle));
    /// <summary>
    /// Builds a closed rounded rectangle from four quarter arcs, going clockwise from the top-left
    /// corner. GDI+ joins consecutive arcs in one figure with straight segments, which form the
    /// straight sides. The caller owns the returned path and must dispose it. Example: bounds
    /// (1,1,22,22) with radius 5 places 10×10 arc boxes at (1,1), (13,1), (13,13) and (1,13). If
    /// the radius is half the shorter side, as in the Capsule case, neighbouring arcs meet and the
    /// straight segment on that side has zero length.
    /// </summary>
    private static GraphicsPath RoundedRect(RectangleF bounds, float radius)
    {
        // `AddArc` takes the bounding box of the full ellipse, so each corner needs a box twice
        // the radius wide and high.
        var diameter = radius * 2;
        var path = new GraphicsPath();
        path.AddArc(bounds.Left, bounds.Top, diameter, diameter, 180, 90);
        path.AddArc(bounds.Right - diameter, bounds.Top, diameter, diameter, 270, 90);
        path.AddArc(bounds.Right - diameter, bounds.Bottom - diameter, diameter, diameter, 0, 90);
        path.AddArc(bounds.Left, bounds.Bottom - diameter, diameter, diameter, 90, 90);
        // Closes the figure with a final segment from the end of the bottom-left arc back to the
        // start of the top-left arc, so fills and strokes treat the outline as one closed shape.
        path.CloseFigure();
        return path;
    }
}
