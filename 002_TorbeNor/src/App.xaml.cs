using System.Windows;
using System.Windows.Media;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.Views;

namespace TorbeNor;

/// <summary>
/// The program's start: the language and theme from the settings, then what the command line
/// asks (<see cref="StartCommand"/>) — the main window with files opened, combined or printed in,
/// the Office add-in's options dialog, or its mail job.
/// </summary>
public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        Loc.SetLanguage(AppSettings.Current.Language);
        PdfFontSetup.Ensure();
        // The signature colours' brushes, which the dialogs look up by name (SigGoodWashBrush, …).
        SignatureBadge.Register(Resources);
        FormAuthorService.CaptionPicture = FormCaption.Picture;
        // Until a main window shows, closing a dialog must not end the program.
        ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            await Run(StartCommand.Parse(e.Args));
        }
        catch (Exception error)
        {
            SoldadexDialog.Error("torbeNor", error.Message);
            if (MainWindow is not { IsVisible: true }) Shutdown(1);
        }
    }

    /// <summary>The main window, themed and shown; the program ends when its last window (a torn-off one too) closes.</summary>
    private MainWindow ShowMain()
    {
        if (MainWindow is MainWindow shown) return shown;
        var main = new MainWindow();
        MainWindow = main;
        ThemeService.Initialize(main, ThemeService.ModeFor(AppSettings.Current.Theme));
        main.Show();
        ShutdownMode = ShutdownMode.OnLastWindowClose;
        return main;
    }

    /// <summary>
    /// Sets the accent colour the editor draws with ("#RRGGBB" or "#AARRGGBB"); with none, or one
    /// that cannot be read, the theme's own accent. Called by <see cref="ThemeService"/> after every
    /// theme change.
    /// </summary>
    public static void ApplyAccent(string? colour)
    {
        if (Current is not { } app) return;
        Brush? accent = null;
        if (!string.IsNullOrWhiteSpace(colour))
        {
            try { accent = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour.Trim())); }
            catch (FormatException) { }
        }
        if (accent == null) app.Resources.Remove("AccentFillColorDefaultBrush");   // the theme's own shows again
        else
        {
            accent.Freeze();
            app.Resources["AccentFillColorDefaultBrush"] = accent;
        }
        app.Resources["AppAccentBrush"] = accent ?? app.TryFindResource("AccentFillColorDefaultBrush") as Brush
            ?? new SolidColorBrush(Color.FromRgb(0x00, 0x5F, 0xB8));
    }
}
