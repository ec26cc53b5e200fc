using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using TorbeNor.Mvvm;
using TorbeNor.Services;
using TorbeNor.ViewModels;
using Wpf.Ui.Controls;
using ListView = System.Windows.Controls.ListView;
using PageRange = TorbeNor.Services.PageRange;
using TextBlock = System.Windows.Controls.TextBlock;

namespace TorbeNor.Views;

/// <summary>
/// The fonts the document uses (<see cref="FontCensus"/>): each with where it comes from - the
/// file, this computer, or nowhere, so its text is drawn in another face - and the pages it is on.
/// A missing font is mended by adding its font file to this computer; the warning about missing
/// fonts can be turned off here.
/// </summary>
public sealed class FontsDialog : FluentWindow
{
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int AddFontResource(string file);

    private readonly byte[] _pdf;
    private readonly ListView _list = new() { Height = 320 };

    /// <summary>A font was added to this computer here, so the pages are to be drawn again.</summary>
    public bool Downloaded { get; private set; }

    private sealed record Row(string Font, string Kind, string Where, string Pages);

    private static string L(string key) => Loc.Instance[key];

    public FontsDialog(byte[] pdf)
    {
        _pdf = pdf;
        Title = L("fd.title");
        Width = 680;
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        var columns = new GridView();
        foreach (var (header, path, width) in new[] { (L("fd.font"), nameof(Row.Font), 220.0), (L("fd.kind"), nameof(Row.Kind), 90.0),
                     (L("fd.where"), nameof(Row.Where), 210.0), (L("fd.pages"), nameof(Row.Pages), 100.0) })
            columns.Columns.Add(new GridViewColumn { Header = header, DisplayMemberBinding = new System.Windows.Data.Binding(path), Width = width });
        _list.View = columns;
        var warn = new CheckBox { Content = L("fd.warn"), IsChecked = AppSettings.Current.WarnMissingFonts, Margin = new Thickness(0, 12, 0, 0) };
        warn.Click += (_, _) =>
        {
            AppSettings.Current.WarnMissingFonts = warn.IsChecked == true;
            AppSettings.Current.Save();
        };
        var body = new StackPanel { Margin = new Thickness(20) };
        body.Children.Add(_list);
        body.Children.Add(new TextBlock { Text = L("fd.help"), TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(0, 8, 0, 0) });
        body.Children.Add(warn);
        body.Children.Add(FormLayout.Buttons(FormLayout.Button(L("fd.add"), (_, _) => AddFont()),
            FormLayout.Button(L("exp.done.close"), (_, _) => Close())));
        Content = body;
        Fill();
    }

    /// <summary>The fonts, the missing ones first.</summary>
    private void Fill() => _list.ItemsSource = FontCensus.Read(_pdf)
        .Select(f => (Font: f, Missing: DocumentViewModel.IsMissing(f)))
        .OrderByDescending(f => f.Missing)
        .Select(f => new Row(DocumentViewModel.FamilyOf(f.Font) is { Length: > 0 } n ? n : f.Font.Name, f.Font.Type,
            L(f.Missing ? "fd.missing" : !f.Font.Embedded ? "fd.installed" : f.Font.Subset ? "fd.subset" : "fd.embedded"),
            PageRange.Describe(f.Font.Pages.Select(p => p - 1))))
        .ToList();

    /// <summary>
    /// Adds a font file to this computer for the user (Windows' per-user fonts folder, registered
    /// and loaded at once), so the text that asks for it is drawn in it.
    /// </summary>
    private void AddFont()
    {
        var pick = new OpenFileDialog { Filter = L("fd.filter") + "|*.ttf;*.ttc;*.otf" };
        if (pick.ShowDialog(this) != true) return;
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
            Directory.CreateDirectory(folder);
            string target = Path.Combine(folder, Path.GetFileName(pick.FileName));
            File.Copy(pick.FileName, target, overwrite: true);
            using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows NT\CurrentVersion\Fonts"))
                key.SetValue(Path.GetFileNameWithoutExtension(target) + " (TrueType)", target);
            AddFontResource(target);
            PdfFontSetup.Reindex();
            Downloaded = true;
            Fill();
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Security.SecurityException)
        {
            SoldadexDialog.Error(Title, L("fd.addfailed"), e.Message);
        }
    }
}
