namespace TorbeNor.Services;

/// <summary>Where a piece of text sits on its line, as PdfTextStyle.Script counts it.</summary>
public static class FontScript
{
    public const int Normal = 0;
}
