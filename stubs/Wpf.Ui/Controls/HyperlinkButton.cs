// Stands in for WPF-UI's Wpf.Ui.Controls.HyperlinkButton.
using System.Windows.Input;

namespace Wpf.Ui.Controls;

/// <summary>A button drawn as a link: no fill, accent text, a hand cursor. Its Click does the work.</summary>
public sealed class HyperlinkButton : Button
{
    /// <summary>Sets the link look.</summary>
    public HyperlinkButton()
    {
        Appearance = ControlAppearance.Transparent;
        SetResourceReference(ForegroundProperty, "AccentFillColorDefaultBrush");
        Cursor = Cursors.Hand;
    }
}
