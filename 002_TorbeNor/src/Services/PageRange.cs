/*
 * Converts between typed page lists and zero-based indices: Parse turns text like "1-3,7" into a
 * sorted, duplicate-free index list limited to the page count, and Describe turns indices back
 * into one-based text.
 */
namespace TorbeNor.Services;

/// <summary>Parses human page ranges like "1-3,7,9-12" into zero-based indices.</summary>
public static class PageRange
{
    public static List<int> Parse(string text, int pageCount)
    {
        var set = new SortedSet<int>();
        foreach (var part in (text ?? "").Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries))
        {
            var span = part.Split('-', StringSplitOptions.TrimEntries);
            if (span.Length == 2 && int.TryParse(span[0], out int a) && int.TryParse(span[1], out int b))
            {
                // Reversed ends are accepted, so "5-3" yields pages 3 to 5; the loop starts no
                // lower than 1 and stops at pageCount, so "0-99" on a 10-page document covers
                // pages 1 to 10.
                for (int p = Math.Max(Math.Min(a, b), 1); p <= Math.Min(Math.Max(a, b), pageCount); p++) Add(p);
            }
            else if (int.TryParse(part, out int single))
            {
                Add(single);
            }
        }
        return set.ToList();

        void Add(int oneBased)
        {
            int idx = oneBased - 1;
            if (idx >= 0 && idx < pageCount) set.Add(idx);
        }
    }

    /// <summary>Formats zero-based indices as a compact one-based list, e.g. "1-3, 7".</summary>
    public static string Describe(IEnumerable<int> zeroBased)
    {
        List<int> nums = zeroBased.Distinct().OrderBy(i => i).Select(i => i + 1).ToList();
        if (nums.Count == 0) return "";
        var parts = new List<string>();
        int start = nums[0], prev = nums[0];
        for (int i = 1; i < nums.Count; i++)
        {
            if (nums[i] == prev + 1) { prev = nums[i]; continue; }
            Flush(); start = prev = nums[i];
        }
        Flush();
        return string.Join(", ", parts);

        void Flush()
        {
            // Runs of three or more become a range, while a pair stays separate, so pages 1,2 give
            // "1, 2" but 1,2,3 give "1-3".
            if (prev - start >= 2) parts.Add($"{start}-{prev}");
            else for (int k = start; k <= prev; k++) parts.Add(k.ToString());
        }
    }
}
