/*
 * Downloads the update's installer once the dialog loads and reports progress on screen. On
 * success the path goes into InstallerPath and the dialog finishes with true; on cancellation, or
 * on failure after a warning and a browser fallback, it finishes with false.
 */
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

public partial class UpdateDownloadDialog
{
    public string? InstallerPath { get; private set; }
    private readonly UpdateInfo _upd;
    private readonly CancellationTokenSource _cts = new();

    public UpdateDownloadDialog(UpdateInfo upd)
    {
        InitializeComponent();
        _upd = upd;
        HeaderText.Text = string.Format(Loc.Instance["upd.dl.header"], upd.Latest);
        Loaded += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        // Created on the UI thread, so callbacks run there and may set controls; p is scaled by
        // 100, so 0.42 shows "42%".
        var progress = new Progress<double>(p =>
        {
            Bar.Value = p;
            PercentText.Text = $"{p * 100:0}%";
            StateText.Text = Loc.Instance["upd.dl.downloading"];
        });
        var path = await UpdateService.DownloadInstallerAsync(_upd.SetupUrl, progress, _cts.Token);
        // Checked before the null test, so a cancelled download shows no failure warning and opens
        // no browser.
        if (_cts.IsCancellationRequested) { DialogClose.Finish(this, false); return; }
        if (path is null)
        {
            SoldadexDialog.Warn(Loc.Instance["upd.title"], Loc.Instance["upd.dl.failed"], null);
            // Fallback: browser download.
            try { Process.Start(new ProcessStartInfo(_upd.Url) { UseShellExecute = true }); } catch { }
            DialogClose.Finish(this, false);
            return;
        }
        InstallerPath = path;
        DialogClose.Finish(this, true);
    }

    /// <summary>
    /// Only signals the token; RunAsync finishes the dialog after the download call returns.
    /// </summary>
    private void Cancel_Click(object sender, RoutedEventArgs e) => _cts.Cancel();
}
