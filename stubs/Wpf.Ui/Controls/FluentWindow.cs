// Stands in for WPF-UI's Wpf.Ui.Controls.FluentWindow.
using System.Windows;
using System.Windows.Shell;

namespace Wpf.Ui.Controls;

/// <summary>
/// A window painted with the theme's brushes that can hand its title bar area to its own
/// content (a <see cref="TitleBar"/>).
/// </summary>
public class FluentWindow : Window
{
    private bool _extendsContentIntoTitleBar;

    /// <summary>Paints the window with the current theme's background and text brushes.</summary>
    public FluentWindow()
    {
        SetResourceReference(BackgroundProperty, "ApplicationBackgroundBrush");
        SetResourceReference(ForegroundProperty, "TextFillColorPrimaryBrush");
    }

    /// <summary>
    /// True drops the system caption and frame so that the content fills the whole window; a
    /// <see cref="TitleBar"/> in the content then shows the title, moves the window and holds
    /// its buttons.
    /// </summary>
    public bool ExtendsContentIntoTitleBar
    {
        get => _extendsContentIntoTitleBar;
        set
        {
            _extendsContentIntoTitleBar = value;
            WindowChrome.SetWindowChrome(this, value
                ? new WindowChrome
                {
                    CaptionHeight = 0,
                    GlassFrameThickness = new Thickness(0),
                    ResizeBorderThickness = SystemParameters.WindowResizeBorderThickness,
                    UseAeroCaptionButtons = false,
                }
                : null);
        }
    }

    /// <summary>
    /// The system backdrop asked for. The stand-in draws the theme's solid background under
    /// every backdrop, as the library does where the system offers none.
    /// </summary>
    public WindowBackdropType WindowBackdropType { get; set; }
}
