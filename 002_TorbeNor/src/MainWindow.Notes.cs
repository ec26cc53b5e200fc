using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using TorbeNor.Models;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;
using Wpf.Ui.Controls;
using MenuItem = System.Windows.Controls.MenuItem;

namespace TorbeNor;

/// <summary>
/// What a sticky note's popup (<see cref="NotePopup"/>) asks of the window: its editor joined to the
/// note, the popup's place when dragged, its "more" and review menus, the mark and a reply.
/// </summary>
public partial class MainWindow
{
    /// <summary>
    /// Joins a popup's editor to its note (the popup's data) once: the text follows the note, a
    /// locked note is read only, typing is one undo step from when the editor took the keyboard,
    /// Delete in an empty note deletes it, and the formatting bar goes when the keyboard leaves the popup.
    /// </summary>
    internal void NoteEditorLoaded(NoteRichBox editor)
    {
        if (BindingOperations.IsDataBound(editor, NoteRichBox.NoteProperty)) return;
        editor.SetBinding(NoteRichBox.NoteProperty, new Binding());
        editor.SetBinding(TextBoxBase.IsReadOnlyProperty, new Binding(nameof(Annotation.IsLocked)));
        DocumentViewModel.UndoEntry? before = null;
        editor.GotKeyboardFocus += (_, _) => before ??= Doc?.Snapshot();
        editor.TextChanged += (_, _) =>
        {
            // A note loaded into the editor is no change; only typing while it has the keyboard is.
            if (!editor.IsKeyboardFocusWithin || Doc is not { } doc) return;
            if (before is { } was) { doc.PushUndo(was); before = null; }
            doc.MarkDirty();
        };
        editor.LostKeyboardFocus += (_, _) => before = null;
        // Delete in a note with nothing in it deletes the note.
        editor.PreviewKeyDown += (_, e) =>
        {
            if (e.Key != Key.Delete || editor.Note is not { IsLocked: false } note || Doc?.PageOf(note) is not { } page
                || new TextRange(editor.Document.ContentStart, editor.Document.ContentEnd).Text.Trim().Length > 0) return;
            SelectAnnotation(note, page);
            DeleteSelection();
            e.Handled = true;
        };
        DependencyObject? popup = editor;
        while (popup != null && popup is not NotePopup) popup = VisualTreeHelper.GetParent(popup);
        if (popup is NotePopup shown)
            shown.IsKeyboardFocusWithinChanged += (_, e) =>
            {
                // The popup's own menus (more, review status) take the keyboard without closing it.
                if (e.NewValue is false && Keyboard.FocusedElement is not (System.Windows.Controls.ContextMenu or MenuItem) && editor.Note is { } note) note.IsNoteEditing = false;
            };
        if (!ReferenceEquals(editor.DataContext, _noteToType)) return;
        _noteToType = null;
        Mvvm.FocusBehavior.SetFocusWhenTrue(editor, true);
    }

    /// <summary>
    /// Opens a note's popup (the page shows it while the note is selected and open) with its editor
    /// taking the keyboard once it loads.
    /// </summary>
    private void OpenNote(Annotation note, PageViewModel page)
    {
        _noteToType = note;
        SelectAnnotation(note, page);
        note.IsNoteEditing = true;
    }

    /// <summary>The popup's offset from its note after a drag from <paramref name="from"/> to <paramref name="to"/>, starting at (<paramref name="dx"/>, <paramref name="dy"/>).</summary>
    internal static (double Dx, double Dy) NoteDragOffset(double dx, double dy, Point from, Point to) =>
        (dx + to.X - from.X, dy + to.Y - from.Y);

    /// <summary>The popup's "more" menu: the note's properties, colour, clipboard, stacking, layer and flags.</summary>
    internal ContextMenu NoteMenu(Annotation note, PageViewModel page)
    {
        SelectKeepingGroup(note, page);
        var menu = new ContextMenu();
        var props = Mi(SymbolRegular.Settings24, L("ctx.properties"), () => OpenAnnotationProperties(page, note));
        props.FontWeight = FontWeights.SemiBold;
        menu.Items.Add(props);
        var colour = MenuIcon.With(new MenuItem { Header = L("ctx.changecolour") }, SymbolRegular.Fill24);
        foreach (var hex in Palette) colour.Items.Add(ColourItem(hex, v => note.Color = v));
        menu.Items.Add(colour);
        menu.Items.Add(new Separator());
        menu.Items.Add(Mi(SymbolRegular.Copy24, L("ctx.copy"), () => CopyAnnotation(page, note), "Ctrl+C"));
        menu.Items.Add(Mi(SymbolRegular.Cut24, L("ctx.cut"), () => CutAnnotation(page, note), "Ctrl+X"));
        menu.Items.Add(Mi(SymbolRegular.Delete24, L("ctx.delete"), DeleteSelection, "Del"));
        menu.Items.Add(ArrangeMenu(page, note));
        menu.Items.Add(LayerMenu(page, note));
        menu.Items.Add(new Separator());
        foreach (var flag in FlagItems(SelectionOnPage(page, note))) menu.Items.Add(flag);
        return menu;
    }

    /// <summary>The review states and the own mark for <paramref name="which"/>, as a menu of their own.</summary>
    internal ContextMenu ReviewMenu(IReadOnlyCollection<Annotation> which)
    {
        var menu = new ContextMenu();
        foreach (var item in ReviewItems(which)) menu.Items.Add(item);
        return menu;
    }

    /// <summary>Sets or clears the user's own mark on the comments, as one change.</summary>
    internal void MarkComments(IReadOnlyCollection<Annotation> which, bool marked)
    {
        FlushEdit();
        Doc?.SetMarked(which, marked);
    }

    /// <summary>Asks for an answer and adds it to the comment's thread in the user's name, as one change; false when none was given.</summary>
    internal bool AskReply(Annotation hit)
    {
        if (Doc is not { } doc || SoldadexDialog.Prompt(L("ctx.reply"), L("lbl.reply"), "") is not { Length: > 0 } text) return false;
        FlushEdit();
        doc.PushUndo();
        hit.Replies = [.. hit.Replies, new CommentReply(Guid.NewGuid().ToString(), IdentityService.AuthorName, text, DateTime.Now)];
        doc.MarkDirty();
        return true;
    }
}
