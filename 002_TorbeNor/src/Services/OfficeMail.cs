using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeNor.Services;

[DataContract]
public sealed class OfficeMailItem
{
    [DataMember]
    public string Page { get; set; } = "";

    [DataMember]
    public string Name { get; set; } = "";

    [DataMember]
    public string Title { get; set; } = "";

    [DataMember]
    public List<string> Attachments { get; set; } = [];
}

[DataContract]
public sealed class OfficeMailJob
{
	public const string FileName = "job.json";

    [DataMember]
    public bool Merge { get; set; }

    [DataMember]
    public bool Embed { get; set; }

    [DataMember]
    public bool Convert { get; set; }

    [DataMember]
    public bool ForScreen { get; set; }

    [DataMember]
    public bool OpenAfter { get; set; }

    [DataMember]
    public bool Overwrite { get; set; }

    [DataMember]
    public List<OfficeMailItem> Items { get; set; } = [];

    [DataMember]
    public string Output { get; set; } = "";

    public void Save(string path)
    {
        using FileStream stream = File.Create(path);
        new DataContractJsonSerializer(typeof(OfficeMailJob)).WriteObject(stream, this);
    }

    public static OfficeMailJob Load(string path)
    {
        using FileStream stream = File.OpenRead(path);
        // A null result from deserialising is turned into an exception naming the file, so callers
        // always get a job object.
        return (OfficeMailJob?)new DataContractJsonSerializer(typeof(OfficeMailJob)).ReadObject(stream)
            ?? throw new InvalidDataException(path);
    }
}

/// <summary>
/// Turns one e-mail page into a standalone HTML document ready for Word's own HTML importer.
/// </summary>
public static class OfficeMail
{
    /// <summary>
    /// Font stack pinned on every rendered element; the bidi slot is set as well so
    /// right-to-left text gets a matching face.
    /// </summary>
    private const string Face = "font-family:'Segoe UI','Leelawadee UI',Tahoma,sans-serif;mso-bidi-font-family:'Leelawadee UI';";

    public static string Page(string htmlBody, string textBody, string subject,
        IList<KeyValuePair<string, string>> fields, IDictionary<string, string>? inline = null)
    {
        // Plain text is used only when the HTML body is blank or whitespace; it is escaped and
        // laid out before wrapping, so it cannot inject markup.
        string source = string.IsNullOrWhiteSpace(htmlBody)
            ? "<html><head></head><body><div style=\"" + Face + Size(10.5) + "\">" + PlainText(textBody ?? "") + "</div></body></html>"
            : htmlBody;

        // Inline parts referenced through cid: are replaced with their supplied data.
        if (inline != null)
        {
            foreach (KeyValuePair<string, string> part in inline)
            {
                if (part.Key.Length > 0)
                {
                    // The replacement text is a regex substitution pattern, so "$" is doubled to
                    // keep data such as base64 or "$1" from being read as group references; the
                    // key is escaped so dots or brackets in a content ID match literally.
                    source = Regex.Replace(source, "cid:" + Regex.Escape(part.Key), part.Value.Replace("$", "$$"),
                        RegexOptions.IgnoreCase);
                }
            }
        }

        // Remote references are removed so the document does not reach out to the network.
        source = Regex.Replace(source, "<img\\b[^>]*?\\bsrc\\s*=\\s*[\"']?\\s*https?:[^>]*>", "", RegexOptions.IgnoreCase);
        source = Regex.Replace(source, "<link\\b[^>]*?\\bhref\\s*=\\s*[\"']?\\s*https?:[^>]*>", "", RegexOptions.IgnoreCase);
        // CSS remote URLs become "none", which keeps the property declaration well-formed instead
        // of leaving it empty.
        source = Regex.Replace(source, "url\\(\\s*[\"']?\\s*https?:[^)]*\\)", "none", RegexOptions.IgnoreCase);
        // The backreference makes the closing quote match the opening one; unquoted background
        // attributes are left untouched.
        source = Regex.Replace(source, "\\bbackground\\s*=\\s*([\"'])\\s*https?:[^\"']*\\1", "", RegexOptions.IgnoreCase);

        // Existing charset declarations are dropped in favour of a single UTF-8 one.
        source = Regex.Replace(source, "<meta\\b[^>]*charset[^>]*>", "", RegexOptions.IgnoreCase);

        Match head = Regex.Match(source, "<head\\b[^>]*>", RegexOptions.IgnoreCase);
        // The meta tag goes right after the opening head tag so it precedes other head content;
        // with no head element it is prepended to the whole source.
        source = head.Success
            ? source.Insert(head.Index + head.Length, "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">")
            : "<meta http-equiv=\"Content-Type\" content=\"text/html; charset=utf-8\">" + source;

        string banner = Header(subject, fields);
        Match body = Regex.Match(source, "<body\\b[^>]*>", RegexOptions.IgnoreCase);
        // The banner is inserted after the opening body tag so it leads the visible content;
        // without a body tag it is put in front of everything.
        return body.Success ? source.Insert(body.Index + body.Length, banner) : banner + source;
    }

    private static string Size(double pt)
    {
        // Invariant culture keeps the decimal point a dot; 10.5 gives "10.5pt" and 15 gives
        // "15pt".
        string value = pt.ToString("0.#", CultureInfo.InvariantCulture) + "pt";
        return "font-size:" + value + ";mso-bidi-font-size:" + value + ";";
    }

    private static string Header(string subject, IList<KeyValuePair<string, string>> fields)
    {
        StringBuilder sb = new();
        sb.Append("<div style=\"").Append(Face).Append("margin:0 0 14pt 0;padding:0 0 8pt 0;border-bottom:1pt solid #8A8886\">");
        // An empty subject shows no title line, but the bordered header block and table are still
        // emitted.
        if (subject.Length > 0)
        {
            sb.Append("<p style=\"").Append(Face).Append(Size(15)).Append("font-weight:bold;mso-bidi-font-weight:bold;margin:0 0 6pt 0\">")
              .Append(Escape(subject)).Append("</p>");
        }
        sb.Append("<table cellspacing=\"0\" cellpadding=\"0\" style=\"border-collapse:collapse\">");
        foreach (KeyValuePair<string, string> field in fields)
        {
            // Fields with a blank value get no row at all, so the table holds only filled fields
            // and may be empty.
            if (string.IsNullOrWhiteSpace(field.Value))
            {
                continue;
            }
            sb.Append("<tr><td valign=\"top\" style=\"").Append(Face).Append(Size(10))
              .Append("color:#605E5C;padding:1pt 14pt 1pt 0;white-space:nowrap\">").Append(Escape(field.Key)).Append("</td>")
              .Append("<td valign=\"top\" style=\"").Append(Face).Append(Size(10)).Append("padding:1pt 0\">").Append(Escape(field.Value)).Append("</td></tr>");
        }
        sb.Append("</table></div>");
        return sb.ToString();
    }

    /// <summary>
    /// Line breaks become &lt;br&gt;, tabs become four spaces, and each pair of spaces keeps
    /// one ordinary space followed by a non-breaking one so runs of spaces survive while lines
    /// can still wrap. A leading space on a line is made non-breaking as well.
    /// </summary>
    private static string PlainText(string text)
    {
        string[] lines = text.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        StringBuilder sb = new(text.Length + lines.Length * 6);
        for (int i = 0; i < lines.Length; i++)
        {
            if (i > 0)
            {
                sb.Append("<br>\n");
            }
            string escaped = Escape(lines[i].Replace("\t", "    "));
            // Pairs are replaced left to right without overlap, so four spaces become " &nbsp;
            // &nbsp;" and three become " &nbsp; ", keeping one breakable space before each
            // non-breaking one.
            escaped = escaped.Replace("  ", " &nbsp;");
            // A browser or importer would drop a leading ordinary space, so the first one is
            // swapped for a non-breaking space to keep indentation.
            if (escaped.StartsWith(" ", StringComparison.Ordinal))
            {
                escaped = "&nbsp;" + escaped[1..];
            }
            sb.Append(escaped);
        }
        return sb.ToString();
    }

    private static string Escape(string s)
        => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    /// <summary>
    /// Date-led, so the files sort by the date the mail was sent.
    /// The subject part is clipped to 80 characters.
    /// </summary>
    public static string FileStem(DateTime? sent, string subject, string fallback)
    {
        string clean = Regex.Replace(subject ?? "", "\\s+", " ").Trim();
        StringBuilder sb = new(clean.Length);
        foreach (char c in clean)
        {
            sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
        }
        clean = sb.ToString().Trim(' ', '.');
        if (clean.Length > 80)
        {
            // Clipping can end on a space or dot, so these are trimmed again; an 85-character
            // subject becomes at most 80 characters.
            clean = clean[..80].TrimEnd(' ', '.');
        }
        // The fallback is used as given and is not itself sanitised.
        if (clean.Length == 0)
        {
            clean = fallback;
        }
        // For example, a mail sent on a given day with subject "Re: plan" yields "yyyy-MM-dd Re_
        // plan", since ':' is invalid in file names on Windows.
        return sent is { } moment ? moment.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " + clean : clean;
    }

    public static string Unique(string path)
    {
        if (!File.Exists(path))
        {
            return path;
        }
        string folder = Path.GetDirectoryName(path) ?? "";
        string name = Path.GetFileNameWithoutExtension(path);
        string extension = Path.GetExtension(path);
        // Numbering starts at 2, so "a.pdf" becomes "a (2).pdf", then "a (3).pdf"; the loop runs
        // until a free name is found.
        for (int i = 2; ; i++)
        {
            string candidate = Path.Combine(folder, name + " (" + i + ")" + extension);
            if (!File.Exists(candidate))
            {
                return candidate;
            }
        }
    }

    public static string SafeFileName(string name, string fallback)
    {
        StringBuilder sb = new();
        foreach (char c in name ?? "")
        {
            sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
        }
        // Leading and trailing spaces and dots are removed because such names are awkward or
        // rejected on Windows.
        string clean = sb.ToString().Trim(' ', '.');
        return clean.Length == 0 ? fallback : clean;
    }
}
