using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using OpenCvSharp;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using Ctl = System.Windows.Controls;

namespace TorbeNor.Views;

/// <summary>
/// The ID scan window's second step: what to lay on the glass next, the scanner (or a picture file),
/// and the shots each scan gives — one a card, or several when several cards lie on the glass.
/// </summary>
public partial class IdScanWindow
{
    /// <summary>The documents and what to scan for each, in order.</summary>
    void BuildAsks()
    {
        ClearShots();
        _asks = new();
        foreach (var (type, sides, title, _) in Chosen())
        {
            var doc = new Doc { Title = title, Type = type, Sides = sides, OnePerPage = OnePerPage(type) };
            _docs.Add(doc);
            switch (type.Kind)
            {
                case DocKind.Card:
                    if (sides != CardSides.Back) _asks.Add(new Ask(doc, AskKind.Front, false));
                    if (sides != CardSides.Front) _asks.Add(new Ask(doc, AskKind.Back, false));
                    break;
                case DocKind.Book:
                    // A set's booklet may need several pages; alone, only "whole booklet" asks for more.
                    _asks.Add(new Ask(doc, AskKind.Book, _type.Kind == DocKind.Set || WholeBook.IsChecked == true));
                    break;
                default:
                    _asks.Add(FromFeeder.IsChecked == true && _type.Kind == DocKind.Sheet
                        ? new Ask(doc, AskKind.Feeder, false)
                        : new Ask(doc, AskKind.Sheet, true));
                    break;
            }
        }
    }

    /// <summary>Tells what to lay on the glass now, and lists what has been scanned.</summary>
    void ShowAsk()
    {
        ScanError.Visibility = Visibility.Collapsed;
        if (_at >= _asks.Count) return;
        var ask = _asks[_at];
        SayHead.Text = string.Format(L("ids.say." + ask.Kind.ToString().ToLowerInvariant()), ask.Doc.Title);
        var hint = Chosen().FirstOrDefault(c => c.Title == ask.Doc.Title).Hint;
        SaySub.Text = (hint != null ? L(hint) + "\n" : "") + (ask.Repeats ? L("ids.say.more") : "");
        // The outline on the empty glass has the document's shape.
        (HintThing.Width, HintThing.Height) = ask.Kind switch
        {
            AskKind.Front or AskKind.Back => (86d, 54d),
            AskKind.Book => (125d, 88d),
            _ => (60d, 85d)
        };
        HintTurn.Angle = 0;
        GlassHint.Visibility = Vis(GlassImage.Source == null);
        CountPill.Text = string.Format(L("ids.count"), _shots.Count);
        ShotList.Children.Clear();
        foreach (var s in _shots) ShotList.Children.Add(ShotRow(s, false));
        ShowFooter();
    }

    void NextAsk()
    {
        _at++;
        GlassImage.Source = null;
        if (_at < _asks.Count) ShowAsk();
        else if (_shots.Count > 0) ShowStep(3);
        else { _at = 0; ShowAsk(); }
    }

    async Task ScanAsync()
    {
        if (_busy || _at >= _asks.Count) return;
        var ask = _asks[_at];
        if (DeviceCombo.SelectedIndex < 0 || DeviceCombo.SelectedIndex >= _devices.Count)
        {
            ShowScanError(L("scan.err.nodevice"));
            return;
        }
        int dpi = Dpi();
        var request = new ScanRequest(_devices[DeviceCombo.SelectedIndex].Id, (ScanColour)Math.Max(0, ColourCombo.SelectedIndex), dpi,
            Feeder: ask.Kind == AskKind.Feeder, Duplex: ask.Kind == AskKind.Feeder && Duplex.IsChecked == true);
        SetBusy(true, L("ids.scanning"));
        try
        {
            foreach (var page in await _scanner.ScanAsync(request))
                AddScan(ask, Cv2.ImDecode(page, ImreadModes.Color), dpi);
            AfterScan(ask);
        }
        catch (ScannerException ex) { ShowScanError(L(ex.Key)); }
        catch (Exception ex) { ShowScanError(L("scan.err.failed") + "\n" + ex.Message); }
        finally { SetBusy(false, ""); }
    }

    /// <summary>Pictures from files stand in for scans of the document asked for now.</summary>
    void File_Click(object sender, RoutedEventArgs e)
    {
        if (_busy || _at >= _asks.Count) return;
        var open = new OpenFileDialog { Filter = L("ids.file.filter") + "|*.png;*.jpg;*.jpeg;*.bmp;*.tif;*.tiff", Multiselect = true };
        if (open.ShowDialog(this) != true) return;
        var ask = _asks[_at];
        foreach (var file in open.FileNames)
        {
            // Read through .NET, since OpenCV's own file reading misses non-ASCII paths on Windows.
            var picture = TryReadBytes(file) is { } bytes ? Cv2.ImDecode(bytes, ImreadModes.Color) : new Mat();
            if (picture.Empty())
            {
                picture.Dispose();
                ShowScanError(L("scan.err.unreadable") + "\n" + System.IO.Path.GetFileName(file));
                continue;
            }
            AddScan(ask, picture, Dpi());
        }
        AfterScan(ask);
    }

    /// <summary>Turns one scan into shots: the cards or pages found on it, or the whole sheet.</summary>
    void AddScan(Ask ask, Mat scan, double dpi)
    {
        if (scan.Empty()) { scan.Dispose(); return; }
        _scans.Add(scan);
        _lastAsk = ask;
        GlassImage.Source = ToBitmap(scan, 1200);
        GlassHint.Visibility = Visibility.Collapsed;
        var made = new List<Shot>();
        if (ask.Kind is AskKind.Sheet or AskKind.Feeder)
            made.Add(NewShot(ask, scan, dpi, null, true));
        else
        {
            bool card = ask.Kind is AskKind.Front or AskKind.Back;
            if (ask.Doc.Type.Balance && BalanceBox.IsChecked == true) ScanCleaner.Balance(scan, paper: true);
            var found = card && ManyCards.IsChecked == true
                ? CardFinder.FindAll(scan, dpi, true)
                : CardFinder.Find(scan, dpi, card) is { } one ? new List<Point2f[]> { one } : new List<Point2f[]>();
            if (found.Count == 0) made.Add(NewShot(ask, scan, dpi, DefaultFrame(ask, scan, dpi), false));
            foreach (var corners in found) made.Add(NewShot(ask, scan, dpi, corners, true));
        }
        foreach (var s in made)
        {
            if (_hole >= 0 && _hole <= _shots.Count) _shots.Insert(_hole++, s);
            else _shots.Add(s);
            _ = RefinishAsync(s, false, true);
        }
        SyncDocs();
    }

    Shot NewShot(Ask ask, Mat scan, double dpi, Point2f[]? corners, bool found)
    {
        int n = _shots.Count(x => x.Doc == ask.Doc) + 1;
        var s = new Shot
        {
            Doc = ask.Doc,
            Kind = ask.Kind,
            From = ask,
            Label = ask.Kind is AskKind.Front or AskKind.Back
                ? ask.Doc.Title + " · " + L("ids.sides." + ask.Kind.ToString().ToLowerInvariant())
                : ask.Doc.Title + " " + n,
            Scan = scan,
            ScanDpi = dpi,
            Corners = corners,
            Found = found,
            Enlarged = Enlarge.IsChecked == true && ask.Kind is AskKind.Front or AskKind.Back,
            Adjust = PictureAdjust.None with { Mode = (PictureMode)Math.Max(0, ColourCombo.SelectedIndex) }
        };
        // The edit view shows the part of the scan round the document, not the whole glass.
        var region = new OpenCvSharp.Rect(0, 0, scan.Width, scan.Height);
        if (corners != null)
        {
            var box = Cv2.BoundingRect(corners);
            int grow = Math.Max(box.Width, box.Height) / 3;
            region = new OpenCvSharp.Rect(box.X - grow, box.Y - grow, box.Width + 2 * grow, box.Height + 2 * grow) & region;
        }
        using (var part = new Mat(scan, region))
            s.Thumb = ToBitmap(part, 1400);
        s.Grown = region.Width < scan.Width || region.Height < scan.Height;
        _origins[s] = (new Point2f(region.X, region.Y), s.Thumb.PixelWidth / (double)region.Width);
        return s;
    }

    /// <summary>Where the frame starts when nothing was found: the document's size, in the middle of the scan.</summary>
    static Point2f[] DefaultFrame(Ask ask, Mat scan, double dpi)
    {
        var (wMm, hMm) = ask.Kind == AskKind.Book ? (125d, 88d) : (85.6, 53.98);
        float w = (float)Math.Min(scan.Width * 0.9, wMm / 25.4 * dpi), h = (float)Math.Min(scan.Height * 0.9, hMm / 25.4 * dpi);
        float x = (scan.Width - w) / 2, y = (scan.Height - h) / 2;
        return new[] { new Point2f(x, y), new Point2f(x + w, y), new Point2f(x + w, y + h), new Point2f(x, y + h) };
    }

    /// <summary>After a scan: back to the edit view after a rescan, on to the next document, or stay for more pages.</summary>
    void AfterScan(Ask ask)
    {
        if (_hole >= 0)
        {
            int at = Math.Max(0, _hole - 1);
            _hole = -1;
            _edit = at;
            ShowStep(3);
            return;
        }
        if (!ask.Repeats && _shots.Any(s => s.From == ask)) NextAsk();
        else ShowAsk();
    }

    async Task RescanAsync(Shot s)
    {
        if (_busy || s.From == null) return;
        int at = _shots.IndexOf(s);
        RemoveShot(s);
        _hole = at;
        _at = _asks.IndexOf(s.From);
        ShowStep(2);
        ShowAsk();
        await ScanAsync();
        // A rescan that gave nothing leaves the hole unfilled: back to the pictures there are.
        if (_hole >= 0 && _shots.Count > 0 && !_busy)
        {
            _hole = -1;
            ShowStep(3);
        }
    }

    void Rescan_Click(object sender, RoutedEventArgs e)
    {
        if (Editing is { } s) _ = RescanAsync(s);
    }

    void RemoveShot(Shot s)
    {
        int at = _shots.IndexOf(s);
        if (at < 0) return;
        _shots.RemoveAt(at);
        _burned.Remove(s);
        _placed.Remove(s);
        _origins.Remove(s);
        _toRefinish.Remove(s);
        _fullAgain.Remove(s);
        // A picture still being finished is let go when its run ends.
        if (!s.Working)
        {
            s.Clean?.Dispose();
            s.Base?.Dispose();
        }
        SyncDocs();
        if (_step == 2) ShowAsk();
        else if (_shots.Count == 0) { _at = 0; ShowStep(2); ShowAsk(); }
        else ShowEdit(Math.Min(at, _shots.Count - 1));
    }

    /// <summary>Each document lists its shots in the window's order.</summary>
    void SyncDocs()
    {
        foreach (var d in _docs)
        {
            d.Shots.Clear();
            d.Shots.AddRange(_shots.Where(s => s.Doc == d));
        }
    }

    void ClearShots()
    {
        foreach (var s in _shots)
        {
            s.Clean?.Dispose();
            s.Base?.Dispose();
        }
        foreach (var m in _scans) m.Dispose();
        _scans.Clear();
        _shots.Clear();
        _docs.Clear();
        _burned.Clear();
        _placed.Clear();
        _origins.Clear();
        _certAt.Clear();
        _lastAsk = null;
        _hole = -1;
        _edit = _page = 0;
        GlassImage.Source = null;
    }

    void SetBusy(bool busy, string text)
    {
        _busy = busy;
        BusyText.Text = text;
        Busy.Visibility = Vis(busy);
        if (busy) ScanError.Visibility = Visibility.Collapsed;
        ShowFooter();
    }

    void ShowScanError(string text)
    {
        ScanError.Text = text;
        ScanError.Visibility = Visibility.Visible;
    }

    /// <summary>A shot in a list: its picture, its name, rescan and remove; a click edits it.</summary>
    Ctl.Border ShotRow(Shot s, bool strip)
    {
        var actions = new ShotActions { owner = this, s = s };
        var picture = new Ctl.Image { Height = strip ? 64 : 40, Source = _burned.GetValueOrDefault(s) ?? (s.Clean != null ? ToBitmap(s.Clean, 240) : s.Thumb), Stretch = Stretch.Uniform };
        var row = new Ctl.Border
        {
            Padding = new Thickness(4),
            Margin = new Thickness(0, 2, 0, 2),
            CornerRadius = new CornerRadius(4),
            Background = strip && _shots.IndexOf(s) == _edit ? (Brush)Resources["IdSelBrush"] : Brushes.Transparent,
            Child = Stack(Ctl.Orientation.Vertical, picture,
                new Ctl.TextBlock { Text = s.Label, TextWrapping = TextWrapping.Wrap, FontSize = 11 },
                Stack(Ctl.Orientation.Horizontal,
                    IconAct(SymbolRegular.ArrowSync24, (_, _) => actions.Rescan()),
                    IconAct(SymbolRegular.Dismiss24, (_, _) => actions.Remove())))
        };
        if (strip) row.MouseLeftButtonUp += (_, _) => ShowEdit(_shots.IndexOf(s));
        return row;
    }

    /// <summary>A BGR picture for the screen, no longer than <paramref name="maxSide"/> on its longer side.</summary>
    static BitmapSource ToBitmap(Mat picture, int maxSide)
    {
        double k = Math.Min(1.0, maxSide / (double)Math.Max(picture.Width, picture.Height));
        using var small = new Mat();
        if (k < 1) Cv2.Resize(picture, small, new OpenCvSharp.Size(0, 0), k, k, InterpolationFlags.Area);
        else picture.CopyTo(small);
        var bitmap = BitmapSource.Create(small.Width, small.Height, 96, 96, PixelFormats.Bgr24, null,
            small.Data, (int)(small.Step() * small.Height), (int)small.Step());
        bitmap.Freeze();
        return bitmap;
    }
}
