using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using TorbeNor.Services;

namespace TorbeNor.Mvvm;

/// <summary>
/// A text box for Thai: a combining mark typed where it would repeat the mark
/// before the caret is dropped, and the text is kept normalised as it changes.
/// </summary>
public static class ThaiInputBox
{
    public static readonly DependencyProperty EnabledProperty =
        DependencyProperty.RegisterAttached("Enabled", typeof(bool), typeof(ThaiInputBox),
            new PropertyMetadata(false, OnEnabledChanged));

    public static void SetEnabled(DependencyObject o, bool v) => o.SetValue(EnabledProperty, v);

#pragma warning disable WPF0055 // classic DependencyProperty.Register, not DependencyProperty<T>
    public static bool GetEnabled(DependencyObject o) => (bool)o.GetValue(EnabledProperty);
#pragma warning restore WPF0055

    private static void OnEnabledChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        if (o is not TextBox box)
            return;
        if ((bool)e.NewValue)
            Attach(box);
        else
            Detach(box);
    }

    /// <summary>Idempotent — switched on again, it does not stack a second handler.</summary>
    public static void Attach(TextBox box)
    {
        Detach(box);
        box.PreviewTextInput += OnTextInput;
        box.TextChanged += OnTextChanged;
    }

    /// <summary>Switched off, the box goes back to writing what it is told.</summary>
    public static void Detach(TextBox box)
    {
        box.PreviewTextInput -= OnTextInput;
        box.TextChanged -= OnTextChanged;
    }

    private static void OnTextInput(object sender, TextCompositionEventArgs e)
    {
        // Only single typed characters are checked; pastes and IME compositions of several
        // characters pass through.
        if (sender is not TextBox box || e.Text.Length != 1)
            return;
        char key = e.Text[0];
        if (!ThaiText.IsCombining(key))
            return;

        int at = box.SelectionStart;
        // With a selection the mark replaces text, and at the start there is no mark before it, so
        // neither can repeat.
        if (box.SelectionLength > 0 || at <= 0)
            return;

        // Only the text before the caret decides, so a mark typed mid-word is judged by what
        // precedes it.
        if (ThaiText.WouldRepeatAMark(box.Text[..at], key))
            e.Handled = true;
    }

    private static void OnTextChanged(object sender, TextChangedEventArgs e)
    {
        if (sender is not TextBox box)
            return;
        string before = box.Text;
        string after = ThaiText.Normalise(before);
        if (string.Equals(before, after, StringComparison.Ordinal))
            return;

        // Shift the caret by what the text gained or lost, kept inside the text.
        int caret = box.SelectionStart;
        // Detached while the text is replaced, so setting Text does not run this handler again.
        Detach(box);
        try
        {
            box.Text = after;
            // Example: caret 5, text shrinks from 10 to 9 by a dropped mark, so the caret goes to
            // 4; the clamp keeps it within 0..9.
            box.SelectionStart = Math.Clamp(caret + (after.Length - before.Length), 0, after.Length);
            box.SelectionLength = 0;
        }
        finally
        {
            // In finally so an exception cannot leave the box without its handlers.
            Attach(box);
        }
    }
}
