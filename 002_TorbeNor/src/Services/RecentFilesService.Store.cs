using System.Collections.ObjectModel;
using System.IO;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>
/// The recent files the start screen and the recent menu list: opened or saved documents, most
/// recent first, pinned ones kept; stored in %APPDATA%\torbeNor\recent.json. Files in temporary
/// storage (a mail attachment, a download folder emptied by the system) are not remembered.
/// รายการไฟล์ล่าสุด — ไฟล์ที่ปักหมุดไว้ไม่ถูกลบออกเอง
/// </summary>
public static class RecentFilesService
{
    /// <summary>The most files kept that are not pinned.</summary>
    public const int Limit = 50;

    private sealed record Stored(string Path, bool Pinned, int Visits, DateTime LastVisit);

    private static string StorePath => System.IO.Path.Combine(DataFolders.Roaming, "recent.json");

    private static ObservableCollection<RecentFile>? _items;

    /// <summary>The files, most recently visited first; read from disk the first time.</summary>
    public static ObservableCollection<RecentFile> Items => _items ??= Load();

    private static ObservableCollection<RecentFile> Load()
    {
        try
        {
            var stored = JsonSerializer.Deserialize<List<Stored>>(File.ReadAllText(StorePath)) ?? [];
            return new(stored.Where(s => !string.IsNullOrWhiteSpace(s.Path))
                .Select(s => new RecentFile(s.Path, s.Pinned, s.Visits, s.LastVisit)));
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { return []; }
    }

    /// <summary>A document was opened or saved: it moves to the top, counted once more.</summary>
    public static void Visit(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || VolatilePath.IsVolatile(path)) return;
        path = System.IO.Path.GetFullPath(path);
        var known = Find(path);
        var file = new RecentFile(path, known?.IsPinned ?? false, (known?.VisitCount ?? 0) + 1, DateTime.Now);
        if (known != null) Items.Remove(known);
        Items.Insert(0, file);
        // The oldest unpinned files go past the limit.
        foreach (var old in Items.Where(f => !f.IsPinned).Skip(Limit).ToList()) Items.Remove(old);
        Save();
    }

    /// <summary>Forgets a file (it stays on disk).</summary>
    public static void Remove(string path)
    {
        if (Find(path) is { } f) { Items.Remove(f); Save(); }
    }

    /// <summary>Pins a file, so it stays in the list, or unpins it.</summary>
    public static void SetPinned(string path, bool pinned)
    {
        if (Find(path) is not { } f || f.IsPinned == pinned) return;
        f.IsPinned = pinned;
        Save();
    }

    private static RecentFile? Find(string path) =>
        Items.FirstOrDefault(f => string.Equals(f.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes the list; a failure only loses this change.</summary>
    public static void Save()
    {
        try
        {
            Directory.CreateDirectory(DataFolders.Roaming);
            File.WriteAllText(StorePath, JsonSerializer.Serialize(Items.Select(f => new Stored(f.Path, f.IsPinned, f.VisitCount, f.LastVisit)).ToList()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
