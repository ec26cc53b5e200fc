namespace TorbeNor.Services;

/// <summary>
/// The session folder the print watcher starts the program with (<c>--print-job folder</c>):
/// made before the job's data exists, it gets the printed file — <c>&lt;name&gt;.pdf</c> from the
/// printer's PDF port or <c>&lt;name&gt;.spl</c> from its queue — and then an empty <c>done</c>
/// marker, written last. A session that ends without data (the job was deleted) holds only the marker.
/// </summary>
public static class PrintJobFolder
{
    /// <summary>The marker the watcher writes once the data is complete.</summary>
    public const string DoneMarker = "done";

    /// <summary>A printed job's data: a PDF, or the spooler's EMF pages (<see cref="Spool"/>), and the title the document was printed under.</summary>
    public sealed record Printed(byte[] Data, bool Spool, string Title);

    /// <summary>
    /// Waits until the session is done, then reads its data; null when it ended without data, its
    /// folder went away, or <paramref name="timeout"/> passed first.
    /// </summary>
    public static Printed? Wait(string folder, TimeSpan timeout, CancellationToken cancel = default)
    {
        var until = DateTime.UtcNow + timeout;
        while (!File.Exists(Path.Combine(folder, DoneMarker)))
        {
            if (!Directory.Exists(folder) || DateTime.UtcNow > until) return null;
            Task.Delay(250, cancel).Wait(cancel);
        }
        return Read(folder);
    }

    /// <summary>The data of a session that is done; null when it holds none.</summary>
    public static Printed? Read(string folder)
    {
        var file = Directory.EnumerateFiles(folder)
            .Where(f => Path.GetExtension(f).ToLowerInvariant() is ".pdf" or PrintJobName.SpoolExtension)
            .OrderByDescending(File.GetLastWriteTimeUtc).FirstOrDefault();
        if (file == null) return null;
        var data = File.ReadAllBytes(file);
        if (data.Length == 0) return null;
        bool spool = Path.GetExtension(file).Equals(PrintJobName.SpoolExtension, StringComparison.OrdinalIgnoreCase);
        // The title is inside the data: the PDF's /Title, the spooled document's name; else the file's own name.
        string? title = spool ? SpoolFile.Read(data)?.DocumentName : PrintJobName.TitleOf(data);
        return new Printed(data, spool, string.IsNullOrWhiteSpace(title) ? Path.GetFileNameWithoutExtension(file) : title.Trim());
    }
}
