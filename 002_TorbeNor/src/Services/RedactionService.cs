using System.IO;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TorbeNor.Services;

// Permanent PDF redaction. The boxed objects are removed natively. Annotations under the boxes
// are scrubbed of their text. Each affected region then gets an opaque patch image with the boxes
// burned in (solid / blur / mosaic). The patch is rendered from the source bytes through PDFium.

public static class RedactionService
{
    private const double PointToDip = 1.0 / 0.75; // a PDF point is 1/72", a WPF/Docnet DIP 1/96" → 1.3333…
    private const double Quality = 2.0; // pixels per page unit in the redaction bitmaps

    public enum RedactMode { Solid, Blur, Mosaic }
    // One redaction rectangle in page coordinates (top-left origin) with its own mode.
    public sealed record Box(double X, double Y, double Width, double Height,
                             byte R = 0, byte G = 0, byte B = 0,
                             RedactMode Mode = RedactMode.Solid, double Amount = 0);

    // ── PNG encode/decode + re-rasterization ──

    private static byte[] EncodeOpaquePng(byte[] bgra, int w, int h)
    {
        // Encoded as Bgr24 with no alpha channel, so the PNG drawn into the PDF is opaque.
        var onWhite = PdfRenderService.OnWhite(bgra, w, h);
        var src = BitmapSource.Create(w, h, 96, 96, PixelFormats.Bgr24, null, onWhite, w * 3);
        var enc = new PngBitmapEncoder();
        enc.Frames.Add(BitmapFrame.Create(src));
        using var ms = new MemoryStream();
        enc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// Each pixel is blended onto white with c·a/255 + (255 − a). For a = 128 and c = 0, this gives
    /// 127. Fully opaque pixels are skipped.
    /// </summary>
    private static void CompositeOverWhite(byte[] raw)
    {
        for (int i = 0; i < raw.Length; i += 4)
        {
            byte a = raw[i + 3];
            if (a == 255) continue;
            raw[i]     = (byte)((raw[i]     * a) / 255 + (255 - a));
            raw[i + 1] = (byte)((raw[i + 1] * a) / 255 + (255 - a));
            raw[i + 2] = (byte)((raw[i + 2] * a) / 255 + (255 - a));
            raw[i + 3] = 255;
        }
    }

    // Rasterize a page and composite it over white, so transparent regions don't turn black.
    public static bool RenderPageComposited(byte[] bytes, int pageIndex, double pxPerDip,
                                            out byte[] px, out int w, out int h)
    {
        // The outputs are reset first, so a failed render leaves an empty buffer and zero size.
        px = []; w = h = 0;
        IDocReader? reader = null;
        try
        {
            lock (PdfRenderService.PdfiumLock)
            {
                // The scale is relative to PDF points, so pxPerDip is multiplied by PointToDip.
                reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(pxPerDip * PointToDip));
                using var page = reader.GetPageReader(pageIndex);
                w = page.GetPageWidth();
                h = page.GetPageHeight();
                px = page.GetImage();
                CompositeOverWhite(px);
                return true;
            }
        }
        catch { return false; }
        finally { PdfRenderService.Retire(reader); }
    }

    private static void PaintBoxes(byte[] raw, int w, int h, List<Box> boxes)
    {
        CompositeOverWhite(raw);
        foreach (var b in boxes)
        {
            int x0 = Clamp((int)(b.X * Quality), 0, w), y0 = Clamp((int)(b.Y * Quality), 0, h);
            int x1 = Clamp((int)((b.X + b.Width) * Quality), 0, w), y1 = Clamp((int)((b.Y + b.Height) * Quality), 0, h);
            // Boxes that fall entirely off the bitmap or have no area after clamping are skipped.
            if (x1 <= x0 || y1 <= y0) continue;
            switch (b.Mode)
            {
                case RedactMode.Blur:   BlurRegion(raw, w, x0, y0, x1, y1, RadiusFor(x1 - x0, y1 - y0, b.Amount)); break;
                case RedactMode.Mosaic: Pixelate(raw, w, x0, y0, x1, y1, CellFor(x1 - x0, y1 - y0, b.Amount)); break;
                default:                FillSolid(raw, w, x0, y0, x1, y1, b.R, b.G, b.B); break;
            }
        }
    }

    // ── Content-aware redaction ──
    //
    // The boxed objects are removed natively in one pass. The result is opened with PDFsharp,
    // and annotations under the boxes are scrubbed. A patch image rendered from the source bytes,
    // with the boxes burned in, is drawn over the union of each page's redacted regions.

    public static byte[] RedactContentAware(byte[] bytes, IReadOnlyDictionary<int, List<Box>> perPage)
    {
        // An empty map returns the very same input array, not a copy.
        if (perPage.Count == 0) return bytes;
        PdfFontSetup.Ensure();
        var rendered = perPage.ToDictionary(kv => kv.Key,
            kv => kv.Value.Select(b => new PdfiumNative.RectDip(b.X, b.Y, b.Width, b.Height)).ToList());
        byte[] removed;
        Dictionary<int, PdfiumNative.RectDip> patches;
        // The paths the boxes meet are cut around them where their page allows it, and stay for
        // the native pass, which takes out the other objects.
        var (cut, pathsCut) = CutPaths(bytes, rendered);
        // Native PDFium calls are serialized through the shared render lock.
        lock (PdfRenderService.PdfiumLock)
            removed = PdfiumNative.RemoveObjectsInBoxes(cut, rendered, out patches, pathsCut);
        // PDFsharp edits the object-removed bytes, but the patches below are rendered from the
        // original bytes. The boxes burned into each patch cover what was removed.
        using var doc = PdfSharp.Pdf.IO.PdfReader.Open(new MemoryStream(removed, false),
            PdfDocumentOpenMode.Modify, (PdfReaderOptions?)null);
        foreach (var (i, _) in perPage)
        {
            // redacted region = the native patch rect united with the page's boxes
            RectD? region = null;
            if (patches.TryGetValue(i, out var pr)) region = new RectD(pr.X, pr.Y, pr.W, pr.H);
            foreach (var b in perPage[i])
            {
                var red = new RectD(b.X, b.Y, b.Width, b.Height);
                region = region is { } u ? Union(u, red) : red;
            }
            // A page with neither a native patch rect nor any box gets nothing.
            if (region is not { } red0) continue;
            var page = doc.Pages[i];
            ScrubAnnotationsUnderBoxes(page, perPage[i]);
            var png = RenderPatchPng(bytes, i, red0, perPage[i]);
            // If the crop comes out empty, the page keeps its removals and scrubbed annotations
            // but gets no patch.
            if (png is null) continue;
            // This must run before DrawPatch. The patch stream is appended after the closing Q, so
            // it starts from the initial graphics state.
            BalanceExistingContent(page);
            DrawPatch(page, png, red0);
        }
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    // ── Paths cut around the boxes ──

    // Each page's painted paths that its boxes meet, cut in place in the content stream, in the
    // graphics state they were painted in: a fill split into the strips around each box
    // (RedactCut.CutFill), a stroke cut segment by segment (RedactCut.CutPolyline). A page whose
    // stream does not read as PDFium reads it, or that has a path drawn turned, is left whole for
    // the native pass.
    private static (byte[] Bytes, HashSet<int> Pages) CutPaths(byte[] bytes, IReadOnlyDictionary<int, List<PdfiumNative.RectDip>> perPage)
    {
        var pages = new HashSet<int>();
        foreach (var (index, boxes) in perPage)
        {
            (List<PdfiumNative.BoxedPath> Paths, int Count, List<(double L, double R, double T, double B)> Boxes)? found;
            lock (PdfRenderService.PdfiumLock)
                found = PdfiumNative.PathsInBoxes(bytes, index, boxes);
            if (found is not { Paths.Count: > 0 } f) continue;
            var jobs = f.Paths.Select(p => (Target: new ContentTextRemover.PathTarget(p.Order, p.RawBox.Left, p.RawBox.Bottom,
                p.RawBox.Right, p.RawBox.Top), With: CutPath(p, f.Boxes))).ToList();
            if (jobs.Any(j => j.With is null)) continue;
            if (ContentTextRemover.ReplacePaths(bytes, index, jobs.Select(j => (j.Target, j.With!)).ToList(), f.Count) is not { } edited) continue;
            bytes = edited;
            pages.Add(index);
        }
        return (bytes, pages);
    }

    // What stays of one path outside the boxes (user space as left, right, top, bottom), as content
    // operators in the path's own space; null for a path drawn turned or slanted. The cutting is
    // done in user space, where RedactCut's tolerances are points.
    private static string? CutPath(PdfiumNative.BoxedPath path, List<(double L, double R, double T, double B)> boxes)
    {
        var m = path.ToUser;
        if (Math.Abs(m.B) > 1e-6 || Math.Abs(m.C) > 1e-6 || Math.Abs(m.A) < 1e-9 || Math.Abs(m.D) < 1e-9) return null;
        var rects = boxes.Select(b => new System.Windows.Rect(new System.Windows.Point(b.L, b.B), new System.Windows.Point(b.R, b.T))).ToList();
        System.Windows.Point User(double x, double y) => new(x * m.A + m.E, y * m.D + m.F);
        // The figures as points, curves flattened into chords and closed figures ending where they began.
        var figures = new List<List<System.Windows.Point>>();
        var closed = new List<bool>();
        var segments = path.Segments;
        for (int i = 0; i < segments.Count; i++)
        {
            var (x, y, type, close) = segments[i];
            if (type == PdfiumNative.SegmentMove || figures.Count == 0) { figures.Add([User(x, y)]); closed.Add(false); }
            else if (type == PdfiumNative.SegmentBezier && i + 2 < segments.Count)
            {
                var figure = figures[^1];
                figures[^1].AddRange(RedactCut.Flatten(figure[^1], User(x, y), User(segments[i + 1].X, segments[i + 1].Y),
                    User(segments[i + 2].X, segments[i + 2].Y)));
                close = segments[i + 2].Close;
                i += 2;
            }
            else figures[^1].Add(User(x, y));
            if (close && figures[^1].Count > 1) { figures[^1].Add(figures[^1][0]); closed[^1] = true; }
        }
        static string N(double u) => u.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        var ops = new System.Text.StringBuilder();
        void Figure(IReadOnlyList<System.Windows.Point> points, string end)
        {
            ops.Append(N((points[0].X - m.E) / m.A)).Append(' ').Append(N((points[0].Y - m.F) / m.D)).Append(" m\n");
            foreach (var p in points.Skip(1)) ops.Append(N((p.X - m.E) / m.A)).Append(' ').Append(N((p.Y - m.F) / m.D)).Append(" l\n");
            ops.Append(end);
        }
        if (path.FillMode != 0)
            foreach (var piece in RedactCut.CutFill(figures.Where(f => f.Count >= 3).ToList(), rects))
            {
                foreach (var polygon in piece) Figure(polygon, "h\n");
                ops.Append(path.FillMode == 1 ? "f*\n" : "f\n");
            }
        if (path.Stroked)
            for (int f = 0; f < figures.Count; f++)
            {
                if (figures[f].Count < 2) continue;
                var runs = RedactCut.CutPolyline(figures[f], rects);
                var start = figures[f][0];
                // A closed figure keeps its join where it began: left whole it is closed again, and
                // cut, its last piece runs on into its first.
                if (closed[f] && runs.Count == 1 && runs[0].Count == figures[f].Count && runs[0][0] == start)
                {
                    Figure(runs[0][..^1], "h\nS\n");
                    continue;
                }
                if (closed[f] && runs.Count > 1 && runs[0][0] == start && runs[^1][^1] == start)
                {
                    runs[^1].AddRange(runs[0].Skip(1));
                    runs.RemoveAt(0);
                }
                foreach (var run in runs) Figure(run, "S\n");
            }
        return ops.ToString();
    }

    // Paint the patch image over the patch rect (page units, top-left origin).
    private static void DrawPatch(PdfPage page, byte[] png, RectD patch)
    {
        // Invariant culture keeps a '.' decimal separator in the content stream whatever the UI
        // locale. Up to four decimals are kept.
        static string N(double u) => u.ToString("0.####", System.Globalization.CultureInfo.InvariantCulture);
        var doc = page.Owner;
        var sp = PageSpace.Of(page);
        using var ms = new MemoryStream(png, 0, png.Length, false, publiclyVisible: true);
        var img = PdfSharp.Drawing.XImage.FromStream(ms);
        string name = page.Resources.AddImage(new PdfSharp.Pdf.Advanced.PdfImage(doc, img));
        // Page units are DIPs, and 0.75 converts them to points. For example, X = 96 becomes 72
        // pt.
        double x0 = patch.X * 0.75, x1 = (patch.X + patch.W) * 0.75;
        // The Y axis is flipped from top-left origin to the PDF's bottom-up display space. t is
        // the top edge in points and b the bottom edge.
        double t = sp.DisplayH - patch.Y * 0.75, b = sp.DisplayH - (patch.Y + patch.H) * 0.75;
        var (ax, ay) = sp.ToUser(x0, b);
        var (bx, by) = sp.ToUser(x1, b);
        var (cx, cy) = sp.ToUser(x0, t);
        // An image XObject fills the unit square. This cm maps (0,0), (1,0) and (0,1) onto the
        // patch's bottom-left, bottom-right and top-left corners in user space, which also carries
        // any page rotation.
        var content = $"q {N(bx - ax)} {N(by - ay)} {N(cx - ax)} {N(cy - ay)} {N(ax)} {N(ay)} cm {name} Do Q\n";
        var existing = page.Elements["/Contents"];
        // /Contents may be a direct value or a reference, so the reference is resolved before
        // testing for an array.
        var r = (existing as PdfSharp.Pdf.Advanced.PdfReference)?.Value ?? existing;
        PdfArray arr;
        if (r is PdfArray a) arr = a;
        else
        {
            arr = new PdfArray(doc);
            // A single existing stream stays first, so the patch is drawn after the page content.
            if (existing is not null) arr.Elements.Add(existing);
            page.Elements["/Contents"] = arr;
        }
        var stream = new PdfDictionary(doc);
        doc.Internals.AddObject(stream);
        stream.CreateStream(System.Text.Encoding.Latin1.GetBytes(content));
        arr.Elements.Add(stream.ReferenceNotNull);
    }

    // The graphics state is not guaranteed balanced at the end of the page's own content, so the
    // existing streams are wrapped in q…Q and the appended patch always sees the initial state.
    private static void BalanceExistingContent(PdfPage page)
    {
        var doc = page.Owner;
        var existing = page.Elements["/Contents"];
        // A page with no content has nothing to wrap.
        if (existing is null) return;
        var r = (existing as PdfSharp.Pdf.Advanced.PdfReference)?.Value ?? existing;
        PdfArray arr;
        if (r is PdfArray a) arr = a;
        else
        {
            arr = new PdfArray(doc);
            arr.Elements.Add(existing);
            page.Elements["/Contents"] = arr;
        }
        var open = new PdfDictionary(doc);
        doc.Internals.AddObject(open);
        open.CreateStream("q\n"u8.ToArray());
        // The opening q goes in front of every existing stream and the Q after them. A later
        // appended stream therefore lies outside the pair.
        arr.Elements.Insert(0, open.ReferenceNotNull);
        var close = new PdfDictionary(doc);
        doc.Internals.AddObject(close);
        close.CreateStream("Q\n"u8.ToArray());
        arr.Elements.Add(close.ReferenceNotNull);
    }

    // Bounding rectangle of two rects.
    private static RectD Union(RectD a, RectD b)
    {
        double x = Math.Min(a.X, b.X), y = Math.Min(a.Y, b.Y);
        return new RectD(x, y, Math.Max(a.X + a.W, b.X + b.W) - x, Math.Max(a.Y + a.H, b.Y + b.H) - y);
    }

    // Annotations whose rect intersects a redaction box lose their text keys (and those of their
    // parent fields) and are removed from the page; the others stay untouched.
    private static void ScrubAnnotationsUnderBoxes(PdfPage page, List<Box> boxes)
    {
        var annots = page.Elements.GetArray("/Annots");
        if (annots is null || annots.Elements.Count == 0) return;
        var space = PageSpace.Of(page);
        var boxRects = boxes.Select(b => PdfiumNative.UserBox(space, new PdfiumNative.RectDip(b.X, b.Y, b.Width, b.Height))).ToList();
        // The loop runs backwards so that RemoveAt never shifts an annotation not yet visited.
        for (int ai = annots.Elements.Count - 1; ai >= 0; ai--)
        {
            var a = annots.Elements[ai];
            var d = ((a as PdfSharp.Pdf.Advanced.PdfReference)?.Value as PdfDictionary) ?? a as PdfDictionary;
            var rect = d?.Elements.GetArray("/Rect");
            if (d is null || rect is null || rect.Elements.Count < 4) continue;
            double ax0 = rect.Elements.GetReal(0), ay0 = rect.Elements.GetReal(1), ax1 = rect.Elements.GetReal(2), ay1 = rect.Elements.GetReal(3);
            // /Rect corners may come in either order, so they are normalized first.
            double l = Math.Min(ax0, ax1), r = Math.Max(ax0, ax1), b = Math.Min(ay0, ay1), t = Math.Max(ay0, ay1);
            // Overlap is strict, so an annotation that only touches a box edge is not hit. The
            // tuple order follows what UserBox returns.
            bool hit = boxRects.Any(p => l < p.Item2 && r > p.Item1 && b < p.Item3 && t > p.Item4);
            if (!hit) continue;
            // the annotation and every parent field up the /Parent chain lose their text keys; like
            // the form's walks this stops after 8 levels, which also ends a /Parent loop
            int hop = 0;
            for (var cur = d; cur is not null && hop < 8; cur = cur.Elements.GetDictionary("/Parent"), hop++)
                ScrubTextKeys(cur);
            annots.Elements.RemoveAt(ai);
        }
    }

    // The keys that may carry text of an annotation or form field.
    private static void ScrubTextKeys(PdfDictionary d)
    {
        // /AP goes too, so no stored appearance can still show the old text.
        foreach (var k in new[] { "/Contents", "/RC", "/V", "/DV", "/DA", "/AP", "/T", "/TU" })
            if (d.Elements.ContainsKey(k)) d.Elements.Remove(k);
    }

    // The patch image for one redacted page: the page is re-rendered, the boxes are painted in,
    // and the patch rect is cropped out as an opaque PNG.
    private static byte[]? RenderPatchPng(byte[] bytes, int pageIndex, RectD patch, List<Box> boxes)
    {
        // This gives 2 pixels per DIP, matching Quality. PaintBoxes and the crop rely on that
        // scale.
        const double PxPerPoint = Quality * PointToDip;
        IDocReader? reader = null;
        try
        {
            lock (PdfRenderService.PdfiumLock)
            {
                reader = DocLib.Instance.GetDocReader(bytes, new PageDimensions(PxPerPoint));
                using var page = reader.GetPageReader(pageIndex);
                int w = page.GetPageWidth(), h = page.GetPageHeight();
                var raw = page.GetImage();
                // PaintBoxes first composites the full page over white, so the crop is opaque.
                PaintBoxes(raw, w, h, boxes);
                // pixel crop of the patch rect
                int x0 = Clamp((int)(patch.X * Quality), 0, w), y0 = Clamp((int)(patch.Y * Quality), 0, h);
                int x1 = Clamp((int)Math.Ceiling((patch.X + patch.W) * Quality), 0, w), y1 = Clamp((int)Math.Ceiling((patch.Y + patch.H) * Quality), 0, h);
                int cw = x1 - x0, ch = y1 - y0;
                // A patch clamped entirely off the bitmap yields null.
                if (cw <= 0 || ch <= 0) return null;
                var crop = new byte[cw * ch * 4];
                for (int y = 0; y < ch; y++)
                    Array.Copy(raw, ((y0 + y) * w + x0) * 4, crop, y * cw * 4, cw * 4);
                return EncodeOpaquePng(crop, cw, ch);
            }
        }
        finally { PdfRenderService.Retire(reader); }
    }

    private readonly record struct RectD(double X, double Y, double W, double H);

    private static int Clamp(int v, int lo, int hi) => v < lo ? lo : v > hi ? hi : v;

    private static void FillSolid(byte[] raw, int w, int x0, int y0, int x1, int y1, byte r, byte g, byte b)
    {
        for (int y = y0; y < y1; y++)
        {
            int row = y * w * 4;
            for (int x = x0; x < x1; x++)
            {
                int p = row + x * 4;
                raw[p] = b; raw[p + 1] = g; raw[p + 2] = r; raw[p + 3] = 255;
            }
        }
    }

    /// <summary>
    /// The default strength is 12% of the region's shorter side, clamped to 3..400 px. A 200×100 px
    /// region gives a radius of 12.
    /// </summary>
    private static int RadiusFor(int rw, int rh, double amount) => Clamp((int)((amount > 0 ? amount : 0.12) * Math.Min(rw, rh)), 3, 400);
    /// <summary>
    /// The default is 14% of the shorter side, clamped to 4..400 px. A 200×100 px region gives 14
    /// px cells.
    /// </summary>
    private static int CellFor(int rw, int rh, double amount) => Clamp((int)((amount > 0 ? amount : 0.14) * Math.Min(rw, rh)), 4, 400);

    // preview pixmap is BGRA
    public static void ApplyToRegion(byte[] bgra, int w, int h, RedactMode mode,
                                     byte r, byte g, byte b, double amount)
    {
        switch (mode)
        {
            case RedactMode.Blur: BlurRegion(bgra, w, 0, 0, w, h, RadiusFor(w, h, amount)); break;
            case RedactMode.Mosaic: Pixelate(bgra, w, 0, 0, w, h, CellFor(w, h, amount)); break;
            default: FillSolid(bgra, w, 0, 0, w, h, r, g, b); break;
        }
    }

    private static void Pixelate(byte[] raw, int w, int x0, int y0, int x1, int y1, int cell)
    {
        // Cells smaller than 2 px would leave the image unchanged.
        cell = Math.Max(2, cell);
        for (int cy = y0; cy < y1; cy += cell)
        {
            // Cells at the right and bottom edges are cut short at the region boundary, not
            // extended past it.
            int ey = Math.Min(cy + cell, y1);
            for (int cx = x0; cx < x1; cx += cell)
            {
                int ex = Math.Min(cx + cell, x1);
                long sr = 0, sg = 0, sb = 0; int n = 0;
                for (int y = cy; y < ey; y++)
                {
                    int row = y * w * 4;
                    for (int x = cx; x < ex; x++)
                    {
                        int p = row + x * 4;
                        sr += raw[p]; sg += raw[p + 1]; sb += raw[p + 2]; n++;
                    }
                }
                if (n == 0) continue;
                // Each cell takes its mean colour and is made fully opaque.
                byte ar = (byte)(sr / n), ag = (byte)(sg / n), ab = (byte)(sb / n);
                for (int y = cy; y < ey; y++)
                {
                    int row = y * w * 4;
                    for (int x = cx; x < ex; x++)
                    {
                        int p = row + x * 4;
                        raw[p] = ar; raw[p + 1] = ag; raw[p + 2] = ab; raw[p + 3] = 255;
                    }
                }
            }
        }
    }

    // Three passes of a separable box blur on float channel planes.
    private static void BlurRegion(byte[] raw, int w, int x0, int y0, int x1, int y1, int radius)
    {
        int rw = x1 - x0, rh = y1 - y0; radius = Math.Max(1, radius);
        var rr = new float[rw * rh]; var gg = new float[rw * rh]; var bb = new float[rw * rh];
        for (int y = 0; y < rh; y++) for (int x = 0; x < rw; x++)
        {
            int p = ((y0 + y) * w + (x0 + x)) * 4, i = y * rw + x;
            bb[i] = raw[p]; gg[i] = raw[p + 1]; rr[i] = raw[p + 2];
        }
        // Three box-blur passes approximate a Gaussian blur.
        for (int pass = 0; pass < 3; pass++)
        {
            BoxBlur1D(rr, rw, rh, radius, true); BoxBlur1D(gg, rw, rh, radius, true); BoxBlur1D(bb, rw, rh, radius, true);
            BoxBlur1D(rr, rw, rh, radius, false); BoxBlur1D(gg, rw, rh, radius, false); BoxBlur1D(bb, rw, rh, radius, false);
        }
        for (int y = 0; y < rh; y++) for (int x = 0; x < rw; x++)
        {
            int p = ((y0 + y) * w + (x0 + x)) * 4, i = y * rw + x;
            // Values stay in 0..255, since each pass only averages, so the byte cast cannot
            // overflow.
            raw[p + 2] = (byte)rr[i]; raw[p + 1] = (byte)gg[i]; raw[p] = (byte)bb[i]; raw[p + 3] = 255;
        }
    }

    // SEPARABLE box blur with edge clamp. horizontal: rows; else columns.
    private static void BoxBlur1D(float[] a, int w, int h, int r, bool horizontal)
    {
        int lines = horizontal ? h : w, len = horizontal ? w : h;
        // Each line is written to tmp first, so later samples still read unblurred neighbours.
        var tmp = new float[len];
        for (int line = 0; line < lines; line++)
        {
            for (int i = 0; i < len; i++)
            {
                float s = 0; int n = 0;
                for (int k = -r; k <= r; k++)
                {
                    // Indices past the ends repeat the edge sample. n is therefore always 2r+1.
                    int j = i + k; if (j < 0) j = 0; else if (j >= len) j = len - 1;
                    s += horizontal ? a[line * w + j] : a[j * w + line]; n++;
                }
                tmp[i] = s / n;
            }
            for (int i = 0; i < len; i++)
            {
                if (horizontal) a[line * w + i] = tmp[i]; else a[i * w + line] = tmp[i];
            }
        }
    }
}
