using System.IO;
using System.Text.Json;

namespace TorbeNor.Services;

/// <summary>
/// The recent files as kept on disk (%APPDATA%\torbeNor\recent.json), with the list's rules:
/// a visit moves a file to the top and counts it, pinned files stay, the oldest unpinned go past
/// <see cref="Limit"/>, and files in temporary storage are not remembered. The start screen's rows
/// (<see cref="RecentFilesService"/>) follow it.
/// </summary>
public sealed class RecentFilesStore
{
    /// <summary>The most files kept that are not pinned.</summary>
    public const int Limit = 50;

    /// <summary>One remembered file.</summary>
    public sealed record Entry(string Path, bool Pinned, int Visits, DateTime LastVisit);

    private readonly string _file;
    private readonly List<Entry> _entries;

    private RecentFilesStore(string file, List<Entry> entries)
    {
        _file = file;
        _entries = entries;
    }

    /// <summary>The files, most recently visited first.</summary>
    public IReadOnlyList<Entry> Entries => _entries;

    /// <summary>The list kept in <paramref name="file"/>; empty when there is none or it cannot be read.</summary>
    public static RecentFilesStore Load(string file)
    {
        List<Entry> entries;
        try { entries = JsonSerializer.Deserialize<List<Entry>>(File.ReadAllText(file)) ?? []; }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException) { entries = []; }
        return new RecentFilesStore(file, entries.Where(e => !string.IsNullOrWhiteSpace(e.Path)).ToList());
    }

    /// <summary>A document was opened or saved: it moves to the top, counted once more. False for a file in temporary storage, which is not remembered.</summary>
    public bool Visit(string path, DateTime now)
    {
        if (string.IsNullOrWhiteSpace(path) || VolatilePath.IsVolatile(path)) return false;
        path = System.IO.Path.GetFullPath(path);
        int at = IndexOf(path);
        var known = at < 0 ? null : _entries[at];
        if (at >= 0) _entries.RemoveAt(at);
        _entries.Insert(0, new Entry(path, known?.Pinned ?? false, (known?.Visits ?? 0) + 1, now));
        // The oldest unpinned files go past the limit.
        foreach (var old in _entries.Where(e => !e.Pinned).Skip(Limit).ToList()) _entries.Remove(old);
        Save();
        return true;
    }

    /// <summary>Forgets a file (it stays on disk).</summary>
    public void Remove(string path)
    {
        int at = IndexOf(path);
        if (at < 0) return;
        _entries.RemoveAt(at);
        Save();
    }

    /// <summary>Pins a file, so it stays in the list, or unpins it.</summary>
    public void SetPinned(string path, bool pinned)
    {
        int at = IndexOf(path);
        if (at < 0 || _entries[at].Pinned == pinned) return;
        _entries[at] = _entries[at] with { Pinned = pinned };
        Save();
    }

    /// <summary>The files <paramref name="query"/> finds (<see cref="Matches"/>), pinned ones first, each group most recent first.</summary>
    public IEnumerable<Entry> Search(string query) => _entries.Where(e => Matches(e.Path, query)).OrderByDescending(e => e.Pinned);

    /// <summary>
    /// Case-insensitive match on the file's name or folder, every word of the query searched
    /// separately; all words must be found in one or the other. An empty query finds every file.
    /// </summary>
    public static bool Matches(string path, string query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        string name = System.IO.Path.GetFileName(path), folder = System.IO.Path.GetDirectoryName(path) ?? "";
        // A null separator array splits on any whitespace; each word may match either the name or the folder.
        foreach (string w in query.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            if (name.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) < 0 && folder.IndexOf(w, StringComparison.CurrentCultureIgnoreCase) < 0)
                return false;
        return true;
    }

    private int IndexOf(string path) => _entries.FindIndex(e => string.Equals(e.Path, path, StringComparison.OrdinalIgnoreCase));

    /// <summary>Writes the list; a failure only loses this change.</summary>
    private void Save()
    {
        try
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(_file)!);
            File.WriteAllText(_file, JsonSerializer.Serialize(_entries));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
