using TorbeNor.Mvvm;
using System.Globalization;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Describes the text block of a visible signature: which fields are shown, in which
/// order, with or without labels, and how the block is rendered. Empty fields are skipped;
/// the DN can be split into one RDN per line.
/// </summary>
public sealed class SignTextSpec
{
    public bool ShowName { get; set; } = true;
    public bool ShowDn { get; set; } = true;
    public bool ShowReason { get; set; } = true;
    public bool ShowLocation { get; set; } = true;
    public bool ShowContact { get; set; }
    public bool ShowDate { get; set; } = true;
    /// <summary>Show the application version, prefixed with the application name.</summary>
    public bool ShowAppVersion { get; set; }
    /// <summary>User-defined row, shown as "label: value" (or just "value").</summary>
    public bool ShowCustom { get; set; }
    public string CustomLabel { get; set; } = "";
    public string CustomValue { get; set; } = "";
    public bool ShowLabels { get; set; } = true;
    public List<string> Order { get; set; } = new() { "name", "dn", "reason", "location", "contact", "custom", "date", "app" };
    public string DateFormat { get; set; } = "yyyy.MM.dd HH:mm:ss zzz";
    /// <summary>Render the date as Thai (พ.ย. 2569 / Buddhist era) regardless of UI language.</summary>
    public bool ThaiDate { get; set; }
    public bool SplitDn { get; set; } = true;           // DN is long: one RDN per line
    // Rendered font. Family "" = inherit the default.
    public string FontFamily { get; set; } = "";
    public double FontSize { get; set; }                // 0 = derive from the box height
    public int Align { get; set; }
    public string ColorHex { get; set; } = "#000000";

    public SignTextSpec Clone() => (SignTextSpec)MemberwiseClone();
}

/// <summary>The facts a signing run knows about itself, gathered from the signer cert.</summary>
public sealed record SignFacts(
    string? Name, string? DistinguishedName, string? Reason,
    string? Location, string? Contact, DateTime When, string AppVersion);

public static class SignText
{
    /// <summary>Every known field id — the order the full spec shows them in by default.</summary>
    public static readonly string[] AllFields =
        { "name", "dn", "reason", "location", "contact", "custom", "date", "app" };

    /// <summary>
    /// All rows the text block draws, in draw order: the spec's Order list first (only known
    /// ids, no repeats), then the known ids the list omits.
    /// </summary>
    public static IEnumerable<string> OrderedFields(SignTextSpec spec)
    {
        // The set drops repeated or unknown ids from Order and then fills in every omitted known
        // id, so each field is drawn exactly once even when Order is empty or outdated.
        var seen = new HashSet<string>();
        foreach (string id in spec.Order)
            if (AllFields.Contains(id) && seen.Add(id)) yield return id;
        foreach (string id in AllFields)
            if (seen.Add(id)) yield return id;
    }

    private static readonly string[] ThaiMonths =
        { "มกราคม", "กุมภาพันธ์", "มีนาคม", "เมษายน", "พฤษภาคม", "มิถุนายน",
          "กรกฎาคม", "สิงหาคม", "กันยายน", "ตุลาคม", "พฤศจิกายน", "ธันวาคม" };
    private static readonly string[] ThaiMonthsShort =
        { "ม.ค.", "ก.พ.", "มี.ค.", "เม.ย.", "พ.ค.", "มิ.ย.", "ก.ค.", "ส.ค.", "ก.ย.", "ต.ค.", "พ.ย.", "ธ.ค." };

    public static readonly string[] DateFormats = new[]
    {
        "yyyy.MM.dd HH:mm:ss zzz", "yyyy-MM-dd HH:mm:ss", "dd/MM/yyyy HH:mm",
        "d MMMM yyyy HH:mm", "d MMM yyyy", "dd/MM/yyyy", "HH:mm:ss",
    };

    public static string Build(SignTextSpec spec, SignFacts f)
    {
        spec ??= new SignTextSpec();
        var sb = new StringBuilder();
        foreach (string id in OrderedFields(spec))
        {
            string? line = Line(id, spec, f);
            if (line == null) continue;
            // The separator goes only between rows, so skipped fields leave no blank lines.
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(line);
        }
        return sb.ToString();
    }

    /// <summary>
    /// One field's rendered line, or null when the field is hidden or empty.
    /// The date is present whenever it is shown.
    /// </summary>
    private static string? Line(string id, SignTextSpec s, SignFacts f)
    {
        return id switch
        {
            "name" => s.ShowName && !string.IsNullOrWhiteSpace(f.Name)
                ? (s.ShowLabels ? L("sig.f.name") + " " + f.Name : f.Name) : null,
            "dn" => s.ShowDn && !string.IsNullOrWhiteSpace(f.DistinguishedName)
                ? Dn(s, f.DistinguishedName) : null,
            "reason" => s.ShowReason && !string.IsNullOrWhiteSpace(f.Reason)
                ? (s.ShowLabels ? L("sig.f.reason") + ": " + f.Reason : f.Reason) : null,
            "location" => s.ShowLocation && !string.IsNullOrWhiteSpace(f.Location)
                ? (s.ShowLabels ? L("sig.f.location") + ": " + f.Location : f.Location) : null,
            "contact" => s.ShowContact && !string.IsNullOrWhiteSpace(f.Contact)
                ? (s.ShowLabels ? L("sig.f.contact") + ": " + f.Contact : f.Contact) : null,
            "custom" => s.ShowCustom && !string.IsNullOrWhiteSpace(s.CustomValue)
                ? (s.ShowLabels && !string.IsNullOrWhiteSpace(s.CustomLabel)
                    ? s.CustomLabel + ": " + s.CustomValue : s.CustomValue) : null,
            "date" => s.ShowDate
                ? (s.ShowLabels ? L("sig.f.date") + ": " + FormatDate(s, f.When) : FormatDate(s, f.When)) : null,
            "app" => s.ShowAppVersion && !string.IsNullOrWhiteSpace(f.AppVersion)
                ? (s.ShowLabels ? "torbeNor " + f.AppVersion : "torbeNor " + f.AppVersion) : null,
            _ => null,
        };
    }

    private static string L(string key) => Loc.Instance[key];

    /// <summary>
    /// The DN, optionally one RDN per line. When labels are off the leading "DN:" is dropped.
    /// </summary>
    private static string Dn(SignTextSpec s, string dn)
    {
        if (!s.SplitDn) return s.ShowLabels ? "DN: " + dn : dn;
        List<string> rdns = Components(dn);
        // A DN of one RDN, or one that failed to parse, is kept on a single line.
        if (rdns.Count <= 1) return s.ShowLabels ? "DN: " + dn : dn;
        var sb = new StringBuilder();
        if (s.ShowLabels) sb.Append("DN:");
        foreach (string r in rdns)
        {
            if (sb.Length > 0) sb.Append('\n');
            // With labels on, the RDNs are indented under a bare "DN:" header line.
            sb.Append(s.ShowLabels ? "   " + r : r);
        }
        return sb.ToString();
    }

    /// <summary>
    /// The RDNs of a DN, in the reverse of the order .NET formats them. On a parse failure
    /// the DN is returned whole.
    /// </summary>
    public static List<string> Components(string dn)
    {
        try
        {
            List<string> parts = new X500DistinguishedName(dn).Format(true)
                .Split(new[] { "\r\n", "\n" }, StringSplitOptions.RemoveEmptyEntries)
                .Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
            // The multi-line format lists RDNs in the reverse of the stored order; reversing gives
            // e.g. CN first and C last for a typical subject.
            parts.Reverse();
            return parts.Select(Unquote).ToList();
        }
        catch { return new List<string> { dn }; }
    }

    /// <summary>
    /// Strips the surrounding quotes from a quote-wrapped attribute value and turns doubled
    /// quotes ("") back into single ones. Anything else is returned unchanged.
    /// </summary>
    private static string Unquote(string rdn)
    {
        int eq = rdn.IndexOf('=');
        if (eq < 0) return rdn;
        string key = rdn[..(eq + 1)], value = rdn[(eq + 1)..].Trim();
        // A value shorter than two characters cannot be quote-wrapped.
        if (value.Length < 2 || value[0] != '"' || value[^1] != '"')
            return rdn;                                  // not quote-wrapped: keep as formatted
        return key + value[1..^1].Replace("\"\"", "\"");
    }

    /// <summary>
    /// Format the Date row. For Thai dates the month and year tokens are swapped for quoted
    /// placeholders, formatted, then replaced by Thai month names and the Buddhist-era year;
    /// on any format failure a fixed pattern is used instead.
    /// </summary>
    public static string FormatDate(SignTextSpec s, DateTime when)
    {
        string fmt = string.IsNullOrWhiteSpace(s.DateFormat) ? "yyyy.MM.dd HH:mm:ss zzz" : s.DateFormat;
        if (!s.ThaiDate)
        {
            try { return when.ToString(fmt, CultureInfo.InvariantCulture); }
            catch { return when.ToString("yyyy.MM.dd HH:mm:ss zzz", CultureInfo.InvariantCulture); }
        }
        // Private-use characters are unlikely to occur in the output, so they can be replaced
        // without hitting real text.
        string mMMM = '\uE001'.ToString(), mMMM2 = '\uE002'.ToString(),
               mYYYY = '\uE003'.ToString(), mYY = '\uE004'.ToString();
        // Buddhist-era year is the Gregorian year plus 543, e.g. 2026 gives "2569" and the short
        // form "69".
        string year = (when.Year + 543).ToString(CultureInfo.InvariantCulture);
        // Longer tokens are replaced first so that MMMM is not eaten by MMM and yyyy not by yy;
        // quoting makes ToString emit the markers literally.
        string strokes = fmt.Replace("MMMM", "'" + mMMM + "'").Replace("MMM", "'" + mMMM2 + "'")
                            .Replace("yyyy", "'" + mYYYY + "'").Replace("yy", "'" + mYY + "'");
        try
        {
            return when.ToString(strokes, CultureInfo.InvariantCulture)
                .Replace(mMMM, ThaiMonths[when.Month - 1]).Replace(mMMM2, ThaiMonthsShort[when.Month - 1])
                .Replace(mYYYY, year).Replace(mYY, year.Substring(year.Length - 2));
        }
        catch { return $"{when.Day} {ThaiMonths[when.Month - 1]} {year} {when:HH:mm}"; }
    }
}
