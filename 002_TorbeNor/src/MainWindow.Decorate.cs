using System.IO;
using System.Windows;
using System.Windows.Controls.Primitives;
using Microsoft.Win32;
using TorbeNor.Dialogs;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// Watermarks, headers, footers and page numbers; comparing two documents; compressing; PDF/A.
/// </summary>
public partial class MainWindow
{
    /// <summary>Adds a watermark to the pages chosen (an undoable change).</summary>
    private void Deco_Watermark(object sender, RoutedEventArgs e) => Decorate(sender, () =>
        ProGate.Require(ProFeature.WatermarkPro, this, Loc.Instance["wm.title"]) ? new WatermarkDialog(Doc!.WorkingBytesSnapshot!, false) : null);

    /// <summary>Lists the document's watermarks to remove them, and the saved presets.</summary>
    private void Deco_Manage(object sender, RoutedEventArgs e) => Decorate(sender, () => new WatermarkDialog(Doc!.WorkingBytesSnapshot!, true));

    /// <summary>Adds a header, a footer or page numbers, or removes them (an undoable change).</summary>
    private void Deco_Stamps(object sender, RoutedEventArgs e) => Decorate(sender, () =>
        ProGate.Require(ProFeature.PageStamp, this, Loc.Instance["ps.title"]) ? new PageStampDialog(Doc!.WorkingBytesSnapshot!) : null);

    /// <summary>Shows a decoration dialog over the document; what it changed (applied or removed) replaces the document's bytes.</summary>
    private void Decorate(object sender, Func<Window?> open)
    {
        try
        {
            var doc = Doc;
            if (doc?.WorkingBytesSnapshot == null || open() is not { } dialog) return;
            dialog.Owner = this;
            dialog.ShowDialog();
            var result = dialog is WatermarkDialog w ? w.Result : ((PageStampDialog)dialog).Result;
            if (result == null) return;
            doc.ReplaceBytes(result);
            doc.Status = dialog.Title;
        }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["wm.title"], ex.Message); }
        // The ribbon's toggles only show the dialog while it is open.
        finally { if (sender is ToggleButton toggle) toggle.IsChecked = false; }
    }

    /// <summary>
    /// Compares the document with another PDF, page by page: the other language's version beside
    /// it is offered first (Name_en.pdf for Name_th.pdf).
    /// </summary>
    private void Menu_Compare(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = doc?.WorkingBytesSnapshot;
        if (doc == null || bytes == null) return;
        var pick = new OpenFileDialog { Filter = "PDF (*.pdf)|*.pdf", Title = Loc.Instance["cmp.pick"] };
        var folder = Path.GetDirectoryName(doc.FilePath);
        if (Directory.Exists(folder))
        {
            pick.InitialDirectory = folder;
            if (ComparePairing.LanguageSibling(doc.FilePath, Directory.GetFiles(folder, "*.pdf")) is { } sibling)
                pick.FileName = Path.GetFileName(sibling);
        }
        if (pick.ShowDialog(this) != true) return;
        try
        {
            using (RibbonBusy(sender))
                new CompareWindow(bytes, Path.GetFileName(doc.FilePath), File.ReadAllBytes(pick.FileName), Path.GetFileName(pick.FileName))
                { Owner = this }.Show();
        }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["cmp.title"], ex.Message); }
    }

    /// <summary>
    /// Makes every page a JPEG picture (the resolution and quality of the settings), after saying
    /// what that takes away; the smaller copy opens in a new tab.
    /// </summary>
    private void Menu_Compress(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = CopyBytes(doc);
        if (doc == null || bytes == null) return;
        var t = Loc.Instance;
        try
        {
            var rows = HiddenInfo.Find(bytes).Select(i => new HiddenInfoDialog.Row(i.Type, i.Value))
                .Prepend(new HiddenInfoDialog.Row(t["compress.text"], t["compress.text.value"])).ToList();
            if (!HiddenInfoDialog.ConfirmRemoval(this, t["compress.intro"], rows, t["compress.go"])) return;
            byte[] smaller;
            using (RibbonBusy(sender))
                smaller = CompressService.Compress(bytes, AppSettings.Current.CompressDpi, AppSettings.Current.CompressQuality);
            if (smaller.Length >= bytes.Length)
            {
                SoldadexDialog.Info(t["compress.title"], t["compress.nogain"]);
                return;
            }
            _shell.OpenNewFromBytes(smaller, t["compress.done"], FileNaming.NameWithSuffix(doc.FilePath, t["compress.suffix"]));
            HiddenInfoDialog.ShowResult(this, rows,
                string.Format(t["compress.sizes"], bytes.Length / 1024, smaller.Length / 1024), t["compress.kept"]);
        }
        catch (Exception ex) { SoldadexDialog.Error(t["compress.title"], ex.Message); }
    }

    /// <summary>Checks the document against PDF/A and saves an archival copy.</summary>
    private void Menu_PdfA(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = CopyBytes(doc);
        if (doc == null || bytes == null) return;
        new PdfADialog(bytes, Path.GetFileNameWithoutExtension(doc.FilePath)) { Owner = this }.ShowDialog();
    }
}
