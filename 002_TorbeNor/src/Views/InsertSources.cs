using System.IO;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// A file to open or insert, as PDF: a PDF as it is, a picture as a page of its size, an SVG
/// as vector art on a page of its size, an Office file through the Office program installed.
/// </summary>
public static class InsertSources
{
    private static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>How long an Office file may take to convert.</summary>
    public static readonly TimeSpan OfficeTimeout = TimeSpan.FromMinutes(3);

    /// <summary>The file's first bytes say PDF, whatever its name.</summary>
    public static bool LooksLikePdf(string path)
    {
        try
        {
            using var f = File.OpenRead(path);
            var head = new byte[1024];
            int n = f.Read(head, 0, head.Length);
            return PdfPictureForm.LooksLikePdf(head[..n]);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; }
    }

    /// <summary>The file as PDF; <see cref="InvalidDataException"/> for a kind of file that cannot be one.</summary>
    public static byte[] ToPdf(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (ext == ".pdf" || LooksLikePdf(path)) return File.ReadAllBytes(path);
        if (SvgArt.IsSvg(path)) return SvgPage(path);
        if (Pictures.Contains(ext))
        {
            var bytes = File.ReadAllBytes(path);
            if (!SvgArt.LooksLikeSvg(bytes)) return ImagePdfBuilder.FromImages([bytes]);
            // An SVG under a picture's name (a logo saved from the web) is read as one, under the name SvgArt reads.
            var svg = Path.Combine(Path.GetTempPath(), "torbeNor", Guid.NewGuid().ToString("N") + ".svg");
            Directory.CreateDirectory(Path.GetDirectoryName(svg)!);
            File.WriteAllBytes(svg, bytes);
            try { return SvgPage(svg); }
            finally { File.Delete(svg); }
        }
        if (OfficeConvert.KindOf(path) is { } kind && OfficeConvert.Engines(kind) is [var engine, ..])
            return OfficeConvert.ToPdf(path, new OfficeOptions(), engine, OfficeTimeout);
        throw new InvalidDataException(path);
    }

    /// <summary>The file as PDF, or null when it cannot be made one (a mail's attachment of another kind).</summary>
    public static byte[]? ToPdfOrNull(string path)
    {
        try { return ToPdf(path); }
        catch (Exception e) when (e is InvalidDataException or InvalidOperationException or TimeoutException or IOException or NotSupportedException) { return null; }
    }

    /// <summary>The number of pages; <see cref="InvalidDataException"/> for bytes that are no readable PDF.</summary>
    public static int PageCount(byte[] pdf) =>
        DocumentFile.PageCount(pdf) is > 0 and var n ? n : throw new InvalidDataException();

    /// <summary>
    /// An SVG as vector art (<see cref="SvgArt.Compile(string, double)"/>) on a page of its size: its
    /// paths, its opacity as graphics states, its gradients as shadings, its pictures with their masks.
    /// </summary>
    private static byte[] SvgPage(string path)
    {
        if (SvgArt.SizeOf(path) is not { Width: > 0, Height: > 0 } size || SvgArt.Compile(path) is not { } art)
            throw new InvalidDataException(path);
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        double w = size.Width * 0.75, h = size.Height * 0.75;
        (page.Width, page.Height) = (XUnit.FromPoint(w), XUnit.FromPoint(h));
        PdfDictionary Named(IEnumerable<(string Name, PdfItem Item)> items)
        {
            var dict = new PdfDictionary(doc);
            foreach (var (name, item) in items) dict.Elements["/" + name] = item;
            return dict;
        }
        page.Resources.Elements["/ExtGState"] = Named(art.States.Select(s => (s.Name, (PdfItem)Named(
            [("Type", new PdfName("/ExtGState")), ("ca", new PdfReal(s.Fill)), ("CA", new PdfReal(s.Stroke))]))));
        page.Resources.Elements["/Shading"] = Named(art.Shadings.Select(g => (g.Name, (PdfItem)Shading(doc, g, Named))));
        page.Resources.Elements["/XObject"] = Named(art.Images.Select(i => (i.Name, (PdfItem)PageStampService.NewImage(doc, i.Width, i.Height, i.Rgb,
            "/DeviceRGB", PageStampService.NewImage(doc, i.Width, i.Height, i.SMask, "/DeviceGray", null))!.Reference!)));
        // The art spans the unit square: stretched over the page.
        page.Contents.AppendContent().CreateStream(Encoding.Latin1.GetBytes(
            $"q {PdfObjectCopy.Num(w)} 0 0 {PdfObjectCopy.Num(h)} 0 0 cm\n{art.Content}Q\n"));
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }

    /// <summary>
    /// A gradient as an axial or radial shading: its colours from stop to stop, held at the first
    /// and last stop beyond them.
    /// </summary>
    private static PdfDictionary Shading(PdfDocument doc, GradientShading g, Func<IEnumerable<(string, PdfItem)>, PdfDictionary> named)
    {
        PdfArray Numbers(IEnumerable<double> values) => new(doc, values.Select(v => (PdfItem)new PdfReal(v)).ToArray());
        PdfArray Rgb(System.Windows.Media.Color c) => Numbers([c.R / 255.0, c.G / 255.0, c.B / 255.0]);
        PdfDictionary Blend(System.Windows.Media.Color from, System.Windows.Media.Color to) => named(
            [("FunctionType", new PdfInteger(2)), ("Domain", Numbers([0, 1])), ("C0", Rgb(from)), ("C1", Rgb(to)), ("N", new PdfInteger(1))]);
        var stops = g.Stops;
        PdfDictionary function = stops.Count == 1 || stops[^1].Offset <= stops[0].Offset
            ? Blend(stops[0].Color, stops[^1].Color)
            : named([("FunctionType", new PdfInteger(3)), ("Domain", Numbers([stops[0].Offset, stops[^1].Offset])),
                ("Functions", new PdfArray(doc, stops.Zip(stops.Skip(1), (a, b) => (PdfItem)Blend(a.Color, b.Color)).ToArray())),
                ("Bounds", Numbers(stops.Skip(1).SkipLast(1).Select(s => s.Offset))),
                ("Encode", Numbers(stops.Skip(1).SelectMany(_ => new[] { 0.0, 1.0 })))]);
        return named([("ShadingType", new PdfInteger(g.Radial ? 3 : 2)), ("ColorSpace", new PdfName("/DeviceRGB")),
            ("Coords", Numbers(g.Coords)), ("Function", function), ("Extend", new PdfArray(doc, new PdfBoolean(true), new PdfBoolean(true)))]);
    }
}
