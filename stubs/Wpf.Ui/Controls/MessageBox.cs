// Stands in for WPF-UI's Wpf.Ui.Controls.MessageBox and MessageBoxResult.
namespace Wpf.Ui.Controls;

/// <summary>
/// The library's message box window. The editor only names it in using aliases
/// (<c>YesNo</c>, <c>SwMessageBox</c>) and calls no member of its own, so it is a plain window.
/// </summary>
public sealed class MessageBox : System.Windows.Window
{
}

/// <summary>Which button closed a <see cref="MessageBox"/>; named in a using alias only, no member read.</summary>
public enum MessageBoxResult
{
}
