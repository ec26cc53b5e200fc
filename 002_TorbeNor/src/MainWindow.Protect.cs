using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Microsoft.Win32;
using TorbeNor.Models;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// The Protect tab's commands: a password on a copy of the document, the password taken off,
/// hidden information removed, and personal data found and marked for redaction.
/// </summary>
public partial class MainWindow
{
    /// <summary>Saves a copy that opens only with the password typed (twice, alike).</summary>
    private void Protect_Encrypt(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = CopyBytes(doc);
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

    // ---- a redaction box's preview / ภาพตัวอย่างของกล่องปิดทับ ----

    /// <summary>
    /// A redaction box came onto the page in front or changed: its old preview goes, and a moment
    /// after the last change the boxes that blur or pixelate show what they will leave.
    /// </summary>
    private void PreviewRedaction(Annotation mark)
    {
        mark.RedactPreview = null;
        if (mark.RedactMode == RedactionService.RedactMode.Solid) return;
        _redactPreviewPending = mark;
        if (_redactPreviewTimer == null)
        {
            _redactPreviewTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
            _redactPreviewTimer.Tick += (_, _) => { _redactPreviewTimer.Stop(); _ = DrawRedactPreviewsAsync(); };
        }
        _redactPreviewTimer.Stop();
        _redactPreviewTimer.Start();
    }

    /// <summary>
    /// Draws the page of the box waiting for its preview once, over white, and gives each blurred
    /// or pixelated box on it its part of the page with the box's cover applied
    /// (<see cref="RedactionService.ApplyToRegion"/>); a box on another page still without one
    /// waits its turn.
    /// </summary>
    private async Task DrawRedactPreviewsAsync()
    {
        if (_redactPreviewPending is not { } pending || Doc is not { } doc || doc.PageOf(pending) is not { } page) return;
        _redactPreviewPending = null;
        static bool Waiting(Annotation a) => a is { Kind: AnnotationKind.Redact, RedactPreview: null }
            && a.RedactMode != RedactionService.RedactMode.Solid && a.Width >= 1 && a.Height >= 1;
        var marks = page.Annotations.Where(Waiting).ToList();
        if (marks.Count == 0) return;
        // One pixel a DIP, less where the largest box would pass RedactPreviewCap pixels.
        double scale = Math.Min(RedactPreviewPxPerDip, RedactPreviewCap / marks.Max(a => Math.Max(a.Width, a.Height)));
        byte[] bytes = doc.WorkingBytesSnapshot;
        var drawn = await Task.Run(() => RedactionService.RenderPageComposited(bytes, page.Index, scale, out var px, out int w, out int h)
            ? (Pixels: px, Width: w, Height: h) : default);
        if (drawn.Pixels is not { } pixels) return;
        foreach (var a in marks.Where(Waiting))
        {
            int x0 = Math.Clamp((int)(a.X * scale), 0, drawn.Width), y0 = Math.Clamp((int)(a.Y * scale), 0, drawn.Height);
            int x1 = Math.Clamp((int)Math.Ceiling((a.X + a.Width) * scale), 0, drawn.Width), y1 = Math.Clamp((int)Math.Ceiling((a.Y + a.Height) * scale), 0, drawn.Height);
            int cw = x1 - x0, ch = y1 - y0;
            if (cw <= 0 || ch <= 0)
            {
                // A box with no part on the page shows nothing of it: a clear pixel, so it is not waited for again.
                var clear = BitmapSource.Create(1, 1, 96, 96, PixelFormats.Bgra32, null, new byte[4], 4);
                clear.Freeze();
                a.RedactPreview = clear;
                continue;
            }
            var crop = new byte[cw * ch * 4];
            for (int y = 0; y < ch; y++) Array.Copy(pixels, ((y0 + y) * drawn.Width + x0) * 4, crop, y * cw * 4, cw * 4);
            RedactionService.ApplyToRegion(crop, cw, ch, a.RedactMode, a.Color.R, a.Color.G, a.Color.B, 0);
            var picture = BitmapSource.Create(cw, ch, 96, 96, PixelFormats.Bgra32, null, crop, cw * 4);
            picture.Freeze();
            a.RedactPreview = picture;
        }
        if (doc.Pages.SelectMany(p => p.Annotations).FirstOrDefault(Waiting) is { } next) PreviewRedaction(next);
    }
}
