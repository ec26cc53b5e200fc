using System.IO;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// Export to pictures, TIFF, text, Word, Excel and PowerPoint, and sending the document by e-mail.
/// </summary>
public partial class MainWindow
{
    private void Menu_ExportText(object sender, RoutedEventArgs e) =>
        ExportTo(sender, "Text (*.txt)|*.txt", ".txt", (pdf, file) =>
        {
            using var writer = new StreamWriter(file, new UTF8Encoding(true));
            writer.Write(ExportService.ToText(pdf));
        });

    /// <summary>
    /// Word: what goes in and which pages asked first (<see cref="AskExport"/>); the comments' notes
    /// and links as WordAnnots reads them, the other comments painted into the pages; with the
    /// headings asked for, the lines that read as a bookmark's title are headings.
    /// </summary>
    private void Menu_ExportWord(object sender, RoutedEventArgs e)
    {
        if (!ProGate.Require(ProFeature.WordExport, this, "Word")) return;
        var d = new WordExportOptions();
        if (AskExport(L("ctx.expsel.word"), [(L("exp.word.layout"), d.KeepLayout), (L("exp.word.images"), d.Images),
                (L("exp.word.comments"), d.Comments), (L("exp.word.links"), d.Links), (L("exp.word.headings"), d.Roles != null)]) is not (var on, var pages)) return;
        ExportTo(sender, "Word (*.docx)|*.docx", ".docx", (pdf, file) =>
        {
            var options = d with
            {
                KeepLayout = on[0], Images = on[1], Comments = on[2], Links = on[3], Pages = pages,
                Roles = on[4] ? ExportService.HeadingRoles(PdfBookmarks.Read(pdf)) : d.Roles,
            };
            var annotations = WordAnnots.Read(pdf).ToDictionary(kv => kv.Key, kv =>
                ((IReadOnlyList<(string, string)>)kv.Value.Notes.Select(n => (n.Author, n.Text)).ToList(),
                 (IReadOnlyList<string>)kv.Value.Links.Select(l => l.Uri).ToList()));
            ExportService.ToWord(WordAnnots.Bake(pdf, options.Comments), file, options, annotations);
        });
    }

    private void Menu_ExportExcel(object sender, RoutedEventArgs e)
    {
        if (ProGate.Require(ProFeature.ExcelExport, this, "Excel"))
            ExportTo(sender, "Excel (*.xlsx)|*.xlsx", ".xlsx", (pdf, file) => ExportService.ToExcel(pdf, file));
    }

    /// <summary>PowerPoint: text and pictures in place, or each page as one picture at the resolution chosen; the pages asked first.</summary>
    private void Menu_ExportPowerPoint(object sender, RoutedEventArgs e)
    {
        if (!ProGate.Require(ProFeature.PowerPointExport, this, "PowerPoint")) return;
        var d = new PowerPointExportOptions();
        int[] dpis = [72, 96, 150, 200, 300];
        var dpi = new ComboBox { ItemsSource = dpis, SelectedItem = d.Dpi };
        if (AskExport(L("rb.exppptx"), [(L("exp.ppt.picture"), d.PageAsPicture)], (L("exp.ppt.dpi"), dpi)) is not (var on, var pages)) return;
        var options = d with { PageAsPicture = on[0], Dpi = dpi.SelectedItem as int? ?? d.Dpi, Pages = pages };
        ExportTo(sender, "PowerPoint (*.pptx)|*.pptx", ".pptx", (pdf, file) => ExportService.ToPowerPoint(pdf, file, options));
    }

    /// <summary>
    /// An export's choices in a small window: its check boxes, any drop-downs <paramref name="more"/>
    /// names, and which pages (<see cref="PageScopePicker"/>, all to start with). The boxes' states
    /// and the pages (from 0), or null when cancelled.
    /// </summary>
    private (bool[] On, List<int> Pages)? AskExport(string title, (string Label, bool On)[] checks, params (string Label, ComboBox Box)[] more)
    {
        if (Doc is not { } doc) return null;
        var panel = new StackPanel { Margin = new Thickness(20), MinWidth = 320 };
        var boxes = checks.Select(c => new CheckBox { Content = c.Label, IsChecked = c.On, Margin = new Thickness(0, 4, 0, 0) }).ToList();
        foreach (var box in boxes) panel.Children.Add(box);
        foreach (var (label, box) in more)
        {
            panel.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0, 10, 0, 2) });
            panel.Children.Add(box);
        }
        var scope = new PageScope();
        var picker = new PageScopePicker { DataContext = scope };
        var selected = ThumbList.SelectedItems.OfType<PageViewModel>().Where(p => p.Owner == doc).Select(p => p.Index).ToList();
        (picker.OptSelected.IsEnabled, picker.OptAll.IsChecked) = (selected.Count > 0, true);
        panel.Children.Add(new TextBlock { Text = L("wm.pages"), Margin = new Thickness(0, 10, 0, 2) });
        panel.Children.Add(picker);
        List<int> pages = [];
        bool Accept()
        {
            pages = picker.ChosenPages(doc.Pages.Count, doc.CurrentPage - 1, selected, title);
            return pages.Count > 0;
        }
        return AskIn(this, title, L("btn.ok"), panel, Accept) ? ([.. boxes.Select(b => b.IsChecked == true)], pages) : null;
    }

    /// <summary>Asks where to save, writes the export off the UI thread, then offers the file.</summary>
    private async void ExportTo(object sender, string filter, string extension, Action<byte[], Stream> write)
    {
        var doc = Doc;
        var bytes = CopyBytes(doc);
        if (doc == null || bytes == null) return;
        var save = new SaveFileDialog { Filter = filter, FileName = Path.GetFileNameWithoutExtension(doc.FilePath) + extension };
        if (save.ShowDialog(this) != true) return;
        try
        {
            using (RibbonBusy(sender))
                await Task.Run(() =>
                {
                    using var file = File.Create(save.FileName);
                    write(bytes, file);
                });
            doc.Status = Loc.Instance["exp.done.title"];
            AfterExport.OfferFile(save.FileName);
        }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["exp.failed"], ex.Message); }
    }

    /// <summary>
    /// Each page as a PNG or JPEG picture (a file a page), or as TIFF: one file holding every page,
    /// or a file a page, in the colour and compression asked for (<see cref="TiffOptions"/>), drawn at 150 dpi.
    /// </summary>
    private void Menu_ExportImages(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = CopyBytes(doc);
        if (doc == null || bytes == null) return;
        var t = Loc.Instance;
        var save = new SaveFileDialog
        {
            Filter = "PNG (*.png)|*.png|JPEG (*.jpg)|*.jpg|" + t["exp.tiff.one"] + " (*.tif)|*.tif|" + t["exp.tiff.each"] + " (*.tif)|*.tif",
            FileName = Path.GetFileNameWithoutExtension(doc.FilePath),
        };
        if (save.ShowDialog(this) != true) return;
        TiffOptions? tiff = null;
        if (save.FilterIndex >= 3)
        {
            var d = new TiffOptions();
            if (AskChoices("TIFF", t["btn.ok"], (t["scan.colour"], [t["scan.c.colour"], t["scan.c.grey"], t["scan.c.bw"]], (int)d.Colour),
                    (t["exp.tiff.compression"], ["LZW", t["exp.tiff.none"], "PackBits", "Deflate (ZIP)", "CCITT G4"], (int)d.Compression)) is not { } c) return;
            tiff = new TiffOptions((TiffColour)c[0], (TiffCompression)c[1], save.FilterIndex == 3);
        }
        try
        {
            var files = new List<string>();
            using (RibbonBusy(sender))
            {
                var pages = PagePictures(bytes, 150).Select(page => Encode(page, save.FilterIndex, tiff)).ToList();
                if (tiff is { OneFile: true }) pages = [TiffPages.Join(pages)];
                string folder = Path.GetDirectoryName(save.FileName) ?? "", stem = Path.GetFileNameWithoutExtension(save.FileName);
                for (int i = 0; i < pages.Count; i++)
                {
                    var path = pages.Count == 1 ? save.FileName : Path.Combine(folder, $"{stem} - {i + 1}{Path.GetExtension(save.FileName)}");
                    File.WriteAllBytes(path, pages[i]);
                    files.Add(path);
                }
            }
            doc.Status = t["exp.done.title"];
            if (files.Count == 1) AfterExport.OfferFile(files[0]);
            else AfterExport.OfferFolder(Path.GetDirectoryName(save.FileName) ?? "", files.Count);
        }
        catch (Exception ex) { SoldadexDialog.Error(t["exp.failed"], ex.Message); }
    }

    /// <summary>Every page drawn on white at <paramref name="dpi"/>.</summary>
    private static List<BitmapSource> PagePictures(byte[] pdf, int dpi)
    {
        var pictures = new List<BitmapSource>();
        lock (PdfiumNative.PdfiumLock)
        {
            if (!PdfiumNative.TryOpenDocument(pdf, out var doc, out var pin)) throw new InvalidDataException(Loc.Instance["ins.unreadable"]);
            try
            {
                int count = PdfiumNative.TryReadPagePointSizes(doc)?.Count ?? 0;
                for (int i = 0; i < count; i++)
                    if (PdfiumNative.RenderPage(doc, i, dpi / 72.0, out int w, out int h, false) is { } bgra)
                    {
                        var page = BitmapSource.Create(w, h, dpi, dpi, PixelFormats.Bgr24, null, PdfRenderService.OnWhite(bgra, w, h), w * 3);
                        page.Freeze();
                        pictures.Add(page);
                    }
            }
            finally { PdfiumNative.CloseDocument(doc, pin); }
        }
        return pictures;
    }

    /// <summary>A page as PNG (filter 1), JPEG (2) or a one-page TIFF in the options' colour and compression.</summary>
    private static byte[] Encode(BitmapSource page, int filter, TiffOptions? tiff)
    {
        BitmapEncoder encoder = filter switch
        {
            1 => new PngBitmapEncoder(),
            2 => new JpegBitmapEncoder { QualityLevel = 90 },
            _ => new TiffBitmapEncoder
            {
                Compression = tiff!.Compression switch
                {
                    TiffCompression.None => TiffCompressOption.None,
                    TiffCompression.PackBits => TiffCompressOption.Rle,
                    TiffCompression.Deflate => TiffCompressOption.Zip,
                    TiffCompression.Ccitt4 => TiffCompressOption.Ccitt4,
                    _ => TiffCompressOption.Lzw,
                },
            },
        };
        // CCITT G4 takes black and white only.
        var colour = tiff is null ? TiffColour.Colour : tiff.Compression == TiffCompression.Ccitt4 ? TiffColour.BlackWhite : tiff.Colour;
        BitmapSource frame = colour switch
        {
            TiffColour.Grey => new FormatConvertedBitmap(page, PixelFormats.Gray8, null, 0),
            TiffColour.BlackWhite => new FormatConvertedBitmap(page, PixelFormats.BlackWhite, null, 0),
            _ => page,
        };
        encoder.Frames.Add(BitmapFrame.Create(frame));
        using var output = new MemoryStream();
        encoder.Save(output);
        return output.ToArray();
    }

    /// <summary>Opens a new message in the mail program with the document (as it is now) attached.</summary>
    private void Menu_Email(object sender, RoutedEventArgs e)
    {
        var doc = Doc;
        var bytes = CopyBytes(doc);
        if (doc == null || bytes == null) return;
        try
        {
            var name = Path.GetFileName(doc.FilePath) is { Length: > 0 } file ? Path.ChangeExtension(file, ".pdf") : "document.pdf";
            var attachment = Path.Combine(Directory.CreateTempSubdirectory("torbeNor-mail-").FullName, name);
            File.WriteAllBytes(attachment, bytes);
            MapiMail.ComposeInBackground(new RouteMailMessage([], [], Path.GetFileNameWithoutExtension(name), "", attachment),
                () => Dispatcher.BeginInvoke(() => SoldadexDialog.Error(Loc.Instance["mail.title"], Loc.Instance["mail.failed"])));
        }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["mail.title"], ex.Message); }
    }
}
