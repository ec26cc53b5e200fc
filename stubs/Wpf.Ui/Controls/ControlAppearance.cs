// Stands in for WPF-UI's Wpf.Ui.Controls.ControlAppearance.
namespace Wpf.Ui.Controls;

/// <summary>How a <see cref="Button"/> is coloured.</summary>
public enum ControlAppearance
{
    /// <summary>The plain button look (the default).</summary>
    Secondary,

    /// <summary>Filled with the theme's accent colour, for the main action.</summary>
    Primary,

    /// <summary>No fill and no border until pointed at, for icon and toolbar buttons.</summary>
    Transparent,
}
