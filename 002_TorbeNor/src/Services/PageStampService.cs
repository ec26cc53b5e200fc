/*
 * Stamps header, footer or page-number text onto chosen PDF pages, and lists or removes those
 * stamps afterwards. Apply renders the text with WPF into a page-sized bitmap and splits it into
 * colour and alpha samples. It adds these as a pair of image objects and appends a small content
 * stream that draws them over the page. That stream carries a numeric tag, a caption and a kind,
 * which List and Remove find by walking each page's content array. Every call takes PDF bytes and
 * returns new bytes, opening and saving its own document.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>Stamp page numbers / header / footer directly INTO a PDF — no external
/// app.  Uses the app's own font engine (WPF FormattedText), so Thai text renders
/// correctly on every machine.  The stamp is embedded as an image (RGB + an
/// anti-aliased alpha mask), with every stamp tagged (/BelvoRio) so it can be
/// listed and removed again later.
/// </summary>
public static class PageStampService
{
    /// <summary>
    /// Pixels per PDF point for the overlay bitmap; an A4 page of 595×842pt becomes
    /// round(1652.8)×round(2338.9) = 1653×2339 px.
    /// </summary>
    private const double Scale = 300.0 / 108.0;   // ≈ 2.778 px per PDF pt ≈ 300 DPI

    // ========================================================================
    //  Apply
    // ========================================================================

    public static byte[] Apply(byte[] pdf, StampSpec s, IReadOnlyList<int> pageIndices)
    {
        PdfFontSetup.Ensure();
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        // All pages stamped by one call share one tag, one above the highest tag already in the
        // file, so List shows them as one entry and Remove deletes them together.
        int maxIndex = MaxIndex(doc) + 1;
        string label = BuildLabel(s);
        // A set makes the per-page lookup cheap; requested indices outside the page range are
        // never reached by the loop and are ignored.
        var set = new HashSet<int>(pageIndices);

        for (int p = 0; p < doc.PageCount; p++)
        {
            if (!set.Contains(p)) continue;
            // Page indices are zero-based, so with StartNumber 1 the fifth page (p = 4) shows 5.
            int display = s.StartNumber + p;
            StampPage(doc, doc.Pages[p], s, maxIndex, label, display);
        }
        return Save(doc);
    }

    /// <summary>
    /// Builds the caption stored with the stamp for List; a page-number caption shows the prefix
    /// and the first number, for example “Page 1…”.
    /// </summary>
    private static string BuildLabel(StampSpec s) => s.Kind switch
    {
        StampKind.Header => "Header: “" + Short(s.Text) + "”",
        StampKind.PageNumber => $"Page numbers: “{s.Text}{s.StartNumber}…”",
        _ => "Footer: “" + Short(s.Text) + "”",
    };

    /// <summary>
    /// Captions are cut to 24 characters plus an ellipsis so long headers stay readable in a list.
    /// </summary>
    private static string Short(string t) => t.Length > 24 ? t[..24] + "…" : t;

    private static void StampPage(PdfDocument doc, PdfPage page, StampSpec s,
                                  int index, string label, int display)
    {
        var (pwPt, phPt) = PageGeometry.DisplaySize(page);   // DISPLAY size (content space) — the /Rotate is applied by the matrix
        // A null result means there is no visible text, and the page is left untouched.
        var art = RenderOverlay(s, pwPt, phPt, display);
        if (art is null) return;
        var (w, h, rgb, alpha) = art.Value;

        // Image XObjects (image = the RGB band, smask = the alpha).
        PdfDictionary? smask = NewImage(doc, w, h, alpha, "/DeviceGray", null);
        PdfDictionary image = NewImage(doc, w, h, rgb, "/DeviceRGB", smask)!;

        // Resources → /XObject
        var res = page.Elements.GetDictionary("/Resources") ?? page.Resources;
        var xobjRoot = res.Elements.GetDictionary("/XObject");
        if (xobjRoot is null)
        {
            // Pages without an /XObject resource get one, so the image can be named in the content
            // stream.
            res.Elements["/XObject"] = xobjRoot = new PdfDictionary(doc);
        }
        // The name is built from the image's object number, which keeps it unique among all stamps
        // in the document.
        string imgName = "/Ds" + image.Reference!.ObjectNumber;
        xobjRoot.Elements[imgName] = image.Reference!;

        // Content stream appended after the existing content; it draws the
        // overlay image through the page's overlay matrix.
        string ops = $"q {PageGeometry.OverlayMatrix(page)} cm {imgName} Do Q\n";
        // Appending a separate stream draws the stamp on top of the existing content and lets
        // Remove drop it later without touching that content.
        var cs = (PdfDictionary)page.Contents.AppendContent();
        cs.CreateStream(Latin1.GetBytes(ops));   // ASCII — encoding-agnostic
        // These keys sit on the appended stream's own dictionary, which is where List, Remove and
        // MaxIndex look for them.
        cs.Elements["/BelvoRio"] = new PdfInteger(index);
        cs.Elements["/BelvoRioLabel"] = new PdfString(label, PdfStringEncoding.Unicode);
        cs.Elements["/BelvoRioKind"] = new PdfInteger((int)s.Kind);
    }

    /// <summary>Render the stamp to an RGB buffer + alpha buffer (nullable).</summary>
    private static (int W, int H, byte[] Rgb, byte[] Alpha)? RenderOverlay(
        StampSpec s, double pwPt, double phPt, int display)
    {
        // For page numbers the prefix and the number are joined, for example "Page " and 5 give
        // "Page 5", so this text is never blank.
        string text = s.Kind == StampKind.PageNumber
            ? s.Text + display.ToString(CultureInfo.InvariantCulture)
            : s.Text ?? "";
        if (string.IsNullOrWhiteSpace(text)) return null;

        int w = Math.Max(1, (int)Math.Round(pwPt * Scale));
        int h = Math.Max(1, (int)Math.Round(phPt * Scale));

        // Distance in points from the top edge to the top of the text: 22pt for a header, or 30pt
        // above the bottom edge otherwise (812pt on an 842pt page).
        double marginPt = s.Kind == StampKind.Header ? 22.0 : phPt - 30.0;

        var brush = new SolidColorBrush(ParseColorC(s.ColorHex));
        brush.Freeze();
        var tf = new Typeface(new FontFamily(
            string.IsNullOrWhiteSpace(s.FontFamily) ? "Tahoma" : s.FontFamily),
            FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);
        // Sizes below 6pt are raised to 6; a 10pt font becomes an em of about 27.8 px.
        double emPx = Math.Max(6, s.FontSize) * Scale;

        var ft = new FormattedText(text, CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight, tf, emPx, brush, 1.0);

        // Horizontal margin in pixels for left and right alignment; right-aligned text ends 100 px
        // from the edge.
        double marginPx = 100;        // ≈ 36pt
        double x = s.Align switch
        {
            StampAlign.Left => marginPx,
            StampAlign.Right => w - marginPx - ft.WidthIncludingTrailingWhitespace,
            _ => (w - ft.WidthIncludingTrailingWhitespace) / 2,
        };
        double y = marginPt * Scale;      // PDF (y-up) → overlay (y-down)

        var dv = new DrawingVisual();
        using (var dc = dv.RenderOpen())
            dc.DrawText(ft, new Point(x, y));

        // At 96 DPI one WPF unit maps to one pixel, so the w×h bitmap matches the page size
        // computed above.
        var rtb = new System.Windows.Media.Imaging.RenderTargetBitmap(
            w, h, 96, 96, System.Windows.Media.PixelFormats.Pbgra32);
        rtb.Render(dv);
        rtb.Freeze();

        int stride = w * 4;
        var bgra = new byte[stride * h];
        rtb.CopyPixels(bgra, stride, 0);

        var rgb = new byte[w * h * 3];
        var alpha = new byte[w * h];
        // Each step reads 4 BGRA bytes and writes 3 RGB bytes and 1 alpha byte.
        for (int i = 0, o = 0, a = 0; i < bgra.Length; i += 4, o += 3, a++)
        {
            byte b = bgra[i], g = bgra[i + 1], r = bgra[i + 2], al = bgra[i + 3];
            // straight (non-premultiplied) colour for the PDF image XObject
            if (al > 0 && al < 255)
            {
                // Pbgra32 stores colour premultiplied by alpha; dividing undoes that, for example
                // r = 64 with al = 128 gives 64*255/128 = 127. Fully opaque and fully transparent
                // pixels are left as they are.
                r = (byte)Math.Min(255, r * 255 / al);
                g = (byte)Math.Min(255, g * 255 / al);
                b = (byte)Math.Min(255, b * 255 / al);
            }
            rgb[o] = r; rgb[o + 1] = g; rgb[o + 2] = b;
            alpha[a] = al;
        }
        return (w, h, rgb, alpha);
    }

    // ========================================================================
    //  Stamp detection / removal
    // ========================================================================

    public sealed record StampInfo(int Index, string Caption, StampKind Kind);

    public static List<StampInfo> List(byte[] pdf)
    {
        var map = new Dictionary<int, StampInfo>();
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
            foreach (PdfPage page in doc.Pages)
            {
                // Each page's content is treated as an array of stream references, and only
                // dictionaries carrying the tag count as stamps.
                foreach (PdfItem item in (PdfArray)page.Contents)
                {
                    if (item is not PdfReference rr || rr.Value is not PdfDictionary cs) continue;
                    if (!cs.Elements.ContainsKey("/BelvoRio")) continue;
                    int idx = cs.Elements.GetInteger("/BelvoRio");
                    // Only the first stream found for each positive tag is listed; Apply writes
                    // the same caption on every page of one tag.
                    if (idx <= 0 || map.ContainsKey(idx)) continue;
                    string caption = cs.Elements["/BelvoRioLabel"] is PdfString ps ? ps.Value : $"#{idx}";
                    var kind = (StampKind)cs.Elements.GetInteger("/BelvoRioKind");
                    map[idx] = new StampInfo(idx, caption, kind);
                }
            }
        }
        catch { /* best effort */ }
        return map.Values.OrderBy(x => x.Index).ToList();
    }

    /// <summary>Remove the stamp(s) tagged as <paramref name="index"/> (or all
    /// stamps when index &lt;= 0).  The images the stamps referenced stay as
    /// unreferenced objects — harmless.</summary>
    public static byte[] Remove(byte[] pdf, int index)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        foreach (PdfPage page in doc.Pages)
        {
            var arr = (PdfArray)page.Contents;
            PdfArray.ArrayElements els = arr.Elements;
            // Walking backwards keeps indices of not-yet-visited elements valid after RemoveAt.
            for (int i = els.Count - 1; i >= 0; i--)
            {
                if (els[i] is not PdfReference rr || rr.Value is not PdfDictionary cs) continue;
                if (!cs.Elements.ContainsKey("/BelvoRio")) continue;
                int idx = cs.Elements.GetInteger("/BelvoRio");
                // An index of zero or less removes every tagged stream on every page.
                if (index <= 0 || idx == index) els.RemoveAt(i);
            }
        }
        return Save(doc);
    }

    // ------------------------------------------------------------------
    private static int MaxIndex(PdfDocument doc)
    {
        int max = 0;
        foreach (PdfPage page in doc.Pages)
            foreach (PdfItem item in (PdfArray)page.Contents)
            {
                if (item is not PdfReference rr || rr.Value is not PdfDictionary cs) continue;
                if (cs.Elements.ContainsKey("/BelvoRio"))
                    max = Math.Max(max, cs.Elements.GetInteger("/BelvoRio"));
            }
        return max;
    }

    private static byte[] Save(PdfDocument doc)
    {
        using var ms = new MemoryStream();
        // The second argument leaves the memory stream open for ToArray.
        doc.Save(ms, false);
        return ms.ToArray();
    }

    private static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);

    private static Color ParseColorC(string hex)
    {
        // A missing "#" is added; any value that fails to parse, including null, falls back to
        // dark grey #222222.
        try { return (Color)ColorConverter.ConvertFromString(hex.StartsWith('#') ? hex : "#" + hex); }
        catch { return Color.FromRgb(0x22, 0x22, 0x22); }
    }

    internal static PdfDictionary? NewImage(PdfDocument doc, int w, int h, byte[] samples,
                                           string cs, PdfDictionary? smask)
    {
        var dict = new PdfDictionary(doc);
        // Registering the dictionary gives it an object reference, which the /SMask link and the
        // page's XObject entry both need.
        doc.Internals.AddObject(dict);
        dict.Elements["/Type"] = new PdfName("/XObject");
        dict.Elements["/Subtype"] = new PdfName("/Image");
        dict.Elements["/Width"] = new PdfInteger(w);
        dict.Elements["/Height"] = new PdfInteger(h);
        dict.Elements["/ColorSpace"] = new PdfName(cs);
        dict.Elements["/BitsPerComponent"] = new PdfInteger(8);
        if (smask is not null) dict.Elements["/SMask"] = smask.Reference!;
        // Samples are uncompressed 8-bit rows, zlib-compressed here to match the /FlateDecode
        // filter.
        dict.CreateStream(Deflate(samples));
        dict.Elements["/Filter"] = new PdfName("/FlateDecode");
        return dict;
    }

    private static byte[] Deflate(byte[] data)
    {
        using var ms = new MemoryStream();
        // ZLibStream writes the zlib header and checksum that /FlateDecode expects; leaveOpen
        // keeps the memory stream readable once the compressor is disposed.
        using (var z = new System.IO.Compression.ZLibStream(ms, System.IO.Compression.CompressionLevel.Optimal, true))
            z.Write(data, 0, data.Length);
        return ms.ToArray();
    }

    private static readonly System.Text.Encoding Latin1 = System.Text.Encoding.Latin1;
}
