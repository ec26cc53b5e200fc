using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// Offers a newer version: what it brings (the changelog's releases since this one, or else the
/// manifest's notes one a line). True when the user chose to update.
/// </summary>
public partial class UpdateOfferDialog : Wpf.Ui.Controls.FluentWindow
{
    public UpdateOfferDialog(string latest, string current, string notes, List<ChangeRelease>? items)
    {
        InitializeComponent();
        HeaderText.Text = string.Format(Loc.Instance["upd.offer.header"], latest, current);
        if (items is { Count: > 0 })
            Changes.Show(items, Loc.Instance.IsThai);
        else
            NoteList.ItemsSource = UpdateService.NoteLines(notes);
    }

    private void Update_Click(object sender, RoutedEventArgs e) => DialogClose.Finish(this, true);

    private void Later_Click(object sender, RoutedEventArgs e) => DialogClose.Finish(this, false);
}
