using System.Runtime.InteropServices;
using System.Text;

namespace TorbeNor.Services;

/// <summary>A page's objects as PDFium parsed them: kinds, boxes, paths, frames, marks, census.</summary>
internal static partial class PdfiumNative
{
    [DllImport(Lib)] private static extern int FPDFPage_CountObjects(nint page);
    [DllImport(Lib)] private static extern nint FPDFPage_GetObject(nint page, int index);
    [DllImport(Lib)] private static extern int FPDFPage_RemoveObject(nint page, nint obj);
    [DllImport(Lib)] private static extern void FPDFPageObj_Destroy(nint obj);
    [DllImport(Lib)] private static extern int FPDFPageObj_GetType(nint obj);
    [DllImport(Lib)] private static extern int FPDFPageObj_GetBounds(nint obj, out float left, out float bottom, out float right, out float top);
    [DllImport(Lib)] private static extern int FPDFPageObj_GetMatrix(nint obj, out Matrix matrix);
    [DllImport(Lib)] private static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Lib)] private static extern int FPDFPageObj_GetStrokeColor(nint obj, out uint r, out uint g, out uint b, out uint a);
    [DllImport(Lib)] private static extern int FPDFPageObj_GetStrokeWidth(nint obj, out float width);
    [DllImport(Lib)] private static extern int FPDFPageObj_CountMarks(nint obj);
    [DllImport(Lib)] private static extern nint FPDFPageObj_GetMark(nint obj, CULong index);
    [DllImport(Lib)] private static extern int FPDFPageObjMark_GetName(nint mark, byte[]? buffer, CULong length, out CULong written);
    [DllImport(Lib)] private static extern int FPDFPageObjMark_GetParamValueType(nint mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key);
    [DllImport(Lib)] private static extern int FPDFPageObjMark_GetParamBlobValue(nint mark, [MarshalAs(UnmanagedType.LPUTF8Str)] string key, byte[]? buffer, CULong length, out CULong written);
    [DllImport(Lib)] private static extern int FPDFPath_CountSegments(nint path);
    [DllImport(Lib)] private static extern nint FPDFPath_GetPathSegment(nint path, int index);
    [DllImport(Lib)] private static extern int FPDFPath_GetDrawMode(nint path, out int fillMode, out int stroke);
    [DllImport(Lib)] private static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);
    [DllImport(Lib)] private static extern int FPDFPathSegment_GetType(nint segment);
    [DllImport(Lib)] private static extern int FPDFPathSegment_GetClose(nint segment);
    [DllImport(Lib)] private static extern int FPDFFormObj_CountObjects(nint form);
    [DllImport(Lib)] private static extern nint FPDFFormObj_GetObject(nint form, CULong index);
    [DllImport(Lib)] private static extern int FPDFTextObj_GetTextRenderMode(nint text);
    [DllImport(Lib)] private static extern int FPDFTextObj_GetFontSize(nint text, out float size);
    [DllImport(Lib)] private static extern nint FPDFTextObj_GetFont(nint text);
    [DllImport(Lib)] private static extern CULong FPDFFont_GetFontName(nint font, byte[]? buffer, CULong length);
    [DllImport(Lib)] private static extern int FPDFFont_GetIsEmbedded(nint font);
    [DllImport(Lib)] private static extern int FPDFPage_GenerateContent(nint page);
    [DllImport(Lib)] private static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);

    /// <summary>A top-level page object: its index in drawing order, PDFium's handle and type,
    /// and its box in user space.</summary>
    internal readonly record struct PageObj(int Index, nint Handle, int Type, double Left, double Bottom, double Right, double Top);

    /// <summary>What a page holds: characters, images, the share of the page the biggest image
    /// covers (0..1), and form objects.</summary>
    public readonly record struct ObjCensus(int Chars, int Image, double BiggestImage, int Form);

    /// <summary>A rectangle drawn as one path (a frame around text), in user space: its object
    /// index, its place among the page's frames in drawing order, and how it is painted.</summary>
    public readonly record struct FoundFrame(double L, double B, double R, double T, int ObjIndex, int Ordinal, TextFrame Style);

    /// <summary>How a text object is painted: font, size in points, fill and stroke (ARGB), stroke
    /// width and text render mode (0 fill, 1 stroke, 2 both, 3 invisible, …).</summary>
    public sealed record TextObjLook(string FontName, double SizePt, uint FillArgb, uint StrokeArgb, double StrokeWidth, int RenderMode);

    /// <summary>A path's points in user space with a flag each (1: starts a figure), how it is
    /// painted, half its stroke width in user space, and the box of its points as written in the
    /// content stream (before the object's matrix).</summary>
    internal sealed record PathShape(List<(float X, float Y, byte Flag)> Points, bool Filled, bool Stroked, float HalfWidth,
        (float Left, float Bottom, float Right, float Top) RawBox);

    internal static List<PageObj> ObjectsOf(nint page)
    {
        int count = page == 0 ? 0 : FPDFPage_CountObjects(page);
        var objects = new List<PageObj>(Math.Max(0, count));
        for (int i = 0; i < count; i++)
        {
            nint obj = FPDFPage_GetObject(page, i);
            if (obj == 0) continue;
            FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t);
            objects.Add(new PageObj(i, obj, FPDFPageObj_GetType(obj), Math.Min(l, r), Math.Min(b, t), Math.Max(l, r), Math.Max(b, t)));
        }
        return objects;
    }

    /// <summary>The marked-content marks around an object, outermost first.</summary>
    internal static IEnumerable<(string Name, nint Mark)> MarksOf(nint obj)
    {
        int count = FPDFPageObj_CountMarks(obj);
        for (int i = 0; i < count; i++)
        {
            nint mark = FPDFPageObj_GetMark(obj, new CULong((nuint)i));
            if (mark == 0) continue;
            FPDFPageObjMark_GetName(mark, null, new CULong(0), out var length);
            var buffer = new byte[Math.Max(2, (int)length.Value)];
            FPDFPageObjMark_GetName(mark, buffer, new CULong((nuint)buffer.Length), out length);
            yield return (Utf16(buffer, (int)length.Value), mark);
        }
    }

    private static bool HasParam(nint mark, string key) => FPDFPageObjMark_GetParamValueType(mark, key) != 0;

    /// <summary>A string parameter as the PDF text string it is: UTF-16BE after its byte-order mark, else
    /// PDFDocEncoding (read as Latin-1). PDFium's string getter takes the bytes for UTF-8, which garbles
    /// UTF-16BE, so they are read as written.</summary>
    private static string? StringParam(nint mark, string key)
    {
        if (FPDFPageObjMark_GetParamBlobValue(mark, key, null, new CULong(0), out var length) == 0) return null;
        var buffer = new byte[(int)length.Value];
        FPDFPageObjMark_GetParamBlobValue(mark, key, buffer, new CULong((nuint)buffer.Length), out length);
        return buffer is [0xFE, 0xFF, ..] ? Encoding.BigEndianUnicode.GetString(buffer, 2, buffer.Length - 2) : Encoding.Latin1.GetString(buffer);
    }

    /// <summary>The names of the optional-content layers (/OC marks naming an OCG) an object is
    /// drawn in.</summary>
    internal static List<string> LayerNamesOf(nint obj) =>
        MarksOf(obj).Where(m => m.Name == "OC").Select(m => StringParam(m.Mark, "Name")).OfType<string>().ToList();

    /// <summary>A text object's font: its name and whether the file embeds it.</summary>
    private static (string Name, bool Embedded)? FontOf(nint textObject)
    {
        nint font = FPDFTextObj_GetFont(textObject);
        if (font == 0) return null;
        var length = FPDFFont_GetFontName(font, null, new CULong(0));
        var buffer = new byte[Math.Max(1, (int)length.Value)];
        FPDFFont_GetFontName(font, buffer, new CULong((nuint)buffer.Length));
        return (Utf8(buffer, buffer.Length), FPDFFont_GetIsEmbedded(font) == 1);
    }

    private static uint Argb(uint r, uint g, uint b, uint a) => (a & 0xFF) << 24 | (r & 0xFF) << 16 | (g & 0xFF) << 8 | (b & 0xFF);

    /// <summary>The content kind of an object type byte (<see cref="PageObj.Type"/>); null for 0
    /// (no usable box) and unknown types.</summary>
    public static ContentKind? KindOfBox(byte kind) => kind switch
    {
        TextObject => ContentKind.Text,
        PathObject => ContentKind.Path,
        ImageObject => ContentKind.Image,
        ShadingObject => ContentKind.Shading,
        FormObject => ContentKind.Form,
        _ => null,
    };

    /// <summary>The page's crop box in user space and its /Rotate, as PDFium applies them.</summary>
    public static PageSpace? SpaceOf(nint page)
    {
        if (page == 0 || FPDF_GetPageBoundingBox(page, out var box) == 0) return null;
        double left = Math.Min(box.Left, box.Right), bottom = Math.Min(box.Top, box.Bottom);
        return new PageSpace(left, bottom, Math.Abs(box.Right - box.Left), Math.Abs(box.Top - box.Bottom),
            (FPDFPage_GetRotation(page) & 3) * 90);
    }

    /// <summary>Images on the page, those inside form objects included.</summary>
    public static int CountImages(nint page)
    {
        int images = 0;
        Walk(page, (obj, type, _) => { if (type == ImageObject) images++; });
        return images;
    }

    /// <summary>Visits every object of the page, descending into forms, with the matrix that
    /// takes the object's own box (as PDFium gives it inside its form) to the page.</summary>
    private static void Walk(nint page, Action<nint, int, Matrix> visit)
    {
        void Inside(nint form, Matrix toPage, int depth)
        {
            int count = FPDFFormObj_CountObjects(form);
            for (int i = 0; i < count; i++)
            {
                nint obj = FPDFFormObj_GetObject(form, new CULong((nuint)i));
                if (obj == 0) continue;
                int type = FPDFPageObj_GetType(obj);
                visit(obj, type, toPage);
                if (type == FormObject && depth < 16 && FPDFPageObj_GetMatrix(obj, out var m) != 0)
                    Inside(obj, m.Then(toPage), depth + 1);
            }
        }
        foreach (var o in ObjectsOf(page))
        {
            visit(o.Handle, o.Type, Matrix.Identity);
            if (o.Type == FormObject && FPDFPageObj_GetMatrix(o.Handle, out var m) != 0)
                Inside(o.Handle, m, 1);
        }
    }

    /// <summary>
    /// A census of one page of <paramref name="bytes"/>: its real (not made-up, not blank)
    /// characters, its images and form objects at any depth, and the share of the page's box the
    /// biggest image covers. All zero when the page cannot be read.
    /// </summary>
    public static ObjCensus Census(byte[] bytes, int pageIndex)
    {
        using var opened = OpenedPage.Of(bytes, pageIndex);
        if (opened == null) return default;
        nint page = opened.Page;
        int chars = WithText(page, tp => tp == 0 ? 0 : ReadGlyphs(tp).Count(g => !g.Generated && !char.IsWhiteSpace(g.Char)));
        var space = SpaceOf(page);
        double pageArea = space is { } s ? s.W * s.H : 0;
        int images = 0, forms = 0;
        double biggest = 0;
        Walk(page, (obj, type, toPage) =>
        {
            if (type == FormObject) forms++;
            if (type != ImageObject) return;
            images++;
            if (space is not { } sp || pageArea <= 0 || FPDFPageObj_GetBounds(obj, out var l, out var b, out var r, out var t) == 0)
                return;
            // The box's corners taken to the page, then cut to the page's own box.
            var corners = new[] { toPage.Apply(l, b), toPage.Apply(r, b), toPage.Apply(l, t), toPage.Apply(r, t) };
            double x0 = Math.Max(sp.X, corners.Min(c => c.X)), x1 = Math.Min(sp.X + sp.W, corners.Max(c => c.X));
            double y0 = Math.Max(sp.Y, corners.Min(c => c.Y)), y1 = Math.Min(sp.Y + sp.H, corners.Max(c => c.Y));
            if (x1 > x0 && y1 > y0) biggest = Math.Max(biggest, (x1 - x0) * (y1 - y0) / pageArea);
        });
        return new ObjCensus(chars, images, Math.Min(1, biggest), forms);
    }

    /// <summary>Takes the given top-level objects off the loaded page in memory only (the file is
    /// untouched), so the next render leaves them out. False when an index is not on the page.</summary>
    public static bool RemoveObjectsInMemory(nint page, IReadOnlyCollection<int> objects)
    {
        int count = FPDFPage_CountObjects(page);
        if (objects.Any(i => i < 0 || i >= count)) return false;
        var handles = objects.Distinct().Select(i => FPDFPage_GetObject(page, i)).ToList();
        foreach (var obj in handles)
        {
            if (obj == 0 || FPDFPage_RemoveObject(page, obj) == 0) return false;
            FPDFPageObj_Destroy(obj);
        }
        return true;
    }

    /// <summary>
    /// Page <paramref name="pageIndex"/> of <paramref name="bytes"/> with its top-level objects
    /// <paramref name="objects"/> carried through <paramref name="change"/> (user space), or taken
    /// off when it is null, and the page written anew by PDFium. Null when an index is not on the
    /// page or the page cannot be written.
    /// </summary>
    public static byte[]? ChangeObjects(byte[] bytes, int pageIndex, IReadOnlyCollection<int> objects, Matrix? change)
    {
        using var opened = OpenedPage.Of(bytes, pageIndex);
        if (opened == null || objects.Count == 0) return null;
        if (change is { } m)
        {
            int count = FPDFPage_CountObjects(opened.Page);
            if (objects.Any(i => i < 0 || i >= count)) return null;
            foreach (int i in objects.Distinct()) FPDFPageObj_Transform(FPDFPage_GetObject(opened.Page, i), m.A, m.B, m.C, m.D, m.E, m.F);
        }
        else if (!RemoveObjectsInMemory(opened.Page, objects)) return null;
        return FPDFPage_GenerateContent(opened.Page) != 0 ? SaveCopy(opened.Doc) : null;
    }

    /// <summary>Boxes (left, low y, right, high y) in user space of the top-level objects that
    /// <paramref name="take"/> accepts.</summary>
    public static IEnumerable<(double Left, double Top, double Right, double Bottom)> BoxesWhere(nint page, Func<nint, bool> take) =>
        ObjectsOf(page).Where(o => take(o.Handle)).Select(o => (o.Left, o.Bottom, o.Right, o.Top)).ToList();

    /// <summary>
    /// Everything the page draws that <paramref name="take"/> accepts, in user space: filled
    /// regions and other objects as boxes, stroked paths as one polyline (coordinates in pairs, a
    /// flag per point, 1 starting a figure) of at most <paramref name="maxPoints"/> points, and
    /// marks smaller than 1.5 points as point boxes.
    /// </summary>
    public static (List<(float Left, float Top, float Right, float Bottom)> Regions, List<float> Coords, List<byte> Flags,
        List<(float Left, float Top, float Right, float Bottom)> Points) ShapesWhere(nint page, Func<nint, bool> take, int maxPoints)
    {
        var regions = new List<(float, float, float, float)>();
        var coords = new List<float>();
        var flags = new List<byte>();
        var points = new List<(float, float, float, float)>();
        foreach (var o in ObjectsOf(page))
        {
            if (!take(o.Handle)) continue;
            var box = ((float)o.Left, (float)o.Bottom, (float)o.Right, (float)o.Top);
            if (o.Right - o.Left < 1.5 && o.Top - o.Bottom < 1.5)
            {
                points.Add(box);
                continue;
            }
            var path = o.Type == PathObject ? PathOf(o.Handle) : null;
            if (path is not { Stroked: true })
            {
                regions.Add(box);
                continue;
            }
            if (path.Filled) regions.Add(box);
            foreach (var (x, y, flag) in path.Points)
            {
                if (flags.Count >= maxPoints) break;
                coords.Add(x);
                coords.Add(y);
                flags.Add(flag);
            }
        }
        return (regions, coords, flags, points);
    }

    /// <summary>A path object's shape (see <see cref="PathShape"/>); curves are flattened into
    /// eight steps each.</summary>
    internal static PathShape? PathOf(nint path)
    {
        if (FPDFPageObj_GetType(path) != PathObject) return null;
        if (FPDFPageObj_GetMatrix(path, out var m) == 0) m = Matrix.Identity;
        FPDFPath_GetDrawMode(path, out int fillMode, out int stroke);
        float width = FPDFPageObj_GetStrokeWidth(path, out var w) != 0 ? w : 1;
        // The stroke width scales with the matrix, as the average of its two axes.
        float half = (float)(width * (Math.Sqrt(m.A * m.A + m.B * m.B) + Math.Sqrt(m.C * m.C + m.D * m.D)) / 4);
        var raw = Segments(path);
        var points = new List<(float, float, byte)>();
        (double X, double Y) start = default, last = default;
        for (int i = 0; i < raw.Count; i++)
        {
            var (x, y, type, close) = raw[i];
            if (type == SegmentBezier && i + 2 < raw.Count)
            {
                var (c2, end) = (raw[i + 1], raw[i + 2]);
                for (int step = 1; step <= 8; step++)
                {
                    double t = step / 8.0, u = 1 - t;
                    double bx = u * u * u * last.X + 3 * u * u * t * x + 3 * u * t * t * c2.X + t * t * t * end.X;
                    double by = u * u * u * last.Y + 3 * u * u * t * y + 3 * u * t * t * c2.Y + t * t * t * end.Y;
                    var p = m.Apply(bx, by);
                    points.Add(((float)p.X, (float)p.Y, 0));
                }
                last = (end.X, end.Y);
                close = end.Close;
                i += 2;
            }
            else
            {
                var p = m.Apply(x, y);
                points.Add(((float)p.X, (float)p.Y, type == SegmentMove || points.Count == 0 ? (byte)1 : (byte)0));
                last = (x, y);
                if (type == SegmentMove || points.Count == 1) start = (x, y);
            }
            if (close)
            {
                var p = m.Apply(start.X, start.Y);
                points.Add(((float)p.X, (float)p.Y, 0));
                last = start;
            }
        }
        var rawBox = raw.Count == 0 ? (float.NaN, float.NaN, float.NaN, float.NaN)
            : ((float)raw.Min(s => s.X), (float)raw.Min(s => s.Y), (float)raw.Max(s => s.X), (float)raw.Max(s => s.Y));
        return new PathShape(points, fillMode != 0, stroke != 0, stroke != 0 ? half : 0, rawBox);
    }

    /// <summary>The path's segments as written: point, type and whether it closes the figure.</summary>
    private static List<(double X, double Y, int Type, bool Close)> Segments(nint path)
    {
        int count = FPDFPath_CountSegments(path);
        var segments = new List<(double, double, int, bool)>(Math.Max(0, count));
        for (int i = 0; i < count; i++)
        {
            nint segment = FPDFPath_GetPathSegment(path, i);
            if (segment == 0 || FPDFPathSegment_GetPoint(segment, out var x, out var y) == 0) continue;
            segments.Add((x, y, FPDFPathSegment_GetType(segment), FPDFPathSegment_GetClose(segment) != 0));
        }
        return segments;
    }

    /// <summary>
    /// True for the points of one closed, axis-aligned rectangle: a move and four lines back to
    /// the start, as both "x y w h re" and "m l l l h" come out of PDFium (and as
    /// ContentTextRemover reads them from the stream).
    /// </summary>
    internal static bool IsRectangle(IReadOnlyList<(double X, double Y, int Type)> points)
    {
        if (points.Count != 5 || points[0].Type != SegmentMove || points.Skip(1).Any(p => p.Type != SegmentLine))
            return false;
        const double Slack = 0.01;
        if (Math.Abs(points[4].X - points[0].X) > Slack || Math.Abs(points[4].Y - points[0].Y) > Slack) return false;
        for (int i = 0; i < 4; i++)
        {
            var (a, b) = (points[i], points[i + 1]);
            bool horizontal = Math.Abs(a.Y - b.Y) <= Slack, vertical = Math.Abs(a.X - b.X) <= Slack;
            if (horizontal == vertical) return false;
        }
        double w = points.Max(p => p.X) - points.Min(p => p.X), h = points.Max(p => p.Y) - points.Min(p => p.Y);
        return w > Slack && h > Slack;
    }

    /// <summary>The top-level rectangles the page paints (see <see cref="IsRectangle"/>), in
    /// drawing order, with their fill and stroke.</summary>
    public static List<FoundFrame> FramesOn(nint page)
    {
        var frames = new List<FoundFrame>();
        foreach (var o in ObjectsOf(page))
        {
            if (o.Type != PathObject) continue;
            FPDFPath_GetDrawMode(o.Handle, out int fillMode, out int stroke);
            if (fillMode == 0 && stroke == 0) continue;
            var raw = Segments(o.Handle);
            if (!IsRectangle(raw.Select(s => (s.X, s.Y, s.Type)).ToList())) continue;
            if (FPDFPageObj_GetMatrix(o.Handle, out var m) == 0 || Math.Abs(m.B) > 1e-4 || Math.Abs(m.C) > 1e-4) continue;
            (byte, byte, byte)? fill = null, line = null;
            if (fillMode != 0 && FPDFPageObj_GetFillColor(o.Handle, out var r, out var g, out var b, out _) != 0)
                fill = ((byte)r, (byte)g, (byte)b);
            double width = 0;
            if (stroke != 0 && FPDFPageObj_GetStrokeColor(o.Handle, out var sr, out var sg, out var sb, out _) != 0)
            {
                line = ((byte)sr, (byte)sg, (byte)sb);
                width = FPDFPageObj_GetStrokeWidth(o.Handle, out var w) != 0 ? w * Math.Abs(m.A) : 1;
            }
            frames.Add(new FoundFrame(o.Left, o.Bottom, o.Right, o.Top, o.Index, frames.Count, new TextFrame(fill, line, width)));
        }
        return frames;
    }

    /// <summary>A top-level text object: its index, its first origin in user space, the 2x2 part
    /// of its text matrix (text space to user space, without the font size) and its Tf size.</summary>
    public readonly record struct TextOrigin(int Index, double X, double Y, double A, double B, double C, double D, double FontSize);

    /// <summary>Every top-level text object of one page of <paramref name="bytes"/>, in drawing
    /// order. Null when the page cannot be read.</summary>
    public static List<TextOrigin>? TextObjectOrigins(byte[] bytes, int pageIndex)
    {
        using var opened = OpenedPage.Of(bytes, pageIndex);
        if (opened == null) return null;
        var origins = new List<TextOrigin>();
        foreach (var o in ObjectsOf(opened.Page))
        {
            if (o.Type != TextObject || FPDFPageObj_GetMatrix(o.Handle, out var m) == 0) continue;
            double size = FPDFTextObj_GetFontSize(o.Handle, out var s) != 0 ? s : 0;
            origins.Add(new TextOrigin(o.Index, m.E, m.F, m.A, m.B, m.C, m.D, size));
        }
        return origins;
    }

    /// <summary>An object's angle in degrees (0..360), from its matrix: clockwise as the page shows
    /// it, as PDFium gives a character's.</summary>
    internal static double AngleOf(nint obj) =>
        FPDFPageObj_GetMatrix(obj, out var m) == 0 ? 0 : (Math.Atan2(-m.B, m.A) * 180 / Math.PI % 360 + 360) % 360;

    /// <summary>How the top-level text object <paramref name="objIndex"/> of a page is painted;
    /// null when it is not a text object.</summary>
    public static TextObjLook? TextLookOf(nint doc, int pageIndex, int objIndex)
    {
        nint page = LoadPage(doc, pageIndex);
        if (page == 0) return null;
        try
        {
            if (objIndex < 0 || objIndex >= FPDFPage_CountObjects(page)) return null;
            nint obj = FPDFPage_GetObject(page, objIndex);
            if (obj == 0 || FPDFPageObj_GetType(obj) != TextObject) return null;
            FPDFPageObj_GetFillColor(obj, out var r, out var g, out var b, out var a);
            FPDFPageObj_GetStrokeColor(obj, out var sr, out var sg, out var sb, out var sa);
            FPDFPageObj_GetStrokeWidth(obj, out var width);
            double size = FPDFTextObj_GetFontSize(obj, out var s) != 0 ? s : 0;
            // The Tf size scaled by the text matrix, as the page shows it.
            if (FPDFPageObj_GetMatrix(obj, out var m) != 0) size *= Math.Sqrt(Math.Abs(m.A * m.D - m.B * m.C));
            return new TextObjLook(FontOf(obj)?.Name ?? "", Math.Round(size, 2), Argb(r, g, b, a), Argb(sr, sg, sb, sa),
                width, FPDFTextObj_GetTextRenderMode(obj));
        }
        finally
        {
            ClosePage(page);
        }
    }
    /// <summary>A box in base-space DIP (top-left origin).</summary>
    public readonly record struct RectDip(double X, double Y, double W, double H);

    /// <summary>A DIP box in the page's user space as (left, right, top, bottom).</summary>
    public static (double L, double R, double T, double B) UserBox(PageSpace space, RectDip box)
    {
        var (x0, y0) = space.ToUser(box.X * 0.75, space.DisplayH - box.Y * 0.75);
        var (x1, y1) = space.ToUser((box.X + box.W) * 0.75, space.DisplayH - (box.Y + box.H) * 0.75);
        return (Math.Min(x0, x1), Math.Max(x0, x1), Math.Max(y0, y1), Math.Min(y0, y1));
    }

    /// <summary>A painted path a box meets: its place among the page's painted paths, its segments as
    /// the content stream writes them (point, type, whether it closes its figure), the box of those
    /// points, its matrix to user space, and how it is painted (fill mode: 0 none, 1 even-odd, 2 nonzero).</summary>
    public sealed record BoxedPath(int Order, List<(double X, double Y, int Type, bool Close)> Segments,
        (float Left, float Bottom, float Right, float Top) RawBox, Matrix ToUser, int FillMode, bool Stroked);

    /// <summary>
    /// The top-level painted paths of page <paramref name="pageIndex"/> whose box meets one of
    /// <paramref name="boxes"/> (DIP), how many painted paths the page has, and the boxes in user
    /// space as (left, right, top, bottom); null when the page cannot be read.
    /// </summary>
    public static (List<BoxedPath> Paths, int Count, List<(double L, double R, double T, double B)> Boxes)? PathsInBoxes(
        byte[] bytes, int pageIndex, IReadOnlyList<RectDip> boxes)
    {
        using var opened = OpenedPage.Of(bytes, pageIndex);
        if (opened == null || SpaceOf(opened.Page) is not { } space) return null;
        var user = boxes.Select(b => UserBox(space, b)).ToList();
        var found = new List<BoxedPath>();
        int order = 0;
        foreach (var o in ObjectsOf(opened.Page).Where(o => o.Type == PathObject))
        {
            if (user.Any(b => o.Left < b.R && o.Right > b.L && o.Bottom < b.T && o.Top > b.B) && PathOf(o.Handle) is { } shape)
            {
                if (FPDFPageObj_GetMatrix(o.Handle, out var m) == 0) m = Matrix.Identity;
                FPDFPath_GetDrawMode(o.Handle, out int fillMode, out _);
                found.Add(new BoxedPath(order, Segments(o.Handle), shape.RawBox, m, fillMode, shape.Stroked));
            }
            order++;
        }
        return (found, order, user);
    }

    /// <summary>
    /// Removes, page by page, every top-level object whose box meets one of the page's
    /// <paramref name="boxes"/> (DIP), and has PDFium write the pages anew; on the pages of
    /// <paramref name="pathsCut"/>, whose paths were cut around the boxes already, paths stay.
    /// <paramref name="patches"/>: per page, the DIP box around what was removed, for the caller to
    /// paint back from the original outside the boxes. Throws when the document cannot be read or
    /// written, so a redaction never passes silently.
    /// </summary>
    public static byte[] RemoveObjectsInBoxes(byte[] bytes, IReadOnlyDictionary<int, List<RectDip>> boxes,
        out Dictionary<int, RectDip> patches, IReadOnlySet<int>? pathsCut = null)
    {
        patches = [];
        if (!TryOpenDocument(bytes, out var doc, out var pin))
            throw new InvalidOperationException("PDFium cannot read the document.");
        try
        {
            foreach (var (index, list) in boxes)
            {
                nint page = LoadPage(doc, index);
                if (page == 0) continue;
                try
                {
                    if (SpaceOf(page) is not { } space) continue;
                    var user = list.Select(b => UserBox(space, b)).ToList();
                    bool keepPaths = pathsCut?.Contains(index) == true;
                    var hit = ObjectsOf(page)
                        .Where(o => !(keepPaths && o.Type == PathObject))
                        .Where(o => user.Any(b => o.Left < b.R && o.Right > b.L && o.Bottom < b.T && o.Top > b.B)).ToList();
                    if (hit.Count == 0) continue;
                    // The removed objects' corners in DIP, through the page's rotation.
                    var corners = hit.SelectMany(o => new[] { (o.Left, o.Bottom), (o.Right, o.Top), (o.Left, o.Top), (o.Right, o.Bottom) })
                        .Select(c => space.ToDisplay(c.Item1, c.Item2))
                        .Select(d => (X: d.X / 0.75, Y: (space.DisplayH - d.Y) / 0.75)).ToList();
                    double x = corners.Min(c => c.X), y = corners.Min(c => c.Y);
                    patches[index] = new RectDip(x, y, corners.Max(c => c.X) - x, corners.Max(c => c.Y) - y);
                    foreach (var o in hit)
                        if (FPDFPage_RemoveObject(page, o.Handle) != 0) FPDFPageObj_Destroy(o.Handle);
                    if (FPDFPage_GenerateContent(page) == 0)
                        throw new InvalidOperationException($"PDFium cannot write page {index + 1} anew.");
                }
                finally
                {
                    ClosePage(page);
                }
            }
            return patches.Count == 0 ? bytes
                : SaveCopy(doc) ?? throw new InvalidOperationException("PDFium cannot save the redacted document.");
        }
        finally
        {
            CloseDocument(doc, pin);
        }
    }
}
