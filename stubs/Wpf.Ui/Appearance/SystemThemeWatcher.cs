// Stands in for WPF-UI's Wpf.Ui.Appearance.SystemThemeWatcher (Watch, UnWatch).
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using Wpf.Ui.Controls;

namespace Wpf.Ui.Appearance;

/// <summary>
/// Follows Windows' light/dark setting: while a window is watched, each change of the system
/// theme applies the matching application theme.
/// </summary>
public static class SystemThemeWatcher
{
    /// <summary>Windows sends this with "ImmersiveColorSet" when the light/dark setting changes.</summary>
    private const int WmSettingChange = 0x001A;

    private static readonly Dictionary<Window, HwndSourceHook> Hooks = new();

    /// <summary>Starts following the system theme through the window's messages; a second call for the same window does nothing.</summary>
    /// <param name="window">The window whose messages carry the change.</param>
    /// <param name="backdrop">Handed to <see cref="ApplicationThemeManager.Apply"/>.</param>
    /// <param name="updateAccent">Handed to <see cref="ApplicationThemeManager.Apply"/>.</param>
    public static void Watch(Window window, WindowBackdropType backdrop = WindowBackdropType.Mica, bool updateAccent = true)
    {
        if (Hooks.ContainsKey(window)) return;
        HwndSourceHook hook = (IntPtr _, int message, IntPtr _, IntPtr lParam, ref bool _) =>
        {
            if (message == WmSettingChange && lParam != IntPtr.Zero && Marshal.PtrToStringUni(lParam) == "ImmersiveColorSet")
                ApplicationThemeManager.Apply(ApplicationThemeManager.GetSystemTheme(), backdrop, updateAccent);
            return IntPtr.Zero;
        };
        Hooks[window] = hook;
        if (Source(window) is { } source) source.AddHook(hook);
        else window.SourceInitialized += (_, _) =>
        {
            // Unwatched before its handle existed: nothing to hook.
            if (Hooks.TryGetValue(window, out var current) && current == hook) Source(window)?.AddHook(hook);
        };
    }

    /// <summary>Stops following the system theme for the window.</summary>
    public static void UnWatch(Window window)
    {
        if (Hooks.Remove(window, out var hook)) Source(window)?.RemoveHook(hook);
    }

    private static HwndSource? Source(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        return handle == IntPtr.Zero ? null : HwndSource.FromHwnd(handle);
    }
}
