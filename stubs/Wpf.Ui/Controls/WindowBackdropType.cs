// Stands in for WPF-UI's Wpf.Ui.Controls.WindowBackdropType.
namespace Wpf.Ui.Controls;

/// <summary>The system backdrop a window asks for.</summary>
public enum WindowBackdropType
{
    /// <summary>No backdrop: the window's own background (the default).</summary>
    None,

    /// <summary>The Mica backdrop of Windows 11.</summary>
    Mica,
}
