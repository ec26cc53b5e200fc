using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor.Views;

/// Walk each measurement's base symbol: what it was called, a bigger picture of the mark, and a fast way to fix a name. Delete removes a measurement everywhere.
public partial class TakeoffEditDialog : Wpf.Ui.Controls.FluentWindow
{
    private readonly DocumentViewModel _doc;
    private readonly List<TakeoffRow> _rows;
    private int _at;

    public TakeoffEditDialog(DocumentViewModel doc, IEnumerable<TakeoffRow> rows, string startAtTag)
    {
        _doc = doc;
        _rows = rows.ToList();
        InitializeComponent();
        foreach (var c in TakeoffCategory.All) CatBox.Items.Add(TakeoffCategory.Label(c));
        // FindIndex returns -1 when no row has the starting tag; clamping to 0 opens on the first
        // row instead. An empty list still reaches Show, which closes the window.
        _at = Math.Max(0, _rows.FindIndex(r => r.Tag == startAtTag));
        Show(_at);
    }

    private void Show(int index)
    {
        if (_rows.Count == 0) { Close(); return; }
        // Callers pass _at - 1 or _at after a delete, so the index is clamped rather than trusted;
        // Previous on the first row just stays there.
        _at = Math.Clamp(index, 0, _rows.Count - 1);
        var r = _rows[_at];
        var t = Loc.Instance;
        Position.Text = string.Format(t["to.check.of"], _at + 1, _rows.Count);
        TagBox.Text = r.Tag;
        TagBox.SelectAll();
        TagBox.Focus();
        // IndexOf gives -1 for a category missing from All, which leaves the box with nothing
        // selected; Apply then keeps the row's old category.
        CatBox.SelectedIndex = Array.IndexOf(TakeoffCategory.All, r.Category);
        Where.Text = string.Format(r.Pages.Count > 1 ? t["to.on.pages"] : t["to.on.page"],
            string.Join(", ", r.Pages));
        NextButton.Content = _at == _rows.Count - 1 ? t["to.check.done"] : t["to.check.next"];
        var crop = _doc.CropAroundTakeoff(r.Tag);
        Crop.Source = crop;
        CropNote.Text = crop == null ? t["to.check.nocrop"] : "";
    }

    /// Writes the name and category back, if they changed, and refreshes the row's key.
    private void Apply()
    {
        if (_rows.Count == 0) return;
        var r = _rows[_at];
        var newTag = TagBox.Text.Trim();
        var newCat = CatBox.SelectedIndex >= 0 && CatBox.SelectedIndex < TakeoffCategory.All.Length
            ? TakeoffCategory.All[CatBox.SelectedIndex] : r.Category;
        if (newTag.Length == 0) return;                       // an empty name would orphan every measurement of this symbol
        if (newTag == r.Tag && newCat == r.Category) return;
        _doc.RetagTakeoff(r.Tag, newTag, newCat);
        // The row is rewritten with the new key so the next Apply compares against what the
        // document now holds, not the old tag.
        _rows[_at] = r with { Tag = newTag, Category = newCat };
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        Apply();
        // Apply runs first, so an edit on the last row is saved before the dialog closes.
        if (_at >= _rows.Count - 1) { DialogResult = true; Close(); return; }   // last one: done
        Show(_at + 1);
    }

    private void Prev_Click(object sender, RoutedEventArgs e) { Apply(); Show(_at - 1); }

    // Enter in the name box means "this one is right — next". Handy when you're stepping through quickly.
    private void Tag_KeyDown(object sender, KeyEventArgs e)
    {
        // Marked handled so the Return key doesn't also reach the text box or the window after the
        // step.
        if (e.Key == Key.Return) { e.Handled = true; Next_Click(sender, e); }
    }

    private void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (_rows.Count == 0) return;
        var r = _rows[_at];
        _doc.RemoveTakeoff(r.Tag);
        // After removal _at points at the following row; on the last row Show clamps it back to
        // the new last one.
        _rows.RemoveAt(_at);
        if (_rows.Count == 0) { DialogResult = true; Close(); return; }
        Show(_at);
    }

    private void Close_Click(object sender, RoutedEventArgs e) { Apply(); DialogResult = true; Close(); }
}
