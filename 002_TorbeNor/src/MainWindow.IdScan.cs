using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// The ribbon's ID scan: the certified copy made in the ID scan window opens in a new tab, or goes after
/// the open document's pages; with electronic signing chosen, signing starts on its page.
/// </summary>
public partial class MainWindow
{
    private void Menu_IdScan(object sender, RoutedEventArgs e)
    {
        var open = Doc;
        var scan = new IdScanWindow(canAppend: open?.WorkingBytesSnapshot != null) { Owner = this };
        if (scan.ShowDialog() != true || scan.Pdf is not { } pdf) return;
        var doc = open;
        int first = 0;
        if (scan.AppendToOpen && open?.WorkingBytesSnapshot is { } bytes)
        {
            first = open.Pages.Count;
            open.ReplaceBytes(CopyLayout.Append(bytes, pdf));
            open.Status = string.Format(Loc.Instance["ids.added"], scan.PdfPages);
        }
        else doc = _shell.OpenNewFromBytes(pdf, Loc.Instance["ids.made"], Loc.Instance["ids.tab"]);
        if (doc == null || scan.EsignPage is not int page) return;
        ScrollToPage(first + page);
        Protect_Sign(this, new RoutedEventArgs());
    }
}
