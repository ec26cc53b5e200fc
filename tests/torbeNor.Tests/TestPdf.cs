using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;

namespace TorbeNor.Tests;

/// <summary>The PDFs the tests work on, made here with a standard font.</summary>
internal static class TestPdf
{
    /// <summary>Paper sizes, in points.</summary>
    internal static readonly (double W, double H) Letter = (612, 792), A4 = (595, 842);

    /// <summary>US Letter pages, one for each content stream.</summary>
    internal static byte[] Pdf(params string[] pages) => Pdf(null, pages);

    /// <summary>US Letter pages, one for each content stream; <c>more</c> changes the document before it is saved.</summary>
    internal static byte[] Pdf(Action<PdfDocument>? more, params string[] pages) => Pdf(more, [.. pages.Select(_ => Letter)], pages);

    /// <summary>
    /// The tests' PDF: a page of each size (points), drawn by the content stream at its place in <c>pages</c>,
    /// where /F1 is Helvetica, /F2 Helvetica-Bold and /Im1 a grey 2x2 picture; the pages past them are blank.
    /// <c>more</c> changes the document before it is saved (its title, a page turned, …).
    /// </summary>
    internal static byte[] Pdf(Action<PdfDocument>? more, (double W, double H)[] sizes, params string[] pages)
    {
        using var doc = new PdfDocument();
        PdfReference Font(string name)
        {
            var font = new PdfDictionary(doc);
            font.Elements["/Type"] = new PdfName("/Font");
            font.Elements["/Subtype"] = new PdfName("/Type1");
            font.Elements["/BaseFont"] = new PdfName(name);
            doc.Internals.AddObject(font);
            return font.Reference!;
        }
        var (regular, bold) = (Font("/Helvetica"), Font("/Helvetica-Bold"));
        var image = new PdfDictionary(doc);
        image.Elements["/Type"] = new PdfName("/XObject");
        image.Elements["/Subtype"] = new PdfName("/Image");
        image.Elements["/Width"] = new PdfInteger(2);
        image.Elements["/Height"] = new PdfInteger(2);
        image.Elements["/ColorSpace"] = new PdfName("/DeviceGray");
        image.Elements["/BitsPerComponent"] = new PdfInteger(8);
        image.CreateStream([40, 90, 140, 200]);
        doc.Internals.AddObject(image);
        for (int i = 0; i < sizes.Length; i++)
        {
            var page = doc.AddPage();
            (page.Width, page.Height) = (PdfSharp.Drawing.XUnit.FromPoint(sizes[i].W), PdfSharp.Drawing.XUnit.FromPoint(sizes[i].H));
            if (i >= pages.Length) continue;
            var resources = new PdfDictionary(doc);
            resources.Elements["/Font"] = new PdfDictionary(doc) { Elements = { ["/F1"] = regular, ["/F2"] = bold } };
            resources.Elements["/XObject"] = new PdfDictionary(doc) { Elements = { ["/Im1"] = image.Reference } };
            page.Elements["/Resources"] = resources;
            var stream = new PdfDictionary(doc);
            stream.CreateStream(System.Text.Encoding.Latin1.GetBytes(pages[i]));
            doc.Internals.AddObject(stream);
            page.Elements["/Contents"] = stream.Reference;
        }
        more?.Invoke(doc);
        using var output = new MemoryStream();
        doc.Save(output);
        return output.ToArray();
    }

    /// <summary>A line of text in /F1 at 12 points, an inch in from the left and <paramref name="y"/> up.</summary>
    internal static string Line(double y, string text) => $"BT /F1 12 Tf 72 {y} Td ({text}) Tj ET\n";

    /// <summary>A square annotation at (10, 20)–(60, 50) on each page, named after its page (p1, p2, …).</summary>
    internal static void Squares(PdfDocument doc)
    {
        for (int i = 0; i < doc.PageCount; i++)
        {
            var square = new PdfDictionary(doc);
            square.Elements["/Subtype"] = new PdfName("/Square");
            square.Elements["/NM"] = new PdfString("p" + (i + 1));
            square.Elements["/Rect"] = Numbers(doc, 10, 20, 60, 50);
            doc.Internals.AddObject(square);
            doc.Pages[i].Elements["/Annots"] = new PdfArray(doc, square.Reference!);
        }
    }

    /// <summary>The numbers as a PDF array of reals.</summary>
    internal static PdfArray Numbers(PdfDocument doc, params double[] n) => new(doc, n.Select(v => (PdfItem)new PdfReal(v)).ToArray());
}
