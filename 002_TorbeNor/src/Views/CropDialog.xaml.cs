using System.Windows;
using System.Windows.Controls;
using TorbeNor.Mvvm;

namespace TorbeNor.Views;

/// <summary>
/// "Crop Pages…" — the margins (in millimetres) around the page's visible area, and
/// whether that's applied to the current page, every page, or a page range.
/// </summary>
public partial class CropDialog
{
    /// <summary>
    /// Both are fixed at construction; _current is 1-based, so ScopePages subtracts one.
    /// </summary>
    private readonly int _pageCount;
    private readonly int _current;

    /// <summary>Left / top / right / bottom margins, in PDF points.</summary>
    public double LeftPt { get; private set; }
    public double TopPt { get; private set; }
    public double RightPt { get; private set; }
    public double BottomPt { get; private set; }

    /// <summary>0-based pages to crop.</summary>
    public IReadOnlyList<int> Pages { get; private set; } = new List<int>();

    /// <summary>True when "Select area" was chosen — the caller should now drag the
    /// crop rectangle on the page. The four margins above are ignored in that case.</summary>
    public bool DrawArea { get; private set; }

    public CropDialog(int pageCount, int currentOneBased)
    {
        InitializeComponent();
        _pageCount = pageCount;
        _current = currentOneBased;
        ScopeCombo.SelectedIndex = 0; // current page
        // The owner is the first open MainWindow, or null if there is none, which is what makes
        // CenterOwner work.
        Owner = Application.Current?.Windows.OfType<MainWindow>().FirstOrDefault();
    }

    private void Scope_Changed(object sender, SelectionChangedEventArgs e)
    {
        // RangeBox is null while InitializeComponent sets the initial selection, so the check
        // skips that early event.
        if (RangeBox is not null) RangeBox.Visibility = ScopeCombo.SelectedIndex == 2 ? Visibility.Visible : Visibility.Collapsed;
    }

    // Field text is millimetres, InvariantCulture so "10.5" parses the same everywhere.
    private static double Mm(string? s) => double.TryParse(s, System.Globalization.NumberStyles.Any,
        System.Globalization.CultureInfo.InvariantCulture, out var v) && v > 0 ? v * 72.0 / 25.4 : 0;

    private void Crop_Click(object sender, RoutedEventArgs e)
    {
        // Mm turns unparsable, zero or negative input into 0 and otherwise converts millimetres to
        // points; for example, 10 mm gives 10 × 72 / 25.4 ≈ 28.35 pt.
        LeftPt = Mm(LeftBox.Text); TopPt = Mm(TopBox.Text);
        RightPt = Mm(RightBox.Text); BottomPt = Mm(BottomBox.Text);
        // At least one margin must be positive, because all zeros would crop nothing.
        if (LeftPt + TopPt + RightPt + BottomPt <= 0)
        {
            SoldadexDialog.Info("torbeNor", Loc.Instance["msg.needmargin"]);
            return;
        }
        // The range is read only after the margins pass, so a bad range is reported only once
        // margins are valid.
        Pages = ScopePages();
        if (Pages.Count == 0)
        {
            SoldadexDialog.Info("torbeNor", Loc.Instance["msg.nopagesinrange"]);
            return;
        }
        DialogResult = true;
        Close();
    }

    /// <summary>Pages implied by the scope dropdown (0-based), or [current] when nothing
    /// else applies.</summary>
    private List<int> ScopePages() => ScopeCombo.SelectedIndex switch
    {
        1 => Enumerable.Range(0, _pageCount).ToList(),
        2 => ParseRange(RangeBox.Text),
        _ => new List<int> { _current - 1 },
    };

    /// <summary>"Select area" — pick which pages the manual crop applies to (the same
    /// scope choice as Margins…), then close and let the caller drag the rectangle.</summary>
    private void SelectArea_Click(object sender, RoutedEventArgs e)
    {
        // Margins are skipped here because DrawArea tells the caller to ignore them.
        var pages = ScopePages();
        if (pages.Count == 0)
        {
            SoldadexDialog.Info("torbeNor", Loc.Instance["msg.nopagesinrange"]);
            return;
        }
        Pages = pages;
        DrawArea = true;
        DialogResult = true;
        Close();
    }

    /// <summary>
    /// Converts the text into 0-based indices bounded by _pageCount; an empty result blocks
    /// closing.
    /// </summary>
    private List<int> ParseRange(string? text) => TorbeNor.Services.PageRange.Parse(text, _pageCount);

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
