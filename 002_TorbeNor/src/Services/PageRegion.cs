namespace TorbeNor.Services;

/// <summary>
/// A part of one page to export on its own (0-based page; box in page units, 1/96 inch, top-left
/// origin, as the editor's selection has it). Only the text and pictures inside it are written.
/// </summary>
public sealed record PageRegion(int Page, double X, double Y, double Width, double Height)
{
    /// <summary>True when the middle of <paramref name="box"/> lies inside the region.</summary>
    internal bool Holds(PdfiumNative.RectDip box) =>
        box.X + box.W / 2 is var x && x >= X && x <= X + Width && box.Y + box.H / 2 is var y && y >= Y && y <= Y + Height;
}
