using System.Globalization;
using System.Text;
using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// Where a page sits in its PDF: the box it is shown by (its CropBox, as PDFium sizes the page, else
/// its MediaBox) and the /Rotate, so Base units on the page as the user sees it (top-left origin,
/// 1/96 inch) map to PDF points and back.
/// </summary>
internal readonly record struct PageFrame(double X1, double Y1, double W, double H, int Rotate)
{
    const double D = 0.75;

    /// <summary>The page's frame; with <paramref name="media"/> that of its MediaBox, crop box or not.</summary>
    public static PageFrame Of(PdfSharp.Pdf.PdfPage page, bool media = false)
    {
        var (x1, y1, w, h) = PageGeometry.Media(page);
        if (!media && page.Elements.GetRectangle("/CropBox") is { IsZero: false } c)
            (x1, y1, w, h) = (Math.Min(c.X1, c.X2), Math.Min(c.Y1, c.Y2), Math.Abs(c.X2 - c.X1), Math.Abs(c.Y2 - c.Y1));
        return new PageFrame(x1, y1, w, h, PageGeometry.Rotate(page));
    }

    /// <summary>A point on the page as seen, in Base units, in PDF user space.</summary>
    public (double X, double Y) ToPdf(double dx, double dy)
    {
        double x = dx * D, y = dy * D;
        return Rotate switch
        {
            90 => (X1 + y, Y1 + x),
            180 => (X1 + W - x, Y1 + y),
            270 => (X1 + W - y, Y1 + H - x),
            _ => (X1 + x, Y1 + H - y),
        };
    }

    /// <summary>A PDF point back on the page as seen, in Base units.</summary>
    public (double X, double Y) ToDisplay(double px, double py)
    {
        var (x, y) = Rotate switch
        {
            90 => (py - Y1, px - X1),
            180 => (X1 + W - px, py - Y1),
            270 => (Y1 + H - py, X1 + W - px),
            _ => (px - X1, Y1 + H - py),
        };
        return (x / D, y / D);
    }

    /// <summary>The turn from an upright appearance to the page's own space (the form's /Matrix).</summary>
    public (double A, double B, double C, double D) Turn => Rotate switch
    {
        90 => (0, 1, -1, 0),
        180 => (-1, 0, 0, -1),
        270 => (0, -1, 1, 0),
        _ => (1, 0, 0, 1),
    };
}

/// <summary>
/// One annotation as PDF text: its appearance stream (drawn upright in points, origin at the
/// bottom-left of its box) and its dictionary, kind by kind.
/// </summary>
internal static class AnnotationApText
{
    const double D = 0.75;

    /// <summary>The box the annotation takes on the page, in Base units.</summary>
    public static (double X, double Y, double W, double H) Box(AnnotationData s)
    {
        var pts = new List<(double X, double Y)>();
        double pad = Math.Max(0, s.StrokeThickness) / 2 + 1;
        switch (s.Kind)
        {
            case AnnotationKind.Line or AnnotationKind.Arrow:
                pts.AddRange(Path(s));
                pad += ArrowLength(s) / D;
                break;
            case AnnotationKind.Ink when s.Ink is { Length: >= 2 }:
                pts.AddRange(InkPoints(s));
                break;
            case AnnotationKind.Stamp or AnnotationKind.Image or AnnotationKind.Signature when s.Rotation % 360 != 0:
                pts.AddRange(Turned(s));
                pad = 0;
                break;
            default:
                pts.Add((s.X, s.Y));
                pts.Add((s.X + s.Width, s.Y + s.Height));
                if (s.CalloutTip is { Length: 2 } t) { pts.Add((t[0], t[1])); pad += ArrowLength(s) / D; }
                if (s.CalloutKnee is { Length: 2 } k) pts.Add((k[0], k[1]));
                if (s.Kind == AnnotationKind.Cloud && !s.StraightPoly) pad += CloudBumpOf(s);
                // Boxes draw their stroke inside the box, so only lines and clouds reach out.
                else if (s.CalloutTip is null) pad = 0;
                break;
        }
        double x0 = pts.Min(p => p.X) - pad, y0 = pts.Min(p => p.Y) - pad;
        double x1 = pts.Max(p => p.X) + pad, y1 = pts.Max(p => p.Y) + pad;
        return (x0, y0, Math.Max(1, x1 - x0), Math.Max(1, y1 - y0));
    }

    /// <summary>A line's ends and bends, in page Base units.</summary>
    public static List<(double X, double Y)> Path(AnnotationData s)
    {
        var list = new List<(double X, double Y)> { (s.X, s.Y) };
        list.AddRange(Pairs(s.Bends).Select(b => (s.X + b.X, s.Y + b.Y)));
        list.Add((s.X2, s.Y2));
        return list;
    }

    /// <summary>A pen stroke in page Base units, scaled from its base size to its box.</summary>
    public static IEnumerable<(double X, double Y)> InkPoints(AnnotationData s)
    {
        double sx = s.InkBaseWidth > 0 ? s.Width / s.InkBaseWidth : 1;
        double sy = s.InkBaseHeight > 0 ? s.Height / s.InkBaseHeight : 1;
        return Pairs(s.Ink).Select(p => (s.X + p.X * sx, s.Y + p.Y * sy));
    }

    /// <summary>A cloud's or polygon's corners in page Base units; the box's corners when it has fewer than three.</summary>
    public static List<(double X, double Y)> Corners(AnnotationData s)
    {
        var pts = Pairs(s.CloudPoints).Select(p => (s.X + p.X, s.Y + p.Y)).ToList();
        return pts.Count >= 3 ? pts
            : [(s.X, s.Y), (s.X + s.Width, s.Y), (s.X + s.Width, s.Y + s.Height), (s.X, s.Y + s.Height)];
    }

    public static IEnumerable<(double X, double Y)> Pairs(double[]? flat)
    {
        if (flat is null) yield break;
        for (int i = 0; i + 1 < flat.Length; i += 2) yield return (flat[i], flat[i + 1]);
    }

    /// <summary>The corners of a box turned by its rotation about its centre.</summary>
    static IEnumerable<(double X, double Y)> Turned(AnnotationData s)
    {
        double cx = s.X + s.Width / 2, cy = s.Y + s.Height / 2, r = s.Rotation * Math.PI / 180;
        double c = Math.Cos(r), n = Math.Sin(r);
        foreach (var (x, y) in new[] { (s.X, s.Y), (s.X + s.Width, s.Y), (s.X + s.Width, s.Y + s.Height), (s.X, s.Y + s.Height) })
            yield return (cx + (x - cx) * c - (y - cy) * n, cy + (x - cx) * n + (y - cy) * c);
    }

    static double CloudBumpOf(AnnotationData s) => s.CloudBump > 0 ? s.CloudBump : 8;

    /// <summary>The length of an arrowhead, in points.</summary>
    static double ArrowLength(AnnotationData s) => Math.Max(6, 4 * s.StrokeThickness * D);

    // ---- numbers, colours, strings ----

    public static string N(double v) => PdfObjectCopy.Num(v);

    /// <summary>"#AARRGGBB" (or "#RRGGBB") as alpha and 0..1 red, green, blue.</summary>
    public static (double A, double R, double G, double B) Rgb(string? hex)
    {
        var h = (hex ?? "").TrimStart('#');
        if (h.Length == 6) h = "FF" + h;
        if (h.Length != 8 || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint v)) return (1, 0, 0, 0);
        return ((v >> 24) / 255.0, ((v >> 16) & 0xFF) / 255.0, ((v >> 8) & 0xFF) / 255.0, (v & 0xFF) / 255.0);
    }

    public static string Triple(string? hex) { var (_, r, g, b) = Rgb(hex); return $"{N(r)} {N(g)} {N(b)}"; }

    /// <summary>A text string: literal when plain ASCII, else UTF-16 with its byte-order mark.</summary>
    public static string Str(string s)
        => s.Any(c => c > '~' || c < ' ')
            ? "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">"
            : "(" + s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)") + ")";

    /// <summary>A PDF date, D:YYYYMMDDHHmmSS with the zone, e.g. D:20240511103201+07'00'.</summary>
    public static string Date(DateTime t)
    {
        var local = t.Kind == DateTimeKind.Utc ? t.ToLocalTime() : t;
        var off = TimeZoneInfo.Local.GetUtcOffset(local);
        string sign = off < TimeSpan.Zero ? "-" : "+";
        off = off.Duration();
        return string.Create(CultureInfo.InvariantCulture, $"(D:{local:yyyyMMddHHmmss}{sign}{off.Hours:00}'{off.Minutes:00}')");
    }

    // ---- the appearance ----

    /// <summary>
    /// The appearance of <paramref name="s"/> as a form XObject in the page's space, emitted
    /// through <paramref name="emit"/>; returns its number and the /Rect it belongs in.
    /// <paramref name="glyphs"/> is a free-text box's lettering (Base units, y up from the box's
    /// bottom); <paramref name="picture"/> a unit-square XObject for a picture, or 0. A note's icon
    /// keeps upright by itself (NoRotate): drawn upright, its /Rect's top-left corner on the box's as
    /// seen, about which a viewer turns it back against the page; <paramref name="burned"/> into the
    /// page, it is turned with it as the rest are.
    /// </summary>
    public static (int Form, double[] Rect) Appearance(AnnotationData s, PageFrame frame, string? glyphs, int picture,
        ref int next, Action<int, string> emit, bool burned = false)
    {
        var box = Box(s);
        double wPt = box.W * D, hPt = box.H * D;
        // Base units on the page to upright points inside the box.
        (double U, double V) L(double x, double y) => ((x - box.X) * D, (box.Y + box.H - y) * D);

        var c = new StringBuilder();
        var gs = new List<string>();
        string Gs(double alpha, bool multiply)
        {
            string name = "/G" + gs.Count;
            gs.Add($"{name} << /Type /ExtGState /CA {N(alpha)} /ca {N(alpha)}{(multiply ? " /BM /Multiply" : "")} >>");
            return name + " gs ";
        }
        var (ca, _, _, _) = Rgb(s.Color);
        double alpha = Math.Clamp(s.Opacity * ca, 0, 1);
        double w = Math.Max(0, s.StrokeThickness) * D;
        string stroke = $"{Triple(s.Kind == AnnotationKind.FreeText ? s.BorderColor : s.Color)} RG {N(w)} w {Dash(s.StrokeStyle, w)} ";

        void Outline(IList<(double U, double V)> pts, bool closed)
        {
            c.Append(N(pts[0].U)).Append(' ').Append(N(pts[0].V)).Append(" m\n");
            foreach (var p in pts.Skip(1)) c.Append(N(p.U)).Append(' ').Append(N(p.V)).Append(" l\n");
            if (closed) c.Append("h\n");
        }
        // Fill (solid or hatched), then stroke, of a closed outline that `path` writes.
        void Shape(Action path)
        {
            if (s.HasFill)
            {
                var (fa, _, _, _) = Rgb(s.FillColor);
                c.Append("q ").Append(Gs(Math.Clamp(s.FillOpacity * fa, 0, 1), false));
                if (s.FillPattern is null) { c.Append(Triple(s.FillColor)).Append(" rg\n"); path(); c.Append("f\nQ\n"); }
                else { path(); c.Append("W n\n"); Hatch(c, s, wPt, hPt); c.Append("Q\n"); }
            }
            if (w > 0) { c.Append("q ").Append(Gs(alpha, false)).Append(stroke).Append('\n'); path(); c.Append("S\nQ\n"); }
        }

        double inset = w / 2;
        switch (s.Kind)
        {
            case AnnotationKind.Highlight:
                c.Append("q ").Append(Gs(alpha, true)).Append(Triple(s.Color)).Append($" rg 0 0 {N(wPt)} {N(hPt)} re f Q\n");
                break;
            case AnnotationKind.Underline or AnnotationKind.Strikethrough:
            {
                double y = s.MarkLineY > 0 ? s.MarkLineY : s.Height * (s.Kind == AnnotationKind.Underline ? 0.92 : 0.55);
                double lw = (s.MarkLineWidth > 0 ? s.MarkLineWidth : Math.Max(1, s.Height / 14)) * D;
                double v = hPt - y * D;
                c.Append("q ").Append(Gs(alpha, false)).Append(Triple(s.Color)).Append($" rg 0 {N(v - lw / 2)} {N(wPt)} {N(lw)} re f Q\n");
                break;
            }
            case AnnotationKind.Rectangle or AnnotationKind.Whiteout or AnnotationKind.Redact:
            {
                if (s.Kind == AnnotationKind.Whiteout) { c.Append($"1 1 1 rg 0 0 {N(wPt)} {N(hPt)} re f\n"); break; }
                double r = Math.Min(Math.Clamp(s.CornerRadius, 0, Math.Min(s.Width, s.Height) / 2) * D, Math.Min(wPt, hPt) / 2 - inset);
                Shape(() => RoundRect(c, inset, inset, wPt - 2 * inset, hPt - 2 * inset, Math.Max(0, r)));
                break;
            }
            case AnnotationKind.Ellipse:
                Shape(() => Ellipse(c, wPt / 2, hPt / 2, Math.Max(0, wPt / 2 - inset), Math.Max(0, hPt / 2 - inset)));
                break;
            case AnnotationKind.Cloud:
            {
                var pts = Corners(s).Select(p => L(p.X, p.Y)).ToList();
                if (s.StraightPoly) Shape(() => Outline(pts, true));
                else Shape(() => Cloud(c, pts, CloudBumpOf(s) * D));
                break;
            }
            case AnnotationKind.Line or AnnotationKind.Arrow:
            {
                var pts = Path(s).Select(p => L(p.X, p.Y)).ToList();
                c.Append("q ").Append(Gs(alpha, false)).Append(stroke).Append("1 J 1 j\n");
                Outline(pts, false);
                c.Append("S\n[] 0 d\n");
                if (s.StartCap == LineCapKind.Arrow) Head(c, pts[1], pts[0], ArrowLength(s));
                if (s.EndCap == LineCapKind.Arrow) Head(c, pts[^2], pts[^1], ArrowLength(s));
                c.Append("Q\n");
                break;
            }
            case AnnotationKind.Ink:
            {
                var pts = InkPoints(s).Select(p => L(p.X, p.Y)).ToList();
                if (pts.Count == 0) break;
                if (pts.Count == 1) pts.Add(pts[0]);
                c.Append("q ").Append(Gs(alpha, s.IsHighlighter)).Append(stroke).Append("1 J 1 j\n");
                Outline(pts, false);
                c.Append("S\nQ\n");
                break;
            }
            case AnnotationKind.Note:
                // A folded sheet in the note's colour with three lines of writing.
                c.Append("q ").Append(Gs(alpha, false)).Append(Triple(s.Color)).Append(" rg 0.25 0.25 0.25 RG 0.75 w\n")
                 .Append($"0.5 0.5 {N(wPt - 1)} {N(hPt - 1)} re B\n");
                for (int i = 1; i <= 3; i++)
                    c.Append($"{N(wPt * 0.2)} {N(hPt * (1 - 0.22 * i))} m {N(wPt * 0.8)} {N(hPt * (1 - 0.22 * i))} l S\n");
                c.Append("Q\n");
                break;
            case AnnotationKind.FreeText:
            {
                var (bu, bv) = L(s.X, s.Y + s.Height);
                double bw = s.Width * D, bh = s.Height * D;
                if (s.CalloutTip is { Length: 2 } tip && w > 0)
                {
                    var t = L(tip[0], tip[1]);
                    var knee = s.CalloutKnee is { Length: 2 } k ? L(k[0], k[1]) : t;
                    var end = Edge(knee, bu, bv, bw, bh);
                    c.Append("q ").Append(Gs(alpha, false)).Append(stroke).Append("1 J 1 j\n");
                    Outline([end, knee, t], false);
                    c.Append("S\n[] 0 d\n");
                    Head(c, knee.U == t.U && knee.V == t.V ? end : knee, t, ArrowLength(s));
                    c.Append("Q\n");
                }
                Shape(() => c.Append($"{N(bu + inset)} {N(bv + inset)} {N(Math.Max(0, bw - w))} {N(Math.Max(0, bh - w))} re\n"));
                // Lettering that has no outline of its own (underlined text) comes as a picture of the box.
                if (picture > 0) c.Append("q ").Append(Gs(alpha, false)).Append($"{N(bw)} 0 0 {N(bh)} {N(bu)} {N(bv)} cm /Pic Do Q\n");
                else if (!string.IsNullOrEmpty(glyphs))
                    c.Append("q ").Append(Gs(alpha, false)).Append($"{N(D)} 0 0 {N(D)} {N(bu)} {N(bv)} cm\n").Append(glyphs).Append("Q\n");
                break;
            }
            case AnnotationKind.Stamp or AnnotationKind.Image or AnnotationKind.Signature:
            {
                if (picture <= 0) break;
                var (cu, cv) = L(s.X + s.Width / 2, s.Y + s.Height / 2);
                double r = -s.Rotation * Math.PI / 180, cos = Math.Cos(r), sin = Math.Sin(r);
                c.Append("q ").Append(Gs(alpha, false))
                 .Append($"{N(cos)} {N(sin)} {N(-sin)} {N(cos)} {N(cu)} {N(cv)} cm ")
                 .Append($"{N(s.Width * D)} 0 0 {N(s.Height * D)} {N(-s.Width * D / 2)} {N(-s.Height * D / 2)} cm /Pic Do Q\n");
                break;
            }
        }

        bool upright = s.Kind == AnnotationKind.Note && !burned;
        var (ta, tb, tc, td) = upright ? (1, 0, 0, 1) : frame.Turn;
        var res = new StringBuilder("<<");
        if (gs.Count > 0) res.Append(" /ExtGState << ").Append(string.Join(" ", gs)).Append(" >>");
        if (picture > 0) res.Append($" /XObject << /Pic {picture} 0 R >>");
        res.Append(" >>");
        var bytes = Encoding.Latin1.GetBytes(c.ToString());
        int form = next++;
        emit(form, $"{form} 0 obj\n<< /Type /XObject /Subtype /Form /FormType 1 /BBox [0 0 {N(wPt)} {N(hPt)}] " +
                   $"/Matrix [{N(ta)} {N(tb)} {N(tc)} {N(td)} 0 0] /Resources {res} /Length {bytes.Length} >>\n" +
                   $"stream\n{c}\nendstream\nendobj\n");
        if (!upright) return (form, RectOf(frame, box));
        var (left, top) = frame.ToPdf(box.X, box.Y);
        return (form, [left, top - hPt, left + wPt, top]);
    }

    /// <summary>The /Rect in PDF space of a box given in Base units on the page as seen.</summary>
    public static double[] RectOf(PageFrame frame, (double X, double Y, double W, double H) box)
    {
        var corners = new[] { frame.ToPdf(box.X, box.Y), frame.ToPdf(box.X + box.W, box.Y + box.H) };
        return [corners.Min(p => p.X), corners.Min(p => p.Y), corners.Max(p => p.X), corners.Max(p => p.Y)];
    }

    static string Dash(StrokeStyleKind style, double w)
    {
        double u = Math.Max(1, w);
        return style switch
        {
            StrokeStyleKind.Dashed => $"[{N(3 * u)} {N(2 * u)}] 0 d",
            StrokeStyleKind.Dotted => $"[0 {N(2 * u)}] 0 d 1 J",
            StrokeStyleKind.DashDot => $"[{N(3 * u)} {N(2 * u)} 0 {N(2 * u)}] 0 d 1 J",
            _ => "[] 0 d",
        };
    }

    /// <summary>The /BS style of a stroke: /S (solid) or /D with its dash array.</summary>
    public static string BorderStyle(StrokeStyleKind style, double w)
    {
        double u = Math.Max(1, w);
        return style switch
        {
            StrokeStyleKind.Dashed => $"/S /D /D [{N(3 * u)} {N(2 * u)}]",
            StrokeStyleKind.Dotted => $"/S /D /D [{N(u)} {N(2 * u)}]",
            StrokeStyleKind.DashDot => $"/S /D /D [{N(3 * u)} {N(2 * u)} {N(u)} {N(2 * u)}]",
            _ => "/S /S",
        };
    }

    static void RoundRect(StringBuilder c, double x, double y, double w, double h, double r)
    {
        if (r <= 0.01) { c.Append($"{N(x)} {N(y)} {N(w)} {N(h)} re\n"); return; }
        double k = r * 0.5523;
        c.Append($"{N(x + r)} {N(y)} m {N(x + w - r)} {N(y)} l {N(x + w - r + k)} {N(y)} {N(x + w)} {N(y + r - k)} {N(x + w)} {N(y + r)} c\n")
         .Append($"{N(x + w)} {N(y + h - r)} l {N(x + w)} {N(y + h - r + k)} {N(x + w - r + k)} {N(y + h)} {N(x + w - r)} {N(y + h)} c\n")
         .Append($"{N(x + r)} {N(y + h)} l {N(x + r - k)} {N(y + h)} {N(x)} {N(y + h - r + k)} {N(x)} {N(y + h - r)} c\n")
         .Append($"{N(x)} {N(y + r)} l {N(x)} {N(y + r - k)} {N(x + r - k)} {N(y)} {N(x + r)} {N(y)} c h\n");
    }

    static void Ellipse(StringBuilder c, double cx, double cy, double rx, double ry)
    {
        double kx = rx * 0.5523, ky = ry * 0.5523;
        c.Append($"{N(cx + rx)} {N(cy)} m {N(cx + rx)} {N(cy + ky)} {N(cx + kx)} {N(cy + ry)} {N(cx)} {N(cy + ry)} c\n")
         .Append($"{N(cx - kx)} {N(cy + ry)} {N(cx - rx)} {N(cy + ky)} {N(cx - rx)} {N(cy)} c\n")
         .Append($"{N(cx - rx)} {N(cy - ky)} {N(cx - kx)} {N(cy - ry)} {N(cx)} {N(cy - ry)} c\n")
         .Append($"{N(cx + kx)} {N(cy - ry)} {N(cx + rx)} {N(cy - ky)} {N(cx + rx)} {N(cy)} c h\n");
    }

    /// <summary>A cloudy outline: each side split into bumps about twice <paramref name="bump"/> long, bulging outwards.</summary>
    static void Cloud(StringBuilder c, List<(double U, double V)> pts, double bump)
    {
        double area = 0;
        for (int i = 0; i < pts.Count; i++) { var a = pts[i]; var b = pts[(i + 1) % pts.Count]; area += a.U * b.V - b.U * a.V; }
        double side = area >= 0 ? 1 : -1;
        c.Append(N(pts[0].U)).Append(' ').Append(N(pts[0].V)).Append(" m\n");
        for (int i = 0; i < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[(i + 1) % pts.Count];
            double len = Math.Sqrt((b.U - a.U) * (b.U - a.U) + (b.V - a.V) * (b.V - a.V));
            if (len < 1e-6) continue;
            int n = Math.Max(1, (int)Math.Round(len / (2 * bump)));
            double nu = side * (b.V - a.V) / len, nv = -side * (b.U - a.U) / len, hgt = bump * 1.33;
            for (int k = 0; k < n; k++)
            {
                double u0 = a.U + (b.U - a.U) * k / n, v0 = a.V + (b.V - a.V) * k / n;
                double u1 = a.U + (b.U - a.U) * (k + 1) / n, v1 = a.V + (b.V - a.V) * (k + 1) / n;
                c.Append($"{N(u0 + nu * hgt)} {N(v0 + nv * hgt)} {N(u1 + nu * hgt)} {N(v1 + nv * hgt)} {N(u1)} {N(v1)} c\n");
            }
        }
        c.Append("h\n");
    }

    /// <summary>An open arrowhead at <paramref name="to"/>, pointing away from <paramref name="from"/>.</summary>
    static void Head(StringBuilder c, (double U, double V) from, (double U, double V) to, double len)
    {
        double du = to.U - from.U, dv = to.V - from.V, l = Math.Sqrt(du * du + dv * dv);
        if (l < 1e-6) return;
        du /= l; dv /= l;
        const double cos = 0.866, sin = 0.5;   // 30° either side
        double au = to.U - len * (du * cos - dv * sin), av = to.V - len * (dv * cos + du * sin);
        double bu = to.U - len * (du * cos + dv * sin), bv = to.V - len * (dv * cos - du * sin);
        c.Append($"{N(au)} {N(av)} m {N(to.U)} {N(to.V)} l {N(bu)} {N(bv)} l S\n");
    }

    /// <summary>Where a callout line meets its box: the middle of the side nearest the knee.</summary>
    public static (double U, double V) Edge((double U, double V) knee, double x, double y, double w, double h)
    {
        var sides = new[] { (x, y + h / 2), (x + w, y + h / 2), (x + w / 2, y), (x + w / 2, y + h) };
        return sides.OrderBy(p => (p.Item1 - knee.U) * (p.Item1 - knee.U) + (p.Item2 - knee.V) * (p.Item2 - knee.V)).First();
    }

    /// <summary>Hatch lines in the fill colour across the clipped box, 45° (and −45° for "cross"),
    /// turned with the shape when it was turned.</summary>
    static void Hatch(StringBuilder c, AnnotationData s, double wPt, double hPt)
    {
        double step = (s.HatchSpacing > 0 ? s.HatchSpacing : 8) * D;
        double turn = s.HatchFrame is { Length: 3 } f ? f[2] : 0;
        double reach = wPt + hPt;
        c.Append(Triple(s.FillColor)).Append($" RG {N(D)} w\n");
        foreach (double angle in s.FillPattern == "cross" ? new[] { 45.0, -45.0 } : [45.0])
        {
            double r = (angle - turn) * Math.PI / 180, du = Math.Cos(r), dv = Math.Sin(r);
            for (double o = -reach; o <= reach; o += step)
            {
                double cu = wPt / 2 - dv * o, cv = hPt / 2 + du * o;
                c.Append($"{N(cu - du * reach)} {N(cv - dv * reach)} m {N(cu + du * reach)} {N(cv + dv * reach)} l\n");
            }
            c.Append("S\n");
        }
    }

    // ---- the dictionary ----

    /// <summary>The subtype each kind is written as.</summary>
    public static string Subtype(AnnotationData s) => s.Kind switch
    {
        AnnotationKind.Highlight => "/Highlight",
        AnnotationKind.Underline => "/Underline",
        AnnotationKind.Strikethrough => "/StrikeOut",
        AnnotationKind.Rectangle or AnnotationKind.Whiteout => "/Square",
        AnnotationKind.Ellipse => "/Circle",
        AnnotationKind.Cloud => "/Polygon",
        AnnotationKind.Line or AnnotationKind.Arrow => s.Bends is { Length: >= 2 } ? "/PolyLine" : "/Line",
        AnnotationKind.Ink => "/Ink",
        AnnotationKind.Note => "/Text",
        AnnotationKind.FreeText => "/FreeText",
        AnnotationKind.Redact => "/Redact",
        _ => "/Stamp",
    };

    /// <summary>
    /// The annotation's dictionary: the standard entries other programs read for its kind, with
    /// <paramref name="data"/> whole as /SoldadexData. <paramref name="s"/> is the shape drawn
    /// (the data with any turn written into its points); <paramref name="ap"/> the /AP value.
    /// </summary>
    public static string Dict(AnnotationData data, AnnotationData s, PageFrame frame, double[] rect, string ap,
        int pageNum, int ocg, string extra, string name)
    {
        string P(double x, double y) { var (px, py) = frame.ToPdf(x, y); return N(px) + " " + N(py); }
        double w = Math.Max(0, s.StrokeThickness) * D;
        var (ca, _, _, _) = Rgb(s.Color);
        // A note keeps its size and stays upright (NoZoom, NoRotate), as its appearance is drawn.
        int flags = (data.IsPrintable ? 4 : 0) | (data.IsLocked ? 128 : 0) | (s.Kind == AnnotationKind.Note ? 24 : 0);
        var d = new StringBuilder();
        d.Append($"<< /Type /Annot /Subtype {Subtype(s)} /Rect [{string.Join(" ", rect.Select(N))}] /P {pageNum} 0 R")
         .Append($" /NM {Str(name)} /M {Date(DateTime.Now)} /F {flags}");
        if (data.Created != default) d.Append(" /CreationDate ").Append(Date(data.Created));
        d.Append($" /C [{Triple(s.Kind == AnnotationKind.FreeText ? s.BorderColor : s.Color)}] /CA {N(Math.Clamp(s.Opacity * ca, 0, 1))}");
        d.Append(" /T ").Append(Str(string.IsNullOrWhiteSpace(data.Author) ? IdentityService.AuthorName : data.Author));
        if (data.Subject.Length > 0) d.Append(" /Subj ").Append(Str(data.Subject));
        if (data.Text.Length > 0) d.Append(" /Contents ").Append(Str(data.Text));
        d.Append(" /AP ").Append(ap);
        d.Append($" /Border [0 0 {N(w)}] /BS << /W {N(w)} {BorderStyle(s.StrokeStyle, w)} >>");
        if (s.HasFill) d.Append($" /IC [{Triple(s.FillColor)}]");
        if (ocg > 0) d.Append($" /OC {ocg} 0 R");
        if (!string.IsNullOrEmpty(data.Intent) && !extra.Contains("/IT ")) d.Append(" /IT /").Append(data.Intent.TrimStart('/'));

        string Quad() => $"/QuadPoints [{P(s.X, s.Y)} {P(s.X + s.Width, s.Y)} {P(s.X, s.Y + s.Height)} {P(s.X + s.Width, s.Y + s.Height)}]";
        switch (s.Kind)
        {
            case AnnotationKind.Highlight or AnnotationKind.Underline or AnnotationKind.Strikethrough:
                d.Append(' ').Append(Quad());
                break;
            case AnnotationKind.Redact:
                d.Append(' ').Append(Quad()).Append($" /IC [{Triple(s.Color)}]");
                break;
            case AnnotationKind.Cloud:
                d.Append(" /Vertices [").Append(string.Join(" ", Corners(s).Select(p => P(p.X, p.Y)))).Append(']');
                if (!s.StraightPoly) d.Append(" /BE << /S /C /I 1 >>");
                break;
            case AnnotationKind.Line or AnnotationKind.Arrow:
            {
                var path = Path(s);
                d.Append(path.Count > 2 ? " /Vertices [" + string.Join(" ", path.Select(p => P(p.X, p.Y))) + "]"
                                        : $" /L [{P(s.X, s.Y)} {P(s.X2, s.Y2)}]");
                d.Append($" /LE [{Cap(s.StartCap)} {Cap(s.EndCap)}]");
                break;
            }
            case AnnotationKind.Ink:
                d.Append(" /InkList [[").Append(string.Join(" ", InkPoints(s).Select(p => P(p.X, p.Y)))).Append("]]");
                break;
            case AnnotationKind.Note:
                d.Append(" /Name /Comment /Open false");
                if (!string.IsNullOrEmpty(data.NoteRc)) d.Append(" /RC ").Append(Str(data.NoteRc));
                break;
            case AnnotationKind.FreeText:
            {
                var (_, r, g, b) = Rgb(s.Color);
                string da = $"{N(r)} {N(g)} {N(b)} rg /Helv {N(s.FontSize * D)} Tf";
                d.Append(" /DA ").Append(Str(da)).Append(" /Q ").Append(s.HAlign switch { TextHAlignKind.Center => 1, TextHAlignKind.Right => 2, _ => 0 });
                string face = string.IsNullOrWhiteSpace(s.FontFamilyName) ? "Segoe UI" : s.FontFamilyName;
                d.Append(" /DS ").Append(Str($"font: {(s.FontItalic ? "italic " : "")}{(s.FontBold ? "bold " : "")}{N(s.FontSize * D)}pt '{face}'"));
                if (s.CalloutTip is { Length: 2 } tip)
                {
                    var knee = s.CalloutKnee is { Length: 2 } k ? k : tip;
                    var (eu, ev) = Edge((knee[0], knee[1]), s.X, s.Y, s.Width, s.Height);
                    d.Append($" /CL [{P(tip[0], tip[1])} {P(knee[0], knee[1])} {P(eu, ev)}]");
                    if (string.IsNullOrEmpty(data.Intent)) d.Append(" /IT /FreeTextCallout");
                    var box = AnnotationApText.Box(s);
                    d.Append($" /RD [{N((s.X - box.X) * D)} {N((box.Y + box.H - s.Y - s.Height) * D)} {N((box.X + box.W - s.X - s.Width) * D)} {N((s.Y - box.Y) * D)}]");
                }
                break;
            }
            case AnnotationKind.Stamp or AnnotationKind.Image or AnnotationKind.Signature:
                d.Append(" /Name /").Append(string.IsNullOrEmpty(data.StampName) ? "Draft"
                    : new string(data.StampName.Where(ch => ch > ' ' && ch <= '~' && !"()<>[]{}/%#".Contains(ch)).ToArray()) is { Length: > 0 } n ? n : "Draft");
                break;
        }
        if (extra.Length > 0) d.Append(' ').Append(extra.Trim());
        d.Append(" /SoldadexData <FEFF").Append(Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(data.ToJson()))).Append("> >>");
        return d.ToString();
    }

    static string Cap(LineCapKind cap) => cap == LineCapKind.Arrow ? "/OpenArrow" : "/None";

    /// <summary>A reply or review state: a note of its own that points at its comment through /IRT,
    /// drawn as <paramref name="ap"/> (a form's reference) when given.</summary>
    public static string Thread(int parent, double[] rect, string name, string author, string text, DateTime when,
        string? created, string? modified, string? state, string? ap = null)
    {
        var d = new StringBuilder($"<< /Type /Annot /Subtype /Text /Rect [{string.Join(" ", rect.Select(N))}] /IRT {parent} 0 R");
        d.Append(" /NM ").Append(Str(name)).Append(" /T ").Append(Str(author))
         .Append(" /M ").Append(modified != null ? Str(modified) : Date(when))
         .Append(" /CreationDate ").Append(created != null ? Str(created) : Date(when));
        if (state is null) d.Append(" /F 28 /Name /Comment /Open false");
        else
        {
            // States are hidden marks; "Marked" and "Unmarked" belong to the private check mark.
            string model = state is "Marked" or "Unmarked" ? "Marked" : "Review";
            d.Append($" /F 30 /State {Str(state)} /StateModel {Str(model)}");
        }
        if (text.Length > 0) d.Append(" /Contents ").Append(Str(text));
        if (ap != null) d.Append(" /AP << /N ").Append(ap).Append(" >>");
        return d.Append(" >>").ToString();
    }
}
