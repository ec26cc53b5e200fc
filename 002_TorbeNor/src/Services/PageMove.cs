using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Pages moved to another place in the document (the thumbnails dragged): their new order, the
/// file with its pages in it, and what belongs to each page (its comments) carried along.
/// </summary>
public static class PageMove
{
    /// <summary>
    /// The new order, as the old place (from 0) of each page in turn, once the pages
    /// <paramref name="moving"/> go, in their own order, before the page <paramref name="before"/>
    /// (<paramref name="count"/> for the end).
    /// </summary>
    public static int[] Order(int count, IEnumerable<int> moving, int before)
    {
        var moved = moving.Where(i => i >= 0 && i < count).Distinct().Order().ToList();
        var rest = Enumerable.Range(0, count).Except(moved).ToList();
        // The place is counted among the pages that stay, so dropping a page just below itself leaves it where it was.
        rest.InsertRange(rest.Count(i => i < before), moved);
        return [.. rest];
    }

    /// <summary>True when the order moves any page.</summary>
    public static bool Changes(IReadOnlyList<int> order) => order.Where((old, i) => old != i).Any();

    /// <summary>
    /// <paramref name="pdf"/> with its pages in <paramref name="order"/> (each keeping its own
    /// dictionary, so links and bookmarks still reach it), and <paramref name="marks"/>, one for
    /// each page, in the same order.
    /// </summary>
    public static (byte[] Pdf, List<T> Marks) Apply<T>(byte[] pdf, IReadOnlyList<T> marks, IReadOnlyList<int> order)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        if (order.Count != doc.PageCount || marks.Count != doc.PageCount || order.Distinct().Count() != order.Count)
            throw new ArgumentException("The order must name each page of the document once.", nameof(order));
        var pages = Enumerable.Range(0, doc.PageCount).Select(i => doc.Pages[i]).ToList();
        for (int i = 0; i < order.Count; i++)
        {
            int now = i;
            while (!ReferenceEquals(doc.Pages[now], pages[order[i]])) now++;
            if (now != i) doc.Pages.MovePage(now, i);
        }
        using var output = new MemoryStream();
        doc.Save(output, false);
        return (output.ToArray(), order.Select(i => marks[i]).ToList());
    }
}
