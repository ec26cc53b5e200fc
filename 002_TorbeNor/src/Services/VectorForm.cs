using System.Windows.Media;

namespace TorbeNor.Services;

/// <summary>
/// SVG artwork compiled by <see cref="SvgArt.Compile(string, double)"/> into PDF content: the
/// operators over the unit square, and the graphics states, shadings and images they name.
/// Width and height are the artwork's own size.
/// </summary>
public sealed record VectorForm(string Content, IReadOnlyList<AlphaState> States,
    IReadOnlyList<GradientShading> Shadings, IReadOnlyList<VectorImage> Images, double Width, double Height);

/// <summary>An ExtGState resource: fill and stroke opacity (ca, CA).</summary>
public sealed record AlphaState(string Name, double Fill, double Stroke);

/// <summary>A gradient as a shading resource: axial (x0 y0 x1 y1) or radial (x0 y0 r0 x1 y1 r1) coordinates and its colour stops.</summary>
public sealed class GradientShading
{
    public string Name { get; set; } = "";
    public List<(double Offset, Color Color)> Stops { get; set; } = [];
    public bool Radial { get; set; }
    public double[] Coords { get; set; } = [];
}

/// <summary>An embedded raster: 8-bit RGB samples and its soft mask, row by row from the top.</summary>
public sealed record VectorImage(string Name, int Width, int Height, byte[] Rgb, byte[] SMask);
