using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Reads the names a font carries - the name table shared by TrueType fonts and the fonts that
/// Embedded OpenType blocks wrap.
/// </summary>
public static class Eot
{
    /// <summary>
    /// The font's name record <paramref name="nameId"/> (1 family, 2 style, 4 full name, 6 PostScript
    /// name, 16 typographic family, …). Windows Unicode records in US English come first, then any
    /// other Windows Unicode record, then a Macintosh Roman one. Null when the font has no such name.
    /// </summary>
    public static string? Name(byte[] font, int nameId)
        => FontLicense.OffsetOf(font, "name") is { } t ? NameIn(font, t, nameId) : null;

    /// <summary>The same, from a name table that starts at <paramref name="t"/> in <paramref name="font"/>.</summary>
    internal static string? NameIn(byte[] font, int t, int nameId)
    {
        try
        {
            int count = U16(font, t + 2), storage = t + U16(font, t + 4);
            string? best = null;
            int bestRank = int.MaxValue;
            for (int i = 0; i < count; i++)
            {
                int r = t + 6 + 12 * i;
                int platform = U16(font, r), encoding = U16(font, r + 2), language = U16(font, r + 4);
                if (U16(font, r + 6) != nameId) continue;
                int rank = platform == 3 && encoding is 1 or 10 ? (language == 0x409 ? 0 : 1)
                         : platform == 0 ? 2
                         : platform == 1 && encoding == 0 ? 3 : int.MaxValue;
                if (rank >= bestRank) continue;
                int len = U16(font, r + 8), at = storage + U16(font, r + 10);
                if (at + len > font.Length) continue;
                // ระเบียนของ Windows และ Unicode เป็น UTF-16 big-endian; ของ Mac เป็นไบต์เดี่ยว
                string text = rank == 3 ? Encoding.Latin1.GetString(font, at, len)
                                        : Encoding.BigEndianUnicode.GetString(font, at, len);
                text = text.TrimEnd('\0').Trim();
                if (text.Length == 0) continue;
                best = text;
                bestRank = rank;
            }
            return best;
        }
        catch (IndexOutOfRangeException) { return null; }
    }

    private static int U16(byte[] d, int o) => d[o] << 8 | d[o + 1];
}
