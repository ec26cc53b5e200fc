namespace TorbeNor.Services;

/// <summary>
/// A header, footer or page-number stamp for PageStampService: the text (for page numbers, the
/// words before the number), the number the first page gets, and the look.
/// </summary>
public sealed record StampSpec(
    StampKind Kind,
    string Text,
    int StartNumber = 1,
    StampAlign Align = StampAlign.Center,
    string FontFamily = "Tahoma",
    double FontSize = 10,
    string ColorHex = "#222222");
