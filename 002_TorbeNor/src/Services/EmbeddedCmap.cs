namespace TorbeNor.Services;

/// <summary>Writes the character map of a font built for embedding.</summary>
internal static class EmbeddedCmap
{
    /// <summary>
    /// A cmap table with one Windows Unicode BMP (3,1) format 4 subtable mapping each character to
    /// its glyph. Runs of consecutive characters with consecutive glyphs share a segment through
    /// idDelta, so no glyph index array is needed; the closing 0xFFFF segment is always there.
    /// </summary>
    public static byte[] Format4(Dictionary<char, int> map)
    {
        var codes = map.Keys.Where(c => c != '\uFFFF').OrderBy(c => c).ToList();
        var segments = new List<(int Start, int End, int Delta)>();
        foreach (char c in codes)
        {
            int delta = (map[c] - c) & 0xFFFF;
            // A character extends the last segment when it follows it and keeps the same delta.
            if (segments.Count > 0 && segments[^1].End == c - 1 && segments[^1].Delta == delta)
                segments[^1] = (segments[^1].Start, c, delta);
            else
                segments.Add((c, c, delta));
        }
        segments.Add((0xFFFF, 0xFFFF, 1));

        int n = segments.Count, length = 16 + 8 * n;
        var t = new byte[12 + length];
        W16(t, 0, 0);                                     // cmap version
        W16(t, 2, 1);                                     // one subtable
        W16(t, 4, 3); W16(t, 6, 1);                       // Windows, Unicode BMP
        W32(t, 8, 12);                                    // its offset
        int s = 12, pow = 1, log = 0;
        while (pow * 2 <= n) { pow *= 2; log++; }
        W16(t, s, 4);
        W16(t, s + 2, length);
        W16(t, s + 4, 0);                                 // language
        W16(t, s + 6, n * 2);                             // segCountX2
        W16(t, s + 8, pow * 2);                           // searchRange
        W16(t, s + 10, log);                              // entrySelector
        W16(t, s + 12, n * 2 - pow * 2);                  // rangeShift
        int ends = s + 14, starts = ends + 2 * n + 2, deltas = starts + 2 * n, ranges = deltas + 2 * n;
        for (int i = 0; i < n; i++)
        {
            W16(t, ends + 2 * i, segments[i].End);
            W16(t, starts + 2 * i, segments[i].Start);
            W16(t, deltas + 2 * i, segments[i].Delta);
            W16(t, ranges + 2 * i, 0);                    // glyphs come from idDelta alone
        }
        return t;
    }

    private static void W16(byte[] b, int o, int v) { b[o] = (byte)(v >> 8); b[o + 1] = (byte)v; }
    private static void W32(byte[] b, int o, uint v)
    {
        b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v;
    }
}
