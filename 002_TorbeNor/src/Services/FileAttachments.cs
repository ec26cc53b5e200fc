using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// Files carried inside a PDF (its embedded files, listed under /Names /EmbeddedFiles).
/// </summary>
public static class FileAttachments
{
    /// <summary><paramref name="pdf"/> carrying <paramref name="content"/> as an attached file named <paramref name="name"/>.</summary>
    public static byte[] Add(byte[] pdf, string name, byte[] content)
    {
        using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify);
        doc.AddEmbeddedFile(name, new MemoryStream(content, false));
        using var ms = new MemoryStream();
        doc.Save(ms, false);
        return ms.ToArray();
    }
}
