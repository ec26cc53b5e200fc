using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using Wpf.Ui.Controls;
using Button = System.Windows.Controls.Button;
using Image = System.Windows.Controls.Image;
using TextBlock = System.Windows.Controls.TextBlock;
using TextBox = System.Windows.Controls.TextBox;
using PageRange = TorbeNor.Services.PageRange;

namespace TorbeNor.Views;

/// <summary>
/// The print window: the printer and its own settings (<see cref="PrinterSettingsUi"/>), the pages,
/// copies, size on the paper, comments and form fields printed or not, grey; a preview of each page
/// as it will print, and the printing itself (<see cref="PrintService.BuildFixedDocument"/>).
/// </summary>
public sealed class PrintPreviewDialog : FluentWindow
{
    /// <summary>The dots per inch the pages are drawn at for the printer.</summary>
    private const int PrintDpi = 200;

    private readonly Func<bool, byte[]> _source;
    private readonly Dictionary<bool, byte[]> _bytes = [];
    private readonly string _documentTitle;
    private readonly int _pageCount;
    private readonly LocalPrintServer? _server;
    private readonly List<PrintQueue> _queues = [];
    private readonly ComboBox _printer = new(), _size = new();
    private readonly TextBox _pages, _copies = new() { Text = "1", Width = 60, HorizontalAlignment = HorizontalAlignment.Left };
    private readonly CheckBox _comments = new() { IsChecked = true }, _grey = new();
    private readonly Image _preview = new() { Stretch = Stretch.Uniform };
    private readonly TextBlock _previewText = new() { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(8, 0, 8, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly Button _print;
    private PrintTicket? _ticket;
    private int _shown, _previewVersion;

    private static string L(string key) => Loc.Instance[key];

    /// <param name="source">The document as it prints: with the comments painted in (true) or without them.</param>
    /// <param name="pages">The pages (from 0) offered to print.</param>
    public PrintPreviewDialog(Func<bool, byte[]> source, string documentTitle, int pageCount, IReadOnlyList<int> pages)
    {
        _source = source;
        _documentTitle = documentTitle;
        _pageCount = pageCount;
        _pages = new TextBox { Text = PageRange.Describe(pages) };
        Title = L("pr.title");
        Width = 900;
        Height = 640;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        _size.ItemsSource = new[] { L("pr.fit"), L("pr.actual") };
        _size.SelectedIndex = 0;
        _comments.Content = L("pr.comments");
        _grey.Content = L("pr.grey");
        _print = FormLayout.Button(L("pr.print"), (_, _) => Print());
        try
        {
            _server = new LocalPrintServer();
            _queues.AddRange(_server.GetPrintQueues([EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections]));
            string? standard = LocalPrintServer.GetDefaultPrintQueue()?.FullName;
            _printer.ItemsSource = _queues.Select(q => q.FullName).ToList();
            _printer.SelectedIndex = Math.Max(0, _queues.FindIndex(q => q.FullName == standard));
        }
        catch (PrintSystemException) { }
        _print.IsEnabled = _queues.Count > 0;
        _printer.SelectionChanged += (_, _) => TakePrinterTicket();
        TakePrinterTicket();

        var settings = FormLayout.Button(L("pr.settings"), (_, _) => PrinterSettings());
        settings.Margin = new Thickness(0, 4, 0, 4);
        settings.HorizontalAlignment = HorizontalAlignment.Left;
        var form = new StackPanel { Width = 320, Margin = new Thickness(0, 0, 16, 0) };
        form.Children.Add(FormLayout.Rows((L("pr.printer"), _printer), ("", settings), (L("pr.pages"), _pages),
            (L("pr.copies"), _copies), (L("pr.size"), _size)));
        form.Children.Add(_comments);
        form.Children.Add(_grey);
        if (_queues.Count == 0) form.Children.Add(new TextBlock { Text = L("pr.noprinter"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) });
        form.Children.Add(FormLayout.Buttons(_print, FormLayout.Button(L("common.cancel"), (_, _) => Close())));

        var nav = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 8, 0, 0) };
        nav.Children.Add(FormLayout.Button("‹", (_, _) => { _shown--; ShowPreview(); }));
        nav.Children.Add(_previewText);
        nav.Children.Add(FormLayout.Button("›", (_, _) => { _shown++; ShowPreview(); }));
        var sheet = new Border { Child = _preview, Background = Brushes.Gray, Padding = new Thickness(12) };
        var preview = new DockPanel();
        DockPanel.SetDock(nav, Dock.Bottom);
        preview.Children.Add(nav);
        preview.Children.Add(sheet);
        var layout = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(form, Dock.Left);
        layout.Children.Add(form);
        layout.Children.Add(preview);
        Content = layout;

        _pages.TextChanged += (_, _) => ShowPreview();
        _comments.Click += (_, _) => ShowPreview();
        _grey.Click += (_, _) => ShowPreview();
        Loaded += (_, _) => ShowPreview();
        Closed += (_, _) => _server?.Dispose();
    }

    private bool Comments => _comments.IsChecked == true;

    private bool Grey => _grey.IsChecked == true;

    private PrintQueue? Queue => _printer.SelectedIndex >= 0 && _printer.SelectedIndex < _queues.Count ? _queues[_printer.SelectedIndex] : null;

    /// <summary>The document as it prints, made once for each choice of comments.</summary>
    private byte[] Bytes(bool comments) => _bytes.TryGetValue(comments, out var b) ? b : _bytes[comments] = _source(comments);

    /// <summary>The printer's own settings, as the user last left them, start the job's.</summary>
    private void TakePrinterTicket()
    {
        try { _ticket = Queue is { } q ? (q.UserPrintTicket ?? q.DefaultPrintTicket)?.Clone() : null; }
        catch (PrintSystemException) { _ticket = null; }
        if (_ticket?.CopyCount is int copies) _copies.Text = copies.ToString();
    }

    /// <summary>The printer driver's own settings window, started from the job's settings.</summary>
    private void PrinterSettings()
    {
        if (Queue is not { } queue) return;
        _ticket ??= new PrintTicket();
        _ticket.CopyCount = (int)Math.Clamp(FormLayout.Number(_copies, 1), 1, 999);
        if (PrinterSettingsUi.Show(new WindowInteropHelper(this).Handle, queue, _ticket) is not { } chosen) return;
        _ticket = chosen;
        if (chosen.CopyCount is int copies) _copies.Text = copies.ToString();
    }

    /// <summary>One of the chosen pages, drawn as it will print; the arrows go through them.</summary>
    private async void ShowPreview()
    {
        var pages = PageRange.Parse(_pages.Text, _pageCount);
        int version = ++_previewVersion;
        if (pages.Count == 0)
        {
            _preview.Source = null;
            _previewText.Text = L("msg.nopagesinrange");
            return;
        }
        _shown = Math.Clamp(_shown, 0, pages.Count - 1);
        int page = pages[_shown];
        bool comments = Comments, grey = Grey;
        var bytes = Bytes(comments);
        _previewText.Text = string.Format(L("pr.page"), _shown + 1, pages.Count, page + 1);
        var picture = await Task.Run(() => PrintService.RenderPreviewPage(bytes, page, comments, grey, 1.0));
        if (version == _previewVersion) _preview.Source = picture;
    }

    /// <summary>
    /// Sends the chosen pages to the printer, each fitted to the paper (or at its own size) and
    /// the paper turned to the first page's way round.
    /// </summary>
    private void Print()
    {
        var pages = PageRange.Parse(_pages.Text, _pageCount);
        if (Queue is not { } queue) return;
        if (pages.Count == 0)
        {
            SoldadexDialog.Warn(Title, L("msg.nopagesinrange"));
            return;
        }
        var ticket = _ticket ?? new PrintTicket();
        ticket.CopyCount = (int)Math.Clamp(FormLayout.Number(_copies, 1), 1, 999);
        var bytes = Bytes(Comments);
        // The paper in 1/96 inch; A4 when the printer names none.
        double width = ticket.PageMediaSize?.Width ?? 793.7, height = ticket.PageMediaSize?.Height ?? 1122.5;
        if (DocumentInfo.Read(bytes)?.PageSizes is { } sizes && pages[0] < sizes.Count)
        {
            bool landscape = sizes[pages[0]].Width > sizes[pages[0]].Height;
            ticket.PageOrientation = landscape ? PageOrientation.Landscape : PageOrientation.Portrait;
            if (landscape != width > height) (width, height) = (height, width);
        }
        // The pages are drawn for the printer on this thread; the wait cursor shows meanwhile.
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            var document = PrintService.BuildFixedDocument(bytes, pages, width, height, PrintDpi, Comments, Grey, fitToPage: _size.SelectedIndex == 0);
            queue.CurrentJobSettings.Description = _documentTitle;
            PrintQueue.CreateXpsDocumentWriter(queue).Write(document.DocumentPaginator, ticket);
            Mouse.OverrideCursor = null;
            Close();
        }
        catch (Exception e) when (e is PrintSystemException or InvalidOperationException or System.IO.IOException)
        {
            Mouse.OverrideCursor = null;
            SoldadexDialog.Error(Title, L("pr.failed"), e.Message);
        }
    }
}
