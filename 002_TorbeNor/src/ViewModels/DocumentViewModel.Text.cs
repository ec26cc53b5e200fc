using System.IO;
using System.Windows;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.ViewModels;

/// <summary>
/// Changing the page text itself (the Edit tab): a run, a picked object, a paragraph or a block
/// rewritten, new text written, text restyled; and where a form field stands among the page's
/// annotations. Every change is one undoable change of the page content.
/// </summary>
public sealed partial class DocumentViewModel
{
    /// <summary>One edited paragraph: its plain text, and its text cut into styled pieces (<paramref name="Styled"/> when they differ in style).</summary>
    public sealed record ParagraphLine(string Text, List<(string, PdfTextStyle)> Cuts, bool Styled);

    /// <summary>Where a form field moves among the page's annotations.</summary>
    public enum Restack { Front, Forward, Backward, Back }

    /// <summary>Takes rewritten page content as a change, or says it could not be written; true when taken.</summary>
    private bool TakeText(byte[]? written)
    {
        if (written == null || ReferenceEquals(written, _working))
        {
            Status = Loc.Instance["doc.text.failed"];
            return false;
        }
        ReplaceBytes(written);
        return true;
    }

    /// <summary>
    /// Writes <paramref name="text"/> in place of a run, in <paramref name="restyle"/> (its own style
    /// when null), moved by <paramref name="moveDip"/>; a <paramref name="frame"/> is then drawn
    /// around it (and a frame there taken away, when it draws nothing).
    /// </summary>
    public bool EditDocumentText(PdfTextRun run, string text, PdfTextStyle? restyle, TextFrame? frame, Point moveDip)
    {
        // Unstyled, each part keeps its style as far as the text still runs; Thai typed after Latin
        // text in a face that cannot draw it goes into a part of its own (PdfRenderService.ThaiPartFor).
        IReadOnlyList<(string, PdfTextStyle)> cuts = restyle is { } style || (PdfRenderService.ThaiPartFor(run, text) ?? run).Parts is not { Count: > 1 } parts
            ? [(text, restyle ?? run.Style)]
            : Recut(text, parts);
        var written = PdfRenderService.ReplaceTextRunStyled(_working, run, cuts, moveDip);
        if (frame != null && !ReferenceEquals(written, _working) && Renderer.SpaceOf(run.PageIndex) is { } space)
        {
            var existing = Renderer.TextFrameOf([run], run.ObjIndices, out bool behind);
            written = PdfRenderService.SetTextFrame(written, [run with { Text = text }], frame, space, existing, behind);
        }
        return TakeText(written);
    }

    /// <summary>The text cut at the parts' lengths, each piece in its part's style; what runs past the last part takes its style.</summary>
    private static List<(string, PdfTextStyle)> Recut(string text, IReadOnlyList<PdfTextRunPart> parts)
    {
        var cuts = new List<(string, PdfTextStyle)>();
        int at = 0;
        for (int i = 0; i < parts.Count && at < text.Length; i++)
        {
            int take = i == parts.Count - 1 ? text.Length - at : Math.Min(parts[i].Length, text.Length - at);
            cuts.Add((text.Substring(at, take), parts[i].Style));
            at += take;
        }
        return cuts;
    }

    /// <summary>Writes styled pieces in place of a run, moved by <paramref name="moveDip"/>.</summary>
    public bool EditDocumentTextStyled(PdfTextRun run, List<(string, PdfTextStyle)> cuts, Point moveDip)
        => TakeText(PdfRenderService.ReplaceTextRunStyled(_working, run, cuts, moveDip));

    /// <summary>Writes <paramref name="text"/> in place of a picked text object, in <paramref name="restyle"/> (its own style when null).</summary>
    public bool EditSelectedContent(ContentPick pick, string text, PdfTextStyle? restyle) =>
        EditDocumentText(pick.AsRun(), text, restyle, null, default);

    /// <summary>
    /// A block of paragraphs rewritten: the edited paragraphs wrapped again to the block's width (or
    /// <paramref name="widthDip"/>), from its left edge and first baseline. A frame drawn close round
    /// the block is fitted to the text as written anew.
    /// </summary>
    public bool EditBlockParagraphs(IReadOnlyList<PdfTextRun> block, List<ParagraphLine> edited, double? widthDip = null)
    {
        if (block.Count == 0) return false;
        double widthPt = (widthDip ?? block.Select(r => r.BoundsBase).Aggregate(Rect.Union).Width) * 0.75;
        var (lines, ends) = PdfRenderService.Wrap(edited.Select(p => (IReadOnlyList<(string, PdfTextStyle)>)CutsOf(p, block[0].Style)).ToList(), widthPt);
        var layout = new BlockLayout(TextAlign.Left, widthPt) { ParaEnds = ends };
        var frame = OwnFrame(block);
        (double L, double B, double R, double T)? ink = null;
        var written = PdfRenderService.ReplaceLines(_working, block, lines, layout, box => ink = box);
        if (written != null && frame is { } f && ink is { } k)
            written = PdfRenderService.RefitFrame(written, block[0].PageIndex, f, k, block[0].Style.SizePt);
        return TakeText(written);
    }

    /// <summary>The frame round a block of text when it is the block's own: each side within one
    /// text size of the padded box round the lines; null otherwise (a table cell, a page border).</summary>
    internal (PdfiumNative.FoundFrame Frame, int Count)? OwnFrame(IReadOnlyList<PdfTextRun> block)
    {
        if (Renderer.SpaceOf(block[0].PageIndex) is not { } space || PdfRenderService.FrameBox(block, space) is not { } box
            || Renderer.TextFrameOf(block, block.SelectMany(r => r.ObjIndices).ToList(), out _) is not { } found) return null;
        var f = found.Frame;
        double near = Math.Max(2, block[0].Style.SizePt);
        return Math.Abs(f.L - box.L) <= near && Math.Abs(f.B - box.B) <= near && Math.Abs(f.R - box.R) <= near && Math.Abs(f.T - box.T) <= near
            ? found : null;
    }

    private static List<(string Text, PdfTextStyle Style)> CutsOf(ParagraphLine line, PdfTextStyle style) =>
        line.Styled && line.Cuts.Count > 0 ? line.Cuts.Select(c => (c.Item1, c.Item2)).ToList() : [(line.Text, style)];

    /// <summary>
    /// New text on a page: its first line's box at (<paramref name="x"/>, <paramref name="y"/>) in
    /// base space, <paramref name="lineHeight"/> high, in the style, on the given content layers.
    /// </summary>
    public bool AddDocumentText(int pageIndex, double x, double y, double lineHeight, string text, PdfTextStyle style,
        IReadOnlyList<string>? layers)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        return TakeText(Renderer.AddText(_working, pageIndex, x, y, lineHeight, [(text, style)], layers ?? []));
    }

    /// <summary>Lines rewritten with each part's style changed by <paramref name="restyle"/>.</summary>
    public bool RestyleBlock(IReadOnlyList<PdfTextRun> lines, Func<PdfTextStyle, PdfTextStyle> restyle)
    {
        if (lines.Count == 0) return false;
        var outLines = lines.Select(l => (l.Parts is { Count: > 0 } parts ? parts : [new PdfTextRunPart(0, l.Text.Length, l.Style)])
            .Where(p => p.Length > 0 && p.Start < l.Text.Length)
            .Select(p => (l.Text.Substring(p.Start, Math.Min(p.Length, l.Text.Length - p.Start)), restyle(p.Style)))
            .ToList()).ToList();
        return TakeText(PdfRenderService.ReplaceLines(_working, lines, outLines));
    }

    /// <summary>Changes how picked text is painted (colour, outline, spacing…); false when it could not be changed.</summary>
    public bool SetTextLook(ContentPick pick, TextLook look) => TakeText(PdfRenderService.RestyleText(_working, pick, look));

    /// <summary>
    /// Picked objects carried through <paramref name="change"/> (moved, sized, turned; in base
    /// units of the page as shown), written anew by PDFium, as one change.
    /// </summary>
    public bool TransformContent(ContentPick pick, System.Windows.Media.Matrix change)
    {
        if (Renderer.SpaceOf(pick.PageIndex) is not { } space) return false;
        // The change in the page's own space: where it takes the origin and the two unit steps.
        (double X, double Y) Through(double x, double y) => PdfRenderService.DipToUser(space, change.Transform(PdfRenderService.UserToDip(space, x, y)));
        var (o, ex, ey) = (Through(0, 0), Through(1, 0), Through(0, 1));
        var user = new PdfiumNative.Matrix
        {
            A = (float)(ex.X - o.X), B = (float)(ex.Y - o.Y), C = (float)(ey.X - o.X), D = (float)(ey.Y - o.Y), E = (float)o.X, F = (float)o.Y,
        };
        byte[]? written;
        lock (PdfRenderService.PdfiumLock)
            written = PdfiumNative.ChangeObjects(_working, pick.PageIndex, pick.ObjIndices, user);
        return TakeText(written);
    }

    /// <summary>Takes picked objects off the page as one change: a path cut out of the content
    /// stream where it is written, anything else (or a path that cannot be cut so) through PDFium.</summary>
    public bool DeleteContent(ContentPick pick)
    {
        var written = pick.Kind == ContentKind.Path ? Renderer.DeletePathsFromBoxes(_working, pick) : null;
        if (written == null)
            lock (PdfRenderService.PdfiumLock)
                written = PdfiumNative.ChangeObjects(_working, pick.PageIndex, pick.ObjIndices, null);
        return TakeText(written);
    }

    /// <summary>Moves picked text into the page layer <paramref name="layer"/> (out of every layer
    /// when null; a new layer when <paramref name="create"/>), as one change.</summary>
    public bool MoveTextToLayer(ContentPick pick, string? layer, bool create) =>
        TakeText(PdfRenderService.MoveTextToLayer(_working, pick, layer, create));

    /// <summary>
    /// Whether the form field at <paramref name="annotIndex"/> of the page's annotations can move
    /// that way: not past the top or the bottom.
    /// </summary>
    public bool CanArrangeFormField(int pageIndex, int annotIndex, Restack how) => StackPlace(pageIndex, annotIndex, how) != null;

    /// <summary>
    /// Moves the form field at <paramref name="annotIndex"/> of the page's annotations up or down
    /// their stack, as one change; <paramref name="at"/> is its place then. False when it cannot move that way.
    /// </summary>
    public bool ArrangeFormField(int pageIndex, int annotIndex, Restack how, out int at)
    {
        at = annotIndex;
        if (StackPlace(pageIndex, annotIndex, how) is not int to) return false;
        // The entries up to the farther of the two places, with the field taken out and put in again at its new place.
        var order = Enumerable.Range(0, Math.Max(to, annotIndex) + 1).Where(i => i != annotIndex).ToList();
        order.Insert(to, annotIndex);
        ReplaceBytes(AnnotsOrder.ReorderKept(_working, pageIndex, order));
        at = to;
        return true;
    }

    /// <summary>
    /// Where the field at <paramref name="annotIndex"/> goes among the page's annotations
    /// (<see cref="AnnotsOrder.KeptCounts"/>): over or under the next one drawn (a popup draws
    /// nothing and is passed), or to the top or the bottom; null when none drawn lies that way.
    /// </summary>
    private int? StackPlace(int pageIndex, int annotIndex, Restack how)
    {
        var drawn = AnnotsOrder.KeptCounts(_working, pageIndex);
        if (annotIndex < 0 || annotIndex >= drawn.Length) return null;
        int above = annotIndex + 1 < drawn.Length ? Array.IndexOf(drawn, true, annotIndex + 1) : -1;
        int below = annotIndex > 0 ? Array.LastIndexOf(drawn, true, annotIndex - 1) : -1;
        return how switch
        {
            Restack.Front => above < 0 ? null : drawn.Length - 1,
            Restack.Forward => above < 0 ? null : above,
            Restack.Backward => below < 0 ? null : below,
            _ => below < 0 ? null : 0,
        };
    }
}
