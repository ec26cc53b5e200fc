// Stands in for WPF-UI's Wpf.Ui.Appearance.ApplicationTheme.
namespace Wpf.Ui.Appearance;

/// <summary>The theme the application's brushes follow.</summary>
public enum ApplicationTheme
{
    /// <summary>No theme applied yet.</summary>
    Unknown,

    /// <summary>Dark text on light surfaces.</summary>
    Light,

    /// <summary>Light text on dark surfaces.</summary>
    Dark,
}
