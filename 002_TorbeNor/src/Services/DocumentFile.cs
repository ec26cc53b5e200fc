using System.Text;
using System.Text.RegularExpressions;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace TorbeNor.Services;

/// <summary>
/// A document's file as a whole: what its owner allows (/Encrypt /P), writing it safely, and
/// putting several PDFs together into one.
/// </summary>
public static class DocumentFile
{
    /// <summary>What the owner of an encrypted file allows; everything for a file without /Encrypt.</summary>
    public readonly record struct Rights(bool CopyText, bool Annotate, bool Modify);

    /// <summary>The rights the file's /P grants (bit 4 modify, bit 5 copy, bit 6 annotate).</summary>
    public static Rights RightsOf(byte[] pdf)
    {
        try
        {
            string all = Encoding.Latin1.GetString(pdf);
            string trailer = PdfXref.For(all).TrailerDict;
            if (trailer.Length == 0) trailer = IncrementalAnnotService.LastTrailer(all);
            var enc = Regex.Match(trailer, @"/Encrypt\s*(<<.*?>>|(\d+)\s+\d+\s+R)", RegexOptions.Singleline);
            if (!enc.Success) return new Rights(true, true, true);
            string dict = enc.Groups[2].Success ? IncrementalAnnotService.ObjBody(all, int.Parse(enc.Groups[2].Value)) : enc.Groups[1].Value;
            var p = Regex.Match(dict, @"/P\s+(-?\d+)");
            // A security handler without /P grants nothing beyond reading.
            long bits = p.Success ? long.Parse(p.Groups[1].Value) : 0;
            return new Rights((bits & 16) != 0, (bits & 32) != 0, (bits & 8) != 0);
        }
        catch (Exception e) when (e is InvalidOperationException or FormatException or ArgumentException)
        {
            // No trailer to read: nothing says the file is restricted.
            return new Rights(true, true, true);
        }
    }

    /// <summary>
    /// Writes <paramref name="bytes"/> to <paramref name="path"/> through a file beside it, so a
    /// failure half-way never leaves the old file broken; metadata text that is not well-formed XML
    /// is mended on the way (<see cref="XmpTextFix.Write"/>).
    /// </summary>
    public static void Write(string path, byte[] bytes)
    {
        string full = Path.GetFullPath(path);
        Directory.CreateDirectory(Path.GetDirectoryName(full)!);
        string part = full + ".part";
        XmpTextFix.Write(part, bytes);
        File.Move(part, full, overwrite: true);
    }

    /// <summary>The pages of <paramref name="pdfs"/>, in order, as one PDF.</summary>
    public static byte[] Merge(IReadOnlyList<byte[]> pdfs)
    {
        if (pdfs.Count == 1) return pdfs[0];
        using var target = new PdfDocument();
        foreach (var pdf in pdfs)
        {
            using var source = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
            foreach (var page in source.Pages) target.AddPage(page);
            if (string.IsNullOrEmpty(target.Info.Title) && !string.IsNullOrEmpty(source.Info.Title))
                target.Info.Title = source.Info.Title;
        }
        using var ms = new MemoryStream();
        target.Save(ms, false);
        return ms.ToArray();
    }

    /// <summary>The number of pages; 0 for bytes PDFsharp cannot read.</summary>
    public static int PageCount(byte[] pdf)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
            return doc.PageCount;
        }
        catch (Exception e) when (e is InvalidOperationException or IOException or PdfReaderException) { return 0; }
    }
}
