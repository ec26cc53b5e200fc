using Wpf.Ui.Appearance;
using Wpf.Ui.Controls;

namespace TorbeNor.Services;

/// <summary>
/// Applies light, dark, or follow-the-OS themes via Wpf.Ui.
///
/// Also the one place that maps the persisted <see cref="AppTheme"/> enum onto this
/// service's <see cref="Mode"/>, by name rather than by casting.
/// </summary>
public static class ThemeService
{
    public enum Mode { System, Light, Dark }

    public static Mode ModeFor(AppTheme theme) => theme switch
    {
        AppTheme.Light => Mode.Light,
        AppTheme.Dark => Mode.Dark,
        _ => Mode.System,
    };

    /// <summary>
    /// The window the OS theme is watched on when <see cref="Mode.System"/> is active.
    /// Set once at startup so <see cref="Apply"/> can turn the watch on and off as the
    /// user switches modes -- otherwise choosing "Follow system" and then an explicit
    /// "Dark" would leave the watcher still firing on the next OS theme change and
    /// overriding the explicit choice.
    /// </summary>
    private static System.Windows.Window? _window;

    public static void Initialize(System.Windows.Window window, Mode mode)
    {
        _window = window;
        // The window must be stored before Apply so that System mode can start watching it
        // straight away.
        Apply(mode);
    }

    public static void Apply(Mode mode)
    {
        switch (mode)
        {
            case Mode.Light:
                ApplicationThemeManager.Apply(ApplicationTheme.Light, WindowBackdropType.Mica, updateAccent: true);
                // The watcher is stopped after applying, so a pending OS change cannot replace the
                // explicit choice.
                StopWatchingTheOs();
                break;
            case Mode.Dark:
                ApplicationThemeManager.Apply(ApplicationTheme.Dark, WindowBackdropType.Mica, updateAccent: true);
                StopWatchingTheOs();
                break;
            case Mode.System:
            default:
                ApplicationThemeManager.ApplySystemTheme();
                // Before Initialize there is no window, and System mode only applies the OS theme
                // once, without following later changes.
                if (_window != null)
                    SystemThemeWatcher.Watch(_window, WindowBackdropType.Mica, updateAccent: true);
                break;
        }

        // Accent must be re-applied after every theme change (Wpf.Ui can reset resource entries).
        App.ApplyAccent(AppSettings.Current.AccentColor);

        // The adaptive brushes are re-derived from the theme that just applied, never set
        // once at startup -- otherwise switching to Dark leaves them Light.
        UpdateAdaptiveBrushes();
    }

    private static void StopWatchingTheOs()
    {
        if (_window == null) return;
        // Failing to unwatch must not stop the theme and brush updates below from running.
        try { SystemThemeWatcher.UnWatch(_window); } catch { /* never wedge the switch */ }
    }

    /// <summary>
    /// Recolours the brushes that depend on the current theme: the canvas behind the
    /// pages and the edge drawn round each page.
    /// </summary>
    private static void UpdateAdaptiveBrushes()
    {
        // This can be null outside a running WPF application, for example under tests.
        var app = System.Windows.Application.Current;
        if (app == null) return;

        var canvas = new System.Windows.Media.SolidColorBrush(
            IsDark ? System.Windows.Media.Color.FromRgb(0x2A, 0x2C, 0x31)
                   : System.Windows.Media.Color.FromRgb(0xC7, 0xCA, 0xD1));
        // Frozen brushes cannot be changed and may be shared across threads. A new brush replaces
        // the resource each time rather than being edited.
        canvas.Freeze();
        app.Resources["Brush.CanvasAdaptive"] = canvas;

        var edge = new System.Windows.Media.SolidColorBrush(
            IsDark ? System.Windows.Media.Color.FromRgb(0x14, 0x15, 0x18)
                   : System.Windows.Media.Color.FromRgb(0x9A, 0x9E, 0xA6));
        edge.Freeze();
        app.Resources["Brush.PageEdge"] = edge;
    }

    public static bool IsDark =>
        ApplicationThemeManager.GetAppTheme() == ApplicationTheme.Dark;

    /// <summary>
    /// From System mode this picks an explicit mode opposite to what the OS is currently showing,
    /// which ends the OS watch.
    /// </summary>
    public static void Toggle() => Apply(IsDark ? Mode.Light : Mode.Dark);
}
