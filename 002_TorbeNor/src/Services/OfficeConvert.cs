using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>
/// Word, Excel and PowerPoint files (and HTML pages) made into PDF by an Office program on this
/// computer: Microsoft Office's own export, driven through COM (<see cref="OfficeEngine.MsOffice"/>),
/// or LibreOffice run headless (<see cref="OfficeEngine.LibreOffice"/>), whichever is installed.
/// </summary>
public static class OfficeConvert
{
    /// <summary>The files an open or insert dialog offers as Office files.</summary>
    public const string FilterPattern =
        "*.doc;*.docx;*.docm;*.dot;*.dotx;*.rtf;*.odt;*.xls;*.xlsx;*.xlsm;*.xlsb;*.ods;*.csv;*.ppt;*.pptx;*.pptm;*.pps;*.ppsx;*.odp";

    private static readonly HashSet<string> Extensions = FilterPattern.Split(';').Select(p => p[1..]).ToHashSet(StringComparer.OrdinalIgnoreCase);

    /// <summary>Which Office program a file belongs to, by its extension; null for other files.</summary>
    public static OfficeKind? KindOf(string path)
    {
        string ext = Path.GetExtension(path).ToLowerInvariant();
        if (!Extensions.Contains(ext)) return null;
        return ext switch
        {
            ".xls" or ".xlsx" or ".xlsm" or ".xlsb" or ".ods" or ".csv" => OfficeKind.Excel,
            ".ppt" or ".pptx" or ".pptm" or ".pps" or ".ppsx" or ".odp" => OfficeKind.PowerPoint,
            _ => OfficeKind.Word,
        };
    }

    public static bool IsOffice(string path) => KindOf(path) != null;

    /// <summary>
    /// A workbook's sheets by name, in order, for choosing which to convert (<see cref="OfficeOptions.Sheets"/>):
    /// read from an .xlsx or .xlsm file; empty for other files and for one that cannot be read.
    /// </summary>
    public static List<string> SheetNames(string path)
    {
        if (Path.GetExtension(path).ToLowerInvariant() is not (".xlsx" or ".xlsm")) return [];
        try
        {
            using var book = DocumentFormat.OpenXml.Packaging.SpreadsheetDocument.Open(path, false);
            return book.WorkbookPart?.Workbook?.Sheets?.OfType<DocumentFormat.OpenXml.Spreadsheet.Sheet>()
                .Select(s => s.Name?.Value ?? "").ToList() ?? [];
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException or InvalidDataException
                                  or DocumentFormat.OpenXml.Packaging.OpenXmlPackageException) { return []; }
    }

    /// <summary>The COM class each kind is exported by.</summary>
    private static string ProgId(OfficeKind kind) => kind switch
    {
        OfficeKind.Excel => "Excel.Application",
        OfficeKind.PowerPoint => "PowerPoint.Application",
        _ => "Word.Application",
    };

    /// <summary>The engines that can convert a kind here, Microsoft Office first.</summary>
    public static IReadOnlyList<OfficeEngine> Engines(OfficeKind kind)
    {
        var found = new List<OfficeEngine>();
        if (OperatingSystem.IsWindows() && Type.GetTypeFromProgID(ProgId(kind)) != null) found.Add(OfficeEngine.MsOffice);
        if (SofficePath() is { } soffice && HasLibreOfficePart(soffice, kind)) found.Add(OfficeEngine.LibreOffice);
        return found;
    }

    /// <summary>
    /// LibreOffice's part for a kind is installed (Writer, Calc, Impress, which may come apart):
    /// its library lies beside soffice's program, in Frameworks on a Mac.
    /// </summary>
    private static bool HasLibreOfficePart(string soffice, OfficeKind kind)
    {
        string folder = Path.GetDirectoryName(new FileInfo(soffice).ResolveLinkTarget(true)?.FullName ?? soffice)!;
        string part = kind switch { OfficeKind.Excel => "sclo", OfficeKind.PowerPoint => "sdlo", _ => "swlo" };
        return OperatingSystem.IsWindows() ? File.Exists(Path.Combine(folder, part + ".dll"))
            : File.Exists(Path.Combine(folder, "lib" + part + ".so")) || File.Exists(Path.Combine(folder, "..", "Frameworks", "lib" + part + ".dylib"));
    }

    /// <summary>LibreOffice's program: soffice on the PATH, else in its usual folders; null when it is not installed.</summary>
    public static string? SofficePath()
    {
        string exe = OperatingSystem.IsWindows() ? "soffice.exe" : "soffice";
        var folders = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries)
            .Concat([Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "LibreOffice", "program"),
                     Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "LibreOffice", "program"),
                     "/usr/lib/libreoffice/program", "/opt/libreoffice/program", "/Applications/LibreOffice.app/Contents/MacOS"]);
        return folders.Select(f => Path.Combine(f, exe)).FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// The file as PDF, made by <paramref name="engine"/> with <paramref name="options"/>. Throws
    /// <see cref="TimeoutException"/> past <paramref name="timeout"/> (the program is stopped),
    /// <see cref="OperationCanceledException"/> when cancelled, and
    /// <see cref="InvalidOperationException"/> when the program made no PDF.
    /// </summary>
    public static byte[] ToPdf(string path, OfficeOptions options, OfficeEngine engine, TimeSpan timeout, CancellationToken cancel = default)
    {
        var kind = KindOf(path) ?? throw new ArgumentException("Not an Office file.", nameof(path));
        path = Path.GetFullPath(path);
        if (engine == OfficeEngine.LibreOffice)
        {
            // Sheets, page fitting, layout and comments are Microsoft Office's alone (the office.engine.lo text says so).
            var settings = new Dictionary<string, object> { ["ExportBookmarks"] = options.Bookmarks };
            if (options.ForEmail) { settings["ReduceImageResolution"] = true; settings["MaxImageResolution"] = 150; settings["Quality"] = 75; }
            string filter = kind switch { OfficeKind.Excel => "calc_pdf_Export", OfficeKind.PowerPoint => "impress_pdf_Export", _ => "writer_pdf_Export" };
            return WithLibreOffice(path, filter, settings, timeout, cancel);
        }
        return OnStaThread(target => ExportWithOffice(kind, path, target, options), timeout, cancel);
    }

    /// <summary>
    /// An HTML page (a mail as <see cref="OfficeMail.Page"/> writes it) as PDF, laid out by Word's
    /// HTML import or by LibreOffice's; <paramref name="forScreen"/> makes a smaller file.
    /// </summary>
    public static byte[] HtmlToPdf(string htmlPath, OfficeEngine engine, bool forScreen, TimeSpan timeout, CancellationToken cancel = default)
    {
        htmlPath = Path.GetFullPath(htmlPath);
        if (engine == OfficeEngine.LibreOffice)
        {
            var settings = new Dictionary<string, object>();
            if (forScreen) { settings["ReduceImageResolution"] = true; settings["MaxImageResolution"] = 150; settings["Quality"] = 75; }
            // Read into Writer itself, not Writer/Web, whose export starts with an empty page.
            return WithLibreOffice(htmlPath, "writer_pdf_Export", settings, timeout, cancel, "HTML (StarWriter)");
        }
        return OnStaThread(target => ExportWithOffice(OfficeKind.Word, htmlPath, target, new OfficeOptions { ForEmail = forScreen, Bookmarks = false }),
            timeout, cancel);
    }

    // ---- LibreOffice ----

    /// <summary>
    /// Runs soffice headless with a profile of its own (so an open LibreOffice is not disturbed),
    /// the export filter's settings given as JSON, and reads the PDF it writes.
    /// </summary>
    private static byte[] WithLibreOffice(string path, string filter, Dictionary<string, object> settings, TimeSpan timeout, CancellationToken cancel,
        string? importFilter = null)
    {
        string soffice = SofficePath() ?? throw new InvalidOperationException("LibreOffice is not installed.");
        var work = Directory.CreateTempSubdirectory("torbeNor-office-");
        try
        {
            var json = JsonSerializer.Serialize(settings.ToDictionary(s => s.Key, s => new
            {
                type = s.Value is bool ? "boolean" : "long",
                value = s.Value is bool b ? (b ? "true" : "false") : s.Value.ToString(),
            }));
            var start = new ProcessStartInfo(soffice) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
            start.ArgumentList.Add("-env:UserInstallation=" + new Uri(Path.Combine(work.FullName, "profile")).AbsoluteUri);
            foreach (var a in new[] { "--headless", "--norestore", "--nolockcheck", "--nodefault", "--nologo" }) start.ArgumentList.Add(a);
            if (importFilter != null) start.ArgumentList.Add("--infilter=" + importFilter);
            start.ArgumentList.Add("--convert-to");
            start.ArgumentList.Add("pdf:" + filter + (settings.Count > 0 ? ":" + json : ""));
            start.ArgumentList.Add("--outdir");
            start.ArgumentList.Add(work.FullName);
            start.ArgumentList.Add(path);
            using var process = Process.Start(start) ?? throw new InvalidOperationException("LibreOffice did not start.");
            var said = process.StandardError.ReadToEndAsync();
            _ = process.StandardOutput.ReadToEndAsync();
            var until = DateTime.UtcNow + timeout;
            while (!process.WaitForExit(200))
            {
                if (!cancel.IsCancellationRequested && DateTime.UtcNow < until) continue;
                try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
                cancel.ThrowIfCancellationRequested();
                throw new TimeoutException();
            }
            string pdf = Path.Combine(work.FullName, Path.GetFileNameWithoutExtension(path) + ".pdf");
            if (!File.Exists(pdf)) throw new InvalidOperationException(said.Result.Trim() is { Length: > 0 } why ? why : "LibreOffice made no PDF.");
            return File.ReadAllBytes(pdf);
        }
        finally
        {
            try { work.Delete(true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    // ---- Microsoft Office ----

    /// <summary>
    /// Runs an export on a thread of its own (single-threaded, as Office's objects want) and reads
    /// the PDF it writes to a temporary file. Past the timeout or on cancelling, the export is left
    /// to finish on its own and the caller gets the exception at once.
    /// </summary>
    private static byte[] OnStaThread(Action<string> export, TimeSpan timeout, CancellationToken cancel)
    {
        string output = Path.Combine(Path.GetTempPath(), "torbeNor-office-" + Guid.NewGuid().ToString("N") + ".pdf");
        Exception? failed = null;
        var thread = new Thread(() =>
        {
            try { export(output); }
            catch (Exception e) { failed = e; }
        }) { IsBackground = true };
        thread.TrySetApartmentState(ApartmentState.STA);
        thread.Start();
        var until = DateTime.UtcNow + timeout;
        while (!thread.Join(200))
        {
            cancel.ThrowIfCancellationRequested();
            if (DateTime.UtcNow > until) throw new TimeoutException();
        }
        try
        {
            if (failed != null) throw new InvalidOperationException(failed.InnerException?.Message ?? failed.Message, failed);
            if (!File.Exists(output)) throw new InvalidOperationException("Office made no PDF.");
            return File.ReadAllBytes(output);
        }
        finally { try { File.Delete(output); } catch (IOException) { } }
    }

    /// <summary>Office's own "export as PDF" for the kind, through late-bound COM, the program closed afterwards.</summary>
    private static void ExportWithOffice(OfficeKind kind, string path, string output, OfficeOptions o)
    {
        var type = Type.GetTypeFromProgID(ProgId(kind)) ?? throw new InvalidOperationException(ProgId(kind) + " is not installed.");
        dynamic app = Activator.CreateInstance(type)!;
        try
        {
            switch (kind)
            {
                case OfficeKind.Word:
                {
                    app.Visible = false;
                    app.DisplayAlerts = 0;                                  // wdAlertsNone
                    dynamic doc = app.Documents.Open(path, false, true, false);  // FileName, ConfirmConversions, ReadOnly, AddToRecentFiles
                    try
                    {
                        doc.ExportAsFixedFormat(output, 17,                 // wdExportFormatPDF
                            false, o.ForEmail ? 1 : 0, 0, 1, 1,             // OpenAfterExport, OptimizeFor, Range (whole), From, To
                            o.IncludeComments ? 7 : 0, true, true,          // Item (with markup or not), IncludeDocProps, KeepIRM
                            o.Bookmarks ? 1 : 0, true, true, false);        // CreateBookmarks (headings), DocStructureTags, BitmapMissingFonts, PDF/A
                    }
                    finally { doc.Close(0); Marshal.FinalReleaseComObject(doc); }
                    break;
                }
                case OfficeKind.Excel:
                {
                    app.Visible = false;
                    app.DisplayAlerts = false;
                    dynamic book = app.Workbooks.Open(path, 0, true);       // FileName, UpdateLinks, ReadOnly
                    try
                    {
                        foreach (dynamic sheet in book.Worksheets)
                        {
                            // Sheets not asked for are hidden in this unsaved, read-only copy.
                            if (o.Sheets is { Count: > 0 } only && !only.Contains((string)sheet.Name)) sheet.Visible = 0;
                            else if (o.FitToWidth)
                            {
                                sheet.PageSetup.Zoom = false;
                                sheet.PageSetup.FitToPagesWide = 1;
                                sheet.PageSetup.FitToPagesTall = false;
                            }
                        }
                        book.ExportAsFixedFormat(0, output, o.ForEmail ? 1 : 0, true, false); // xlTypePDF, Filename, Quality, IncludeDocProperties, IgnorePrintAreas
                    }
                    finally { book.Close(false); Marshal.FinalReleaseComObject(book); }
                    break;
                }
                default:
                {
                    dynamic show = app.Presentations.Open(path, -1, 0, 0); // FileName, ReadOnly, Untitled, WithWindow
                    try
                    {
                        int layout = o.NotesPages ? 5 : o.SlidesPerPage switch { 2 => 2, 3 => 3, 4 => 8, 6 => 4, 9 => 9, _ => 1 };
                        try { show.ExportAsFixedFormat(output, 2, o.ForEmail ? 2 : 1, 0, 1, layout); } // PDF, intent, frame, handout order, output type
                        catch (COMException) { show.SaveAs(output, 32); }    // ppSaveAsPDF, when the export is refused
                    }
                    finally { show.Close(); Marshal.FinalReleaseComObject(show); }
                    break;
                }
            }
        }
        finally
        {
            try { app.Quit(); } catch (COMException) { }
            Marshal.FinalReleaseComObject(app);
        }
    }
}
