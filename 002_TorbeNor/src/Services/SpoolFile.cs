/*
 * Parses a printer spool file into its document name, its EMF pages and its font records. Read
 * checks the fixed header, decodes the name from inside the header, then walks the records that
 * follow it, keeping page and font payloads as copies in file order; a bad header gives null.
 */
using System.Text;

namespace TorbeNor.Services;

/// <summary>
/// Čte spool soubor tiskárny (<c>*.SPL</c>) a vrací stránky jako EMF data
/// a záznamy s fonty, které úloha nese.
/// </summary>
public sealed class SpoolFile
{
    public const uint Version = 0x00010000;

    public enum Rec : uint
    {
        Metafile = 1,       // EMF data
        EngineFont = 2,
        DevMode = 3,
        Type1Font = 4,
        PreStartPage = 5,
        DesignVector = 6,
        SubsetFont = 7,
        DeltaFont = 8,
        FormMetafile = 9,
        BwMetafile = 10,
        BwFormMetafile = 11,
        MetafileData = 12,
        MetafileExt = 13,
        BwMetafileExt = 14,
        EngineFontExt = 15,
        Type1FontExt = 16,
        DesignVectorExt = 17,
        SubsetFontExt = 18,
        DeltaFontExt = 19,
        PsJobData = 20,
        EmbedFontExt = 21,
    }

    public string DocumentName { get; private init; } = "";
    public IReadOnlyList<byte[]> Pages { get; private init; } = Array.Empty<byte[]>();
    /// <summary>The font records the job carries, as they stand in the spool (<see cref="PrintedFonts.Carry"/> reads them).</summary>
    public IReadOnlyList<byte[]> FontRecords { get; private init; } = Array.Empty<byte[]>();

    public static SpoolFile? Read(byte[] b)
    {
        // Fewer than 16 bytes or a first word other than Version means this is not a spool file.
        if (b.Length < 16 || BitConverter.ToUInt32(b, 0) != Version) return null;
        int hs = BitConverter.ToInt32(b, 4);
        // The header size at offset 4 must fit the file; records start right after it.
        if (hs < 16 || hs > b.Length) return null;
        var name = Utf16At(b, BitConverter.ToInt32(b, 8), hs);
        var pages = new List<byte[]>();
        var fonts = new List<byte[]>();
        var o = (long)hs;
        // Each record is a 4-byte type, a 4-byte size and then size bytes of data; a record at 16
        // with size 100 has data at 24..124, and the next record starts at 124.
        while (o + 8 <= b.Length)
        {
            var type = (Rec)BitConverter.ToUInt32(b, (int)o); var size = BitConverter.ToUInt32(b, (int)o + 4);
            var d = o + 8; var e = d + size;
            // A record running past the end stops the walk and keeps what was already collected;
            // types not listed below are skipped.
            if (e > b.Length) break;
            switch (type)
            {
                case Rec.Metafile: case Rec.FormMetafile: case Rec.BwMetafile:
                case Rec.BwFormMetafile: case Rec.MetafileData:
                    // A page is kept only if IsEmf accepts its first 88 bytes.
                    if (size >= 88 && MetafilePdf.IsEmf(b.AsSpan((int)d, 88).ToArray()))
                        pages.Add(b.AsSpan((int)d, (int)size).ToArray());
                    break;
                case Rec.EngineFont: case Rec.Type1Font: case Rec.DesignVector: case Rec.SubsetFont:
                case Rec.DeltaFont: case Rec.EngineFontExt: case Rec.Type1FontExt: case Rec.DesignVectorExt:
                case Rec.SubsetFontExt: case Rec.DeltaFontExt: case Rec.EmbedFontExt:
                    fonts.Add(b.AsSpan((int)d, (int)size).ToArray());
                    break;
            }
            o = e;
        }
        return new SpoolFile { DocumentName = name, Pages = pages, FontRecords = fonts };
    }

    private static string Utf16At(byte[] b, int off, int limit)
    {
        if (off <= 0 || off >= limit) return "";
        int e = off;
        while (e + 1 < limit && (b[e] | b[e + 1]) != 0) e += 2;
        return Encoding.Unicode.GetString(b, off, e - off);
    }
}
