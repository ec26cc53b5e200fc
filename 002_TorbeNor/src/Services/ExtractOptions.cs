using TorbeNor.Models;

namespace TorbeNor.Services;

/// <summary>
/// How comments, form fields, bookmarks, layers and named destinations are carried over when
/// pages are extracted into a new PDF.
/// </summary>
public sealed record ExtractOptions(
    ExtractCopy Comments = ExtractCopy.Copy,
    ExtractCopy Fields = ExtractCopy.Flatten,
    ExtractScope Bookmarks = ExtractScope.All,
    ExtractScope Layers = ExtractScope.Related,
    ExtractScope Dests = ExtractScope.Related)
{
    /// <summary>
    /// Mirrors the parameter defaults, so changing one default here without the other makes Default
    /// differ from a bare new().
    /// </summary>
    public static readonly ExtractOptions Default =
        new(ExtractCopy.Copy, ExtractCopy.Flatten, ExtractScope.All, ExtractScope.Related, ExtractScope.Related);

    /// <summary>
    /// Keeps form fields live and copies every layer; named destinations stay limited to related
    /// ones.
    /// </summary>
    public static readonly ExtractOptions KeepAll =
        new(ExtractCopy.Copy, ExtractCopy.Copy, ExtractScope.All, ExtractScope.All, ExtractScope.Related);
}
