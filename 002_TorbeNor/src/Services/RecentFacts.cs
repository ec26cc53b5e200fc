using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>What a file-manager row says about a document before anyone has opened it: how long it is and what paper, whether it is signed, and whether it has form fields.</summary>
public sealed record RecentFacts(int Pages, string Paper, bool Signed, bool Form)
{
    /// <summary>Most papers named outright. Past two the row names two and then marks that there are more.</summary>
    public const int MaxPapers = 2;

    /// <summary>Distinct paper names of the given sizes in points, first-seen order, at most <see cref="MaxPapers"/> plus a marker that more exist.</summary>
    public static string PaperOf(IEnumerable<(double Width, double Height)> pagesInPoints)
    {
        var names = new List<string>();
        foreach (var page in pagesInPoints)
        {
            // Pages whose size matches no known paper are skipped, so the result can be empty.
            string? name = PaperSizes.IdentifyPoints(page.Width, page.Height)?.Name;
            if (name is not null && !names.Contains(name))
            {
                names.Add(name);
                // Collecting stops at one more than the limit, just enough to know that more
                // exist.
                if (names.Count > MaxPapers)
                {
                    break;
                }
            }
        }

        if (names.Count > MaxPapers)
        {
            return string.Join(" · ", names.Take(MaxPapers)) + " · …";
        }

        return string.Join(" · ", names);
    }

    /// <summary>What a PDF's row says about it; null when it cannot be read (damaged, or locked with a password).</summary>
    public static RecentFacts? Of(byte[] pdf)
        => DocumentInfo.Read(pdf) is { } info ? new RecentFacts(info.Pages, PaperOf(info.PageSizes), LooksSigned(pdf), info.HasForm) : null;

    /// <summary>Whether the raw bytes carry a signature: every signature dictionary names a /ByteRange.</summary>
    public static bool LooksSigned(ReadOnlySpan<byte> pdf) => pdf.IndexOf("/ByteRange"u8) >= 0;

    /// <summary>"1 page" / "n pages".</summary>
    public static string PagesText(int pages) => string.Format(Loc.Instance[pages == 1 ? "rf.page1" : "rf.pages"], pages);
}
