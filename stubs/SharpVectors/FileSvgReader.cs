// Stands in for SharpVectors' FileSvgReader (SharpVectors.Converters): reads an SVG document into a
// WPF DrawingGroup. It draws the usual icon and logo surface - groups with transforms and opacity,
// paths, rectangles, circles, ellipses, lines, polylines, polygons, text, embedded pictures, <use>,
// solid paint and linear/radial gradients - and leaves out what it does not know.
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Xml;
using System.Xml.Linq;
using SharpVectors.Renderers.Wpf;

namespace SharpVectors.Converters;

/// <summary>Reads SVG files and text into WPF drawings.</summary>
public sealed class FileSvgReader(WpfDrawingSettings settings) : IDisposable
{
    private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    private Dictionary<string, XElement> _ids = new();

    public void Dispose() { }

    /// <summary>The drawing of an SVG file.</summary>
    public DrawingGroup? Read(string path)
    {
        // Only plain SVG text is read here: the file goes straight to the XML reader whatever its
        // extension, so a gzip-compressed .svgz file fails to parse, while SharpVectors'
        // FileSvgReader also opens .svgz files.
        using var reader = XmlReader.Create(path, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
        return Read(XDocument.Load(reader));
    }

    /// <summary>The drawing of SVG text.</summary>
    public DrawingGroup? Read(TextReader text)
    {
        using var reader = XmlReader.Create(text, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore, XmlResolver = null });
        return Read(XDocument.Load(reader));
    }

    private DrawingGroup? Read(XDocument doc)
    {
        if (doc.Root is not { } root || root.Name.LocalName != "svg") return null;
        _ids = doc.Descendants().Where(e => e.Attribute("id") != null)
            .GroupBy(e => (string)e.Attribute("id")!).ToDictionary(g => g.Key, g => g.First());
        var top = new DrawingGroup();
        // The viewBox's corner goes to 0,0; the drawing stays in the viewBox's units.
        var box = Numbers((string?)root.Attribute("viewBox"));
        if (box.Count == 4 && (box[0] != 0 || box[1] != 0)) top.Transform = new TranslateTransform(-box[0], -box[1]);
        // Of the settings, only ExternalResourcesAccessMode is ever read by this stub;
        // IncludeRuntime, OptimizePath, TextAsGeometry, EnsureViewboxSize and
        // EnsureViewboxPosition change nothing here, while the library acts on each of them when
        // it builds the drawing.
        Children(root, top, Style(root, new Dictionary<string, string>()));
        top.Freeze();
        return top;
    }

    private void Children(XElement parent, DrawingGroup into, Dictionary<string, string> inherited)
    {
        foreach (var e in parent.Elements())
            if (Draw(e, inherited) is { } d) into.Children.Add(d);
    }

    /// <summary>One element's drawing, or null for what draws nothing (defs, gradients, titles, unknown elements).</summary>
    private Drawing? Draw(XElement e, Dictionary<string, string> inherited)
    {
        var style = Style(e, inherited);
        if (Prop(style, "display") == "none" || Prop(style, "visibility") == "hidden") return null;
        Drawing? drawing;
        switch (e.Name.LocalName)
        {
            case "g":
            case "svg" when e.Parent != null:
            case "a":
                var g = new DrawingGroup();
                Children(e, g, style);
                drawing = g;
                break;
            case "use":
                var href = ((string?)e.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink")) ?? (string?)e.Attribute("href") ?? "").TrimStart('#');
                if (!_ids.TryGetValue(href, out var target) || target == e) return null;
                var u = new DrawingGroup();
                if (Draw(target, style) is { } inner) u.Children.Add(inner);
                u.Transform = new TranslateTransform(Num(e, "x"), Num(e, "y"));
                drawing = u;
                break;
            case "image":
                drawing = Image(e);
                break;
            case "text":
                // TextAsGeometry is not consulted, so text becomes outlines even when it is false;
                // SharpVectors draws text as glyph runs when that setting is off.
                drawing = Shape(TextGeometry(e, style), style);   // text is always drawn as outlines
                break;
            default:
                // Elements with no case here, such as clipPath, mask, marker or pattern, fall
                // through to Geometry and draw nothing, and clip-path attributes and rules in a
                // style element are not applied; SharpVectors renders clip paths, markers and CSS
                // style sheets.
                drawing = Shape(Geometry(e), style);
                break;
        }
        if (drawing == null) return null;
        var transform = Transform((string?)e.Attribute("transform"));
        double opacity = Double(Prop(style, "opacity", inheritedToo: false), 1);
        if (transform == null && opacity >= 1) return drawing;
        var wrap = drawing as DrawingGroup ?? new DrawingGroup { Children = { drawing } };
        if (transform != null)
            wrap.Transform = wrap.Transform is { } t ? new MatrixTransform(t.Value * transform.Value) : transform;
        wrap.Opacity *= opacity;
        return wrap;
    }

    private Geometry? Geometry(XElement e)
    {
        switch (e.Name.LocalName)
        {
            case "path":
                var d = (string?)e.Attribute("d");
                if (string.IsNullOrWhiteSpace(d)) return null;
                try { return System.Windows.Media.Geometry.Parse("F1 " + Tidy(d)); } catch (FormatException) { return null; }
            case "rect":
                double w = Num(e, "width"), h = Num(e, "height");
                if (w <= 0 || h <= 0) return null;
                double rx = Num(e, "rx"), ry = Num(e, "ry");
                if (rx <= 0) rx = ry; if (ry <= 0) ry = rx;
                return new RectangleGeometry(new Rect(Num(e, "x"), Num(e, "y"), w, h), Math.Min(rx, w / 2), Math.Min(ry, h / 2));
            case "circle":
                return new EllipseGeometry(new Point(Num(e, "cx"), Num(e, "cy")), Num(e, "r"), Num(e, "r"));
            case "ellipse":
                return new EllipseGeometry(new Point(Num(e, "cx"), Num(e, "cy")), Num(e, "rx"), Num(e, "ry"));
            case "line":
                return new LineGeometry(new Point(Num(e, "x1"), Num(e, "y1")), new Point(Num(e, "x2"), Num(e, "y2")));
            case "polyline":
            case "polygon":
                var p = Numbers((string?)e.Attribute("points"));
                if (p.Count < 4) return null;
                var sg = new StreamGeometry();
                using (var c = sg.Open())
                {
                    c.BeginFigure(new Point(p[0], p[1]), true, e.Name.LocalName == "polygon");
                    for (int i = 2; i + 1 < p.Count; i += 2) c.LineTo(new Point(p[i], p[i + 1]), true, true);
                }
                return sg;
        }
        return null;
    }

    /// <summary>Path data in a form WPF's path parser takes: compact numbers ("1.5.5", "2-3") and arc flags written apart.</summary>
    private static string Tidy(string d)
    {
        d = Regex.Replace(d, @"(\.\d+)(?=\.)", "$1 ");
        d = Regex.Replace(d, @"(?<=[\d.])-", " -");
        // Arc flags may be written together ("a5 5 0 011 1"): split the two single-digit flags.
        return Regex.Replace(d, @"([aA])\s*([^aAmMlLhHvVcCsSqQtTzZ]+)", m =>
        {
            var parts = new List<string>();
            int k = 0;
            foreach (Match n in Regex.Matches(m.Groups[2].Value, @"[-+]?(?:\d*\.\d+|\d+\.?)(?:[eE][-+]?\d+)?"))
            {
                // In each group of seven, the fourth and fifth are flags; "011" holds both flags and the next number.
                var v = n.Value;
                while (k % 7 is 3 or 4 && v.Length > 1 && v[0] is '0' or '1' && !v.Contains('.'))
                {
                    parts.Add(v[..1]); v = v[1..]; k++;
                }
                parts.Add(v); k++;
            }
            return m.Groups[1].Value + string.Join(" ", parts) + " ";
        });
    }

    private static Geometry? TextGeometry(XElement e, Dictionary<string, string> style)
    {
        var text = string.Concat(e.DescendantNodes().OfType<XText>().Select(t => t.Value)).Trim();
        if (text.Length == 0) return null;
        double size = Length(Prop(style, "font-size"), 16);
        var weight = Prop(style, "font-weight") is "bold" or "bolder" or "600" or "700" or "800" or "900" ? FontWeights.Bold : FontWeights.Normal;
        var slant = Prop(style, "font-style") == "italic" ? FontStyles.Italic : FontStyles.Normal;
        var family = (Prop(style, "font-family") ?? "Segoe UI").Replace("'", "").Replace("\"", "");
        var ft = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(new FontFamily(family), slant, weight, FontStretches.Normal), size, Brushes.Black, 1.0);
        double x = Num(e, "x"), y = Num(e, "y") - ft.Baseline;   // SVG places the baseline
        x -= Prop(style, "text-anchor") switch { "middle" => ft.Width / 2, "end" => ft.Width, _ => 0 };
        return ft.BuildGeometry(new Point(x, y));
    }

    private Drawing? Image(XElement e)
    {
        var href = (string?)e.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink")) ?? (string?)e.Attribute("href") ?? "";
        int comma = href.IndexOf(',');
        bool carried = href.StartsWith("data:image/", StringComparison.OrdinalIgnoreCase) && comma > 0 && href[..comma].EndsWith(";base64");
        // A picture outside the file is read only when the settings allow it, and only from a local file.
        bool local = !carried && settings.ExternalResourcesAccessMode == SharpVectors.Dom.ExternalResourcesAccessModes.Allow && File.Exists(href);
        if (!carried && !local) return null;
        try
        {
            var img = new BitmapImage();
            img.BeginInit();
            img.CacheOption = BitmapCacheOption.OnLoad;
            img.StreamSource = carried ? new MemoryStream(Convert.FromBase64String(href[(comma + 1)..])) : File.OpenRead(href);
            img.EndInit();
            img.Freeze();
            double w = Num(e, "width"), h = Num(e, "height");
            return new ImageDrawing(img, new Rect(Num(e, "x"), Num(e, "y"), w > 0 ? w : img.Width, h > 0 ? h : img.Height));
        }
        catch (Exception ex) when (ex is FormatException or NotSupportedException or IOException) { return null; }
    }

    /// <summary>A shape filled and outlined by its paint; null when it has neither.</summary>
    private Drawing? Shape(Geometry? geometry, Dictionary<string, string> style)
    {
        if (geometry == null || geometry.IsEmpty()) return null;
        if (Prop(style, "fill-rule") == "evenodd")
        {
            var pg = PathGeometry.CreateFromGeometry(geometry);
            pg.FillRule = FillRule.EvenOdd;
            geometry = pg;
        }
        var fill = Paint(Prop(style, "fill") ?? "black", Double(Prop(style, "fill-opacity"), 1), geometry);
        var strokeBrush = Paint(Prop(style, "stroke") ?? "none", Double(Prop(style, "stroke-opacity"), 1), geometry);
        Pen? pen = null;
        if (strokeBrush != null)
        {
            pen = new Pen(strokeBrush, Length(Prop(style, "stroke-width"), 1))
            {
                StartLineCap = Cap(Prop(style, "stroke-linecap")),
                EndLineCap = Cap(Prop(style, "stroke-linecap")),
                LineJoin = Prop(style, "stroke-linejoin") switch { "round" => PenLineJoin.Round, "bevel" => PenLineJoin.Bevel, _ => PenLineJoin.Miter },
                MiterLimit = Double(Prop(style, "stroke-miterlimit"), 4),
            };
            var dashes = Numbers(Prop(style, "stroke-dasharray"));
            if (dashes.Count > 0 && pen.Thickness > 0)
                pen.DashStyle = new DashStyle(dashes.Select(v => v / pen.Thickness), Double(Prop(style, "stroke-dashoffset"), 0) / pen.Thickness);
        }
        if (fill == null && pen == null) return null;
        return new GeometryDrawing(fill, pen, geometry);
    }

    private static PenLineCap Cap(string? v) => v switch { "round" => PenLineCap.Round, "square" => PenLineCap.Square, _ => PenLineCap.Flat };

    /// <summary>A paint value as a brush: none, a colour, or url(#id) naming a gradient.</summary>
    private Brush? Paint(string value, double opacity, Geometry geometry)
    {
        value = value.Trim();
        if (value is "none" or "transparent" || value.Length == 0) return null;
        if (value.StartsWith("url(", StringComparison.Ordinal))
        {
            var id = Regex.Match(value, @"url\(\s*['""]?#([^)'""]+)").Groups[1].Value;
            if (_ids.TryGetValue(id, out var g) && Gradient(g, opacity) is { } gb) return gb;
            var fallback = value[(value.IndexOf(')') + 1)..].Trim();
            return fallback.Length > 0 ? Paint(fallback, opacity, geometry) : null;
        }
        if (Colour(value) is not { } c) return null;
        var b = new SolidColorBrush(c) { Opacity = Math.Clamp(opacity, 0, 1) };
        b.Freeze();
        return b;
    }

    private Brush? Gradient(XElement g, double opacity)
    {
        // Stops and attributes a gradient does not give itself come from the one its href names.
        var chain = new List<XElement> { g };
        for (var at = g; chain.Count < 8;)
        {
            var href = ((string?)at.Attribute(XName.Get("href", "http://www.w3.org/1999/xlink")) ?? (string?)at.Attribute("href") ?? "").TrimStart('#');
            if (!_ids.TryGetValue(href, out var next) || chain.Contains(next)) break;
            chain.Add(next);
            at = next;
        }
        string? A(string name) => chain.Select(x => (string?)x.Attribute(name)).FirstOrDefault(v => v != null);
        var stops = new GradientStopCollection();
        foreach (var s in chain.FirstOrDefault(x => x.Elements().Any(c => c.Name.LocalName == "stop"))?.Elements().Where(c => c.Name.LocalName == "stop") ?? [])
        {
            var st = Style(s, new Dictionary<string, string>());
            var c = Colour(Prop(st, "stop-color") ?? "black") ?? Colors.Black;
            c.A = (byte)Math.Round(c.A * Math.Clamp(Double(Prop(st, "stop-opacity"), 1), 0, 1));
            var off = (string?)s.Attribute("offset") ?? "0";
            double o = off.EndsWith('%') ? Double(off[..^1], 0) / 100 : Double(off, 0);
            stops.Add(new GradientStop(c, Math.Clamp(o, 0, 1)));
        }
        if (stops.Count == 0) return null;
        bool user = A("gradientUnits") == "userSpaceOnUse";
        double P(string name, double dflt) => A(name) is { } v ? (v.EndsWith('%') ? Double(v[..^1], dflt * 100) / 100 : Double(v, dflt)) : dflt;
        GradientBrush brush = g.Name.LocalName == "radialGradient"
            ? new RadialGradientBrush(stops)
            {
                Center = new Point(P("cx", user ? 0 : 0.5), P("cy", user ? 0 : 0.5)),
                RadiusX = P("r", user ? 0 : 0.5), RadiusY = P("r", user ? 0 : 0.5),
                GradientOrigin = new Point(P("fx", P("cx", user ? 0 : 0.5)), P("fy", P("cy", user ? 0 : 0.5))),
            }
            : new LinearGradientBrush(stops, new Point(P("x1", 0), P("y1", 0)), new Point(P("x2", 1), P("y2", 0)));
        brush.MappingMode = user ? BrushMappingMode.Absolute : BrushMappingMode.RelativeToBoundingBox;
        brush.SpreadMethod = A("spreadMethod") switch { "reflect" => GradientSpreadMethod.Reflect, "repeat" => GradientSpreadMethod.Repeat, _ => GradientSpreadMethod.Pad };
        if (Transform(A("gradientTransform")) is { } t) brush.Transform = t;
        brush.Opacity = Math.Clamp(opacity, 0, 1);
        brush.Freeze();
        return brush;
    }

    private static Color? Colour(string v)
    {
        v = v.Trim();
        var rgb = Regex.Match(v, @"^rgba?\(\s*([\d.]+%?)\s*[,\s]\s*([\d.]+%?)\s*[,\s]\s*([\d.]+%?)\s*(?:[,/]\s*([\d.]+%?))?\s*\)$");
        if (rgb.Success)
        {
            byte Ch(string s) => (byte)Math.Clamp(Math.Round(s.EndsWith('%') ? Double(s[..^1], 0) * 2.55 : Double(s, 0)), 0, 255);
            byte a = rgb.Groups[4].Success ? (byte)Math.Clamp(Math.Round((rgb.Groups[4].Value.EndsWith('%') ? Double(rgb.Groups[4].Value[..^1], 100) / 100 : Double(rgb.Groups[4].Value, 1)) * 255), 0, 255) : (byte)255;
            return Color.FromArgb(a, Ch(rgb.Groups[1].Value), Ch(rgb.Groups[2].Value), Ch(rgb.Groups[3].Value));
        }
        if (Regex.IsMatch(v, "^#[0-9a-fA-F]{3}$")) v = "#" + string.Concat(v.Skip(1).Select(c => $"{c}{c}"));
        try { return (Color)ColorConverter.ConvertFromString(v); }
        catch (FormatException) { return null; }
        catch (NotSupportedException) { return null; }
    }

    /// <summary>An SVG transform list (matrix, translate, scale, rotate, skewX, skewY) as one transform; null for none.</summary>
    private static Transform? Transform(string? list)
    {
        if (string.IsNullOrWhiteSpace(list)) return null;
        var m = Matrix.Identity;
        foreach (Match f in Regex.Matches(list, @"(\w+)\s*\(([^)]*)\)"))
        {
            var a = Numbers(f.Groups[2].Value);
            double A(int i, double d = 0) => i < a.Count ? a[i] : d;
            var step = Matrix.Identity;
            switch (f.Groups[1].Value)
            {
                case "matrix": if (a.Count == 6) step = new Matrix(a[0], a[1], a[2], a[3], a[4], a[5]); break;
                case "translate": step.Translate(A(0), A(1)); break;
                case "scale": step.Scale(A(0, 1), A(1, A(0, 1))); break;
                case "rotate": step.RotateAt(A(0), A(1), A(2)); break;
                case "skewX": step.Skew(A(0), 0); break;
                case "skewY": step.Skew(0, A(0)); break;
            }
            // SVG lists apply right to left: the last function acts on the shape first.
            m = step * m;
        }
        return new MatrixTransform(m);
    }

    /// <summary>The element's presentation attributes and style declarations over what it inherits.</summary>
    private static Dictionary<string, string> Style(XElement e, Dictionary<string, string> inherited)
    {
        var s = new Dictionary<string, string>(inherited.Where(p => p.Key is not ("opacity" or "display" or "transform")));
        s.Remove("opacity:own");
        foreach (var a in e.Attributes().Where(a => a.Name.Namespace == XNamespace.None && a.Name.LocalName is not ("style" or "d" or "points" or "transform")))
            s[a.Name.LocalName] = a.Value;
        foreach (var decl in ((string?)e.Attribute("style") ?? "").Split(';'))
        {
            int colon = decl.IndexOf(':');
            if (colon > 0) s[decl[..colon].Trim()] = decl[(colon + 1)..].Trim();
        }
        if (s.TryGetValue("opacity", out var own)) s["opacity:own"] = own;
        return s;
    }

    private static string? Prop(Dictionary<string, string> s, string name, bool inheritedToo = true)
        => inheritedToo ? s.GetValueOrDefault(name) : s.GetValueOrDefault(name + ":own");

    private static double Num(XElement e, string name) => Length((string?)e.Attribute(name), 0);

    private static double Length(string? v, double dflt)
    {
        if (string.IsNullOrWhiteSpace(v)) return dflt;
        var m = Regex.Match(v, @"^\s*([-+]?(?:\d*\.\d+|\d+\.?)(?:[eE][-+]?\d+)?)\s*(px|pt|mm|cm|in|)\s*$");
        if (!m.Success) return dflt;
        double n = double.Parse(m.Groups[1].Value, Inv);
        return m.Groups[2].Value switch { "pt" => n * 96 / 72, "mm" => n * 96 / 25.4, "cm" => n * 96 / 2.54, "in" => n * 96, _ => n };
    }

    private static double Double(string? v, double dflt)
        => double.TryParse(v?.Trim(), NumberStyles.Float, Inv, out var d) ? d : dflt;

    private static List<double> Numbers(string? v)
        => v == null ? [] : Regex.Matches(v, @"[-+]?(?:\d*\.\d+|\d+\.?)(?:[eE][-+]?\d+)?").Select(m => double.Parse(m.Value, Inv)).ToList();
}
