using System.IO;
using System.Windows;
using System.Windows.Controls;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// Bringing Office files in as PDF: the choices for one file (what goes in, a workbook's sheets,
/// page size, layout, quality) with the program that will convert it, then the conversion with its progress. The
/// texts are the Office add-in's (office.*).
/// </summary>
public static class OfficeImport
{
    private static string T(string key) => Loc.Instance[key];

    private static string AppName(OfficeKind kind) => kind switch { OfficeKind.Excel => "Excel", OfficeKind.PowerPoint => "PowerPoint", _ => "Word" };

    /// <summary>Asks how to convert one Office file, then converts it; null when cancelled, impossible or failed (the user is told).</summary>
    public static byte[]? Run(Window owner, string path)
    {
        if (OfficeConvert.KindOf(path) is not { } kind)
        {
            SoldadexDialog.Error(T("office.title"), T("office.notoffice"));
            return null;
        }
        if (Engine(kind) is not { } engine) return null;
        if (Ask(owner, path, kind, engine) is not { } options) return null;
        return ConvertAll(owner, [(path, options)]) is [var pdf] ? pdf : null;
    }

    /// <summary>Converts Office files one after another, showing which; null when one fails (the user is told which and why).</summary>
    public static List<byte[]>? ConvertAll(Window owner, IReadOnlyList<(string File, OfficeOptions Options)> files)
    {
        var done = new List<byte[]>();
        for (int i = 0; i < files.Count; i++)
        {
            var (file, options) = files[i];
            if (OfficeConvert.KindOf(file) is not { } kind || Engine(kind) is not { } engine) return null;
            var work = Task.Run(() => OfficeConvert.ToPdf(file, options, engine, InsertSources.OfficeTimeout));
            string header = files.Count == 1 ? T("office.progress") : string.Format(T("office.progressn"), i + 1, files.Count);
            new SaveProgressDialog(work, T("office.title"), header, Path.GetFileName(file)) { Owner = owner }.ShowDialog();
            string program = engine == OfficeEngine.MsOffice ? AppName(kind) : "LibreOffice";
            try { done.Add(work.GetAwaiter().GetResult()); }
            catch (TimeoutException) { SoldadexDialog.Error(T("office.title"), string.Format(T("office.timeout"), program)); return null; }
            catch (InvalidOperationException e)
            {
                SoldadexDialog.Error(T("office.title"), e.Message.Contains("password", StringComparison.OrdinalIgnoreCase)
                    ? T("office.password") : string.Format(T("office.failed"), program, e.Message));
                return null;
            }
        }
        return done;
    }

    /// <summary>The program to convert with; null (the user told what is needed) when there is none.</summary>
    private static OfficeEngine? Engine(OfficeKind kind)
    {
        if (OfficeConvert.Engines(kind) is [var first, ..]) return first;
        SoldadexDialog.Error(T("office.title"), string.Format(T("office.engine.none"), AppName(kind)));
        return null;
    }

    /// <summary>The choices for one file; null when cancelled.</summary>
    private static OfficeOptions? Ask(Window owner, string path, OfficeKind kind, OfficeEngine engine)
    {
        var panel = new StackPanel { Margin = new Thickness(20) };
        panel.Children.Add(new TextBlock { Text = Path.GetFileName(path), FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 10) });
        var bookmarks = new CheckBox { Content = T(kind == OfficeKind.Excel ? "office.bm.sheets" : "office.bm.headings"), IsChecked = true };
        var comments = new CheckBox { Content = T("office.comments"), Margin = new Thickness(0, 4, 0, 0) };
        var fit = new ComboBox { Margin = new Thickness(0, 2, 0, 0), Items = { T("office.pagesize.asset"), T("office.pagesize.fit") }, SelectedIndex = 0 };
        var layout = new ComboBox { Margin = new Thickness(0, 2, 0, 0), SelectedIndex = 0 };
        int[] perPage = [1, 2, 3, 4, 6, 9];
        foreach (int n in perPage) layout.Items.Add(n == 1 ? T("office.layout.1") : string.Format(T("office.layout.n"), n));
        layout.Items.Add(T("office.layout.notes"));
        var quality = new ComboBox { Margin = new Thickness(0, 2, 0, 0), Items = { T("office.quality.print"), T("office.quality.email") }, SelectedIndex = 0 };
        panel.Children.Add(bookmarks);
        if (kind == OfficeKind.Word) panel.Children.Add(comments);
        if (kind == OfficeKind.Excel) { panel.Children.Add(new TextBlock { Text = T("office.pagesize"), Margin = new Thickness(0, 10, 0, 0) }); panel.Children.Add(fit); }
        // A workbook of more than one sheet: a box a sheet, all ticked.
        var sheets = OfficeConvert.SheetNames(path) is { Count: > 1 } names ? names.Select(n => new CheckBox { Content = n, IsChecked = true }).ToList() : [];
        if (sheets.Count > 0) panel.Children.Add(new TextBlock { Text = T("office.sheets"), Margin = new Thickness(0, 10, 0, 0) });
        foreach (var sheet in sheets) panel.Children.Add(sheet);
        if (kind == OfficeKind.PowerPoint) { panel.Children.Add(new TextBlock { Text = T("office.layout"), Margin = new Thickness(0, 10, 0, 0) }); panel.Children.Add(layout); }
        panel.Children.Add(new TextBlock { Text = T("office.quality"), Margin = new Thickness(0, 10, 0, 0) });
        panel.Children.Add(quality);
        panel.Children.Add(new TextBlock
        {
            Text = engine == OfficeEngine.MsOffice ? string.Format(T("office.engine.ms"), AppName(kind)) : T("office.engine.lo"),
            TextWrapping = TextWrapping.Wrap, Opacity = 0.7, Margin = new Thickness(0, 12, 0, 0), MaxWidth = 360,
        });
        if (!MainWindow.AskIn(owner, T("office.title"), T("office.convert"), panel)) return null;
        bool notes = layout.SelectedIndex == perPage.Length;
        return new OfficeOptions
        {
            Bookmarks = bookmarks.IsChecked == true,
            IncludeComments = kind == OfficeKind.Word && comments.IsChecked == true,
            Sheets = sheets.Any(b => b.IsChecked != true) ? [.. sheets.Where(b => b.IsChecked == true).Select(b => (string)b.Content)] : null,
            FitToWidth = kind == OfficeKind.Excel && fit.SelectedIndex == 1,
            SlidesPerPage = notes ? 1 : perPage[Math.Max(0, layout.SelectedIndex)],
            NotesPages = kind == OfficeKind.PowerPoint && notes,
            ForEmail = quality.SelectedIndex == 1,
        };
    }
}
