using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TorbeNor.Services
{
  /// <summary>
  /// The identities the print watcher and the engine share: the printer's name,
  /// its drivers, its port and spool folder, and how a printed document's title
  /// becomes the name of its PDF.
  /// </summary>
  public static class PrintJobName
  {
    /// <summary>The driver the printer is installed with by default.</summary>
    public const string DriverName = "Microsoft Print To PDF";

    /// <summary>
    /// The printer's name in the spooler. It is overridden by TORBENOR_PRINTER_NAME,
    /// so a second printer may stand beside the real one for testing.
    /// </summary>
    public static string PrinterName =>
      Environment.GetEnvironmentVariable("TORBENOR_PRINTER_NAME") is { Length: > 0 } name
        ? name
        : "torbeNor Printer";

    /// <summary>The name of the watcher's mutex; a test printer gets its own.</summary>
    public static string WatcherMutex
    {
      get
      {
        string suffix = Environment.GetEnvironmentVariable("TORBENOR_PRINTER_NAME") ?? "";
        return "Local\\torbeNor.PrintWatch" + (suffix.Length == 0 ? "" : "." + suffix.Replace('\\', '_'));
      }
    }

    /// <summary>
    /// The driver the spooler keeps in the queue's registry record, or null where
    /// there is no such printer.
    /// </summary>
    public static string DriverOfPrinter()
    {
      try
      {
        using (var printer = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(
          @"SYSTEM\CurrentControlSet\Control\Print\Printers\" + PrinterName))
          return printer?.GetValue("Printer Driver") as string;
      }
      catch { return null; }
    }

    public static bool UsesSoldadexEngine() =>
      string.Equals(DriverOfPrinter(), SoldadexDriverName, StringComparison.OrdinalIgnoreCase);

    /// <summary>The file name of the printer's port inside the spool folder.</summary>
    public const string JobFileName = "job.pdf";

    static readonly string[] Prefixes = { "Microsoft Word - ", "Microsoft Excel - ", "Microsoft PowerPoint - ", "Microsoft Visio - ", "Microsoft Publisher - " };
    static readonly HashSet<string> Extensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
      "doc", "docx", "docm", "rtf", "odt",
      "xls", "xlsx", "xlsm", "xlsb", "csv", "ods",
      "ppt", "pptx", "pptm", "odp",
      "txt", "log",
      "pdf", "htm", "html", "mht", "xml", "json",
      "msg", "eml",
      "dwg", "dxf", "vsd", "vsdx",
      "png", "jpg", "jpeg", "gif", "bmp", "tif", "tiff",
    };

    /// <summary>
    /// Where the printer's files are: a folder in the machine's ProgramData, since a
    /// service's profile is not the user's.
    /// </summary>
    public static string SpoolFolder =>
      Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "torbeNor", "Printer");

    /// <summary>The port the printer writes its PDF to.</summary>
    public static string PortName => Path.Combine(SpoolFolder, JobFileName);

    /// <summary>The engine's own driver.</summary>
    public const string SoldadexDriverName = "torbeNor Printer Driver";

    /// <summary>The engine driver's device description file.</summary>
    public const string SoldadexGpd = "TORBENOR.GPD";

    /// <summary>The port that writes nowhere, used while the engine's driver holds the queue.</summary>
    public const string NullPort = "nul:";

    // ---- the setup's exits --------------------------------------------------

    /// <summary>No driver could be installed.</summary>
    public const int ExitNoDriver = 2;

    /// <summary>Windows would not enable the PDF printing feature.</summary>
    public const int ExitFeatureFailed = 3;

    /// <summary>Windows' own name for the PDF printing feature.</summary>
    public const string WindowsFeature = "Printing-PrintToPDFServices-Features";

    /// <summary>The extension of the spooler's files.</summary>
    public const string SpoolExtension = ".spl";

    /// <summary>The title the PDF gives itself in its /Title entry, or null where it has none.</summary>
    public static string TitleOf(byte[] pdf)
    {
      string text = Encoding.GetEncoding(28591).GetString(pdf);
      int i = text.LastIndexOf("/Title", StringComparison.Ordinal);
      if (i < 0) return null;
      int p = i + 6;
      while (p < text.Length && (text[p] == ' ' || text[p] == '\r' || text[p] == '\n')) p++;
      if (p >= text.Length) return null;
      var raw = new List<byte>();
      if (text[p] == '(')
      {
        int depth = 1;
        p++;
        while (p < text.Length)
        {
          char c = text[p];
          if (c == '\\' && p + 1 < text.Length)
          {
            char e = text[++p];
            if (e >= '0' && e <= '7')
            {
              int code = 0;
              for (int d = 0; d < 3 && p < text.Length && text[p] >= '0' && text[p] <= '7'; p++, d++)
                code = code * 8 + (text[p] - '0');
              p--;
              raw.Add((byte)code);
            }
            else if (e != '\r' && e != '\n')
              raw.Add((byte)(e == 'n' ? '\n' : e == 'r' ? '\r' : e == 't' ? '\t' : e == 'b' ? '\b' : e == 'f' ? '\f' : e));
          }
          else if (c == '(') { depth++; raw.Add((byte)c); }
          else if (c == ')') { if (--depth == 0) break; raw.Add((byte)c); }
          else raw.Add((byte)c);
          p++;
        }
      }
      else if (text[p] == '<')
      {
        int close = text.IndexOf('>', p);
        if (close < 0) return null;
        string hex = Regex.Replace(text.Substring(p + 1, close - p - 1), @"\s", "");
        if (hex.Length % 2 == 1) hex += "0";
        for (int h = 0; h + 1 < hex.Length; h += 2) raw.Add(Convert.ToByte(hex.Substring(h, 2), 16));
      }
      else return null;
      byte[] bytes = raw.ToArray();
      string title = bytes.Length >= 2 && bytes[0] == 0xFE && bytes[1] == 0xFF
        ? Encoding.BigEndianUnicode.GetString(bytes, 2, bytes.Length - 2)
        : Encoding.GetEncoding(28591).GetString(bytes);
      title = title.Trim();
      return title.Length > 0 ? title : null;
    }

    /// <summary>Without the program that wrote it ahead of the file's name.</summary>
    public static string WithoutProgram(string document)
    {
      if (document == null) return null;
      string text = document.Trim();
      foreach (string prefix in Prefixes)
        if (text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
          return text.Substring(prefix.Length).Trim();
      return text;
    }

    /// <summary>A document's name, reduced to a name a file can be given.</summary>
    public static string FileStem(string document, DateTime printed, string fallback)
    {
      string name = WithoutProgram(document) ?? "";
      string target = name;

      // An address keeps its last path segment, without query or fragment; a local
      // or network path keeps its file name.

      bool isUrl = target.IndexOf("://", StringComparison.Ordinal) > 0;

      if (isUrl)
      {
        int cut = target.IndexOfAny(new[] { '?', '#' });
        if (cut >= 0) target = target.Substring(0, cut);

        target = target.TrimEnd('/');

        int slash = target.LastIndexOf('/');
        if (slash >= 0 && slash < target.Length - 1)
          target = Uri.UnescapeDataString(target.Substring(slash + 1));
      }
      else if (Regex.IsMatch(target, @"^([A-Za-z]:\\|\\\\)"))
      {
        int slash = target.LastIndexOfAny(new[] { '\\', '/' });
        if (slash >= 0 && slash < target.Length - 1) target = target.Substring(slash + 1);
      }

      // A known document extension is dropped.
      var m = Regex.Match(target, @"^(.+)\.([A-Za-z0-9]{1,5})$");
      if (m.Success && Extensions.Contains(m.Groups[2].Value)) target = m.Groups[1].Value;

      var clean = new StringBuilder(target.Length);
      foreach (char c in target)
        clean.Append(Array.IndexOf(Path.GetInvalidFileNameChars(), c) < 0 ? c : '_');
      target = Regex.Replace(clean.ToString(), @"\s+", " ").Trim(' ', '.', '_');

      if (target.Length > 80) target = target.Substring(0, 80).TrimEnd(' ', '.');
      if (target.Length == 0) target = fallback + " " + printed.ToString("yyyy-MM-dd HHmmss", CultureInfo.InvariantCulture);
      return target;
    }
  }
}
