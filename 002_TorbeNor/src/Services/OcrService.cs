using System.IO;
using System.Net.Http;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using Tesseract;

namespace TorbeNor.Services;

public static class OcrService
{
    /// <summary>Enough to read small court print; above this only slows Tesseract down.</summary>
    internal const int Dpi = 300;

    private static string LegacyDir => Path.Combine(AppContext.BaseDirectory, "tessdata");

    private static readonly string _tessdataDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "torbeNor", "tessdata");

    /// <summary>
    /// Kept in a folder the user owns. tessdata used to sit next to the app, which
    /// worked from a Visual Studio build — and then failed quietly for anyone who
    /// installed the application somewhere they're not allowed to write.
    /// </summary>
    public static string TessdataDir
    {
        // Runs the create-and-migrate step once per process; later calls just return the path,
        // even if the first try threw.
        get
        {
            if (_ensured) return _tessdataDir;
            _ensured = true;
            try
            {
                Directory.CreateDirectory(_tessdataDir);
                // Earlier builds put them beside the exe. Bring them along rather
                // than asking the same people to download everything twice.
                if (Directory.Exists(LegacyDir) &&
                    !Directory.EnumerateFiles(_tessdataDir, "*.traineddata").Any())
                    foreach (string f in Directory.EnumerateFiles(LegacyDir, "*.traineddata"))
                        File.Copy(f, Path.Combine(_tessdataDir, Path.GetFileName(f)), overwrite: true);
            }
            catch { /* the caller sees IsAvailable == false, which is all it needs */ }
            return _tessdataDir;
        }
    }

    private static bool _ensured;

    public static bool IsAvailable =>
        Directory.Exists(TessdataDir) &&
        Directory.EnumerateFiles(TessdataDir, "*.traineddata").Any();

    public sealed record OcrLang(string Code, string Name);

    /// <summary>What may be downloaded.</summary>
    public static readonly OcrLang[] Downloadable =
    {
        new("eng", "English"), new("tha", "Thai"),
        new("chi_sim", "Chinese (Simplified)"), new("chi_tra", "Chinese (Traditional)"),
        new("jpn", "Japanese"), new("kor", "Korean"),
        new("fra", "French"), new("deu", "German"), new("spa", "Spanish"),
        new("vie", "Vietnamese"), new("lao", "Lao"), new("khm", "Khmer"),
        new("ara", "Arabic"), new("rus", "Russian"),
    };

    public static async Task DownloadLanguageAsync(string code)
    {
        // Reading the property makes sure the folder exists before the download is written into
        // it.
        _ = TessdataDir; // creates it
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(5) };
        string url = $"https://github.com/tesseract-ocr/tessdata_fast/raw/main/{code}.traineddata";
        // The whole model is held in memory and only written once complete, so a failed download
        // leaves no partial file behind.
        byte[] data = await http.GetByteArrayAsync(url);
        await File.WriteAllBytesAsync(Path.Combine(_tessdataDir, code + ".traineddata"), data);
    }

    private static readonly Dictionary<string, string> Names = new(StringComparer.OrdinalIgnoreCase)
    {
        ["eng"] = "English", ["tha"] = "Thai", ["chi_sim"] = "Chinese (Simplified)",
        ["chi_tra"] = "Chinese (Traditional)", ["jpn"] = "Japanese", ["kor"] = "Korean",
        ["fra"] = "French", ["deu"] = "German", ["spa"] = "Spanish", ["vie"] = "Vietnamese",
        ["lao"] = "Lao", ["mya"] = "Burmese", ["khm"] = "Khmer", ["ara"] = "Arabic", ["rus"] = "Russian",
        ["por"] = "Portuguese", ["ita"] = "Italian", ["osd"] = "Orientation/script",
    };

    public static string FriendlyName(string code) =>
        Names.TryGetValue(code, out var n) ? $"{n} ({code})" : code;

    /// <summary>Language codes that have a trained model in the folder now.</summary>
    public static List<string> AvailableLanguages() =>
        !Directory.Exists(TessdataDir) ? new()
        : Directory.EnumerateFiles(TessdataDir, "*.traineddata")
                   .Select(Path.GetFileNameWithoutExtension).Where(c => c is not null && !c.Equals("osd", StringComparison.OrdinalIgnoreCase))
                   .Select(c => c!).OrderBy(c => c).ToList();

    public static void AddLanguageFile(string path)
    {
        Directory.CreateDirectory(TessdataDir);
        File.Copy(path, Path.Combine(TessdataDir, Path.GetFileName(path)), overwrite: true);
    }

    public static int PageCount(byte[] bytes)
    {
        IDocReader? doc = null;
        try
        {
            // Every Pdfium call goes through this lock; the reader is retired outside it in the
            // finally block.
            lock (PdfRenderService.PdfiumLock)
            {
                doc = DocLib.Instance.GetDocReader(bytes, new PageDimensions(1));
                return doc.GetPageCount();
            }
        }
        finally { PdfRenderService.Retire(doc); }
    }

    /// <summary>
    /// Runs Tesseract page by page into its PDF renderer, then, only when langs includes "tha",
    /// passes the result through the Thai repair. Cancellation is checked before each page and
    /// before the repair.
    /// </summary>
    public static byte[] MakeSearchable(byte[] bytes, string langs, Action<int, int>? progress = null,
        CancellationToken ct = default,
        ThaiOcrLayer.Proofreader? proofread = null, Action<int, int>? proofreadProgress = null,
        bool proofreaderSawThePage = false)
    {
        int pages = PageCount(bytes);
        string outputBase = Path.Combine(Path.GetTempPath(), "torbenor_ocr_" + Guid.NewGuid().ToString("N"));

        // The engine loads every model named in langs ("tha+eng" style) from TessdataDir, and
        // fails if one is missing.
        using (var engine = new TesseractEngine(TessdataDir, langs, EngineMode.Default))
        using (var renderer = ResultRenderer.CreatePdfRenderer(outputBase, TessdataDir, false))
        using (renderer.BeginDocument("torbeNor OCR"))
        {
            for (int i = 0; i < pages; i++)
            {
                ct.ThrowIfCancellationRequested();
                using var pix = Pix.LoadFromMemory(RenderPagePng(bytes, i));
                using var page = engine.Process(pix);
                renderer.AddPage(page);
                // Only the recognition half; the Thai repair after this reports on its own.
                progress?.Invoke(i + 1, pages);
            }
        }

        // The renderer writes to the path it was given plus ".pdf", so that is where the output is
        // read back from.
        string written = outputBase + ".pdf";
        byte[] produced = File.ReadAllBytes(written);
        // A leftover temp file is not worth failing a finished OCR over.
        try { File.Delete(written); } catch { }

        // Everything after Tesseract is needed by Thai and by nothing else.
        if (!langs.Contains("tha", StringComparison.OrdinalIgnoreCase)) return produced;

        ct.ThrowIfCancellationRequested();
        return ThaiOcrLayer.Repair(produced, proofread, proofreadProgress, proofreaderSawThePage);
    }

    /// <summary>A page as PNG at 300 dpi, on a white backing.</summary>
    internal static byte[] RenderPagePng(byte[] bytes, int pageIndex)
    {
        IDocReader? doc = null;
        try
        {
            lock (PdfRenderService.PdfiumLock)
            {
                // Scaling by 300/72 turns 72-point PDF units into 300 dpi pixels: a 612-point-wide
                // Letter page renders 2550 pixels wide.
                doc = DocLib.Instance.GetDocReader(bytes, new PageDimensions(Dpi / 72.0));
                using var page = doc.GetPageReader(pageIndex);
                int w = page.GetPageWidth(), h = page.GetPageHeight();
                byte[] px = PdfRenderService.OnWhite(page.GetImage(), w, h);
                // Stride is w * 3 because Bgr24 uses three bytes per pixel with no padding.
                var bmp = BitmapSource.Create(w, h, Dpi, Dpi, PixelFormats.Bgr24, null, px, w * 3);
                var enc = new PngBitmapEncoder();
                enc.Frames.Add(BitmapFrame.Create(bmp));
                using var ms = new MemoryStream();
                enc.Save(ms);
                return ms.ToArray();
            }
        }
        finally { PdfRenderService.Retire(doc); }
    }
}
