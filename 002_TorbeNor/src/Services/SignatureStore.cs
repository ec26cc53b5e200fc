/*
 * Keeps signature stamp PNGs in a "signatures" folder under DataFolders.Local, each under a random
 * name. All lists them newest first. Drafts go to the temp folder instead, outside the listing.
 * Delete removes only files located directly in the stamp folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace TorbeNor.Services;

/// <summary>
/// Сохранённые подписи-штампы, чтобы не рисовать их каждый раз.
/// </summary>
public static class SignatureStore
{
    /// <summary>
    /// The folder is created on every access. A failure here propagates from Save but is swallowed
    /// by All and Delete.
    /// </summary>
    private static string Dir
    {
        get
        {
            var dir = Path.Combine(DataFolders.Local, "signatures");
            Directory.CreateDirectory(dir);
            return dir;
        }
    }

    public static IReadOnlyList<string> All()
    {
        // Any error gives an empty list.
        try { return Directory.GetFiles(Dir, "*.png").OrderByDescending(File.GetLastWriteTimeUtc).ToList(); }
        catch { return new List<string>(); }
    }

    public static string Save(byte[] png)
    {
        // The GUID in "N" format is 32 hex digits, so each save gets a new file.
        var path = Path.Combine(Dir, $"sig-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, png);
        return path;
    }

    /// <summary>
    /// Черновик штампа — во временную папку, не в постоянное хранилище.
    /// </summary>
    public static string SaveScratch(byte[] png)
    {
        var path = Path.Combine(Path.GetTempPath(), $"torbenor-sig-{Guid.NewGuid():N}.png");
        File.WriteAllBytes(path, png);
        return path;
    }

    public static void Delete(string path)
    {
        try
        {
            // Files outside the stamp folder, including its subfolders and scratch files, are left
            // alone. Errors are ignored.
            if (File.Exists(path) && string.Equals(Path.GetDirectoryName(path), Dir, StringComparison.OrdinalIgnoreCase))
                File.Delete(path);
        }
        catch { }
    }
}
