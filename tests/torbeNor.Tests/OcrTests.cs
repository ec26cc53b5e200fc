using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using Tesseract;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>
/// OCR with Tesseract, the engine that runs here (Debian's libtesseract5 and its Thai data, from .ci/run).
/// OcrService.MakeSearchable renders its pages through WPF, so the test takes its steps from a page it
/// renders itself: Tesseract's PDF renderer lays the invisible text over the scan, and the Thai repair
/// puts that text right.
/// </summary>
public sealed class OcrTests
{
    private const string Tessdata = "/usr/share/tesseract-ocr/5/tessdata";

    [Fact]
    public void AThaiScanGetsAnInvisibleTextLayerThatReadsAsThePage()
    {
        const string line = "ทำงานกรุงเทพ 10200";
        string output = Path.Combine(Path.GetTempPath(), "torbenor_ocr_" + Guid.NewGuid().ToString("N"));
        using (var engine = new TesseractEngine(Tessdata, "tha", EngineMode.Default))
        using (var renderer = ResultRenderer.CreatePdfRenderer(output, Tessdata, false))
        using (renderer.BeginDocument("torbeNor OCR"))
        using (var pix = Pix.LoadFromMemory(Scan(line)))
        using (var page = engine.Process(pix))
            renderer.AddPage(page);
        byte[] searchable = File.ReadAllBytes(output + ".pdf");
        File.Delete(output + ".pdf");

        byte[] repaired = ThaiOcrLayer.Repair(searchable);

        Assert.NotEqual(line, ThaiPdfTextTests.PageText(searchable).Trim());   // Tesseract's own layer spaces the letters out and splits ำ
        Assert.Equal(line, ThaiPdfTextTests.PageText(repaired).Trim());
        using var read = PdfReader.Open(new MemoryStream(repaired), PdfDocumentOpenMode.Import);
        var invisible = false;   // drawn in render mode 3, neither filled nor stroked
        foreach (var content in read.Pages[0].Contents)
            invisible |= ThaiOcrLayer.IsOcrLayer(Encoding.Latin1.GetString(content.Stream.UnfilteredValue));
        Assert.True(invisible);
    }

    /// <summary>The line drawn on a page in Loma (fonts-tlwg-loma-ttf) and rendered at 300 dpi, as a grey PGM picture.</summary>
    private static byte[] Scan(string line)
    {
        PdfFontSetup.Ensure();   // the program's own resolver serves the installed Thai faces
        byte[] pdf;
        using (var doc = new PdfDocument())
        {
            var page = doc.AddPage();
            page.Width = XUnit.FromPoint(400);
            page.Height = XUnit.FromPoint(120);
            using (var gfx = XGraphics.FromPdfPage(page))
                gfx.DrawString(line, new XFont("Loma", 20, XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode)),
                    XBrushes.Black, 20, 60);
            using var ms = new MemoryStream();
            doc.Save(ms);
            pdf = ms.ToArray();
        }

        lock (PdfiumNative.PdfiumLock)
        {
            using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(300 / 72.0));
            using var rendered = reader.GetPageReader(0);
            int w = rendered.GetPageWidth(), h = rendered.GetPageHeight();
            var bgra = rendered.GetImage();
            var pgm = new MemoryStream();
            pgm.Write(Encoding.ASCII.GetBytes($"P5\n{w} {h}\n255\n"));
            for (int i = 0; i < w * h; i++)
            {
                // Unpainted pixels are transparent: laid on white.
                int a = bgra[i * 4 + 3], ink = (bgra[i * 4] + bgra[i * 4 + 1] + bgra[i * 4 + 2]) / 3;
                pgm.WriteByte((byte)(255 - a + ink * a / 255));
            }
            return pgm.ToArray();
        }
    }
}
