namespace TorbeNor.Services;

/// <summary>
/// Options for writing a TIFF: colour, the compression scheme, and whether
/// a multi-page PDF becomes one multi-page file or one file per page.
/// </summary>
public sealed record TiffOptions(
    TiffColour      Colour      = TiffColour.Colour,
    TiffCompression Compression = TiffCompression.Lzw,
    bool            OneFile     = false);
