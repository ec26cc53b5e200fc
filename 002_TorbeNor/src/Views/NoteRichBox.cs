/*
 * Keeps a WPF RichTextBox and an Annotation's stored rich text in step. Setting Note runs Load,
 * which parses the stored text into a NoteDoc, records its base character and paragraph looks, and
 * builds a FlowDocument through ToFlow. Every later text change runs Save, which turns the
 * document back into a NoteDoc through FromFlow and writes it to the note. The _loading flag stops
 * the TextChanged raised by a load from writing back. In the model, lists are only paragraphs with
 * a negative first indent and a typed marker: ToFlow turns those into nested List elements and
 * AddList writes them back as marked paragraphs, so both sides must agree on ListStep, ListHang
 * and the marker pattern.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;
using TorbeNor.Models;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>The note's body as a proper rich document: a FlowDocument behind the scenes, loaded
/// from the note's stored rich text and written back to the note on every edit.
///
/// Cell sizes are stored in points; <see cref="FlowDocument"/> sizes are in device-independent
/// pixels (96 to the inch), so we convert at the boundary.</summary>
public sealed partial class NoteRichBox : System.Windows.Controls.RichTextBox
{
    /// <summary>The note whose body this box edits. Changing it swaps the whole document.</summary>
    public static readonly DependencyProperty NoteProperty =
        DependencyProperty.Register(nameof(Note), typeof(Annotation), typeof(NoteRichBox),
            new(null, (d, _) => ((NoteRichBox)d).Load()));

    public Annotation? Note
    {
        get => (Annotation?)GetValue(NoteProperty);
        set => SetValue(NoteProperty, value);
    }

    // A non-unit line spacing multiple is written as LineHeight + BlockLineHeight; the multiple
    // itself is kept here so it survives the round trip.
    public static readonly DependencyProperty LineSpacingProperty =
        DependencyProperty.RegisterAttached("LineSpacing", typeof(double), typeof(NoteRichBox),
            new(1.0));

    /// <summary>
    /// The multiple itself, such as 1.5 for one and a half lines, is stored on each Paragraph by
    /// ApplyPara and read back by ParaOf. The default of 1.0 means natural spacing.
    /// </summary>
    public static double GetLineSpacing(DependencyObject o) => (double)o.GetValue(LineSpacingProperty);

    public static void SetLineSpacing(DependencyObject o, double v) => o.SetValue(LineSpacingProperty, v);

    /// <summary>
    /// Tab interval in points, with a default of 36. ApplyPara stores the model's value on each
    /// Paragraph and ParaOf reads it back.
    /// </summary>
    public static readonly DependencyProperty TabIntervalProperty =
        DependencyProperty.RegisterAttached("TabInterval", typeof(double), typeof(NoteRichBox),
            new(36.0));

    public static double GetTabInterval(DependencyObject o) => (double)o.GetValue(TabIntervalProperty);

    public static void SetTabInterval(DependencyObject o, double v) => o.SetValue(TabIntervalProperty, v);

    /// <summary>Raised whenever the selection or caret moves, so the ribbon can show the formatting
    /// that is actually in force here rather than whatever it was last told.</summary>
    public event EventHandler? FormatChanged;

    /// <summary>The look the note opened with.</summary>
    NoteChar _base = NoteChar.Default;

    /// <summary>
    /// Load sets _base and _basePara from the stored note. Current, EditParagraphs, ClearFormatting
    /// and LookAtCaret use them as the fallback look.
    /// </summary>
    NotePara _basePara = NotePara.Default;

    public NoteRichBox()
    {
        AcceptsReturn = true;
        AcceptsTab = true;
        IsDocumentEnabled = false;
        IsInactiveSelectionHighlightEnabled = true;
        // Every edit writes the whole document back to the note, except while Load or
        // ClearFormatting swap the document under _loading. FormatChanged is raised in both cases.
        TextChanged += (_, _) =>
        {
            if (!_loading)
            {
                Save();
            }

            FormatChanged?.Invoke(this, EventArgs.Empty);
        };
        SelectionChanged += (_, _) => FormatChanged?.Invoke(this, EventArgs.Empty);
    }

    // Stored in points, shown in DIPs: a 10 pt note must print at 10 pt.
    public static double Dip(double pt) => pt * 96 / 72;

    /// <summary>
    /// The inverse of Dip, rounded to two decimals so a round trip lands back on the stored value:
    /// 10 pt becomes 13.333… DIPs and comes back as 10.
    /// </summary>
    public static double Pt(double dip) => Math.Round(dip * 72 / 96, 2);

    bool _loading;

    /// <summary>
    /// Runs whenever Note changes. A null note gets an empty document with the default looks;
    /// otherwise the stored rich text is parsed with NoteDefaults as the fallback. The finally
    /// block clears _loading even if reading or building throws.
    /// </summary>
    void Load()
    {
        _loading = true;
        try
        {
            Annotation? note = Note;
            NoteDoc doc = note is null
                ? NoteRichText.FromPlain("", NoteChar.Default, NotePara.Default)
                : NoteRichText.Read(note.NoteRc, note.Text, NoteDefaults.Char, NoteDefaults.Para);
            _base = doc.Base;
            _basePara = doc.BasePara;
            Document = ToFlow(doc);
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// The model is rebuilt from the FlowDocument on every read, using the looks Load recorded.
    /// </summary>
    public NoteDoc Current => FromFlow(Document, _base, _basePara);

    /// <summary>
    /// Does nothing when there is no note. Otherwise it writes the plain text and the serialized
    /// rich text together in one SetNoteText call.
    /// </summary>
    void Save()
    {
        Annotation? note = Note;
        if (note is null)
        {
            return;
        }

        NoteDoc doc = Current;
        string rc = NoteRichText.Write(doc);
        note.SetNoteText(doc.PlainText, rc);
    }

    // ---- model <-> flow ------------------------------------------------------------------------

    /// <summary>Indent per list level, pt.</summary>
    public const double ListStep = 18;

    /// <summary>The hanging extent of a marker, pt.</summary>
    public const double ListHang = 16;

    /// <summary>Font size factor of superscript and subscript runs.</summary>
    public const double ScriptScale = 0.66;

    /// <summary>
    /// The bullet glyph depends on nesting level and cycles from the fourth level on. The glyphs
    /// must stay inside Marker's character class, or written bullets would not be read back as list
    /// items.
    /// </summary>
    static readonly string[] BulletGlyphs = ["•", "◦", "▪"];

    /// <summary>
    /// Builds the FlowDocument from the model. A stack of open lists, one per level, decides where
    /// each list paragraph goes. Document-wide font, size, colour and alignment come from the base
    /// looks.
    /// </summary>
    public static FlowDocument ToFlow(NoteDoc doc)
    {
        var flow = new FlowDocument
        {
            PagePadding = new Thickness(0),
            FontFamily = new FontFamily(doc.Base.Family),
            FontSize = Dip(doc.Base.Size),
            Foreground = Freeze(new SolidColorBrush(doc.Base.Color)),
            TextAlignment = doc.BasePara.Align,
        };

        // The lists open at each nesting level, outermost first.
        var open = new List<List>();
        // Each model paragraph becomes one Paragraph, added either to the document or to a list
        // item.
        foreach (NoteParagraph p in doc.Paragraphs)
        {
            ListMark? mark = ListItemOf(p);
            // A list paragraph's Left includes the indent its level stands for. That part is
            // removed because the List's own padding supplies it again. Example: level 1 with Left
            // 36 pt keeps 36 − 2 × 18 = 0. FirstIndent is dropped because the marker now hangs
            // outside the text.
            NotePara style = mark is null
                ? p.Style
                : p.Style with { Left = Math.Max(0, p.Style.Left - (mark.Level + 1) * ListStep), FirstIndent = 0 };
            IReadOnlyList<NoteRun> runs = mark is null ? p.Runs : StripMarker(p.Runs, mark.MarkerLength);

            var para = new Paragraph();
            // The first run's look sets the line height when spacing is not single.
            ApplyPara(para, style, runs.FirstOrDefault()?.Style ?? doc.Base);
            foreach (NoteRun run in runs)
            {
                if (run.Text.Length > 0)
                {
                    para.Inlines.Add(MakeRun(run.Text, run.Style));
                }
            }

            // An empty paragraph still gets one empty Run with its character look, so text typed
            // there starts with that look.
            if (para.Inlines.Count == 0)
            {
                para.Inlines.Add(MakeRun("", runs.FirstOrDefault()?.Style ?? doc.Base));
            }

            // Prose closes all open lists, so a list that follows it starts over.
            if (mark is null)
            {
                open.Clear();
                flow.Blocks.Add(para);
                continue;
            }

            // A level can rise by only one above the lists already open: a level-3 item right
            // after prose becomes level 0. Lists deeper than this level are then closed.
            int level = Math.Min(mark.Level, open.Count);
            while (open.Count > level + 1)
            {
                open.RemoveAt(open.Count - 1);
            }

            // At the same level, a switch between bullets and numbers closes that list and starts
            // another of the new kind.
            if (open.Count == level + 1 && IsNumbered(open[level].MarkerStyle) != mark.Numbered)
            {
                open.RemoveAt(open.Count - 1);
            }

            // A new list nests inside the last item of the list one level up. If that list has no
            // item yet, the new list sits at the top of the document.
            if (open.Count < level + 1)
            {
                List list = NewList(mark.Numbered);
                if (open.Count == 0)
                {
                    flow.Blocks.Add(list);
                }
                else
                {
                    ListItem? parent = open[^1].ListItems.LastListItem;
                    if (parent is not null)
                    {
                        parent.Blocks.Add(list);
                    }
                    else
                    {
                        flow.Blocks.Add(list);
                    }
                }

                open.Add(list);
            }

            open[^1].ListItems.Add(new ListItem(para));
        }

        return flow;
    }

    // ---- lists ----------------------------------------------------------------------------------

    static readonly Regex Marker = new(@"^(?<m>[•◦▪]|\d{1,3}[.)])[ \t]+", RegexOptions.Compiled);

    /// <summary>
    /// A paragraph is a list item only if it hangs (negative FirstIndent) and starts with a bullet
    /// glyph, or with a 1–3 digit number followed by '.' or ')' and whitespace. Level is Left /
    /// ListStep − 1, rounded and clamped to 0–8: Left 18 gives 0, Left 36 gives 1, and Left 0 also
    /// gives 0. Numbered depends only on whether the marker is a digit. MarkerLength includes the
    /// trailing whitespace.
    /// </summary>
    static ListMark? ListItemOf(NoteParagraph p)
    {
        if (p.Style.FirstIndent >= 0)
        {
            return null;
        }

        Match m = Marker.Match(p.Text);
        if (!m.Success)
        {
            return null;
        }

        return new(Math.Clamp((int)Math.Round(p.Style.Left / ListStep) - 1, 0, 8),
            char.IsDigit(m.Groups["m"].Value[0]), m.Length);
    }

    /// <summary>
    /// Drops the first length characters across the runs: whole runs first, then a prefix of the
    /// run where the marker ends. Example: length 3 over runs "1" and ". Item" drops "1", then cuts
    /// ". " to leave "Item". If nothing is left, one empty run keeps the first run's look.
    /// </summary>
    static IReadOnlyList<NoteRun> StripMarker(IReadOnlyList<NoteRun> runs, int length)
    {
        var result = new List<NoteRun>();
        foreach (NoteRun run in runs)
        {
            if (length <= 0)
            {
                result.Add(run);
            }
            else if (run.Text.Length <= length)
            {
                length -= run.Text.Length;
            }
            else
            {
                result.Add(run with { Text = run.Text[length..] });
                length = 0;
            }
        }

        return result.Count > 0 ? result : [new NoteRun("", runs.FirstOrDefault()?.Style ?? NoteChar.Default)];
    }

    /// <summary>
    /// Lettered and Roman styles also count as numbered. AddList writes such lists with decimal
    /// numbers, and ToFlow rebuilds them as Decimal.
    /// </summary>
    static bool IsNumbered(TextMarkerStyle s) => s is TextMarkerStyle.Decimal
        or TextMarkerStyle.LowerLatin
        or TextMarkerStyle.UpperLatin or TextMarkerStyle.LowerRoman or TextMarkerStyle.UpperRoman;

    /// <summary>
    /// Lists built here and lists made by ToggleList share the same padding of one ListStep (24
    /// DIPs) and a 4 pt marker offset.
    /// </summary>
    static List NewList(bool numbered) => new()
    {
        MarkerStyle = numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc,
        Padding = new Thickness(Dip(ListStep), 0, 0, 0),
        Margin = new Thickness(0),
        MarkerOffset = Dip(4),
    };

    /// <summary>
    /// Flattens a List back into marked model paragraphs, the reverse of ToFlow. n starts at
    /// StartIndex (at least 1) and advances once per item. Only the first paragraph of an item gets
    /// the marker, but every paragraph the item yields moves right by (level + 1) × ListStep.
    /// Example: a level-0 item with Left 0 becomes Left 18, FirstIndent −16, text "1. " plus its
    /// runs, which ListItemOf reads back as level 0.
    /// </summary>
    static void AddList(List list, int level, List<NoteParagraph> paras, NoteChar baseChar, NotePara basePara)
    {
        bool numbered = IsNumbered(list.MarkerStyle);
        int n = Math.Max(1, list.StartIndex);
        foreach (ListItem item in list.ListItems)
        {
            // A list item's blocks are normally its paragraphs, but typed nesting can produce
            // further lists; those recurse one level deeper.
            bool first = true;
            foreach (Block block in item.Blocks)
            {
                if (block is List inner)
                {
                    AddList(inner, level + 1, paras, baseChar, basePara);
                    continue;
                }

                int before = paras.Count;
                AddBlock(block, paras, baseChar, basePara);
                for (int i = before; i < paras.Count; i++)
                {
                    NoteParagraph pp = paras[i];
                    double left = pp.Style.Left + (level + 1) * ListStep;
                    if (first)
                    {
                        // A bullet follows the level, not the list's MarkerStyle, so a square or
                        // circle list is written with its level's glyph.
                        string marker = (numbered ? $"{n}." : BulletGlyphs[level % BulletGlyphs.Length]) + " ";
                        // The marker takes the look of the first non-empty run without super or
                        // subscript, so an item starting with a superscript still gets a full-size
                        // marker.
                        NoteChar look = pp.Runs.FirstOrDefault(r => r.Text.Length > 0)?.Style
                                        ?? pp.Runs.FirstOrDefault()?.Style ?? baseChar;
                        var runs = new List<NoteRun> { new(marker, look with { Script = 0 }) };
                        // Empty runs are dropped, so the marker leads the text.
                        runs.AddRange(pp.Runs.Where(r => r.Text.Length > 0));
                        paras[i] = new NoteParagraph(pp.Style with { Left = left, FirstIndent = -ListHang }, runs);
                        first = false;
                    }
                    else
                    {
                        paras[i] = pp with { Style = pp.Style with { Left = left } };
                    }
                }
            }

            n++;
        }
    }

    // ---- Commands ------------------------------------------------------------------------------

    /// <summary>The innermost <see cref="List"/> the selection starts in, or null in prose.</summary>
    public List? ListAtCaret() =>
        (Selection.Start.Paragraph?.Parent as ListItem)?.List;

    /// <summary>Bullets or numbering for the selected paragraphs. A list of the other kind switches
    /// its marker; otherwise WPF's own toggle runs.</summary>
    public void ToggleList(bool numbered)
    {
        List? lst = ListAtCaret();
        // A switch of kind changes the whole list the caret is in, not only the selected
        // paragraphs.
        if (lst is not null && IsNumbered(lst.MarkerStyle) != numbered)
        {
            lst.MarkerStyle = numbered ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc;
        }
        else
        {
            (numbered ? EditingCommands.ToggleNumbering : EditingCommands.ToggleBullets).Execute(null, this);

            // The command's list carries WPF's defaults: give it the same padding and marker
            // offset as the lists built from the model.
            List? made = ListAtCaret();
            if (made is not null)
            {
                made.Padding = new Thickness(Dip(ListStep), 0, 0, 0);
                made.MarkerOffset = Dip(4);
            }
        }

        Save();
        FormatChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Tab and Shift+Tab: inside a list WPF changes the level. Outside one they indent /
    /// outdent the paragraphs by one list step.</summary>
    public void Indent(bool inward)
    {
        if (ListAtCaret() is not null)
        {
            (inward ? EditingCommands.IncreaseIndentation : EditingCommands.DecreaseIndentation).Execute(null, this);
        }
        else
        {
            // Outside a list, Left moves by 18 pt and stops at 0.
            EditParagraphs(p => p with { Left = Math.Max(0, p.Left + (inward ? ListStep : -ListStep)) });
        }

        Save();
        FormatChanged?.Invoke(this, EventArgs.Empty);
    }

    // ---- model <-> flow -------------------------------------------------------------------------

    static Run MakeRun(string text, NoteChar s)
    {
        // Script runs are stored at full size and shown at 0.66 of it. Example: a 12 pt
        // superscript is 16 × 0.66 = 10.56 DIPs, and CharOf divides that back to 12 pt.
        var run = new Run(text)
        {
            FontFamily = new FontFamily(s.Family),
            FontSize = Dip(s.Size) * (s.Script != 0 ? ScriptScale : 1),
            FontWeight = s.Bold ? FontWeights.Bold : FontWeights.Normal,
            FontStyle = s.Italic ? FontStyles.Italic : FontStyles.Normal,
            Foreground = Freeze(new SolidColorBrush(s.Color)),
            BaselineAlignment = s.Script > 0 ? BaselineAlignment.Superscript
                : s.Script < 0 ? BaselineAlignment.Subscript : BaselineAlignment.Baseline,
        };

        // Underline and strikethrough are merged into one collection. When neither applies, an
        // empty collection is still set.
        var decorations = new TextDecorationCollection();
        if (s.Underline)
        {
            foreach (TextDecoration d in TextDecorations.Underline)
            {
                decorations.Add(d);
            }
        }

        if (s.Strike)
        {
            foreach (TextDecoration d in TextDecorations.Strikethrough)
            {
                decorations.Add(d);
            }
        }

        run.TextDecorations = decorations;
        return run;
    }

    /// <summary>
    /// Writes a model paragraph style onto a Paragraph, converting points to DIPs. look gives the
    /// font whose size and family line spacing a non-single multiple is based on.
    /// </summary>
    public static void ApplyPara(Paragraph para, NotePara s, NoteChar look)
    {
        para.TextAlignment = s.Align;
        para.TextIndent = Dip(s.FirstIndent);
        para.Margin = new Thickness(Dip(s.Left), Dip(s.Before), Dip(s.Right), Dip(s.After));
        SetLineSpacing(para, s.LineSpacing);
        SetTabInterval(para, s.TabInterval);

        // Any value within 0.001 of 1 counts as single spacing.
        if (Math.Abs(s.LineSpacing - 1) < 0.001)
        {
            // Back to natural spacing.
            para.ClearValue(Block.LineHeightProperty);
            para.ClearValue(Block.LineStackingStrategyProperty);
            return;
        }

        // Set BlockLineHeight too, so the block measures its requested multiple.
        para.LineStackingStrategy = LineStackingStrategy.BlockLineHeight;
        // Example: 1.5 spacing with a 12 pt font gives 1.5 × 16 DIPs × the family's LineSpacing.
        // Because the attached LineSpacing set above holds 1.5, ParaOf returns it without
        // reversing this sum.
        para.LineHeight = s.LineSpacing
                          * Dip(look.Size) * new FontFamily(look.Family).LineSpacing;
    }

    /// <summary>
    /// An empty document still yields one empty paragraph with the base looks, so the model
    /// FromFlow returns always has at least one paragraph.
    /// </summary>
    public static NoteDoc FromFlow(FlowDocument fd, NoteChar baseChar, NotePara basePara)
    {
        var paras = new List<NoteParagraph>();
        foreach (Block block in fd.Blocks)
        {
            AddBlock(block, paras, baseChar, basePara);
        }

        if (paras.Count == 0)
        {
            paras.Add(new NoteParagraph(basePara, [new NoteRun("", baseChar)]));
        }

        return new NoteDoc(baseChar, basePara, paras);
    }

    /// <summary>
    /// Blocks other than paragraphs, sections and lists add no paragraphs.
    /// </summary>
    static void AddBlock(Block block, List<NoteParagraph> paras, NoteChar baseChar, NotePara basePara)
    {
        var paragraph = block as Paragraph;
        if (paragraph is not null)
        {
            NotePara style = ParaOf(paragraph);
            var runs = new List<NoteRun>();

            // Each LineBreak ends a model paragraph with the same style, so a paragraph with two
            // breaks becomes three.
            void Breakline() { paras.Add(new(style, Tidy(runs, CharOf(paragraph, false, false, 0)))); runs.Clear(); }

            foreach (Inline inline in paragraph.Inlines)
            {
                AddInline(inline, runs, under: false, strike: false, script: 0, breakLine: Breakline);
            }

            // The text after the last break, or the whole paragraph when there is no break.
            paras.Add(new NoteParagraph(style, Tidy(runs, CharOf(paragraph, false, false, 0))));
            return;
        }

        if (block is Section section)
        {
            foreach (Block nested in section.Blocks)
            {
                AddBlock(nested, paras, baseChar, basePara);
            }

            return;
        }

        if (block is List list)
        {
            AddList(list, 0, paras, baseChar, basePara);
        }
    }

    // ---- projection ------------------------------------------------------------------------

    static IReadOnlyList<NoteRun> Tidy(List<NoteRun> runs, NoteChar empty)
    {
        // Drops empty runs and joins neighbours whose styles are equal as records, so "ab" split
        // over two identical-looking Runs is stored as one run. A paragraph with no text keeps one
        // empty run in the paragraph's own look.
        var merged = new List<NoteRun>();
        foreach (NoteRun run in runs)
        {
            if (run.Text.Length == 0)
            {
                continue;
            }

            if (merged.Count > 0 && merged[^1].Style == run.Style)
            {
                merged[^1] = merged[^1] with { Text = merged[^1].Text + run.Text };
            }
            else
            {
                merged.Add(run);
            }
        }

        return merged.Count > 0 ? merged : [new NoteRun("", empty)];
    }

    static void AddInline(Inline inline, List<NoteRun> runs, bool under, bool strike, int script, Action breakLine)
    {
        // Underline and strikethrough set on enclosing spans carry down to the runs inside them.
        // The innermost super or subscript setting wins.
        under |= Has(inline.TextDecorations, TextDecorationLocation.Underline);
        strike |= Has(inline.TextDecorations, TextDecorationLocation.Strikethrough);

        if (inline.BaselineAlignment == BaselineAlignment.Superscript)
        {
            script = 1;
        }
        else if (inline.BaselineAlignment == BaselineAlignment.Subscript)
        {
            script = -1;
        }

        if (inline is Run r)
        {
            // Line breaks inside a run's text become spaces; only LineBreak elements split
            // paragraphs.
            runs.Add(new NoteRun(r.Text.Replace("\r\n", " ").Replace('\n', ' ').Replace('\r', ' '),
                CharOf(r, under, strike, script)));
        }
        else if (inline is Span span)
        {
            foreach (Inline child in span.Inlines.ToList())
            {
                AddInline(child, runs, under, strike, script, breakLine);
            }
        }
        else if (inline is LineBreak)
        {
            // Ends the current model paragraph and starts collecting runs for the next.
            breakLine();
        }
    }

    static bool Has(TextDecorationCollection? c, TextDecorationLocation where)
    {
        return c is not null && c.Any(d => d.Location == where);
    }

    static NoteChar CharOf(TextElement e, bool under, bool strike, int script)
    {
        // Only the first family of a fallback list is kept. A non-solid brush reads as black, and
        // alpha is dropped. Weights of 600 and up, SemiBold included, count as bold, and any
        // non-normal style counts as italic. A script run's size is divided back by ScriptScale
        // before it is converted to points.
        string family = e.FontFamily.Source.Split(',')[0].Trim();
        System.Windows.Media.Color color = e.Foreground is SolidColorBrush b ? b.Color : Colors.Black;
        double pt = Pt(e.FontSize / (script != 0 ? ScriptScale : 1));
        return new NoteChar(family, pt, e.FontWeight.ToOpenTypeWeight() >= 600,
            e.FontStyle != FontStyles.Normal, under, strike,
            System.Windows.Media.Color.FromRgb(color.R, color.G, color.B), script);
    }

    /// <summary>
    /// Reads a Paragraph's style in points. The spacing multiple is the attached LineSpacing. If
    /// the paragraph has a LineHeight but no local attached value, the multiple is estimated as
    /// LineHeight divided by the first inline's size times its family line spacing, rounded to two
    /// places.
    /// </summary>
    public static NotePara ParaOf(Paragraph p)
    {
        double gap = GetLineSpacing(p);
        if (p.ReadLocalValue(LineSpacingProperty) == DependencyProperty.UnsetValue && !double.IsNaN(p.LineHeight))
        {
            TextElement probe = p.Inlines.FirstInline as TextElement ?? p;
            double natural = probe.FontSize * probe.FontFamily.LineSpacing;
            if (natural > 0)
            {
                gap = Math.Round(p.LineHeight / natural, 2);
            }
        }

        Thickness m = p.Margin;
        return new NotePara(p.TextAlignment, Pt(p.TextIndent),
            Pt(Safe(m.Left)), Pt(Safe(m.Right)), Pt(Safe(m.Top)), Pt(Safe(m.Bottom)), gap,
            GetTabInterval(p));
    }

    /// <summary>
    /// A NaN margin reads as 0.
    /// </summary>
    static double Safe(double v) => double.IsNaN(v) ? 0 : v;

    /// <summary>
    /// Frozen brushes are read-only and can be shared between runs.
    /// </summary>
    static T Freeze<T>(T f) where T : System.Windows.Freezable
    {
        f.Freeze();
        return f;
    }

    sealed record ListMark(int Level, bool Numbered, int MarkerLength);
}
