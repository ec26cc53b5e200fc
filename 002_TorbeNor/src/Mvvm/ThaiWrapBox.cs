using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using TorbeNor.Services;

namespace TorbeNor.Mvvm;

/// <summary>
/// A text box that lets Thai wrap between words.
///
/// Thai is written without spaces, so WPF will not break a run of Thai letters
/// on its own. The box shows its text with zero-width spaces at the break
/// points, while the text without them is what is held and saved. The box keeps
/// its own undo history of the held text, steps the caret over the marks, and
/// copies and cuts without them.
/// </summary>
public static class ThaiWrapBox
{
    private const char Mark = '\u200B';

    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ThaiWrapBox),
            new PropertyMetadata(false, OnEnabledChanged));

    /// <summary>
    /// Replaceable so tests can capture copied text without the system clipboard.
    /// </summary>
    internal static System.Action<string> SetClipboard = text => Clipboard.SetText(text);

    public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);

#pragma warning disable WPF0055 // classic DependencyProperty.Register, not DependencyProperty<T>
    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
#pragma warning restore WPF0055

    private static readonly DependencyProperty StateProperty =
        DependencyProperty.RegisterAttached("WrapState", typeof(State), typeof(ThaiWrapBox));

    /// <summary>
    /// The box's state, made the first time anything needs it from the text the
    /// box holds then.
    /// </summary>
    private static State Of(TextBox box)
    {
        if (box.GetValue(StateProperty) is State existing)
            return existing;
        var fresh = new State { Held = ThaiWrap.Strip(box.Text) };
        box.SetValue(StateProperty, fresh);
        return fresh;
    }

    private static void OnEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not TextBox box)
            return;
        // Handlers are always removed first, so enabling twice never stacks a second set.
        box.TextChanged -= OnTextChanged;
        box.SelectionChanged -= OnSelectionChanged;
        box.GotKeyboardFocus -= OnFocus;
        CommandManager.RemovePreviewExecutedHandler(box, OnCommand);
        CommandManager.RemovePreviewCanExecuteHandler(box, OnCanCommand);
        if (!(bool)e.NewValue)
            return;

        // The box's own undo would restore the text with its marks; this class
        // keeps the history instead.
        box.IsUndoEnabled = false;
        // Builds the state now from the current text, so the first edit has a baseline to undo to.
        Of(box);
        box.TextChanged += OnTextChanged;
        box.SelectionChanged += OnSelectionChanged;
        box.GotKeyboardFocus += OnFocus;
        CommandManager.AddPreviewExecutedHandler(box, OnCommand);
        CommandManager.AddPreviewCanExecuteHandler(box, OnCanCommand);
    }

    /// <summary>Undo and Redo are available while the box's own history holds a step.</summary>
    private static void OnCanCommand(object sender, CanExecuteRoutedEventArgs e)
    {
        if (sender is not TextBox box)
            return;
        if (e.Command == ApplicationCommands.Undo)
        {
            e.CanExecute = Of(box).Undo.Count > 0;
            e.Handled = true;
        }
        else if (e.Command == ApplicationCommands.Redo)
        {
            e.CanExecute = Of(box).Redo.Count > 0;
            e.Handled = true;
        }
    }

    /// <summary>
    /// Focusing the box starts a fresh history from the text and caret it holds now.
    /// </summary>
    private static void OnFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not TextBox box)
            return;
        var st = Of(box);
        st.Undo.Clear();
        st.Redo.Clear();
        st.Held = ThaiWrap.Strip(box.Text);
        // Caret stored as a count of letters, not a shown index, because marks move as the text is
        // re-broken.
        st.HeldCaret = Letters(box.Text, box.CaretIndex);
    }

    /// <summary>How many typed characters the caret index stands past, marks not counted.</summary>
    internal static int Letters(string shown, int index)
    {
        int letters = 0;
        for (int i = 0; i < index && i < shown.Length; i++)
            if (shown[i] != Mark) letters++;
        return letters;
    }

    /// <summary>
    /// The index in the shown text just after the given number of typed
    /// characters, marks not counted.
    /// </summary>
    internal static int IndexAfter(string shown, int letters)
    {
        if (letters <= 0)
            return 0;
        int seen = 0;
        for (int i = 0; i < shown.Length; i++)
            if (shown[i] != Mark && ++seen == letters)
                return i + 1;
        return shown.Length;
    }

    /// <summary>
    /// The text the box holds without marks, the caret as a count of typed
    /// characters, and the undo and redo steps as (text, caret) pairs.
    /// </summary>
    private sealed class State
    {
        public int HeldCaret;
        /// <summary>
        /// Set while this class moves the caret or sets the text itself, so its own changes are not
        /// recorded as edits or re-settled.
        /// </summary>
        public bool Busy;
        public string Held = "";
        public readonly Stack<(string Text, int Caret)> Undo = new();
        public readonly Stack<(string Text, int Caret)> Redo = new();
    }

    /// <summary>
    /// Steps the caret over a mark for Right, Delete and Backspace; copies and
    /// cuts the selection without marks; and runs Undo and Redo on the box's own
    /// history, putting the caret where the undone change ends.
    /// </summary>
    private static void OnCommand(object sender, ExecutedRoutedEventArgs e)
    {
        if (sender is not TextBox box)
            return;
        var st = Of(box);
        string shown = box.Text;
        int c = box.CaretIndex;
        bool noSelection = box.SelectionLength == 0;

        // The caret is stepped past the mark and the command is not marked handled, so WPF still
        // runs it on the letter beyond.
        if ((e.Command == EditingCommands.MoveRightByCharacter || e.Command == EditingCommands.Delete)
            && noSelection && c < shown.Length && shown[c] == Mark)
        {
            st.Busy = true;
            try { box.Select(c + 1, 0); }
            finally { st.Busy = false; }
            return;
        }
        // Backspace likewise steps back over the mark, then deletes the letter before it.
        if (e.Command == EditingCommands.Backspace && noSelection && c > 0 && shown[c - 1] == Mark)
        {
            st.Busy = true;
            try { box.Select(c - 1, 0); }
            finally { st.Busy = false; }
            return;
        }

        if (e.Command == ApplicationCommands.Copy || e.Command == ApplicationCommands.Cut)
        {
            if (box.SelectionLength > 0)
            {
                // The clipboard gets the held text, never the break marks.
                SetClipboard(ThaiWrap.Strip(box.SelectedText));
                if (e.Command == ApplicationCommands.Cut && !box.IsReadOnly)
                    box.SelectedText = "";
            }
            // Handled even with no selection, so WPF's own copy never puts marks on the clipboard.
            e.Handled = true;
            return;
        }

        if (e.Command == ApplicationCommands.Undo || e.Command == ApplicationCommands.Redo)
        {
            var from = e.Command == ApplicationCommands.Undo ? st.Undo : st.Redo;
            var into = e.Command == ApplicationCommands.Undo ? st.Redo : st.Undo;
            if (from.Count > 0)
            {
                // The current text goes onto the opposite stack with the live caret, so undo and
                // redo mirror each other.
                into.Push((st.Held, Letters(box.Text, box.CaretIndex)));
                string next = from.Pop().Text;
                // The caret is placed from the difference, not the stored caret, so it lands where
                // the undone change was.
                int here = CaretAfterChange(st.Held, next);
                st.Held = next;
                st.HeldCaret = here;
                Show(box, st, next, here);
                // Pushes the restored text to the bound source, since Busy suppresses the
                // TextChanged that would otherwise do it.
                box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            }
            e.Handled = true;
        }
    }

    /// <summary>
    /// Where the caret goes after a change from one text to the other: the end
    /// of what changed, in the new text — past the shared start, before the
    /// shared end.
    /// </summary>
    internal static int CaretAfterChange(string from, string to)
    {
        int prefix = 0;
        while (prefix < from.Length && prefix < to.Length && from[prefix] == to[prefix])
            prefix++;
        int suffix = 0;
        // The suffix stops short of the shared prefix, so the two never overlap.
        while (suffix < from.Length - prefix && suffix < to.Length - prefix
            && from[^(suffix + 1)] == to[^(suffix + 1)])
            suffix++;
        // Example: "abcd" to "abXcd": prefix 2, suffix 2, caret 3, just after X.
        return to.Length - suffix;
    }

    /// <summary>Keeps the newest entries of the stack, dropping the oldest.</summary>
    private static void Trim(Stack<(string Text, int Caret)> stack, int keep)
    {
        // ToArray gives newest first, so pushing the first keep entries in reverse restores newest
        // on top.
        var kept = stack.ToArray();
        stack.Clear();
        for (int i = Math.Min(keep, kept.Length) - 1; i >= 0; i--)
            stack.Push(kept[i]);
    }

    /// <summary>
    /// A caret that comes to rest just after a mark is moved back before it.
    /// </summary>
    private static void OnSelectionChanged(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox box)
            return;
        var st = Of(box);
        if (!st.Busy)
            Settle(box, st);
    }

    /// <summary>Moves a caret standing just after a mark back before it.</summary>
    private static void Settle(TextBox box, State st)
    {
        int c = box.CaretIndex;
        // Only a bare caret is moved; a selection is left so selecting across marks still works.
        if (box.SelectionLength != 0 || c <= 0 || c > box.Text.Length || box.Text[c - 1] != Mark)
            return;
        st.Busy = true;
        try { box.Select(c - 1, 0); }
        finally { st.Busy = false; }
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box)
            return;
        var st = Of(box);
        if (st.Busy)
            return;

        string shown = box.Text;
        string held = ThaiWrap.Strip(shown);
        int caret = Letters(shown, box.CaretIndex);

        // A caret move or a re-broken text with the same letters records no undo step.
        if (!string.Equals(held, st.Held, StringComparison.Ordinal))
        {
            // A keystroke, a paste, a drop — anything that changed what the box
            // says — is one step: the text as it was, and where the writer was in
            // it.
            st.Undo.Push((st.Held, st.HeldCaret));
            // Above 500 steps the history is cut to the newest 400, so trimming happens once per
            // 100 edits, not every edit.
            if (st.Undo.Count > 500) Trim(st.Undo, 400);
            // A new edit discards any redo, as its steps no longer follow from this text.
            st.Redo.Clear();
            st.Held = held;
        }
        // Where the writer is, whether or not the text has just changed under
        // them — so the undo of the next change knows where to land.
        st.HeldCaret = caret;

        Show(box, st, held, caret);
        // The source gets the shown text; BreakableTextConverter on the binding is expected to
        // strip its marks.
        box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
    }

    /// <summary>
    /// Shows the held text with its break marks and puts the caret after the
    /// given number of typed characters; if the text already shows that way,
    /// only settles the caret.
    /// </summary>
    private static void Show(TextBox box, State st, string held, int caret)
    {
        string shown = ThaiWrap.Breakable(held);
        // If the marks already match, resetting Text would only jump the caret.
        if (string.Equals(shown, box.Text, StringComparison.Ordinal))
        {
            Settle(box, st);
            return;
        }

        st.Busy = true;
        try
        {
            box.Text = shown;
            // The caret is placed by letter count, since the marks before it may have moved.
            box.Select(IndexAfter(shown, caret), 0);
        }
        finally
        {
            st.Busy = false;
        }
    }
}

/// <summary>
/// Shows a field with its break marks so it can wrap, and gives it back
/// without them.
/// </summary>
public sealed class BreakableTextConverter : System.Windows.Data.IValueConverter
{
    public object? Convert(object? value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => ThaiWrap.Breakable(value as string);

    /// <summary>
    /// Saved values never carry break marks.
    /// </summary>
    public object ConvertBack(object? value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        => ThaiWrap.Strip(value as string);
}
