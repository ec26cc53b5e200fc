namespace TorbeNor.Services;

/// <summary>Where a piece of text sits on its line, as PdfTextStyle.Script counts it.</summary>
public static class FontScript
{
    public const int Normal = 0;
    /// <summary>Raised, at two thirds of the size.</summary>
    public const int Superscript = 1;
    /// <summary>Lowered, at two thirds of the size.</summary>
    public const int Subscript = 2;
}
