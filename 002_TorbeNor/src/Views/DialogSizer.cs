using System.Windows;

namespace TorbeNor.Views;

/// <summary>Keeps a dialog that sizes to its content inside the screen's work area.</summary>
internal static class DialogSizer
{
    /// <summary>Caps the height at the work area (its content then scrolls) and moves the window up when its bottom is off screen.</summary>
    public static void ClampHeight(Window window)
    {
        double room = SystemParameters.WorkArea.Height;
        window.MaxHeight = room;
        if (window.ActualHeight > room) window.Height = room;
        double bottom = SystemParameters.WorkArea.Bottom;
        if (window.Top + Math.Min(window.ActualHeight, room) > bottom)
            window.Top = Math.Max(SystemParameters.WorkArea.Top, bottom - Math.Min(window.ActualHeight, room));
    }
}
