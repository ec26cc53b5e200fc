namespace TorbeNor.Services;

/// <summary>
/// What a font's maker allows a document to carry of it: the embedding rights in the OS/2 table's
/// fsType field. A font without an OS/2 table makes no restriction.
/// </summary>
public static class FontLicense
{
    /// <summary>The fsType permission levels, from the freest to the most restricted.</summary>
    public enum Embedding
    {
        /// <summary>fsType 0: may be embedded and installed on the reader's machine.</summary>
        Installable,
        /// <summary>Bit 3: may be embedded in a document that stays editable.</summary>
        Editable,
        /// <summary>Bit 2: may be embedded only in a document that is viewed or printed, never edited.</summary>
        PreviewAndPrint,
        /// <summary>Bit 1 (restricted licence), or bit 9 (bitmaps only): the outlines may not leave the machine.</summary>
        NoEmbedding,
    }

    /// <summary>
    /// The embedding right of a TrueType or OpenType font, or of the first face of a collection.
    /// Bits 1-3 exclude each other; where a font sets several, the freest one counts, as the
    /// OpenType specification says.
    /// </summary>
    public static Embedding Of(byte[] font)
    {
        if (OffsetOf(font, "OS/2") is not { } os2 || os2 + 10 > font.Length) return Embedding.Installable;
        int fsType = font[os2 + 8] << 8 | font[os2 + 9];
        // ตัวอักษรที่ฝังได้เฉพาะบิตแมป ถือว่าฝังโครงร่างไม่ได้
        if ((fsType & 0x0200) != 0) return Embedding.NoEmbedding;      // bitmap embedding only
        if ((fsType & 0x0008) != 0) return Embedding.Editable;
        if ((fsType & 0x0004) != 0) return Embedding.PreviewAndPrint;
        if ((fsType & 0x0002) != 0) return Embedding.NoEmbedding;
        return Embedding.Installable;
    }

    /// <summary>
    /// True when the font may go into a document the reader can still edit: installable or
    /// editable embedding. A preview-and-print font would lock the document, so it is not taken.
    /// </summary>
    public static bool MayEmbed(byte[] font) => Of(font) is Embedding.Installable or Embedding.Editable;

    /// <summary>Where a table starts, through a collection's first face; null when it is absent or the bytes are no font.</summary>
    internal static int? OffsetOf(byte[] font, string tag)
    {
        try
        {
            int dir = 0;
            // A collection ('ttcf') lists its faces' table directories from offset 12.
            if (font.Length >= 16 && font[0] == 't' && font[1] == 't' && font[2] == 'c' && font[3] == 'f')
                dir = (int)U32(font, 12);
            int tables = font[dir + 4] << 8 | font[dir + 5];
            for (int i = 0; i < tables; i++)
            {
                int rec = dir + 12 + 16 * i;
                if (font[rec] == tag[0] && font[rec + 1] == tag[1] && font[rec + 2] == tag[2] && font[rec + 3] == tag[3])
                {
                    long off = U32(font, rec + 8);
                    return off < font.Length ? (int)off : null;
                }
            }
        }
        catch (IndexOutOfRangeException) { }
        return null;
    }

    private static uint U32(byte[] d, int o) =>
        (uint)d[o] << 24 | (uint)d[o + 1] << 16 | (uint)d[o + 2] << 8 | d[o + 3];
}
