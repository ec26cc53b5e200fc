/*
 * Loads SVG files into frozen WPF drawings and turns them into PDF content-stream text. Load
 * checks the extension and the file's write time against a process-wide cache, then parses on an
 * STA thread: SvgPrep repairs the text, SharpVectors builds the drawing, and a viewport frame is
 * added when SvgPrep reports one. Compile maps the drawing's bounds onto the unit square, and a
 * per-call Compiler walks the drawing tree recursively. The walk appends operators to one
 * StringBuilder and collects the alpha states, shadings and images those operators name. SizeOf
 * and ImageOf reuse the same cached drawing.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorbeNor.Services;

/// <summary>
/// SVG artwork as native content: the SVG is parsed to WPF vector objects (true
/// Bezier geometry), then compiled into PDF path / shading / alpha operators.
/// Geometry covers the usual icon SVG surface: paths, shapes, linear/radial
/// gradients, opacity, transforms, clips, text-as-path and embedded raster.
/// </summary>
public static class SvgArt
{
    /// <summary>
    /// Null or empty paths are false, and the file's content is never inspected here.
    /// </summary>
    public static bool IsSvg(string? path)
        => path is { Length: > 0 } && path.EndsWith(".svg", StringComparison.OrdinalIgnoreCase);

    /// <summary>Sniffs the head of a buffer for an SVG document, ruling out
    /// PNG, JPEG, BMP and GIF signatures first.</summary>
    public static bool LooksLikeSvg(byte[] bytes)
    {
        // At most the first 4096 bytes are decoded, so an "<svg" tag placed later is missed, and
        // buffers under four bytes are rejected at once.
        int head = Math.Min(bytes.Length, 4096);
        if (head < 4) return false;
        // The leading-byte checks run before any decoding, so a binary image whose bytes happen to
        // spell the tag is still rejected.
        if (bytes[0] == 0x89 || bytes[0] == 0xFF || (bytes[0] == 'B' && bytes[1] == 'M') || (bytes[0] == 'G' && bytes[1] == 'I'))
            return false;
        // Invalid UTF-8 sequences decode to replacement characters rather than throwing, and the
        // case-insensitive search also matches "<SVG".
        return System.Text.Encoding.UTF8.GetString(bytes, 0, head).Contains("<svg", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Parsed drawing, cached by path + write time.</summary>
    static readonly System.Collections.Concurrent.ConcurrentDictionary<string, (DateTime Stamp, DrawingGroup? Dg)>
        _cache = new(StringComparer.OrdinalIgnoreCase);

    public static DrawingGroup? Load(string path)
    {
        // Non-SVG names and missing files return null without touching the cache.
        if (!IsSvg(path) || !File.Exists(path)) return null;
        DateTime stamp;
        // When the write time can't be read, nothing is cached.
        try { stamp = File.GetLastWriteTimeUtc(path); } catch { return null; }
        // A null drawing is cached too, so a file that failed to parse is not parsed again until
        // its write time changes.
        if (_cache.TryGetValue(path, out var hit) && hit.Stamp == stamp) return hit.Dg;
        var dg = ReadOnSta(path);
        // Overwrites any stale entry; two threads loading the same changed file may both parse it,
        // and the later store remains.
        _cache[path] = (stamp, dg);
        return dg;
    }

    // WPF objects must be built on an STA thread: parse inline when the caller
    // already is one, otherwise on a short-lived background STA thread.
    static DrawingGroup? ReadOnSta(string path)
    {
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.STA)
            return Read(path);
        DrawingGroup? result = null;
        // Join blocks the caller until parsing ends, so this path is synchronous despite the extra
        // thread, and the captured result is set by the time it is returned.
        var thread = new Thread(() => result = Read(path)) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        thread.Join();
        return result;
    }

    static DrawingGroup? Read(string path)
    {
        try
        {
            // Text converted to geometry reaches Walk as GeometryDrawing, so it needs no font
            // handling there.
            using var reader = new SharpVectors.Converters.FileSvgReader(new SharpVectors.Renderers.Wpf.WpfDrawingSettings
            {
                IncludeRuntime = false,
                TextAsGeometry = true,
                OptimizePath = true,
                EnsureViewboxSize = false,
                EnsureViewboxPosition = false,
                // External resources are not fetched.
                ExternalResourcesAccessMode = SharpVectors.Dom.ExternalResourcesAccessModes.Ignore
            });
            // SvgPrep repairs the document before WPF sees it; when the repaired
            // text can't be read, the raw file is read instead.
            var doc = SvgPrep.Load(path);
            DrawingGroup? group = null;
            if (doc is not null)
            {
                // If the repaired text throws, group is reset to null and the fallback below reads
                // the raw file.
                try { group = reader.Read(new StringReader(SvgPrep.Fix(doc))); }
                catch { group = null; }
            }
            group ??= reader.Read(path);
            // Compile divides by the bounds' width and height, so empty or degenerate drawings are
            // rejected here.
            if (group is null || group.Bounds.IsEmpty || group.Bounds.Width <= 0 || group.Bounds.Height <= 0)
                return null;
            // The transparent rectangle still counts toward Bounds, so margins of the viewport
            // survive normalization while the clip trims anything outside it; a 24x24 viewport
            // holding art drawn within 4..20 gives bounds 0,0,24,24 instead of 4,4,16,16.
            if (doc is not null && SvgPrep.Viewport(doc) is { } v)
            {
                var frame = new RectangleGeometry(new Rect(0, 0, v.Width, v.Height));
                group = new DrawingGroup
                {
                    ClipGeometry = frame,
                    Children = { new GeometryDrawing(Brushes.Transparent, null, frame), group }
                };
            }
            // The cache hands this group to any thread, and the parse may run on the background
            // STA thread.
            if (group.CanFreeze) group.Freeze();
            // Only a frozen group can be shared with other threads.
            return group.IsFrozen ? group : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Size is in SVG user units, including any viewport frame; null when Load fails.
    /// </summary>
    public static Size? SizeOf(string path) => Load(path)?.Bounds.Size;

    /// Thumbnail source: a frozen DrawingImage, rendered by WPF at any size.
    public static ImageSource? ImageOf(string path)
    {
        var dg = Load(path);
        if (dg is null) return null;
        // The image wraps the cached frozen group; freezing it lets the thumbnail cross threads
        // too.
        var img = new DrawingImage(dg);
        img.Freeze();
        return img;
    }

    /// Native vector content for <paramref name="path"/>, or null when the file
    /// can't be read.
    public static VectorForm? Compile(string path, double opacity = 1)
    {
        var dg = Load(path);
        return dg is null ? null : Compile(dg, opacity);
    }

    /// <summary>
    /// Bounds are assumed non-degenerate, which Load ensures; a zero width would give an infinite
    /// scale that F writes as 0.
    /// </summary>
    public static VectorForm? Compile(DrawingGroup dg, double opacity = 1)
    {
        var bounds = dg.Bounds;
        Compiler c = new();
        // Normalize to the unit square, flipping SVG y-down to PDF y-up.
        c.Sb.Append($"{F(1.0 / bounds.Width)} 0 0 {F(-1.0 / bounds.Height)} {F(-bounds.X / bounds.Width)} {F(1 + bounds.Y / bounds.Height)} cm\n");
        // An opacity of 0 makes the root Group return before writing anything, leaving only this
        // cm.
        c.Walk(dg, Math.Clamp(opacity, 0, 1));
        // The width and height let the consumer scale the unit square back to its natural size.
        return new VectorForm(c.Sb.ToString(), c.States, c.Shadings, c.Images, bounds.Width, bounds.Height);
    }

    internal static string F(double v)
    {
        // Example: 0.1234567891 becomes "0.123456789", while 12.34567 becomes "12.3457".
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        // Invariant decimals without exponent; NaN and infinity become 0.
        var s = Math.Abs(v) < 1
            ? Math.Round(v, 9).ToString("0.#########", System.Globalization.CultureInfo.InvariantCulture)
            : Math.Round(v, 4).ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        // A tiny negative value can round to negative zero, which would otherwise be written as
        // "-0".
        return s is "-0" ? "0" : s;
    }

    /// <summary>
    /// Resource names come from the current list counts, so each name is unique within one compile.
    /// </summary>
    private sealed class Compiler                 // per-Compile instance — never shared
    {
        public readonly System.Text.StringBuilder Sb = new();
        public readonly List<AlphaState> States = new();
        public readonly List<GradientShading> Shadings = new();
        public readonly List<VectorImage> Images = new();

        /// <summary>
        /// Drawing types other than these four are skipped silently, as are glyph runs without
        /// buildable geometry.
        /// </summary>
        public void Walk(Drawing d, double alpha)
        {
            switch (d)
            {
                case DrawingGroup g: Group(g, alpha); break;
                case GeometryDrawing gd: Shape(gd.Geometry, gd.Brush, gd.Pen, alpha); break;
                // Glyph runs become filled outlines with no stroke.
                case GlyphRunDrawing gr when gr.GlyphRun?.BuildGeometry() is { } geom:
                    Shape(geom, gr.ForegroundBrush, null, alpha);
                    break;
                case ImageDrawing im: Image(im, alpha); break;
            }
        }

        private void Group(DrawingGroup g, double alpha)
        {
            // Opacity multiplies down the tree: a 0.5 group under a parent alpha of 0.8 passes 0.4
            // to its children.
            double a = alpha * g.Opacity;
            // A fully transparent subtree writes nothing, not even q/Q.
            if (a <= 0) return;
            Sb.Append("q\n");
            // The transform is written after q, so the matching Q undoes it along with the clip.
            if (g.Transform is { } t && !t.Value.IsIdentity) Cm(t.Value);
            if (g.ClipGeometry is { } clip)
            {
                // A clip with no segments would hide everything, so the children are dropped and
                // only a balanced q/Q is written.
                if (!Path(clip)) { Sb.Append("Q\n"); return; }
                // n ends the clip path without painting it.
                Sb.Append(RuleOf(clip) == FillRule.EvenOdd ? "W* n\n" : "W n\n");
            }
            foreach (var child in g.Children) Walk(child, a);
            Sb.Append("Q\n");
        }

        private void Shape(Geometry? geom, Brush? fill, Pen? pen, double alpha)
        {
            if (geom is null || geom.IsEmpty()) return;
            bool even = RuleOf(geom) == FillRule.EvenOdd;
            bool stroke = pen is not null && pen.Thickness > 0 && pen.Brush is not null;
            // A gradient is painted in its own q/Q before the rest of this method, which then
            // handles only a stroke; image and drawing brushes are never filled.
            if (fill is GradientBrush gb && gb.GradientStops.Count > 0)
            {
                Gradient(geom, gb, alpha, even);
                fill = null;   // painted by the shading
            }
            bool filled = fill is SolidColorBrush && AlphaOf(fill, alpha) > 0;
            stroke = stroke && AlphaOf(pen!.Brush!, alpha) > 0;
            if (!filled && !stroke) return;

            Sb.Append("q\n");
            // An unpainted component stays at 1 so that it can't force a graphics state.
            double fa = filled ? AlphaOf(fill!, alpha) : 1, sa = stroke ? AlphaOf(pen!.Brush!, alpha) : 1;
            if (fa < 1 || sa < 1) Sb.Append($"/{State(fa, sa)} gs\n");
            if (filled)
            {
                var c = ColorOf(fill!);
                Sb.Append($"{F(c.R / 255.0)} {F(c.G / 255.0)} {F(c.B / 255.0)} rg\n");
            }
            if (stroke) StrokeStyle(pen!);
            // If the path has no segments, Q still balances the q above.
            if (!Path(geom)) { Sb.Append("Q\n"); return; }
            // The even-odd flag selects only the fill operator; a stroke-only shape always gets S.
            Sb.Append(filled && stroke ? (even ? "B*\n" : "B\n")
                    : filled ? (even ? "f*\n" : "f\n") : "S\n");
            Sb.Append("Q\n");
        }

        private void StrokeStyle(Pen p)
        {
            var c = ColorOf(p.Brush!);
            Sb.Append($"{F(c.R / 255.0)} {F(c.G / 255.0)} {F(c.B / 255.0)} RG ");
            Sb.Append($"{F(p.Thickness)} w ");
            // The line cap comes from StartLineCap alone.
            Sb.Append(p.StartLineCap == PenLineCap.Round ? "1 J " : p.StartLineCap == PenLineCap.Square ? "2 J " : "0 J ");
            Sb.Append(p.LineJoin == PenLineJoin.Round ? "1 j " : p.LineJoin == PenLineJoin.Bevel ? "2 j " : "0 j ");
            if (p.LineJoin == PenLineJoin.Miter) Sb.Append($"{F(Math.Max(1, p.MiterLimit))} M ");
            // WPF dashes are multiples of the thickness: dashes [2,1] at thickness 3 give "[6 3] 0
            // d". All-zero arrays are skipped, leaving a solid line.
            if (p.DashStyle is { Dashes.Count: > 0 } ds && ds.Dashes.Any(v => v > 0))
                Sb.Append('[').Append(string.Join(' ', ds.Dashes.Select(v => F(v * p.Thickness)))).Append("] ").Append(F(ds.Offset * p.Thickness)).Append(" d");
            Sb.Append('\n');
        }

        /// <summary>Gradient fill: clip to the shape, then carry the axial/radial
        /// pattern as a shading object placed through the brush matrices.</summary>
        private void Gradient(Geometry geom, GradientBrush gb, double alpha, bool evenOdd)
        {
            var stops = gb.GradientStops.OrderBy(s => s.Offset).ToList();
            // Per-stop transparency collapses into one constant: stops with alpha 255 and 0 at
            // brush opacity 1 give 0.5.
            double a = alpha * gb.Opacity * stops.Average(s => s.Color.A / 255.0);
            // Shape has already dropped the fill, so a transparent gradient paints nothing at all.
            if (a <= 0) return;

            Sb.Append("q\n");
            if (!Path(geom)) { Sb.Append("Q\n"); return; }
            Sb.Append(evenOdd ? "W* n\n" : "W n\n");
            if (a < 1) Sb.Append($"/{State(a, a)} gs\n");

            // Each cm applies before those already in force, so the later bounding-box and
            // relative matrices act first on shading coordinates and the brush Transform acts
            // last.
            if (gb.Transform is { } t && !t.Value.IsIdentity) Cm(t.Value);
            if (gb.MappingMode == BrushMappingMode.RelativeToBoundingBox)
            {
                var b = geom.Bounds;
                if (b.IsEmpty || b.Width <= 0 || b.Height <= 0) { Sb.Append("Q\n"); return; }
                // Example: bounds (10,20,40,30) map the brush point (0.5,0.5) to (30,35).
                Cm(new Matrix(b.Width, 0, 0, b.Height, b.X, b.Y));
                if (gb.RelativeTransform is { } rt && !rt.Value.IsIdentity) Cm(rt.Value);
            }

            // Offsets are clamped but neither merged nor deduplicated.
            GradientShading sh = new()
            {
                Name = $"Sh{Shadings.Count}",
                Stops = stops.Select(s => (Math.Clamp(s.Offset, 0, 1), s.Color)).ToList()
            };
            if (gb is LinearGradientBrush lin)
            {
                sh.Radial = false;
                sh.Coords = [lin.StartPoint.X, lin.StartPoint.Y, lin.EndPoint.X, lin.EndPoint.Y];
            }
            else if (gb is RadialGradientBrush rad)
            {
                // Map the unit circle onto the ellipse, then place the focus (the
                // gradient origin, which may sit off-center) inside it.
                double rx = rad.RadiusX <= 0 ? 1e-6 : rad.RadiusX, ry = rad.RadiusY <= 0 ? 1e-6 : rad.RadiusY;
                // Radii of zero or below become 1e-6 so the matrix stays invertible. Example:
                // center (0.5,0.5), radius 0.5 and origin (0.25,0.5) put the focus at (-0.5,0);
                // the coordinates describe a zero-radius circle there and the unit circle at the
                // origin.
                Cm(new Matrix(rx, 0, 0, ry, rad.Center.X, rad.Center.Y));
                sh.Radial = true;
                sh.Coords = [(rad.GradientOrigin.X - rad.Center.X) / rx, (rad.GradientOrigin.Y - rad.Center.Y) / ry, 0, 0, 0, 1];
            }
            else { Sb.Append("Q\n"); return; }

            // A shading is registered only once its operator is written.
            Shadings.Add(sh);
            Sb.Append($"/{sh.Name} sh\nQ\n");
        }

        /// <summary>Embedded raster: BGRA frame → RGB + soft-mask bytes, flipped
        /// with a cm and painted via Do.</summary>
        private void Image(ImageDrawing im, double alpha)
        {
            // Only bitmap sources are embedded; drawing-based image sources are skipped.
            if (im.ImageSource is not BitmapSource src || im.Rect.IsEmpty) return;
            try
            {
                // Converting to Bgra32 gives a fixed four-byte layout, which is why the stride is
                // w*4.
                var fmt = new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
                int w = fmt.PixelWidth, h = fmt.PixelHeight, stride = w * 4;
                if (w <= 0 || h <= 0) return;
                var px = new byte[stride * h];
                fmt.CopyPixels(px, stride, 0);
                var rgb = new byte[w * h * 3];
                var smask = new byte[w * h];
                for (int i = 0, ci = 0, mi = 0; i < px.Length; i += 4, ci += 3, mi++)
                {
                    rgb[ci] = px[i + 2]; rgb[ci + 1] = px[i + 1]; rgb[ci + 2] = px[i];
                    // The alpha scaling truncates: a pixel alpha of 255 at alpha 0.5 becomes 127.
                    smask[mi] = (byte)(px[i + 3] * alpha);
                }
                var img = new VectorImage($"Im{Images.Count}", w, h, rgb, smask);
                Images.Add(img);
                var r = im.Rect;
                // Example: rect (10,20,30,40) gives "30 0 0 -40 10 60 cm", placing the image's top
                // row at y=20 in the y-down space before the global flip.
                Sb.Append($"q {F(r.Width)} 0 0 {F(-r.Height)} {F(r.X)} {F(r.Y + r.Height)} cm /{img.Name} Do Q\n");
            }
            catch { /* unreadable frame: leave it out rather than fail the cover */ }
        }

        private string State(double fill, double stroke)
        {
            // Rounding to three decimals lets near-equal alphas such as 0.49999 and 0.5 share one
            // entry.
            fill = Math.Round(Math.Clamp(fill, 0, 1), 3);
            stroke = Math.Round(Math.Clamp(stroke, 0, 1), 3);
            foreach (var s in States) if (s.Fill == fill && s.Stroke == stroke) return s.Name;
            AlphaState st = new($"GS{States.Count}", fill, stroke);
            States.Add(st);
            return st.Name;
        }

        /// <summary>
        /// Other geometry types, such as rectangles and ellipses, fall back to nonzero.
        /// </summary>
        static FillRule RuleOf(Geometry g) => g is PathGeometry pg ? pg.FillRule
            : g is StreamGeometry sg ? sg.FillRule : g is GeometryGroup gg ? gg.FillRule : FillRule.Nonzero;

        /// <summary>Combined opacity of a brush's paint and color.</summary>
        static double AlphaOf(Brush b, double alpha) => alpha * b.Opacity * (ColorOf(b).A / 255.0);

        /// <summary>
        /// For a gradient the first stop in collection order is used, not the lowest offset; any
        /// other brush gives black.
        /// </summary>
        static Color ColorOf(Brush b) => b is SolidColorBrush s ? s.Color
            : b is GradientBrush gb && gb.GradientStops.Count > 0 ? gb.GradientStops[0].Color : Colors.Black;

        /// <summary>
        /// The WPF matrix fields appear in the same a b c d e f order that cm expects.
        /// </summary>
        private void Cm(Matrix m) => Sb.Append($"{F(m.M11)} {F(m.M12)} {F(m.M21)} {F(m.M22)} {F(m.OffsetX)} {F(m.OffsetY)} cm\n");

        /// <summary>WPF geometry as PDF path operators, its transform carried
        /// explicitly. WPF arcs and quadratics are written as cubics.</summary>
        private bool Path(Geometry g)
        {
            PathGeometry pg;
            // A geometry that can't be converted is reported as having no path.
            try { pg = PathGeometry.CreateFromGeometry(g); }
            catch { return false; }
            // Points are transformed here instead of writing a cm, so this transform does not
            // scale stroke widths.
            var m = pg.Transform?.Value ?? Matrix.Identity;
            bool any = false;
            foreach (var fig in pg.Figures)
            {
                var start = m.Transform(fig.StartPoint);
                Sb.Append($"{F(start.X)} {F(start.Y)} m\n");
                // The current point stays untransformed because Q and Arc apply the matrix
                // themselves.
                Point cur = fig.StartPoint;
                foreach (var seg in fig.Segments)
                {
                    switch (seg)
                    {
                        case LineSegment s: L(m, s.Point); cur = s.Point; break;
                        case PolyLineSegment ps:
                            foreach (var p in ps.Points) { L(m, p); cur = p; } break;
                        case BezierSegment bz: C(m, bz.Point1, bz.Point2, bz.Point3); cur = bz.Point3; break;
                        case PolyBezierSegment pb:
                            // Trailing points that don't make a full set of three are ignored.
                            for (int i = 0; i + 2 < pb.Points.Count; i += 3) { C(m, pb.Points[i], pb.Points[i + 1], pb.Points[i + 2]); cur = pb.Points[i + 2]; }
                            break;
                        case QuadraticBezierSegment qz: Q(m, cur, qz.Point1, qz.Point2); cur = qz.Point2; break;
                        case PolyQuadraticBezierSegment pq:
                            for (int i = 0; i + 1 < pq.Points.Count; i += 2) { Q(m, cur, pq.Points[i], pq.Points[i + 1]); cur = pq.Points[i + 1]; }
                            break;
                        case ArcSegment arc: Arc(m, cur, arc); cur = arc.Point; break;
                    }
                    // A figure without segments still writes its m but doesn't count toward the
                    // result.
                    any = true;
                }
                if (fig.IsClosed) Sb.Append("h\n");
            }
            return any;
        }

        private void L(Matrix m, Point p) { p = m.Transform(p); Sb.Append($"{F(p.X)} {F(p.Y)} l\n"); }

        private void C(Matrix m, Point a, Point b, Point c)
        {
            a = m.Transform(a); b = m.Transform(b); c = m.Transform(c);
            Sb.Append($"{F(a.X)} {F(a.Y)} {F(b.X)} {F(b.Y)} {F(c.X)} {F(c.Y)} c\n");
        }

        /// <summary>
        /// Example: p0=(0,0), p1=(3,3), p2=(6,0) give controls (2,2) and (4,2).
        /// </summary>
        private void Q(Matrix m, Point p0, Point p1, Point p2)
            => C(m, p0 + (p1 - p0) * (2.0 / 3), p2 + (p1 - p2) * (2.0 / 3), p2);

        /// <summary>SVG arc in WPF form (end point + size + rotation + flags) converted
        /// to cubic segments: center parameterization, then ≤90° slices.</summary>
        private void Arc(Matrix m, Point p0, ArcSegment arc)
        {
            Point p1 = arc.Point;
            double rx = Math.Abs(arc.Size.Width), ry = Math.Abs(arc.Size.Height);
            // A zero radius or coinciding end points become a straight line.
            if (rx < 1e-9 || ry < 1e-9 || (p0 - p1).Length < 1e-9) { L(m, p1); return; }
            double phi = arc.RotationAngle * Math.PI / 180.0, cos = Math.Cos(phi), sin = Math.Sin(phi);
            double dx = (p0.X - p1.X) / 2, dy = (p0.Y - p1.Y) / 2;
            double x1 = cos * dx + sin * dy, y1 = -sin * dx + cos * dy;
            double scaled = x1 * x1 / (rx * rx) + y1 * y1 / (ry * ry);
            // Radii too small to span the end points are scaled up until the ellipse just reaches
            // them.
            if (scaled > 1) { double s = Math.Sqrt(scaled); rx *= s; ry *= s; }
            double n = rx * rx * ry * ry - rx * rx * y1 * y1 - ry * ry * x1 * x1;
            double den = rx * rx * y1 * y1 + ry * ry * x1 * x1;
            double k = den == 0 ? 0 : Math.Sqrt(Math.Max(0, n / den));
            bool pos = arc.SweepDirection == SweepDirection.Clockwise;   // SVG sweep 1 = clockwise
            // There are two candidate centers; flipping k picks the one that matches the large-arc
            // and sweep flags.
            if (arc.IsLargeArc == pos) k = -k;
            double cxp = k * rx * y1 / ry, cyp = -k * ry * x1 / rx;
            double cx = cos * cxp - sin * cyp + (p0.X + p1.X) / 2, cy = sin * cxp + cos * cyp + (p0.Y + p1.Y) / 2;
            Point Ell(double a) => new(cx + rx * Math.Cos(a) * cos - ry * Math.Sin(a) * sin,
                                       cy + rx * Math.Cos(a) * sin + ry * Math.Sin(a) * cos);
            Point Der(double a) => new(-rx * Math.Sin(a) * cos - ry * Math.Cos(a) * sin,
                                       -rx * Math.Sin(a) * sin + ry * Math.Cos(a) * cos);
            double Ang(double ux, double uy, double vx, double vy)
                => Math.Atan2(ux * vy - uy * vx, ux * vx + uy * vy);
            double a0 = Ang(1, 0, (x1 - cxp) / rx, (y1 - cyp) / ry);
            double da = Ang((x1 - cxp) / rx, (y1 - cyp) / ry, (-x1 - cxp) / rx, (-y1 - cyp) / ry);
            // The sweep is forced to the requested direction, so its sign matches the arc's
            // orientation.
            if (!pos && da > 0) da -= 2 * Math.PI; else if (pos && da < 0) da += 2 * Math.PI;
            // 180° gives 2 slices and 270° gives 3; the 1e-9 keeps an exact 90° at one slice.
            int parts = Math.Max(1, (int)Math.Ceiling(Math.Abs(da) / (Math.PI / 2) - 1e-9));
            // For a 90° slice tan is about 0.5523, the usual cubic handle length for a quarter
            // ellipse.
            double step = da / parts, tan = 4.0 / 3.0 * Math.Tan(step / 4);
            double t0 = a0;
            for (int i = 0; i < parts; i++)
            {
                double t1 = t0 + step;
                // The last slice ends exactly on arc.Point, so rounding in the angles can't leave
                // a gap.
                var q0 = Ell(t0); var q3 = i == parts - 1 ? p1 : Ell(t1);
                var d0 = Der(t0); var d1 = Der(t1);
                C(m, new Point(q0.X + tan * d0.X, q0.Y + tan * d0.Y), new Point(q3.X - tan * d1.X, q3.Y - tan * d1.Y), q3);
                t0 = t1;
            }
        }
    }
}
