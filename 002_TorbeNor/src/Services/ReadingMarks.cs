using System.Collections.Generic;
using System.Linq;

namespace TorbeNor.Services;

/// <summary>
/// Where each opened file was left, how its pages pair up in book mode, and which pages are
/// pinned. Kept in the settings under the path as opened, most recent first, and never more
/// than <see cref="MaxDocuments"/> files.
/// </summary>
public static class ReadingMarks
{
    private static readonly object Gate = new();
    private const int MaxDocuments = 200;

    /// <summary>
    /// The list lives in the shared settings object, so every access, including the private
    /// helpers, is done under Gate.
    /// </summary>
    private static List<ReadingMark> All => AppSettings.Current.ReadingMarks;

    private static ReadingMark? Find(string path)
        => string.IsNullOrWhiteSpace(path)
            ? null
            : All.FirstOrDefault(m => string.Equals(m.Path, path, System.StringComparison.OrdinalIgnoreCase));

    /// <summary>The record for path, created if needed and moved to the front of the recency list. Null for an empty path.</summary>
    private static ReadingMark? Touch(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Matching is case-insensitive, so an existing record keeps the case of the path it was
        // first stored under.
        ReadingMark m = Find(path) ?? new ReadingMark { Path = path };
        All.Remove(m);
        All.Insert(0, m);
        // Trimming drops from the end, which after the insert is always the least recently touched
        // file.
        while (All.Count > MaxDocuments)
        {
            All.RemoveAt(All.Count - 1);
        }

        return m;
    }

    /// <summary>Where to resume, or 0 for page one: resuming is off in settings, or the file is not remembered.</summary>
    public static int LastPage(string path)
    {
        lock (Gate)
        {
            if (!AppSettings.Current.ResumeReading)
            {
                return 0;
            }

            ReadingMark? m = Find(path);
            // A stored page of 0 and an unknown file look the same to the caller: both mean page
            // one.
            return m?.LastPage ?? 0;
        }
    }

    public static void SetLastPage(string path, int page)
    {
        lock (Gate)
        {
            // The file is touched, and moved to the front, even when the page is rejected.
            ReadingMark? m = Touch(path);
            if (m == null || page < 1)
            {
                return;
            }

            // Only pages of 1 or more are stored, so 0 keeps its meaning of no resume point.
            m.LastPage = page;
        }
    }

    /// <summary>How the document pairs its pages in Book mode; an unknown file is the sane default.</summary>
    public static BookPairing Pairing(string path)
    {
        lock (Gate)
        {
            ReadingMark? m = Find(path);
            return m is null
                ? BookPairing.Book
                : new BookPairing(m.LeadSingles, m.RightToLeft
                    ? ReadingDirection.RightToLeft
                    : ReadingDirection.LeftToRight);
        }
    }

    public static void SetPairing(string path, BookPairing pairing)
    {
        lock (Gate)
        {
            ReadingMark? m = Touch(path);
            if (m is null)
            {
                return;
            }

            m.LeadSingles = pairing.Lead;
            // Stored as a flag for right-to-left; any pairing that is not left-to-right is kept as
            // right-to-left.
            m.RightToLeft = !pairing.LeftToRight;
        }
    }

    /// <summary>Whether a page is pinned. False for every document not in the list.</summary>
    public static bool IsPinned(string path, int page)
    {
        lock (Gate)
        {
            return Find(path)?.Pinned.Contains(page) ?? false;
        }
    }

    /// <summary>Toggles the pin on one page; returns the new state. The document is remembered first.</summary>
    public static bool TogglePin(string path, int page)
    {
        lock (Gate)
        {
            ReadingMark? m = Touch(path);
            if (m == null || page < 1)
            {
                return false;
            }

            // Remove doubles as the test: a page already pinned is unpinned and nothing is added.
            if (m.Pinned.Remove(page))
            {
                return false;
            }

            m.Pinned.Add(page);
            // Kept ascending so Pins returns pages in page order.
            m.Pinned.Sort();
            return true;
        }
    }

    /// <summary>The pinned pages of path - empty rather than null, and a copy: the list changes on every toggle.</summary>
    public static IReadOnlyList<int> Pins(string path)
    {
        lock (Gate)
        {
            List<int>? pinned = Find(path)?.Pinned;
            return pinned is { Count: > 0 } ? pinned.ToArray() : System.Array.Empty<int>();
        }
    }

    /// <summary>Whether the document is in the list at all.</summary>
    public static bool Has(string path)
    {
        lock (Gate)
        {
            return Find(path) is not null;
        }
    }

    /// <summary>Copies from's last page, pairing and pins to to. A record that to already has is never overwritten.</summary>
    public static bool CopyTo(string from, string to)
    {
        lock (Gate)
        {
            // Same path in another case counts as the same file and is refused.
            if (string.IsNullOrWhiteSpace(to) || string.Equals(from, to, System.StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (Find(to) is not null)
            {
                return false;
            }

            ReadingMark? old = Find(from);
            if (old is null)
            {
                return false;
            }

            // Touched only after every check passes, so a refused copy never adds or reorders
            // entries.
            ReadingMark? m = Touch(to);
            if (m is null)
            {
                return false;
            }

            m.LastPage = old.LastPage;
            m.LeadSingles = old.LeadSingles;
            m.RightToLeft = old.RightToLeft;
            // A fresh list so later pin toggles on either file do not change the other.
            m.Pinned = new List<int>(old.Pinned);
            return true;
        }
    }

    public static void Forget(string path)
    {
        lock (Gate)
        {
            ReadingMark? m = Find(path);
            if (m != null)
            {
                All.Remove(m);
            }
        }
    }

    /// <summary>
    /// Writes the settings, and with them the marks, to disk. Best-effort: a failed write is
    /// caught here rather than thrown from a UI event handler.
    /// </summary>
    public static void Save()
    {
        lock (Gate)
        {
            try
            {
                // Settings are written under Gate so the marks do not change while they are
                // serialized.
                AppSettings.Current.Save();
            }
            catch
            {
            }
        }
    }
}
