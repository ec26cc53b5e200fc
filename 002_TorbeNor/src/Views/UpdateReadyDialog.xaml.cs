using System.Windows;
using TorbeNor.Mvvm;

namespace TorbeNor.Views;

/// <summary>
/// The installer is downloaded and verified: install now (close, install, reopen), when the
/// program closes, or not at all. Closing the window is <see cref="Choice.Nothing"/>.
/// </summary>
public partial class UpdateReadyDialog : Wpf.Ui.Controls.FluentWindow
{
    public enum Choice { Nothing, Now, OnClose }

    public Choice Chosen { get; private set; } = Choice.Nothing;

    public UpdateReadyDialog(string version)
    {
        InitializeComponent();
        HeaderText.Text = string.Format(Loc.Instance["upd.ready.header"], version);
    }

    private void Pick(Choice choice)
    {
        Chosen = choice;
        DialogClose.Finish(this, choice != Choice.Nothing);
    }

    private void Now_Click(object sender, RoutedEventArgs e) => Pick(Choice.Now);

    private void OnClose_Click(object sender, RoutedEventArgs e) => Pick(Choice.OnClose);

    private void Nothing_Click(object sender, RoutedEventArgs e) => Pick(Choice.Nothing);
}
