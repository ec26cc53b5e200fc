using System.Windows;

namespace TorbeNor.Views;

/// <summary>
/// Tolerant replacement for <see cref="Window.DialogResult"/> when a dialog is closed from a
/// handler that doesn't know whether it was opened modally (ShowDialog) or modelessly (Show).
///
/// Assigning DialogResult on a window that wasn't shown via ShowDialog throws "Window must be
/// created modally before DialogResult can be used". That exception is swallowed here, so a
/// modeless window is left as it is.
/// </summary>
internal static class DialogClose
{
    public static void Finish(this Window window, bool result)
    {
        // An unloaded window has no modal loop to end, so it returns without assigning.
        if (!window.IsLoaded) return;   // not (or no longer) loaded: leave DialogResult alone
        // The setter throws InvalidOperationException on a window opened with Show; catching it
        // lets one handler work for both modal and modeless windows.
        try { window.DialogResult = result; }
        catch (InvalidOperationException) { /* modeless: no modal loop to unwind */ }
    }
}
