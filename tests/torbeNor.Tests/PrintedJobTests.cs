using System.Text;
using Docnet.Core;
using Docnet.Core.Models;
using TorbeNor.Services;

namespace TorbeNor.Tests;

/// <summary>A printed job's spool file, as the print watcher hands it to the editor, turned into a PDF.</summary>
public sealed class PrintedJobTests
{
    /// <summary>An EMF page of an A4 printer at 600 dpi: Thai text in a font (by default one this machine lacks), and a filled triangle.</summary>
    private static byte[] EmfPage(string text, string font = "Tahoma")
    {
        var records = new List<byte[]>();
        byte[] Rec(int type, params object[] fields)
        {
            var body = new MemoryStream();
            foreach (var f in fields)
                body.Write(f switch { int i => BitConverter.GetBytes(i), short s => BitConverter.GetBytes(s), byte[] b => b, _ => [] });
            while (body.Length % 4 != 0) body.WriteByte(0);
            var r = new byte[8 + body.Length];
            BitConverter.GetBytes(type).CopyTo(r, 0);
            BitConverter.GetBytes(r.Length).CopyTo(r, 4);
            body.ToArray().CopyTo(r, 8);
            return r;
        }
        var face = new byte[64];
        Encoding.Unicode.GetBytes(font).CopyTo(face, 0);
        // LOGFONTW: height -200 px (24 pt at 600 dpi), weight 400, then the face name.
        records.Add(Rec(82, 1, -200, 0, 0, 0, 400, 0, 0, face));
        records.Add(Rec(37, 1));                                            // SELECTOBJECT
        records.Add(Rec(24, 0x8B3E1A));                                     // SETTEXTCOLOR
        var chars = Encoding.Unicode.GetBytes(text);
        // EXTTEXTOUTW at (600, 600): bounds, graphics mode, scales, then EMRTEXT with the string at offset 76.
        records.Add(Rec(84, 0, 0, 0, 0, 1, 0, 0, 600, 600, text.Length, 76, 0, 0, 0, 0, 0, 0, chars));
        records.Add(Rec(39, 2, 0, 0x00C000, 0));                            // CREATEBRUSHINDIRECT: green
        records.Add(Rec(37, 2));
        records.Add(Rec(86, 0, 0, 0, 0, 3, (short)600, (short)1200, (short)1800, (short)1200, (short)1200, (short)2000));   // POLYGON16
        records.Add(Rec(14, 0, 16, 20));                                    // EOF
        int total = 88 + records.Sum(r => r.Length);
        var header = Rec(1, 0, 0, 4960, 7016, 0, 0, 21000, 29700, 0x464D4520, 0x10000, total, records.Count + 1,
                         0x00000003, 0, 0, 0, 4960, 7016, 210, 297);
        return [.. header, .. records.SelectMany(r => r)];
    }

    /// <summary>The spooler's layout: version, header size, the document name's offset, then typed records.</summary>
    private static byte[] Spool(string name, params byte[][] pages)
    {
        var nameBytes = Encoding.Unicode.GetBytes(name + "\0");
        var s = new MemoryStream();
        s.Write(BitConverter.GetBytes(SpoolFile.Version));
        s.Write(BitConverter.GetBytes(16 + nameBytes.Length));
        s.Write(BitConverter.GetBytes(16));
        s.Write(BitConverter.GetBytes(0));
        s.Write(nameBytes);
        foreach (var page in pages)
        {
            s.Write(BitConverter.GetBytes((int)SpoolFile.Rec.MetafileData));
            s.Write(BitConverter.GetBytes(page.Length));
            s.Write(page);
            s.Write(BitConverter.GetBytes((int)SpoolFile.Rec.MetafileExt));   // the pointer record that follows each page
            s.Write(BitConverter.GetBytes(8));
            s.Write(new byte[8]);
        }
        return s.ToArray();
    }

    [Fact]
    public void ASpooledJobBecomesAPdfWithItsPagesAndText()
    {
        var spool = Spool("รายงาน R&D.docx - Word", EmfPage("ใบเสร็จรับเงิน ที่ 12"), EmfPage("หน้าสอง"));

        // The spool's pages and name, as PrintedJob.FromSpool reads them, has them drawn and mends the metadata.
        var job = SpoolFile.Read(spool)!;
        Assert.Equal("รายงาน R&D.docx - Word", job.DocumentName);
        Assert.Equal(2, job.Pages.Count);
        var pdf = XmpTextFix.Apply(MetafilePdf.PagesToPdf(job.Pages, job.DocumentName, null, job.FontRecords)!);

        lock (PdfiumNative.PdfiumLock)
        {
            using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(1));
            Assert.Equal(2, reader.GetPageCount());
            using var first = reader.GetPageReader(0);
            Assert.InRange(first.GetPageWidth(), 594, 596);                 // A4 from the metafile's frame
            Assert.InRange(first.GetPageHeight(), 841, 843);
        }
        Assert.Equal("ใบเสร็จรับเงิน ที่ 12", ThaiPdfTextTests.PageText(pdf, 0).Trim());
        Assert.Equal("หน้าสอง", ThaiPdfTextTests.PageText(pdf, 1).Trim());
        Assert.Matches(@"^/[A-Z]{6}\+", ThaiPdfTextTests.EmbeddedFont(pdf).BaseFont);
        Assert.Contains("รายงาน R&amp;D", Encoding.UTF8.GetString(pdf));   // the title, in the XMP as XML
    }

    [Fact]
    public void AFontTheJobCarriesIsTheOneEmbedded()
    {
        // A face this machine lacks: its Thai face with every name in it changed, carried as a font record (0, 1 file, its length, then the font at 16).
        var font = CidFontEmbedder.FontBytes!.ToArray();
        string family = Eot.Name(font, 1)!, renamed = "Q" + family[1..];
        var (at, length) = SubsetFont.Face.Read(font)!.Tables["name"];
        foreach (var encoding in new[] { Encoding.BigEndianUnicode, Encoding.ASCII })
        {
            byte[] from = encoding.GetBytes(family), to = encoding.GetBytes(renamed);
            for (int i = at; i + from.Length <= at + length; i++)
                if (font.AsSpan(i, from.Length).SequenceEqual(from)) to.CopyTo(font, i);
        }
        byte[] record = [.. BitConverter.GetBytes(0), .. BitConverter.GetBytes(1), .. BitConverter.GetBytes(font.Length), .. new byte[4], .. font];
        var job = SpoolFile.Read([.. Spool("carried", EmfPage("ภาษาไทย", renamed)),
            .. BitConverter.GetBytes((int)SpoolFile.Rec.EngineFont), .. BitConverter.GetBytes(record.Length), .. record])!;
        Assert.Equal(record, job.FontRecords.Single());

        var pdf = MetafilePdf.PagesToPdf(job.Pages, null, null, job.FontRecords)!;
        Assert.Contains("+" + renamed, ThaiPdfTextTests.EmbeddedFont(pdf).BaseFont);
        Assert.Equal("ภาษาไทย", ThaiPdfTextTests.PageText(pdf).Trim());
        // Not carried, the face is missing here: the page is written in the program's Thai face.
        Assert.DoesNotContain(renamed, ThaiPdfTextTests.EmbeddedFont(MetafilePdf.PagesToPdf(job.Pages, null, null)!).BaseFont);
    }

    [Fact]
    public void ASpoolWithoutPagesOrNotASpoolGivesNothing()
    {
        Assert.Null(SpoolFile.Read(Encoding.ASCII.GetBytes("%PDF-1.7 not a spool")));
        var empty = SpoolFile.Read(Spool("empty"))!;
        Assert.Empty(empty.Pages);
        Assert.Null(MetafilePdf.PagesToPdf([new byte[100]], null, null));  // no EMF page
    }
}
