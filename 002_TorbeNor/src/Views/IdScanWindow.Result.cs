/*
 * Builds the third step of the ID scan window. It plans the copy pages from the documents that
 * have shots, draws the current page on a canvas, and writes the PDF when finished. Each picture
 * on the page carries the purpose line when that is on, and the certify block on top can be
 * dragged. PlanNow rebuilds the picture-to-shot map that ShowResult and FinishAsync use to turn
 * planned items back into shots, so a plan must be made before those lookups. Finished pictures
 * are cached in _burned until Restyled clears them, and dragged certify positions kept per page in
 * _certAt override the plan's default.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using TorbeNor.Services;
using Ctl = System.Windows.Controls;
using Point = System.Windows.Point;

namespace TorbeNor.Views;

/// <summary>
/// The ID scan window's third step, the copy side: the pages as they will print, the certify text with
/// signature, name, date and seal, the purpose line across the pictures, and the finished PDF.
/// </summary>
public partial class IdScanWindow
{
    /// <summary>Which shot each planned picture stands for.</summary>
    readonly Dictionary<CopyPicture, Shot> _pictureOf = new();
    /// <summary>The purpose or style changed while typing: the pictures are written again once it rests.</summary>
    bool _restyleLater;
    /// <summary>
    /// Where inside the certify image the mouse went down; set only while a drag is under way, null
    /// otherwise.
    /// </summary>
    Point? _certGrab;

    List<CopyComposer.PlannedPage> PlanNow()
    {
        // Cleared on each plan, so the map holds only the pictures of the latest plan.
        _pictureOf.Clear();
        // Documents without shots are left out; each remaining one becomes a list of pictures with
        // its OnePerPage flag.
        return CopyComposer.Plan(_docs.Where(d => d.Shots.Count > 0).Select(d => ((IReadOnlyList<CopyPicture>)d.Shots.Select(s =>
        {
            // An enlarged card keeps its shape at 120 mm wide.
            double k = s.Enlarged ? 120 / 85.6 : 1;
            // With Enlarged, k is 120 / 85.6, about 1.402, so an 85.6 mm card becomes 120 mm wide
            // and its height grows by the same factor.
            var picture = new CopyPicture { WidthMm = PictureWmm(s) * k, HeightMm = PictureHmm(s) * k, FullPage = s.IsSheet };
            // Recorded so a planned item can be traced back to its shot.
            _pictureOf[picture] = s;
            return picture;
        }).ToList(), d.OnePerPage)));
    }

    /// <summary>The picture as it goes on the copy: finished, with the purpose line when it is on.</summary>
    BitmapSource Burned(Shot s)
    {
        // A cached picture is returned as is; Restyled empties the cache when the look changes.
        if (_burned.TryGetValue(s, out var done)) return done;
        // Clean must already be set; ShowResult calls this only for shots that have it.
        var picture = ToBitmap(s.Clean!, int.MaxValue);
        // The text, colour and font are burned in only while the purpose box is checked, so
        // toggling the box must clear the cache, which Page3_Changed does through Restyled.
        if (PurposeBox.IsChecked == true) picture = CopyBurn.Purpose(picture, PurposeText.Text, _purposeColour, _purposeFont);
        return _burned[s] = picture;
    }

    /// <summary>
    /// With e-sign on, no signature image is passed. The seal is passed only when some company-type
    /// document has shots.
    /// </summary>
    BitmapSource CertifyPicture(double dpi) =>
        CopyBurn.Certify(LabelBox.Text, NameBox.Text, DateBox.Text, EsignBox.IsChecked == true ? null : SignaturePath,
            _docs.Any(d => d.Type.Firm && d.Shots.Count > 0) ? _sealPath : null, _inkColour, _inkFont, dpi);

    /// <summary>
    /// A position the user dragged to on this page wins over the plan's default.
    /// </summary>
    Point CertAt(int page) => _certAt.TryGetValue(page, out var at) ? at : _plan[page].CertAt;

    /// <summary>Draws the page being looked at, as it will print; the certify block can be dragged.</summary>
    void ShowResult()
    {
        if (_step != 3) return;
        _plan = PlanNow();
        // _placed maps each shot to its rectangle on whichever page it landed.
        _placed.Clear();
        foreach (var item in _plan.SelectMany(p => p.Items))
            _placed[_pictureOf[item.Picture]] = new Rect(item.X, item.Y, item.W, item.H);
        // Keeps the index valid after the plan shrinks: with 3 pages down to 2 and _page at 2, it
        // becomes 1, and an empty plan gives 0.
        _page = Math.Clamp(_page, 0, Math.Max(0, _plan.Count - 1));
        ResultPage.Children.Clear();
        PageNo.Text = string.Format(L("ids.page"), _page + 1, _plan.Count);
        PrevPage.IsEnabled = _page > 0;
        NextPage.IsEnabled = _page < _plan.Count - 1;
        // Joins only the non-blank label, name and date, so an empty date gives "label · name",
        // with the e-sign note on a new line.
        CertifySummary.Text = CertifyBox.IsChecked == true
            ? string.Join(" · ", new[] { LabelBox.Text, NameBox.Text, DateBox.Text }.Where(t => t.Trim().Length > 0))
              + (EsignBox.IsChecked == true ? "\n" + L("ids.esign.note") : "")
            : "";
        // With no pages the counter, buttons and summary are still updated but the canvas stays
        // empty.
        if (_plan.Count == 0) return;
        foreach (var item in _plan[_page].Items)
        {
            var s = _pictureOf[item.Picture];
            var image = new Ctl.Image
            {
                Width = item.W,
                Height = item.H,
                Stretch = Stretch.Fill,
                Source = s.Clean != null ? Burned(s) : s.Thumb,
                Effect = _imageShadow,
                Cursor = Cursors.Hand
            };
            // The shot's index is looked up at click time, so clicking opens that shot for
            // editing.
            image.MouseLeftButtonUp += (_, _) => ShowEdit(_shots.IndexOf(s));
            Ctl.Canvas.SetLeft(image, item.X);
            Ctl.Canvas.SetTop(image, item.Y);
            ResultPage.Children.Add(image);
        }
        if (CertifyBox.IsChecked != true) return;
        var at = CertAt(_page);
        var cert = new Ctl.Image { Width = CopyLayout.CertWmm, Height = CopyLayout.CertHmm, Source = CertifyPicture(96), Cursor = Cursors.SizeAll };
        // The dashed outline sits above the image but ignores hit tests, so presses reach the
        // certify image.
        var outline = new Rectangle { Width = cert.Width, Height = cert.Height, Stroke = Brushes.LightGray, StrokeThickness = 0.4, StrokeDashArray = new DoubleCollection { 4, 3 }, IsHitTestVisible = false };
        foreach (var part in new FrameworkElement[] { cert, outline })
        {
            Ctl.Canvas.SetLeft(part, at.X);
            Ctl.Canvas.SetTop(part, at.Y);
            ResultPage.Children.Add(part);
        }
        // Captured so the drag is stored for the page the block was drawn on.
        int page = _page;
        cert.MouseLeftButtonDown += (_, e) =>
        {
            // The grab offset keeps the block from jumping so its corner sits under the pointer.
            _certGrab = e.GetPosition(cert);
            // Capture keeps move events coming when the pointer leaves the image during a fast
            // drag.
            cert.CaptureMouse();
            e.Handled = true;
        };
        cert.MouseMove += (_, e) =>
        {
            if (_certGrab is not { } grab) return;
            var p = e.GetPosition(ResultPage);
            // Keeps the whole block on the page: x stays between 0 and the page width less the
            // block width, and y likewise.
            double x = Math.Clamp(p.X - grab.X, 0, CopyLayout.PageWmm - CopyLayout.CertWmm);
            double y = Math.Clamp(p.Y - grab.Y, 0, CopyLayout.PageHmm - CopyLayout.CertHmm);
            foreach (var part in new FrameworkElement[] { cert, outline })
            {
                Ctl.Canvas.SetLeft(part, x);
                Ctl.Canvas.SetTop(part, y);
            }
            // Stored so later redraws and the PDF use the dragged place.
            _certAt[page] = new Point(x, y);
        };
        cert.MouseLeftButtonUp += (_, _) =>
        {
            _certGrab = null;
            cert.ReleaseMouseCapture();
        };
    }

    /// <summary>The purpose line, a colour or a font changed: every picture is written again.</summary>
    void Restyled()
    {
        // Every picture is burned again on demand with the new purpose, colour or font.
        _burned.Clear();
        ShowResult();
        Refresh();
    }

    void PrevPage_Click(object sender, RoutedEventArgs e)
    {
        // No bound check is needed here: the buttons are disabled at the ends and ShowResult
        // clamps the index.
        _page--;
        ShowResult();
    }

    void NextPage_Click(object sender, RoutedEventArgs e)
    {
        _page++;
        ShowResult();
    }

    void CertifyMore_Click(object sender, RoutedEventArgs e)
    {
        // The company seal is for company papers only.
        SealLabel.Visibility = SealRow.Visibility = Vis(_docs.Any(d => d.Type.Firm));
        // Rebuilt on each opening so the marked dot and font match the current choice.
        BuildStyleRows();
        CertifyPop.IsOpen = true;
    }

    void PurposeMore_Click(object sender, RoutedEventArgs e)
    {
        BuildStyleRows();
        PurposePop.IsOpen = true;
    }

    void Page3_Changed(object sender, RoutedEventArgs e)
    {
        // Events raised before the window is ready are ignored.
        if (!_ready) return;
        // Only the purpose box changes the burned pictures; the other toggles just redraw.
        if (sender == PurposeBox) Restyled();
        else ShowResult();
    }

    void Page3_Text(object sender, Ctl.TextChangedEventArgs e)
    {
        if (!_ready) return;
        if (PurposeBox.IsChecked != true)
        {
            // Typing a purpose while it is off turns it on, but only for non-blank text.
            if (PurposeText.Text.Trim().Length > 0) PurposeBox.IsChecked = true;
            return;
        }
        // Restarting the timer on each keystroke delays the re-burn until typing pauses.
        _restyleLater = true;
        _settle!.Stop();
        _settle.Start();
    }

    void Text_Changed(object sender, Ctl.TextChangedEventArgs e)
    {
        if (!_ready) return;
        // _settingDate tells the program's own date writes apart from the user's typing.
        if (sender == DateBox && !_settingDate) _dateTouched = true;
        // Until the date is typed by hand it follows the label's language.
        if (sender == LabelBox && !_dateTouched)
        {
            _settingDate = true;
            // The automatic date takes a Thai form when the label contains Thai, as HasThai
            // decides.
            DateBox.Text = CopyComposer.DateText(DateTime.Today, CopyComposer.HasThai(LabelBox.Text));
            _settingDate = false;
        }
        ShowResult();
    }

    void Esign_Changed(object sender, RoutedEventArgs e)
    {
        if (_ready) ShowResult();
    }

    void PickSeal_Click(object sender, RoutedEventArgs e)
    {
        var open = new OpenFileDialog { Filter = L("ids.file.filter") + "|*.png;*.jpg;*.jpeg;*.bmp" };
        if (open.ShowDialog(this) == true) SetSeal(open.FileName);
    }

    /// <summary>
    /// An empty path clears the seal.
    /// </summary>
    void NoSeal_Click(object sender, RoutedEventArgs e) => SetSeal("");

    /// <summary>The colour dots and font list of the certify ink and of the purpose line.</summary>
    void BuildStyleRows()
    {
        Fill(InkStyle3, c => _inkColour = c, () => _inkColour, _inkFont, f => _inkFont = f);
        Fill(PurposeStyle3, c => _purposeColour = c, () => _purposeColour, _purposeFont, f => _purposeFont = f);

        void Fill(Ctl.WrapPanel panel, Action<Color> set, Func<Color> now, string? font, Action<string?> setFont)
        {
            panel.Children.Clear();
            var faces = new Ctl.ComboBox { Width = 160, Margin = new Thickness(0, 4, 0, 0) };
            var style = new StyleEditor { owner = this, setColour = set, colour = now, now = font!, setFont = setFont!, faces = faces };
            foreach (var c in Swatches)
            {
                var dot = Dot(c, c == now());
                // Each swatch gets its own Swatch holding its colour, so the handler knows which
                // one was picked.
                dot.MouseLeftButtonUp += new Swatch { pick = c, style = style }.Apply;
                panel.Children.Add(dot);
            }
            // The last dot shows the current colour and is outlined only when that colour is not a
            // swatch; clicking it opens a colour picker.
            var more = Dot(now(), !Swatches.Contains(now()));
            more.ToolTip = L("ids.colour.more");
            more.MouseLeftButtonUp += style.PickColour;
            panel.Children.Add(more);
            // The first entry stands for the default font and has no Tag; it is selected when no
            // family matches the current font.
            faces.Items.Add(new Ctl.ComboBoxItem { Content = L("ids.font.default") });
            foreach (var family in Fonts.SystemFontFamilies.Select(f => f.Source).OrderBy(n => n))
                faces.Items.Add(new Ctl.ComboBoxItem { Content = family, Tag = family, FontFamily = new FontFamily(family) });
            faces.SelectedItem = faces.Items.OfType<Ctl.ComboBoxItem>().FirstOrDefault(style.IsCurrentFont) ?? faces.Items[0];
            faces.SelectionChanged += style.FontChanged;
            panel.Children.Add(faces);
        }

        static Ellipse Dot(Color c, bool chosen) => new()
        {
            Width = 20,
            Height = 20,
            Margin = new Thickness(2),
            Fill = new SolidColorBrush(c),
            Stroke = chosen ? Brushes.Black : Brushes.Transparent,
            StrokeThickness = 2,
            Cursor = Cursors.Hand
        };
    }

    /// <summary>Waits for every picture to be finished, then writes the copy as PDF and closes.</summary>
    async Task FinishAsync()
    {
        // With no shots nothing is written and the dialog stays open.
        if (_shots.Count == 0) return;
        _busy = true;
        ShowFooter();
        try
        {
            // Polls every 100 ms until no shot is working and the refinish queue is empty; if work
            // is queued and the timer is stopped, it is started so the queue can drain.
            while (_shots.Any(s => s.Working) || _toRefinish.Count > 0)
            {
                if (!_settle!.IsEnabled && _toRefinish.Count > 0) _settle.Start();
                await Task.Delay(100);
            }
            // Planned again so _pictureOf matches the items handed to Compose.
            _plan = PlanNow();
            // Rendered at 300 dpi for print, against 96 on screen.
            var cert = CertifyBox.IsChecked == true ? CertifyPicture(300) : null;
            Pdf = CopyComposer.Compose(_plan, p => Burned(_pictureOf[p]), cert, CertAt);
            PdfPages = _plan.Count;
            AppendToOpen = _canAppend && DestAppend.IsChecked == true;
            // The e-sign page is the last page's zero-based index: with 3 pages it is 2.
            EsignPage = EsignBox.IsChecked == true ? _plan.Count - 1 : null;
        }
        catch (Exception ex)
        {
            // On failure the error is shown and the window stays open; the finally block clears
            // the busy state either way.
            SoldadexDialog.Error(L("ids.title"), L("ids.failed"), ex.Message);
            return;
        }
        finally
        {
            _busy = false;
            ShowFooter();
        }
        // Reached only when the PDF was written.
        DialogResult = true;
    }
}
