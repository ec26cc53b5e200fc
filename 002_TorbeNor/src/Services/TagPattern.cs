using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>
/// The shape of an instrument or valve tag, and nothing more.
/// </summary>
/// <remarks>
/// Two layers. The strict layer finds a tag as it sits on one line:
/// letters, an optional dash or short space run, digits and an optional
/// suffix letter. The loose layer reports any other letters-then-digits
/// token as a suspect, unless it is a known non-tag code, a document
/// number or a model number.
/// </remarks>
public static class TagPattern
{
    // Letters allowed after a tag's first letter; 'J' is not one of them.
    private const string Succeeding = "ABCDEFGHIKLMNOPQRSTUVWXYZ";

    // Strict: the tag as it sits on one line -- letters, an optional
    // dash or a run of up to four whitespace characters, digits, zero to
    // one suffix letter. Nothing that continues the token may come before
    // the letters or after the suffix.
    private static readonly Regex Strict = new(
        @"(?<![A-Za-z0-9""'’\-.])([A-Z]{2,4})([-‐‑]|[^\S\r\n\u0085\u2028\u2029]{1,4})?([0-9]{2,6})([A-Z]?)(?![A-Za-z0-9\-])",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Any letters-then-digits run, with an optional dash between. Matches
    /// the strict layer already claimed are skipped.
    /// </summary>
    private static readonly Regex Loose = new(
        @"[A-Z]{2,4}[-‐‑]?[0-9]{2,6}",
        RegexOptions.CultureInvariant | RegexOptions.Compiled);

    /// <summary>
    /// Words that put a digit beside a few capital letters in running text;
    /// these are no tag when only whitespace separates them from the digits.
    /// </summary>
    private static readonly HashSet<string> NotWhenSpaced = new(StringComparer.Ordinal)
    {
        "OF", "TO", "IN", "AT", "ON", "BY", "IS", "AS", "IT", "OR", "NO", "SO", "UP", "ID", "OD",
        "AND", "FOR", "THE", "ALL", "SEE", "NEW", "TOP", "END", "MIN", "MAX",
        "TYP", "NTS", "REF", "EA", "PCS", "SET", "QTY", "NOM", "GND", "PWR",
        "SIG", "TEMP", "SIZE", "TYPE", "ITEM"
    };

    /// <summary>Calendar month abbreviations: date fragments, never tags.</summary>
    private static readonly HashSet<string> Months = new(StringComparer.Ordinal)
    {
        "JAN", "FEB", "MAR", "APR", "MAY", "JUN", "JUL", "AUG", "SEP", "OCT", "NOV", "DEC"
    };

    /// <summary>
    /// Letter codes that precede digits without being tags: revision
    /// marks, document types, standards, units, materials and building terms.
    /// </summary>
    private static readonly HashSet<string> NotTags = new(StringComparer.Ordinal)
    {
        "REV", "DWG", "DOC", "SHT", "PG", "FIG", "TAB", "APP", "ATT",
        "ISO", "ANSI", "ASME", "API", "IEC", "DIN", "JIS", "BS", "EN",
        "DN", "NPS", "SCH", "CL", "PN",
        "PO", "WO", "MR", "TQ", "RFQ", "AC", "DC", "VA", "KW", "KVA",
        "HP", "RPM", "PSI", "BAR", "KPA", "MPA",
        "SS", "CS", "AL", "CU", "GI", "PVC", "HDPE", "GRP", "PP", "PE",
        "DOOR", "WALL", "ROOM", "SLAB", "BEAM", "COL", "DIM",
        "ELEV", "PLAN", "SECT", "DET", "NOTE", "DATE", "SIZE", "AREA",
        "UNIT", "ITEM", "PART", "MODEL"
    };

    public enum Kind { Tag, Suspect }

    /// <param name="Letters">The tag's letter capture; empty for a suspect.</param>
    /// <param name="Number">The digit capture; empty for a suspect.</param>
    /// <param name="Suffix">The single suffix letter, if any.</param>
    public readonly record struct Hit(
        int Start,
        int Length,
        Kind What,
        string Text,
        string Letters,
        string Number,
        string Suffix)
    {
        /// <summary>
        /// The canonical join, '-' for a tag however the line printed it;
        /// the token text for a suspect.
        /// </summary>
        public string Key => What == Kind.Tag ? Letters + "-" + Number + Suffix : Text;
    }

    public static IEnumerable<Hit> Scan(string text)
    {
        if (string.IsNullOrEmpty(text)) yield break;
        var strictAt = new HashSet<int>();

        foreach (Match match in Strict.Matches(text))
        {
            string tag = match.Groups[1].Value;
            string gap = match.Groups[2].Value;
            string digits = match.Groups[3].Value;

            // Known non-tag codes and month names are recorded in strictAt before skipping, so the
            // loose layer cannot raise the same position again as a suspect.
            if (NotTags.Contains(tag) || Months.Contains(tag))
            {
                strictAt.Add(match.Index);
                continue;
            }
            // Only the first letter may be J; every later letter must come from Succeeding. A
            // capture like "AJ" fails here and is neither a tag nor marked in strictAt, so the
            // loose layer can still report it as a suspect.
            if (!LettersAreIsa(tag)) continue;

            // A whitespace gap only earns the strict layer with three or
            // more digits and letters that are not a common word; see
            // NotWhenSpaced.
            if (gap.Length > 0 && gap[0] is not ('-' or '‐' or '‑')
                && (digits.Length < 3 || NotWhenSpaced.Contains(tag)))
                continue;

            strictAt.Add(match.Index);
            yield return new Hit(
                match.Index, match.Length, Kind.Tag,
                match.Value, tag, digits, match.Groups[4].Value);
        }

        foreach (Match hit in Loose.Matches(text))
        {
            // Loose matches share a start index with a strict match only when the strict layer
            // claimed or dismissed that spot; anything else, such as a longer digit run that
            // Strict's trailing lookahead rejected, is still looked at here.
            if (strictAt.Contains(hit.Index)) continue;

            // The loose hit is widened to the whole surrounding token, so "FT101A/B" is judged as
            // one piece rather than as the bare "FT101".
            int start = hit.Index, end = hit.Index + hit.Length;
            while (start > 0 && IsTokenChar(text[start - 1])) start--;
            while (end < text.Length && IsTokenChar(text[end])) end++;

            string token = text[start..end];

            // Only the leading capitals of the hit are tested against the word lists, which makes
            // "REV-12" and "REV12" drop out alike.
            string letters = hit.Value[..LetterRun(hit.Value)];
            if (NotTags.Contains(letters) || Months.Contains(letters)) continue;
            if (IsDocumentNumber(token) || IsModelNumber(token)) continue;

            // Start and length cover the widened token, not the loose hit, so a suspect can run
            // further than any strict tag at the same place.
            yield return new Hit(start, end - start, Kind.Suspect, token, "", "", "");
        }
    }

    /// <summary>
    /// Takeoff category from the tag's letters: a final 'V' of two or more
    /// letters is a valve, anything else an instrument.
    /// </summary>
    public static string CategoryFor(string letters) =>
        letters.Length >= 2 && letters[^1] == 'V' ? "valve" : "instrument";

    /// <summary>
    /// Each dash style counts separately, so "A-B-C-D-1" counts four dashes and is dropped, but a
    /// token with an inch mark is kept whatever its dashes.
    /// </summary>
    private static bool IsDocumentNumber(string token)
    {
        // No inch mark, and four dashes or more.
        return !token.Contains('"') && token.Count(c => c is '-' or '‐' or '‑') > 3;
    }

    /// <summary>
    /// A model or type code: a dash-separated part whose digits are followed
    /// by two or more letters, or by letters and then another digit.
    /// </summary>
    private static bool IsModelNumber(string token)
    {
        foreach (string part in token.Split('-', '‐', '‑'))
        {
            // Letters before the first digit are the tag's own prefix and do not count toward a
            // model code.
            int firstDigit = part.IndexOfAny("0123456789".ToCharArray());
            if (firstDigit < 0) continue;

            int letters = 0;

            for (int i = firstDigit + 1; i < part.Length; i++)
            {
                // Once a letter follows the digits, a later digit marks a model code: "100A2"
                // returns true while "101A" alone does not.
                if (char.IsAsciiLetter(part[i])) letters++;
                else if (char.IsAsciiDigit(part[i]) && letters > 0) return true;
            }

            // Two or more letters after the digits, as in "200XL", make a model code even with no
            // digit after them.
            if (letters > 1) return true;
        }

        return false;
    }

    private static bool LettersAreIsa(string letters)
    {
        // The regex already limits the letter capture to two to four, so this bound only matters
        // if the method is called from elsewhere.
        if (letters.Length < 2 || letters.Length > 4) return false;
        for (int i = 1; i < letters.Length; i++)
            if (!Succeeding.Contains(letters[i])) return false;
        return true;
    }

    private static int LetterRun(string s)
    {
        int i = 0;
        while (i < s.Length && s[i] is >= 'A' and <= 'Z') i++;
        return i;
    }

    /// <summary>
    /// Characters that hold a token together in the loose layer: letters,
    /// digits, inch and foot marks, dashes, '.' and '/'.
    /// </summary>
    private static bool IsTokenChar(char c) =>
        char.IsLetterOrDigit(c) || c is '"' or '\'' or '-' or '.' or '/'
            or '‐' or '‑' or '’';
}
