/*
 * Attached property that gives an element keyboard focus when its value turns true, deferring the
 * focus call through the element's dispatcher at Input priority.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace TorbeNor.Mvvm;

public static class FocusBehavior
{
    public static readonly DependencyProperty FocusWhenTrueProperty =
        DependencyProperty.RegisterAttached(
            "FocusWhenTrue",
            typeof(bool),
            typeof(FocusBehavior),
            new PropertyMetadata(false, OnChanged));

    public static void SetFocusWhenTrue(DependencyObject o, bool value) =>
        o.SetValue(FocusWhenTrueProperty, value);

    public static bool GetFocusWhenTrue(DependencyObject o) =>
        (bool)o.GetValue(FocusWhenTrueProperty);

    private static void OnChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
    {
        // Only a change to true on a FrameworkElement acts; setting true twice raises no second
        // change, so the value must go back to false before it can refocus.
        if (e.NewValue is not bool v || !v || o is not FrameworkElement fe)
            return;

        // schedule focus after bindings arrive
        fe.Dispatcher.BeginInvoke(
            new Action(() =>
            {
                fe.Focus();
                Keyboard.Focus(fe);

                // TextBoxes get the caret at the end of their text, or at 0 when Text is null.
                if (fe is TextBox tb)
                    tb.CaretIndex = tb.Text?.Length ?? 0;
            }),
            DispatcherPriority.Input);
    }
}
