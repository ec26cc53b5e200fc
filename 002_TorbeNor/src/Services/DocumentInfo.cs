using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// What a PDF says about itself: its document information (title, author, …, dates), its
/// version, its pages and their sizes, and whether it holds a form. The document-properties
/// window shows it; the recent list takes its pages, paper and form from it.
/// </summary>
public sealed record DocumentInfo(
    string Title, string Author, string Subject, string Keywords, string Creator, string Producer,
    DateTime? Created, DateTime? Modified, string Version,
    IReadOnlyList<(double Width, double Height)> PageSizes, bool HasForm)
{
    public int Pages => PageSizes.Count;

    /// <summary>The PDF read; null when PDFsharp cannot open it (damaged, or locked with a password).</summary>
    public static DocumentInfo? Read(byte[] pdf)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
            var info = doc.Info;
            DateTime? Date(string key) => info.Elements.GetDateTime(key, DateTime.MinValue) is var d && d > DateTime.MinValue ? d : null;
            // Sizes as the page is shown: a page turned a quarter shows its width as its height.
            var sizes = doc.Pages.Cast<PdfPage>()
                .Select(p => p.Rotate % 180 == 0 ? (p.Width.Point, p.Height.Point) : (p.Height.Point, p.Width.Point))
                .ToList();
            return new DocumentInfo(info.Title, info.Author, info.Subject, info.Keywords, info.Creator, info.Producer,
                Date("/CreationDate"), Date("/ModDate"), $"{doc.Version / 10}.{doc.Version % 10}", sizes,
                doc.Internals.Catalog.Elements.ContainsKey("/AcroForm"));
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or PdfReaderException or FormatException or ArgumentException)
        {
            return null;
        }
    }
}
