/*
 * Routes the main window's key presses to shortcuts. Window_PreviewKeyDown first drops keys owned
 * by a text box, the fill box, the bookmarks panel or the thumbnail list, then sets e.Handled from
 * Shortcut's answer. Shortcut tries three switches in turn: keys that work with no document, keys
 * that need an open document (after FormKey has had first pick), and bare keys that apply only
 * while nothing is being placed elsewhere. Within a switch the first matching case wins, so the
 * order of cases sharing a key decides what it does. SelectAllOnPage and StepComment work on the
 * selected comment's page, or else the current page, through Pickable's list.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// The window's keyboard shortcuts: those the shortcuts list (<see cref="ShortcutsDialog"/>) and
/// the menus name, each sent to the handler or helper that does the job. Keys typed into a text
/// box (but F3 in the search box), and the thumbnails' and the bookmarks' own keys, are left to them.
/// </summary>
public partial class MainWindow
{
    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        var focused = Keyboard.FocusedElement as DependencyObject;
        // F3 goes on through the hits while the search box is being typed in.
        if ((focused is TextBoxBase && !(e.Key == Key.F3 && focused == SearchBox)) || IsInside(focused, _fillBox) || BookmarksPanelHasKey(e)) return;
        // A lone Ctrl or Shift shows the connection points; Shortcut matches no case for these
        // keys, so they still go on to the focused control.
        if (e.Key is Key.LeftCtrl or Key.RightCtrl or Key.LeftShift or Key.RightShift) ShowConnPoints();
        bool thumbs = IsInside(focused, ThumbList);
        // The thumbnail list handles these keys itself, so they leave here unhandled.
        if (thumbs && e.Key is Key.Enter or Key.Escape or Key.Delete or Key.A or Key.Tab) return;
        e.Handled = Shortcut(e.Key, Keyboard.Modifiers, thumbs, focused);
    }

    /// <summary>Does what the key names; false when it names nothing here (the key goes on as usual).</summary>
    private bool Shortcut(Key key, ModifierKeys mods, bool thumbs, DependencyObject? focused)
    {
        // Every flag but anyCtrl compares the exact set of modifiers, so ctrl is false while Shift
        // is also held; anyCtrl tests only the Ctrl bit, so the zoom keys also work with
        // Ctrl+Shift.
        bool none = mods == ModifierKeys.None, shift = mods == ModifierKeys.Shift, ctrl = mods == ModifierKeys.Control,
            ctrlShift = mods == (ModifierKeys.Control | ModifierKeys.Shift), anyCtrl = (mods & ModifierKeys.Control) != 0;
        var doc = Doc;
        var e = new RoutedEventArgs();
        switch (key)
        {
            // files, tabs, undo / ไฟล์ แท็บ เลิกทำ
            case Key.O when ctrl:
                var pick = new OpenFileDialog { Filter = InsertFiles.Filter, Multiselect = true, Title = L("doc.open.title") };
                // The returned task is discarded, so the files open while the key handler returns.
                if (pick.ShowDialog(this) == true) _ = OpenFiles(pick.FileNames);
                return true;
            case Key.N when ctrl: Menu_NewDocument(this, e); return true;
            // With no document, Ctrl+S matches no case in any switch, so Shortcut returns false.
            case Key.S when ctrl && doc != null: SaveDocument(doc, false); return true;
            case Key.P when ctrl: Menu_Print(this, e); return true;
            case Key.W when ctrl: Menu_CloseTab(this, e); return true;
            case Key.Z when ctrl: Menu_Undo(this, e); return true;
            // The two stacked labels share one body: both Ctrl+Y and Ctrl+Shift+Z redo.
            case Key.Y when ctrl:
            case Key.Z when ctrlShift: Menu_Redo(this, e); return true;
            // finding / ค้นหา
            case Key.F when ctrl:
                SearchBox.Focus();
                SearchBox.SelectAll();
                return true;
            // The hits are used only if they belong to the document now shown. Adding Count-1
            // steps back without going negative: with 5 hits at index 2, Shift gives (2+4)%5 = 1,
            // and F3 at index 4 gives 5%5 = 0. With nothing selected, both directions start at 0.
            case Key.F3 when (none || shift) && _hits.Count > 0 && _hitsDoc == doc:
                int at = _searchHits.SelectedIndex;
                _searchHits.SelectedIndex = at < 0 ? 0 : (at + (shift ? _hits.Count - 1 : 1)) % _hits.Count;
                return true;
            // reading, pages / การอ่าน หน้า
            case Key.F11 when none: Reader_Open(this, e); return true;
            case Key.B when ctrl: Nav_TogglePin(this, e); return true;
            case Key.E when ctrlShift: ThumbCtx_Extract(this, e); return true;
            case Key.I when ctrlShift:
            case Key.Insert when none && thumbs: ThumbCtx_InsertFileAfter(this, e); return true;
            case Key.D when ctrlShift: ThumbCtx_Delete(this, e); return true;
        }
        // Every case below needs an open document.
        if (doc == null) return false;
        // The form fields' own keys come before the zoom, clipboard and comment keys.
        if (FormKey(doc, key, mods)) return true;
        switch (key)
        {
            // zoom / ย่อ-ขยาย
            case Key.OemPlus or Key.Add when anyCtrl: doc.SetZoom(doc.Zoom * 1.2); return true;
            // Zooming moves by the same factor both ways, so in then out returns to the start: 1
            // becomes 1.2, then 1.0.
            case Key.OemMinus or Key.Subtract when anyCtrl: doc.SetZoom(doc.Zoom / 1.2); return true;
            case Key.D0 or Key.NumPad0 when ctrl: doc.FitPageCommand.Execute(null); return true;
            case Key.D1 or Key.NumPad1 when ctrl: doc.SetZoom(1); return true;
            case Key.D2 or Key.NumPad2 when ctrl: doc.FitWidthCommand.Execute(null); return true;
            // text and comments / ข้อความและคอมเมนต์
            case Key.A when ctrl: SelectAllOnPage(doc); return true;
            // The comment is copied only when both it and its page are known; otherwise the text
            // selection is copied.
            case Key.C when ctrl:
                if (_selectedAnn is { } copied && _selectedAnnPage is { } from) CopyAnnotation(from, copied);
                else CopySelectedText();
                return true;
            // Without a selected comment, Ctrl+X matches nothing here or below and goes on
            // unhandled.
            case Key.X when ctrl && _selectedAnn is { } cut && _selectedAnnPage is { } cutFrom: CutAnnotation(cutFrom, cut); return true;
            case Key.V when ctrl: PasteHere(doc); return true;
            // A selected connection point comes before a selected comment, so Delete and Escape
            // act on the point first.
            case Key.Delete when none && _selConnPoint != null: RemoveConnPoint(); return true;
            case Key.Escape when none && _selConnPoint != null:
                _selConnPoint = null;
                ShowConnPoints();
                return true;
            case Key.Delete when none && _selectedAnn != null: DeleteSelection(); return true;
            case Key.Delete or Key.Back when none && _selPick != null: DeletePick(); return true;
            // Arrows are left alone while focus is in the left panel or the properties panel, so
            // those panels keep their own arrow keys.
            case Key.Left or Key.Right or Key.Up or Key.Down when (none || shift || ctrl) && _selectedAnn != null
                && !IsInside(focused, LeftPanel) && !IsInside(focused, PropsPanel):
                NudgeSelection(key, mods);
                return true;
            // Space is not taken while a button has focus, so it can still press that button.
            case Key.Space when none && focused is not ButtonBase: HoldSpace(true); return true;
            // StepComment's result becomes the answer, so on a page with no comments Tab goes on
            // to move focus.
            case Key.Tab when (none || shift) && (_selectedAnn != null || !IsInside(focused, Ribbon)): return StepComment(doc, shift);
            case Key.OemCloseBrackets or Key.OemOpenBrackets when ctrl || ctrlShift:
                // ] moves forward and [ backward; Ctrl moves one step, Ctrl+Shift all the way to
                // the front or back.
                var how = key == Key.OemCloseBrackets ? (ctrl ? DocumentViewModel.Restack.Forward : DocumentViewModel.Restack.Front)
                    : ctrl ? DocumentViewModel.Restack.Backward : DocumentViewModel.Restack.Back;
                if (_fieldPick != null) ArrangeSelectedField(how);
                else if (_selectedAnn is { } a && _selectedAnnPage is { } onPage && SelectionOnPage(onPage, a) is var which && doc.CanRestack(onPage, which, how))
                {
                    FlushEdit();
                    doc.RestackComments(onPage, which, how);
                }
                // The key is consumed even when nothing could be restacked.
                return true;
            // the crop box, a line of points, the loupe, the selection, the tool / กรอบครอป เส้นหลายจุด แว่นขยาย การเลือก เครื่องมือ
            case Key.Enter or Key.Escape when none && _cropMode:
                // Escape still finishes the crop while a crop is being drawn, and cancels it only
                // when none is.
                if (key == Key.Enter || _cropping != null) FinalizeCrop(); else CancelCrop();
                return true;
        }
        // The rest are bare keys, and none applies while a placement elsewhere is under way.
        if (!none || PlacingElsewhere()) return false;
        switch (key)
        {
            // Each Escape ends only one state, in this order: the line of points, the loupe, the
            // pick, the selection, the search, then back to the Hand tool.
            case Key.Enter or Key.Escape when _polyPts != null: FinishPoints(); return true;
            // At least two points are needed, so one always remains. The preview loses its
            // second-to-last point, which leaves its last point where it is.
            case Key.Back when _polyPts is { Count: > 1 } pts && _polyPreview != null:
                pts.RemoveAt(pts.Count - 1);
                _polyPreview.Points.RemoveAt(_polyPreview.Points.Count - 2);
                return true;
            case Key.Escape when _loupeActive:
                LoupeBtn.IsChecked = false;
                // The button is unchecked first and its handler called directly, so the handler
                // sees the loupe as turned off.
                ToggleLoupe(LoupeBtn, e);
                return true;
            case Key.Escape when _selPick != null: DropPick(); return true;
            case Key.Escape when _selectedAnn != null || HasTextSelection:
                SelectAnnotation(null);
                ClearTextSelection();
                return true;
            case Key.Escape when _hitsFor.Length > 0:
                SearchBox.Text = "";
                ClearSearch();
                return true;
            case Key.Escape when doc.ActiveTool != ToolMode.Hand: doc.ActiveTool = ToolMode.Hand; return true;
        }
        return false;
    }

    /// <summary>Ctrl+A: every comment on the page with the Select comments tool, else all the page's text.</summary>
    private void SelectAllOnPage(DocumentViewModel doc)
    {
        // CurrentPage counts from 1, hence the -1.
        var page = _selectedAnnPage ?? doc.Pages[doc.CurrentPage - 1];
        if (doc.ActiveTool == ToolMode.SelectComments)
        {
            var all = Pickable(page);
            // The first comment replaces any selection and the rest are toggled in; on an empty
            // page the selection is cleared.
            SelectAnnotation(all.FirstOrDefault(), page);
            foreach (var a in all.Skip(1)) ToggleInSelection(a, page);
        }
        else if (OverlayOf(page) is { } overlay && SelectableChars(page) is { Count: > 0 } chars)
        {
            ClearTextSelection();
            (_selCanvas, _selPage, _selFrom) = (overlay, page, 0);
            ShowTextSelection(new Point((chars[^1].Left + chars[^1].Right) / 2, (chars[^1].Top + chars[^1].Bottom) / 2));
        }
    }

    /// <summary>Tab and Shift+Tab: the next or the one before among the comments of the page; false when it has none.</summary>
    private bool StepComment(DocumentViewModel doc, bool back)
    {
        var page = _selectedAnnPage ?? doc.Pages[doc.CurrentPage - 1];
        var all = Pickable(page);
        if (all.Count == 0) return false;
        int at = _selectedAnn == null ? -1 : all.IndexOf(_selectedAnn);
        // A selected comment missing from the list counts as no selection. With 3 comments and
        // none selected, Shift+Tab picks index 2; from 0 backwards it is (0+2)%3 = 2, and from 2
        // forwards (2+1)%3 = 0.
        var next = all[at < 0 ? (back ? all.Count - 1 : 0) : (at + (back ? all.Count - 1 : 1)) % all.Count];
        SelectAnnotation(next, page);
        ScrollToBox(page.Index, next.X, next.Y, next.Width, next.Height, 20, scrollOnly: true);
        return true;
    }

    /// <summary>The comments of a page a click can pick, in their stacking order.</summary>
    private static List<Annotation> Pickable(PageViewModel page) =>
        page.Annotations.Where(a => !a.LayerHidden && !a.Unpickable && !a.IsTransient).ToList();
}
