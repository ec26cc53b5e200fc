// Stands in for SharpVectors' reader settings (SharpVectors.Renderers.Wpf.WpfDrawingSettings) and
// its external-resource choice: only the members SvgArt sets.
namespace SharpVectors.Dom
{
    /// <summary>Whether images and style sheets outside the file are fetched; this reader never fetches them.</summary>
    public enum ExternalResourcesAccessModes { Allow, Ignore }
}

namespace SharpVectors.Renderers.Wpf
{
    /// <summary>How an SVG file becomes WPF drawings.</summary>
    public sealed class WpfDrawingSettings
    {
        /// <summary>Attach no run-time data (ids, links) to the drawings.</summary>
        public bool IncludeRuntime { get; set; }
        /// <summary>Text is drawn as outline geometry rather than as glyph runs.</summary>
        public bool TextAsGeometry { get; set; } = true;
        /// <summary>Paths are kept as compact stream geometry.</summary>
        public bool OptimizePath { get; set; } = true;
        /// <summary>Pad the drawing out to the whole viewBox (SvgArt does this itself).</summary>
        public bool EnsureViewboxSize { get; set; }
        /// <summary>Move the drawing to the viewBox's corner.</summary>
        public bool EnsureViewboxPosition { get; set; }
        public SharpVectors.Dom.ExternalResourcesAccessModes ExternalResourcesAccessMode { get; set; }
    }
}
