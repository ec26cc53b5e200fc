namespace TorbeNor.Services;

/// <summary>A run of text with a start offset, a length and a style.</summary>
public sealed record PdfTextRunPart(int Start, int Length, PdfTextStyle Style);

/// <summary>
/// The drawn objects of a page (images, paths, shadings), stored as parallel arrays.
/// </summary>
public sealed class PageObjects
{
    /// <summary>Per-object kind bytes.</summary>
    public byte[]  Kinds     = [];
    /// <summary>4*n <c>(left, top, right, bottom)</c> floats.</summary>
    public float[] Boxes     = [];
    /// <summary>Per-object angles.</summary>
    public float[] Angles    = [];
    /// <summary>Per-object first vertex slot for path objects.</summary>
    public int[]   PathStart = [];
    /// <summary>Path vertex coordinates.</summary>
    public float[] Pts       = [];
    /// <summary>Per-vertex flags.</summary>
    public byte[]  PtFlags   = [];
    /// <summary>Per-path filled flags.</summary>
    public bool[]  Filled    = [];
    /// <summary>Per-path stroke half-width.</summary>
    public float[] HalfWidth = [];
    /// <summary>Per-object flags marking path rows.</summary>
    public bool[]  IsPath    = [];
    /// <summary>Per-point boxes.</summary>
    public float[] PointBoxes = [];
}
