using System.IO;

namespace TorbeNor.Services;

/// <summary>
/// Pure pairing math for the paired-mode compare view, kept free of WPF and
/// window state. One visual "row" can be: a left page only, a right page only,
/// or a left/right pair produced by applying the offset on top of the base
/// pairing.
/// </summary>
public static class ComparePairing
{
    /// <summary>
    /// Language suffixes are written as two letters ("Name_en.pdf",
    /// "Name_th.pdf"). Restricting the allow-list keeps "Contract_v2.pdf" /
    /// "Invoice_Final.pdf" from looking like a language tag and pairing the
    /// wrong files.
    /// </summary>
    private static readonly HashSet<string> LanguageTags = new(StringComparer.OrdinalIgnoreCase)
    {
        "en", "th", "zh", "ja", "ko", "vi", "lo", "my", "km", "ms", "id",
        "fr", "de", "es", "ru", "ar",
    };

    /// <summary>Splits a file stem into (identity, languageTag):
    /// 1) strip a "Windows-style duplicate" suffix " (1)"/" (2)", then
    /// 2) strip a trailing "_XX" only when XX is a known language tag.</summary>
    public static (string Identity, string Language) SplitName(string path)
    {
        string stem;
        try { stem = Path.GetFileNameWithoutExtension(path ?? "") ?? ""; }
        catch { stem = ""; }
        if (stem.Length == 0) return ("", "");

        // The duplicate suffix is stripped only when the stem ends in ")" and the parentheses hold
        // at least one character, all digits, so "Report (draft)" stays whole.
        int lt = stem.LastIndexOf(')');
        if (lt == stem.Length - 1)
        {
            int lp = stem.LastIndexOf(" (", StringComparison.Ordinal);
            if (lp > 0 && lt - lp > 2)
            {
                bool digits = true;
                for (int i = lp + 2; i < lt; i++)
                    if (!char.IsDigit(stem[i])) { digits = false; break; }
                if (digits) stem = stem.Substring(0, lp);
            }
        }
        // Length above 3 keeps at least one identity character, so "_en" alone is never split into
        // an empty identity.
        if (stem.Length > 3 && stem[stem.Length - 3] == '_')
        {
            string tail = stem.Substring(stem.Length - 2);
            if (LanguageTags.Contains(tail))
                return (stem.Substring(0, stem.Length - 3), tail.ToLowerInvariant());
        }
        return (stem, "");
    }

    /// <summary>
    /// The equal-named, different-language variant of <paramref name="leftPath"/>
    /// among <paramref name="candidates"/>, or null if there isn't one.
    /// </summary>
    public static string? LanguageSibling(string leftPath, IEnumerable<string> candidates)
    {
        var (id, lang) = SplitName(leftPath);
        if (id.Length == 0) return null;                      // nothing to be even partially equal to
        foreach (var c in candidates)
        {
            if (c == null) continue;
            // The left file itself is skipped, compared case-insensitively to match Windows path
            // rules.
            if (string.Equals(c, leftPath, StringComparison.OrdinalIgnoreCase)) continue;
            var (cid, clang) = SplitName(c);
            if (cid.Length == 0) continue;
            if (!string.Equals(cid, id, StringComparison.OrdinalIgnoreCase)) continue;
            // Two files both with an EMPTY language tag (e.g. "Name.pdf"
            // vs "Name (1).pdf", both split to ("Name", "")) are just the
            // same thing saved twice, NOT a second language.
            if (clang.Length == 0 && lang.Length == 0) continue;
            if (string.Equals(clang, lang, StringComparison.OrdinalIgnoreCase)) continue; // "same language" = not a sibling (a duplicate, not another language)
            return c;
        }
        return null;
    }

    /// <summary>
    /// Rows are numbered so row 0 is left page 0 when the offset is zero or positive; a negative
    /// offset pulls the first row back, e.g. offset -2 gives first row -2 so right pages 0 and 1
    /// get rows of their own.
    /// </summary>
    public static int FirstRow(int offset) => Math.Min(0, -offset);

    public static int RowCount(int leftCount, int rightCount, int offset)
    {
        if (leftCount <= 0 && rightCount <= 0) return 0;
        int firstRow = FirstRow(offset);
        // The last row is whichever side runs out later; e.g. 5 left, 3 right, offset -2 gives
        // max(4, 4) = 4, and with first row -2 that is 7 rows.
        int lastRow = Math.Max(leftCount - 1, rightCount - 1 - offset);
        return Math.Max(0, lastRow - firstRow + 1);
    }

    public static (int LeftPage, int RightPage) Pair(int row, int leftCount, int rightCount, int offset)
    {
        // Page indexes outside a side's range come back as -1, meaning that side of the row is
        // blank.
        int lp = FirstRow(offset) + row;
        int left = (lp >= 0 && lp < leftCount) ? lp : -1;
        int rp = lp + offset;
        int right = (rp >= 0 && rp < rightCount) ? rp : -1;
        return (left, right);
    }

    /// <summary>
    /// Inverse of Pair for the left side, so a left page keeps its row index under any offset.
    /// </summary>
    public static int RowOfLeftPage(int leftPage, int offset) => leftPage - FirstRow(offset);
}
