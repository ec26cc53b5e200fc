using System;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;
using Docnet.Core.Readers;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Models;

namespace TorbeNor.Services;

public sealed partial class PdfRenderService : IDisposable
{
    /// <summary>PDF 러나 텍스트 추출.</summary>
    public IReadOnlyList<TextChar> GetAllChars(int index)
    {
        // Lock-free fast path: a page already read is served from the cache without taking the
        // lock, so the cache must only ever hold a finished list.
        if (_charCache.TryGetValue(index, out var cached))
            return cached;

        lock (_lock)
        {
        // Checked again under the lock because another thread may have filled this page between
        // the first check and acquiring the lock.
        if (_charCache.TryGetValue(index, out var cachedLocked))
            return cachedLocked;
        // An out-of-range index or no loaded document yields an empty list, and that empty result
        // is not cached.
        if (_bytes is null || index < 0 || index >= _baseSizes.Count)
            return [];
        // ReadText is stream-ordered; ranged hit-testing needs the model's sorted centre scan.
        // MUST go through EnsureReader — a raw GetPageReader would reuse a scale-1 reader left
        // over from an un-zoomed reading, returning boundingbox-wide (full-glyph) rects that make
        // the middle-click font probe see nothing for CID-encoded Thai PDFs and stops the replace
        // panel appearing.
        EnsureReader(double.IsNaN(_readerScale) ? PointToDip : _readerScale);
        // Reader boxes are scale-relative to the width it was opened with; every other box
        // lives in points, so map them here, now, while the reader is known to be the right
        // one — never at GetChars time, which reads a single mutable field.
        double ptsPerReaderPx = PointToDip / _readerScale;
        // A page edited earlier in THIS session still carries stale draw spans while pdfium
        // already regenerated its glyphs — the two index spaces mismatch and the reader throws
        // (IndexOutOfRange) or the old text ghosts back. Per-page, so a Thai document does not
        // lose proper character reading everywhere.
        if (_mayHaveStaleSpans && _nativeDoc != IntPtr.Zero)
        {
            // A null result means the stale-span path does not apply to this page, and the
            // ordinary reader path below runs instead.
            var unified = PdfiumNative.CharsPastStaleSpans(_nativeDoc, index);
            if (unified is not null)
            {
                var unifiedChars = BaseChars(index, unified);
                _charCache[index] = unifiedChars;
                return unifiedChars;
            }
        }
        var chars = new List<TextChar>();
        // Drops any loose-box lattice from an earlier reading first, so LooseLines cannot pair old
        // boxes with the new char list if this reading ends early.
        _looseLines.TryRemove(index, out _);
        using (var pageReader = _reader.GetPageReader(index))
        {
            foreach (var c in pageReader.GetCharacters())
            {
                var b = c.Box;
                // Min/Max normalise each box, because the reader may report Left>Right or
                // Top>Bottom; every TextChar then has Left<=Right and Top<=Bottom.
                double left  = Math.Min(b.Left, b.Right)  * ptsPerReaderPx;
                double right = Math.Max(b.Left, b.Right)  * ptsPerReaderPx;
                double top    = Math.Min(b.Top, b.Bottom) * ptsPerReaderPx;
                double bottom = Math.Max(b.Top, b.Bottom) * ptsPerReaderPx;
                chars.Add(new TextChar(c.Char, left, top, right, bottom));
            }
        }

        // The order check runs on the reader's boxes before any spaces are inserted, so the
        // inserted blanks cannot trigger a run-based re-read.
        if (_nativeDoc != IntPtr.Zero && ThaiOutOfOrder(chars))
        {
            var runs = PdfiumNative.CharsByRuns(_nativeDoc, index, assumeOverlap: null);
            if (runs is not null && runs.Count > 0)
            {
                var runChars = BaseChars(index, runs);
                // Records that this page was read by runs, and the early return skips the
                // dropped-space and loose-box passes for such pages.
                _readByRuns[index] = true;
                _charCache[index] = runChars;
                return runChars;
            }
        }

        // Horizontal spaces the SDK dropped outright — nothing in the glyph boxes, hit
        // test, selection or edit mapping to address. One extra character per gap, placed
        // in the gap, so a re-save writes out exactly the file pdfium was reading.
        bool spaced = false;
        // The cheap geometric scan comes first; the native dropped-space query runs only when the
        // scan flags a suspicious gap.
        if (_nativeDoc != IntPtr.Zero && MayHaveDroppedSpaces(chars))
        {
            var dropped = PdfiumNative.DroppedSpacesOn(_nativeDoc, index);
            if (dropped is not null && dropped.Count > 0)
            {
                // The list is replaced rather than changed in place, so its count now differs from
                // pdfium's glyph count; that is why loose boxes are skipped when spaced.
                chars = WithDroppedSpaces(chars, dropped);
                spaced = true;
            }
        }

        // A font without usable ToUnicode mappings renders with true glyph boxes but
        // attributes every glyph 0×0 loose across the page — so the text is visible and
        // invisible at once. Reconstruct per-glyph boxes from the font for those pages
        // (cached) so vertical hit testing works as everywhere else.
        if (!spaced)
            MeasureLooseLines(index, chars);

        // Cached only after every pass, so the lock-free read at the top never sees a half-built
        // list.
        _charCache[index] = chars;
        return chars;
        }
    }

    /// <summary>
    /// True when internal horizontal spaces look dropped: a run of glyphs with no character
    /// between them is several times wider than a space, and text on either side shares
    /// its baseline. (Edge spaces between words are full width on both sides, so they
    /// widen nothing and are neither flagged here nor duplicated below.)
    /// </summary>
    private static bool MayHaveDroppedSpaces(List<TextChar> chars)
    {
        // Stops one short of the end because each space is compared with the glyph after it.
        for (int i = 0; i + 1 < chars.Count; i++)
            if (chars[i].Char == ' ')
            {
                // A space of 0.01 wide or less is ignored, so zero-width spaces are never taken
                // for a dropped-space gap.
                double w = chars[i].Right - chars[i].Left;
                var next = chars[i + 1];
                // Flags a gap wider than 0.8 of the space's own width to the next glyph, on the
                // same line: the bottoms must differ by less than the next glyph's height, or by
                // less than 2 for glyphs shorter than that. Example: a 3-wide space ending at 100
                // followed by a glyph at 103 (gap 3 > 2.4) on the same baseline returns true.
                if (w > 0.01 && next.Left - chars[i].Right > w * 0.8
                    && Math.Abs(next.Bottom - chars[i].Bottom) < Math.Max(2, next.Bottom - next.Top))
                    return true;
            }
        return false;
    }

    /// <summary>
    /// <paramref name="chars"/> with each dropped space (stream index → extra count,
    /// PDFium's gap indexing) inserted back as real space glyphs spread
    /// across their gap — a "word SPACE drop letter" line then carries its missing
    /// blank in the model exactly where it sits between the other glyphs.
    /// </summary>
    internal static List<TextChar> WithDroppedSpaces(
        List<TextChar> chars,
        IReadOnlyDictionary<int, int> dropped)
    {
        // Keys index the glyph after which blanks go, and chars[i + 1] is read below, so a key at
        // or past the last glyph leaves the list untouched. An empty dictionary would make Max
        // throw, so callers only pass a non-empty one.
        if (dropped.Keys.Max() + 1 >= chars.Count)
            return chars;
        // Pre-sized for the original glyphs plus every inserted blank.
        var unified = new List<TextChar>(chars.Count + dropped.Values.Sum());
        for (int i = 0; i < chars.Count; i++)
        {
            var c = chars[i];
            unified.Add(c);
            // Blanks are inserted only after a real space glyph; a key that lands on another
            // character is skipped.
            if (dropped.TryGetValue(i, out int count) && c.Char == ' ')
            {
                double start = chars[i + 1].Left;
                // Splits the gap evenly. Example: a space ending at 50 with the next glyph at 62
                // and count 3 gives three blanks 4 wide at 50–54, 54–58 and 58–62. A negative gap
                // gives zero-width blanks.
                double w = Math.Max(0, (start - c.Right) / count);
                for (int k = 0; k < count; k++)
                    unified.Add(new TextChar(' ', c.Right + k * w, c.Top,
                                             c.Right + (k + 1) * w, c.Bottom));
            }
        }
        return unified;
    }

    /// <summary>
    /// Tightens per-glyph boxes on pages whose font yields degenerate ones. No-op when the
    /// reading is good (the common case). Cached alongside the page's chars.
    /// </summary>
    private void MeasureLooseLines(int index, List<TextChar> chars)
    {
        // Nothing to measure without a native document or with no glyphs.
        if (_nativeDoc == IntPtr.Zero || chars.Count == 0) return;
        // Reuses the page that is kept open when there is one; otherwise it opens its own and must
        // close it again in finally.
        var held = KeptPage(index);
        bool opened = held == IntPtr.Zero;
        if (opened) held = PdfiumNative.LoadPage(_nativeDoc, index);
        try
        {
            // Boxes are only usable if they line up one-to-one with the char list, so any count
            // mismatch drops the measurement.
            if (held == IntPtr.Zero || PdfiumNative.LooseCharBoxes(held) is not { } boxes || boxes.Count != chars.Count)
                return;
            // The characters are placeholders; only the coordinates are used, after mapping
            // through the same point-to-DIP transform as the glyphs.
            var shaped = BaseChars(index, boxes.Select(b => (' ', b.Item1, b.Item2, b.Item3, b.Item4)).ToList());
            _looseLines[index] = shaped.Select(c => (c.Left, c.Top, c.Right, c.Bottom)).ToArray();
        }
        catch
        {
            // measurement is an optimisation; never let it break text access
        }
        finally
        {
            // Closes only a page this method opened itself; the kept page stays open.
            if (opened && held != IntPtr.Zero) PdfiumNative.ClosePage(held);
        }
    }

    /// <summary>
    /// Cached per-glyph loose boxes of a page, or null when its reading wasn't reconstructed.
    /// </summary>
    public IReadOnlyList<(double Left, double Top, double Right, double Bottom)>? LooseLines(int index)
    {
        // Reading through GetChars may rebuild the cache, so the identity check below compares
        // against the list that is now cached.
        var chars = GetChars(index);
        // Only act on the exact reading the measurement was derived from — text edits bust the
        // char cache, and a stale lattice matched by count would mislocate carets.
        if (!_charCache.TryGetValue(index, out var cached) || !ReferenceEquals(chars, cached))
            return null;
        // A second length check guards against a lattice left from a reading with a different
        // glyph count.
        return _looseLines.TryGetValue(index, out var boxes)
            && boxes.Length == chars.Count
                ? boxes
                : null;
    }

    /// <summary>
    /// Maps pdfium point-space glyph boxes into base-space DIP.
    /// </summary>
    private List<TextChar> BaseChars(int index, List<(char Char, double Left, double Top, double Right, double Bottom)> chars)
    {
        // With a non-identity page space (rotation or offset box) glyphs go through the full
        // transform; otherwise a plain Y flip against page height is enough.
        var space = SpaceOfLocked(index);
        // Pre-size from the fast point geometry (never reads pdfium's possibly re-measured
        // DIP size), with the DIP-derived validity check as a safety net.
        double pagePt = index >= 0 && index < _basePoints.Count
            ? _basePoints[index].Height
            : _baseSizes[index].Height / PointToDip;
        var staticChars = new List<TextChar>(chars.Count);
        foreach (var item in chars)
        {
            var (c, left, top, right, bottom) = item;
            Rect origin = space is { } s && !s.IsIdentity
                ? new Rect(UserToDip(s, left, top), UserToDip(s, right, bottom))
                : new Rect(
                    left * PointToDip,
                    (pagePt - bottom) * PointToDip,
                    (right - left) * PointToDip,
                    (bottom - top) * PointToDip);
            staticChars.Add(new TextChar(c, origin.Left, origin.Top, origin.Right, origin.Bottom));
        }

        return staticChars;
    }

    /// <summary>
    /// True when PDFium's pixel-ordered stream reads a Thai page out of sequence — a
    /// combining mark (SARA AM, vowels, tone marks, THANTHAKHAT) stream-attached to
    /// glyphs away from its spatial base, or a space floating clear above the text with
    /// the letter it attached to moved below — the signature of the font cmap requiring a
    /// collinear or virtual space glyph before a mark. Sparse word spaces (PDFium#2875)
    /// always lift their mark on the line directly under the glyphs, so bands never touch.
    /// </summary>
    internal static bool ThaiOutOfOrder(IReadOnlyList<TextChar> chars)
    {
        // Covers the Thai block from KO KAI through the end of the Thai punctuation range.
        static bool Thai(char i) => i is >= '\u0e01' and <= '\u0e5b';
        // Horizontal overlap of two boxes; zero or less means they do not overlap in x.
        static double Over(TextChar a, TextChar b) =>
            Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left);
        // baseAt is the last non-whitespace glyph and prevBase the one before it; both start at −1
        // until such glyphs are seen.
        int baseAt = -1, prevBase = -1;
        for (int i = 0; i < chars.Count; i++)
        {
            var c = chars[i];
            if (ThaiText.IsCombining(c.Char))
            {
                // Marks belong over the base at or before them in stream order. When a
                // split-sara-of pair spans the mark, attach to that base instead.
                if (baseAt >= 0 && prevBase >= 0
                    && Thai(chars[baseAt].Char) && Thai(chars[prevBase].Char)
                    && i - baseAt <= 3
                    && Over(c, chars[baseAt]) <= 0
                    && Over(c, chars[prevBase]) > 0.5)
                    return true;
                continue;
            }
            if (c.Char == ' ' && baseAt >= 0 && Thai(chars[baseAt].Char))
            {
                var b = chars[baseAt];
                double bandHeight = Math.Max(1, b.Bottom - b.Top);
                // An upper vowel/tone/THANTHAKHAT band floated above the page: tall enough
                // to hold a vowel, far above the text, pending collection by the base that
                // follows it (skipping laid-out marks, but never a new consonant unit).
                if (c.Bottom - c.Top > 0.3 && c.Bottom < (b.Top + b.Bottom) / 2)
                {
                    int next = i + 1;
                    while (next < chars.Count && (char.IsWhiteSpace(chars[next].Char)
                           || ThaiText.IsCombining(chars[next].Char)))
                        next++;
                    // Only SARA AA (U+0E32) as the next real glyph confirms the reorder; any other
                    // glyph lets the scan go on.
                    if (next < chars.Count && chars[next].Char == '\u0e32')
                        return true; // mark ahead of its own following base
                }
                // A zero-width space followed by a Thai base on the same band, starting just after
                // the last base, marks a space that carries a mark for a base far away in the
                // stream.
                if (c.Right - c.Left < 0.01 && i + 1 < chars.Count
                    && Thai(chars[i + 1].Char) && !ThaiText.IsCombining(chars[i + 1].Char)
                    && Math.Abs((chars[i + 1].Top + chars[i + 1].Bottom) / 2 - (b.Top + b.Bottom) / 2) < bandHeight * 0.5
                    && chars[i + 1].Left - b.Right < bandHeight * 0.12
                    && chars[i + 1].Left - b.Right > -bandHeight * 0.5)
                    return true; // a mark-carrying space stream-attached to a far base
            }
            // Whitespace never becomes a base, so marks and spaces are always measured against
            // real glyphs.
            if (!char.IsWhiteSpace(c.Char))
            {
                prevBase = baseAt;
                baseAt = i;
            }
        }
        return false;
    }

    public PageKind PageKindOf(int index)
    {
        // Detection runs on plain PdfSharp and works whether or not pdfium is loaded — a
        // vector chart is vector commands either way, and dispatch must not depend on the
        // native library being present.
        var bytes = _bytes;
        // The unsigned cast also rejects negative indexes in a single comparison.
        if (bytes is null || (uint)index >= (uint)PageCount)
            return PageKind.Empty;
        try
        {
            // The census reads the raw bytes with PdfSharp and never touches pdfium or the lock.
            return PageCensus.Of(bytes, index).Kind;
        }
        catch
        {
            // Corrupt content — treat as Empty.
            return PageKind.Empty;
        }
    }

    /// <summary>
    /// The format is read precisely enough to address glyphs, write new text, and prove the
    /// written result — engines other than this renderer are not qualified to edit.
    /// </summary>
    public static bool SupportsTextEditing => PdfiumNative.SupportsTextEditing;

    /// <summary>Render-resolution default style at a base-space point (null = unavailable).</summary>
    public PdfTextStyle? GetTextStyleAt(int index, System.Windows.Point baseCoords)
    {
        lock (_lock)
        {
            if (_nativeDoc == IntPtr.Zero || index < 0 || index >= _baseSizes.Count)
                return null;
            // Converts the top-down DIP point to bottom-up PDF points against the page height.
            double pagePt = _baseSizes[index].Height / PointToDip;
            return PdfiumNative.TextStyleAt(_nativeDoc, index,
                baseCoords.X / PointToDip, pagePt - baseCoords.Y / PointToDip);
        }
    }

    /// <summary>
    /// Detects all character objects of one typography run at a base-space point.
    /// </summary>
    public PdfTextRun? GetTextRunAt(int index, System.Windows.Point baseCoords)
    {
        lock (_lock)
        {
            if (_nativeDoc == IntPtr.Zero || index < 0 || index >= _baseSizes.Count)
                return null;
            double pagePt = _baseSizes[index].Height / PointToDip;
            // Without a cached page space, an identity space spanning the page's point size with
            // zero rotation stands in.
            var space = SpaceOfLocked(index) ?? new PageSpace(
                0, 0, _baseSizes[index].Width / PointToDip, pagePt, 0);
            var (userX, userY) = space.ToUser(
                baseCoords.X / PointToDip,
                space.DisplayH - (baseCoords.Y / PointToDip));
            return PdfiumNative.TextRunAt(
                _nativeDoc, index, userX, userY, pagePt,
                HidesFor(index));
        }
    }

    /// <summary>
    /// Renderable objects at a displayed-point (DIP, base space). An ordinary click yields
    /// the topmost visible object; a ctrl-click additionally excludes text and returns the
    /// top line art strictly below the page's topmost object, so an overlay never shadows
    /// the chart behind it.
    /// </summary>
    public ContentPick? GetContentObjectsAt(
        int index, Point baseCoords, double reachDip = 4,
        Func<ContentKind, bool>? allow = null, int below = int.MaxValue)
    {
        lock (_lock)
        {
            if (_nativeDoc == IntPtr.Zero || index < 0 || index >= _baseSizes.Count)
                return null;

            var raw = SpaceOfLocked(index);

            // Hit-test entirely in user space against the cached object boxes, so repeated
            // selection on the same page costs no further native pdfium calls (the object
            // list — the expensive part on scanned Thai pages — is walked once per page).
            var localBoxes = ReadObjectBoxesLocked(index);
            // localBoxes is null only when there is no native page; then the native lookup below
            // decides.
            var localTop = localBoxes is null ? null : TopObjectAt(localBoxes, baseCoords, reachDip, allow, below);
            // Cached boxes exist but nothing is hit, so the pick ends here without a native call.
            if (localBoxes is not null && localTop is null)
                return null; // nothing at this point

            // A non-text hit from the cache is answered directly from the boxes.
            if (localTop is { Item1: var ctrlKind } && ctrlKind != ContentKind.Text)
                return PickOf(index, localBoxes!, localTop.Value);

            // Reaching here with a hit means the top object is Text: the native search finds its
            // run, unless Text is not allowed.
            bool ctrlTextExcluded = allow is not null && !allow(ContentKind.Text); // top is Text and Text is not allowed

            PageSpace? sp = raw;
            // The identity case passes page-point coordinates and page height straight to pdfium;
            // the else branch needs user-space coordinates and a mapping back.
            if (sp is not { IsIdentity: false } iden)
            {
                var pagePt = _baseSizes[index].Height / PointToDip;
                return PdfiumNative.RunObjectsAt(
                    _nativeDoc, index,
                    baseCoords.X / PointToDip,
                    pagePt - baseCoords.Y / PointToDip,
                    pagePt, KeptPage(index),
                    ctrlTextExcluded,
                    HidesFor(index),
                    allow,
                    below);
            }
            else
            {
                var (userX, userY) = DipToUser(iden, baseCoords);
                var pick = PdfiumNative.RunObjectsAt(
                    _nativeDoc, index,
                    userX, userY, 0,
                    KeptPage(index),
                    ctrlTextExcluded,
                    HidesFor(index),
                    allow,
                    below);
                if (pick is null)
                    return null;
                // The native pick returned values in DIP with height 0; this undoes that, working
                // in user points with Y negated so the corners can go through the page transform.
                double left = pick.BoundsBase.X / PointToDip;
                double top  = 0 - (pick.BoundsBase.Y / PointToDip);
                double right = left + (pick.BoundsBase.Width  / PointToDip);
                double bottom = top - (pick.BoundsBase.Height / PointToDip);
                var p1 = UserToDip(iden, left, bottom);
                var p2 = UserToDip(iden, right, top);
                double baseline = 0 - (pick.BaselineBase / PointToDip);
                var bl = UserToDip(iden, left, baseline);
                // The glyph origin has no single X under rotation, so it becomes NaN for any
                // rotated page.
                double originX = iden.Rot != 0 || double.IsNaN(pick.OriginXBase)
                    ? double.NaN
                    : UserToDip(iden, pick.OriginXBase / PointToDip, baseline).X;
                // The angle is normalised into 0–359 after adding page rotation, even when the sum
                // is negative.
                return pick with
                {
                    OriginXBase = originX,
                    BoundsBase = new Rect(p1, p2),
                    BaselineBase = iden.Rot is 90 or 270 ? bl.X : bl.Y,
                    AngleDeg = ((pick.AngleDeg + iden.Rot) % 360 + 360) % 360,
                };
            }
        }
    }

    /// <summary>
    /// Bounds (base-space DIP, top-left) of objects whose kind the delegate accepts. Enumerates
    /// on the shared keep-page, so no per-call page load.
    /// </summary>
    public List<Rect> ObjectBoxesWhere(int index, Func<IntPtr, bool> take)
    {
        lock (_lock)
        {
            var boxes = new List<Rect>();
            if (_nativeDoc == IntPtr.Zero || index < 0 || index >= _baseSizes.Count)
                return boxes;
            var space = SpaceOfLocked(index);
            var held = KeptPage(index);
            bool opened = held == IntPtr.Zero;
            // Opens the page only when none is kept open; closed again in finally only in that
            // case.
            if (opened) held = PdfiumNative.LoadPage(_nativeDoc, index);
            if (held == IntPtr.Zero) return boxes;
            try
            {
                double pagePt = _baseSizes[index].Height / PointToDip;
                foreach (var (l, t, r, b) in PdfiumNative.BoxesWhere(held, take))
                {
                    if (space is { } s && !s.IsIdentity)
                    {
                        boxes.Add(new Rect(UserToDip(s, l, t), UserToDip(s, r, b)));
                        continue;
                    }
                    boxes.Add(new Rect(l * PointToDip, (pagePt - b) * PointToDip,
                        (r - l) * PointToDip, (b - t) * PointToDip));
                }
                return boxes;
            }
            finally
            {
                if (opened) PdfiumNative.ClosePage(held);
            }
        }
    }

    /// <summary>
    /// One pass over everything a page draws that the delegate accepts: filled regions,
    /// stroked polylines as one frozen geometry, and point marks, all in base-space DIP.
    /// </summary>
    public LayerShapes LayerShapesWhere(int index, Func<IntPtr, bool> take, int maxPoints = 250000)
    {
        lock (_lock)
        {
            var empty = new LayerShapes([], null, []);
            if (_nativeDoc == IntPtr.Zero || index < 0 || index >= _baseSizes.Count)
                return empty;
            var space = SpaceOfLocked(index);
            var held = KeptPage(index);
            bool opened = held == IntPtr.Zero;
            if (opened) held = PdfiumNative.LoadPage(_nativeDoc, index);
            if (held == IntPtr.Zero) return empty;
            try
            {
                double pagePt = _baseSizes[index].Height / PointToDip;
                Point ToDip(double x, double y) => space is { IsIdentity: false } s
                    ? UserToDip(s, x, y)
                    : new Point(x * PointToDip, (pagePt - y) * PointToDip);
                Rect BoxToDip((float Left, float Top, float Right, float Bottom) b) => space is { IsIdentity: false } s
                    ? new Rect(UserToDip(s, b.Left, b.Top), UserToDip(s, b.Right, b.Bottom))
                    : new Rect(
                        b.Left * PointToDip, (pagePt - b.Bottom) * PointToDip,
                        (b.Right - b.Left) * PointToDip, (b.Bottom - b.Top) * PointToDip);
                var (regions, coords, flags, points) = PdfiumNative.ShapesWhere(held, take, maxPoints);
                Geometry? stems = null;
                // A polyline needs at least two points; with fewer, Stems stays null.
                if (flags.Count > 1)
                {
                    var path = new StreamGeometry();
                    using (var g = path.Open())
                    {
                        bool open = false;
                        for (int i = 0; i < flags.Count; i++)
                        {
                            var p = ToDip(coords[i * 2], coords[i * 2 + 1]);
                            // Flag bit 1 starts a new figure; the first point must also start one,
                            // since LineTo is invalid before BeginFigure.
                            if ((flags[i] & 1) != 0 || !open)
                            {
                                // Figures are unfilled and open, so only strokes are drawn.
                                g.BeginFigure(p, false, false);
                                open = true;
                            }
                            else
                            {
                                g.LineTo(p, isStroked: true, isSmoothJoin: false);
                            }
                        }
                    }
                    // Frozen so the geometry can be used from the UI thread after being built
                    // here.
                    path.Freeze();
                    stems = path;
                }
                return new LayerShapes(
                    regions.Select(BoxToDip).ToList(),
                    stems,
                    points.Select(BoxToDip).ToList());
            }
            finally
            {
                if (opened) PdfiumNative.ClosePage(held);
            }
        }
    }

    public sealed record LayerShapes(
        List<Rect> Regions, Geometry? Stems, List<Rect> Points);

    /// <summary>
    /// Page coordinate transform (null before the document is opened) — bridges pdfium's
    /// point-level meters (ContentPick / MoveContent) and display space.
    /// </summary>
    public PageSpace? SpaceOf(int index)
    {
        lock (_lock)
            return SpaceOfLocked(index);
    }

    private PageSpace? SpaceOfLocked(int index)
    {
        // A null space is not cached, so pages without one are queried again on each call.
        if (_spaces.TryGetValue(index, out var cached))
            return cached;
        if (_nativeDoc == IntPtr.Zero || index < 0 || index >= _baseSizes.Count)
            return null;
        var held = KeptPage(index);
        bool opened = held == IntPtr.Zero;
        if (opened) held = PdfiumNative.LoadPage(_nativeDoc, index);
        if (held == IntPtr.Zero) return null;
        try
        {
            if (PdfiumNative.SpaceOf(held) is not { } s) return null;
            _spaces[index] = s;
            return s;
        }
        finally
        {
            if (opened) PdfiumNative.ClosePage(held);
        }
    }

    /// <summary>The cached page boxes, or null if not read yet — no pdfium work, no lock
    /// waits, so hit ranking can consult it under the MouseMove budget (unread pages simply
    /// contribute their topmost object only).</summary>
    public PageObjectBoxes? CachedObjectBoxes(int index) =>
        _boxes.TryGetValue(index, out var b) ? b : null;

    /// <summary>One enumeration per page (the only O(objects) pass; scanned pages hold
    /// thousands); every later point pick hit-tests these boxes in user space.</summary>
    public PageObjectBoxes? ReadObjectBoxes(int index)
    {
        lock (_lock)
            return ReadObjectBoxesLocked(index);
    }

    private PageObjectBoxes? ReadObjectBoxesLocked(int index)
    {
        // Pages already read are answered from the cache, skipping the native calls on
        // repeated clicks.
        if (_boxes.TryGetValue(index, out var cached))
            return cached;
        if (_nativeDoc == IntPtr.Zero || index < 0 || index >= _baseSizes.Count)
            return null;
        var space = SpaceOfLocked(index);
        var held = KeptPage(index);
        bool opened = held == IntPtr.Zero;
        if (opened) held = PdfiumNative.LoadPage(_nativeDoc, index);
        if (held == IntPtr.Zero) return null;
        try
        {
            var objects = PdfiumNative.ObjectBoxes(held, HidesFor(index));
            var box = new PageObjectBoxes(
                objects,
                space is { IsIdentity: false } s ? s : null,
                _baseSizes[index].Height / PointToDip);
            // Keeps at most four pages of boxes, evicting the page furthest from the one being
            // read, so nearby pages stay cached while scrolling.
            while (_boxes.Count >= MaxBoxedPages)
                _boxes.TryRemove(_boxes.Keys.OrderByDescending(k => Math.Abs(k - index)).First(), out _);
            _boxes[index] = box;
            return box;
        }
        finally
        {
            if (opened) PdfiumNative.ClosePage(held);
        }
    }

    /// <summary>
    /// Top-most object whose user-space box (padded by the path's stroke half-width) contains
    /// the displayed-point, optionally restricted per kind. Also zero native
    /// calls — this is what makes repeated clicking on a cached page feel instant.
    /// </summary>
    public static (ContentKind Kind, int ObjIndex, Rect BoundsDip)? TopObjectAt(
        PageObjectBoxes bx, Point dip, double reachDip = 4, Func<ContentKind, bool>? allow = null,
        int below = int.MaxValue)
    {
        double ux, uy;
        if (bx.Space is { } s)
            (ux, uy) = DipToUser(s, dip);
        else
        {
            ux = dip.X / PointToDip;
            uy = bx.HeightPt - dip.Y / PointToDip;
        }
        // The reach is converted to points so it matches the user-space boxes.
        double reach = reachDip / PointToDip;

        var o = bx.Objects;
        var kinds = o.Kinds;
        var box = o.Boxes;
        // Walks from the last drawn object down, so the first hit is the topmost; below caps the
        // search to objects beneath a given index.
        for (int i = Math.Min(kinds.Length, below) - 1; i >= 0; i--)
        {
            // Kind 0 entries have no usable box and are skipped.
            if (kinds[i] == 0) continue;
            if (PdfiumNative.KindOfBox(kinds[i]) is not { } k || (allow is not null && !allow(k)))
                continue;
            int b = i * 4;
            // Paths get the reach plus half their stroke width; every other kind is padded by 1
            // point.
            double pad = k == ContentKind.Path ? reach + o.HalfWidth[i] : 1;
            if (ux < box[b] - pad || ux > box[b + 2] + pad
                || uy < box[b + 1] - pad || uy > box[b + 3] + pad)
                continue;

            // Same tolerance as the native ranking: padded box for thin strokes, exact containment for fills and images. Text is included — objects inside a form XObject
            // never open their enclosing form without it, and
            // control mode excludes non-text itself, so overlay pickers still ignore the
            // page's own text.
            if (k == ContentKind.Path && !OnPath(o, i, ux, uy, reach))
                continue;
            Rect dipBox = bx.Space is { } s2
                ? new Rect(UserToDip(s2, box[b], box[b + 1]), UserToDip(s2, box[b + 2], box[b + 3]))
                : new Rect(box[b] * PointToDip, (bx.HeightPt - box[b + 3]) * PointToDip,
                           (box[b + 2] - box[b]) * PointToDip, (box[b + 3] - box[b + 1]) * PointToDip);
            return (k, i, dipBox);
        }
        return null;
    }

    /// <summary>
    /// Delete the stroke(s) behind a pick from the standard content stream by exact raw-file
    /// range — no pdfium re-serialization, so plotter pages do not rewrite unrelated paths.
    /// </summary>
    public byte[]? DeletePathsFromBoxes(byte[] bytes, ContentPick pick)
    {
        // Works only from cached boxes, because object indices refer to that enumeration.
        if (pick.Kind != ContentKind.Path || CachedObjectBoxes(pick.PageIndex) is not { } box)
            return null;
        var o = box.Objects;
        var wanted = new HashSet<int>(pick.ObjIndices);
        var targets = new List<ContentTextRemover.PathTarget>();
        // Counts paths only, so each target carries its position among paths in the stream rather
        // than among all objects.
        int order = 0;
        for (int i = 0; i < o.IsPath.Length; i++)
        {
            if (wanted.Contains(i))
            {
                int b = i * 4;
                // Any chosen object that is not a path, or has no raw-file box, makes the whole
                // delete fail rather than remove part of the pick.
                if (!o.IsPath[i] || float.IsNaN(o.PointBoxes[b]))
                    return null;
                targets.Add(new ContentTextRemover.PathTarget(
                    order, o.PointBoxes[b], o.PointBoxes[b + 1], o.PointBoxes[b + 2], o.PointBoxes[b + 3]));
            }
            if (o.IsPath[i])
                order++;
        }
        // Rejects picks whose indices do not all exist on the page.
        if (targets.Count != wanted.Count)
            return null;
        // The final path count is passed so the remover can check that its own count of the stream
        // agrees.
        return ContentTextRemover.RemovePaths(bytes, pick.PageIndex, targets, order);
    }

    public static ContentPick? PickOf(
        int index, PageObjectBoxes bx, (ContentKind Kind, int ObjIndex, Rect BoundsDip) hit)
    {
        var o = bx.Objects;
        int b = hit.ObjIndex * 4;
        double angle = o.Angles[hit.ObjIndex];
        double baseline;
        if (bx.Space is { } s)
        {
            var origin = UserToDip(s, o.Boxes[b], o.Boxes[b + 1]);
            // With a page space, the baseline is taken from the object's first box corner, mapped
            // to DIP; without one, the box bottom is used.
            baseline = s.Rot is 90 or 270 ? origin.X : origin.Y;
            angle = ((angle + s.Rot) % 360 + 360) % 360;
        }
        else
            baseline = hit.BoundsDip.Bottom;
        // A pick built from cached boxes carries an empty style and a black placeholder colour,
        // because no text style was read.
        return new ContentPick(
            index, [hit.ObjIndex], "", hit.BoundsDip, baseline,
            new PdfTextStyle("", 0, System.Windows.Media.Colors.Black, false, false, null, false, false, 0, 0), angle, hit.Kind,
            double.NaN, null, null);
    }
}
