using System.IO;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Puts <see cref="OcrLine"/>s over a page's image, where a person reading the
/// scan sees the scan and Ctrl+F / copy / download see the text.
///
/// The text is invisible (Tr 3). Stamping it would put a legible duplicate of
/// every scan on top of the scan, and nothing in the court bundle needs that.
/// </summary>
public static class OcrTextLayer
{
    private const string Face = "Tahoma";

    /// <summary>
    /// Returns <paramref name="original"/> with each page's recognised text laid
    /// over it, invisibly. Line positions are in PDF points, as ReadPage gives
    /// them; <paramref name="pagePng"/> supplies page i, at <paramref name="dpi"/>, for
    /// when the original can't be edited and the best left to do is draw the scan
    /// back under the text rather than give the caller nothing at all.
    /// </summary>
    public static byte[] Apply(byte[] original,
                               IReadOnlyList<List<OcrLine>> lines,
                               Func<int, byte[]> pagePng,
                               int dpi)
    {
        PdfFontSetup.Ensure();

        PdfDocument source;
        try
        {
            // Opening for Modify keeps the original scan and its objects, so only the text is
            // added on top.
            source = PdfReader.Open(new MemoryStream(original), PdfDocumentOpenMode.Modify);
            // The OCR lines are indexed by page; if the counts differ the overlay would go on the
            // wrong pages, so this goes to the fallback instead.
            if (source.PageCount != lines.Count)
                throw new InvalidDataException("page count changed");
        }
        catch
        {
            // Encrypted, linearised, or something PdfSharp won't take: fall back to
            // the picture behind the text. The file gets bigger; it still reads and
            // still searches.
            return OnPictures(lines, pagePng, dpi);
        }

        using (source)
        {
            for (int i = 0; i < lines.Count; i++)
                Overlay(source.Pages[i], lines[i]);
            using var ms = new MemoryStream();
            source.Save(ms);
            return ms.ToArray();
        }
    }

    private static byte[] OnPictures(IReadOnlyList<List<OcrLine>> lines, Func<int, byte[]> pagePng, int dpi)
    {
        using var doc = new PdfDocument();
        for (int i = 0; i < lines.Count; i++)
        {
            byte[] png = pagePng(i);
            var page = doc.AddPage();
            using (var ms = new MemoryStream(png, 0, png.Length, writable: false, publiclyVisible: true))
            using (var img = XImage.FromStream(ms))
            {
                // Sizes the page from pixels at the given dpi: 2550 px at 300 dpi gives 612
                // points.
                page.Width = XUnit.FromPoint(img.PixelWidth * 72.0 / dpi);
                page.Height = XUnit.FromPoint(img.PixelHeight * 72.0 / dpi);
                using var gfx = XGraphics.FromPdfPage(page);
                gfx.DrawImage(img, 0, 0, page.Width.Point, page.Height.Point);
            }
            Overlay(page, lines[i]);
        }
        using var ms2 = new MemoryStream();
        doc.Save(ms2);
        return ms2.ToArray();
    }

    internal static void Overlay(PdfPage page, IReadOnlyList<OcrLine> lines)
    {
        // PdfSharp renders text relative to the pre-rotation box. Left alone it
        // happily draws onto a /Rotate page with a fixed offset, so a sideways
        // scan comes out with its text floating beside the lines it describes.
        // Put the page upright for the drawing, then restore it; the scan under
        // our text was drawn axis-aligned already, and stays that way.
        int turn = ((page.Rotate % 360) + 360) % 360;
        double boxW = page.MediaBox.Width, boxH = page.MediaBox.Height;
        // Nonzero when MediaBox and the page height disagree; every y is shifted by this so the
        // text lines up with the box bottom.
        double boxOriginY = boxH - page.Height.Point;    // MediaBox bottom within the unrotated content space
        if (turn != 0) page.Rotate = 0;

        // Existing content streams are counted first, so that only the streams this drawing adds
        // are made invisible afterwards.
        int fromIndex = ((PdfArray)page.Contents).Elements.Count;
        using (var gfx = XGraphics.FromPdfPage(page, XGraphicsPdfPageOptions.Append))
        {
            foreach (var ln in lines)
            {
                // Blank or zero-size lines are skipped; they would give a zero or infinite
                // horizontal scale.
                if (string.IsNullOrWhiteSpace(ln.Text) || ln.Width <= 0 || ln.Height <= 0) continue;

                int linesTurn = ln.Turn is 90 or 270 ? ln.Turn : 0;           // only quarter turns of the line itself
                double sysW = linesTurn == 0 ? ln.Width : ln.Height;          // the line's own width, before turning
                double sysH = linesTurn == 0 ? ln.Height : ln.Width;
                // The font size is never below 4 points; a 20-unit-tall line gives 14.4.
                double size = Math.Max(4, sysH * 0.72);                       // ≈ ascender height, the bounding box's measure
                var font = new XFont(Face, size, XFontStyleEx.Regular,
                                     new XPdfFontOptions(PdfFontEncoding.Unicode));
                var m = gfx.MeasureString(ln.Text, font);
                // Stretches the text sideways to match the box width: a 300-wide box with text
                // measuring 250 gives a scale of 1.2.
                double hScale = m.Width > 0 ? sysW / m.Width : 1;              // fit the line's word span exactly

                // The baseline sits near the bottom of the bounding box. Nudge it
                // in and the letters land over the scan's own, which is what a
                // selection-highlight reads as.
                var (bx, by) = linesTurn switch
                {
                    90 => (ln.X1 - sysH * 0.8, ln.Y0),
                    270 => (ln.X0 + sysH * 0.8, ln.Y1),
                    _ => (ln.X0, ln.Y0 + sysH * 0.8),
                };
                gfx.Save();
                // Maps page-upright coordinates into the unrotated box: at 90, x takes the old y
                // and y becomes boxH minus x, and the text turns -90 to match.
                var (lx, ly, rot) = turn switch
                {
                    90 => (by, boxH - bx, -90d),
                    180 => (boxW - bx, boxH - by, 180d),
                    270 => (boxW - by, bx, 90d),
                    _ => (bx, by, 0d),
                };
                rot += linesTurn;
                gfx.TranslateTransform(lx, ly - boxOriginY);
                if (rot % 360 != 0) gfx.RotateTransform(rot);
                gfx.ScaleTransform(hScale, 1);
                gfx.DrawString(ln.Text, font, XBrushes.Black, 0, 0);
                gfx.Restore();
            }
        }

        // Puts the page's rotation back to what it was, so viewers still show it the same way.
        if (turn != 0) page.Rotate = turn;

        // 3 Tr goes on its own content stream: sharing one with q/Q or with another
        // BT/ET pair carries the render mode past our block, and then the scan inside
        // that same q/Q — which is, in practice, the whole page — is drawn invisible
        // and the output shows nothing at all.
        for (int i = fromIndex; i < ((PdfArray)page.Contents).Elements.Count; i++)
            if (((PdfArray)page.Contents).Elements.GetObject(i) is PdfDictionary one && one.Stream is not null)
                MakeInvisible(one);
    }

    /// <summary>
    /// Puts 3 Tr after every standalone BT. 3 Tr is "neither fill nor stroke"
    /// and nothing covers the text, so the scan behind it is what you see.
    /// </summary>
    internal static void MakeInvisible(PdfDictionary contentStream)
    {
        // UnfilteredValue, not Stream.Value: the stream may be compressed, and BT
        // has to be found in the decoded bytes.
        byte[] bytes = contentStream.Stream.UnfilteredValue;
        // Latin1 maps each byte to exactly one char and back, so binary bytes in the stream come
        // through the round trip unchanged.
        string text = System.Text.Encoding.Latin1.GetString(bytes);
        if (!text.Contains("BT")) return;      // nothing changed, so leave the stream exactly as saved

        // Matches BT only as a whole operator, not inside a name like "ABT", and adds 3 Tr after
        // each one.
        text = System.Text.RegularExpressions.Regex.Replace(text, @"(?<![A-Za-z])BT(?![A-Za-z])", "BT\n3 Tr");
        contentStream.Stream.Value = System.Text.Encoding.Latin1.GetBytes(text);
        // The filter described the original bytes; the new value is stored unfiltered.
        contentStream.Elements.Remove(PdfDictionary.PdfStream.Keys.Filter);
        contentStream.Elements.Remove(PdfDictionary.PdfStream.Keys.DecodeParms);
    }
}
