using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;

namespace TorbeNor.Views;

/// <summary>
/// Drawn over a page (its DataContext): on the top edge of each digital signature's widget, a chip
/// with its standing's glyph and colour (<see cref="SignatureBadge.For"/>), the word beside it on its
/// wash while the widget is wide enough on screen, and on the newest of two or more signatures a
/// chip with their count; the same size on screen at any zoom. Drawn while the settings'
/// <see cref="AppSettings.ShowSignatureBadge"/> is on; the layer takes no clicks.
/// </summary>
public sealed class SignatureBadgeLayer : FrameworkElement
{
    /// <summary>The chip's size on screen, in DIP.</summary>
    private const double ChipDip = 18;

    private PageViewModel? _page;

    public SignatureBadgeLayer()
    {
        IsHitTestVisible = false;
        DataContextChanged += (_, _) => Follow(DataContext as PageViewModel);
    }

    private void Follow(PageViewModel? page)
    {
        if (_page != null)
        {
            _page.PropertyChanged -= Page_Changed;
            _page.Owner.Signatures.CollectionChanged -= Signatures_Changed;
        }
        _page = page;
        if (_page != null)
        {
            _page.PropertyChanged += Page_Changed;
            _page.Owner.Signatures.CollectionChanged += Signatures_Changed;
        }
        InvalidateVisual();
    }

    private void Page_Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PageViewModel.Zoom)) InvalidateVisual();
    }

    private void Signatures_Changed(object? sender, NotifyCollectionChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        if (_page is not { } page || !AppSettings.Current.ShowSignatureBadge) return;
        double zoom = Math.Max(0.05, page.Zoom), chip = ChipDip / zoom, dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        FormattedText Text(string text, double dip, Color colour) => new(text, CultureInfo.CurrentCulture,
            FlowDirection.LeftToRight, new Typeface("Segoe UI"), dip / zoom, Frozen(colour), dpi);
        var signatures = page.Owner.Signatures.ToList();
        for (int i = 0; i < signatures.Count; i++)
        {
            var s = signatures[i];
            if (s.PageIndex != page.Index || s.WDip <= 0 || s.HDip <= 0) continue;
            var (colour, glyph, word) = SignatureBadge.For(s.Status);
            var chipBox = new Rect(s.XDip, s.YDip - chip / 2, chip, chip);
            if (SignatureBadge.ShowsWord(ChipDip, s.WDip, zoom))
            {
                var (wash, ink) = SignatureBadge.WashFor(s.Status);
                // The newest signature changed since in ways it allows: what changed is not signed yet.
                var label = Text(Loc.Instance[SignatureBadge.NeedsMoreFollows(s.Status, i, signatures.Count) ? "sig.badge.changed" : word], 11, ink);
                dc.DrawRoundedRectangle(Frozen(wash), null, new Rect(chipBox.X, chipBox.Y, chip * 1.5 + label.Width, chip), chip / 2, chip / 2);
                dc.DrawText(label, new Point(chipBox.Right + chip / 4, chipBox.Y + (chip - label.Height) / 2));
            }
            dc.DrawEllipse(Frozen(colour), null, new Point(chipBox.X + chip / 2, chipBox.Y + chip / 2), chip / 2, chip / 2);
            var mark = Text(glyph, 11, Colors.White);
            dc.DrawText(mark, new Point(chipBox.X + (chip - mark.Width) / 2, chipBox.Y + (chip - mark.Height) / 2));
            if (!SignatureBadge.ShowsCounter(signatures.Count) || !SignatureBadge.IsLast(i, signatures.Count)) continue;
            var count = Text(signatures.Count.ToString(CultureInfo.InvariantCulture), 10, Colors.White);
            double width = Math.Max(chip, count.Width + chip / 2);
            var countBox = new Rect(s.XDip + s.WDip - width, chipBox.Y, width, chip);
            dc.DrawRoundedRectangle(Frozen(SignatureBadge.BrandAccent), null, countBox, chip / 2, chip / 2);
            dc.DrawText(count, new Point(countBox.X + (width - count.Width) / 2, countBox.Y + (chip - count.Height) / 2));
        }
    }

    private static SolidColorBrush Frozen(Color colour)
    {
        var brush = new SolidColorBrush(colour);
        brush.Freeze();
        return brush;
    }
}
