/*
 * Builds context-menu rows for the main window (comment layers, alignment, form-field stacking)
 * and forwards text edits to the document view model, doing nothing when no document is open. The
 * nested RealTextEditor drives the rich-text box used to edit page text in place. It turns each
 * styled part into a Run, then Fit sizes the box from measured run widths and a line step. Snap
 * then lines the box's first baseline up with the page's. Restyled applies an edit made on a whole
 * pick to each part, changing only the attributes the user actually altered.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using FontFamily = System.Windows.Media.FontFamily;
using MenuItem = System.Windows.Controls.MenuItem;
using RichTextBox = System.Windows.Controls.RichTextBox;

namespace TorbeNor;

public partial class MainWindow : FluentWindow
{
    /// <summary>A checkable row that moves the selected comments (the menu selects <paramref name="which"/> first) onto <paramref name="layer"/>.</summary>
    private void AddLayerItem(MenuItem menu, HashSet<Annotation> which, string header, string layer)
    {
        // The row shows checked only when every comment in the set already sits on this layer; an
        // empty set counts as checked because All is true for no items.
        var item = new MenuItem { Header = header, IsCheckable = true, IsChecked = which.All(a => a.Layer == layer) };
        // The open in-place edit is committed first (MoveSelectionToLayer flushes it), so the
        // layer move does not act on stale text.
        item.Click += (_, _) => MoveSelectionToLayer(layer);
        menu.Items.Add(item);
    }

    /// <summary>Asks for a new layer name and moves the given comments onto it.</summary>
    private void MoveToNewCommentLayer(HashSet<Annotation> which)
    {
        if (Doc == null) return;
        // The prompt is pre-filled with the next free layer name; a cancelled or blank answer
        // leaves every comment where it is.
        string name = SoldadexDialog.Prompt(L("cl.new"), L("cl.name"), LayersPanel.NextName(Doc), false);
        if (string.IsNullOrWhiteSpace(name)) return;
        // Any open in-place edit is committed before the comments move, and the name is trimmed
        // first.
        FlushEdit();
        Doc.MoveToCommentLayer(which, name.Trim());
    }

    /// <summary>An alignment row for a right-clicked placement or group.</summary>
    private void AddAlignItem(MenuItem menu, PageViewModel page, SymbolRegular icon, string key, AlignTool.Kind kind, bool enabled = true)
    {
        // No shortcut text is shown, and the caller can pass enabled false to keep the row visible
        // but unusable.
        var item = Mi(icon, L(key), () => ApplyAlign(page, kind), null);
        item.IsEnabled = enabled;
        menu.Items.Add(item);
    }

    private void EditPickedContent(ContentPick pick, string text, PdfTextStyle restyle) =>
        Doc?.EditSelectedContent(pick, text, restyle);

    private void EditRunText(PdfTextRun run, string text, PdfTextStyle restyle) =>
        Doc?.EditDocumentText(run, text, restyle, null, default(Point));

    /// <summary>
    /// Returns null when no document is open, otherwise SetTextLook's result; only the colour is
    /// passed, with every other look argument null.
    /// </summary>
    private bool? RecolourPick(ContentPick pick, Color colour)
    {
        var doc = Doc;
        if (doc == null) return null;
        return doc.SetTextLook(pick, new TextLook(colour, null, null, null, null, null, null, null, null));
    }

    private void RestyleBlockLines(IReadOnlyList<PdfTextRun> lines, ContentPick pick, PdfTextStyle was, PdfTextStyle restyle, bool sameFace) =>
        Doc?.RestyleBlock(lines, s => Restyled(s, pick, was, restyle, sameFace));

    /// <summary>Carries only what the user changed from <paramref name="was"/> onto each part's own style.</summary>
    private static PdfTextStyle Restyled(PdfTextStyle s, ContentPick pick, PdfTextStyle was, PdfTextStyle restyle, bool sameFace)
    {
        PdfTextStyle c = s;
        // With sameFace each part keeps its own face and embedded font; otherwise all parts take
        // the new font name and drop their embedded font.
        c.FontName = sameFace ? s.FontName : restyle.FontName;
        c.EmbeddedFont = sameFace ? s.EmbeddedFont : null;
        // A size change scales each part in proportion, e.g. was 10, now 12, part 8 gives 8 × 12 /
        // 10 = 9.6; a change of 0.05 or less, or a was size at or below 0.1, keeps the part's
        // size.
        c.SizePt = Math.Abs(restyle.SizePt - was.SizePt) > 0.05 && was.SizePt > 0.1 ? s.SizePt * restyle.SizePt / was.SizePt : s.SizePt;
        c.Color = restyle.Color != was.Color ? restyle.Color : s.Color;
        c.Bold = restyle.Bold != was.Bold ? restyle.Bold : s.Bold;
        c.Italic = restyle.Italic != was.Italic ? restyle.Italic : s.Italic;
        var underlineParts = pick.Parts;
        // Underline counts as previously on when the edited style had it or every picked part was
        // underlined, so switching it off on a fully underlined mix clears it; a null or empty
        // Parts list relies on was alone.
        bool wasUnderline = was.Underline || (underlineParts != null && underlineParts.Count > 0 && underlineParts.All(p => p.Style.Underline));
        c.Underline = restyle.Underline != wasUnderline ? restyle.Underline : s.Underline;
        var strikeParts = pick.Parts;
        bool wasStrike = was.Strike || (strikeParts != null && strikeParts.Count > 0 && strikeParts.All(p => p.Style.Strike));
        c.Strike = restyle.Strike != wasStrike ? restyle.Strike : s.Strike;
        c.Script = restyle.Script != was.Script ? restyle.Script : s.Script;
        // Unlike size, spacing is replaced outright rather than scaled.
        c.Spacing = Math.Abs(restyle.Spacing - was.Spacing) > 0.05 ? restyle.Spacing : s.Spacing;
        return c;
    }

    /// <summary>Sizing, snapping and typing for the rich-text box that edits page text in place.</summary>
    private sealed class RealTextEditor
    {
        public MainWindow Owner = null!;
        public List<PdfTextRunPart> Parts = null!;
        public IReadOnlyList<PdfTextRun> Lines = null!;
        public List<string?> Families = null!;
        public RichTextBox Box = null!;
        public bool Wrap;
        public double Dpi;
        public bool InsetKnown;
        public double BlockWidth;
        public Rect Bounds;
        public double StepDip;
        /// <summary>
        /// RefDip is the font size StepDip belongs to; Fit grows the step when a larger font is
        /// typed.
        /// </summary>
        public double RefDip;
        /// <summary>
        /// NaN or a value different from the current step makes Fit reapply LineHeight and snap
        /// again.
        /// </summary>
        public double ShownStep;
        public double BaseHeight;
        public double Ox;
        public List<int> Scripts = null!;

        public string? FamilyFor(string text, int k)
        {
            // When no write family resolves, Thai text falls back to the shaping family; other
            // text returns null, and MakeRun then leaves the run's default font.
            string? family = DocumentFontCache.ResolveForWrite(Parts[k].Style, text);
            if (family == null)
            {
                if (!DocumentFontCache.HasThai(text)) return null;
                family = DocumentFontCache.ShapingFamily;
            }
            return family;
        }

        public Run MakeRun(int k, string text)
        {
            PdfTextStyle style = Parts[k].Style;
            var run = new Run(text)
            {
                Tag = k,
                FontSize = style.SizeBase > 1 ? style.SizeBase : Math.Max(8, Lines[0].BoundsBase.Height * 0.82),
                FontWeight = style.Bold ? FontWeights.Bold : FontWeights.Normal,
                FontStyle = style.Italic ? FontStyles.Italic : FontStyles.Normal,
                Foreground = new SolidColorBrush(style.Color),
                TextDecorations = Decorations(style.Underline, style.Strike),
            };
            if (style.Script != 0)
            {
                // Script 1 is superscript and any other non-zero value subscript, both at 66%
                // size.
                run.FontSize *= 0.66;
                run.BaselineAlignment = style.Script == 1 ? BaselineAlignment.Superscript : BaselineAlignment.Subscript;
            }
            string? family = Families[k];
            if (family != null)
            {
                // A family name WPF rejects is ignored, so the run keeps the inherited font.
                try { run.FontFamily = new FontFamily(family); }
                catch { }
            }
            EditorSpacing.Set(run, style.Spacing);
            return run;
        }

        public void Fit()
        {
            // widest is the widest paragraph's measured width, tallest the tallest measured run
            // height, largest the biggest font size.
            double widest = 0, tallest = 0, largest = 0;
            var paragraphs = Box.Document.Blocks.OfType<Paragraph>().ToList();
            foreach (var para in paragraphs)
            {
                // Unwrapped paragraphs are forced to zero margins; wrapped ones keep their margins
                // unless a side is NaN.
                if (!Wrap && para.Margin != new Thickness(0))
                    para.Margin = new Thickness(0);
                else if (Wrap)
                {
                    if (double.IsNaN(para.Margin.Left) || double.IsNaN(para.Margin.Top) || double.IsNaN(para.Margin.Bottom))
                        para.Margin = new Thickness(0);
                }
                double width = 0;
                foreach (var run in para.Inlines.OfType<Run>())
                {
                    try
                    {
                        // A run whose measurement throws is skipped, so its paragraph's width
                        // comes out shorter.
                        var formatted = new FormattedText(run.Text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                            new Typeface(run.FontFamily, run.FontStyle, run.FontWeight, FontStretches.Normal),
                            run.FontSize, Brushes.Black, Dpi);
                        width += formatted.WidthIncludingTrailingWhitespace;
                        tallest = Math.Max(tallest, formatted.Height);
                        largest = Math.Max(largest, run.FontSize);
                    }
                    catch { }
                }
                widest = Math.Max(widest, width);
            }
            // Runs once, after the box is in the tree: the first caret's left edge minus border,
            // padding, margin and a positive indent gives the internal inset, and the page is
            // widened by twice that when it falls between 0.5 and 20.
            if (!InsetKnown && Box.Parent != null && paragraphs.Count > 0)
            {
                InsetKnown = true;
                Box.UpdateLayout();
                Rect caret = Box.Document.ContentStart.GetInsertionPosition(LogicalDirection.Forward).GetCharacterRect(LogicalDirection.Forward);
                double inset = caret.Left - Box.BorderThickness.Left - Box.Padding.Left - paragraphs[0].Margin.Left - Math.Max(0, paragraphs[0].TextIndent);
                if (!caret.IsEmpty && inset > 0.5 && inset < 20)
                    Box.Document.PageWidth = BlockWidth + 2 + 2 * inset;
            }
            // Wrapped width is page width plus 4; otherwise the larger of bounds + 4 and widest +
            // 14, e.g. bounds 100 and widest 120 give 134.
            Box.Width = Wrap ? Box.Document.PageWidth + 2 + 2 : Math.Max(Bounds.Width + 4, widest + 2 + 12);
            if (paragraphs.Count > 1 || Lines.Count > 1)
            {
                // Example: StepDip 14, RefDip 12, largest 18 gives step 21; tallest 24 then gives
                // pad 4, and three paragraphs give height 3 × 21 + 8 + 2 = 73.
                double step = StepDip * (RefDip > 0.1 && largest > RefDip ? largest / RefDip : 1);
                double pad = Math.Max(0, tallest - step) + 1;
                Box.Padding = new Thickness(1, pad, 1, pad);
                Box.Height = paragraphs.Count * step + 2 * pad + 2;
                // Wrapped paragraphs can take more lines than there are paragraphs, so the
                // measured extent may raise the height.
                if (Wrap && Box.Parent != null)
                {
                    Box.UpdateLayout();
                    if (Box.ExtentHeight > 0)
                        Box.Height = Math.Max(Box.Height, Box.ExtentHeight + 2 * pad + 2);
                }
                // LineHeight is reset and the box re-snapped only when the step changes, not on
                // every keystroke.
                if (double.IsNaN(ShownStep) || Math.Abs(step - ShownStep) > 0.01)
                {
                    ShownStep = step;
                    Box.Document.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
                    Box.Document.LineHeight = step;
                    Snap();
                }
            }
            else
            {
                // A single line only needs the base height or the tallest run plus 4.
                Box.Height = Math.Max(BaseHeight, tallest + 4);
            }
        }

        /// <summary>Nudges the box so its first baseline sits on the page's, unless the shift is implausibly large.</summary>
        public void Snap()
        {
            // The offset relies on the laid-out box, so nothing moves while it has no parent.
            if (Box.Parent == null) return;
            Vector shift = EditorSnap.Offset(Box, Ox, Lines[0].BaselineBase);
            // The allowed shift is three times the larger of the first line's height and the step.
            double reach = 3 * Math.Max(Lines[0].BoundsBase.Height, StepDip);
            if (Math.Abs(shift.X) < reach && Math.Abs(shift.Y) < reach)
            {
                Canvas.SetLeft(Box, Canvas.GetLeft(Box) + shift.X);
                Canvas.SetTop(Box, Canvas.GetTop(Box) + shift.Y);
            }
        }

        public void OnTextChanged(object sender, TextChangedEventArgs e) => Fit();

        public void OnLostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // Focus moving into the properties panel or another window keeps the edit open; focus
            // that goes nowhere or elsewhere in this window commits it.
            if (Owner._suppressEditorCommit) return;
            if (e.NewFocus is DependencyObject to)
            {
                if (IsInside(to, Owner.PropsPanel)) return;
                var window = System.Windows.Window.GetWindow(to);
                if (window != null && window != Owner) return;
            }
            Owner.EndRealTextEdit(true);
        }

        public void OnTextInput(object sender, TextCompositionEventArgs e)
        {
            if (e.Text.Length == 1 && ThaiText.IsCombining(e.Text[0]) && Box.Selection.IsEmpty)
            {
                // The text from document start to caret is checked so a Thai combining mark that
                // would repeat the previous one is dropped.
                string before = new TextRange(Box.Document.ContentStart, Box.CaretPosition).Text;
                if (before.Length > 0 && ThaiText.WouldRepeatAMark(before, e.Text[0]))
                {
                    e.Handled = true;
                    return;
                }
            }
            // When PartsTyping inserts the text itself, using MakeRun for new runs, the default
            // insertion is suppressed.
            if (PartsTyping.Type(Box, e.Text, Scripts, MakeRun))
                e.Handled = true;
        }

        public void ShowStyleIfLive(object sender, RoutedEventArgs e)
        {
            // Only the box that is the current live edit updates the style panel.
            if (Owner._liveTextEdit?.Box == Box)
                Owner.ShowEditorStyle(Box);
        }

        public (PdfTextStyle, string?, double) StyleOf(PdfTextRunPart p, int k) =>
            (p.Style, Families[k], MakeRun(k, "").FontSize);
    }

    private static bool ShowsFamily((PdfTextStyle, string?, double) p, string shown)
    {
        string? family = p.Item2;
        // A family matches the shown name either by itself or with Thai beside it.
        return family != null && (family == shown || DocumentFontCache.WithThaiBeside(family) == shown);
    }

    /// <summary>One edited paragraph as plain text plus its styled cuts.</summary>
    private DocumentViewModel.ParagraphLine ParagraphLineOf(Paragraph p)
    {
        var runs = p.Inlines.OfType<Run>().ToList();
        // Cuts are normalised, the last one loses trailing whitespace, and any cut left empty is
        // dropped; the plain text gets the same normalising and trimming.
        var cuts = EditorCuts(runs, out bool styled).Select(c => (ThaiText.Normalise(c.Item1), c.Item2)).ToList();
        if (cuts.Count > 0)
            cuts[cuts.Count - 1] = (cuts[cuts.Count - 1].Item1.TrimEnd(), cuts[cuts.Count - 1].Item2);
        cuts.RemoveAll(c => c.Item1.Length == 0);
        return new DocumentViewModel.ParagraphLine(ThaiText.Normalise(string.Concat(runs.Select(r => r.Text))).TrimEnd(), cuts, styled);
    }

    private void EditLiveRun(LiveEdit live, string typed, Point mdelta) =>
        Doc?.EditDocumentText(live.Run, typed, null, null, mdelta);

    private void EditBlockParagraphs(IReadOnlyList<PdfTextRun> paragraph, List<DocumentViewModel.ParagraphLine> edited) =>
        Doc?.EditBlockParagraphs(paragraph, edited);

    private void EditParagraphLines(IReadOnlyList<PdfTextRun> paragraph, List<DocumentViewModel.ParagraphLine> edited) =>
        EditBlockParagraphs(paragraph, edited);

    private void EditStyledRun(PdfTextRun run0, List<(string, PdfTextStyle)> trimmed, Point mdelta) =>
        Doc?.EditDocumentTextStyled(run0, trimmed, mdelta);

    /// <summary>
    /// New text goes at the run's base origin moved by mdelta, on the run's page.
    /// </summary>
    private void AddTypedText(PdfTextRun run, Point mdelta, double ph, string typed, PdfTextStyle style) =>
        Doc?.AddDocumentText(run.PageIndex, run.BoundsBase.X + mdelta.X, run.BoundsBase.Y + mdelta.Y, ph, typed, style, null);

    private void EditPickedText(ContentPick rp, string typed) =>
        Doc?.EditSelectedContent(rp, typed, null);

    /// <summary>Z-order rows for the selected form field.</summary>
    private IEnumerable<MenuItem> FieldArrangeItems()
    {
        // -1 stands for no field page or picked field; CanArrangeFormField then decides whether
        // each row is enabled.
        int pi = _fieldPage?.Index ?? -1, ai = _fieldPick?.AnnotIndex ?? -1;

        MenuItem Row(SymbolRegular icon, string key, DocumentViewModel.Restack how, string gesture)
        {
            var item = Mi(icon, L(key), () => ArrangeSelectedField(how), gesture);
            item.IsEnabled = Doc?.CanArrangeFormField(pi, ai, how) ?? false;
            return item;
        }

        // Rows are yielded lazily, so each row's enabled state is read when the menu enumerates
        // it.
        yield return Row((SymbolRegular)59823, "ctx.tofront", DocumentViewModel.Restack.Front, "Ctrl+Shift+]");
        yield return Row((SymbolRegular)59819, "ctx.forward", DocumentViewModel.Restack.Forward, "Ctrl+]");
        yield return Row((SymbolRegular)59817, "ctx.backward", DocumentViewModel.Restack.Backward, "Ctrl+[");
        yield return Row((SymbolRegular)59821, "ctx.toback", DocumentViewModel.Restack.Back, "Ctrl+Shift+[");
    }
}
