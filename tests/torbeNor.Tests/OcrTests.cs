/*
 * Builds in memory a page like the one Tesseract's PDF renderer writes: an invisible text layer in
 * a glyph-less Type0 font whose codes map straight to Unicode. It then checks that
 * ThaiOcrLayer.Repair changes the page's extracted text into the expected Thai line, while
 * IsOcrLayer still recognises a content stream as an OCR layer. Searchable assembles the font
 * objects, the ToUnicode map and the content stream, and ThaiPdfTextTests.PageText does the
 * extraction.
 */
using System.Text;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>
/// The Thai repair of an OCR text layer (ThaiOcrLayer.Repair), which OcrService.MakeSearchable runs on
/// what Tesseract's PDF renderer wrote. MakeSearchable renders its pages through WPF, so the repair is
/// tested on the layer Tesseract 5.3 wrote over a scan of "ทำงานกรุงเทพ 10200".
/// </summary>
public sealed class OcrTests
{
    /// <summary>Tesseract's invisible text: a letter a TJ, each squeezed (Tz) to the box it was read in, in its glyph-less font.</summary>
    private const string Layer = "BT\n3 Tr 1 0 0 1 88.457 256.857 Tm /f-0-0 93 Tf 49.77 Tz [ <0E170020> ] TJ 59.657 0 Td 26.544 Tz [ <0E4D0020> ] TJ "
        + "23.657 0 Td 42.028 Tz [ <0E320020> ] TJ 38.057 0 Td 17.696 Tz [ <0E070020> ] TJ 38.057 0 Td 26.544 Tz [ <0E320020> ] TJ "
        + "44.229 0 Td 40.922 Tz [ <0E190020> ] TJ 51.429 0 Td 33.18 Tz [ <0E010020> ] TJ 29.829 0 Td 42.028 Tz [ <0E230020> ] TJ "
        + "38.057 0 Td 24.332 Tz [ <0E380020> ] TJ 44.229 0 Td 42.028 Tz [ <0E070020> ] TJ 54.514 0 Td 47.188 Tz [ <0E400E170020> ] TJ "
        + "64.8 0 Td 43.134 Tz [ <0E1E0020> ] TJ 83.314 0 Td 96.884 Tz [ <00310030003200300030> ] TJ \nET\n";

    /// <summary>Tesseract's glyph-less font: one empty box of a glyph, 500 units wide.</summary>
    private const string GlyphLessFont =
        "AAEAAAAKAIAAAwAgT1MvMlbeyJQAAAEoAAAAYGNtYXAACgA0AAABkAAAAB5nbHlmFSJBJAAAAbgAAAAYaGVhZAt48WUAAACsAAAANmhoZWEMAg"
        + "QCAAAA5AAAACRobXR4BAAAAAAAAYgAAAAIbG9jYQAMAAAAAAGwAAAABm1heHAABAAFAAABCAAAACBuYW1l8usW2gAAAdAAAABLcG9zdAABAAEA"
        + "AAIcAAAAIAABAAAAAQAAsJRxEF8PPPUEBwgAAAAAAM+a/G4AAAAA1MOn8gAAAAAEAAgAAAAAEAACAAAAAAAAAAEAAAgA//8AAAQAAAAAAAQAAA"
        + "EAAAAAAAAAAAAAAAAAAAACAAEAAAACAAQAAQAAAAAAAQAAAAAAAAAAAAAAAAAAAAAAAwAAAZAABQAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAAUA"
        + "AQABAAAAAAAAAAAAAAAAAAAAAAAAAAAAR09PRwBAAAAAAAAB//8AAAABAAGAAAAAAAAAAAAAAAAAAAABAAAAAAAABAAAAAAAAAIAAQAAAAAAFA"
        + "ADAAAAAAAUAAYACgAAAAAAAAAAAAAAAAAMAAAAAQAAAAAEAAgAAAMAADEhESEEAPwACAAAAAADACoAAAADAAAABQAWAAAAAQAAAAAABQALABYA"
        + "AwABBAkABQAWAAAAVgBlAHIAcwBpAG8AbgAgADEALgAwVmVyc2lvbiAxLjAAAAEAAAAAAAAAAAAAAAAAAQAAAAAAAAAAAAAAAAAAAAA=";

    [Fact]
    public void TesseractsThaiLayerIsRepairedToReadAsThePageAndStaysInvisible()
    {
        byte[] searchable = Searchable();
        byte[] repaired = ThaiOcrLayer.Repair(searchable);

        Assert.NotEqual("ทำงานกรุงเทพ 10200", ThaiPdfTextTests.PageText(searchable).Trim());   // the letters spaced out, ำ split
        Assert.Equal("ทำงานกรุงเทพ 10200", ThaiPdfTextTests.PageText(repaired).Trim());
        using var read = PdfReader.Open(new MemoryStream(repaired), PdfDocumentOpenMode.Import);
        var invisible = false;   // drawn in render mode 3, neither filled nor stroked
        foreach (var content in read.Pages[0].Contents)
            invisible |= ThaiOcrLayer.IsOcrLayer(Encoding.Latin1.GetString(content.Stream.UnfilteredValue));
        Assert.True(invisible);
    }

    /// <summary>A page of <see cref="Layer"/> in Tesseract's font: Identity-H codes that are their own Unicode.</summary>
    private static byte[] Searchable()
    {
        using var doc = new PdfDocument();
        var page = doc.AddPage();
        (page.Width, page.Height) = (PdfSharp.Drawing.XUnit.FromPoint(1713.6), PdfSharp.Drawing.XUnit.FromPoint(514.29));
        var toUnicode = new PdfDictionary(doc);
        // A single bfrange maps every code from 0000 to FFFF onto itself, so each two-byte code
        // extracts as the same Unicode value.
        toUnicode.CreateStream(Encoding.ASCII.GetBytes("/CIDInit /ProcSet findresource begin 12 dict begin begincmap "
            + "/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def /CMapName /Adobe-Identify-UCS def /CMapType 2 def "
            + "1 begincodespacerange <0000> <FFFF> endcodespacerange 1 beginbfrange <0000> <FFFF> <0000> endbfrange "
            + "endcmap CMapName currentdict /CMap defineresource pop end end"));
        doc.Internals.AddObject(toUnicode);
        var cid = new PdfDictionary(doc);
        cid.Elements["/Type"] = new PdfName("/Font");
        cid.Elements["/Subtype"] = new PdfName("/CIDFontType2");
        cid.Elements["/BaseFont"] = new PdfName("/GlyphLessFont");
        cid.Elements["/CIDSystemInfo"] = new PdfDictionary(doc)
            { Elements = { ["/Registry"] = new PdfString("Adobe"), ["/Ordering"] = new PdfString("Identity"), ["/Supplement"] = new PdfInteger(0) } };
        // The descendant font uses Identity ordering and a default width /DW of 500 for every
        // glyph, matching the font's single 500-unit box.
        cid.Elements["/DW"] = new PdfInteger(500);
        var descriptor = new PdfDictionary(doc);
        descriptor.Elements["/Type"] = new PdfName("/FontDescriptor");
        descriptor.Elements["/FontName"] = new PdfName("/GlyphLessFont");
        // /Flags 5 sets bits 1 and 3 of the PDF font flags, FixedPitch and Symbolic.
        descriptor.Elements["/Flags"] = new PdfInteger(5);
        var file = new PdfDictionary(doc);
        file.CreateStream(Convert.FromBase64String(GlyphLessFont));
        // /Length1 is the length of the font file before any filter, which a FontFile2 stream is
        // expected to give.
        file.Elements["/Length1"] = new PdfInteger(file.Stream.Length);
        doc.Internals.AddObject(file);
        descriptor.Elements["/FontFile2"] = file.Reference;
        doc.Internals.AddObject(descriptor);
        var gids = new PdfDictionary(doc);      // every code drawn with glyph 1, the one box
        // CIDToGIDMap holds two big-endian bytes per CID. The 0x20000 bytes cover CIDs 0 to 65535,
        // each pair being 00 01.
        gids.CreateStream(Enumerable.Range(0, 0x20000).Select(i => (byte)(i % 2)).ToArray());
        doc.Internals.AddObject(gids);
        cid.Elements["/CIDToGIDMap"] = gids.Reference;
        cid.Elements["/FontDescriptor"] = descriptor.Reference;
        doc.Internals.AddObject(cid);
        var font = new PdfDictionary(doc);
        font.Elements["/Type"] = new PdfName("/Font");
        font.Elements["/Subtype"] = new PdfName("/Type0");
        font.Elements["/BaseFont"] = new PdfName("/GlyphLessFont");
        // Identity-H reads each two bytes of a string as one CID, so every character in the
        // layer's hex strings takes four hex digits.
        font.Elements["/Encoding"] = new PdfName("/Identity-H");
        font.Elements["/DescendantFonts"] = new PdfArray(doc, cid.Reference!);
        font.Elements["/ToUnicode"] = toUnicode.Reference;
        doc.Internals.AddObject(font);
        // The resource name must match /f-0-0, the name the layer selects with Tf.
        page.Elements["/Resources"] = new PdfDictionary(doc) { Elements = { ["/Font"] = new PdfDictionary(doc) { Elements = { ["/f-0-0"] = font.Reference } } } };
        var content = new PdfDictionary(doc);
        // Latin-1 turns each char of the layer into one byte, so the operators and hex strings are
        // stored unchanged.
        content.CreateStream(Encoding.Latin1.GetBytes(Layer));
        doc.Internals.AddObject(content);
        page.Elements["/Contents"] = content.Reference;
        using var ms = new MemoryStream();
        doc.Save(ms);
        return ms.ToArray();
    }
}
