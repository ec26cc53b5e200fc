using System.Windows;
using System.Windows.Media;

namespace TorbeNor.Services;

/// <summary>
/// The PDFium readings the editor takes in its own WPF-typed content model: text styles, runs
/// and picks in base-space DIP, and a page's object boxes. They are PdfiumNative members for
/// the editor's code (<c>PdfiumNative.TextRunAt(…)</c>), built on the WPF-free readings in Core.
/// </summary>
internal static class PdfiumEditing
{
    private const double PointToDip = 4.0 / 3.0;

    /// <summary>Pad in points around an object's box when picking it; paths get a little more so a
    /// hairline can be hit.</summary>
    private const double PickPad = 1, PathReach = 3;

    extension(PdfiumNative)
    {
        /// <summary>The style of the character at (x, y) in user space on page
        /// <paramref name="index"/>; null when no character is there.</summary>
        public static PdfTextStyle? TextStyleAt(nint doc, int index, double x, double y) =>
            PdfiumNative.StyleAt(doc, index, x, y) is { } style ? StyleOf(style) : null;

        /// <summary>
        /// The run of text on the line through (x, y) in user space, its box and baseline in
        /// base-space DIP (through the page's rotation and crop; <paramref name="pagePt"/> is the
        /// page height for an upright page). Objects <paramref name="hides"/> accepts are not hit.
        /// </summary>
        public static PdfTextRun? TextRunAt(nint doc, int index, double x, double y, double pagePt, Func<nint, bool>? hides)
        {
            nint page = PdfiumNative.LoadPage(doc, index);
            if (page == 0) return null;
            try
            {
                if (PdfiumNative.RunAt(page, x, y, hides) is not { } run) return null;
                var space = PdfiumNative.SpaceOf(page);
                Rect box;
                double baseline;
                if (space is { IsIdentity: false } s)
                {
                    box = new Rect(PdfRenderService.UserToDip(s, run.Left, run.Bottom), PdfRenderService.UserToDip(s, run.Right, run.Top));
                    var origin = PdfRenderService.UserToDip(s, run.OriginX, run.OriginY);
                    baseline = s.Rot is 90 or 270 ? origin.X : origin.Y;
                }
                else
                {
                    box = Flip(run.Left, run.Bottom, run.Right, run.Top, pagePt);
                    baseline = (pagePt - run.OriginY) * PointToDip;
                }
                return new PdfTextRun(index, run.Text, box, baseline, StyleOf(run.Style), run.Objects) { Parts = PartsOf(run) };
            }
            finally
            {
                PdfiumNative.ClosePage(page);
            }
        }

        /// <summary>
        /// What is drawn at (x, y) in user space: the text run there, or (with
        /// <paramref name="textExcluded"/>, or when no text is hit) the topmost other object
        /// whose kind <paramref name="allow"/> accepts, among objects drawn before
        /// <paramref name="below"/>. Boxes come in base-space DIP flipped against
        /// <paramref name="pagePt"/> (0 gives user points with y negated, for the caller to map
        /// through a rotated page). <paramref name="keptPage"/> is used when loaded, else the page
        /// is loaded for this call.
        /// </summary>
        public static ContentPick? RunObjectsAt(nint doc, int index, double x, double y, double pagePt, nint keptPage,
            bool textExcluded, Func<nint, bool>? hides, Func<ContentKind, bool>? allow, int below)
        {
            bool own = keptPage == 0;
            nint page = own ? PdfiumNative.LoadPage(doc, index) : keptPage;
            if (page == 0) return null;
            try
            {
                if (!textExcluded && (allow == null || allow(ContentKind.Text))
                    && PdfiumNative.RunAt(page, x, y, hides) is { } run && run.Objects.Any(o => o < below))
                {
                    return new ContentPick(index, run.Objects, run.Text, Flip(run.Left, run.Bottom, run.Right, run.Top, pagePt),
                        (pagePt - run.OriginY) * PointToDip, StyleOf(run.Style), run.AngleDeg, ContentKind.Text,
                        run.OriginX * PointToDip, PartsOf(run), run.Layers);
                }
                var objects = PdfiumNative.ObjectsOf(page);
                for (int k = objects.Count - 1; k >= 0; k--)
                {
                    var o = objects[k];
                    if (o.Index >= below || PdfiumNative.KindOfBox((byte)o.Type) is not { } kind) continue;
                    if ((textExcluded && kind == ContentKind.Text) || (allow != null && !allow(kind))) continue;
                    double pad = kind == ContentKind.Path ? PathReach : PickPad;
                    if (x < o.Left - pad || x > o.Right + pad || y < o.Bottom - pad || y > o.Top + pad) continue;
                    if (hides?.Invoke(o.Handle) == true) continue;
                    if (kind == ContentKind.Path && PdfiumNative.PathOf(o.Handle) is { } path && !Touches(path, x, y, PathReach))
                        continue;
                    return new ContentPick(index, [o.Index], "", Flip(o.Left, o.Bottom, o.Right, o.Top, pagePt),
                        (pagePt - o.Bottom) * PointToDip, NoStyle, PdfiumNative.AngleOf(o.Handle), kind, double.NaN, null,
                        PdfiumNative.LayerNamesOf(o.Handle));
                }
                return null;
            }
            finally
            {
                if (own) PdfiumNative.ClosePage(page);
            }
        }

        /// <summary>
        /// The boxes and shapes of every top-level object of a loaded page, in user space, for
        /// picking without further PDFium calls. Objects <paramref name="hides"/> accepts get
        /// kind 0 (no usable box).
        /// </summary>
        public static PageObjects ObjectBoxes(nint page, Func<nint, bool>? hides)
        {
            var objects = PdfiumNative.ObjectsOf(page);
            int n = objects.Count == 0 ? 0 : objects[^1].Index + 1;
            var o = new PageObjects
            {
                Kinds = new byte[n], Boxes = new float[n * 4], Angles = new float[n], PathStart = new int[n + 1],
                Filled = new bool[n], HalfWidth = new float[n], IsPath = new bool[n], PointBoxes = new float[n * 4],
            };
            Array.Fill(o.PointBoxes, float.NaN);
            var pts = new List<float>();
            var flags = new List<byte>();
            int at = 0;
            foreach (var obj in objects)
            {
                int i = obj.Index, b = i * 4;
                for (int skipped = at; skipped <= i; skipped++) o.PathStart[skipped] = flags.Count;
                at = i + 1;
                o.Kinds[i] = hides?.Invoke(obj.Handle) == true ? (byte)0 : (byte)obj.Type;
                (o.Boxes[b], o.Boxes[b + 1], o.Boxes[b + 2], o.Boxes[b + 3]) = ((float)obj.Left, (float)obj.Bottom, (float)obj.Right, (float)obj.Top);
                o.Angles[i] = (float)PdfiumNative.AngleOf(obj.Handle);
                if (obj.Type != PdfiumNative.PathObject || PdfiumNative.PathOf(obj.Handle) is not { } path) continue;
                o.IsPath[i] = true;
                o.Filled[i] = path.Filled;
                o.HalfWidth[i] = path.HalfWidth;
                (o.PointBoxes[b], o.PointBoxes[b + 1], o.PointBoxes[b + 2], o.PointBoxes[b + 3]) = path.RawBox;
                foreach (var (px, py, flag) in path.Points)
                {
                    pts.Add(px);
                    pts.Add(py);
                    flags.Add(flag);
                }
            }
            for (int rest = at; rest <= n; rest++) o.PathStart[rest] = flags.Count;
            o.Pts = [.. pts];
            o.PtFlags = [.. flags];
            return o;
        }

        /// <summary>
        /// Takes the text objects of <paramref name="run"/> out of its page in
        /// <paramref name="bytes"/> (content stream edited in place) and reports where the run sat,
        /// for the text written in its stead with <paramref name="shapeRaw"/>, the face it will be
        /// set in. Null when the face is empty or the run cannot be found or taken out.
        /// </summary>
        public static PdfiumNative.RunPlacement? RemoveRunAndMeasure(byte[] bytes, PdfTextRun run, byte[] shapeRaw)
        {
            if (shapeRaw.Length == 0 || PdfiumNative.MeasureRun(bytes, run.PageIndex, run.ObjIndices) is not { } placement)
                return null;
            if (PdfiumNative.TextObjectOrigins(bytes, run.PageIndex) is not { } origins) return null;
            var job = new ContentTextRemover.PageJob(run.PageIndex, [.. run.ObjIndices.Where(i => origins.Any(o => o.Index == i))], origins);
            if (job.Indices.Count == 0 || ContentTextRemover.RemoveText(bytes, job, out var layers) is not { } removed)
                return null;
            return placement with { Bytes = removed, Layers = layers };
        }
    }

    private static readonly PdfTextStyle NoStyle = new("", 0, Colors.Black, false, false, null, false, false, 0, 0);

    private static PdfTextStyle StyleOf(PdfiumNative.GlyphStyle s) => new(s.FontName, s.SizePt,
        Color.FromArgb((byte)(s.Argb >> 24), (byte)(s.Argb >> 16), (byte)(s.Argb >> 8), (byte)s.Argb),
        s.Bold, s.Italic, s.EmbeddedFont, false, false, 0, 0);

    private static List<PdfTextRunPart> PartsOf(PdfiumNative.FoundRun run) =>
        run.Parts.Select(p => new PdfTextRunPart(p.Start, p.Length, StyleOf(p.Style))).ToList();

    /// <summary>A user-space box in DIP, y flipped against the page height in points.</summary>
    private static Rect Flip(double left, double bottom, double right, double top, double pagePt) =>
        new(left * PointToDip, (pagePt - top) * PointToDip, Math.Max(0, right - left) * PointToDip, Math.Max(0, top - bottom) * PointToDip);

    /// <summary>True when (x, y) lies in the filled path or within reach of its stroke.</summary>
    private static bool Touches(PdfiumNative.PathShape path, double x, double y, double reach)
    {
        var p = path.Points;
        bool inside = false;
        double near = reach + path.HalfWidth;
        for (int k = 0; k < p.Count; k++)
        {
            // Each figure counts as closed for the fill test (even-odd).
            int end = k + 1;
            while (end < p.Count && (p[end].Flag & 1) == 0) end++;
            for (int i = k; i < end; i++)
            {
                var a = p[i];
                var b = i + 1 < end ? p[i + 1] : p[k];
                if ((a.Y > y) != (b.Y > y) && x < (b.X - a.X) * (y - a.Y) / (b.Y - a.Y) + a.X) inside = !inside;
                if (path.Stroked && i + 1 < end && Distance(x, y, a.X, a.Y, b.X, b.Y) <= near) return true;
            }
            if (path.Stroked && end == k + 1 && Distance(x, y, p[k].X, p[k].Y, p[k].X, p[k].Y) <= near) return true;
            k = end - 1;
        }
        return path.Filled && inside;
    }

    /// <summary>Distance from (x, y) to the segment from (ax, ay) to (bx, by).</summary>
    internal static double Distance(double x, double y, double ax, double ay, double bx, double by)
    {
        double dx = bx - ax, dy = by - ay, len = dx * dx + dy * dy;
        double t = len <= 0 ? 0 : Math.Clamp(((x - ax) * dx + (y - ay) * dy) / len, 0, 1);
        double ex = ax + t * dx - x, ey = ay + t * dy - y;
        return Math.Sqrt(ex * ex + ey * ey);
    }
}
