using System.Collections.ObjectModel;
using System.IO;

namespace TorbeNor.Services;

/// <summary>
/// The recent files the start screen and the recent menu list: opened or saved documents, most
/// recent first, pinned ones kept. <see cref="RecentFilesStore"/> keeps them (in
/// %APPDATA%\torbeNor\recent.json) with the list's rules; <see cref="Items"/> are its rows, each
/// keeping its thumbnail and facts while the list changes around it.
/// </summary>
public static class RecentFilesService
{
    private static string StorePath => Path.Combine(DataFolders.Roaming, "recent.json");

    private static RecentFilesStore? _store;
    private static ObservableCollection<RecentFile>? _items;

    /// <summary>The list as stored; read from disk the first time.</summary>
    public static RecentFilesStore Store => _store ??= RecentFilesStore.Load(StorePath);

    /// <summary>The files, most recently visited first.</summary>
    public static ObservableCollection<RecentFile> Items
    {
        get
        {
            if (_items == null) { _items = []; Follow(); }
            return _items;
        }
    }

    /// <summary>A document was opened or saved: it moves to the top, counted once more.</summary>
    public static void Visit(string path)
    {
        if (Store.Visit(path, DateTime.Now)) Follow();
    }

    /// <summary>Forgets a file (it stays on disk).</summary>
    public static void Remove(string path)
    {
        Store.Remove(path);
        Follow();
    }

    /// <summary>Pins a file, so it stays in the list, or unpins it.</summary>
    public static void SetPinned(string path, bool pinned)
    {
        Store.SetPinned(path, pinned);
        Follow();
    }

    /// <summary>The rows take the store's order and state; a file's row stays the same object while it is listed.</summary>
    private static void Follow()
    {
        var items = Items;
        var entries = Store.Entries;
        for (int i = 0; i < entries.Count; i++)
        {
            var e = entries[i];
            int at = -1;
            for (int k = i; k < items.Count && at < 0; k++)
                if (string.Equals(items[k].Path, e.Path, StringComparison.OrdinalIgnoreCase)) at = k;
            if (at < 0) { items.Insert(i, new RecentFile(e.Path, e.Pinned, e.Visits, e.LastVisit)); continue; }
            (items[at].IsPinned, items[at].VisitCount, items[at].LastVisit) = (e.Pinned, e.Visits, e.LastVisit);
            if (at != i) items.Move(at, i);
        }
        while (items.Count > entries.Count) items.RemoveAt(items.Count - 1);
    }
}
