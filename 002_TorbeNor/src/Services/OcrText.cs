using System;
using System.Linq;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Text hygiene for OCR output: decides whether a recognised fragment can
/// stand as a line of its own, and strips control characters from
/// recognised text.
/// </summary>
public static class OcrText
{
    /// <summary>
    /// Whether <paramref name="text"/> is worth keeping as a text line once
    /// trimmed: any 2+ char string is, a lone letter or digit is too, but a
    /// lone Thai vowel sign or tone mark (U+0E30-0E3A, U+0E40-0E44,
    /// U+0E47-0E4E), a punctuation mark or a symbol is noise on its own
    /// ("-", "+", "=") and never becomes a line.
    /// </summary>
    public static bool CouldBeALine(string text)
    {
        var t = text.Trim();
        if (t.Length == 0) return false;
        // Any two characters pass, even two lone marks or "--".
        if (t.Length > 1) return true;
        var ch = t[0];
        var orphanMark =
            ch is >= '\x0E30' and <= '\x0E3A' or >= '\x0E40' and <= '\x0E44' or >= '\x0E47' and <= '\x0E4E';
        // A lone letter or digit survives ("5", "a"); a lone "-" or U+0E48 does not.
        return !(orphanMark || char.IsPunctuation(ch) || char.IsSymbol(ch));
    }

    /// <summary>
    /// Removes control characters (all but line feeds) from a recognised
    /// line, keeping the order of everything else.
    /// </summary>
    public static string Tidy(string s)
    {
        // Null or empty input is returned unchanged, so a null stays null.
        if (string.IsNullOrEmpty(s)) return s;

        // Fold the decomposed Sara Am (Nikhahit U+0E4D + Sara Aa U+0E32)
        // into the precomposed U+0E33.
        s = s.Replace("\x0E4D\x0E32", "\x0E33");

        var kept = new StringBuilder(s.Length);
        string BuildString(string source)
        {
            kept.Clear();
            foreach (var ch in source)
                if (!char.IsControl(ch) || ch == '\n') kept.Append(ch);
            return kept.ToString();
        }
        return BuildString(s);
    }
}
