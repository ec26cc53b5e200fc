using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Models;
using TorbeNor.ViewModels;

namespace TorbeNor.Views;

/// <summary>
/// Drawn over a page (its DataContext): a round badge with the number of replies at the top right
/// of each comment that has any, coloured by the comment's review state, the same size on screen
/// at any zoom. The layer takes no clicks; the window finds badges with <see cref="BadgeRect"/>.
/// </summary>
public sealed class ReplyBadgeLayer : FrameworkElement
{
    /// <summary>A badge's size on screen, in DIP.</summary>
    private const double BadgeDip = 18;

    private PageViewModel? _page;

    public ReplyBadgeLayer()
    {
        IsHitTestVisible = false;
        DataContextChanged += (_, _) => Follow(DataContext as PageViewModel);
    }

    /// <summary>Whether a comment shows a badge: it has replies and can be seen.</summary>
    public static bool HasBadge(Annotation a) => a.ReplyCount > 0 && !a.IsTransient && !a.LayerHidden;

    /// <summary>Where a comment's badge is, in the page's base units, at <paramref name="zoom"/>.</summary>
    public static Rect BadgeRect(Annotation a, double zoom)
    {
        double size = BadgeDip / Math.Max(0.05, zoom);
        double right = a.IsBox ? a.X + a.Width : Math.Max(a.X, a.X2);
        double top = a.IsBox ? a.Y : Math.Min(a.Y, a.Y2);
        return new Rect(right - size / 2, top - size / 2, size, size);
    }

    /// <summary>The colour of a comment's review state: accepted green, rejected red, cancelled grey, completed blue, none orange.</summary>
    public static Color ColourOf(Annotation a) => a.ReviewStatus switch
    {
        "Accepted" => Color.FromRgb(0x2E, 0x8B, 0x57),
        "Rejected" => Color.FromRgb(0xC2, 0x3B, 0x3B),
        "Cancelled" => Color.FromRgb(0x6B, 0x6F, 0x7A),
        "Completed" => Color.FromRgb(0x2F, 0x6F, 0xB5),
        _ => Color.FromRgb(0xC2, 0x7A, 0x1E),
    };

    private void Follow(PageViewModel? page)
    {
        if (_page != null)
        {
            _page.Annotations.CollectionChanged -= Annotations_Changed;
            _page.PropertyChanged -= Page_Changed;
            foreach (var a in _page.Annotations) a.PropertyChanged -= Annotation_Changed;
        }
        _page = page;
        if (_page != null)
        {
            _page.Annotations.CollectionChanged += Annotations_Changed;
            _page.PropertyChanged += Page_Changed;
            foreach (var a in _page.Annotations) a.PropertyChanged += Annotation_Changed;
        }
        InvalidateVisual();
    }

    private void Annotations_Changed(object? sender, NotifyCollectionChangedEventArgs e)
    {
        foreach (Annotation a in e.OldItems ?? Array.Empty<Annotation>()) a.PropertyChanged -= Annotation_Changed;
        foreach (Annotation a in e.NewItems ?? Array.Empty<Annotation>()) a.PropertyChanged += Annotation_Changed;
        InvalidateVisual();
    }

    private void Page_Changed(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(PageViewModel.Zoom)) InvalidateVisual();
    }

    private void Annotation_Changed(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    protected override void OnRender(DrawingContext dc)
    {
        if (_page is not { Owner.ShowReplyBadges: true } page) return;
        double zoom = page.Zoom, dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        foreach (var a in page.Annotations.Where(HasBadge))
        {
            var r = BadgeRect(a, zoom);
            var fill = new SolidColorBrush(ColourOf(a));
            fill.Freeze();
            dc.DrawEllipse(fill, new Pen(Brushes.White, 1.5 / zoom), new Point(r.X + r.Width / 2, r.Y + r.Height / 2), r.Width / 2, r.Height / 2);
            var count = new FormattedText(a.ReplyCount.ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight, new Typeface("Segoe UI"), 11 / zoom, Brushes.White, dpi);
            dc.DrawText(count, new Point(r.X + (r.Width - count.Width) / 2, r.Y + (r.Height - count.Height) / 2));
        }
    }
}
