using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>Find personal information in PDF text: Thai national-ID numbers (with
/// the checksum), Thai phone numbers, email addresses, and the user's own regex.
/// Runs of digits are joined across the spaces/dashes <c>PdfTextExtractor</c>
/// inserts inside a number, so a rejoined id/number gets redacted in full.</summary>
public static class PatternSearch
{
    /// <summary>Thai national-ID check: the 13th digit must equal
    /// <c>(11 - sum(d[i] * (13 - i)) mod 11) mod 10</c> for the first twelve.</summary>
    public static bool IsThaiNationalId(string digits)
    {
        if (digits.Length != 13) return false;
        int sum = 0;
        for (int i = 0; i < 12; i++)
        {
            if (!char.IsAsciiDigit(digits[i])) return false;
            sum += (digits[i] - '0') * (13 - i);
        }
        if (!char.IsAsciiDigit(digits[12])) return false;
        return (11 - sum % 11) % 10 == digits[12] - '0';
    }

    /// <summary>Scan <paramref name="text"/> for everything the caller asked
    /// for; matches come back sorted by position.</summary>
    public static List<Hit> Scan(string text, IReadOnlyCollection<Kind> kinds, string? custom = null)
    {
        var hits = new List<Hit>();
        // Null or empty text returns an empty list before kinds is consulted.
        if (string.IsNullOrEmpty(text)) return hits;

        bool wantId = kinds.Contains(Kind.ThaiNationalId);
        bool wantPhone = kinds.Contains(Kind.Phone);
        if (wantId || wantPhone)
            foreach (var (start, len, _) in NumberRuns(text))
            {
                // Split the run into its digit groups; the longest span of groups that matches a
                // shape is reported, so a number joined to a neighbouring one is still found.
                var groups = new List<(int Start, int End)>();
                for (int p = start; p < start + len;)
                {
                    int q = p;
                    while (q < start + len && char.IsAsciiDigit(text[q])) q++;
                    groups.Add((p, q));
                    p = q + 1;
                }
                for (int g = 0; g < groups.Count;)
                {
                    // Groups are joined from g until the digits reach an ID's 13; the last join
                    // that has a shape is the longest.
                    int last = g;
                    Kind? kind = null;
                    string digits = "";
                    for (int k = g; k < groups.Count && digits.Length < 13; k++)
                    {
                        digits += text[groups[k].Start..groups[k].End];
                        if (Classify(digits, text, groups[g].Start, wantId, wantPhone) is { } found) (kind, last) = (found, k);
                    }
                    if (kind is null) { g++; continue; }
                    int s = groups[g].Start, l = groups[last].End - s;
                    hits.Add(new Hit(s, l, kind.Value, text.Substring(s, l)));
                    g = last + 1;
                }
            }

        if (kinds.Contains(Kind.Email))
            foreach (Match m in EmailPattern.Matches(text))
                hits.Add(new Hit(m.Index, m.Length, Kind.Email, m.Value));

        if (kinds.Contains(Kind.Custom) && !string.IsNullOrWhiteSpace(custom))
            try
            {
                // The timeout and the two catches keep a user pattern from hanging or breaking the
                // scan. Empty matches are skipped.
                foreach (Match m in Regex.Matches(text, custom, RegexOptions.IgnoreCase,
                                                  TimeSpan.FromSeconds(2)))
                    if (m.Length > 0)
                        hits.Add(new Hit(m.Index, m.Length, Kind.Custom, m.Value));
            }
            catch (ArgumentException) { /* bad expression — matches nothing */ }
            catch (RegexMatchTimeoutException) { /* catastrophic pattern — matches nothing */ }

        // Hits from different kinds may overlap. Sorting only orders them by start.
        hits.Sort((a, b) => a.Start.CompareTo(b.Start));
        return hits;
    }

    /// <summary>Thai phone shapes: nine or ten digits starting 0 (0612345678,
    /// 02 123 4567), or the +66 form (+66612345678 → eleven digits with the 66,
    /// +6628234567 → ten).</summary>
    private static bool IsThaiPhone(string digits, string text, int start)
    {
        // The '+' sits just before the run's first digit, so it is outside the reported span.
        if (start > 0 && text[start - 1] == '+' && digits.StartsWith("66", StringComparison.Ordinal))
            return digits.Length is 10 or 11;
        // Example: "02 123 4567" joins to nine digits starting with 0.
        return digits.Length is 9 or 10 && digits[0] == '0';
    }

    /// <summary>Which number kind a joined digit string is, if any.</summary>
    private static Kind? Classify(string digits, string text, int start, bool wantId, bool wantPhone)
    {
        // A 13-digit run that passes the checksum is reported only as an ID, never also as
        // a phone number.
        if (wantId && digits.Length == 13 && IsThaiNationalId(digits)) return Kind.ThaiNationalId;
        if (wantPhone && IsThaiPhone(digits, text, start)) return Kind.Phone;
        return null;
    }

    /// <summary>Yield the runs of digits, letting a single space or dash
    /// followed by a digit join another run (how "123 4567 8901" and
    /// "901-456-7890" come out of the extractor).</summary>
    private static IEnumerable<(int Start, int Length, string Digits)> NumberRuns(string text)
    {
        int i = 0;
        while (i < text.Length)
        {
            // Non-digits are skipped one at a time, so every run begins with a digit.
            if (!char.IsAsciiDigit(text[i])) { i++; continue; }

            int start = i, end = i;
            var sb = new StringBuilder();
            while (i < text.Length)
            {
                if (char.IsAsciiDigit(text[i]))
                {
                    sb.Append(text[i]);
                    end = ++i;
                }
                else if ((text[i] == '-' || text[i] == ' ') && i + 1 < text.Length && char.IsAsciiDigit(text[i + 1]))
                {
                    i++;
                }
                else break;
            }
            // Start and length cover the original text including its separators, while Digits
            // holds only the digits.
            yield return (start, end - start, sb.ToString());
            i = Math.Max(i, end);
        }
    }

    /// <summary>
    /// Compiled once and shared across calls. The part after @ must end in a dot and at least two
    /// letters.
    /// </summary>
    private static readonly Regex EmailPattern = new(@"[A-Za-z0-9._%+\-]+@[A-Za-z0-9.\-]+\.[A-Za-z]{2,}",
                                                     RegexOptions.Compiled);

    /// <summary>Which kind of information to look for.</summary>
    public enum Kind
    {
        /// <summary>Thai citizen ID (13 digits, checksum verified).</summary>
        ThaiNationalId,
        /// <summary>Thai phone number.</summary>
        Phone,
        /// <summary>Email address.</summary>
        Email,
        /// <summary>User-supplied regular expression.</summary>
        Custom,
    }

    /// <summary>One match: <paramref name="Start"/> and <paramref name="Length"/>
    /// are in UTF-16 text units.</summary>
    public readonly record struct Hit(int Start, int Length, Kind What, string Text);
}
