using System.IO;
using System.Windows;

namespace TorbeNor.Views;

/// <summary>Окошко ожидания на время долгой записи. Запись идёт на фоновом потоке; закрыть
/// окно можно только после её окончания. Ошибка уходит вызывающему — он показывает её сам.</summary>
public partial class SaveProgressDialog
{
    private readonly Func<byte[]> _build;
    private readonly Task? _work;
    private bool _done;

    /// <summary>Собрать документ и записать его в файл, пока окно открыто.</summary>
    public SaveProgressDialog(Func<byte[]> build, string path, string fileName)
    {
        InitializeComponent();
        _build = build;
        _path = path;
        FileText.Text = fileName;
        Loaded += OnLoaded;
        // The window refuses to close until the work is over; only OnLoaded or Abandon set the
        // flag.
        Closing += (_, e) => { if (!_done) e.Cancel = true; };
    }

    /// <summary>Дождаться уже запущенной работы (почта, календарь). Заголовок и подпись — свои:
    /// тут не PDF.</summary>
    public SaveProgressDialog(Task work, string title, string header, string detail)
    {
        InitializeComponent();
        _work = work;
        Title = title;
        Bar.Title = title;
        HeaderText.Text = header;
        FileText.Text = detail;
        Loaded += OnLoaded;
        Closing += (_, e) => { if (!_done) e.Cancel = true; };
    }

    /// <summary>Закрыть окно, не дожидаясь окончания работы.</summary>
    public void Abandon()
    {
        // Setting the flag first lets Close pass the Closing guard; a close that fails is ignored.
        _done = true;
        try { Close(); } catch { }
    }

    public byte[]? Bytes { get; private set; }
    public Exception? Error { get; private set; }
    private readonly string _path = "";

    private async void OnLoaded(object sender, RoutedEventArgs e)
    {
        if (_work != null)
        {
            // Exceptions from the passed task are swallowed here; the caller reads them from the
            // task itself.
            try { await _work; } catch { /* ошибку показывает вызывающий */ }
            _done = true;
            Close();
            return;
        }
        try
        {
            // Building and writing both run off the UI thread so the window stays responsive.
            Bytes = await Task.Run(() =>
            {
                var bytes = _build();
                File.WriteAllBytes(_path, bytes);   // в файл — тоже здесь: диск держит дольше сборки
                return bytes;
            });
        }
        catch (Exception ex) { Error = ex; }
        finally
        {
            _done = true;
            Close();
        }
    }
}
