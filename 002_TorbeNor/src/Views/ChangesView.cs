/*
 * Rebuilds the panel's children from a sequence of releases. Each release gets a header row with
 * its version and formatted date, a divider line, one row per change item, and a spacer. Items are
 * sorted by kind and drawn as a coloured badge beside their text. Badge colours depend on the
 * current light or dark app theme, and text brushes come from application resources. The th flag
 * is passed to the date and item text lookups, and when set it switches the panel's language to
 * th-TH.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Wpf.Ui.Appearance;

namespace TorbeNor.Views;

/// <summary>Renders parsed release notes into a panel, each release's items ordered by kind.</summary>
public sealed class ChangesView : StackPanel
{
    public void Show(IEnumerable<ChangeRelease> releases, bool th)
    {
        // Clearing first makes each call a full rebuild, so calling Show again replaces the
        // previous content instead of appending to it.
        Children.Clear();
        if (th) Language = XmlLanguage.GetLanguage("th-TH");
        // The theme is read once per call, so badge colours built from it stay fixed until Show
        // runs again.
        var dark = Wpf.Ui.Appearance.ApplicationThemeManager.GetAppTheme() == Wpf.Ui.Appearance.ApplicationTheme.Dark;
        foreach (var r in releases)
        {
            var head = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 6) };
            head.Children.Add(new TextBlock
            {
                Text = r.Version, FontWeight = FontWeights.SemiBold,
                FontFamily = new System.Windows.Media.FontFamily("Consolas, Segoe UI")
            });
            head.Children.Add(new TextBlock
            {
                Text = ChangelogService.DateText(r.Date, th), Margin = new Thickness(8, 0, 0, 0),
                VerticalAlignment = VerticalAlignment.Center, FontSize = 12,
                Foreground = Theme("TextFillColorSecondaryBrush")
            });
            Children.Add(head);
            Children.Add(new Border
            {
                Height = 1, Margin = new Thickness(0, 0, 0, 8),
                Background = Theme("DividerStrokeColorDefaultBrush")
            });
            // OrderBy is a stable sort, so items of the same kind keep their input order and only
            // the rank from KindOrder changes placement.
            foreach (var it in r.Items.OrderBy(i => KindOrder(i.Kind))) Children.Add(Item(it, th, dark));
            Children.Add(new Border { Height = 8 });
        }
    }

    /// <summary>
    /// Ranks new before improved before everything else; any other kind string, including
    /// unexpected ones, ranks 2 and also gets the fixed-style badge.
    /// </summary>
    private static int KindOrder(string kind) => kind switch { "new" => 0, "improved" => 1, _ => 2 };

    private static FrameworkElement Item(ChangeItem item, bool th, bool dark)
    {
        // Each kind picks a foreground and a background colour; in dark theme the background is
        // the foreground's RGB with a leading alpha byte added, giving a translucent tint instead
        // of a solid light fill.
        var (fg, bg) = item.Kind switch
        {
            "new" => (dark ? "#7FD3A6" : "#1F7A4D", dark ? "#2E7FD3A6" : "#E2F2E9"),
            "improved" => (dark ? "#9DB4F2" : "#1E3D8F", dark ? "#2E9DB4F2" : "#E3E9F7"),
            _ => (dark ? "#E8B96A" : "#9A5B00", dark ? "#2EE8B96A" : "#F8EBD3")
        };
        var grid = new Grid { Margin = new Thickness(0, 0, 0, 8) };
        // A fixed 70-pixel badge column, with the second column taking the remaining width so the
        // text can wrap.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(70) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        // The badge label comes from the localization key cl.kind.<kind>, with unknown kinds
        // mapped to the fixed key so label and colour agree.
        var badge = new Border
        {
            Background = Brush(bg), CornerRadius = new CornerRadius(3),
            Padding = new Thickness(0, 1, 0, 1), Margin = new Thickness(0, 2, 8, 0),
            VerticalAlignment = VerticalAlignment.Top,
            Child = new TextBlock
            {
                Text = Loc.Instance["cl.kind." + (item.Kind is "new" or "improved" ? item.Kind : "fixed")],
                FontSize = 11, FontWeight = FontWeights.SemiBold,
                Foreground = Brush(fg), HorizontalAlignment = HorizontalAlignment.Center
            }
        };
        grid.Children.Add(badge);
        var text = new StackPanel();
        text.Children.Add(new TextBlock
            { Text = item.Text(th), TextWrapping = TextWrapping.Wrap, LineHeight = 21, Foreground = Theme("TextFillColorPrimaryBrush") });
        var extra = item.Where(th);
        // The secondary line is added only when Where returns a string that is neither null nor
        // empty.
        if (extra is { Length: > 0 })
            text.Children.Add(new TextBlock
                { Text = extra, TextWrapping = TextWrapping.Wrap, FontSize = 12, Foreground = Theme("TextFillColorSecondaryBrush") });
        Grid.SetColumn(text, 1);
        grid.Children.Add(text);
        return grid;
    }

    private static Brush Brush(string hex)
    {
        var b = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        // Freezing makes the brush immutable, which lets WPF skip change tracking for it.
        b.Freeze();
        return b;
    }

    /// <summary>
    /// Yields null instead of throwing when there is no current Application or the key is not
    /// found.
    /// </summary>
    private static Brush? Theme(string key) => Application.Current?.TryFindResource(key) as Brush;
}
