namespace TorbeNor.Services;

/// <summary>Options for exporting a PDF to a Word document.</summary>
public sealed record WordExportOptions(
    bool KeepLayout = true,
    bool Images = true,
    bool Tables = true,
    bool EmbedFonts = true,
    bool Comments = true,
    bool Links = true,
    System.Collections.Generic.IReadOnlyList<int> Pages = null,
    System.Collections.Generic.IReadOnlyDictionary<string, WordRole> Roles = null,
    PageRegion Region = null);
