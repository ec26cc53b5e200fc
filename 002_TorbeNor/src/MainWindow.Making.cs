using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// Making PDFs from other sources: pictures, the webcam, a scanner, Office files and photographed
/// book pages, each opening as a new document not saved yet; and batch jobs over many files.
/// </summary>
public partial class MainWindow
{
    /// <summary>The picture files offered (those <see cref="InsertSources"/> takes as pictures).</summary>
    private static string PicturePagesFilter => L("ins.images") + "|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";

    /// <summary>Pictures chosen, in name order, made into one PDF, a page each at its own size.</summary>
    private async void Menu_ImagesToPdf(object sender, RoutedEventArgs e)
    {
        var pick = new OpenFileDialog { Filter = PicturePagesFilter, Multiselect = true, Title = L("img.title") };
        if (pick.ShowDialog(this) != true) return;
        var files = pick.FileNames.Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        try
        {
            byte[] pdf;
            using (RibbonBusy(sender)) pdf = await Task.Run(() => ImagePdfBuilder.FromImages(files.Select(File.ReadAllBytes)));
            if (_shell.OpenNewFromBytes(pdf, string.Format(L("img.made"), files.Count), Path.GetFileNameWithoutExtension(files[0]) + ".pdf") is { } doc)
                doc.SuggestedFolder = Path.GetDirectoryName(files[0]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException or ArgumentException or NotSupportedException)
        {
            SoldadexDialog.Error(L("img.title"), L("scan.err.unreadable"), ex.Message);
        }
    }

    /// <summary>Photos taken with the webcam, a page each.</summary>
    private void Menu_Webcam(object sender, RoutedEventArgs e)
    {
        var camera = new WebcamDialog { Owner = this };
        if (camera.ShowDialog() != true || camera.CapturedPages.Count == 0) return;
        _shell.OpenNewFromBytes(ImagePdfBuilder.FromImages(camera.CapturedPages), string.Format(L("cam.made"), camera.CapturedPages.Count), L("cam.tab") + ".pdf");
    }

    /// <summary>
    /// Pages from a scanner (<see cref="IScanService"/>): the scanner, colour, resolution and glass
    /// or feeder chosen, then from the glass one page a time for as long as more are wanted.
    /// </summary>
    private async void Menu_Scan(object sender, RoutedEventArgs e)
    {
        var scanner = IScanService.Open();
        var pages = new List<byte[]>();
        try
        {
            IReadOnlyList<ScannerInfo> devices;
            using (RibbonBusy(sender)) devices = await scanner.ListAsync();
            if (devices.Count == 0) throw new ScannerException("scan.err.nodevice");
            int[] dpis = [150, 200, 300, 600];
            if (AskChoices(L("scan.title"), L("scan.go"),
                    (L("scan.device"), devices.Select(d => d.Name).ToList(), 0),
                    (L("scan.colour"), [L("scan.c.colour"), L("scan.c.grey"), L("scan.c.bw")], 0),
                    (L("scan.dpi"), dpis.Select(d => d + " dpi").ToList(), 2),
                    (L("scan.source"), [L("scan.glass"), L("scan.feeder"), L("scan.duplex")], 0)) is not { } c) return;
            var request = new ScanRequest(devices[c[0]].Id, (ScanColour)c[1], dpis[c[2]], Feeder: c[3] > 0, Duplex: c[3] == 2);
            do
            {
                using (RibbonBusy(sender)) pages.AddRange(await scanner.ScanAsync(request));
            }
            while (!request.Feeder && SoldadexDialog.Confirm(L("scan.title"), string.Format(L("scan.more"), pages.Count)));
        }
        catch (ScannerException ex) { SoldadexDialog.Error(L("scan.title"), L(ex.Key)); }
        catch (Exception ex) when (ex is IOException or InvalidOperationException or UnauthorizedAccessException or System.Runtime.InteropServices.COMException)
        {
            SoldadexDialog.Error(L("scan.title"), L("scan.err.failed"), ex.Message);
        }
        // What was scanned before a failure is kept.
        if (pages.Count > 0)
            _shell.OpenNewFromBytes(ImagePdfBuilder.FromImages(pages), string.Format(L("scan.made"), pages.Count), L("scan.tab") + ".pdf");
    }

    /// <summary>Word, Excel and PowerPoint files made into PDF (their options asked), each in a tab of its own.</summary>
    private async void Menu_OfficeToPdf(object sender, RoutedEventArgs e)
    {
        var pick = new OpenFileDialog { Filter = L("office.filter") + "|" + OfficeConvert.FilterPattern, Multiselect = true, Title = L("office.title") };
        if (pick.ShowDialog(this) == true) await OpenFiles(pick.FileNames);
    }

    /// <summary>
    /// Photographed book pages, each found on its photo, its corners shown to be put right
    /// (<see cref="AskCorners"/>), and straightened into an upright page (a Pro feature).
    /// </summary>
    private async void Menu_BookScan(object sender, RoutedEventArgs e)
    {
        if (!ProGate.Require(ProFeature.BookScanExport, this, L("book.title"))) return;
        var pick = new OpenFileDialog { Filter = PicturePagesFilter, Multiselect = true, Title = L("book.title") };
        if (pick.ShowDialog(this) != true) return;
        var files = pick.FileNames.Order(StringComparer.CurrentCultureIgnoreCase).ToList();
        try
        {
            var photos = files.Select(File.ReadAllBytes).ToList();
            var quads = new List<BookScanService.PageQuad>();
            foreach (var photo in photos)
            {
                BookScanService.PageQuad? found;
                using (RibbonBusy(sender)) found = await Task.Run(() => BookScanService.FindQuad(photo));
                if (AskCorners(photo, found, quads.Count + 1, photos.Count) is not { } quad) return;
                quads.Add(quad);
            }
            byte[] pdf;
            using (RibbonBusy(sender)) pdf = await Task.Run(() => BookScanService.PhotosToPdf(photos, quads));
            if (_shell.OpenNewFromBytes(pdf, string.Format(L("book.made"), files.Count), L("book.title") + ".pdf") is { } doc)
                doc.SuggestedFolder = Path.GetDirectoryName(files[0]);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException or OpenCvSharp.OpenCVException or NotSupportedException or FormatException)
        {
            SoldadexDialog.Error(L("book.title"), L("scan.err.unreadable"), ex.Message);
        }
    }

    /// <summary>
    /// A photo with the sheet's corners on it, to be put right: a click picks a corner and drags
    /// it, the arrows move it a pixel (ten with Shift), Esc lets go; null when given up.
    /// </summary>
    private BookScanService.PageQuad? AskCorners(byte[] photo, BookScanService.PageQuad? found, int at, int of)
    {
        var picture = new BitmapImage();
        picture.BeginInit();
        (picture.StreamSource, picture.DecodePixelHeight, picture.CacheOption) = (new MemoryStream(photo), 640, BitmapCacheOption.OnLoad);
        picture.EndInit();
        var sheet = new QuadSheet(picture, found);
        var panel = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = string.Format(L("book.corners"), at, of), TextWrapping = TextWrapping.Wrap, MaxWidth = picture.PixelWidth, Margin = new Thickness(0, 0, 0, 8) },
                new Border { BorderThickness = new Thickness(1), BorderBrush = Brushes.Gray, Child = sheet },
            },
        };
        return AskIn(this, L("book.title"), L("book.straighten"), panel, keys: (_, k) => k.Handled = sheet.Press(k.Key, Keyboard.Modifiers.HasFlag(ModifierKeys.Shift)))
            ? sheet.Quad : null;
    }

    /// <summary>One job done to many files, each result saved as a PDF of its own (a Pro feature).</summary>
    private void Menu_Batch(object sender, RoutedEventArgs e)
    {
        if (ProGate.Require(ProFeature.Batch, this, L("batch.title"))) new BatchDialog { Owner = this }.ShowDialog();
    }
}
