using System.IO;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>
/// Stamps whose text is filled in when they are placed - the date in the Buddhist era, the time,
/// the user, an answer asked for (StampTokens lists the tokens). A template is kept as JSON in its
/// group of the user's stamp library. Its picture is drawn by the editor (<c>DynamicStamp.RenderPreview</c>).
/// </summary>
public static class DynamicStamp
{
    /// <summary>A dynamic stamp: its name, the text with tokens, and the look ("none", "rect" or "ribbon" frame).</summary>
    public sealed record Template(string Name, string Pattern, string FontFamily, double FontSizePt, string ColorHex,
        bool Bold = false, string Border = "none", bool BuiltIn = false, string? FilePath = null, string Group = "Dynamic");

    private static readonly JsonSerializerOptions Indented = new() { WriteIndented = true };

    /// <summary>
    /// Writes the template to its file - the one it came from, or a new one in its group - and
    /// returns it as kept there. A built-in template is never overwritten: saving one makes a copy.
    /// </summary>
    public static Template Save(Template t)
    {
        var path = t is { BuiltIn: false, FilePath: { Length: > 0 } own } ? own
            : StampLibrary.FreeName(StampLibrary.Folder(t.Group), t.Name, ".json");
        var saved = t with { BuiltIn = false, FilePath = path };
        File.WriteAllText(path, JsonSerializer.Serialize(saved with { FilePath = null }, Indented));
        return saved;
    }

    /// <summary>The template kept in <paramref name="path"/>; null when the file is no template.</summary>
    public static Template? Load(string path)
    {
        try
        {
            return JsonSerializer.Deserialize<Template>(File.ReadAllText(path)) is { Name: not null, Pattern: not null } t
                ? t with { BuiltIn = false, FilePath = path }
                : null;
        }
        catch (Exception e) when (e is JsonException or IOException or UnauthorizedAccessException) { return null; }
    }
}
