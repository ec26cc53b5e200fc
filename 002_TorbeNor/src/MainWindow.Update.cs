using System.Windows;
using System.Windows.Controls;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>The first start after an update: it did not arrive, or here is what it brought.</summary>
public partial class MainWindow
{
    /// <summary>
    /// When the update started last time did not reach this install, says so, forgets it and returns
    /// true; otherwise false, leaving <see cref="AppSettings.UpdatingTo"/> for the what's-new window.
    /// </summary>
    private bool ReportUnfinishedUpdate()
    {
        var s = AppSettings.Current;
        if (s.UpdatingTo is not { Length: > 0 } target || !UpdateService.DidNotReach(target)) return false;
        s.UpdatingTo = null;
        s.Save();
        SoldadexDialog.Warn(Loc.Instance["upd.title"],
            string.Format(Loc.Instance["upd.notreached"], target, UpdateService.CurrentText));
        return true;
    }

    /// <summary>Once after an update arrived: the changelog's entry for this version, in the user's language.</summary>
    private void ShowWhatsNewAfterUpdate()
    {
        var s = AppSettings.Current;
        if (string.IsNullOrEmpty(s.UpdatingTo)) return;
        s.UpdatingTo = null;
        s.Save();
        var release = ChangelogService.BuiltIn.FirstOrDefault(r => r.Version == UpdateService.CurrentText);
        // No entry kept for this version: nothing to tell.
        if (release == null) return;
        ShowChanges([release]);
    }

    /// <summary>The releases' changes in a window of their own, titled with this version.</summary>
    private void ShowChanges(IReadOnlyList<ChangeRelease> releases)
    {
        var changes = new ChangesView { Margin = new Thickness(20) };
        changes.Show(releases, Loc.Instance.IsThai);
        new Wpf.Ui.Controls.FluentWindow
        {
            Title = string.Format(Loc.Instance["home.new.title"], UpdateService.CurrentText),
            Owner = this,
            Width = 520,
            MaxHeight = 640,
            SizeToContent = SizeToContent.Height,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = new ScrollViewer { Content = changes, VerticalScrollBarVisibility = ScrollBarVisibility.Auto },
        }.ShowDialog();
    }
}
