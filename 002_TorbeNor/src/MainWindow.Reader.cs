using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TorbeNor.Services;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TorbeNor;

/// <summary>
/// Reading: the full-screen reader, opening files again where they were left, and pinned pages
/// (kept with the file in <see cref="ReadingMarks"/>).
/// </summary>
public partial class MainWindow
{
    /// <summary>Segoe's pin and pinned glyphs (WPF-UI's symbols name neither).</summary>
    private const SymbolRegular PinGlyph = (SymbolRegular)0xE718, PinnedGlyph = (SymbolRegular)0xE840;

    /// <summary>Reads the document full screen from the page in view; closing it leaves the view on the page reached.</summary>
    private void Reader_Open(object sender, RoutedEventArgs e)
    {
        if (Doc is not { IsDocumentOpen: true } doc) return;
        var reader = new ReaderWindow(doc, doc.CurrentPage - 1) { Owner = this };
        reader.ShowDialog();
        if (Doc == doc) ScrollToPage(reader.PageIndex);
    }

    /// <summary>Files open again at the page they were left at, or at page one.</summary>
    private void Read_ToggleResume(object sender, RoutedEventArgs e)
    {
        var settings = AppSettings.Current;
        settings.ResumeReading = !settings.ResumeReading;
        settings.Save();
        ResumeToggle.IsChecked = settings.ResumeReading;
        if (Doc is { } doc) doc.Status = L(settings.ResumeReading ? "read.resume.on" : "read.resume.off");
    }

    /// <summary>Pins the current page of a saved file, or takes its pin away.</summary>
    private void Nav_TogglePin(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc) return;
        if (doc.FilePath is not { } path) { doc.Status = L("pin.unsaved"); return; }
        bool pinned = ReadingMarks.TogglePin(path, doc.CurrentPage);
        ReadingMarks.Save();
        ShowPinState();
        doc.Status = string.Format(L(pinned ? "pin.on" : "pin.off"), doc.CurrentPage);
    }

    /// <summary>The pinned pages, in a menu by the button pressed: one picked is gone to.</summary>
    private void Nav_PinList(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc) return;
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = PlacementMode.Top };
        foreach (int page in doc.FilePath is { } path ? ReadingMarks.Pins(path) : [])
            if (page <= doc.Pages.Count) menu.Items.Add(Mi(string.Format(L("pin.page"), page), () => ScrollToPage(page - 1)));
        if (menu.Items.Count == 0) menu.Items.Add(new MenuItem { Header = L("pin.none"), IsEnabled = false });
        menu.IsOpen = true;
    }

    /// <summary>The pin buttons in the ribbon and the status bar show whether the current page is pinned.</summary>
    private void ShowPinState()
    {
        bool pinned = Doc is { FilePath: { } path } doc && ReadingMarks.IsPinned(path, doc.CurrentPage);
        PinPageIcon.Symbol = RibbonPinIcon.Symbol = pinned ? PinnedGlyph : PinGlyph;
    }
}
