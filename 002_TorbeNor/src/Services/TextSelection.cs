namespace TorbeNor.Services;

/// <summary>Selected page text, as the markup tools mark it.</summary>
public static class TextSelection
{
    /// <summary>One line of the selection: its band on the page, in Base units.</summary>
    public readonly record struct LineRect(double X, double Y, double Width, double Height);
}
