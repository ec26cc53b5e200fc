using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace TorbeNor.Services;

/// <summary>Names, places and codes of the PDF printer, and how a printed job's file is named.</summary>
public static class PrintJobName
{
    public const string DriverName = "Microsoft Print To PDF";

    /// <summary>What every job the printer writes is called on disk.</summary>
    public const string JobFileName = "job.pdf";

    /// <summary>The driver the printer is installed with when it runs on the engine shipped here.</summary>
    public const string SoldadexDriverName = "torbeNor Printer Driver";

    public const string SoldadexGpd = "TORBENOR.GPD";

    public const string SpoolExtension = ".spl";

    public const string NullPort = "nul:";

    public const int ExitNoDriver = 2;
    public const int ExitFeatureFailed = 3;

    /// <summary>The printer's name: the environment's choice when one is set, the default otherwise.</summary>
    public static string PrinterName => Environment.GetEnvironmentVariable("TORBENOR_PRINTER_NAME") is { Length: > 0 } name ? name : "torbeNor Printer";

    /// <summary>Per printer, and Local\ to the session.</summary>
    public static string WatcherMutex
    {
        get
        {
            // An unset and an empty variable give the same plain mutex name, matching the default
            // printer name.
            string name = Environment.GetEnvironmentVariable("TORBENOR_PRINTER_NAME") ?? "";
            // Backslashes would be read as a namespace separator in a mutex name, so they are
            // replaced.
            return @"Local\torbeNor.PrintWatch" + (name.Length > 0 ? "." + name.Replace('\\', '_') : "");
        }
    }

    public const string WindowsFeature = "Printing-PrintToPDFServices-Features";

    /// <summary>The driver the printer is installed with, from the registry; null when it cannot be read.</summary>
    public static string? DriverOfPrinter()
    {
        try
        {
            using RegistryKey? key = Registry.LocalMachine.OpenSubKey(
                @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + PrinterName);
            return key?.GetValue("Printer Driver") as string;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Whether the printer runs on the driver shipped here: the driver tells them apart.</summary>
    public static bool UsesSoldadexEngine() => string.Equals(DriverOfPrinter(), SoldadexDriverName, StringComparison.OrdinalIgnoreCase);

    public static string SpoolFolder =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torbeNor", "Printer");

    public static string PortName => Path.Combine(SpoolFolder, JobFileName);

    /// <summary>The last /Title string in the file, literal or hex, read as UTF-16 when it starts with a byte order mark; null when there is none.</summary>
    public static string? TitleOf(byte[] pdf)
    {
        // Code page 28591 maps each byte to the char of the same value, so string offsets equal
        // byte offsets and every byte survives the round trip.
        string t = Encoding.GetEncoding(28591).GetString(pdf);
        // The last occurrence is taken because later incremental updates append a newer info
        // dictionary after the old one.
        int i = t.LastIndexOf("/Title", StringComparison.Ordinal);
        if (i < 0)
        {
            return null;
        }

        // Skips the six characters of the /Title key itself.
        i += 6;
        while (i < t.Length && (t[i] == ' ' || t[i] == '\r' || t[i] == '\n'))
        {
            i++;
        }

        if (i >= t.Length)
        {
            return null;
        }

        var b = new System.Collections.Generic.List<byte>();
        if (t[i] == '(')
        {
            int depth = 1;
            i++;
            for (; i < t.Length; i++)
            {
                char c = t[i];
                if (c == '\\' && i + 1 < t.Length)
                {
                    char n = t[++i];
                    if (n >= '0' && n <= '7')
                    {
                        int v = 0;
                        // At most three octal digits form one byte, per the PDF literal string
                        // rules; the counter stops early at the first non-octal character.
                        for (int k = 0; k < 3 && i < t.Length && t[i] >= '0' && t[i] <= '7'; k++, i++)
                        {
                            v = v * 8 + (t[i] - '0');
                        }

                        // Steps back one so the outer loop's increment lands on the first
                        // character after the escape.
                        i--;
                        b.Add((byte)v);
                    }
                    else if (n == '\r' && i + 1 < t.Length && t[i + 1] == '\n')
                    {
                        // A backslash before CR LF continues the line: both end-of-line bytes go.
                        i++;
                    }
                    else if (n != '\r' && n != '\n')
                    {
                        b.Add((byte)(n switch { 'n' => '\n', 'r' => '\r', 't' => '\t', 'b' => '\b', 'f' => '\f', _ => n }));
                    }
                }
                else if (c == '(')
                {
                    // Balanced parentheses inside a literal are part of the text, so only the
                    // closing one at depth zero ends the string.
                    depth++;
                    b.Add((byte)c);
                }
                else if (c == ')')
                {
                    if (--depth == 0)
                    {
                        break;
                    }

                    b.Add((byte)c);
                }
                else
                {
                    b.Add((byte)c);
                }
            }
        }
        else if (t[i] == '<')
        {
            int e = t.IndexOf('>', i);
            if (e < 0)
            {
                return null;
            }

            string hex = Regex.Replace(t.Substring(i + 1, e - i - 1), @"\s", "");
            // An odd digit count is padded with 0, as the PDF rules for hex strings require: "4"
            // reads as 0x40.
            if (hex.Length % 2 == 1)
            {
                hex += "0";
            }

            for (int k = 0; k + 1 < hex.Length; k += 2)
            {
                b.Add(Convert.ToByte(hex.Substring(k, 2), 16));
            }
        }
        else
        {
            return null;
        }

        byte[] raw = b.ToArray();
        // A FE FF byte order mark means UTF-16 big-endian text; anything else is read as Latin-1
        // through code page 28591.
        string s = raw.Length >= 2 && raw[0] == 0xFE && raw[1] == 0xFF
            ? Encoding.BigEndianUnicode.GetString(raw, 2, raw.Length - 2)
            : Encoding.GetEncoding(28591).GetString(raw);
        s = s.Trim();
        return s.Length > 0 ? s : null;
    }

    /// <summary>What Office applications put before the document name when they print.</summary>
    private static readonly string[] Prefixes =
    [
        "Microsoft Word - ",
        "Microsoft Excel - ",
        "Microsoft PowerPoint - ",
        "Microsoft Visio - ",
        "Microsoft Publisher - ",
    ];

    /// <summary>The document name without the program prefix that spooled it; other names pass unchanged, trimmed.</summary>
    public static string? WithoutProgram(string? document)
    {
        if (document is null)
        {
            return null;
        }

        string d = document.Trim();
        foreach (string p in Prefixes)
        {
            // Only the first matching prefix is stripped, and only at the start of the name.
            if (d.StartsWith(p, StringComparison.OrdinalIgnoreCase))
            {
                return d[p.Length..].Trim();
            }
        }

        return d;
    }

    /// <summary>File extensions dropped from the end of a document name.</summary>
    private static readonly System.Collections.Generic.HashSet<string> Extensions = new(StringComparer.OrdinalIgnoreCase)
    {
        "doc", "docx", "docm", "rtf", "odt", "xls", "xlsx", "xlsm", "xlsb", "csv", "ods", "ppt", "pptx", "pptm", "odp",
        "txt", "log", "pdf", "htm", "html", "mht", "xml", "json", "msg", "eml",
        "dwg", "dxf", "vsd", "vsdx", "png", "jpg", "jpeg", "gif", "bmp", "tif", "tiff",
    };

    /// <summary>A usable file stem from whatever the application called the job: a URL keeps its last segment, an absolute path its file name, a known extension is dropped, and characters a file name cannot hold become '_'. Falls back to the given name and the print time.</summary>
    public static string FileStem(string? document, DateTime printed, string fallback)
    {
        string t = WithoutProgram(document) ?? "";
        // A scheme separator after the first character marks a URL; query and fragment are cut
        // before the last segment is taken.
        if (t.IndexOf("://", StringComparison.Ordinal) > 0)
        {
            int q = t.IndexOfAny(['?', '#']);
            if (q >= 0)
            {
                t = t[..q];
            }

            t = t.TrimEnd('/');
            int s = t.LastIndexOf('/');
            // A URL ending in its host keeps the whole string, to be cleaned up by the character
            // replacement below.
            if (s >= 0 && s < t.Length - 1)
            {
                t = Uri.UnescapeDataString(t[(s + 1)..]);
            }
        }
        else if (Regex.IsMatch(t, @"^([A-Za-z]:\\|\\\\)"))
        {
            int s = t.LastIndexOfAny(['\\', '/']);
            if (s >= 0 && s < t.Length - 1)
            {
                t = t[(s + 1)..];
            }
        }

        // Only an extension in the known list is dropped, so "Report v1.2" keeps its ".2".
        var m = Regex.Match(t, @"^(.+)\.([A-Za-z0-9]{1,5})$");
        if (m.Success && Extensions.Contains(m.Groups[2].Value))
        {
            t = m.Groups[1].Value;
        }

        var sb = new StringBuilder(t.Length);
        foreach (char c in t)
        {
            sb.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) >= 0 ? '_' : c);
        }

        // Trimming dots and underscores keeps the stem from ending in a dot, which Windows file
        // names cannot do.
        t = Regex.Replace(sb.ToString(), @"\s+", " ").Trim(' ', '.', '_');
        if (t.Length > 80)
        {
            // Capped at 80 characters, then trimmed again so the cut does not leave a trailing
            // space or dot.
            t = t[..80].TrimEnd(' ', '.');
        }

        // An empty stem becomes the fallback plus the print time, for example "Printout 2024-01-31
        // 142005".
        return t.Length > 0 ? t : $"{fallback} {printed.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture)}";
    }
}
