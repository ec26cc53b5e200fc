using System.Globalization;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

/// <summary>
/// Fills the tokens of a dynamic stamp's text, as NewDynamicStampDialog inserts them:
/// {date.be} the date in the Buddhist era with the Thai month name ("13 ธันวาคม 2569"),
/// {date} the date (dd/MM/yyyy), {time} (HH:mm), {user}, {computer}, and {ask:Label} - the
/// answer the stamp asks for when it is placed. Other text, and tokens it does not know, stay as written.
/// </summary>
public static partial class StampTokens
{
    /// <summary>
    /// The text with its tokens filled for <paramref name="when"/>. <paramref name="ask"/> answers an
    /// {ask:…} token by its label; a null answer (a preview asks no one) shows the label itself.
    /// </summary>
    public static string Fill(string pattern, DateTime when, Func<string, string?> ask)
        => Token().Replace(pattern ?? "", m => m.Groups[1].Value switch
        {
            "date.be" => $"{when.Day} {ThaiMonths[when.Month - 1]} {when.Year + 543}",
            "date" => when.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture),
            "time" => when.ToString("HH:mm", CultureInfo.InvariantCulture),
            "user" => Environment.UserName,
            "computer" => Environment.MachineName,
            var t when t.StartsWith("ask:", StringComparison.Ordinal) => ask(t[4..]) ?? t[4..],
            _ => m.Value,
        });

    /// <summary>The Thai month names.</summary>
    private static readonly string[] ThaiMonths =
    [
        "มกราคม", "กุมภาพันธ์", "มีนาคม", "เมษายน", "พฤษภาคม", "มิถุนายน",
        "กรกฎาคม", "สิงหาคม", "กันยายน", "ตุลาคม", "พฤศจิกายน", "ธันวาคม",
    ];

    [GeneratedRegex(@"\{([^{}]+)\}")]
    private static partial Regex Token();
}
