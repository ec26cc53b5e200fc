using System.IO;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Dialogs;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>One watermark instance found in a file, for the manager.</summary>
public sealed record WatermarkInfo(int Index, string Label, bool IsImage,
                                   IReadOnlyList<int> Pages, byte[]? ThumbPng, string ColorHex);

/// <summary>
/// PDF watermark. One watermark unit (a glyph run or a picture, drawn with WPF) is rendered at 150 DPI
/// into a page-sized RGB image with a soft mask, and that image is stamped over each chosen page with
/// its own rotation/offset/opacity. Each stamp is tagged so it can be listed or removed afterwards.
/// Tile repeats the unit across the page.
///
/// The page geometry supplies the size and placement, so the overlay fits rotated pages
/// (see PageGeometry).
/// </summary>
public static class WatermarkService
{
    /// <summary>Overlay raster scale: 150 DPI relative to the 72 DPI point space.</summary>
    private const double Scale = 150.0 / 72.0;

    public static byte[] Apply(byte[] pdf, WatermarkSpec s, IReadOnlyList<int> pageIndices)
    {
        PdfFontSetup.Ensure();
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        // All pages stamped in one call share a single new index, one above the highest already
        // present. Indices start at 1 and keep growing, so they are never reused while a higher
        // one remains.
        int nextIndex = MaxIndex(doc) + 1;
        string label = s.IsImage ? "Image" : (s.Text ?? "");
        var pickedPages = new HashSet<int>(pageIndices);
        // Only the first stamped page carries the thumbnail. This keeps the base64 PNG out of
        // every other page's stream. ListWatermarks takes the first thumbnail it finds for each
        // index.
        bool storeThumb = true;
        // Walking the pages in order, rather than the given list, skips duplicates and
        // out-of-range indices. It also makes the first picked page the one that holds the
        // thumbnail.
        for (int i = 0; i < doc.PageCount; i++)
        {
            if (!pickedPages.Contains(i)) continue;
            StampPage(doc, doc.Pages[i], s, nextIndex, label, storeThumb);
            storeThumb = false;
        }
        return Save(doc);
    }

    private static void StampPage(PdfDocument doc, PdfPage page, WatermarkSpec s, int index, string label, bool storeThumb)
    {
        // geometry from the source (rotated/mirrored) page
        var (pwPt, phPt) = PageGeometry.DisplaySize(page);
        var overlay = RenderOverlay(s, pwPt, phPt);
        if (overlay == null) return;
        var (w, h, rgb, gray) = overlay.Value;

        // The mask image is created first, because the RGB image refers to it through /SMask and
        // needs its object reference.
        var smask = NewImage(doc, w, h, gray, "/DeviceGray", null);
        var image = NewImage(doc, w, h, rgb, "/DeviceRGB", smask);

        var resources = page.Elements.GetDictionary("/Resources") ?? page.Resources;
        var xobjects = resources.Elements.GetDictionary("/XObject");
        if (xobjects is null)
        {
            resources.Elements["/XObject"] = xobjects = new PdfDictionary(doc);
        }
        // The object number makes the resource name unique on the page, so stamps added earlier
        // under /XObject are not overwritten.
        string name = "/Wm" + image.Reference?.ObjectNumber;
        xobjects.Elements[name] = image.Reference!;

        // The overlay matrix from PageGeometry maps the image's unit square onto the displayed
        // page. The q/Q pair keeps the cm from changing later content.
        string content =
            $"q {PageGeometry.OverlayMatrix(page)} cm {name} Do Q\n";
        // Each stamp is a separate stream appended to /Contents, so removing it leaves the page's
        // own content untouched.
        var stream = page.Contents.AppendContent();
        stream.CreateStream(Latin1.GetBytes(content));

        // tag this watermark so we can list / edit / remove it afterwards
        var dict = (PdfDictionary)stream;
        // These keys on the stream dictionary are how ListWatermarks, Remove and MaxIndex
        // recognise a stamp. Renaming them hides every existing watermark from those methods.
        dict.Elements["/SoldadexWM"] = new PdfInteger(index);
        // Unicode encoding keeps non-Latin watermark text intact in the label.
        dict.Elements["/SoldadexWMLabel"] = new PdfString(label, PdfStringEncoding.Unicode);
        dict.Elements["/SoldadexWMColor"] = new PdfString(s.ColorHex);

        if (storeThumb)
        {
            // The thumbnail is sized from page.Width. The overlay itself uses the display size, so
            // on rotated pages the two scale the unit differently.
            var thumb = RenderUnitPng(s, page.Width.Point, 180);
            if (thumb is not null)
                dict.Elements["/SoldadexWMThumb"] = new PdfString(Convert.ToBase64String(thumb));
        }
    }

    /// <summary>
    /// Renders the spec as a page-sized RGB image plus a matching alpha mask with the opacity applied.
    /// Returns null when there is nothing to draw.
    /// </summary>
    private static (int W, int H, byte[] Rgb, byte[] Gray)? RenderOverlay(WatermarkSpec s, double pwPt, double phPt)
    {
        int pw = Math.Max(1, (int)Math.Round(pwPt * Scale));
        int ph = Math.Max(1, (int)Math.Round(phPt * Scale));
        double cx = pw / 2.0 + (s.OffsetX / 100.0) * pw;
        // A positive OffsetY moves the stamp up. Raster Y grows downward, so the offset is
        // subtracted. Example: 10 on a 1000 px page moves the center 100 px up.
        double cy = ph / 2.0 - (s.OffsetY / 100.0) * ph;
        // The lower bound of 0.02 keeps a watermark from ever becoming completely invisible. An
        // opacity of 0 still gives a faint stamp.
        double alpha = Math.Clamp(s.Opacity, 0.02, 1.0);

        // The watermark is one fixed-size unit. Tiling repeats that same unit across the page.
        var unit = BuildUnit(s, pw);
        if (unit == null) return null;
        var (uw, uh, drawAt) = unit.Value;

        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The angle is negated because raster Y points down. A positive angle then turns the
            // stamp counterclockwise, as it appears on the page. The rotation pivots on the offset
            // center.
            dc.PushTransform(new RotateTransform(-s.AngleDeg, cx, cy));
            if (s.Tile)
            {
                double gapPx = Math.Max(0, s.TileSpacing) * Scale;
                // The step is at least 4 px, so a tiny unit with zero spacing cannot make the
                // loops run almost endlessly.
                double stepX = Math.Max(4, uw + gapPx);
                double stepY = Math.Max(4, uh + gapPx);
                // The page diagonal is the furthest any corner can lie from the center. The tile
                // grid therefore spans at least that far on every side, so the rotated grid still
                // covers the page at any angle.
                double reach = Math.Sqrt(pw * pw + ph * ph);
                // The starts are whole steps back from the center, so one tile always sits exactly
                // on (cx, cy). The grid stays anchored to the offset point.
                double startX = cx - Math.Ceiling(reach / stepX) * stepX;
                double startY = cy - Math.Ceiling(reach / stepY) * stepY;
                for (double ty = startY; ty <= cy + reach; ty += stepY)
                    for (double tx = startX; tx <= cx + reach; tx += stepX)
                        drawAt(dc, tx, ty);
            }
            else drawAt(dc, cx, cy);
            dc.Pop();
        }

        var bmp = new RenderTargetBitmap(pw, ph, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(visual);
        bmp.Freeze();
        int stride = pw * 4;
        var raw = new byte[stride * ph];
        bmp.CopyPixels(raw, stride, 0);

        var rgb = new byte[pw * ph * 3];
        var gray = new byte[pw * ph];
        for (int p = 0, i3 = 0, i1 = 0; p < raw.Length; p += 4, i3 += 3, i1++)
        {
            byte b = raw[p], g = raw[p + 1], r = raw[p + 2], a = raw[p + 3];
            // unpremultiply
            if (a > 0 && a < 255) { r = (byte)Math.Min(255, r * 255 / a); g = (byte)Math.Min(255, g * 255 / a); b = (byte)Math.Min(255, b * 255 / a); }
            rgb[i3] = r; rgb[i3 + 1] = g; rgb[i3 + 2] = b;
            // The soft mask combines coverage with the requested opacity. Coverage 255 at opacity
            // 0.5 gives a mask byte of 127. This is how fading works with no extended graphics
            // state.
            gray[i1] = (byte)(a * alpha);
        }
        return (pw, ph, rgb, gray);
    }

    /// <summary>
    /// One watermark unit, the glyph run or image, as a fixed-size visual, plus how to draw it on a
    /// context at a position (centered on that point). This same unit is what a tile cell repeats, so the
    /// tile cell scales exactly like this unit and never back up to the page width. Returns null when the
    /// spec has nothing to draw.
    /// </summary>
    private static (double W, double H, Action<DrawingContext, double, double> DrawAt)? BuildUnit(WatermarkSpec s, double pwPx)
    {
        if (s.IsImage)
        {
            var img = LoadImage(s.ImagePath);
            if (img == null) return null;
            // The image width is ScalePercent of the page width, clamped to between 5% and 100%,
            // and the aspect ratio is kept. Example: 50% of a 1275 px page is 637.5 px wide.
            double fit = pwPx * Math.Clamp(s.ScalePercent, 5, 100) / 100.0 / img.PixelWidth;
            double uw = img.PixelWidth * fit, uh = img.PixelHeight * fit;
            return (uw, uh, (dc, x, y) => dc.DrawImage(img, new Rect(x - uw / 2, y - uh / 2, uw, uh)));
        }
        if (string.IsNullOrWhiteSpace(s.Text)) return null;
        var brush = new SolidColorBrush(ParseColorC(s.ColorHex));
        brush.Freeze();
        var tf = new Typeface(new FontFamily(string.IsNullOrWhiteSpace(s.FontFamily) ? "Tahoma" : s.FontFamily),
                              FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
        // The font size is in points, with a floor of 8, and is converted to overlay pixels at the
        // 150 DPI scale.
        double em = Math.Max(8, s.FontSize) * Scale;
        var ft = new FormattedText(s.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight, tf, em, brush, 1.0);
        double tw = ft.WidthIncludingTrailingWhitespace, th = ft.Height;
        return (tw, th, (dc, x, y) => dc.DrawText(ft, new Point(x - tw / 2, y - th / 2)));
    }

    /// <summary>Renders the unit to a small transparent PNG for the manager's list.</summary>
    public static byte[]? RenderUnitPng(WatermarkSpec s, double pageWidthPt, int maxDim = 180)
    {
        try
        {
            var unit = BuildUnit(s, pageWidthPt * Scale);
            if (unit == null) return null;
            // The unit is drawn centered on its own middle, so it fills a bitmap exactly its
            // rounded-up size.
            int w = Math.Max(1, (int)Math.Ceiling(unit.Value.W));
            int h = Math.Max(1, (int)Math.Ceiling(unit.Value.H));
            var v = new DrawingVisual();
            using (var dc = v.RenderOpen()) unit.Value.DrawAt(dc, unit.Value.W / 2, unit.Value.H / 2);
            var bmp = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
            bmp.Render(v);
            bmp.Freeze();
            BitmapSource src = bmp;
            // The image is only ever scaled down, never up, so its longest side is at most maxDim.
            double scale = Math.Min(1.0, (double)maxDim / Math.Max(w, h));
            if (scale < 1) { var tb = new TransformedBitmap(bmp, new ScaleTransform(scale, scale)); tb.Freeze(); src = tb; }
            var enc = new PngBitmapEncoder();
            enc.Frames.Add(BitmapFrame.Create(src));
            using var ms = new MemoryStream();
            enc.Save(ms);
            return ms.ToArray();
        }
        catch { return null; }
    }

    /// <summary>Loads a watermark image as premultiplied 32bpp BGRA for WPF drawing.</summary>
    private static BitmapSource? LoadImage(string path)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path)) return null;
            var bi = new BitmapImage();
            bi.BeginInit();
            // OnLoad reads the whole file right away, so the file is not kept locked after
            // loading.
            bi.CacheOption = BitmapCacheOption.OnLoad;
            bi.UriSource = new Uri(path);
            bi.EndInit();
            var conv = new FormatConvertedBitmap(bi, PixelFormats.Pbgra32, null, 0);
            conv.Freeze();
            return conv;
        }
        catch { return null; }
    }

    // ---------------------------------------------------------- list / remove

    /// <summary>Lists the watermarks currently present, grouped by index, with the pages each covers.</summary>
    public static List<WatermarkInfo> ListWatermarks(byte[] pdf)
    {
        var found = new Dictionary<int, (string Label, bool IsImage, SortedSet<int> Pages, byte[]? Thumb, string Color)>();
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
            for (int p = 0; p < doc.PageCount; p++)
            {
                foreach (var item in doc.Pages[p].Contents.Elements)
                {
                    if (item is not PdfReference r) continue;
                    if (r.Value is not PdfDictionary d || !d.Elements.ContainsKey("/SoldadexWM")) continue;
                    int idx = d.Elements.GetInteger("/SoldadexWM");
                    // Index 0 is not a real watermark, since Remove treats 0 as "all". Tags of 0
                    // or below are skipped.
                    if (idx <= 0) continue;
                    if (!found.TryGetValue(idx, out var info))
                    {
                        string label = d.Elements["/SoldadexWMLabel"] is PdfString ls ? ls.Value : "";
                        bool isImg = string.Equals(label, "Image", StringComparison.Ordinal);
                        // The fallback label and color are only used when a stamp has none stored.
                        // A later stamp that has a color replaces this one.
                        info = (string.IsNullOrEmpty(label) ? $"#{idx}" : label, isImg, new SortedSet<int>(), null, "#E53935");
                    }
                    info.Pages.Add(p);
                    if (info.Thumb == null && d.Elements["/SoldadexWMThumb"] is PdfString ts)
                    {
                        try { info.Thumb = Convert.FromBase64String(ts.Value); } catch { }
                    }
                    if (d.Elements["/SoldadexWMColor"] is PdfString cs && !string.IsNullOrWhiteSpace(cs.Value))
                        info.Color = cs.Value;
                    found[idx] = info;
                }
            }
        }
        catch { }
        return found.OrderBy(kv => kv.Key)
                    .Select(kv => new WatermarkInfo(kv.Key, kv.Value.Label, kv.Value.IsImage, kv.Value.Pages.ToList(), kv.Value.Thumb, kv.Value.Color))
                    .ToList();
    }

    /// <summary>Removes watermark content by index. Pass 0 to remove every watermark.</summary>
    public static byte[] Remove(byte[] pdf, int index)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        foreach (PdfPage page in doc.Pages)
        {
            var contents = (PdfArray)page.Contents;
            var elements = contents.Elements;
            // Walking backwards lets RemoveAt run without skipping the element that slides into
            // the freed slot.
            for (int i = elements.Count - 1; i >= 0; i--)
            {
                if (elements[i] is not PdfReference r) continue;
                if (r.Value is not PdfDictionary d || !d.Elements.ContainsKey("/SoldadexWM")) continue;
                int idx = d.Elements.GetInteger("/SoldadexWM");
                // Any index of 0 or below removes every tagged stamp.
                if (index <= 0 || idx == index)
                {
                    elements.RemoveAt(i);
                }
            }
        }
        return Save(doc);
    }

    private static int MaxIndex(PdfDocument doc)
    {
        int max = 0;
        foreach (PdfPage page in doc.Pages)
        {
            var contents = (PdfArray)page.Contents;
            foreach (var item in contents.Elements)
            {
                if (item is not PdfReference r) continue;
                if (r.Value is not PdfDictionary d || !d.Elements.ContainsKey("/SoldadexWM")) continue;
                max = Math.Max(max, d.Elements.GetInteger("/SoldadexWM"));
            }
        }
        return max;
    }

    private static byte[] Save(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    private static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static Color ParseColorC(string hex)
    {
        // A missing leading '#' is added. Text that cannot be parsed falls back to the default red
        // that ListWatermarks also uses.
        try { return (Color)ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex)!; }
        catch { return Color.FromRgb(0xE5, 0x39, 0x35); }
    }

    // ---------------------------------------------------------- PDF plumbing

    private static PdfDictionary NewImage(PdfDocument doc, int w, int h, byte[] samples, string cs, PdfDictionary? smask)
    {
        var img = new PdfDictionary(doc);
        doc.Internals.AddObject(img);
        img.Elements["/Type"] = new PdfName("/XObject");
        img.Elements["/Subtype"] = new PdfName("/Image");
        img.Elements["/Width"] = new PdfInteger(w);
        img.Elements["/Height"] = new PdfInteger(h);
        img.Elements["/ColorSpace"] = new PdfName(cs);
        img.Elements["/BitsPerComponent"] = new PdfInteger(8);
        if (smask != null) img.Elements["/SMask"] = smask.Reference!;
        // raw samples -> deflate
        img.CreateStream(Deflate(samples));
        img.Elements["/Filter"] = new PdfName("/FlateDecode");
        return img;
    }

    private static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        // leaveOpen is true so ms can still be read after the zlib stream is closed. Closing it
        // first is what flushes the final block, which /FlateDecode expects.
        using (var zs = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
        {
            zs.Write(data, 0, data.Length);
        }
        return ms.ToArray();
    }

    private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.Latin1;
}
