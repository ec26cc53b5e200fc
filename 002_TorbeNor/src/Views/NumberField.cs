using System.Globalization;
using System.Windows;
using System.Windows.Input;

namespace TorbeNor.Views;

/// <summary>
/// A small box for one number with its unit after it ("0.8 mm"). What is typed counts when Enter is
/// pressed or the box is left: the number is kept within <see cref="Minimum"/> and
/// <see cref="Maximum"/>, shown again with its unit, and <see cref="Committed"/> is raised. Esc
/// puts back the number shown before; ↑/↓ and the wheel step it by <see cref="Step"/>.
/// </summary>
public sealed class NumberField : System.Windows.Controls.TextBox
{
    private double _value;
    private string _suffix = "";

    public NumberField()
    {
        MinWidth = 56;
        VerticalContentAlignment = VerticalAlignment.Center;
        PreviewKeyDown += (_, e) =>
        {
            switch (e.Key)
            {
                case Key.Enter: Commit(); break;
                case Key.Escape: Show(); break;
                case Key.Up or Key.Down: StepBy(e.Key == Key.Up ? 1 : -1); break;
                default: return;
            }
            e.Handled = true;
        };
        PreviewMouseWheel += (_, e) =>
        {
            if (!IsKeyboardFocusWithin) return;
            StepBy(Math.Sign(e.Delta));
            e.Handled = true;
        };
        LostKeyboardFocus += (_, _) => Commit();
        Show();
    }

    /// <summary>Raised when a typed number has been taken.</summary>
    public event RoutedEventHandler? Committed;

    /// <summary>The number shown; setting it only shows it.</summary>
    public double Value
    {
        get => _value;
        set
        {
            _value = Math.Clamp(value, Minimum, Maximum);
            Show();
        }
    }

    /// <summary>The unit written after the number, or empty.</summary>
    public string Suffix
    {
        get => _suffix;
        set
        {
            _suffix = value ?? "";
            Show();
        }
    }

    public double Minimum { get; set; } = double.MinValue;
    public double Maximum { get; set; } = double.MaxValue;

    /// <summary>What ↑/↓ and a notch of the wheel add or take away.</summary>
    public double Step { get; set; } = 1;

    /// <summary>Steps the number up (1) or down (−1) and takes it.</summary>
    private void StepBy(int notches)
    {
        Value += notches * Step;
        Committed?.Invoke(this, new RoutedEventArgs());
    }

    private void Show() => Text = _value.ToString("0.##", CultureInfo.CurrentCulture) + (_suffix.Length > 0 ? " " + _suffix : "");

    private void Commit()
    {
        // Only the number is read: the unit, spaces and anything after the digits are ignored.
        string typed = new(Text.Trim().TakeWhile(c => char.IsDigit(c) || c is '.' or ',' or '-' or '+').ToArray());
        if (double.TryParse(typed, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
            || double.TryParse(typed, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
        {
            Value = v;
            Committed?.Invoke(this, new RoutedEventArgs());
        }
        else Show();
    }
}
