using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Adds shapes and pictures to a page's own content (the Edit tab), not as comments: they become
/// part of the page, drawn after what it already draws. Places are in page units (1/96 inch,
/// top-left origin) of the page as shown, whatever its rotation and crop box.
/// </summary>
public static class PageContentWriter
{
    const double Pt = 0.75;

    /// <summary>
    /// <paramref name="pdf"/> with a shape drawn on the page: a rectangle or an ellipse in the box
    /// between the two corners, or a line between the two ends; stroked in <paramref name="stroke"/>
    /// <paramref name="widthPt"/> wide and, for a closed shape, filled when <paramref name="fill"/> is given.
    /// </summary>
    public static byte[] AddShape(byte[] pdf, int pageIndex, ContentShapeKind kind, double x1, double y1, double x2, double y2,
        (byte R, byte G, byte B) stroke, (byte R, byte G, byte B)? fill, double widthPt)
    {
        var sb = new StringBuilder();
        sb.Append($"{Rgb(stroke)} RG {N(widthPt)} w 1 j\n");
        if (fill is { } f) sb.Append($"{Rgb(f)} rg\n");
        return Append(pdf, pageIndex, (height, draw) =>
        {
            double ax = x1 * Pt, ay = height - y1 * Pt, bx = x2 * Pt, by = height - y2 * Pt;
            switch (kind)
            {
                case ContentShapeKind.Line:
                    sb.Append($"{N(ax)} {N(ay)} m {N(bx)} {N(by)} l S\n");
                    break;
                case ContentShapeKind.Ellipse:
                    // Four Bézier quarters, each pulled out by the usual 0.5523 of the radius.
                    double cx = (ax + bx) / 2, cy = (ay + by) / 2, rx = Math.Abs(bx - ax) / 2, ry = Math.Abs(by - ay) / 2, k = 0.5523;
                    sb.Append($"{N(cx + rx)} {N(cy)} m ");
                    sb.Append($"{N(cx + rx)} {N(cy + k * ry)} {N(cx + k * rx)} {N(cy + ry)} {N(cx)} {N(cy + ry)} c ");
                    sb.Append($"{N(cx - k * rx)} {N(cy + ry)} {N(cx - rx)} {N(cy + k * ry)} {N(cx - rx)} {N(cy)} c ");
                    sb.Append($"{N(cx - rx)} {N(cy - k * ry)} {N(cx - k * rx)} {N(cy - ry)} {N(cx)} {N(cy - ry)} c ");
                    sb.Append($"{N(cx + k * rx)} {N(cy - ry)} {N(cx + rx)} {N(cy - k * ry)} {N(cx + rx)} {N(cy)} c h ");
                    sb.Append(fill is null ? "S\n" : "B\n");
                    break;
                default:
                    sb.Append($"{N(Math.Min(ax, bx))} {N(Math.Min(ay, by))} {N(Math.Abs(bx - ax))} {N(Math.Abs(by - ay))} re ");
                    sb.Append(fill is null ? "S\n" : "B\n");
                    break;
            }
            draw(sb.ToString());
        });
    }

    /// <summary>
    /// <paramref name="pdf"/> with a picture drawn into the box at (<paramref name="x"/>, <paramref name="y"/>):
    /// the form <paramref name="form"/> makes in the document over the unit square (a PDF picture's
    /// first page, as <c>PdfPictureForm.EmbedForm</c> makes it). <see cref="InvalidDataException"/>
    /// when it makes none.
    /// </summary>
    public static byte[] AddPicture(byte[] pdf, int pageIndex, Func<PdfDocument, PdfDictionary?> form, double x, double y, double w, double h)
        => Append(pdf, pageIndex, (height, draw) => draw($"{N(w * Pt)} 0 0 {N(h * Pt)} {N(x * Pt)} {N(height - (y + h) * Pt)} cm /Pic Do\n"),
            (doc, target) =>
            {
                var made = form(doc) ?? throw new InvalidDataException();
                var xobjects = target.Resources.Elements.GetDictionary("/XObject");
                if (xobjects is null) target.Resources.Elements["/XObject"] = xobjects = new PdfDictionary(doc);
                string name = "/Pic" + made.Reference!.ObjectNumber;
                xobjects.Elements[name] = made.Reference;
                return name;
            });

    /// <summary>
    /// Appends drawing to the page, written in display points (y up) by <paramref name="write"/>
    /// (given the page's shown height); a transform first takes display space to the page's own.
    /// The page's content stays in q … Q so its graphics state cannot move the new drawing.
    /// <paramref name="resource"/> adds what the drawing names and gives the name "/Pic" stands for.
    /// </summary>
    static byte[] Append(byte[] pdf, int pageIndex, Action<double, Action<string>> write,
        Func<PdfDocument, PdfPage, string>? resource = null)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        if (pageIndex < 0 || pageIndex >= doc.PageCount) throw new ArgumentOutOfRangeException(nameof(pageIndex));
        var page = doc.Pages[pageIndex];
        var space = PageSpace.Of(page);
        // Display space to user space, from where display's origin and unit steps land.
        var (ox, oy) = space.ToUser(0, 0);
        var (ux, uy) = space.ToUser(1, 0);
        var (vx, vy) = space.ToUser(0, 1);
        string drawing = "";
        write(space.DisplayH, s => drawing = s);
        if (resource != null) drawing = drawing.Replace("/Pic ", resource(doc, page) + " ");
        page.Contents.PrependContent().CreateStream(Encoding.ASCII.GetBytes("q\n"));
        page.Contents.AppendContent().CreateStream(Encoding.ASCII.GetBytes(
            $"Q\nq {N(ux - ox)} {N(uy - oy)} {N(vx - ox)} {N(vy - oy)} {N(ox)} {N(oy)} cm\n{drawing}Q\n"));
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }

    static string N(double v) => PdfObjectCopy.Num(v);

    static string Rgb((byte R, byte G, byte B) c) => $"{N(c.R / 255.0)} {N(c.G / 255.0)} {N(c.B / 255.0)}";
}
