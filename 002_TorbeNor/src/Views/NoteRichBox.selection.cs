/*
 * Selection-based editing commands for the box. They read the formatting in force through
 * Selection.GetPropertyValue, change it through the selection or the paragraphs it touches, then
 * call Save and raise FormatChanged, just as typing does. Character changes go through Apply or
 * through per-run TextRanges. Paragraph changes go through EditParagraphs, which reads each
 * Paragraph's style with ParaOf, alters it and writes it back with ApplyPara. ClearFormatting
 * rebuilds the whole document from plain text under _loading, so the swap itself does not save and
 * one explicit Save follows.
 */
using System.Collections;
using System.Windows;
using System.Windows.Documents;
using TorbeNor.Services;

namespace TorbeNor.Views;

public sealed partial class NoteRichBox
{
    /// <summary>Every paragraph the selection touches, end paragraph included.</summary>
    public List<Paragraph> SelectedParagraphs()
    {
        var result = new List<Paragraph>();
        Paragraph? first = Selection.Start.Paragraph;
        // Returns an empty list when the selection does not start inside a paragraph.
        if (first is null)
        {
            return result;
        }

        // This walks the document in order from the start paragraph, nested paragraphs included,
        // until it reaches the end of the selection.
        result.Add(first);
        // The end paragraph's start lies before Selection.End, so that paragraph is included. A
        // selection within one paragraph yields just that paragraph.
        for (TextPointer? pos = first.ContentEnd; pos is not null && pos.CompareTo(Selection.End) < 0; pos = pos.GetNextContextPosition(LogicalDirection.Forward))
        {
            if (pos.GetPointerContext(LogicalDirection.Forward) == TextPointerContext.ElementStart
                && pos.GetAdjacentElement(LogicalDirection.Forward) is Paragraph p)
            {
                result.Add(p);
            }
        }

        return result;
    }

    // ---- the ribbon's lever ----------------------------------------------------------------

    public object? Value(DependencyProperty dp) => Selection.GetPropertyValue(dp);

    public void Apply(DependencyProperty dp, object value)
    {
        Selection.ApplyPropertyValue(dp, value);
        Save();
        FormatChanged?.Invoke(this, EventArgs.Empty);
    }

    public bool HasDecoration(TextDecorationLocation where)
    {
        // A mixed selection returns no single collection, so it reads as false.
        return Value(Inline.TextDecorationsProperty) is TextDecorationCollection c && Has(c, where);
    }

    public void ToggleDecoration(TextDecorationLocation where)
    {
        // The new collection is rebuilt from both flags, so toggling one keeps the other: with
        // underline on and strike off, toggling strike gives both. A mixed selection reads as off
        // and is turned on throughout.
        bool was = HasDecoration(where);
        bool under = where == TextDecorationLocation.Underline ? !was : HasDecoration(TextDecorationLocation.Underline);
        bool strike = where == TextDecorationLocation.Strikethrough ? !was : HasDecoration(TextDecorationLocation.Strikethrough);

        var set = new TextDecorationCollection();
        if (under)
        {
            foreach (TextDecoration d in TextDecorations.Underline)
            {
                set.Add(d);
            }
        }

        if (strike)
        {
            foreach (TextDecoration d in TextDecorations.Strikethrough)
            {
                set.Add(d);
            }
        }

        Apply(Inline.TextDecorationsProperty, set);
    }

    public void ToggleScript(int script)
    {
        // Toggling the kind already in force returns to Baseline; the other kind replaces it.
        BaselineAlignment want = script > 0 ? BaselineAlignment.Superscript : BaselineAlignment.Subscript;
        object? now = Value(Inline.BaselineAlignmentProperty);

        // Toggling off sets Baseline.
        BaselineAlignment target = now is BaselineAlignment a && a == want
            ? BaselineAlignment.Baseline : want;

        // An empty selection: set the look the next typed text gets.
        if (Selection.IsEmpty)
        {
            bool wasScript = now is BaselineAlignment current && current != BaselineAlignment.Baseline;
            // Font size must follow the script state. A 10.56 DIP superscript has a full size of
            // 16, so switching to subscript keeps 10.56 and switching off gives 16. A mixed size
            // is left unchanged.
            if (Value(TextElement.FontSizeProperty) is double size)
            {
                double full = wasScript ? size / ScriptScale : size;
                Selection.ApplyPropertyValue(TextElement.FontSizeProperty, target == BaselineAlignment.Baseline ? full : full * ScriptScale);
            }

            Apply(Inline.BaselineAlignmentProperty, target);
            return;
        }

        // Selection-scoped: walk the selected runs, not the paragraphs whole, and scale each
        // from its own full size.
        TextPointer start = Selection.Start;
        TextPointer end = Selection.End;
        // All ranges are gathered before any is changed, because applying a property to part of a
        // run splits it. Each range keeps its run's full size, so a script run's size is divided
        // back by ScriptScale.
        var runs = new List<(TextPointer S, TextPointer E, double FS)>();
        foreach (Paragraph para in SelectedParagraphs())
        {
            foreach (Run run in RunsOf(para.Inlines))
            {
                // Each run is clipped to the selection; a run outside it gives an empty range and
                // is skipped.
                TextPointer s = run.ContentStart.CompareTo(start) < 0 ? start : run.ContentStart;
                TextPointer e = run.ContentEnd.CompareTo(end) > 0 ? end : run.ContentEnd;
                if (s.CompareTo(e) < 0)
                {
                    bool wasScript = run.BaselineAlignment is BaselineAlignment.Superscript or BaselineAlignment.Subscript;
                    runs.Add((s, e, wasScript ? run.FontSize / ScriptScale : run.FontSize));
                }
            }
        }

        bool toScript = target != BaselineAlignment.Baseline;
        foreach ((TextPointer s, TextPointer e, double fs) in runs)
        {
            var range = new TextRange(s, e);
            range.ApplyPropertyValue(Inline.BaselineAlignmentProperty, target);
            // Each range is scaled from its own full size, so mixed sizes in the selection stay in
            // proportion.
            range.ApplyPropertyValue(TextElement.FontSizeProperty, toScript ? fs * ScriptScale : fs);
        }

        Save();
        FormatChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Yields runs in document order, descending into spans and skipping other inline kinds. The
    /// children are copied before they are walked.
    /// </summary>
    static IEnumerable<Run> RunsOf(InlineCollection inlines)
    {
        foreach (Inline inline in inlines.ToList())
        {
            if (inline is Run r)
            {
                yield return r;
            }
            else if (inline is Span s)
            {
                foreach (Run nested in RunsOf(s.Inlines))
                {
                    yield return nested;
                }
            }
        }
    }

    /// <summary>Alignment, spacing and indent edit the WHOLE paragraph, so the change applies to
    /// every paragraph the selection touches.</summary>
    public void EditParagraphs(Func<NotePara, NotePara> change)
    {
        foreach (Paragraph para in SelectedParagraphs())
        {
            // The first inline's look sets any new line height. An empty paragraph uses the base
            // look.
            NoteChar? look = para.Inlines.FirstInline is Inline i ? CharOf(i, false, false, 0) : _base;
            ApplyPara(para, change(ParaOf(para)), look);
        }

        Save();
        FormatChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>Strip formatting, including the formatting of the whole box, not just what is
    /// selected: "clear" means put it back to the look the note opened with.</summary>
    public void ClearFormatting()
    {
        // The rebuilt document keeps only the text. Every character and paragraph look returns to
        // the ones recorded at load.
        NoteDoc reduced = NoteRichText.FromPlain(Current.PlainText, _base, _basePara);
        _loading = true;
        try
        {
            Document = ToFlow(reduced);
        }
        finally
        {
            _loading = false;
        }

        Save();
        FormatChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>What the ribbon should show for the caret rather than the last selection.</summary>
    public (NoteChar Char, NotePara Para) LookAtCaret()
    {
        // The character look comes from the element holding the caret start, or from its
        // paragraph. Underline and strike come from the selection, and script is always reported
        // as 0. Before and After are zeroed in the returned paragraph look.
        Paragraph? para = Selection.Start.Paragraph;
        TextElement? e = Selection.Start.Parent as TextElement ?? para;
        NoteChar character = e is null ? _base
            : CharOf(e, HasDecoration(TextDecorationLocation.Underline),
                HasDecoration(TextDecorationLocation.Strikethrough), 0);
        return (character, para is null ? _basePara : ParaOf(para) with { Before = 0, After = 0 });
    }
}
