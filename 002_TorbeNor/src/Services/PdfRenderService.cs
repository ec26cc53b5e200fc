/*
 * Renders PDF pages and page regions into frozen WPF BGRA bitmaps, using a native Pdfium document
 * handle when one opens and Docnet readers cached per scale otherwise. Load must run first: it
 * resets every cache, opens the document and records each page's size in DIPs and in points. All
 * native work runs under one shared lock, and callers bump Interlocked counters before blocking on
 * it, so a running stoppable page render can see a waiting region or primary request and abort,
 * while ViewBusy reports the same counters. Slow pages stay open in a small most-recently-used
 * list, and once enough page area has been rendered the native document is reopened to flush it.
 * Character lists can be filtered through an optional layer filter and are cached per page.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TorbeNor.Models;
using Docnet.Core;
using Docnet.Core.Models;
using Docnet.Core.Readers;

namespace TorbeNor.Services;

/// <summary>
/// Thin wrapper over Docnet/Pdfium. All rendering is serialized behind a single
/// lock because the native Pdfium library is not thread-safe.
/// </summary>
public sealed partial class PdfRenderService : IDisposable
{
    /// <summary>
    /// Pdfium sizes are in points (72 per inch) and WPF uses DIPs (96 per inch), so points times
    /// 96/72 gives DIPs; the Docnet fallback in LoadCore applies the inverse, 0.75.
    /// </summary>
    private const double PointToDip = 4.0 / 3.0;
    private byte[]? _bytes;
    private IDocReader? _reader;
    /// <summary>
    /// IntPtr.Zero when no native document is open; CloseNativeDocument releases this handle and
    /// _nativePin together and resets both.
    /// </summary>
    private nint _nativeDoc;
    private GCHandle _nativePin;
    /// <summary>
    /// True when the document may draw form widgets, and also whenever the Docnet fallback is in
    /// use; while set, whole-page renders go through Docnet unless fields are drawn apart, and
    /// region renders never keep pages.
    /// </summary>
    private bool _needsFormLayer;
    private LayerFilter? _layerFilter;

    /// <summary>
    /// A page whose recorded render time exceeds this many milliseconds counts as slow: IsSlow
    /// reports it, its loaded handle may be kept open, and a primary render of it becomes
    /// stoppable.
    /// </summary>
    private const double SlowRenderMs = 150;
    private const int MaxKeptPages = 2;
    /// <summary>
    /// Pages with at least this many images get NoSmoothImageFlag; FlagsFor counts once and caches
    /// the result in _pageFlags.
    /// </summary>
    private const int ManyImages = 1000;

    // Pdfium render flags: no image smoothing, and no smoothing of text, images and paths.
    private const int NoSmoothImageFlag = 0x2000;
    private const int NoSmoothingFlags = 0x7000;

    /// <summary>
    /// These three counters are changed with Interlocked by threads not holding the lock: region
    /// callers waiting, view and primary renders waiting, and callers drawing between
    /// ViewDrawingStarted and ViewDrawingEnded.
    /// </summary>
    private int _regionsWaiting;
    private int _viewWaiting;
    private int _viewDrawing;
    /// <summary>
    /// Sum of base DIP page areas rendered natively since the last flush; once it reaches
    /// FlushAreaBudget, RenderPageCore calls FlushNativeCache after finishing its page.
    /// </summary>
    private double _areaSinceFlush;
    private const double FlushAreaBudget = 16_000_000;
    /// <summary>
    /// Pixel-area ceiling used by CapDensity and IsDensityCapped for whole pages and by
    /// RenderRegionLocked for a single region.
    /// </summary>
    private const long MaxPagePixels = 16_000_000;
    /// <summary>
    /// A nonzero count makes non-primary stoppable renders throw RenderStoppedException before
    /// starting, or stop mid-render.
    /// </summary>
    private int _primaryWaiting;
    /// <summary>
    /// Set in LoadCore when "/ActualText" occurs at least three times in the raw bytes.
    /// </summary>
    private bool _mayHaveStaleSpans;
    private const int MaxBoxedPages = 4;
    public const double PickReachDip = 4;

    /// <summary>
    /// Aliases the static PdfiumLock, so every instance and the static Retire share one lock rather
    /// than one per document.
    /// </summary>
    private static object _lock => PdfiumLock;

    /// <summary>Composites BGRA pixels onto white and returns BGR.</summary>
    internal static byte[] OnWhite(byte[] bgra, int w, int h)
    {
        // The output has three bytes per pixel in tightly packed rows, with no padding.
        var bgr = new byte[(long)w * h * 3];
        for (var y = 0; y < h; y++)
        {
            var src = y * w * 4;
            var dst = y * w * 3;
            for (var x = 0; x < w; x++, src += 4, dst += 3)
            {
                int alpha = bgra[src + 3];
                // Opaque and fully transparent pixels skip the blend arithmetic.
                if (alpha == 255)
                {
                    bgr[dst] = bgra[src];
                    bgr[dst + 1] = bgra[src + 1];
                    bgr[dst + 2] = bgra[src + 2];
                }
                else if (alpha == 0)
                {
                    bgr[dst] = bgr[dst + 1] = bgr[dst + 2] = 255;
                }
                else
                {
                    // Each channel becomes (c*a + 255*(255-a) + 127) / 255, rounding to nearest;
                    // for c=0 and a=128 that is (0 + 32385 + 127) / 255 = 127.
                    var inverse = 255 - alpha;
                    bgr[dst] = (byte)((bgra[src] * alpha + 255 * inverse + 127) / 255);
                    bgr[dst + 1] = (byte)((bgra[src + 1] * alpha + 255 * inverse + 127) / 255);
                    bgr[dst + 2] = (byte)((bgra[src + 2] * alpha + 255 * inverse + 127) / 255);
                }
            }
        }
        return bgr;
    }

    /// <summary>How many readers have been retired.</summary>
    public static int RetiredReaderCount => RetiredReaders.Count;

    /// <summary>
    /// Rounds to 1/10000 so nearly equal scales share one cached reader; 1.33333 and 1.333334 both
    /// map to 13333.
    /// </summary>
    private static long ScaleKey(double scale) => (long)Math.Round(scale * 10000);

    /// <summary>
    /// Returns null when there is no filter or the page cannot hide anything, letting callers skip
    /// layer work; the filter is copied to a local so the predicate keeps using it even if Load
    /// replaces _layerFilter.
    /// </summary>
    private Func<nint, bool>? HidesFor(int index)
    {
        var filter = _layerFilter;
        if (filter == null || filter.IsEmpty || !filter.PageMayHide(index)) return null;
        return o => filter.Hides(index, o);
    }

    /// <summary>
    /// Pages with no recorded time are never slow.
    /// </summary>
    public bool IsSlow(int index) => _renderMs.TryGetValue(index, out var ms) && ms > SlowRenderMs;

    /// <summary>
    /// Returns a copy, so callers get a snapshot that later renders don't change.
    /// </summary>
    public IReadOnlyDictionary<int, double> RenderTimes => new Dictionary<int, double>(_renderMs);

    /// <summary>
    /// TryAdd never overwrites a measured time; LoadCore clears _renderMs, so seeding made before
    /// Load is lost.
    /// </summary>
    public void AssumeRenderTimes(IReadOnlyDictionary<int, double> times)
    {
        foreach (var (page, ms) in times)
            _renderMs.TryAdd(page, ms);
    }

    /// <summary>
    /// Moves a found entry to the front, keeping the list ordered most recently used first; the
    /// returned handle stays owned by the list and must not be closed by the caller.
    /// </summary>
    private nint KeptPage(int index)
    {
        for (var i = 0; i < _keptPages.Count; i++)
        {
            if (_keptPages[i].Item1 != index) continue;
            var kept = _keptPages[i];
            _keptPages.RemoveAt(i);
            _keptPages.Insert(0, kept);
            return kept.Item2;
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Only called for kept pages, so image counting is paid only on pages already found slow.
    /// </summary>
    private int FlagsFor(int index, nint page)
    {
        if (_pageFlags.TryGetValue(index, out var flags)) return flags;
        flags = PdfiumNative.CountImages(page) >= ManyImages ? NoSmoothImageFlag : 0;
        _pageFlags[index] = flags;
        return flags;
    }

    /// <summary>
    /// The least recently used entry sits at the end; with pages 7 and 3 kept, keeping 9 gives 9,
    /// 7, 3 and then closes and drops 3.
    /// </summary>
    private void KeepPage(int index, nint page)
    {
        _keptPages.Insert(0, (index, page));
        while (_keptPages.Count > MaxKeptPages)
        {
            PdfiumNative.ClosePage(_keptPages[_keptPages.Count - 1].Item2);
            _keptPages.RemoveAt(_keptPages.Count - 1);
        }
    }

    private void DropKeptPage(int index)
    {
        // Walks backwards so RemoveAt does not shift entries still to be visited; every entry for
        // the index is closed and removed.
        for (var i = _keptPages.Count - 1; i >= 0; i--)
        {
            if (_keptPages[i].Item1 != index) continue;
            PdfiumNative.ClosePage(_keptPages[i].Item2);
            _keptPages.RemoveAt(i);
        }
    }

    /// <summary>
    /// CloseNativeDocument runs this before closing the document itself.
    /// </summary>
    private void CloseKeptPages()
    {
        foreach (var kept in _keptPages)
            PdfiumNative.ClosePage(kept.Item2);
        _keptPages.Clear();
    }

    /// <summary>
    /// Reuses a kept page handle or loads one. With a stop predicate, a null result while stop()
    /// reports true becomes RenderStoppedException; any other null means failure. When mayKeep is
    /// set, the time is recorded, and a freshly loaded page slower than SlowRenderMs is kept open.
    /// Callers hold the lock.
    /// </summary>
    private byte[]? RenderNative(int index, double scale, out int w, out int h, bool subpixel,
        Func<bool>? stop = null, bool mayKeep = true, int extraFlags = 0)
    {
        var sw = Stopwatch.StartNew();
        var page = KeptPage(index);
        var kept = page != IntPtr.Zero;
        if (!kept) page = PdfiumNative.LoadPage(_nativeDoc, index);
        if (page == IntPtr.Zero)
        {
            w = h = 0;
            return null;
        }

        byte[]? pixels;
        // Per-page flags are applied only to kept pages; freshly loaded ones render with just
        // extraFlags.
        var flags = (kept ? FlagsFor(index, page) : 0) | extraFlags;
        try
        {
            if (stop != null)
            {
                pixels = PdfiumNative.RenderPageStoppable(page, scale, out w, out h, subpixel, flags, stop);
                if (pixels == null && stop()) throw new RenderStoppedException();
            }
            else
            {
                pixels = PdfiumNative.RenderPage(_nativeDoc, index, scale, out w, out h, subpixel, page, flags);
            }
        }
        catch
        {
            // A freshly loaded page is closed on failure, while a kept page stays in the list.
            if (!kept) PdfiumNative.ClosePage(page);
            throw;
        }

        var elapsed = sw.Elapsed.TotalMilliseconds;
        // For a kept page only the first timing is stored, so fast re-renders of an already open
        // page don't erase its slow mark.
        if (kept && mayKeep && !_renderMs.ContainsKey(index))
            _renderMs[index] = elapsed;
        if (!kept)
        {
            if (mayKeep) _renderMs[index] = elapsed;
            if (mayKeep && elapsed > SlowRenderMs) KeepPage(index, page);
            else PdfiumNative.ClosePage(page);
        }
        return pixels;
    }

    /// <summary>
    /// True while any view render or region request is waiting for the lock or any caller is still
    /// drawing.
    /// </summary>
    public bool ViewBusy =>
        Volatile.Read(ref _viewWaiting) + Volatile.Read(ref _regionsWaiting) + Volatile.Read(ref _viewDrawing) > 0;

    public void ViewDrawingStarted() => Interlocked.Increment(ref _viewDrawing);

    public void ViewDrawingEnded() => Interlocked.Decrement(ref _viewDrawing);

    public int PageCount { get; private set; }

    public IReadOnlyList<Size> BasePageSizes => _baseSizes;

    public IReadOnlyList<Size> BasePagePointSizes => _basePoints;

    /// <summary>The password a locked document opens with; null for one without.</summary>
    public string? Password { get; init; }

    internal bool NeedsFormLayer
    {
        // Read under the lock because LoadCore, CloseNativeDocument and FlushNativeCache write it
        // under the lock.
        get { lock (_lock) return _needsFormLayer; }
    }

    /// <summary>
    /// Whether LoadCore succeeds or throws, _sizes is refreshed from _baseSizes so IsDensityCapped,
    /// which reads it without the lock, sees sizes for what actually loaded.
    /// </summary>
    public void Load(byte[] bytes, LayerFilter? layers = null)
    {
        try
        {
            LoadCore(bytes, layers);
        }
        finally
        {
            lock (_lock) _sizes = _baseSizes.ToArray();
        }
    }

    private void LoadCore(byte[] bytes, LayerFilter? layers)
    {
        // The name census scans the bytes before the lock is taken, so the scan does not hold up
        // renders.
        var census = PdfNameCensus.Of(bytes);
        lock (_lock)
        {
            // Old readers and the native document are released and every cache cleared before the
            // new bytes are stored, so no per-page state carries over from the previous document.
            RetireReaders();
            CloseNativeDocument();
            _charCache.Clear();
            _looseLines.Clear();
            _visibleChars.Clear();
            _readByRuns.Clear();
            _spaces.Clear();
            _boxes.Clear();
            _renderMs.Clear();
            _loadedAt.Restart();
            _pageFlags.Clear();
            _baseSizes.Clear();
            _basePoints.Clear();
            _bytes = bytes;
            _layerFilter = layers;
            _mayHaveStaleSpans = AtLeast(bytes, "/ActualText"u8, 3);
            _ = DocLib.Instance;

            // Native path: once page sizes are read the method returns; if the sizes cannot be
            // read the document is closed and the Docnet fallback below runs.
            if (PdfiumNative.TryOpenDocument(bytes, out _nativeDoc, out _nativePin, Password))
            {
                // A form layer is needed only when Pdfium reports a form and the census does not
                // rule out /Widget.
                _needsFormLayer = PdfiumNative.HasForm(_nativeDoc) && !census.CannotHaveSubtype("/Widget");
                var sizes = PdfiumNative.TryReadPageSizes(_nativeDoc, PointToDip);
                if (sizes != null)
                {
                    foreach (var (w, h) in sizes)
                        _baseSizes.Add(new Size(w, h));
                    // Point sizes are filled separately and may stay empty even when DIP sizes
                    // were read.
                    foreach (var (w, h) in PdfiumNative.TryReadPagePointSizes(_nativeDoc) ?? new List<(double, double)>())
                        _basePoints.Add(new Size(w, h));
                    PageCount = _baseSizes.Count;
                    return;
                }
                CloseNativeDocument();
            }

            // The fallback reader is built at the PointToDip scale, so its page widths and heights
            // come back in DIPs.
            _needsFormLayer = true;
            EnsureReader(PointToDip);
            PageCount = _reader!.GetPageCount();
            for (var i = 0; i < PageCount; i++)
            {
                using var page = _reader.GetPageReader(i);
                var size = new Size(page.GetPageWidth(), page.GetPageHeight());
                _baseSizes.Add(size);
                _basePoints.Add(new Size(size.Width * 0.75, size.Height * 0.75));
            }
        }
    }

    /// <summary>
    /// Picks a reader for the scale: the current one if its key matches, a cached one, or a new one
    /// created with PageDimensions(scale) and cached by key. A NaN _readerScale marks no reader
    /// selected.
    /// </summary>
    private void EnsureReader(double scale)
    {
        if (_bytes == null) throw new InvalidOperationException("No document loaded.");
        var key = ScaleKey(scale);
        if (_reader != null && !double.IsNaN(_readerScale) && ScaleKey(_readerScale) == key) return;
        if (_readers.TryGetValue(key, out var known))
        {
            _reader = known.Item1;
            _readerScale = known.Item2;
            return;
        }
        var reader = DocLib.Instance.GetDocReader(_bytes, Password, new PageDimensions(scale));
        _readers[key] = (reader, scale);
        _reader = reader;
        _readerScale = scale;
    }

    /// <summary>
    /// Null is ignored; the reader is added to the shared RetiredReaders list under the lock.
    /// </summary>
    internal static void Retire(IDocReader? reader)
    {
        if (reader == null) return;
        lock (PdfiumLock) RetiredReaders.Add(reader);
    }

    private void RetireReaders()
    {
        // Called under the lock; readers move to the retired list instead of being disposed here.
        RetiredReaders.AddRange(_readers.Values.Select(r => r.Item1));
        _readers.Clear(); _reader = null; _readerScale = double.NaN;
    }

    /// <summary>
    /// A no-op when neither a handle nor a pin exists; it clears _needsFormLayer, so callers that
    /// reopen must restore it themselves.
    /// </summary>
    private void CloseNativeDocument()
    {
        CloseKeptPages();
        if (_nativeDoc == IntPtr.Zero && !_nativePin.IsAllocated) return;
        PdfiumNative.CloseDocument(_nativeDoc, _nativePin);
        _nativeDoc = IntPtr.Zero;
        _nativePin = default;
        _needsFormLayer = false;
    }

    /// <summary>
    /// Closes and reopens the native document from the same bytes, keeping the saved
    /// _needsFormLayer across the close; kept pages are closed along the way, while page sizes and
    /// render times survive.
    /// </summary>
    public void FlushNativeCache()
    {
        lock (_lock)
        {
            if (_nativeDoc == IntPtr.Zero || _bytes == null) return;
            var needsFormLayer = _needsFormLayer;
            CloseNativeDocument();
            if (PdfiumNative.TryOpenDocument(_bytes, out _nativeDoc, out _nativePin, Password))
                _needsFormLayer = needsFormLayer;
            // Reset whether or not the reopen succeeded.
            _areaSinceFlush = 0;
        }
    }

    /// <summary>
    /// Scales density down so the page fits MaxPagePixels: an 816 x 1056 DIP page at zoom 4 and
    /// density 1.5 covers 31,021,056 pixels, giving 1.5 * sqrt(16,000,000 / 31,021,056) ≈ 1.077.
    /// Unknown indices return the density unchanged.
    /// </summary>
    private double CapDensity(int index, double zoom, double dpiScale)
    {
        if ((uint)index >= (uint)_baseSizes.Count) return dpiScale;
        var size = _baseSizes[index];
        var area = size.Width * size.Height * zoom * zoom * dpiScale * dpiScale;
        if (area <= MaxPagePixels) return dpiScale;
        return dpiScale * Math.Sqrt(MaxPagePixels / area);
    }

    private void RequireLoadedPage(int index)
    {
        if (_bytes == null) throw new InvalidOperationException("No document loaded.");
        if ((uint)index >= (uint)_baseSizes.Count)
            throw new ArgumentOutOfRangeException(nameof(index), $"Page {index} is not in this document ({_baseSizes.Count} pages).");
    }

    public bool IsDensityCapped(int index, double zoom, double dpiScale)
    {
        // Reads the _sizes snapshot set by Load, without the lock; the test matches CapDensity.
        var sizes = _sizes;
        if ((uint)index >= (uint)sizes.Length) return false;
        var size = sizes[index];
        return size.Width * size.Height * zoom * zoom * dpiScale * dpiScale > MaxPagePixels;
    }

    /// <summary>
    /// Counting itself before blocking lets a running stoppable page render see the request and
    /// stop; the waiting flag makes sure the counter is lowered exactly once.
    /// </summary>
    public RenderedRegion? RenderRegion(int index, double zoom, double dpiScale, Rect regionBase, bool fieldsApart = false)
    {
        Interlocked.Increment(ref _regionsWaiting);
        var waiting = true;
        try
        {
            lock (_lock)
            {
                Interlocked.Decrement(ref _regionsWaiting);
                waiting = false;
                return RenderRegionLocked(index, zoom, dpiScale, regionBase, fieldsApart);
            }
        }
        finally
        {
            if (waiting) Interlocked.Decrement(ref _regionsWaiting);
        }
    }

    /// <summary>
    /// Renders a region with the given page objects removed in memory. Returns null with no native
    /// document, when a form layer is needed, for an unknown page, for an empty clipped region,
    /// when the pixel area exceeds 4,000,000, or when removal or rendering fails.
    /// </summary>
    public RenderedRegion? RenderWithout(int index, IReadOnlyCollection<int> objects, Rect regionBase, double zoom, double dpiScale)
    {
        lock (_lock)
        {
            if (_nativeDoc == IntPtr.Zero || _needsFormLayer || (uint)index >= (uint)_baseSizes.Count) return null;
            var size = _baseSizes[index];
            var left = Math.Max(0, regionBase.X);
            var top = Math.Max(0, regionBase.Y);
            var right = Math.Min(size.Width, regionBase.Right);
            var bottom = Math.Min(size.Height, regionBase.Bottom);
            if (right - left <= 0 || bottom - top <= 0) return null;

            var perBaseDip = zoom * dpiScale;
            var scale = PointToDip * perBaseDip;
            // The pixel rectangle starts at the floor of the left edge and ends at the ceiling of
            // the right edge; left 10.3 and right 20.1 at 2 pixels per DIP give sx 20 and w 21,
            // returned as X 10 and width 10.5.
            var sx = (int)Math.Floor(left * perBaseDip);
            var sy = (int)Math.Floor(top * perBaseDip);
            var w = (int)Math.Ceiling(right * perBaseDip) - sx;
            var h = (int)Math.Ceiling(bottom * perBaseDip) - sy;
            if (w <= 0 || h <= 0 || (long)w * h > 4_000_000) return null;

            var page = KeptPage(index);
            var kept = page != IntPtr.Zero;
            if (!kept) page = PdfiumNative.LoadPage(_nativeDoc, index);
            if (page == IntPtr.Zero) return null;

            byte[]? pixels;
            try
            {
                var flags = kept ? FlagsFor(index, page) : 0;
                if (!PdfiumNative.RemoveObjectsInMemory(page, objects)) return null;
                pixels = PdfiumNative.RenderRegion(_nativeDoc, index, scale, sx, sy, w, h, page, flags, true);
            }
            finally
            {
                // The page was altered in memory, so it is never kept afterwards.
                if (kept) DropKeptPage(index);
                else PdfiumNative.ClosePage(page);
            }
            if (pixels == null) return null;

            // At 96 * dpiScale DPI the image's DIP size equals the region size times zoom.
            var image = BitmapSource.Create(w, h, 96 * dpiScale, 96 * dpiScale, PixelFormats.Bgra32, null, pixels, w * 4);
            image.Freeze();
            return new RenderedRegion(index, image, new Rect(sx / perBaseDip, sy / perBaseDip, w / perBaseDip, h / perBaseDip));
        }
    }

    /// <summary>
    /// Unlike RenderWithout, an unloaded document or unknown page throws through RequireLoadedPage;
    /// only a missing native handle returns null.
    /// </summary>
    private RenderedRegion? RenderRegionLocked(int index, double zoom, double dpiScale, Rect regionBase, bool fieldsApart)
    {
        RequireLoadedPage(index);
        if (_nativeDoc == IntPtr.Zero) return null;
        var size = _baseSizes[index];
        var left = Math.Max(0, regionBase.X);
        var top = Math.Max(0, regionBase.Y);
        var right = Math.Min(size.Width, regionBase.X + regionBase.Width);
        var bottom = Math.Min(size.Height, regionBase.Y + regionBase.Height);
        if (right - left <= 0 || bottom - top <= 0) return null;

        var density = dpiScale;
        var requested = zoom * density;
        // The pixel size before capping decides whether density is reduced for this region.
        var requestedW = Math.Ceiling(right * requested) - Math.Floor(left * requested);
        var requestedH = Math.Ceiling(bottom * requested) - Math.Floor(top * requested);
        var area = requestedW * requestedH;
        // The density is scaled so the region alone stays within MaxPagePixels pixels; the whole
        // page is not considered.
        if (area > MaxPagePixels) density *= Math.Sqrt(MaxPagePixels / area);

        var scale = PointToDip * zoom * density;
        var perBaseDip = zoom * density;
        var sx = (int)Math.Floor(left * perBaseDip);
        var sy = (int)Math.Floor(top * perBaseDip);
        var w = (int)Math.Ceiling(right * perBaseDip) - sx;
        var h = (int)Math.Ceiling(bottom * perBaseDip) - sy;
        if (w <= 0 || h <= 0) return null;
        if ((long)w * h > 32_000_000) return null;

        // The last RenderRegion argument is false exactly when the form layer is rendered
        // separately.
        var fieldsLayer = fieldsApart && _needsFormLayer;
        byte[]? pixels;
        var page = KeptPage(index);
        if (page != IntPtr.Zero)
        {
            pixels = PdfiumNative.RenderRegion(_nativeDoc, index, scale, sx, sy, w, h, page, FlagsFor(index, page), !fieldsLayer);
        }
        else
        {
            var sw = Stopwatch.StartNew();
            var loaded = PdfiumNative.LoadPage(_nativeDoc, index);
            if (loaded == IntPtr.Zero) return null;
            try
            {
                pixels = PdfiumNative.RenderRegion(_nativeDoc, index, scale, sx, sy, w, h, loaded, 0, !fieldsLayer);
            }
            catch
            {
                PdfiumNative.ClosePage(loaded);
                throw;
            }
            // A freshly loaded page is kept only when no form layer is needed and the page is slow
            // by its recorded time or this render's; this render's time is not recorded.
            if (!_needsFormLayer && (IsSlow(index) || sw.Elapsed.TotalMilliseconds > SlowRenderMs))
                KeepPage(index, loaded);
            else
                PdfiumNative.ClosePage(loaded);
        }
        if (pixels == null) return null;

        var image = BitmapSource.Create(w, h, 96 * density, 96 * density, PixelFormats.Bgra32, null, pixels, w * 4);
        image.Freeze();
        return new RenderedRegion(index, image, new Rect(sx / perBaseDip, sy / perBaseDip, w / perBaseDip, h / perBaseDip))
        {
            Fields = fieldsLayer ? FieldsLayer(index, scale, sx, sy, w, h, density, perBaseDip) : null
        };
    }

    /// <summary>
    /// Returns null with no native document or when RenderFormLayer yields nothing; the layer
    /// carries its own pixel rectangle, converted back to base DIPs through perBaseDip.
    /// </summary>
    private RenderedRegion? FieldsLayer(int index, double scale, int sx, int sy, int w, int h, double density, double perBaseDip)
    {
        if (_nativeDoc == IntPtr.Zero) return null;
        var layer = PdfiumNative.RenderFormLayer(_nativeDoc, index, scale, sx, sy, w, h);
        if (!layer.HasValue) return null;
        var (pixels, lx, ly, lw, lh) = layer.GetValueOrDefault();

        var image = BitmapSource.Create(lw, lh, 96 * density, 96 * density, PixelFormats.Bgra32, null, pixels, lw * 4);
        image.Freeze();
        return new RenderedRegion(index, image, new Rect(lx / perBaseDip, ly / perBaseDip, lw / perBaseDip, lh / perBaseDip));
    }

    /// <summary>
    /// Primary renders go through Primary; foreground stoppable renders count in _viewWaiting while
    /// they block; the rest go straight to RenderPageCore. RenderPageCore takes the lock again,
    /// which is fine because C# locks are re-entrant.
    /// </summary>
    public RenderedPage RenderPage(int index, double zoom, double dpiScale, bool subpixel = false, bool stoppable = false,
        bool background = false, bool primary = false, bool fieldsApart = false)
    {
        if (primary)
            return Primary(() => RenderPageCore(index, zoom, dpiScale, subpixel, stoppable, background, true, fieldsApart));

        if (!background && stoppable)
        {
            Interlocked.Increment(ref _viewWaiting);
            var waiting = true;
            try
            {
                lock (_lock)
                {
                    Interlocked.Decrement(ref _viewWaiting);
                    waiting = false;
                    return RenderPageCore(index, zoom, dpiScale, subpixel, stoppable, background, false, fieldsApart);
                }
            }
            finally
            {
                if (waiting) Interlocked.Decrement(ref _viewWaiting);
            }
        }
        return RenderPageCore(index, zoom, dpiScale, subpixel, stoppable, background, false, fieldsApart);
    }

    /// <summary>
    /// Raising both counters makes running non-primary stoppable renders stop and ViewBusy report
    /// busy; the flag lowers both exactly once.
    /// </summary>
    private T Primary<T>(Func<T> work)
    {
        Interlocked.Increment(ref _primaryWaiting);
        Interlocked.Increment(ref _viewWaiting);
        var waiting = true;
        try
        {
            lock (_lock)
            {
                Interlocked.Decrement(ref _primaryWaiting);
                Interlocked.Decrement(ref _viewWaiting);
                waiting = false;
                return work();
            }
        }
        finally
        {
            if (waiting)
            {
                Interlocked.Decrement(ref _primaryWaiting);
                Interlocked.Decrement(ref _viewWaiting);
            }
        }
    }

    public bool WeightKnown(int index) => _renderMs.ContainsKey(index);

    /// <summary>
    /// True after any render time is recorded or seeded, or three seconds after the last Load.
    /// </summary>
    public bool ViewHasStarted => !_renderMs.IsEmpty || _loadedAt.ElapsedMilliseconds > 3000;

    private RenderedPage RenderPageCore(int index, double zoom, double dpiScale, bool subpixel, bool stoppable,
        bool background, bool primary, bool fieldsApart = false)
    {
        lock (_lock)
        {
            // A non-primary foreground stoppable render yields to a waiting primary before doing
            // any work.
            if (stoppable && !background && !primary && Volatile.Read(ref _primaryWaiting) > 0)
                throw new RenderStoppedException();
            RequireLoadedPage(index);

            var requestedDpi = dpiScale;
            dpiScale = CapDensity(index, zoom, dpiScale);
            // When density is capped, subpixel rendering is turned off; the 1e-9 tolerance absorbs
            // floating error, and Capped in the result uses the same test.
            if (dpiScale < requestedDpi - 1e-9) subpixel = false;
            var scale = PointToDip * zoom * dpiScale;

            byte[]? pixels = null;
            int w = 0, h = 0;
            var flush = false;
            var fieldsLayer = fieldsApart && !background && _needsFormLayer && _nativeDoc != IntPtr.Zero;
            var withFields = false;

            if ((!_needsFormLayer || fieldsLayer) && _nativeDoc != IntPtr.Zero)
            {
                // No stop predicate for non-stoppable or background renders; non-primary renders
                // stop for waiting regions or primaries; primary renders stop only for waiting
                // regions, and only on pages already known to be slow.
                Func<bool>? stop = !stoppable || background ? null
                    : !primary ? () => Volatile.Read(ref _regionsWaiting) + Volatile.Read(ref _primaryWaiting) > 0
                    : IsSlow(index) ? () => Volatile.Read(ref _regionsWaiting) > 0
                    : null;
                // Background renders draw at twice the scale with smoothing off, then Shrink
                // halves each side by averaging; they and form-layer documents neither record
                // times nor keep pages.
                var native = RenderNative(index, background ? scale * 2 : scale, out w, out h, subpixel, stop,
                    !background && !_needsFormLayer, background ? NoSmoothingFlags : 0);
                if (native != null)
                {
                    pixels = native;
                    withFields = fieldsLayer;
                    if (background)
                    {
                        pixels = Shrink(pixels, w, h, w / 2, h / 2);
                        w /= 2;
                        h /= 2;
                    }
                    var size = _baseSizes[index];
                    // Counted in base DIPs regardless of zoom; an 816 x 1056 page adds 861,696, so
                    // the nineteenth such render reaches the budget.
                    _areaSinceFlush += size.Width * size.Height;
                    flush = _areaSinceFlush >= FlushAreaBudget;
                }
            }

            // The Docnet fallback runs whenever the native path was skipped or returned null;
            // EnsureReader may create a new reader for each distinct scale, and the time is always
            // recorded.
            if (pixels == null)
            {
                var sw = Stopwatch.StartNew();
                EnsureReader(scale);
                using (var page = _reader!.GetPageReader(index))
                {
                    w = page.GetPageWidth();
                    h = page.GetPageHeight();
                    pixels = page.GetImage(RenderFlags.RenderAnnotations | RenderFlags.OptimizeTextForLcd);
                    _renderMs[index] = sw.Elapsed.TotalMilliseconds;
                }
            }

            var image = BitmapSource.Create(w, h, 96 * dpiScale, 96 * dpiScale, PixelFormats.Bgra32, null, pixels, w * 4);
            image.Freeze();
            // Width and Height are pixels divided by density, that is DIPs at the current zoom.
            var rendered = new RenderedPage
            {
                PageIndex = index,
                Capped = dpiScale < requestedDpi - 1e-9,
                Image = image,
                Width = w / dpiScale,
                Height = h / dpiScale
            };
            // withFields needs a foreground render, so the full-page layer matches the unhalved w
            // and h.
            rendered.Fields = withFields ? FieldsLayer(index, scale, 0, 0, w, h, dpiScale, zoom * dpiScale) : null;
            // The flush runs only after the page and its fields layer are built.
            if (flush) FlushNativeCache();
            return rendered;
        }
    }

    /// <summary>Box-filters BGRA pixels down to the target size, weighting colour by alpha.</summary>
    public static byte[] Shrink(byte[] src, int sw, int sh, int tw, int th)
    {
        tw = Math.Max(1, tw);
        th = Math.Max(1, th);
        // Sums hold alpha-weighted colour per target column for one target row at a time and are
        // cleared for each row.
        var sums = new double[tw * 4];
        var counts = new int[tw];
        var dst = new byte[tw * th * 4];
        // Maps source columns to target columns using long arithmetic; with sw 5 and tw 2, columns
        // 0 to 2 map to 0 and 3 to 4 map to 1.
        var column = new int[sw];
        for (var x = 0; x < sw; x++)
            column[x] = Math.Min(tw - 1, (int)((long)x * tw / sw));

        var sy = 0;
        for (var ty = 0; ty < th; ty++)
        {
            Array.Clear(sums);
            Array.Clear(counts);
            // The last target row takes every remaining source row, so no source row is dropped.
            var rowEnd = ty == th - 1 ? sh : (int)((long)(ty + 1) * sh / th);
            for (; sy < rowEnd; sy++)
            {
                var row = sy * sw * 4;
                for (var x = 0; x < sw; x++)
                {
                    var s = row + x * 4;
                    var t = column[x] * 4;
                    double alpha = src[s + 3];
                    sums[t] += src[s] * alpha;
                    sums[t + 1] += src[s + 1] * alpha;
                    sums[t + 2] += src[s + 2] * alpha;
                    sums[t + 3] += alpha;
                    counts[column[x]]++;
                }
            }
            for (var tx = 0; tx < tw; tx++)
            {
                var s = tx * 4;
                var d = (ty * tw + tx) * 4;
                var alphaSum = sums[s + 3];
                // Cells that are fully transparent or received no source pixel stay all zero.
                if (alphaSum <= 0 || counts[tx] == 0) continue;
                // Colour is divided by total alpha, so transparent pixels don't darken it; alpha
                // becomes the plain mean over the cell's pixels.
                dst[d] = (byte)Math.Round(sums[s] / alphaSum);
                dst[d + 1] = (byte)Math.Round(sums[s + 1] / alphaSum);
                dst[d + 2] = (byte)Math.Round(sums[s + 2] / alphaSum);
                dst[d + 3] = (byte)Math.Round(alphaSum / counts[tx]);
            }
        }
        return dst;
    }

    public static BitmapSource ShrinkPicture(BitmapSource src, int tw, double dpiScale)
    {
        BitmapSource bgra = src.Format == PixelFormats.Bgra32 ? src : new FormatConvertedBitmap(src, PixelFormats.Bgra32, null, 0);
        var sw = bgra.PixelWidth;
        var sh = bgra.PixelHeight;
        // Height keeps the aspect ratio, rounded and at least 1; 1200 x 900 shrunk to width 400
        // gives 300.
        var th = Math.Max(1, (int)Math.Round((double)sh * tw / sw));
        var pixels = new byte[sw * sh * 4];
        bgra.CopyPixels(pixels, sw * 4, 0);
        var shrunk = BitmapSource.Create(tw, th, 96 * dpiScale, 96 * dpiScale, PixelFormats.Bgra32, null,
            Shrink(pixels, sw, sh, tw, th), tw * 4);
        shrunk.Freeze();
        return shrunk;
    }

    /// <summary>
    /// Without a filter all characters are returned. Otherwise the cache is checked without the
    /// lock, GetAllChars runs outside it, and the cache is checked again under the lock in case
    /// another thread filled it meanwhile.
    /// </summary>
    public IReadOnlyList<TextChar> GetChars(int index)
    {
        var filter = _layerFilter;
        if (filter == null || filter.IsEmpty) return GetAllChars(index);
        if (_visibleChars.TryGetValue(index, out var cached)) return cached;

        var all = GetAllChars(index);
        lock (_lock)
        {
            if (_visibleChars.TryGetValue(index, out var known)) return known;

            var visible = all;
            List<(char, double, double, double, double)>? runs = null;
            // Pages in _readByRuns are rebuilt from character runs that skip hidden objects; other
            // pages get a per-character hidden mask.
            if (_readByRuns.ContainsKey(index) && _nativeDoc != IntPtr.Zero)
            {
                var hides = HidesFor(index);
                if (hides != null) runs = PdfiumNative.CharsByRuns(_nativeDoc, index, hides);
            }

            if (runs != null)
            {
                visible = BaseChars(index, runs);
            }
            else if (all.Count > 0 && _nativeDoc != IntPtr.Zero)
            {
                var hides = HidesFor(index);
                if (hides != null && (uint)index < (uint)_baseSizes.Count)
                {
                    var page = KeptPage(index);
                    var kept = page != IntPtr.Zero;
                    if (!kept) page = PdfiumNative.LoadPage(_nativeDoc, index);
                    try
                    {
                        if (page != IntPtr.Zero)
                        {
                            var mask = PdfiumNative.HiddenChars(page, hides);
                            // A missing mask, or one whose length differs from the character
                            // count, leaves all characters visible.
                            if (mask != null && mask.Length == all.Count)
                                visible = all.Where((_, i) => !mask[i]).ToList();
                        }
                    }
                    finally
                    {
                        if (!kept && page != IntPtr.Zero) PdfiumNative.ClosePage(page);
                    }
                }
            }

            // Cached until the next Load clears _visibleChars.
            _visibleChars[index] = visible;
            return visible;
        }
    }

    /// <summary>
    /// Counts non-overlapping matches and stops as soon as the required count is reached, or
    /// returns false at the first miss.
    /// </summary>
    private static bool AtLeast(byte[] bytes, ReadOnlySpan<byte> what, int times)
    {
        ReadOnlySpan<byte> rest = bytes;
        for (var i = 0; i < times; i++)
        {
            var at = rest.IndexOf(what);
            if (at < 0) return false;
            rest = rest.Slice(at + what.Length);
        }
        return true;
    }
}
