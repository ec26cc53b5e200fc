using System.Collections.Generic;

namespace TorbeNor.Services;

/// <summary>
/// Pages are 0-based; null exports all of them, and Dpi only matters when PageAsPicture is true.
/// </summary>
public sealed record PowerPointExportOptions(
    bool PageAsPicture = false,   // true: one image per page
    int Dpi = 150,                // picture resolution when PageAsPicture
    bool Comments = true,         // export comments
    bool Links = true,            // export links
    IReadOnlyList<int>? Pages = null,  // 0-based PDF pages to export (null = all)
    bool EmbedFonts = true);      // embed fonts in the presentation
