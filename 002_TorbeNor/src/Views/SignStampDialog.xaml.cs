using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using TorbeNor.Services;
using Microsoft.Win32;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

/// <summary>
/// Picks a signature to stamp: one already saved, or a new one that is drawn,
/// typed in an installed font, or imported from an image.
/// </summary>
public partial class SignStampDialog : FluentWindow
{
    /// <summary>The file the caller should import.</summary>
    public string? SignaturePath { get; private set; }
}
