using System.IO;

namespace TorbeNor.Services;

/// <summary>What a file of the stamp library holds.</summary>
public enum StampFileKind
{
    /// <summary>A picture (PNG or JPEG): a text stamp, or a picture added to the group.</summary>
    Picture,
    /// <summary>A dynamic stamp's template (JSON), its text filled when it is placed.</summary>
    Dynamic,
    /// <summary>A PDF collection: one stamp a page, designed or fillable.</summary>
    Collection,
}

/// <summary>One file of a stamp group: its name, where it is, its kind, and a dynamic stamp's template.</summary>
public sealed record StampFile(string Name, string Path, StampFileKind Kind, DynamicStamp.Template? Dynamic = null);

/// <summary>
/// The user's stamp library: a folder a group under %APPDATA%\torbeNor\Stamps, holding text and
/// picture stamps (PNG, JPEG), dynamic stamps (JSON) and collections of designed or fillable stamps
/// (PDF). Stamps designed in the editor go into the group's own collection.
/// </summary>
public static class StampLibrary
{
    /// <summary>The library's folder.</summary>
    public static string Root => Path.Combine(DataFolders.Roaming, "Stamps");

    /// <summary>The folder of a stamp group, made when missing; a blank group is "My stamps".</summary>
    public static string Folder(string group)
    {
        var dir = Path.Combine(Root, Safe(string.IsNullOrWhiteSpace(group) ? "My stamps" : group.Trim()));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The collection that stamps designed for <paramref name="group"/> are saved into.</summary>
    public static string CollectionPath(string group) => Path.Combine(Folder(group), "stamps.pdf");

    /// <summary>A file name in <paramref name="dir"/> for <paramref name="name"/> that no file has yet.</summary>
    public static string FreeName(string dir, string name, string ext)
    {
        var stem = Safe(name.Trim());
        if (stem.Length == 0) stem = "stamp";
        if (stem.Length > 60) stem = stem[..60];
        string path = Path.Combine(dir, stem + ext);
        for (int n = 2; File.Exists(path); n++) path = Path.Combine(dir, $"{stem} ({n}){ext}");
        return path;
    }

    /// <summary>The groups the library holds, by name.</summary>
    public static IReadOnlyList<string> Groups() => Directory.Exists(Root)
        ? Directory.GetDirectories(Root).Select(Path.GetFileName).OfType<string>()
            .Order(StringComparer.CurrentCultureIgnoreCase).ToList()
        : [];

    /// <summary>
    /// The stamps of a group, by name. A template that cannot be read is left out, as are files
    /// of other kinds (a PDF stamp's preview, <c>name.pdf.png</c>, among them).
    /// </summary>
    public static IReadOnlyList<StampFile> Files(string group)
    {
        var list = new List<StampFile>();
        foreach (var path in Directory.GetFiles(Folder(group)))
        {
            string ext = Path.GetExtension(path).ToLowerInvariant(), name = Path.GetFileNameWithoutExtension(path);
            // A PDF stamp's preview (stamp.pdf.png, as PdfPictureForm names it) is no stamp of its own.
            if (ext is ".png" or ".jpg" or ".jpeg" && !path.EndsWith(".pdf.png", StringComparison.OrdinalIgnoreCase))
                list.Add(new StampFile(name, path, StampFileKind.Picture));
            else if (ext == ".pdf")
                list.Add(new StampFile(name, path, StampFileKind.Collection));
            else if (ext == ".json" && DynamicStamp.Load(path) is { } t)
                list.Add(new StampFile(t.Name, path, StampFileKind.Dynamic, t with { Group = group }));
        }
        return list.OrderBy(f => f.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
    }

    /// <summary>A name with the characters a file name cannot hold made '_'.</summary>
    private static string Safe(string name) =>
        string.Concat(name.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c));
}
