using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// A PDF's bookmarks (its outline): read as a tree of titles and places, and written back.
/// </summary>
public static class PdfBookmarks
{
    /// <summary>A bookmark: its title, the page it goes to (from 0, -1 for none) and how far down it, in points from the top.</summary>
    public sealed record Bookmark(string Title, int PageIndex, double TopPt, IReadOnlyList<Bookmark> Children);

    /// <summary>The bookmarks, in order; empty for a file without them or one that cannot be read.</summary>
    public static List<Bookmark> Read(byte[] pdf)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
            return doc.Outlines.Select(o => From(doc, o)).ToList();
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or PdfReaderException or NotImplementedException) { return []; }
    }

    private static Bookmark From(PdfDocument doc, PdfSharp.Pdf.PdfOutline o)
    {
        var page = o.DestinationPage;
        int index = -1;
        for (int i = 0; page != null && i < doc.PageCount; i++)
            if (ReferenceEquals(doc.Pages[i], page)) { index = i; break; }
        double top = index >= 0 && o.Top is { } t ? Math.Max(0, page!.Height.Point - t) : 0;
        return new Bookmark(o.Title, index, top, o.Outlines.Select(c => From(doc, c)).ToList());
    }

    /// <summary><paramref name="pdf"/> with <paramref name="bookmarks"/> as its whole outline.</summary>
    public static byte[] Write(byte[] pdf, IReadOnlyList<Bookmark> bookmarks)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        doc.Outlines.Clear();
        void Add(PdfOutlineCollection into, Bookmark b)
        {
            if (b.PageIndex < 0 || b.PageIndex >= doc.PageCount) return;
            var page = doc.Pages[b.PageIndex];
            var o = into.Add(b.Title, page, true);
            o.PageDestinationType = PdfPageDestinationType.Xyz;
            o.Top = page.Height.Point - b.TopPt;
            foreach (var child in b.Children) Add(o.Outlines, child);
        }
        foreach (var b in bookmarks) Add(doc.Outlines, b);
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
