/*
 * Checks the Thai text path from shaping to reading back. ThaiShaper shapes the text,
 * CidFontEmbedder writes the glyph runs, Pdfium extracts the text again, and PDFsharp walks the
 * written font objects. PageText and EmbeddedFont are shared helpers that read a produced PDF
 * back. Further tests join subset copies of a face and check that the OS/2 embedding permissions
 * decide whether a font may go in.
 */
using System.Text.RegularExpressions;
using Docnet.Core;
using Docnet.Core.Models;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>Thai text written into PDFs through the font and shaping layer the stamps, signatures and printed jobs use.</summary>
public sealed class ThaiPdfTextTests
{
    /// <summary>
    /// The text mixes combining marks with plain letters, so the marks must be shaped and mapped
    /// correctly for it to survive the round trip.
    /// </summary>
    private const string Thai = "ที่นี่น้ำใส สวัสดีครับ";

    internal static string PageText(byte[] pdf, int page = 0)
    {
        // The lock is held across the whole open, read and dispose of the Docnet reader.
        lock (PdfiumNative.PdfiumLock)
        {
            // PageDimensions(1) is a scaling factor of one; only text is read, so the render size
            // does not matter.
            using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1));
            using var p = reader.GetPageReader(page);
            return p.GetText();
        }
    }

    /// <summary>The Type0 font a page names, down to its embedded font file.</summary>
    internal static (string BaseFont, int Length1) EmbeddedFont(byte[] pdf, int page = 0)
    {
        // Follows the chain from the Type0 font to its first descendant CID font, then the font
        // descriptor, then the FontFile2 stream, taking the first font the page lists; any other
        // layout makes a cast throw. Length1 is the font program's byte count, so it can be
        // compared with the full face.
        using var doc = PdfReader.Open(new MemoryStream(pdf), PdfDocumentOpenMode.Import);
        var fonts = doc.Pages[page].Resources.Elements.GetDictionary("/Font")!;
        var type0 = (PdfDictionary)((PdfReference)fonts.Elements.Values.First()).Value;
        var cid = (PdfDictionary)((PdfReference)type0.Elements.GetArray("/DescendantFonts")!.Elements[0]).Value;
        var desc = (PdfDictionary)((PdfReference)cid.Elements["/FontDescriptor"]!).Value;
        var file = (PdfDictionary)((PdfReference)desc.Elements["/FontFile2"]!).Value;
        return (type0.Elements.GetName("/BaseFont"), file.Elements.GetInteger("/Length1"));
    }

    [Fact]
    public void ShapedThaiWithMarksComesBackFromThePageInAnEmbeddedSubset()
    {
        var face = CidFontEmbedder.FontBytes;
        Assert.NotNull(face);   // a Thai face: the program's own, or an installed one (.ci/run installs fonts-tlwg-loma-ttf)
        // Shape returns null when the face cannot shape the text. Glyph id 0 is the missing-glyph
        // slot, so none may appear.
        var shaped = ThaiShaper.Shape(face, Thai);
        Assert.NotNull(shaped);
        Assert.DoesNotContain(shaped.Value.Glyphs, g => g.GlyphId == 0);

        var pdf = CidFontEmbedder.WriteRuns(TestPdf.Pdf(null, [TestPdf.A4]),
            [new CidFontEmbedder.Run(0, Thai, shaped.Value, face, 72, 700, 18, 0.1, 0.2, 0.5)]);

        // Trim drops any whitespace that the extraction adds around the line.
        Assert.Equal(Thai, PageText(pdf).Trim());
        var (baseFont, length) = EmbeddedFont(pdf);
        Assert.Matches(new Regex(@"^/[A-Z]{6}\+"), baseFont);   // the subset tag
        Assert.True(length < face.Length, $"subset {length} bytes of {face.Length}");
    }

    [Fact]
    public void TheSubsetCopiesOfAFontJoinIntoOneFaceThatDrawsWhatEachCopyDraws()
    {
        var face = SubsetFont.Face.Read(CidFontEmbedder.FontBytes!)!;
        // A copy as another program embeds a subset: the outlines of the glyphs it used, its character map kept.
        byte[] Copy(string text)
        {
            // KeepGlyphs keeps only the outlines of the glyphs shaped for the text. Afterwards the
            // cmap, name, OS/2 and post tables are copied back from the full face, so each copy
            // maps every character but draws only its own.
            var kept = SubsetFont.Face.Read(SubsetFont.KeepGlyphs(face, ThaiShaper.Shape(face.Data, text)!.Value.Glyphs.Select(g => g.GlyphId).ToHashSet()))!;
            // An ordinal SortedDictionary hands the tables to Write in byte order of their tags.
            var tables = new SortedDictionary<string, byte[]>(kept.Tables.Keys.ToDictionary(t => t, t => kept.Table(t)!), StringComparer.Ordinal);
            foreach (var tag in new[] { "cmap", "name", "OS/2", "post" })
                if (face.Table(tag) is { } table) tables[tag] = table;
            return SubsetFont.Write(tables);
        }
        // Draws shapes the text in the font and requires every glyph to have outline data; a glyph
        // of zero length draws nothing.
        static bool Draws(byte[] font, string text) => SubsetFont.Face.Read(font) is { } f
            && ThaiShaper.Shape(font, text) is { } shaped && shaped.Glyphs.All(g => f.GlyphLength(g.GlyphId) > 0);

        var (first, second) = (Copy("น้ำใส"), Copy("สวัสดีครับ"));
        Assert.False(Draws(first, "สวัสดีครับ"));
        Assert.False(Draws(second, "น้ำใส"));
        // Join merges both copies into a face named Thai, which must draw what either copy drew.
        var joined = SubsetFont.Join("Thai", false, false, [first, second]);
        Assert.NotNull(joined);
        Assert.True(Draws(joined, "น้ำใส") && Draws(joined, "สวัสดีครับ"));
    }

    [Fact]
    public void AFontWhoseLicenceForbidsEmbeddingIsRefused()
    {
        var font = CidFontEmbedder.FontBytes!;
        // WithFsType writes the value big-endian into bytes 8 and 9 of the OS/2 table, where
        // fsType sits. It works on a clone, so the shared font bytes stay unchanged.
        byte[] WithFsType(int fsType)
        {
            var copy = (byte[])font.Clone();
            int os2 = FontLicense.OffsetOf(copy, "OS/2")!.Value;
            copy[os2 + 8] = (byte)(fsType >> 8);
            copy[os2 + 9] = (byte)fsType;
            return copy;
        }

        var restricted = WithFsType(0x0002);
        Assert.Equal(FontLicense.Embedding.NoEmbedding, FontLicense.Of(restricted));
        // A face that forbids embedding is refused both when embedded directly and when joined.
        Assert.Null(CidFontEmbedder.ToEmbeddable(restricted));
        Assert.Null(SubsetFont.Join("Restricted", false, false, [restricted]));
        Assert.Equal(FontLicense.Embedding.NoEmbedding, FontLicense.Of(WithFsType(0x0200)));   // bitmaps only

        // Preview-and-print would lock the document; a font that also allows editing may go in.
        Assert.False(FontLicense.MayEmbed(WithFsType(0x0004)));
        // 0x000C is 0x0004 plus 0x0008, so the preview-and-print bit is set together with the
        // editing bit; the result is Editable and the font is accepted.
        Assert.Equal(FontLicense.Embedding.Editable, FontLicense.Of(WithFsType(0x000C)));
        Assert.NotNull(CidFontEmbedder.ToEmbeddable(WithFsType(0x000C)));
    }
}
