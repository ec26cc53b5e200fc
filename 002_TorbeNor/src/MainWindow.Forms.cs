using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Xml;
using Microsoft.Win32;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// The form tabs: form data imported, exported and merged into filled copies (Fill in); a field's
/// place in the page's stack, the page's tab order, and leaving the design (Form design).
/// แท็บฟอร์ม: นำเข้า ส่งออก และรวมข้อมูลฟอร์ม ลำดับชั้นและลำดับ Tab ของช่อง
/// </summary>
public partial class MainWindow
{
    private const string FormDataFilter = "XFDF (*.xfdf)|*.xfdf|CSV (*.csv)|*.csv";

    /// <summary>Fills the form from a data file: an XFDF file, or the first row of a CSV file.</summary>
    private void Form_ImportData(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc || !HasFormFields(doc)) return;
        var open = new OpenFileDialog { Filter = FormDataFilter };
        if (open.ShowDialog(this) != true || ReadFormData(open.FileName) is not { } rows) return;
        FlushEdit();
        var filled = FormService.Fill(doc.WorkingBytesSnapshot, rows.FirstOrDefault() ?? new(), out int count);
        if (count == 0)
        {
            SoldadexDialog.Warn(L("form.data.title"), L("form.data.nomatch"));
            return;
        }
        doc.ReplaceBytes(filled);
        doc.Status = string.Format(L("form.import.done"), count);
    }

    /// <summary>Saves the form's values as XFDF, or as CSV (a row of names, a row of values).</summary>
    private void Form_ExportData(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc || !HasFormFields(doc)) return;
        FlushEdit();
        var save = new SaveFileDialog { Filter = FormDataFilter, FileName = Path.GetFileNameWithoutExtension(doc.Title) + ".xfdf" };
        if (save.ShowDialog(this) != true) return;
        var values = FormService.ReadValues(doc.WorkingBytesSnapshot);
        try
        {
            File.WriteAllText(save.FileName, FormService.WriteData(values, Path.GetExtension(save.FileName), doc.Title), new UTF8Encoding(true));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("exp.failed"), ex.Message);
            return;
        }
        doc.Status = L("exp.done.title");
        AfterExport.OfferFile(save.FileName);
    }

    /// <summary>
    /// Form data merge: one filled copy of the document for each row of a CSV file (or the one set
    /// of an XFDF file), saved into a chosen folder as "name - 1.pdf", "name - 2.pdf", …
    /// </summary>
    private void Form_CombineData(object sender, RoutedEventArgs e)
    {
        if (!ProGate.Require(ProFeature.FormDataMerge, this, L("form.combine"))) return;
        if (Doc is not { } doc || !HasFormFields(doc)) return;
        var open = new OpenFileDialog { Filter = "CSV (*.csv)|*.csv|XFDF (*.xfdf)|*.xfdf" };
        if (open.ShowDialog(this) != true || ReadFormData(open.FileName) is not { Count: > 0 } rows) return;
        var folder = new OpenFolderDialog { Title = L("form.combine.folder") };
        if (folder.ShowDialog(this) != true) return;
        FlushEdit();
        string stem = Path.GetFileNameWithoutExtension(doc.Title);
        try
        {
            using (RibbonBusy(sender))
            {
                var copies = FormService.Combine(doc.BytesToSave(), rows);
                for (int i = 0; i < copies.Count; i++)
                    DocumentFile.Write(Path.Combine(folder.FolderName, $"{stem} - {i + 1}.pdf"), copies[i]);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            SoldadexDialog.Error(L("exp.failed"), ex.Message);
            return;
        }
        doc.Status = string.Format(L("form.combine.done"), rows.Count);
        AfterExport.OfferFolder(folder.FolderName, rows.Count);
    }

    /// <summary>True when the document has fields to fill; otherwise says it has none.</summary>
    private static bool HasFormFields(DocumentViewModel doc)
    {
        if (FormService.ReadValues(doc.WorkingBytesSnapshot).Count > 0) return true;
        SoldadexDialog.Info(L("form.data.title"), L("form.nofields"));
        return false;
    }

    /// <summary>The rows of a form data file, or null (after saying so) when it cannot be read.</summary>
    private static List<Dictionary<string, string>>? ReadFormData(string path)
    {
        try { return FormService.ReadData(File.ReadAllText(path), Path.GetExtension(path)); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or XmlException)
        {
            SoldadexDialog.Error(L("form.data.title"), L("form.data.unreadable"), ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Sets the order Tab visits the fields of a page in (the picked field's page, else the
    /// current one): the fields listed in their present order, moved up or down in a dialog.
    /// </summary>
    private void FormDesign_TabOrder(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc || doc.Pages.Count == 0) return;
        FlushEdit();
        int pageIndex = _fieldPage?.Index ?? Math.Clamp(doc.CurrentPage - 1, 0, doc.Pages.Count - 1);
        var fields = FormService.TabOrder(doc.WorkingBytesSnapshot, pageIndex);
        if (fields.Count < 2)
        {
            doc.Status = L("form.order.few");
            return;
        }
        var dialog = new TabOrderDialog(fields) { Owner = this };
        if (dialog.ShowDialog() != true) return;
        // The fields change places in the page's list, so a picked field's index no longer holds.
        DropFieldPick();
        doc.ReplaceBytes(FormService.SetTabOrder(doc.WorkingBytesSnapshot, pageIndex, dialog.Order));
        doc.Status = L("form.order.done");
    }

    /// <summary>The picked field's stacking menu (front, forward, backward, back), under the button.</summary>
    private void FormDesign_Arrange(object sender, RoutedEventArgs e)
    {
        if (Doc == null) return;
        if (_fieldPick == null)
        {
            Doc.Status = L("form.pick.first");
            return;
        }
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = PlacementMode.Bottom };
        foreach (var item in FieldArrangeItems()) menu.Items.Add(item);
        menu.IsOpen = true;
    }

    /// <summary>Moves the picked form field up or down the page's stack; it stays picked at its new place.</summary>
    private void ArrangeSelectedField(DocumentViewModel.Restack how)
    {
        if (Doc is not { } doc || _fieldPage is not { } page || _fieldPick is not { } pick
            || !doc.CanArrangeFormField(page.Index, pick.AnnotIndex, how)) return;
        int to = how switch
        {
            DocumentViewModel.Restack.Front => int.MaxValue,
            DocumentViewModel.Restack.Forward => pick.AnnotIndex + 1,
            DocumentViewModel.Restack.Backward => pick.AnnotIndex - 1,
            _ => 0,
        };
        doc.ReplaceBytes(FormService.MoveAnnotation(doc.WorkingBytesSnapshot, page.Index, pick.AnnotIndex, to, out int at));
        _fieldPick = pick with { AnnotIndex = at };
        _reselectFieldIndex = at;
    }

    /// <summary>Leaves form design for filling in: the picked field let go, tab numbers hidden, the Fill in tab shown.</summary>
    private void LeaveFormDesign_Click(object sender, RoutedEventArgs e)
    {
        FlushEdit();
        DropFieldPick();
        _showTabNumbers = false;
        _tabClickPage = null;
        Ribbon.SelectedItem = FormFillTab;
    }

    /// <summary>Lets go of the picked form field and takes its frame off the page.</summary>
    private void DropFieldPick()
    {
        if (_fieldBox != null) _fieldCanvas?.Children.Remove(_fieldBox);
        (_fieldBox, _fieldCanvas, _fieldPick, _fieldPage, _reselectFieldIndex) = (null, null, null, null, null);
        _fieldMoving = _fieldResizing = false;
    }
}
