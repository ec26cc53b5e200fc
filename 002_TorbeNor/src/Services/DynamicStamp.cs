using System.IO;
using System.Text.Json;
using System.Windows.Media;
using TorbeNor.Utils;

namespace TorbeNor.Services;

/// <summary>
/// Stamps whose text is filled in when they are placed - the date in the Buddhist era, the time,
/// the user, an answer asked for (StampTokens lists the tokens). A template is kept as JSON in its
/// group of the user's stamp library.
/// </summary>
public static class DynamicStamp
{
    /// <summary>A dynamic stamp: its name, the text with tokens, and the look ("none", "rect" or "ribbon" frame).</summary>
    public sealed record Template(string Name, string Pattern, string FontFamily, double FontSizePt, string ColorHex,
        bool Bold = false, string Border = "none", bool BuiltIn = false, string? FilePath = null, string Group = "Dynamic");

    /// <summary>The stamp as it looks when placed at <paramref name="when"/>, its questions answered by <paramref name="ask"/>.</summary>
    public static ImageSource RenderPreview(Template t, DateTime when, Func<string, string?> ask)
        => StampService.Render(StampTokens.Fill(t.Pattern, when, ask), t.ColorHex, t.Border, t.FontFamily, t.FontSizePt, t.Bold);

    /// <summary>
    /// Writes the template to its file - the one it came from, or a new one in its group - and
    /// returns it as kept there. A built-in template is never overwritten: saving one makes a copy.
    /// </summary>
    public static Template Save(Template t)
    {
        var path = t is { BuiltIn: false, FilePath: { Length: > 0 } own } ? own
            : StampService.FreeName(StampService.Library(t.Group), t.Name, ".json");
        var saved = t with { BuiltIn = false, FilePath = path };
        File.WriteAllText(path, JsonSerializer.Serialize(saved with { FilePath = null }, new JsonSerializerOptions { WriteIndented = true }));
        return saved;
    }
}
