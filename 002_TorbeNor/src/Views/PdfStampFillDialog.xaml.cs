/*
 * Builds a form from the stamp definition's shown fields, keeps the entered text in a name-keyed
 * dictionary, and shows a preview of the stamped template once edits settle. Text boxes, tick
 * blocks and date rows each write into _values and call Changed, which restarts a 220 ms debounce
 * timer whose tick runs RefreshPreview. RefreshPreview bakes and renders a snapshot on a worker
 * thread under the shared Pdfium lock, and drops any result that a newer request has overtaken.
 * Place re-formats every date before closing with DialogResult true, so the caller reads Values
 * afterwards.
 */
using System.IO;
using System.Windows;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using Point = System.Windows.Point;

namespace TorbeNor.Views;

/// <summary>Dialog for filling in a stamp's <em>Values</em> dictionary (name → text); the page preview is
/// rendered live via <c>PdfStamps.Bake</c> and Pdfium. Nothing is written until "Place" is clicked.</summary>
public partial class PdfStampFillDialog : FluentWindow
{
    private readonly PdfStampDef _def;
    private readonly byte[] _template;
    private readonly Dictionary<string, string> _values;
    /// <summary>
    /// Per date field name, the picker and format combo that DateChanged combines into the stored
    /// text.
    /// </summary>
    private readonly Dictionary<string, (System.Windows.Controls.DatePicker Pick, System.Windows.Controls.ComboBox Fmt)> _dates = new();
    private readonly System.Windows.Threading.DispatcherTimer _debounce = new()
    { Interval = TimeSpan.FromMilliseconds(220) };
    /// <summary>
    /// Incremented by each RefreshPreview call; a render whose captured number no longer matches
    /// has been superseded and is discarded.
    /// </summary>
    private int _version;

    public IReadOnlyDictionary<string, string> Values => _values;

    public PdfStampFillDialog(PdfStampDef def, byte[] template,
        IDictionary<string, string> start)
    {
        InitializeComponent();
        _def = def;
        _template = template;
        // A copy with ordinal keys, so edits in the dialog never change the caller's dictionary.
        _values = new(start, StringComparer.Ordinal);
        StampTitle.Text = def.Title;
        BuildFields();
        // Stopping first makes the timer one-shot, so one preview runs per quiet 220 ms after the
        // last edit.
        _debounce.Tick += (_, _) => { _debounce.Stop(); _ = RefreshPreview(); };
        Loaded += (_, _) =>
        {
            _ = RefreshPreview();
            // Focuses the first text box found depth-first in the form, if there is one.
            FieldsPanel.Children.OfType<FrameworkElement>()
                .SelectMany(e => Descendants(e))
                .OfType<System.Windows.Controls.TextBox>().FirstOrDefault()?.Focus();
        };
    }

    /// <summary>
    /// Recurses only through Panel children, so controls inside a non-panel control, such as a
    /// DatePicker's template, are not reached.
    /// </summary>
    private static IEnumerable<FrameworkElement> Descendants(FrameworkElement e)
    {
        yield return e;
        if (e is System.Windows.Controls.Panel p)
            foreach (var c in p.Children.OfType<FrameworkElement>())
                foreach (var d in Descendants(c))
                    yield return d;
    }

    private static string L(string key) => Mvvm.Loc.Instance[key];

    private void BuildFields()
    {
        // Tick group names already rendered, so each group's block is added once, at the position
        // of its first shown member.
        var done = new HashSet<string>(StringComparer.Ordinal);
        foreach (var f in _def.Fields)
        {
            if (!f.Shown)
                continue;
            if (f.Kind == PdfStampFieldKind.Tick)
            {
                if (f.Group is { Length: > 0 } g)
                {
                    if (done.Add(g))
                        FieldsPanel.Children.Add(TickGroup(g,
                            _def.Fields.Where(x => x.Kind == PdfStampFieldKind.Tick && x.Group == g).ToList()));
                }
                else
                    FieldsPanel.Children.Add(TickGroup(null, [f]));
                continue;
            }
            var p = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 10) };
            // Auto kinds wrap the prompt, or a localized default label when the prompt is empty,
            // in the "stamp.fill.auto" format string.
            string prompt = f.Kind switch
            {
                PdfStampFieldKind.AutoDate => string.Format(L("stamp.fill.auto"),
                    f.Prompt.Length > 0 ? f.Prompt : L("stamp.dyn.f.date")),
                PdfStampFieldKind.AutoName => string.Format(L("stamp.fill.auto"),
                    f.Prompt.Length > 0 ? f.Prompt : L("stamp.dyn.f.name")),
                _ => f.Prompt,
            };
            p.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = prompt, Margin = new Thickness(0, 0, 0, 4),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            if (f.Kind is PdfStampFieldKind.Date or PdfStampFieldKind.AutoDate)
            {
                p.Children.Add(DateRow(f));
            }
            else
            {
                var box = new TextBox
                {
                    Text = _values.TryGetValue(f.Name, out var v) ? v : "", Tag = f.Name,
                };
                Mvvm.ThaiInputBox.SetEnabled(box, true);
                box.TextChanged += (_, _) => { _values[f.Name] = box.Text; Changed(); };
                p.Children.Add(box);
            }
            FieldsPanel.Children.Add(p);
        }
    }

    /// <summary>A block of ticks: a named group whose ticks are all single-choice becomes radio buttons,
    /// anything else (including a lone tick, <c>group == null</c>) independent check boxes.</summary>
    private FrameworkElement TickGroup(string? group, List<PdfStampField> ticks)
    {
        var outer = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 0, 0, 10) };
        if (group is not null)
            outer.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = group, Margin = new Thickness(0, 0, 0, 4),
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
        // Radio buttons only when the block is named and every tick is Single; a lone tick always
        // gets a check box.
        bool single = group is not null && ticks.All(t => t.Single);
        // A fresh GroupName keeps this block's radio buttons from joining any other radio group in
        // the window.
        string radioGroup = "tick-" + Guid.NewGuid().ToString("N");
        foreach (var t in ticks)
        {
            // A tick starts checked when its stored value is non-empty.
            bool on = _values.TryGetValue(t.Name, out var v) && v.Length > 0;
            System.Windows.Controls.Primitives.ToggleButton choice = single
                ? new System.Windows.Controls.RadioButton { GroupName = radioGroup, Content = t.Prompt, IsChecked = on, Margin = new Thickness(0, 2, 0, 2) }
                : new System.Windows.Controls.CheckBox { Content = t.Prompt, IsChecked = on, Margin = new Thickness(0, 2, 0, 2) };
            void Sync()
            {
                // Checked stores the field's Mark and unchecked stores an empty string; with radio
                // buttons, checking one fires Unchecked on the previous one, which clears its
                // value.
                _values[t.Name] = choice.IsChecked == true ? t.Mark : "";
                Changed();
            }
            choice.Checked += (_, _) => Sync();
            choice.Unchecked += (_, _) => Sync();
            outer.Children.Add(choice);
        }
        return outer;
    }

    /// <summary>
    /// Patterns offered for every date field after the field's own format; they are passed to
    /// PdfStamps.FormatDate unchanged.
    /// </summary>
    internal static readonly string[] DateFormats =
    [
        "dd mmm yyyy", "dd-mmm-yyyy", "d mmmm yyyy", "mmmm d, yyyy", "ddd, mmmm d, yyyy",
        "dd/mm/yyyy", "dd.mm.yyyy", "dd-mm-yyyy", "mm/dd/yyyy", "yyyy-mm-dd", "dd-mmm-yy",
        "th:d mmm bbbb", "th:d mmmm bbbb", "dd/mm/bbbb", "th:d mmm yyyy",
    ];

    internal sealed record FormatChoice(string Format)
    {
        /// <summary>
        /// The combo shows each pattern as today's date formatted with it, so the user picks by
        /// example.
        /// </summary>
        public override string ToString() => PdfStamps.FormatDate(DateTime.Today, Format);
    }

    private FrameworkElement DateRow(PdfStampField f)
    {
        var grid = new System.Windows.Controls.Grid();
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(8) });
        grid.ColumnDefinitions.Add(new System.Windows.Controls.ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // Defaults to today, but nothing is stored until DateChanged runs; Place forces that for
        // every date.
        var pick = new System.Windows.Controls.DatePicker { SelectedDate = DateTime.Today, SelectedDateFormat = System.Windows.Controls.DatePickerFormat.Short, Tag = f.Name };
        // The field's own format comes first so SelectedIndex 0 selects it; empty entries are
        // dropped and duplicates collapse, so a field format of "yyyy-mm-dd" appears once, at the
        // top.
        var formats = new[] { f.DateFormat }
            .Concat(DateFormats).Where(s => s.Length > 0).Distinct().ToList();
        var fmt = new System.Windows.Controls.ComboBox
        {
            ItemsSource = formats.Select(x => new FormatChoice(x)).ToList(),
            SelectedIndex = 0, Tag = f.Name,
        };
        // Column 1 is the 8 px gap; the picker stays in the default column 0.
        System.Windows.Controls.Grid.SetColumn(fmt, 2);
        grid.Children.Add(pick);
        grid.Children.Add(fmt);

        _dates[f.Name] = (pick, fmt);
        pick.SelectedDateChanged += (_, _) => DateChanged(f.Name);
        fmt.SelectionChanged += (_, _) => DateChanged(f.Name);
        return grid;
    }

    private void DateChanged(string name)
    {
        var (pick, fmt) = _dates[name];
        var d = pick.SelectedDate ?? DateTime.Today;
        // The picked date is combined with the current time of day; with no format selected an
        // empty pattern is passed.
        _values[name] = PdfStamps.FormatDate(d.Date + DateTime.Now.TimeOfDay,
            (fmt.SelectedItem as FormatChoice)?.Format ?? "");
        Changed();
    }

    private void Changed() { _debounce.Stop(); _debounce.Start(); }

    private async Task RefreshPreview()
    {
        int mine = ++_version;
        // Snapshot, so the worker thread never reads the dictionary while UI events modify it.
        var values = new Dictionary<string, string>(_values, StringComparer.Ordinal);
        Busy.Visibility = Visibility.Visible;
        byte[]? png = null;
        try
        {
            png = await Task.Run(() =>
            {
                // The lock shared with PdfRenderService keeps this render from running at the same
                // time as other Pdfium work.
                lock (PdfRenderService.PdfiumLock)
                    return PdfStamps.RenderPng(PdfStamps.Bake(_template, _def, values), 3);
            });
        }
        catch
        {
            // Any bake or render failure leaves the previous preview in place.
            png = null;
        }
        // A stale call leaves the busy indicator alone because the newer call owns it.
        if (mine != _version)
            return;
        Busy.Visibility = Visibility.Collapsed;
        if (png == null)
            return;
        var bmp = new System.Windows.Media.Imaging.BitmapImage();
        bmp.BeginInit();
        // OnLoad decodes during EndInit so the stream is not needed later; Freeze then allows the
        // bitmap to be shared across threads.
        bmp.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bmp.StreamSource = new MemoryStream(png);
        bmp.EndInit();
        bmp.Freeze();
        PreviewImg.Source = bmp;
    }

    private void Place_Click(object sender, RoutedEventArgs e)
    {
        // Re-formats every date so stored values match the pickers even when they were never
        // touched, with the time taken at placement.
        foreach (var name in _dates.Keys.ToList())
            DateChanged(name);
        // Cancels any pending preview, since the window is closing.
        _debounce.Stop();
        DialogResult = true;
        Close();
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) { DialogResult = false; Close(); }
}
