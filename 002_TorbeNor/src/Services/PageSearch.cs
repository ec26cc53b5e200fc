using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// One place the text searched for stands: its page (from 0), where it runs in the page's text,
/// its boxes in page units (one a line it runs over) and the words around it, for the hits list.
/// </summary>
internal sealed record SearchHit(int PageIndex, int Start, int Length, IReadOnlyList<PdfiumNative.RectDip> Boxes, string Context);

/// <summary>
/// Finds text in the pages as PDFium reads them (<see cref="PageChars"/>). Case does not count,
/// and a run of white space (a line break, a made-up space) matches any other, so a phrase broken
/// over two lines is still found.
/// </summary>
internal static class PageSearch
{
    /// <summary>How many characters of the page's text the hits list shows on each side of a hit.</summary>
    private const int ContextChars = 24;

    /// <summary>Every hit of <paramref name="query"/> in the pages, in page order and in reading order within a page.</summary>
    public static List<SearchHit> Find(IEnumerable<PageChars> pages, string query)
    {
        var hits = new List<SearchHit>();
        var (needle, _) = Fold(query);
        needle = needle.Trim();
        if (needle.Length == 0) return hits;
        foreach (var page in pages.OrderBy(p => p.Index))
        {
            var (text, map) = Fold(page.Text);
            // Hits do not overlap: the next search starts after the last hit.
            for (int at = text.IndexOf(needle, StringComparison.Ordinal); at >= 0;
                 at = text.IndexOf(needle, at + needle.Length, StringComparison.Ordinal))
            {
                int start = map[at], end = map[at + needle.Length - 1] + 1;
                hits.Add(new SearchHit(page.Index, start, end - start, page.BoxesOf(start, end - start), ContextOf(page.Text, start, end)));
            }
        }
        return hits;
    }

    /// <summary>The text in lower case with each run of white space as one space, and where each of its characters stands in the original.</summary>
    private static (string Text, int[] Map) Fold(string text)
    {
        var folded = new StringBuilder(text.Length);
        var map = new List<int>(text.Length);
        for (int i = 0; i < text.Length; i++)
        {
            char c = text[i];
            if (char.IsWhiteSpace(c) || c == '\0')
            {
                if (folded.Length > 0 && folded[^1] == ' ') continue;
                c = ' ';
            }
            else c = char.ToLowerInvariant(c);
            folded.Append(c);
            map.Add(i);
        }
        return (folded.ToString(), map.ToArray());
    }

    /// <summary>The hit with the words around it on one line, "…" where the page's text goes on.</summary>
    private static string ContextOf(string text, int start, int end)
    {
        int from = Math.Max(0, start - ContextChars), to = Math.Min(text.Length, end + ContextChars);
        string around = string.Join(' ', text[from..to].Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        return (from > 0 ? "…" : "") + around + (to < text.Length ? "…" : "");
    }
}
