using System.Diagnostics;
using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// Settings and help: the settings window, the light/dark switch, the manual and the seller's page, the shortcuts, about,
/// the licence window and what's new.
/// </summary>
public partial class MainWindow
{
    private void Menu_Settings(object sender, RoutedEventArgs e)
    {
        new SettingsDialog(theme => ThemeService.Apply(ThemeService.ModeFor(theme))) { Owner = this }.ShowDialog();
        // The start screen names the user and says whether updates are checked, in the language chosen;
        // the recent files' page counts are read again in it.
        foreach (var file in _shell.Recent) file.RefreshLanguage();
        _shell.Start.Refresh(_shell.Recent);
    }

    /// <summary>The status bar's switch between light and dark (<see cref="ThemeService.Toggle"/>), kept as the theme chosen.</summary>
    private void Theme_Toggle(object sender, RoutedEventArgs e)
    {
        ThemeService.Toggle();
        AppSettings.Current.Theme = ThemeService.IsDark ? AppTheme.Dark : AppTheme.Light;
        AppSettings.Current.Save();
    }

    private void Menu_Manual(object sender, RoutedEventArgs e) => OpenLink(SellerInfo.ManualUrl);

    /// <summary>The seller's page, where a coffee is bought for the makers.</summary>
    private void Menu_BuyCoffee(object sender, RoutedEventArgs e) => OpenLink(SellerInfo.Website);

    /// <summary>Opens a web page in the browser; without one there is nothing to open it in.</summary>
    private static void OpenLink(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); } catch { /* no browser */ }
    }

    private void Menu_Shortcuts(object sender, RoutedEventArgs e) => new ShortcutsDialog { Owner = this }.ShowDialog();

    private void Menu_About(object sender, RoutedEventArgs e)
    {
        var seller = Loc.Instance.IsThai ? SellerInfo.NameTh : SellerInfo.Name;
        SoldadexDialog.Info(L("about.title"),
            string.Format(L("about.body"), UpdateService.CurrentText, _shell.Start.LicenseText, seller),
            SellerInfo.Website + "\n" + SellerInfo.SupportEmail);
    }

    private void Menu_License(object sender, RoutedEventArgs e)
    {
        new ActivateDialog { Owner = this }.ShowDialog();
        // An activation (or a licence taken off) opens or closes the gates and changes the plan shown.
        RefreshProGates();
        _shell.Start.Refresh(_shell.Recent);
    }

    /// <summary>Every release up to this one, newest first: the kept log, or the feed's when it lacks this version.</summary>
    private async void Menu_WhatsNew(object sender, RoutedEventArgs e)
    {
        var log = await ChangelogService.FetchAsync(UpdateService.Current) ?? ChangelogService.BuiltIn;
        var releases = ChangelogService.Between(log, new Version(0, 0, 0), UpdateService.Current);
        if (releases.Count == 0)
        {
            SoldadexDialog.Info(string.Format(L("home.new.title"), UpdateService.CurrentText), L("about.nonews"));
            return;
        }
        ShowChanges(releases);
    }
}
