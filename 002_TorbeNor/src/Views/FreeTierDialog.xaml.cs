/*
 * Code-behind for a window whose OK button just closes it.
 */
using System.Windows;

namespace TorbeNor.Views;

public partial class FreeTierDialog : Wpf.Ui.Controls.FluentWindow
{
    public FreeTierDialog()
    {
        InitializeComponent();
    }

    /// <summary>
    /// No DialogResult is set here, so ShowDialog returns false after OK.
    /// </summary>
    private void Ok_Click(object sender, RoutedEventArgs e) => Close();
}
