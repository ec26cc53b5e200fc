namespace TorbeNor.Services;

/// <summary>
/// Joins TIFF pages without decoding a pixel.
///
/// Each page's IFD chain is moved to its place in the joined file, the links are
/// fixed, and every offset the image data and the tags point at is shifted by how far
/// it moved. No pixel is decoded and no tag interpreted, so photometric, colour map,
/// black-is-zero and strip byte counts all survive untouched.
/// </summary>
internal static class TiffPages
{
    // Tags whose values are offsets into the file: strip offsets, tile offsets, and the
    // JPEG interchange format. Other tags whose data does not fit in the entry hold a
    // pointer to it, which moves with the page but is not itself an array of offsets.
    private static readonly HashSet<ushort> OffsetTags = new() { 273, 324, 513 };

    // Tags that record another IFD inside the page (SubIFDs, EXIF, GPS, interoperability).
    // Their contents would need relocating too, so a page holding one is refused.
    private static readonly HashSet<ushort> NestedTags = new() { 330, 34665, 34853, 40965 };

    /// <summary>`pages`: each a complete little-endian TIFF. Returns one file, those
    /// pages in order.</summary>
    public static byte[] Join(IReadOnlyList<byte[]> pages)
    {
        if (pages.Count == 0) throw new ArgumentException("No pages.", nameof(pages));
        // A single page is returned as the same array, not a copy.
        if (pages.Count == 1) return pages[0];

        var output = new MemoryStream();
        // Placeholder header; its first-IFD pointer is filled in once the first IFD moves.
        output.Write([0x49, 0x49, 42, 0, 0, 0, 0, 0]);
        // The file position of the link still waiting for the next page's first IFD: first the
        // header, later each page's last IFD link.
        long previousSlot = 4;

        foreach (var source in pages)
        {
            if (source.Length < 8 || source[0] != 0x49 || source[1] != 0x49 || source[2] != 42)
                throw new InvalidDataException("Not a little-endian TIFF.");

            if (output.Length % 2 != 0) output.WriteByte(0);   // IFDs and tag data start on a word boundary
            // The page's bytes are appended as one block at this position, so every offset inside
            // it grows by exactly this much. A page placed at 1000 with its IFD at 8 ends up with
            // that IFD at 1008.
            uint delta = (uint)output.Length;
            // The copy is patched in place; the caller's array is left as it was.
            var page = (byte[])source.Clone();

            uint ifd = U32(page, 4);
            bool first = true;
            // Offsets here are the page's own, before shifting, so a loop is caught whatever delta
            // is.
            var seen = new HashSet<uint>();
            while (ifd != 0)
            {
                if (!seen.Add(ifd)) throw new InvalidDataException("IFD chain loops.");
                if ((long)ifd + 2 > page.Length) throw new InvalidDataException("IFD past the end.");
                int count = U16(page, (int)ifd);
                if ((long)ifd + 2 + count * 12L + 4 > page.Length) throw new InvalidDataException("IFD past the end.");
                for (int i = 0; i < count; i++)
                {
                    int at = (int)ifd + 2 + i * 12;
                    ushort tag = U16(page, at), type = U16(page, at + 2);
                    uint n = U32(page, at + 4);

                    if (NestedTags.Contains(tag))
                        throw new InvalidDataException($"TIFF tag {tag} is not joined.");

                    // Values over four bytes live elsewhere and the entry holds their offset,
                    // which must move. Offset tags also need every array element shifted, and that
                    // happens before the pointer to them is rewritten, while the unshifted pointer
                    // still indexes the page.
                    if (TypeSize(type) * n > 4)
                    {
                        uint field = U32(page, at + 8);
                        if (OffsetTags.Contains(tag)) Shift(page, (int)field, type, n, delta);
                        Put32(page, at + 8, field + delta);
                    }
                    else if (OffsetTags.Contains(tag))
                    {
                        // The offsets fit inside the entry itself, so they are shifted in place.
                        Shift(page, at + 8, type, n, delta);
                    }
                }

                int link = (int)ifd + 2 + count * 12;
                uint next = U32(page, link);
                // Only the first IFD of a page is linked from the previous page (or the header).
                // Later IFDs keep their own, shifted, next links.
                if (first)
                {
                    long end = output.Position;
                    output.Position = previousSlot;
                    // This writes back into bytes already written to the output, which are the
                    // earlier page or the header, never the page being processed.
                    output.Write(BitConverter.GetBytes(ifd + delta));
                    output.Position = end;
                    first = false;
                }
                // Zero ends the chain and must stay zero, or it would point into the file.
                if (next != 0) Put32(page, link, next + delta);
                // The last IFD's link becomes the slot the next page's first IFD is written into.
                previousSlot = link + delta;
                ifd = next;
            }

            output.Write(page);
        }

        return output.ToArray();
    }

    private static void Shift(byte[] b, int at, ushort type, uint count, uint delta)
    {
        // Only LONG (4) and SHORT (3) offsets are shifted; other types are left unchanged.
        long width = type == 4 ? 4 : type == 3 ? 2 : 0;
        if (width == 0) return;
        if (at < 0 || at + width * count > b.Length) throw new InvalidDataException("Offsets past the end.");
        for (int k = 0; k < count; k++)
        {
            if (type == 4) Put32(b, at + k * 4, U32(b, at + k * 4) + delta);
            else if (type == 3)
            {
                // SHORT offsets overflow once the page starts past 65535 minus their value, for
                // example a value of 65000 with a delta of 600.
                uint v = (uint)(U16(b, at + k * 2) + delta);
                // A SHORT offset that no longer fits once moved cannot be stored.
                if (v > 0xFFFF) throw new InvalidDataException("A short offset does not fit once moved.");
                b[at + k * 2] = (byte)v;
                b[at + k * 2 + 1] = (byte)(v >> 8);
            }
        }
    }

    private static long TypeSize(ushort type) => type switch
    {
        3 or 8 => 2, 4 or 9 or 11 => 4, 5 or 10 or 12 => 8, _ => 1,
    };

    private static ushort U16(byte[] b, int at) => (ushort)(b[at] | (b[at + 1] << 8));
    private static uint U32(byte[] b, int at) =>
        (uint)(b[at] | (b[at + 1] << 8) | (b[at + 2] << 16) | (b[at + 3] << 24));
    private static void Put32(byte[] b, int at, uint v)
    {
        b[at] = (byte)v; b[at + 1] = (byte)(v >> 8); b[at + 2] = (byte)(v >> 16); b[at + 3] = (byte)(v >> 24);
    }
}
