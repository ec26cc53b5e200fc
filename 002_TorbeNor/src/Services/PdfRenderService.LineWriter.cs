/*
 * Rewrites text on a PDF page held as a byte array: shaped lines replace measured source runs,
 * frames around text are found, drawn, refitted or moved behind it, and picked text objects are
 * restyled, moved to a layer or inspected. Each byte-editing method takes the page bytes and
 * returns new bytes, returning the input unchanged when a step fails; WriteLines returns null
 * instead, and its callers here substitute the earlier bytes. Static edits run under PdfiumLock,
 * while lookups on the open native document run under _lock. SetTextFrame sizes its box with
 * FrameBox and, for a filled frame, hands the frame block to WriteLines as an underlay so the fill
 * is written with the retyped text.
 */
using System.Collections.Concurrent;
using System.Windows;
using Docnet.Core;
using Docnet.Core.Converters;
using Docnet.Core.Models;

namespace TorbeNor.Services;

public sealed partial class PdfRenderService : IDisposable
{
    // Writes the shaped output lines in place of the measured source runs. Returns null when
    // a run cannot be measured, shaped or written.
    private static byte[] WriteLines(
        byte[] bytes,
        IReadOnlyList<PdfTextRun> lines,
        List<List<(string Text, PdfTextStyle Style)>> outLines,
        double shiftXDip,
        bool fromInk,
        string? underlay = null,
        Action<(double L, double B, double R, double T)>? wrote = null,
        BlockLayout? layout = null)
    {
        var first = lines[0];
        // The paragraph's reference size scales the line step below: LineStepGrowth takes the
        // styles of all non-blank output pieces against that size, so a value of 1 means no growth
        // over the measured spacing.
        double paraRef = ParagraphRefPt(lines);
        var baseline = LineStepGrowth(
            from l in outLines from c in l where c.Text.Trim().Length > 0 select c.Style, paraRef);
        // LineStepDip measures the source spacing in DIPs; multiplied by the growth factor it
        // gives the pitch used to stack output lines.
        var lineStep = LineStepDip(lines) * baseline;

        // The first part's style wins over the run style, so the shaping font matches the first
        // drawn piece of a multi-style run.
        var runStyle = first.Parts is [_, ..] fp ? fp[0].Style : first.Style;
        var shapeRaw = WriteTtf(runStyle, first.Text);
        if (shapeRaw == null)
        {
            // No font bytes for the first style means nothing can be shaped or measured, so the
            // whole write is abandoned.
            return null!;
        }

        byte[] removed;
        List<PdfiumNative.RunPlacement> placements;
        double lineX;
        bool useDrops;
        List<ShapedTextWriter.Placement> flat;
        List<ShapedTextWriter.Backdrop> boxes;
        int justifyBlock;
        byte[] contentBytes;
        lock (PdfiumLock)  // document handle is not thread-safe
        {
            var probe = PdfiumNative.RemoveRunAndMeasure(bytes, first, shapeRaw);
            // Only upright, unrotated runs in an identity space are accepted; the x and y
            // arithmetic below adds plain offsets and would misplace glyphs under any other
            // transform.
            if (probe == null || !probe.Value.Upright || Math.Abs(probe.Value.AngleDeg) > 0.01 || probe.Value.Space.IsIdentity == false)
            {
                return null!;
            }

            var hit = probe.Value;
            removed = hit.Bytes;
            placements = [hit];
            // Each later run is removed from the bytes left by the previous removal, so after the
            // loop removed holds the page with every source line gone and placements holds their
            // measured origins in order.
            for (int i = 1; i < lines.Count; i++)
            {
                var rest = PdfiumNative.RemoveRunAndMeasure(removed, lines[i], shapeRaw);
                if (rest == null)
                {
                    return null!;
                }
                removed = rest.Value.Bytes;
                placements.Add(rest.Value);
            }

            // Paragraph pen x: the left indent from layout, else the leftmost ink of the
            // measured runs, else the first run's own ink or start.
            lineX = (layout?.LeftPt is { } indent)
                ? indent + (shiftXDip * 0.75)
                : layout is not null
                    ? placements.Min(p => double.IsNaN(p.FirstInkX) ? p.OriginX : p.FirstInkX) +
                      (shiftXDip * 0.75)
                    : fromInk
                        ? (double.IsNaN(hit.FirstInkX) ? hit.OriginX : hit.FirstInkX) +
                          (shiftXDip * 0.75)
                        : LineStartX(hit,
                          outLines.FirstOrDefault(l => l.Any(c => c.Text.Length > 0)) ?? []);
            // Measured baselines are reused only when the text keeps its source spacing (growth at
            // most 1, with a small tolerance) and the pen is not taken from ink.
            useDrops = !fromInk && baseline <= 1.0001;

            flat = [];
            boxes = [];
            // Multi-line paragraphs share one nonzero block id so their placements can be grouped;
            // a single line gets 0.
            justifyBlock = outLines.Count > 1
                ? Interlocked.Increment(ref _justifiedLines)
                : 0;
            for (int li = 0; li < outLines.Count; li++)
            {
                double cx = lineX;
                // Line li sits li steps below the first baseline; 0.75 converts DIPs to points, so
                // a 16 DIP step drops 12 pt per line.
                double penY = hit.OriginY - (li * lineStep * 0.75);
                // Layout drops, given in points from the first baseline, override the computed
                // step for the lines they cover.
                if (layout?.Drops is { } lyDrops && li < lyDrops.Count)
                {
                    penY = hit.OriginY - lyDrops[li];
                }

                if (useDrops && li < placements.Count)
                {
                    // With drops in use each output line takes the baseline of the source line at
                    // the same index, and later lines start at that line's own measured x.
                    penY = placements[li].OriginY;
                    if (li > 0 && outLines[li].Any(c => c.Text.Length > 0))
                    {
                        cx = LineStartX(placements[li], outLines[li]);
                    }
                }
                else if (useDrops)
                {
                    // Past the measured placements: stack down from the LAST measured baseline.
                    penY = placements[^1].OriginY - ((li - placements.Count + 1) * lineStep * 0.75);
                }

                // Pieces of one line: (text, style, font bytes, shaped, size, advance).
                var lineRuns = new List<(string Text, PdfTextStyle Style, byte[] Raw, ThaiShaper.Result Sh, double Px, double AdvDip)>();
                // Per-line indent from the layout, else 0; tab stops default to every 36 pt when
                // the layout gives none or a stop of 1 pt or less.
                double indentPt = layout?.Indents is { } ind && li < ind.Count ? ind[li] : 0;
                double tabStep = layout?.TabStopPt is { } tp && tp > 1.0 ? tp : 36.0;
                double penW = indentPt;  // for tab stops: indent + content width
                foreach (var (partText, partStyle) in Drawable(outLines[li]))
                {
                    foreach (var seg in SplitTabs(partText))
                    {
                        bool aligned = layout is { Align: TextAlign.Center or TextAlign.Right };
                        // Centred and right-aligned lines are split at spaces and Thai-distributed
                        // lines into clusters, so gaps can be measured and stretched; other lines
                        // are written as whole segments.
                        IEnumerable<string> pieces = aligned
                            ? SplitSpaces(seg)
                            : layout?.Align == TextAlign.ThaiDistributed
                                ? SplitClusters(seg)
                                : [seg];
                        foreach (var piece in pieces)
                        {
                            // A tab is written as one space glyph.
                            bool tab = piece == "\t";
                            string p = tab ? " " : piece;
                            byte[]? pr = WriteTtf(partStyle, p);
                            if (pr == null)
                            {
                                return null!;
                            }

                            if (ThaiShaper.Shape(pr, p) is not { } shaped)
                            {
                                return null!;
                            }

                            var pdfSize = PdfFontSize(partStyle);
                            // Superscript and subscript pieces are shaped at 0.66 of the point
                            // size, while the unscaled size is kept for writing.
                            var pdfPx = partStyle.Script == FontScript.Normal ? pdfSize : pdfSize * 0.66;
                            // Letter spacing is a percentage of the shaped size; for example 10 at
                            // 12 pt adds 1.2 pt per glyph.
                            var pdfAdv = PieceWidth(shaped, pdfPx, (partStyle.Spacing / 100.0) * pdfPx);
                            if (tab)
                            {
                                // A tab advances to the next stop strictly past the pen: with a 36
                                // pt step, a pen at 50 moves 22 to 72, and a pen exactly at 36
                                // moves a full 36 to 72; the 1e-6 keeps a pen a hair below a stop
                                // from landing on it.
                                pdfAdv = (Math.Floor(penW / tabStep + 1e-6) + 1) * tabStep - penW;
                            }
                            penW += pdfAdv;
                            lineRuns.Add((tab ? "\t" : piece, partStyle, pr, shaped, pdfSize, pdfAdv));
                        }
                    }
                }

                double extra = 0;
                if (layout is not null)
                {
                    // Trailing whitespace does not count toward the line's width.
                    double contentW = lineRuns.Sum(r => r.AdvDip) - TrailingSpace(lineRuns);
                    double wPt = (layout.Widths is { } ws && li < ws.Count) ? ws[li] : layout.WidthPt;
                    double lw = Math.Max(0, wPt - contentW);
                    // A line past the end of ParaEnds is treated as a paragraph's last line, so it
                    // is not stretched under Justify or ThaiDistributed.
                    bool lastLine = li >= layout.ParaEnds.Count || layout.ParaEnds[li];
                    cx = layout.Align switch { TextAlign.Center => lineX + indentPt + (lw / 2), TextAlign.Right => lineX + indentPt + lw, _ => lineX + indentPt };
                    int lastText = lineRuns.FindLastIndex(r => r.Text.Trim().Length > 0);
                    // Only gaps before the last text piece can be stretched: blank pieces for
                    // Justify, every piece boundary for ThaiDistributed. For example 20 pt of
                    // spare width over 4 gaps gives 5 pt per gap.
                    int spaces = layout.Align == TextAlign.ThaiDistributed
                            ? Math.Max(0, lastText)  // every gap between clusters takes a share
                            : lineRuns.Take(Math.Max(0, lastText)).Count(r => r.Text.Trim().Length == 0);
                    bool stretch = spaces > 0 && ((layout.Align == TextAlign.JustifyAll) ||
                        ((layout.Align is TextAlign.Justify or TextAlign.ThaiDistributed) && !lastLine));
                    if (stretch)
                    {
                        extra = lw / spaces;  // per space
                    }
                }

                // Only stretched lines get their own id; lines that are not stretched share 0.
                int lineId = extra > 0 ? Interlocked.Increment(ref _justifiedLines) : 0;
                foreach (var (text, style, raw, sh, sizePt, advDip) in lineRuns)
                {
                    // Place writes the piece at the current pen and reports its advance; a tab is
                    // drawn as a space but moves the pen by the tab width computed earlier.
                    var pl = Place(text == "\t" ? " " : text, style, raw, sh, cx, penY, sizePt, hit.Layers, boxes, out double adv);
                    flat.Add(pl with { Line = lineId, Block = justifyBlock });
                    cx += text == "\t" ? advDip : adv;
                    // Stretch goes after blank pieces for Justify and after every piece for
                    // ThaiDistributed, matching how the gaps were counted.
                    if (extra > 0 && (text.Trim().Length == 0 || layout?.Align == TextAlign.ThaiDistributed))
                    {
                        cx += extra;
                    }
                }
            }

            if (flat.Count == 0)
            {
                return null!;
            }

            // All lines go into one content write over the bytes with the source runs removed,
            // using the first run's font for shaping and the optional underlay content.
            contentBytes = ShapedTextWriter.WriteMany(
                removed, first.PageIndex, flat, shapeRaw, boxes, false, underlay);
        }

        // Nothing was written.
        if (ReferenceEquals(contentBytes, removed))
        {
            return null!;
        }

        if (wrote != null)
        {
            // Written envelope: ascender top .. descender bottom over every line, right edge
            // from the widest written advance.
            double l = flat.Min(p => p.OriginX);
            // The right edge sums each placement's glyph advances scaled by size over units per
            // em; the top and bottom use 0.9 and 0.25 of the size as ascender and descender
            // estimates.
            double r = flat.Max(p => p.OriginX + p.Shaped.Glyphs.Sum(g => g.XAdvance) * p.Size /
                p.Shaped.UnitsPerEm);
            double t = flat.Max(p => p.OriginY + p.Size * 0.9);
            double b = flat.Min(p => p.OriginY - p.Size * 0.25);
            wrote((l, b, r, t));
        }

        return contentBytes;
    }

    /// <summary>The padded box around the lines in user space. Null when there are no lines
    /// or the page is rotated.</summary>
    public static (double L, double B, double R, double T)? FrameBox(IReadOnlyList<PdfTextRun> lines,
        PageSpace space)
    {
        // The DIP-to-user conversion below assumes an unrotated page.
        if (lines.Count == 0 || space.Rot != 0)
        {
            return null;
        }

        // UNION of the lines, not Bounds(first): a line reaching further left would let the
        // box stick out of its own panel.
        var u = lines.Select(l => l.BoundsBase).Aggregate(Rect.Union);
        // Padding is a quarter of the paragraph's reference size, never under 2 pt: 12 pt text
        // gets 3, 6 pt text gets 2.
        double pad = Math.Max(2, ParagraphRefPt(lines) * 0.25);
        // Bounds are in DIPs from the top of the display, so they are scaled to points and flipped
        // against the display height before mapping to user space.
        var (l0, t0) = space.ToUser(u.Left * 0.75, space.DisplayH - (u.Top * 0.75));
        var (r1, b1) = space.ToUser(u.Right * 0.75, space.DisplayH - (u.Bottom * 0.75));
        return (l0 - pad, b1 - pad, r1 + pad, t0 + pad);
    }

    /// <summary>The smallest frame on the page that holds the first line's centre, and the
    /// page's frame count. <paramref name="behind"/> is true when every given text object
    /// is drawn after the frame.</summary>
    internal (PdfiumNative.FoundFrame Frame, int Count)? TextFrameOf(IReadOnlyList<PdfTextRun> lines,
        IReadOnlyCollection<int> textObjects, out bool behind)
    {
        behind = false;
        if (lines.Count == 0)
        {
            return null;
        }

        // The native document and cached pages are shared instance state, so the whole lookup runs
        // under _lock.
        lock (_lock)
        {
            int pageIndex = lines[0].PageIndex;
            if (_nativeDoc == 0 || pageIndex < 0 || pageIndex >= _baseSizes.Count)
            {
                return null;
            }

            if (SpaceOfLocked(pageIndex) is not { } space)
            {
                return null;
            }

            // A page already kept open is reused and left open; only a page loaded here is closed
            // in the finally block.
            nint page = KeptPage(pageIndex);
            bool kept = page != 0;
            if (!kept)
            {
                page = PdfiumNative.LoadPage(_nativeDoc, pageIndex);
            }

            if (page == 0)
            {
                return null;
            }

            try
            {
                var frames = PdfiumNative.FramesOn(page);
                var box = lines[0].BoundsBase;
                var (cx, cy) = space.ToUser((box.Left + box.Width / 2) * 0.75,
                    space.DisplayH - ((box.Top + box.Height / 2) * 0.75));
                // Of the frames containing the first line's centre, the one with the smallest area
                // wins, so a text panel is chosen over a page-sized background.
                var found = frames
                    .Where(f => cx >= f.L && cx <= f.R && cy >= f.B && cy <= f.T)
                    .OrderBy(f => (f.R - f.L) * (f.T - f.B))
                    .Cast<PdfiumNative.FoundFrame?>()
                    .FirstOrDefault();
                if (found is not { } frame)
                {
                    return null;
                }

                // Object indices follow drawing order, so every text object above the frame's
                // index is drawn after it; an empty set counts as not behind.
                behind = textObjects.Count > 0 && textObjects.All(o => o > frame.ObjIndex);
                return (frame, frames.Count);
            }
            finally
            {
                if (!kept)
                {
                    PdfiumNative.ClosePage(page);
                }
            }
        }
    }

    internal static byte[] RestyleText(byte[] bytes, ContentPick pick, TextLook look)
    {
        lock (PdfiumLock)
        {
            // Picks whose objects no longer exist leave the bytes unchanged, as does a restyle
            // that returns null.
            if (TextJob(bytes, pick) is not { } job)
            {
                return bytes;
            }

            return ContentTextRemover.Restyle(bytes, job, look) ?? bytes;
        }
    }

    internal static byte[] MoveTextToLayer(byte[] bytes, ContentPick pick, string? layer, bool create)
    {
        lock (PdfiumLock)
        {
            if (TextJob(bytes, pick) is not { } job)
            {
                return bytes;
            }

            return ContentTextRemover.MoveToLayer(bytes, job,
                page => layer != null ? LayerMarks.KeyForLayer(page, layer, create) : null) ?? bytes;
        }
    }

    internal static TextPaint? PaintOfText(byte[] bytes, ContentPick pick)
    {
        lock (PdfiumLock)
        {
            if (TextJob(bytes, pick) is not { } job)
            {
                return null;
            }

            return ContentTextRemover.PaintOf(bytes, job);
        }
    }

    // The picked text objects that still exist on the page.
    private static ContentTextRemover.PageJob? TextJob(byte[] bytes, ContentPick pick)
    {
        var origins = PdfiumNative.TextObjectOrigins(bytes, pick.PageIndex);
        if (origins == null)
        {
            return null;
        }

        // Picked indices are filtered against the objects actually on the page; with none left, no
        // job is made.
        var present = new HashSet<int>(origins.Select(o => o.Index));
        var indices = pick.ObjIndices.Where(present.Contains).ToList();
        if (indices.Count != 0)
        {
            return new ContentTextRemover.PageJob(pick.PageIndex, indices, origins);
        }

        return null;
    }

    internal PdfiumNative.TextObjLook? TextLookOf(ContentPick pick)
    {
        lock (_lock)
        {
            if (_nativeDoc == 0)
            {
                return null;
            }

            // The first picked object that yields a look answers for the whole pick.
            foreach (int index in pick.ObjIndices)
            {
                if (PdfiumNative.TextLookOf(_nativeDoc, pick.PageIndex, index) is { } look)
                {
                    return look;
                }
            }

            return null;
        }
    }

    internal static byte[] RefitFrame(byte[] bytes, int pageIndex, (PdfiumNative.FoundFrame Frame, int Count) frame,
        (double L, double B, double R, double T) ink, double sizePt)
    {
        // Same padding rule as FrameBox, here based on the given size, placed around the ink box.
        double pad = Math.Max(2, sizePt * 0.25);
        string block = ContentTextRemover.FrameBlock(frame.Frame.Style, ink.L - pad, ink.B - pad, ink.R + pad, ink.T + pad);
        return ContentTextRemover.ReplaceFrame(bytes, pageIndex, frame.Frame.Ordinal, frame.Count, block) ?? bytes;
    }

    internal static byte[] SetTextFrame(byte[] bytes, IReadOnlyList<PdfTextRun> lines, TextFrame? frame,
        PageSpace space, (PdfiumNative.FoundFrame Frame, int Count)? existing, bool existingBehind)
    {
        if (lines.Count == 0 || FrameBox(lines, space) is not { } box)
        {
            return bytes;
        }

        int pageIndex = lines[0].PageIndex;
        // A missing frame or one that draws nothing both mean the frame is removed or not written.
        bool none = frame is null || frame.DrawsNothing;
        byte[] original = bytes;
        string block = none ? "" : ContentTextRemover.FrameBlock(frame!, box.L, box.B, box.R, box.T);
        if (existing is { } old)
        {
            // Removing a frame, an unfilled frame, or a frame already behind the text is done by
            // replacing its block in place; an empty block deletes it.
            if (none || !frame!.Fill.HasValue || existingBehind)
            {
                return ContentTextRemover.ReplaceFrame(bytes, pageIndex, old.Frame.Ordinal, old.Count, block) ?? bytes;
            }

            // A filled frame in front of the text: drop it and write it again behind the text.
            byte[]? cleared = ContentTextRemover.ReplaceFrame(bytes, pageIndex, old.Frame.Ordinal, old.Count, "");
            if (cleared == null)
            {
                return bytes;
            }
            // The frame is now gone from bytes; original still holds the input so a failed rewrite
            // below restores the frame too.
            bytes = cleared;
        }

        if (none)
        {
            return bytes;
        }

        if (!frame!.Fill.HasValue)
        {
            // An unfilled frame is appended after the page content, so its outline is drawn over
            // the existing text.
            return ShapedTextWriter.AppendContent(bytes, pageIndex, block);
        }

        // The lines are rebuilt from their own parts so WriteLines can rewrite the text with the
        // filled frame underneath it; a run without parts becomes one part covering its text, and
        // parts are clamped to the text length.
        var outLines = lines.Select(l =>
        {
            IReadOnlyList<PdfTextRunPart> parts = l.Parts is { Count: > 0 } ps
                ? ps
                : [new PdfTextRunPart(0, l.Text.Length, l.Style)];
            return parts
                .Where(p => p.Length > 0 && p.Start < l.Text.Length)
                .Select(p => (Text: l.Text.Substring(p.Start, Math.Min(p.Length, l.Text.Length - p.Start)), Style: p.Style))
                .ToList();
        }).ToList();
        if (outLines.Count > 0 && outLines[^1].Count > 0)
        {
            var last = outLines[^1];
            // Trailing whitespace of the last piece is trimmed so it does not widen the rewritten
            // last line.
            last[^1] = (last[^1].Text.TrimEnd(), last[^1].Style);
        }

        return WriteLines(bytes, lines, outLines, 0, false, block) ?? original;
    }

    public static byte[] ReplaceTextRunStyled(byte[] bytes, PdfTextRun run,
        IReadOnlyList<(string Text, PdfTextStyle Style)> cuts, Point moveDeltaDip = default)
    {
        // Multiplier 1 keeps the source line spacing; a failed write returns the input bytes.
        return WriteCuts(bytes, run, cuts, moveDeltaDip, 1) ?? bytes;
    }

    /// <summary>A copy of a single-style Latin run with an empty trailing Thai part, for when
    /// Thai text is typed into a run whose face cannot draw Thai. Null when not needed.</summary>
    internal static PdfTextRun? ThaiPartFor(PdfTextRun run, string newText)
    {
        // Only a single-style run with no Thai yet, receiving text that contains Thai, is a
        // candidate.
        if (run.Parts is { Count: > 1 } || DocumentFontCache.HasThai(run.Text) || !DocumentFontCache.HasThai(newText))
        {
            return null;
        }

        // An empty run is probed with a Latin letter so a face is still resolved, then tested for
        // whether it can draw a Thai letter.
        var face = DocumentFontCache.ResolveWriteFace(run.Style, run.Text.Length > 0 ? run.Text : "a");
        if (face is null || DocumentFontCache.CanDraw(face.Face, 'ก'))
        {
            return null;
        }

        if (DocumentFontCache.ThaiBesideLatin(run.Style) is not { } thai)
        {
            return null;
        }

        // The added part starts at the end of the text with length 0, so typed Thai can extend it
        // in the paired Thai style while the Latin part is unchanged.
        return run with
        {
            Parts = [new PdfTextRunPart(0, run.Text.Length, run.Style), new PdfTextRunPart(run.Text.Length, 0, thai)]
        };
    }
}
