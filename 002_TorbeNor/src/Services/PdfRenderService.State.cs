using System.Collections.Concurrent;
using System.Diagnostics;
using System.Windows;
using Docnet.Core.Readers;

namespace TorbeNor.Services;

/// <summary>The render service's state: the PDFium lock, the page caches, the kept pages and
/// readers, and the coordinate helpers between base-space DIP and a page's user space.</summary>
public sealed partial class PdfRenderService
{
    /// <summary>The one lock around PDFium, shared by every service that calls it.</summary>
    public static object PdfiumLock => PdfiumNative.PdfiumLock;

    /// <summary>Docnet readers no longer in use, closed together (under the lock) when a
    /// service is disposed, so none is closed while a render may still hold it.</summary>
    private static readonly List<IDocReader> RetiredReaders = [];

    // Per-page caches, cleared on every load. Read without the lock where the comments say so.
    private readonly ConcurrentDictionary<int, IReadOnlyList<TextChar>> _charCache = new();
    private readonly ConcurrentDictionary<int, IReadOnlyList<TextChar>> _visibleChars = new();
    private readonly ConcurrentDictionary<int, (double Left, double Top, double Right, double Bottom)[]> _looseLines = new();
    private readonly ConcurrentDictionary<int, bool> _readByRuns = new();
    private readonly ConcurrentDictionary<int, PageSpace> _spaces = new();
    private readonly ConcurrentDictionary<int, PageObjectBoxes> _boxes = new();
    private readonly ConcurrentDictionary<int, double> _renderMs = new();
    private readonly Dictionary<int, int> _pageFlags = [];
    private readonly Stopwatch _loadedAt = new();

    // Native pages kept open because they render slowly, most recently used first.
    private readonly List<(int, nint)> _keptPages = [];

    // Page sizes: base DIP and points as loaded, and a snapshot of the DIP sizes for lock-free reads.
    private readonly List<Size> _baseSizes = [];
    private readonly List<Size> _basePoints = [];
    private Size[] _sizes = [];

    // Docnet readers by scale key, and the scale of the current one (NaN: none).
    private readonly Dictionary<long, (IDocReader, double)> _readers = [];
    private double _readerScale = double.NaN;

    /// <summary>A page's object boxes in user space (see <see cref="PageObjects"/>), its frame
    /// when that is not plain user space, and its height in points.</summary>
    public sealed record PageObjectBoxes(PageObjects Objects, PageSpace? Space, double HeightPt);

    /// <summary>Closes the document, its kept pages and readers, and every reader retired so far.</summary>
    public void Dispose()
    {
        lock (_lock)
        {
            RetireReaders();
            CloseNativeDocument();
            _bytes = null;
            _charCache.Clear();
            _visibleChars.Clear();
            _looseLines.Clear();
            _readByRuns.Clear();
            _spaces.Clear();
            _boxes.Clear();
            foreach (var reader in RetiredReaders)
                reader.Dispose();
            RetiredReaders.Clear();
        }
    }

    /// <summary>A base-space DIP point in the page's user space.</summary>
    internal static (double X, double Y) DipToUser(PageSpace space, Point dip) =>
        space.ToUser(dip.X / PointToDip, space.DisplayH - dip.Y / PointToDip);

    /// <summary>A user-space point in base-space DIP.</summary>
    internal static Point UserToDip(PageSpace space, double x, double y)
    {
        var (dx, dy) = space.ToDisplay(x, y);
        return new Point(dx * PointToDip, (space.DisplayH - dy) * PointToDip);
    }

    /// <summary>
    /// True when the user-space point lies on path <paramref name="i"/>: inside it when filled
    /// (even-odd, each figure closed), or within <paramref name="reach"/> plus half its stroke of
    /// one of its segments.
    /// </summary>
    private static bool OnPath(PageObjects o, int i, double ux, double uy, double reach)
    {
        int from = o.PathStart[i], to = o.PathStart[i + 1];
        // A path PDFium gave no points for is taken at its box, which was already hit.
        if (to <= from) return true;
        double near = reach + o.HalfWidth[i];
        bool inside = false;
        for (int k = from; k < to;)
        {
            int end = k + 1;
            while (end < to && (o.PtFlags[end] & 1) == 0) end++;
            for (int j = k; j < end; j++)
            {
                double ax = o.Pts[j * 2], ay = o.Pts[j * 2 + 1];
                int next = j + 1 < end ? j + 1 : k;
                double bx = o.Pts[next * 2], by = o.Pts[next * 2 + 1];
                if ((ay > uy) != (by > uy) && ux < (bx - ax) * (uy - ay) / (by - ay) + ax) inside = !inside;
                if ((j + 1 < end || end == k + 1) && PdfiumEditing.Distance(ux, uy, ax, ay, bx, by) <= near) return true;
            }
            k = end;
        }
        return o.Filled[i] && inside;
    }
}
