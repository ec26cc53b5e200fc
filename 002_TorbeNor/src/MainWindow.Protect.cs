using System.IO;
using System.Windows;
using Microsoft.Win32;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// The Protect tab's commands: a password on a copy of the document, the password taken off,
/// hidden information removed, and personal data found and marked for redaction.
/// คำสั่งบนแท็บป้องกัน
/// </summary>
public partial class MainWindow
{
    /// <summary>Saves a copy that opens only with the password typed (twice, alike).</summary>
    private void Protect_Encrypt(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = doc?.BytesToSave();
        if (doc == null || bytes == null) return;
        var t = Loc.Instance;
        if (PasswordProtection.IsEncrypted(bytes))
        {
            SoldadexDialog.Warn(t["pw.encrypt"], t["msg_protect_conflict"]);
            return;
        }
        var password = SoldadexDialog.Prompt(t["pw.encrypt"], t["password_placeholder"], "", mask: true);
        if (string.IsNullOrEmpty(password)) return;
        if (SoldadexDialog.Prompt(t["pw.encrypt"], t["pw.again"], "", mask: true) != password)
        {
            SoldadexDialog.Warn(t["pw.encrypt"], t["pw.mismatch"]);
            return;
        }
        var save = new SaveFileDialog
        {
            Filter = "PDF (*.pdf)|*.pdf",
            FileName = FileNaming.NameWithSuffix(doc.FilePath, t["pw.suffix"]) is { Length: > 0 } name ? name : "document.pdf",
        };
        if (save.ShowDialog(this) != true) return;
        try
        {
            File.WriteAllBytes(save.FileName, PasswordProtection.Encrypt(bytes, password));
            doc.Status = t["pw.encrypted"];
            AfterExport.OfferFile(save.FileName);
        }
        catch (Exception ex) { SoldadexDialog.Error(t["pw.encrypt"], ex.Message); }
    }

    /// <summary>Takes the password off the document (an undoable change), asking for it first.</summary>
    private void Protect_Decrypt(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = doc?.WorkingBytesSnapshot;
        if (doc == null || bytes == null) return;
        var t = Loc.Instance;
        if (!PasswordProtection.IsEncrypted(bytes))
        {
            SoldadexDialog.Info(t["pw.decrypt"], t["pw.notprotected"]);
            return;
        }
        var password = SoldadexDialog.Prompt(t["pw.decrypt"], t["password"], "", mask: true);
        if (password == null) return;
        try
        {
            doc.ReplaceBytes(PasswordProtection.Decrypt(bytes, password));
            doc.Status = t["pw.decrypted"];
        }
        catch (Exception ex) { SoldadexDialog.Error(t["pw.decrypt"], ex.Message); }
    }

    /// <summary>
    /// Lists the document details, scripts and attached files the file carries; what the user
    /// confirms is taken out of the document (an undoable change) and listed again as removed.
    /// </summary>
    private void Protect_Sanitize(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = doc?.WorkingBytesSnapshot;
        if (doc == null || bytes == null) return;
        var t = Loc.Instance;
        try
        {
            var found = HiddenInfo.Find(bytes);
            if (found.Count == 0)
            {
                SoldadexDialog.Info(t["sanitize.title"], t["sanitize.none"]);
                return;
            }
            var rows = found.Select(i => new HiddenInfoDialog.Row(i.Type, i.Value)).ToList();
            if (!HiddenInfoDialog.ConfirmRemoval(this, t["sanitize.intro"], rows, t["sanitize.remove"])) return;
            doc.ReplaceBytes(HiddenInfo.Remove(bytes, found.Select(i => i.What).Distinct().ToList()));
            doc.Status = t["sanitize.done"];
            HiddenInfoDialog.ShowResult(this, rows, string.Format(t["sanitize.count"], rows.Count), t["sanitize.kept"]);
        }
        catch (Exception ex) { SoldadexDialog.Error(t["sanitize.title"], ex.Message); }
    }

    /// <summary>
    /// Finds ID numbers, phone numbers, e-mail addresses or the user's own pattern and marks each
    /// with a redaction box (DocumentViewModel.MarkPatterns), to be checked before they are applied.
    /// </summary>
    private void Protect_FindRedact(object sender, RoutedEventArgs e)
    {
        if (Doc is not { } doc || !ProGate.Require(ProFeature.Redact, this, Loc.Instance["grp.redaction"])) return;
        new FindRedactDialog(doc) { Owner = this }.ShowDialog();
    }
}
