/*
 * Finds amounts written out in Thai or English words on each text line and reports those that no
 * numeric figure on the same line equals. Check splits each page into trimmed lines for CheckLine,
 * which gathers word readings through ThaiAmounts and EnglishAmounts and figures through FigureRe,
 * then pairs each unmatched reading with the closest figure. ParseThai and ParseEnglish turn token
 * sequences into whole numbers by keeping a running group that unit or scale words multiply or
 * close off. The only shared state is static regexes and lookup tables, built once and afterwards
 * only read.
 */
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>
/// Cross-checks amounts written in words (Thai or English) against the figures on the same line.
/// </summary>
public static class AmountCrossCheck
{
    /// <summary>
    /// Text is split on line feeds only; the Trim in the loop also removes a trailing carriage
    /// return, so CRLF text works. Results keep page order, then line order.
    /// </summary>
    public static IReadOnlyList<AmountMismatch> Check(IEnumerable<(int Page, string FullText)> pages)
    {
        var found = new List<AmountMismatch>();
        foreach (var (page, fullText) in pages)
        {
            // Null or empty page text adds nothing instead of throwing.
            if (string.IsNullOrEmpty(fullText)) continue;
            foreach (var line in fullText.Split('\n'))
                found.AddRange(CheckLine(page, line.Trim()));
        }
        return found;
    }

    public static IReadOnlyList<AmountMismatch> CheckLine(int pageNumber, string line)
    {
        if (line.Length == 0) return Array.Empty<AmountMismatch>();

        var written = WrittenAmounts(line);
        // A line needs both an amount in words and at least one figure, so a written amount on a
        // line without digits is never reported.
        if (written.Count == 0) return Array.Empty<AmountMismatch>();

        var figures = Figures(line);
        if (figures.Count == 0) return Array.Empty<AmountMismatch>();

        var found = new List<AmountMismatch>();
        foreach (var (words, value) in written)
        {
            // Decimal equality ignores trailing zeros, so the figure 2,500.00 matches a reading of
            // 2500.
            if (figures.Any(f => f.Value == value)) continue;

            // The closest figure is found by absolute difference; OrderBy is stable, so on a tie
            // the figure further left wins: a reading of 2500 with figures 2400 and 2600 reports
            // 2400.
            var nearest = figures.OrderBy(f => Math.Abs(f.Value - value)).First();
            found.Add(new AmountMismatch(pageNumber, nearest.Text, nearest.Value, words, value, line));
        }
        return found;
    }

    // A figure is digits with an optional thousands comma and fraction.
    private static readonly Regex FigureRe = new(
        @"(?<!\d)\d{1,3}(?:,\d{3})+(?:\.\d+)?(?!\d)|(?<!\d)\d+\.\d{1,2}(?!\d)|(?<!\d)\d+(?!\d)",
        RegexOptions.Compiled);

    private static List<(string Text, decimal Value)> Figures(string line)
    {
        var figures = new List<(string, decimal)>();
        // Commas are removed only for parsing with the invariant culture; the tuple keeps the
        // figure as printed for the report.
        foreach (Match f in FigureRe.Matches(line))
            if (decimal.TryParse(f.Value.Replace(",", ""),
                    System.Globalization.NumberStyles.Number,
                    System.Globalization.CultureInfo.InvariantCulture, out var v))
                figures.Add((f.Value, v));
        return figures;
    }

    // Thai number words: digits and multipliers form runs of two or more tokens.
    private static readonly Regex ThaiRunRe = new(
        "(?:ศูนย์|หนึ่ง|เอ็ด|สอง|ยี่|สาม|สี่|ห้า|หก|เจ็ด|แปด|เก้า|สิบ|ร้อย|พัน|หมื่น|แสน|ล้าน)" +
        "{2,}", RegexOptions.Compiled);

    /// <summary>
    /// เอ็ด and ยี่ map to 1 and 2 so forms such as ยี่สิบเอ็ด (21) parse.
    /// </summary>
    private static readonly Dictionary<string, int> ThaiDigit = new()
    {
        ["ศูนย์"] = 0, ["หนึ่ง"] = 1, ["เอ็ด"] = 1, ["สอง"] = 2, ["ยี่"] = 2, ["สาม"] = 3,
        ["สี่"] = 4, ["ห้า"] = 5, ["หก"] = 6, ["เจ็ด"] = 7, ["แปด"] = 8, ["เก้า"] = 9,
    };

    // ล้าน groups the running millions, so 2,500,000 reads as two ล้าน then แสน.
    private static readonly Dictionary<string, long> ThaiUnit = new()
    {
        ["สิบ"] = 10, ["ร้อย"] = 100, ["พัน"] = 1000, ["หมื่น"] = 10000,
        ["แสน"] = 100000, ["ล้าน"] = 1000000,
    };

    // A Thai reading is the run before บาท, optionally followed by satang before สตางค์ or by ถ้วน.
    private static IEnumerable<(string, decimal)> ThaiAmounts(string line)
    {
        // The lazy groups stop at the first บาท and the first สตางค์, and the baht group takes
        // every Thai character from the match start, so leading Thai words land in it too.
        foreach (Match match in Regex.Matches(line,
                     "(?<baht>[\u0E00-\u0E7F]+?)บาท(?:(?<satang>[\u0E00-\u0E7F]+?)สตางค์|ถ้วน)?"))
        {
            // Only the first run of two or more number tokens inside that group is parsed, so a
            // single word such as ห้าบาท is not read as an amount.
            var run = ThaiRunRe.Match(match.Groups["baht"].Value);
            if (!run.Success) continue;
            if (ParseThai(run.Value) is not { } baht) continue;

            decimal value = baht;
            // Satang is added only when its whole group parses and lies in 0 to 99, as
            // ห้าสิบสตางค์ gives 50 and adds 0.50; otherwise the baht value stands alone.
            if (match.Groups["satang"].Success &&
                ParseThai(match.Groups["satang"].Value) is { } satang &&
                satang >= 0 && satang < 100)
                value += satang / 100m;

            // The reported words are the full match, with any leading Thai text and บาท included.
            yield return (match.Value, value);
        }
    }

    /// <summary>
    /// Returns null for an empty string or any position no token matches. A digit waits in pending
    /// until a unit multiplies it, and a unit with no digit before it counts once, so สิบ alone is
    /// 10.
    /// </summary>
    public static long? ParseThai(string words)
    {
        if (words.Length == 0) return null;
        long millions = 0, group = 0;
        int? pending = null;
        var used = 0;
        for (var i = 0; i < words.Length;)
        {
            // The longest key matching at the current position wins, so a longer token is never
            // read as a shorter one that shares its start.
            var token = ThaiUnit.Keys.Concat(ThaiDigit.Keys)
                .Where(k => i + k.Length <= words.Length &&
                            string.CompareOrdinal(words, i, k, 0, k.Length) == 0)
                .OrderByDescending(k => k.Length).FirstOrDefault();
            if (token is null) return null;
            used++;
            i += token.Length;
            if (ThaiUnit.TryGetValue(token, out var unit))
            {
                if (unit == 1_000_000)
                {
                    // ล้าน scales everything read so far: for สองล้านห้าแสน, pending 2 gives
                    // millions 2,000,000, then ห้า and แสน give group 500,000, total 2,500,000.
                    millions = (millions + group + (pending ?? 0)) * 1_000_000;
                    group = 0;
                }
                else group += (pending ?? 1) * unit;
                pending = null;
            }
            else pending = ThaiDigit[token];
        }
        // A trailing digit with no unit after it is added as ones, as in ยี่สิบเอ็ด = 20 + 1.
        return used > 0 ? millions + group + (pending ?? 0) : null;
    }

    /// <summary>
    /// The run may hold "and", spaces and hyphens between number words; the closing \b forces
    /// backtracking to a whole word, so "seventy" is not cut to "seven".
    /// </summary>
    private static readonly Regex EnglishRunRe = new(
        @"\b(?:zero|one|two|three|four|five|six|seven|eight|nine|ten|eleven|twelve|thirteen" +
        @"|fourteen|fifteen|sixteen|seventeen|eighteen|nineteen|twenty|thirty|forty|fifty" +
        @"|sixty|seventy|eighty|ninety|hundred|thousand|million|billion|and|[- ])+\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Dictionary<string, long> EnglishWord = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zero"] = 0, ["one"] = 1, ["two"] = 2, ["three"] = 3, ["four"] = 4, ["five"] = 5,
        ["six"] = 6, ["seven"] = 7, ["eight"] = 8, ["nine"] = 9, ["ten"] = 10,
        ["eleven"] = 11, ["twelve"] = 12, ["thirteen"] = 13, ["fourteen"] = 14, ["fifteen"] = 15,
        ["sixteen"] = 16, ["seventeen"] = 17, ["eighteen"] = 18, ["nineteen"] = 19, ["twenty"] = 20,
        ["thirty"] = 30, ["forty"] = 40, ["fifty"] = 50, ["sixty"] = 60, ["seventy"] = 70,
        ["eighty"] = 80, ["ninety"] = 90,
    };

    private static readonly Dictionary<string, long> EnglishScale = new(StringComparer.OrdinalIgnoreCase)
    {
        ["hundred"] = 100, ["thousand"] = 1000, ["million"] = 1_000_000, ["billion"] = 1_000_000_000,
    };

    // A run of fewer than two number words is a count, not an amount in words.
    private static IEnumerable<(string, decimal)> EnglishAmounts(string line)
    {
        foreach (Match whole in EnglishRunRe.Matches(line))
        {
            var text = whole.Value.Trim();
            // Hyphens and spaces split compounds such as forty-one; "and" is dropped so it neither
            // counts toward the two-word minimum nor fails parsing.
            var words = text.Split(new[] { ' ', '-' }, StringSplitOptions.RemoveEmptyEntries)
                .Where(w => !w.Equals("and", StringComparison.OrdinalIgnoreCase))
                .ToList();
            if (words.Count < 2) continue;
            if (ParseEnglish(words) is { } value)
                yield return (text, value);
        }
    }

    /// <summary>
    /// Number words add into the current group, and an empty group counts as one before a scale
    /// word. For two thousand five hundred forty one, total becomes 2000, then the group goes 5,
    /// 500, 540, 541, giving 2541. An empty list gives null.
    /// </summary>
    public static long? ParseEnglish(IReadOnlyList<string> words)
    {
        long total = 0, group = 0;
        var any = false;
        foreach (var word in words)
        {
            if (EnglishWord.TryGetValue(word, out var number))
            {
                group += number;
                any = true;
            }
            else if (EnglishScale.TryGetValue(word, out var scale))
            {
                any = true;
                // Hundred stays inside the group, so "two hundred thousand" becomes 200 × 1000.
                if (scale == 100)
                    group = (group == 0 ? 1 : group) * 100;
                else
                {
                    total += (group == 0 ? 1 : group) * scale;
                    group = 0;
                }
            }
            else return null;
        }
        return any ? total + group : null;
    }

    // Every Thai and English reading on the line is checked against its figures.
    private static List<(string, decimal)> WrittenAmounts(string line)
    {
        // Thai readings come first, so their mismatches precede English ones from the same line.
        var written = new List<(string, decimal)>(ThaiAmounts(line));
        written.AddRange(EnglishAmounts(line));
        return written;
    }
}

/// <summary>
/// An amount in words on <paramref name="Line"/> that none of its figures matches, with the nearest figure.
/// ยอดเงินที่เขียนเป็นตัวหนังสือแต่ไม่ตรงกับตัวเลขในบรรทัดเดียวกัน
/// </summary>
public sealed record AmountMismatch(int Page, string Figure, decimal FigureValue, string Words, decimal WordsValue, string Line);
