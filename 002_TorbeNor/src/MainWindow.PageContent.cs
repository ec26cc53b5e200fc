using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using Microsoft.Win32;
using PdfSharp.Pdf.IO;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace TorbeNor;

/// <summary>
/// The page's own content on the Edit tab: text edited in place in a box over it (its parts keep
/// their styles), and pictures and shapes drawn into it.
/// </summary>
public partial class MainWindow
{
    /// <summary>Page text being edited: the run, the box over it, its editor, where it is shown, and the pick it was opened on.</summary>
    private sealed record LiveEdit(PdfTextRun Run, RichTextBox Box, RealTextEditor Editor, PageViewModel Page, Canvas Canvas, ContentPick? Pick);

    /// <summary>The tool a shape for the page content was armed with.</summary>
    private ToolMode _contentShapeTool;

    private static string Slice(string text, PdfTextRunPart part) =>
        part.Start < text.Length ? text.Substring(part.Start, Math.Min(part.Length, text.Length - part.Start)) : "";

    // ---- editing page text in place / แก้ข้อความบนหน้าในที่ ----

    /// <summary>
    /// Opens a box over a run of page text (or a <paramref name="pick"/> of it) with its parts in
    /// their faces, sizes and colours; text in its own frame wraps at its width. Enter (Ctrl+Enter
    /// in several lines) or leaving the box writes the text back into the page, Esc leaves it as it
    /// was; the box's frame drags it, and the text, elsewhere.
    /// </summary>
    private void StartRealTextEdit(PageViewModel page, Canvas cvs, PdfTextRun run, bool selectAll, ContentPick? pick = null)
    {
        if (Doc == null) return;
        EndRealTextEdit(true);
        ClearTextSelection();
        SelectAnnotation(null);
        var parts = run.Parts is { Count: > 0 } known ? known.ToList() : [new PdfTextRunPart(0, run.Text.Length, run.Style)];
        var editor = new RealTextEditor
        {
            Owner = this, Parts = parts, Lines = [run], Dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip,
            Bounds = run.BoundsBase, BlockWidth = run.BoundsBase.Width, StepDip = run.BoundsBase.Height, RefDip = run.Style.SizeBase,
            ShownStep = double.NaN, BaseHeight = run.BoundsBase.Height + 4, Ox = run.BoundsBase.X,
            Scripts = parts.Select(p => p.Style.Script).ToList(), Wrap = run.ObjIndices.Count > 0 && Doc.OwnFrame([run]) != null,
        };
        editor.Families = parts.Select((p, k) => editor.FamilyFor(Slice(run.Text, p), k)).ToList();
        var paragraph = new Paragraph { Margin = new Thickness(0) };
        for (int k = 0; k < parts.Count; k++) paragraph.Inlines.Add(editor.MakeRun(k, Slice(run.Text, parts[k])));
        var box = new RichTextBox
        {
            Background = Brushes.White, BorderBrush = Brushes.SteelBlue, BorderThickness = new Thickness(1), Padding = new Thickness(1),
            Document = new FlowDocument(paragraph) { PagePadding = new Thickness(0) },
        };
        if (editor.Wrap) box.Document.PageWidth = run.BoundsBase.Width + 4;
        editor.Box = box;
        Canvas.SetLeft(box, run.BoundsBase.X - 2);
        Canvas.SetTop(box, run.BoundsBase.Y - 2);
        cvs.Children.Add(box);
        editor.Fit();
        editor.Snap();
        box.TextChanged += editor.OnTextChanged;
        box.LostKeyboardFocus += editor.OnLostFocus;
        box.PreviewTextInput += editor.OnTextInput;
        box.SelectionChanged += editor.ShowStyleIfLive;
        box.PreviewMouseLeftButtonDown += EditorFramePress;
        box.PreviewMouseMove += EditorFrameMove;
        box.PreviewMouseLeftButtonUp += EditorFrameRelease;
        box.LostMouseCapture += EditorFrameLost;
        box.PreviewKeyDown += (_, k) =>
        {
            // Enter keeps one line; in several lines it makes a new one and Ctrl+Enter keeps them.
            bool several = editor.Wrap || editor.Lines.Count > 1 || box.Document.Blocks.Count > 1;
            if (k.Key == Key.Escape) EndRealTextEdit(false);
            else if (k.Key == Key.Enter && (several ? Keyboard.Modifiers == ModifierKeys.Control : (Keyboard.Modifiers & ModifierKeys.Shift) == 0)) EndRealTextEdit(true);
            else return;
            k.Handled = true;
        };
        _liveTextEdit = new LiveEdit(run, box, editor, page, cvs, pick);
        (_editMoveDx, _editMoveDy) = (0, 0);
        box.Focus();
        if (selectAll) box.SelectAll(); else box.CaretPosition = box.Document.ContentEnd;
        ShowEditorStyle(box);
    }

    /// <summary>
    /// Closes the box over page text; with <paramref name="commit"/> what was typed (and restyled)
    /// goes into the page where the box was left, as one change: new text is added, several
    /// paragraphs (or text that wraps in its frame) are wrapped again, a line is written over.
    /// </summary>
    private void EndRealTextEdit(bool commit)
    {
        if (_liveTextEdit is not { } live) return;
        var lines = live.Box.Document.Blocks.OfType<Paragraph>().Select(ParagraphLineOf).ToList();
        _liveTextEdit = null;
        if (_moveGhost != null) live.Canvas.Children.Remove(_moveGhost);
        (_movingText, _moveGhost, _suppressEditorCommit) = (false, null, false);
        live.Canvas.Children.Remove(live.Box);
        _editorShown = null;
        PropsPanel.ShowText(null);
        var mdelta = new Point(_editMoveDx, _editMoveDy);
        var addedOn = ReferenceEquals(live.Run, _pendingTextRun) ? _pendingTextPage : null;
        (_pendingTextRun, _pendingTextPage) = (null, null);
        if (!commit || lines.Count == 0) return;
        if (addedOn != null)
        {
            // New text is picked where it was written, to be moved or sized at once.
            var box = live.Run.BoundsBase;
            AddTypedText(live.Run, mdelta, box.Height, string.Join("\n", lines.Select(l => l.Text)),
                lines[0].Cuts.Count > 0 ? lines[0].Cuts[0].Item2 : live.Run.Style);
            ReselectAt(addedOn, new Point(box.X + mdelta.X + 2, box.Y + mdelta.Y + box.Height / 2));
            return;
        }
        var before = live.Editor.Parts.Select(p => (ThaiText.Normalise(Slice(live.Run.Text, p)), p.Style)).Where(c => c.Item1.Length > 0).ToList();
        if (mdelta == default && lines.Count == 1 && lines[0].Text == ThaiText.Normalise(live.Run.Text).TrimEnd()
            && (!lines[0].Styled || lines[0].Cuts.SequenceEqual(before))) return;
        if (lines.Count > 1 || live.Editor.Wrap)
        {
            // Unwrapped, the paragraphs keep the width the box showed them in.
            var block = live.Run.BoundsBase;
            if (!live.Editor.Wrap) block.Width = Math.Max(block.Width, live.Box.ActualWidth - 14);
            EditParagraphLines([live.Run with { BoundsBase = block }], lines);
        }
        else if (!lines[0].Styled && live.Pick is { } pick && mdelta == default) EditPickedText(pick, lines[0].Text);
        else if (!lines[0].Styled) EditLiveRun(live, lines[0].Text, mdelta);
        else if (lines[0].Cuts.Count == 1 && mdelta == default)
        {
            if (live.Pick is { } restyled) EditPickedContent(restyled, lines[0].Text, lines[0].Cuts[0].Item2);
            else EditRunText(live.Run, lines[0].Text, lines[0].Cuts[0].Item2);
        }
        else EditStyledRun(live.Run, lines[0].Cuts, mdelta);
    }

    /// <summary>The typed runs of a paragraph as styled cuts: each run's part style with what was changed in the box; cuts of one style joined.</summary>
    private IEnumerable<(string, PdfTextStyle)> EditorCuts(List<Run> runs, out bool styled)
    {
        var editor = _liveTextEdit!.Editor;
        var cuts = new List<(string, PdfTextStyle)>();
        int k = 0;
        foreach (var run in runs)
        {
            if (run.Tag is int tag) k = Math.Clamp(tag, 0, editor.Parts.Count - 1);
            var style = StyleOf(editor, run, k);
            if (cuts.Count > 0 && cuts[^1].Item2 == style) cuts[^1] = (cuts[^1].Item1 + run.Text, style);
            else cuts.Add((run.Text, style));
        }
        styled = cuts.Count > 1 || (cuts.Count == 1 && cuts[0].Item2 != editor.Parts[0].Style);
        return cuts;
    }

    /// <summary>A run's style: its part's, with the face, size, colour, weight, slant, rules and spacing the box shows for it.</summary>
    private static PdfTextStyle StyleOf(RealTextEditor editor, Run run, int k)
    {
        var s = editor.Parts[k].Style;
        var plain = editor.MakeRun(k, "");
        if (Math.Abs(run.FontSize - plain.FontSize) > 0.01 && plain.FontSize > 0) s.SizePt = s.SizePt * run.FontSize / plain.FontSize;
        if (run.Foreground is SolidColorBrush brush) s.Color = brush.Color;
        s.Bold = run.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight();
        s.Italic = run.FontStyle != FontStyles.Normal;
        s.Underline = run.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Underline) == true;
        s.Strike = run.TextDecorations?.Any(d => d.Location == TextDecorationLocation.Strikethrough) == true;
        s.Spacing = EditorSpacing.Get(run);
        if (run.FontFamily.Source != plain.FontFamily.Source)
        {
            s.FontName = run.FontFamily.Source;
            s.EmbeddedFont = null;
        }
        return s;
    }

    /// <summary>Shows the style at the caret of the box in the properties panel.</summary>
    private void ShowEditorStyle(RichTextBox box)
    {
        if (_liveTextEdit is not { } live) return;
        var at = box.CaretPosition;
        var run = at.Parent as Run ?? at.GetAdjacentElement(LogicalDirection.Backward) as Run
            ?? box.Document.Blocks.OfType<Paragraph>().FirstOrDefault()?.Inlines.OfType<Run>().FirstOrDefault();
        if (run == null) return;
        int k = run.Tag is int tag ? Math.Clamp(tag, 0, live.Editor.Parts.Count - 1) : 0;
        _editorShown = new PropertiesPanel.ContentTextEdit(StyleOf(live.Editor, run, k), live.Editor.Families[k], run.FontSize);
        PropsPanel.ShowText(_editorShown);
    }

    /// <summary>A run's rules: underline, strike-through, both or none.</summary>
    private static TextDecorationCollection? Decorations(bool underline, bool strike)
    {
        if (!underline && !strike) return null;
        var set = new TextDecorationCollection();
        if (underline) set.Add(TextDecorations.Underline);
        if (strike) set.Add(TextDecorations.Strikethrough);
        return set;
    }

    /// <summary>A part's character spacing (percent of its size) carried on the run that shows it, so it is written back unchanged.</summary>
    private static class EditorSpacing
    {
        private static readonly DependencyProperty SpacingProperty =
            DependencyProperty.RegisterAttached("Spacing", typeof(double), typeof(MainWindow), new PropertyMetadata(0.0));

        public static void Set(TextElement run, double spacing) => run.SetValue(SpacingProperty, spacing);

        public static double Get(TextElement run) => (double)run.GetValue(SpacingProperty);
    }

    /// <summary>How far the box must move for its first line's text to start where the page's run starts, on the run's baseline.</summary>
    private static class EditorSnap
    {
        public static Vector Offset(RichTextBox box, double left, double baseline)
        {
            box.UpdateLayout();
            var start = box.Document.ContentStart.GetInsertionPosition(LogicalDirection.Forward);
            var caret = start.GetCharacterRect(LogicalDirection.Forward);
            if (caret.IsEmpty) return new Vector();
            var run = start.Parent as Run ?? box.Document.Blocks.OfType<Paragraph>().FirstOrDefault()?.Inlines.OfType<Run>().FirstOrDefault();
            double ascent = run == null ? caret.Height * 0.8 : run.FontFamily.Baseline * run.FontSize;
            return new Vector(left - (Canvas.GetLeft(box) + caret.Left), baseline - (Canvas.GetTop(box) + caret.Top + ascent));
        }
    }

    /// <summary>
    /// Typing beside a raised or lowered part: the letters go into a run of the neighbouring part
    /// in the normal script (WPF would give them the raised part's look).
    /// </summary>
    private static class PartsTyping
    {
        public static bool Type(RichTextBox box, string text, List<int> scripts, Func<int, string, Run> makeRun)
        {
            if (text.Length == 0 || !box.Selection.IsEmpty) return false;
            var at = box.CaretPosition;
            if (at.Parent is Run inside && at.GetTextRunLength(LogicalDirection.Forward) > 0) return false;
            var before = at.Parent as Run ?? at.GetAdjacentElement(LogicalDirection.Backward) as Run;
            if (before?.Tag is not int kb || kb >= scripts.Count || scripts[kb] == 0) return false;
            var after = at.GetAdjacentElement(LogicalDirection.Forward) as Run;
            int k = after?.Tag is int ka && ka < scripts.Count && scripts[ka] == 0 ? ka : scripts.IndexOf(0);
            if (k < 0) return false;
            var run = makeRun(k, text);
            before.SiblingInlines.InsertAfter(before, run);
            box.CaretPosition = run.ContentEnd;
            return true;
        }
    }

    // ---- pictures and shapes in the page content / รูปภาพและรูปทรงในเนื้อหาหน้า ----

    /// <summary>The Edit tab's Picture: a picture (or a PDF's first page, or an SVG) to be drawn into the page where the next box is dragged.</summary>
    private void AddContentImage_Click(object sender, RoutedEventArgs e)
    {
        if (Doc is not { Pages.Count: > 0 } doc) return;
        if (!doc.Rights.Modify) { doc.Status = L("ann.notallowed"); return; }
        var open = new OpenFileDialog { Filter = PictureFilter };
        if (open.ShowDialog(this) != true) return;
        // The picture waits, kept as a one-page PDF, to go into the page content where the next box is dragged.
        try { (_stampSourcePath, _stampAsContent) = (PdfStamps.Store(InsertSources.ToPdf(open.FileName), null), true); }
        catch (Exception ex) when (ex is InvalidDataException or IOException or InvalidOperationException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("pc.image"), L("pic.failed"), ex.Message);
            return;
        }
        _shapeAsContent = false;
        doc.ActiveTool = ToolMode.Hand;
        doc.Status = L("pc.place");
    }

    /// <summary>The Edit tab's Shape (a licensed feature): a rectangle, an ellipse or a line, drawn next into the page itself.</summary>
    private void AddContentShape_Click(object sender, RoutedEventArgs e)
    {
        if (!ProGate.Require(ProFeature.PageShape, this, L("pc.shape"))) return;
        if (Doc is not { } doc) return;
        if (!doc.Rights.Modify) { doc.Status = L("ann.notallowed"); return; }
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = PlacementMode.Bottom };
        foreach (var (key, tool) in new[] { ("ctx.shape.rect", ToolMode.Rectangle), ("ctx.shape.ellipse", ToolMode.Ellipse), ("ctx.shape.line", ToolMode.Line) })
            menu.Items.Add(Mi(L(key), () =>
            {
                (_shapeAsContent, _contentShapeTool, _stampAsContent) = (true, tool, false);
                doc.ActiveTool = tool;
                doc.Status = L("pc.draw");
            }));
        menu.IsOpen = true;
    }

    /// <summary>
    /// Draws the waiting picture (a one-page PDF, its page embedded as a form by
    /// <see cref="PdfPictureForm.EmbedForm"/>) into the page in the box (at its own size, at most the
    /// page's, for a click), as one change.
    /// </summary>
    private void AddPictureContent(PageViewModel page, string picture, Rect box, bool click)
    {
        if (Doc is not { } doc) return;
        try
        {
            if (click && PdfPictureForm.SizeOf(picture) is { } pt)
            {
                double w = pt.W * 4 / 3, h = pt.H * 4 / 3;
                double scale = Math.Min(1, Math.Min(page.BaseWidth / w, page.BaseHeight / h));
                box = new Rect(box.X, box.Y, w * scale, h * scale);
            }
            doc.ReplaceBytes(PageContentWriter.AddPicture(doc.WorkingBytesSnapshot, page.Index, d => PdfPictureForm.EmbedForm(d, picture),
                box.X, box.Y, box.Width, box.Height));
            doc.Status = L("pc.done");
        }
        catch (Exception ex) when (ex is InvalidDataException or InvalidOperationException or PdfReaderException or ArgumentOutOfRangeException)
        {
            SoldadexDialog.Error(L("pc.image"), ex.Message);
        }
    }

    /// <summary>Draws the shape dragged into the page, in the colour picked, as one change.</summary>
    private void AddShapeContent(PageViewModel page, ToolMode tool, Point start, Point end)
    {
        if (Doc is not { } doc) return;
        var kind = tool switch { ToolMode.Ellipse => ContentShapeKind.Ellipse, ToolMode.Line => ContentShapeKind.Line, _ => ContentShapeKind.Rectangle };
        var c = PenColour(tool);
        try
        {
            doc.ReplaceBytes(PageContentWriter.AddShape(doc.WorkingBytesSnapshot, page.Index, kind, start.X, start.Y, end.X, end.Y, (c.R, c.G, c.B), null, 1.5));
            doc.Status = L("pc.done");
        }
        catch (Exception ex) when (ex is InvalidOperationException or PdfReaderException or ArgumentOutOfRangeException)
        {
            SoldadexDialog.Error(L("pc.shape"), ex.Message);
        }
    }
}
