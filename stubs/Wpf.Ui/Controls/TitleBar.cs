// Stands in for WPF-UI's Wpf.Ui.Controls.TitleBar.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>
/// The title strip of a window whose content fills its title bar area
/// (<see cref="FluentWindow.ExtendsContentIntoTitleBar"/>): shows <see cref="Title"/>, moves the
/// window when dragged, and holds the minimise, maximise and close buttons.
/// </summary>
public sealed class TitleBar : UserControl
{
    private readonly TextBlock _title = new() { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 0, 0, 0) };
    private readonly System.Windows.Controls.Button _minimize;
    private readonly System.Windows.Controls.Button _maximize;
    private readonly System.Windows.Controls.Button _close;

    /// <summary>Builds the strip: the title on the left, the buttons on the right.</summary>
    public TitleBar()
    {
        _minimize = CaptionButton(0xE921, w => w.WindowState = WindowState.Minimized);
        _maximize = CaptionButton(0xE922, ToggleMaximized);
        _close = CaptionButton(0xE8BB, w => w.Close());
        var strip = new DockPanel { Height = 32, Background = Brushes.Transparent };
        foreach (var button in new[] { _close, _maximize, _minimize })
        {
            DockPanel.SetDock(button, Dock.Right);
            strip.Children.Add(button);
        }
        strip.Children.Add(_title);
        Content = strip;
    }

    /// <summary>The text shown on the strip.</summary>
    public string? Title
    {
        get => _title.Text;
        set => _title.Text = value;
    }

    /// <summary>Whether the minimise button shows (it does by default).</summary>
    public bool ShowMinimize
    {
        get => _minimize.Visibility == Visibility.Visible;
        set => _minimize.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Whether the maximise button shows and a double-click maximises (by default it does).</summary>
    public bool ShowMaximize
    {
        get => _maximize.Visibility == Visibility.Visible;
        set => _maximize.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Whether the close button shows (it does by default).</summary>
    public bool ShowClose
    {
        get => _close.Visibility == Visibility.Visible;
        set => _close.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Dragging the strip moves the window; a double-click maximises or restores it.</summary>
    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        base.OnMouseLeftButtonDown(e);
        if (Window.GetWindow(this) is not { } window) return;
        if (e.ClickCount == 2 && ShowMaximize) ToggleMaximized(window);
        else if (e.ClickCount == 1) window.DragMove();
    }

    private static void ToggleMaximized(Window window) =>
        window.WindowState = window.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized;

    /// <summary>A flat button showing a Segoe caption glyph that acts on the owning window.</summary>
    private System.Windows.Controls.Button CaptionButton(int glyph, Action<Window> act)
    {
        var button = new System.Windows.Controls.Button
        {
            Content = char.ConvertFromUtf32(glyph),
            FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
            FontSize = 10,
            Width = 46,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Focusable = false,
        };
        button.SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
        button.Click += (_, _) =>
        {
            if (Window.GetWindow(this) is { } window) act(window);
        };
        return button;
    }
}
