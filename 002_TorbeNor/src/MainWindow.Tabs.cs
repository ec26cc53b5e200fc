using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TorbeNor;

/// <summary>
/// The document tabs: their menu (copy the name or path, show the file, save, save as, move to a
/// window of its own, close), scrolling and dragging them, closing; a new blank document; undo and
/// redo; the ribbon's tab; printing.
/// </summary>
public partial class MainWindow
{
    /// <summary>The document whose tab the tab menu was opened on.</summary>
    private DocumentViewModel? _tabMenuDoc;

    /// <summary>The document a tab's button (or anything inside a tab) stands for.</summary>
    private static DocumentViewModel? DocAt(object? source) =>
        ((source as FrameworkElement)?.DataContext ?? (source as FrameworkContentElement)?.DataContext) as DocumentViewModel;

    /// <summary>The document the tab menu acts on.</summary>
    private DocumentViewModel? TabMenuDoc => _tabMenuDoc != null && _shell.Documents.Contains(_tabMenuDoc) ? _tabMenuDoc : Doc;

    // ---- the tab menu / เมนูของแท็บ ----

    /// <summary>The rows say what they do, and those that cannot act on this tab are off.</summary>
    private void TabMenu_Opened(object sender, RoutedEventArgs e)
    {
        if (sender is not ContextMenu menu) return;
        if (TabMenuDoc is not { } doc) { menu.IsOpen = false; return; }
        bool onDisk = doc.FilePath != null, file = doc.StampDesign == null, others = _shell.Documents.Count > 1;
        var rows = new (SymbolRegular Icon, string Key, bool Enabled)[]
        {
            (SymbolRegular.Copy24, "tab.copyname", true), (SymbolRegular.Copy24, "tab.copystem", true),
            (SymbolRegular.Copy24, "tab.copypath", onDisk), (SymbolRegular.Open24, "tab.reveal", onDisk),
            (SymbolRegular.Open24, "tab.openfolder", onDisk), (SymbolRegular.Save24, "tab.save", file && doc.NeedsSaving),
            (SymbolRegular.Save24, "tab.saveas", file), (SymbolRegular.TabDesktopImage24, "tab.tearoff", others),
            (SymbolRegular.Dismiss24, "tab.close", true), (SymbolRegular.Dismiss24, "tab.closeothers", others),
            (SymbolRegular.Dismiss24, "tab.closeall", true),
        };
        var items = menu.Items.OfType<MenuItem>().ToList();
        for (int i = 0; i < Math.Min(rows.Length, items.Count); i++)
        {
            MenuIcon.With(items[i], rows[i].Icon).Header = L(rows[i].Key);
            items[i].IsEnabled = rows[i].Enabled;
        }
    }

    private void TabCtx_CopyName(object sender, RoutedEventArgs e) { if (TabMenuDoc is { } d) CopyToClipboard(d.Title); }

    private void TabCtx_CopyStem(object sender, RoutedEventArgs e) { if (TabMenuDoc is { } d) CopyToClipboard(Path.GetFileNameWithoutExtension(d.Title)); }

    private void TabCtx_CopyPath(object sender, RoutedEventArgs e) { if (TabMenuDoc?.FilePath is { } p) CopyToClipboard(p); }

    private void TabCtx_Reveal(object sender, RoutedEventArgs e) { if (TabMenuDoc?.FilePath is { } p) AfterExport.Reveal(p); }

    private void TabCtx_OpenFolder(object sender, RoutedEventArgs e)
    {
        if (Path.GetDirectoryName(TabMenuDoc?.FilePath) is { } folder) AfterExport.OpenFolder(folder);
    }

    private void TabCtx_Save(object sender, RoutedEventArgs e) { if (TabMenuDoc is { } d) SaveDocument(d, false); }

    private void TabCtx_SaveAs(object sender, RoutedEventArgs e) { if (TabMenuDoc is { } d) SaveDocument(d, true); }

    private void TabCtx_Close(object sender, RoutedEventArgs e) => _shell.CloseTab(TabMenuDoc);

    private void TabCtx_CloseOthers(object sender, RoutedEventArgs e)
    {
        if (TabMenuDoc is not { } keep) return;
        foreach (var doc in _shell.Documents.Where(d => d != keep).ToList())
            if (!_shell.CloseTab(doc)) return;
    }

    private void TabCtx_CloseAll(object sender, RoutedEventArgs e) => CloseAllTabs();

    /// <summary>The tab moves, unsaved changes and all, into a new window of its own.</summary>
    private void TabCtx_TearOff(object sender, RoutedEventArgs e)
    {
        if (TabMenuDoc is not { } doc || _shell.Documents.Count < 2) return;
        var window = new MainWindow { Left = Left + 40, Top = Top + 40, Width = Width, Height = Height };
        Release(doc);
        window.Adopt(doc, 0);
        window.Show();
    }

    /// <summary>Lets go of a document without closing it (it goes to another window); the tab beside it comes to the front.</summary>
    private void Release(DocumentViewModel doc)
    {
        int at = _shell.Documents.IndexOf(doc);
        if (at < 0) return;
        _shell.Documents.RemoveAt(at);
        if (_shell.ActiveDocument == doc)
            _shell.ActiveDocument = _shell.Documents.Count == 0 ? null : _shell.Documents[Math.Min(at, _shell.Documents.Count - 1)];
    }

    /// <summary>Takes a document from another window as a tab at <paramref name="index"/>, in front.</summary>
    private void Adopt(DocumentViewModel doc, int index)
    {
        _shell.Documents.Insert(Math.Clamp(index, 0, _shell.Documents.Count), doc);
        _shell.ActiveDocument = doc;
    }

    // ---- saving and closing / บันทึกและปิด ----

    /// <summary>
    /// Saves the document to its own file, or - with <paramref name="askWhere"/>, or never saved -
    /// where the user chooses, the writing shown in the save-progress window. False when it was
    /// not saved.
    /// </summary>
    private bool SaveDocument(DocumentViewModel doc, bool askWhere)
    {
        FlushEdit();
        if (!askWhere && doc.FilePath != null) return _shell.Save(doc);
        var dialog = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = Path.ChangeExtension(doc.Title, ".pdf"),
            InitialDirectory = Path.GetDirectoryName(doc.FilePath) ?? doc.SuggestedFolder ?? Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
        };
        if (dialog.ShowDialog(this) != true) return false;
        string path = dialog.FileName, name = Path.GetFileName(path);
        // The comments' pictures are drawn by WPF, which wants a thread of its own (STA), not the pool's the window writes on.
        var progress = new SaveProgressDialog(() => StaThread.Run(doc.BytesToSave).GetAwaiter().GetResult(), path, name) { Owner = this };
        progress.ShowDialog();
        if (progress.Error != null || progress.Bytes == null)
        {
            SoldadexDialog.Error(L("doc.save.title"), string.Format(L("doc.save.failed"), name), progress.Error?.Message);
            return false;
        }
        doc.TakeSavedFile(path, progress.Bytes);
        doc.Status = string.Format(L("doc.saved"), name);
        return true;
    }

    /// <summary>
    /// What saving <paramref name="doc"/> would write (<see cref="DocumentViewModel.BytesToSave"/>), for a copy
    /// made of it; null when there is no document, or (after saying why) when it cannot be written.
    /// </summary>
    private static byte[]? CopyBytes(DocumentViewModel? doc)
    {
        try { return doc?.BytesToSave(); }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            SoldadexDialog.Error(L("doc.save.title"), string.Format(L("doc.save.failed"), doc!.Title), e.Message);
            return null;
        }
    }

    /// <summary>Closes every tab, stopping at one the user keeps open.</summary>
    private void CloseAllTabs()
    {
        foreach (var doc in _shell.Documents.ToList())
            if (!_shell.CloseTab(doc)) return;
    }

    private void Menu_CloseTab(object sender, RoutedEventArgs e) => _shell.CloseTab(Doc);

    private void Menu_CloseAll(object sender, RoutedEventArgs e) => CloseAllTabs();

    /// <summary>A new document of blank pages, of the size, orientation and number chosen, in a tab of its own.</summary>
    private void Menu_NewDocument(object sender, RoutedEventArgs e)
    {
        var dialog = new NewDocumentDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;
        var pdf = BlankDocument.Create(dialog.WidthMm, dialog.HeightMm, dialog.Landscape, dialog.Pages);
        int number = 1;
        while (_shell.Documents.Any(d => d.Title == string.Format(L("doc.new.name"), number))) number++;
        _shell.OpenNewFromBytes(pdf, string.Format(L("doc.new.made"), dialog.Pages), string.Format(L("doc.new.name"), number));
    }

    // ---- undo and redo / ย้อนกลับและทำซ้ำ ----

    private void Menu_Undo(object sender, RoutedEventArgs e) => StepHistory(undo: true);

    private void Menu_Redo(object sender, RoutedEventArgs e) => StepHistory(undo: false);

    /// <summary>
    /// A step back or forward in the document's history, a text edit under way taken as a step
    /// first. The comments come back as copies, so nothing stays selected.
    /// </summary>
    private void StepHistory(bool undo)
    {
        if (Doc is not { } doc) return;
        FlushEdit();
        if (!(undo ? doc.Undo() : doc.Redo())) return;
        DropFieldPick();
        _selectedAnn = null;
        _selectedAnnPage = null;
        _selConnPoint = null;
        _extraSel.Clear();
        doc.CommentSelectionCount = 0;
        PropsPanel.ShowAnnotation(null, doc);
    }

    // ---- the ribbon / ริบบอน ----

    /// <summary>
    /// The Edit tab takes up the text tool, so the page's text can be edited; leaving it, a text
    /// edit under way is kept and the tool held before comes back. Selections inside the ribbon's
    /// own lists pass by.
    /// </summary>
    private void Ribbon_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!ReferenceEquals(e.OriginalSource, Ribbon) || Doc is not { } doc) return;
        if (e.RemovedItems.Contains(FormDesignTab)) EndFieldDesign();
        if (e.RemovedItems.Contains(EditTab))
        {
            FlushEdit();
            if (doc.ActiveTool == ToolMode.EditText) doc.ActiveTool = _lastTool;
        }
        if (e.AddedItems.Contains(EditTab) && PdfRenderService.SupportsTextEditing && doc.ActiveTool != ToolMode.EditText)
        {
            _lastTool = doc.ActiveTool;
            doc.ActiveTool = ToolMode.EditText;
        }
    }

    // ---- the tab strip / แถบแท็บ ----

    private void TabScroll_Left(object sender, RoutedEventArgs e) => TabScroll.ScrollToHorizontalOffset(Math.Max(0, TabScroll.HorizontalOffset - TabStep));

    private void TabScroll_Right(object sender, RoutedEventArgs e) => TabScroll.ScrollToHorizontalOffset(Math.Min(TabScroll.ScrollableWidth, TabScroll.HorizontalOffset + TabStep));

    /// <summary>The wheel over the tabs scrolls them sideways.</summary>
    private void TabStrip_Wheel(object sender, MouseWheelEventArgs e)
    {
        if (TabScroll.ScrollableWidth <= 0) return;
        TabScroll.ScrollToHorizontalOffset(Math.Clamp(TabScroll.HorizontalOffset - Math.Sign(e.Delta) * TabStep, 0, TabScroll.ScrollableWidth));
        e.Handled = true;
    }

    /// <summary>The arrows show while the tabs overflow, each on while there is more its way; a tab added or closed brings the one in front into view.</summary>
    private void TabScroll_Changed(object sender, ScrollChangedEventArgs e)
    {
        UpdateTabArrows();
        if (e.ExtentWidthChange != 0) BringActiveTabIntoView();
    }

    private void TabStrip_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        UpdateTabArrows();
        BringActiveTabIntoView();
    }

    private void UpdateTabArrows()
    {
        var shown = TabScroll.ScrollableWidth > 0 ? Visibility.Visible : Visibility.Collapsed;
        TabLeft.Visibility = TabRight.Visibility = shown;
        TabLeft.IsEnabled = TabScroll.HorizontalOffset > 0;
        TabRight.IsEnabled = TabScroll.HorizontalOffset < TabScroll.ScrollableWidth;
    }

    private void BringActiveTabIntoView()
    {
        if (Doc != null && TabStrip.ItemContainerGenerator.ContainerFromItem(Doc) is FrameworkElement tab) tab.BringIntoView();
    }

    /// <summary>Where among the tabs a drop at the pointer goes: before the tab whose left half it is over.</summary>
    private int TabIndexAt(DragEventArgs e)
    {
        for (int i = 0; i < TabStrip.Items.Count; i++)
            if (TabStrip.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement tab && e.GetPosition(tab).X < tab.ActualWidth / 2)
                return i;
        return TabStrip.Items.Count;
    }

    private void TabStrip_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(TabDragFormat) && s_tabDragPayload != null) e.Effects = DragDropEffects.Move;
        else if (DroppedFiles(e).Count > 0) e.Effects = DragDropEffects.Copy;
        else return;
        e.Handled = true;
    }

    /// <summary>A tab dropped on the strip goes where it was dropped; files dropped there open as tabs in that place.</summary>
    private async void TabStrip_Drop(object sender, DragEventArgs e)
    {
        int at = TabIndexAt(e);
        if (TakeDraggedTab(e, at)) return;
        var files = DroppedFiles(e);
        if (files.Count == 0) return;
        e.Handled = true;
        var before = _shell.Documents.ToList();
        await OpenFiles(files);
        foreach (var doc in _shell.Documents.Except(before).ToList())
            _shell.Documents.Move(_shell.Documents.IndexOf(doc), Math.Min(at++, _shell.Documents.Count - 1));
    }

    /// <summary>
    /// A tab dragged (from this window or another) and dropped here: it takes place
    /// <paramref name="at"/> among this window's tabs; with -1, one from another window goes last
    /// and one of this window stays. False when no tab is being dragged.
    /// </summary>
    private bool TakeDraggedTab(DragEventArgs e, int at)
    {
        if (!e.Data.GetDataPresent(TabDragFormat) || s_tabDragPayload is not { } doc) return false;
        e.Handled = true;
        int now = _shell.Documents.IndexOf(doc);
        if (now >= 0 && at >= 0)
        {
            _shell.Documents.Move(now, Math.Clamp(at > now ? at - 1 : at, 0, _shell.Documents.Count - 1));
            _shell.ActiveDocument = doc;
            return true;
        }
        if (now >= 0) return true;
        if (Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault(w => w._shell.Documents.Contains(doc)) is not { } from) return true;
        from.Release(doc);
        Adopt(doc, at < 0 ? _shell.Documents.Count : at);
        Activate();
        return true;
    }

    /// <summary>A press on a tab may start dragging it.</summary>
    private void TabStrip_PressForDrag(object sender, MouseButtonEventArgs e)
    {
        _tabDragDoc = DocAt(e.OriginalSource);
        _tabDragStart = _tabDragDoc == null ? null : e.GetPosition(TabStrip);
    }

    /// <summary>Moved far enough with the button held, the tab is dragged: to another place on the strip, or to another window.</summary>
    private void TabStrip_DragTab(object sender, MouseEventArgs e)
    {
        if (_tabDragging || _tabDragDoc is not { } doc || _tabDragStart is not { } start || e.LeftButton != MouseButtonState.Pressed) return;
        var moved = e.GetPosition(TabStrip) - start;
        if (Math.Abs(moved.X) < SystemParameters.MinimumHorizontalDragDistance && Math.Abs(moved.Y) < SystemParameters.MinimumVerticalDragDistance) return;
        _tabDragging = true;
        s_tabDragPayload = doc;
        try { DragDrop.DoDragDrop(TabStrip, new DataObject(TabDragFormat, doc.Title), DragDropEffects.Move); }
        finally
        {
            s_tabDragPayload = null;
            _tabDragging = false;
            _tabDragDoc = null;
            _tabDragStart = null;
        }
    }

    // ---- printing / การพิมพ์ ----

    /// <summary>Prints the document, every page offered.</summary>
    private void Menu_Print(object sender, RoutedEventArgs e)
    {
        if (Doc is { } doc) Print(doc, Enumerable.Range(0, doc.Pages.Count).ToList());
    }

    /// <summary>Prints the pages chosen among the thumbnails (the one right-clicked when none is).</summary>
    private void ThumbCtx_Print(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc) return;
        var pages = ThumbList.SelectedItems.OfType<PageViewModel>().Select(p => p.Index).Order().ToList();
        Print(doc, pages.Count > 0 ? pages : [doc.CurrentPage - 1]);
    }

    /// <summary>The print window: its preview and the printer are fed the pages as they print, the comments painted in or left out.</summary>
    private void Print(DocumentViewModel doc, IReadOnlyList<int> pages)
    {
        FlushEdit();
        new PrintPreviewDialog(comments => comments ? doc.Flattened(printing: true) : doc.WorkingBytesSnapshot,
            doc.Title, doc.Pages.Count, pages) { Owner = this }.ShowDialog();
    }
}
