using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using TorbeNor.Mvvm;
using Wpf.Ui.Controls;

namespace TorbeNor.Views;

/// <summary>
/// Light modal shown before Clean or Compress commits, listing every
/// piece of private/hidden info found in the file. Same dialog used twice
/// with different copy — see callers for the two flavours.
///
/// Factory-only construction: BuildConfirm / ConfirmRemoval for the
/// pre-action confirm, ShowResult for the post-action summary. The
/// factories fill in the rows, intro text, and footer buttons; constructor
/// only handles the chrome that's identical across both modes.
/// </summary>
public partial class HiddenInfoDialog : FluentWindow
{
    /// <summary>
    /// One row per hidden-info item — Type is the category label
    /// (e.g. "Creator", "Rubber stamp"), Value is the actual content.
    /// </summary>
    public sealed record Row(string Type, string Value);

    private HiddenInfoDialog()
    {
        InitializeComponent();
        HdrType.Text  = Loc.Instance["hi.col.type"];
        HdrValue.Text = Loc.Instance["hi.col.value"];
    }

    /// <summary>
    /// Pre-action confirm flow (Clean / Compress button pressed but no
    /// commit yet). Footer shows the action button (Clean or Compress) +
    /// Cancel; user can back out before any work starts.
    /// </summary>
    public static HiddenInfoDialog BuildConfirm(
        string intro,
        IReadOnlyList<Row> rows,
        string removeText)
    {
        var d = new HiddenInfoDialog();
        d.Title = d.Bar.Title = Loc.Instance["sanitize.title"];
        d.IntroText.Text = intro;
        d.RowsList.ItemsSource = rows;

        // Red badge — attention tone before removal.
        d.Glyph.Symbol = Wpf.Ui.Controls.SymbolRegular.Delete24;
        // The same RGB feeds all three brushes so only alpha differs between them.
        var red = (Color)ColorConverter.ConvertFromString("#E53935")!;
        // Outer ring alpha 0x18 (24/255, about 9%) sits lighter than the inner 0x28 (40/255, about
        // 16%), giving a two-tone halo.
        d.BadgeOuter.Background = new SolidColorBrush(Color.FromArgb(0x18, red.R, red.G, red.B));
        d.BadgeInner.Background = new SolidColorBrush(Color.FromArgb(0x28, red.R, red.G, red.B));
        d.Glyph.Foreground      = new SolidColorBrush(red);

        d.OkBtn.Content     = removeText;
        d.CancelBtn.Content = Loc.Instance["lbl.cancel"];
        // Cancel starts Collapsed in XAML; only the confirm flow reveals it.
        d.CancelBtn.Visibility = Visibility.Visible;
        return d;
    }

    public static bool ConfirmRemoval(Window? owner, string intro, IReadOnlyList<Row> rows, string removeText)
    {
        var d = BuildConfirm(intro, rows, removeText);
        d.Owner = owner;
        // ShowDialog returns null when the window is closed from the title bar, which counts as
        // not confirmed.
        return d.ShowDialog() == true;
    }

    /// <summary>
    /// Post-action summary (Clean / Compress finished). Footer shows OK
    /// only; Cancel would be misleading because the action already
    /// committed and saved. Lists what was removed from the file.
    /// </summary>
    public static void ShowResult(
        Window? owner,
        IReadOnlyList<Row> removed,
        string status,
        string kept)
    {
        // Object-initializer members run in order after the private constructor, so
        // InitializeComponent has already created Bar, IntroText, RowsList and Glyph before their
        // properties are set here.
        var d = new HiddenInfoDialog
        {
            Owner = owner,
            Bar           = { Title = Loc.Instance["sanitize.done"] },
            Title         = Loc.Instance["sanitize.done"],
            IntroText     = { Text = Loc.Instance["sanitize.after.removed"] },
            RowsList      = { ItemsSource = removed },
            Glyph         = { Symbol = Wpf.Ui.Controls.SymbolRegular.Checkmark24 },
        };

        // Green badge — success state for the post-clean dialog.
        var green = (Color)ColorConverter.ConvertFromString("#2E9E5B")!;
        // Same two-tone scheme as the confirm badge, slightly lighter: 0x16 outer and 0x26 inner.
        d.BadgeOuter.Background = new SolidColorBrush(Color.FromArgb(0x16, green.R, green.G, green.B));
        d.BadgeInner.Background = new SolidColorBrush(Color.FromArgb(0x26, green.R, green.G, green.B));
        d.Glyph.Foreground      = new SolidColorBrush(green);

        // Status + kept lines below the list.
        d.StatusText.Text        = status;
        // Both lines start Collapsed in XAML, so only the result flow shows them; the confirm flow
        // keeps them hidden.
        d.StatusText.Visibility  = Visibility.Visible;
        d.KeptText.Text          = kept;
        d.KeptText.Visibility    = Visibility.Visible;

        // Return value is ignored because OK is the only footer button; the result is
        // informational.
        d.ShowDialog();
    }

    private void Ok_Click(object? sender, RoutedEventArgs e)
    {
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object? sender, RoutedEventArgs e)
    {
        // Setting DialogResult on a modal window already closes it; Close is kept for the same
        // exit path as OK.
        DialogResult = false;
        Close();
    }
}
