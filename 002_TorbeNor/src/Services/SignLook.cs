namespace TorbeNor.Services;

/// <summary>
/// How the editor draws a visible signature for <see cref="SigningService"/>: SignAppearance's
/// text layout and raster (WPF), and the installed face a family embeds as.
/// </summary>
internal static class SignLook
{
    public static readonly SigningService.Appearance Wpf = new(PlanText, SignAppearance.RenderRgbaSplit, EmbeddableFontFor);

    private static SigningService.TextPlan? PlanText(SignAppearanceSpec spec, double designH) =>
        SignAppearance.PlanText(spec, designH) is { } p
            ? new(p.Lines.Select(l => new SigningService.TextLine(l.Text, l.X, l.Baseline)).ToList(), p.Family, p.FontSize,
                  (p.Colour.R, p.Colour.G, p.Colour.B), p.Rotation, (p.Box.X, p.Box.Y, p.Box.Width, p.Box.Height))
            : null;

    private static byte[]? EmbeddableFontFor(string family)
    {
        try
        {
            var tf = new System.Windows.Media.Typeface(family);
            // Any failure here returns null, which leaves the text in the raster.
            if (!tf.TryGetGlyphTypeface(out var gt)) return null;
            using var raw = gt.GetFontStream();
            using var ms = new System.IO.MemoryStream();
            raw.CopyTo(ms);
            return CidFontEmbedder.ToEmbeddable(ms.ToArray());
        }
        catch { return null; }
    }
}
