using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>
/// Turns what the Typhoon reader writes into plain Markdown. It may answer in a JSON envelope, and it
/// writes tables and figures as HTML, which a Markdown file must not hold: tables become pipe tables, a
/// figure becomes an image line, and a page number tag is dropped.
/// </summary>
public static class TyphoonMarkdown
{
    private const RegexOptions Html = RegexOptions.IgnoreCase | RegexOptions.Singleline;

    public static string Convert(string raw)
    {
        var text = NaturalText(raw);
        text = Regex.Replace(text, @"<table\b.*?</table>", m => Table(m.Value), Html);
        text = Regex.Replace(text, @"<figure\b[^>]*>(.*?)</figure>", m => $"![{Flat(m.Groups[1].Value)}]()", Html);
        text = Regex.Replace(text, @"<page_number\b[^>]*>.*?</page_number>", "", Html);
        return Regex.Replace(text, @"\n{3,}", "\n\n").Trim();
    }

    /// <summary>The "natural_text" of an answer in the JSON envelope; any other answer as it came.</summary>
    internal static string NaturalText(string raw)
    {
        var text = (raw ?? "").Trim();
        if (!text.StartsWith('{')) return text;
        try
        {
            if (JsonNode.Parse(text)?["natural_text"] is JsonValue v && v.TryGetValue<string>(out var natural))
                return natural.Trim();
        }
        catch (JsonException) { }
        return text;
    }

    /// <summary>
    /// An HTML table as a Markdown table: a row a line, the first row the header, a cell spanning
    /// several columns repeated in each, short rows filled out with empty cells.
    /// </summary>
    private static string Table(string html)
    {
        var rows = new List<List<string>>();
        foreach (Match tr in Regex.Matches(html, @"<tr\b[^>]*>(.*?)</tr>", Html))
        {
            var row = new List<string>();
            foreach (Match cell in Regex.Matches(tr.Groups[1].Value, @"<t([hd])\b([^>]*)>(.*?)</t\1>", Html))
            {
                var span = Regex.Match(cell.Groups[2].Value, @"colspan\s*=\s*[""']?(\d+)", RegexOptions.IgnoreCase);
                var times = span.Success ? Math.Clamp(int.Parse(span.Groups[1].Value), 1, 50) : 1;
                row.AddRange(Enumerable.Repeat(Flat(cell.Groups[3].Value), times));
            }
            if (row.Count > 0) rows.Add(row);
        }
        if (rows.Count == 0) return Flat(html);

        int columns = rows.Max(r => r.Count);
        var md = new StringBuilder("\n\n");
        for (int r = 0; r < rows.Count; r++)
        {
            var cells = rows[r].Concat(Enumerable.Repeat("", columns - rows[r].Count));
            md.Append("| ").Append(string.Join(" | ", cells)).Append(" |\n");
            if (r == 0) md.Append('|').Append(string.Concat(Enumerable.Repeat(" --- |", columns))).Append('\n');
        }
        return md.Append('\n').ToString();
    }

    /// <summary>A cell's text on one line: tags dropped, entities decoded, pipes escaped.</summary>
    private static string Flat(string html) =>
        Regex.Replace(WebUtility.HtmlDecode(Regex.Replace(html, "<[^>]+>", " ")), @"\s+", " ").Trim().Replace("|", "\\|");
}
