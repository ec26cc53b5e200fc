namespace TorbeNor.Services;

using System.IO;

/// <summary>
/// Output filenames for files derived from a source file, placed beside it.
/// </summary>
public static class FileNaming
{
    /// <summary>Full path of the source name followed by a space and the suffix, keeping the
    /// extension. A name that already ends in the suffix is left as is; blank paths come back
    /// empty.</summary>
    public static string WithSuffix(string path, string suffix)
    {
        if (string.IsNullOrWhiteSpace(path)) return "";
        // A root or bare file name yields no directory, so the result sits beside the source or in
        // the working directory.
        var dir = Path.GetDirectoryName(path) ?? "";
        var name = Path.GetFileNameWithoutExtension(path);
        var ext = Path.GetExtension(path);
        // The space-plus-suffix check makes repeated calls idempotent: "a x" with suffix "x" stays
        // "a x", not "a x x".
        if (!name.EndsWith(" " + suffix, StringComparison.OrdinalIgnoreCase)) name += " " + suffix;
        return Path.Combine(dir, name + ext);
    }

    /// <summary>A sibling name's file name; empty when WithSuffix is.</summary>
    public static string NameWithSuffix(string path, string suffix)
    {
        var full = WithSuffix(path, suffix);
        // Passes the empty result through rather than asking Path for the name of an empty string.
        return full.Length > 0 ? Path.GetFileName(full) : "";
    }
}
