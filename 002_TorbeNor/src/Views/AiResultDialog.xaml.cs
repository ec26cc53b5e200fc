/*
 * A window that shows a finished AI result under a title and lets the user copy it or close it.
 */
using System.Windows;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

/// <summary>A second window holding a finished AI result, with Copy.</summary>
public partial class AiResultDialog : FluentWindow
{
    public AiResultDialog(string title, string body)
    {
        InitializeComponent();
        Bar.Title = title;
        Title = title;
        Body.Text = body;
    }

    private void Copy_Click(object sender, RoutedEventArgs e)
    {
        // Clipboard failures, such as another process holding the clipboard, are ignored.
        try { Clipboard.SetText(Body.Text); }
        catch { }
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
}
