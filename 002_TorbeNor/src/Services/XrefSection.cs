using System.Text;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>
/// The cross-reference section and trailer that close an incremental update: a classic table,
/// or a cross-reference stream when the file's last section is one, so the update matches the
/// file it extends.
/// </summary>
public static class XrefSection
{
    /// <summary>
    /// Appends the section for the objects in <paramref name="offsets"/> (object number → file
    /// offset) to <paramref name="sb"/>, whose text starts at file offset
    /// <paramref name="baseLen"/>, then the trailer, startxref and %%EOF. <paramref name="size"/>
    /// is the first unused object number; <paramref name="prevXref"/> the offset of the section
    /// before.
    /// </summary>
    public static void Append(StringBuilder sb, int baseLen, IReadOnlyDictionary<int, int> offsets, int size,
        int rootNum, int prevXref, string? idArray, string? infoRef, bool asStream)
    {
        var all = new SortedDictionary<int, int>(offsets.ToDictionary(p => p.Key, p => p.Value));
        size = Math.Max(size, all.Count == 0 ? 0 : all.Keys.Max() + 1);
        string tail = $"/Root {rootNum} 0 R /Prev {prevXref}"
                      + (infoRef != null ? $" /Info {infoRef}" : "")
                      + (idArray != null ? $" /ID {idArray}" : "");
        int xrefAt = baseLen + sb.Length;
        if (!asStream)
        {
            sb.Append("xref\n");
            foreach (var run in Runs(all.Keys))
            {
                sb.Append(run[0]).Append(' ').Append(run.Count).Append('\n');
                // Each entry is exactly 20 bytes: ten-digit offset, generation, 'n', CR LF.
                foreach (int n in run) sb.Append(all[n].ToString("D10")).Append(" 00000 n\r\n");
            }
            sb.Append("trailer\n<< /Size ").Append(size).Append(' ').Append(tail).Append(" >>\n");
        }
        else
        {
            // The stream is an object of its own, numbered after everything else.
            int self = size++;
            all[self] = xrefAt;
            var data = new List<byte>();
            var index = new StringBuilder();
            foreach (var run in Runs(all.Keys))
            {
                index.Append(run[0]).Append(' ').Append(run.Count).Append(' ');
                foreach (int n in run)
                {
                    int o = all[n];
                    data.AddRange([1, (byte)(o >> 24), (byte)(o >> 16), (byte)(o >> 8), (byte)o, 0, 0]);
                }
            }
            sb.Append(self).Append(" 0 obj\n<< /Type /XRef /Size ").Append(size).Append(' ').Append(tail)
              .Append(" /Index [").Append(index.ToString().Trim()).Append("] /W [1 4 2] /Length ").Append(data.Count)
              .Append(" >>\nstream\n").Append(Encoding.Latin1.GetString(data.ToArray())).Append("\nendstream\nendobj\n");
        }
        sb.Append("startxref\n").Append(xrefAt).Append("\n%%EOF\n");
    }

    /// <summary>Consecutive object numbers grouped, since each subsection covers one run.</summary>
    static List<List<int>> Runs(IEnumerable<int> sorted)
    {
        var runs = new List<List<int>>();
        foreach (int n in sorted)
            if (runs.Count > 0 && runs[^1][^1] == n - 1) runs[^1].Add(n);
            else runs.Add([n]);
        return runs;
    }

    /// <summary>The newest trailer's /Info reference ("N G R"), or null.</summary>
    public static string? InfoRef(string all)
    {
        var m = Regex.Matches(all, @"/Info\s+(\d+\s+\d+\s+R)");
        return m.Count > 0 ? m[^1].Groups[1].Value : null;
    }

    /// <summary>Whether the section at <paramref name="offset"/> is a cross-reference stream rather than a table.</summary>
    public static bool IsStreamAt(string all, int offset)
    {
        int i = offset;
        while (i < all.Length && RevisionHistory.IsWhitespace(all[i])) i++;
        return i < all.Length && !all.AsSpan(i).StartsWith("xref", StringComparison.Ordinal);
    }
}
