using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using Wpf.Ui.Controls;
using static TorbeNor.Services.PdfAService;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

/// <summary>
/// PDF/A check and conversion of the open PDF. The check re-runs when the
/// Part changes and when the window opens; green ticks where nothing needs
/// doing, and Save stays enabled until a conversion has been written.
/// </summary>
public partial class PdfADialog : Wpf.Ui.Controls.FluentWindow
{
    public sealed record Row(string Text, SymbolRegular Icon, Brush Brush);

    private readonly byte[] _pdf;
    private readonly string? _title;
    private static readonly Brush Green = new SolidColorBrush(Color.FromRgb(0x10, 0x7C, 0x10));
    private static readonly Brush Amber = new SolidColorBrush(Color.FromRgb(0x9D, 0x5D, 0x00));

    public PdfADialog(byte[] pdf, string? title = null)
    {
        _pdf = pdf; _title = title;
        InitializeComponent();
        // Any stored value other than "2" or "both", including none, selects A-3b.
        if (AppSettings.Current.PdfALevel == "2") Part2.IsChecked = true;
        else if (AppSettings.Current.PdfALevel == "both") PartBoth.IsChecked = true;
        else Part3.IsChecked = true;
        // The first check waits for Loaded, so FindResource on the accent brush resolves within
        // the window's resources.
        Loaded += (_, _) => Look();
    }

    private bool Both => PartBoth.IsChecked == true;

    /// <summary>The Part 2 radio gives A-2b; anything else gives A-3b.</summary>
    private Level Level => Part2.IsChecked == true ? Level.A2b : Level.A3b;

    // ── the verdict turns with the Part ───────────────────────────────
    private void Part_Changed(object sender, RoutedEventArgs e)
    {
        // Checked can fire while the XAML is still loading, before the Verdict field is set.
        if (Verdict == null) return;   // still being constructed
        if (IsInitialized)
        {
            AppSettings.Current.PdfALevel = Both ? "both" : Level == Level.A2b ? "2" : "3"; // remember the last Part
            AppSettings.Current.Save();
        }
        Look();
    }

    /// <summary>Checks the open PDF against the chosen Part and shows the
    /// result. In 2b&3b the A-2b attachments problem is added when the
    /// check itself doesn't already report it.</summary>
    private void Look()
    {
        Report report = Check(_pdf, Level);
        if (Both)
        {
            // Attachments are not allowed in PDF/A-2b, so the 2b&3b report
            // carries that problem too.
            Report asA2 = Check(_pdf, Level.A2b);
            // Only the attachments problem is taken from the A-2b check. It is added only when the
            // A-3b report has no problem with the same code, so no row appears twice.
            IEnumerable<Problem> attachments = asA2.Problems.Where(p =>
                p.Code == "attachments" && report.Problems.All(q => q.Code != p.Code));
            report = new Report(report.Problems.Concat(attachments).ToList(), report.Fixed);
        }
        Show(report, false);
    }

    private void Show(Report report, bool converted)
    {
        var rows = new List<Row>();
        foreach (Problem p in report.Fixed) rows.Add(new Row(p.Say(), SymbolRegular.CheckmarkCircle24, Green));
        foreach (Problem p in report.Problems) rows.Add(new Row(p.Say(),
            p.Fixable ? SymbolRegular.Warning24 : SymbolRegular.ErrorCircle24,
            p.Fixable ? Amber : (Brush)FindResource("AppAccentBrush")));
        Problems.ItemsSource = rows;
        Verdict.Text = Loc.Instance[report.Passes ? converted ? "pdfa.verdict.saved" : "pdfa.verdict.already"
            : converted ? "pdfa.verdict.failed" : report.CanBeFixed ? "pdfa.verdict.fixable" : "pdfa.verdict.blocked"];
        // Save stays disabled after a conversion, so the same result is not written again.
        SaveButton.IsEnabled = !converted;
    }

    private void Save_Click(object sender, RoutedEventArgs e)
    {
        // A-2b is handled before A-3b, and the summary rows follow this order.
        Level[] levels = Both ? new[] { Level.A2b, Level.A3b } : new[] { Level };
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Filter = "PDF files (*.pdf)|*.pdf",
            FileName = Both ? (_title ?? "document") + ".pdf" : (_title ?? "document") + " (" + Suffix(Level) + ").pdf",
            AddExtension = true,
            DefaultExt = ".pdf",
        };
        // A cancelled dialog writes nothing and leaves the view unchanged.
        if (dlg.ShowDialog() != true) return;
        // If writing fails partway, files already written stay on disk and the rows are left as
        // they were.
        try
        {
            var written = new List<(Level Level, Report Report)>();
            foreach (Level l in levels)
            {
                // In 2b&3b, an A-2b check that reports attachments means no A-2b file is written.
                // The check's own report is recorded instead, so the summary still lists A-2b with
                // the attachments problem next to the A-3b file.
                bool merge = Both && l == Level.A2b
                    && Check(_pdf, l).Problems.Any(p => p.Code == "attachments");
                if (merge)
                {
                    written.Add((l, Check(_pdf, l)));
                    continue;
                }
                byte[] bytes = PdfAService.Convert(_pdf, out Report r, l, _title);
                File.WriteAllBytes(PathFor(dlg.FileName, l), bytes);
                written.Add((l, r));
            }
            ShowAll(written);
        }
        catch (Exception ex) { SoldadexDialog.Error(Loc.Instance["pdfa.title"], ex.Message); }
    }

    private static string Suffix(Level level) => level == Level.A2b ? "PDF-A-2b" : "PDF-A-3b";

    /// <summary>One pick in 2b&3b, two files out: the pick without a trailing
    /// " (PDF-A-Nb)", with <c>" (PDF-A-2b).pdf"</c> or <c>" (PDF-A-3b).pdf"</c>
    /// appended. Outside 2b&3b the picked name is used as-is.</summary>
    private string PathFor(string chosen, Level level)
    {
        if (!Both) return chosen;
        string dir = Path.GetDirectoryName(chosen) ?? "";
        string stem = Path.GetFileNameWithoutExtension(chosen);
        // Strips a trailing level suffix so it isn't doubled. For example, picking "Report
        // (PDF-A-3b).pdf" gives "Report (PDF-A-2b).pdf" and "Report (PDF-A-3b).pdf", not "Report
        // (PDF-A-3b) (PDF-A-2b).pdf".
        stem = System.Text.RegularExpressions.Regex.Replace(stem, @"\s*\(PDF-A-[23]b\)$", "");
        return Path.Combine(dir, stem + " (" + Suffix(level) + ").pdf");
    }

    /// <summary>The same box, one row per file — one file still gets the box
    /// <see cref="Show(Report, bool)"/> has always shown.</summary>
    private void ShowAll(List<(Level Level, Report Report)> written)
    {
        // A single file keeps the same detailed per-problem list as the check.
        if (written.Count == 1) { Show(written[0].Report, true); return; }

        var rows = new List<Row>();
        foreach ((Level level, Report report) in written)
        {
            // "PDF-A-2b" becomes "PDF/A-2b" for display. The hyphen form exists only because file
            // names cannot hold a slash.
            string s = Suffix(level).Replace("PDF-A-", "PDF/A-");
            rows.Add(report.Passes
                ? new Row(string.Format(Loc.Instance["pdfa.file.ok"], s), SymbolRegular.CheckmarkCircle24, Green)
                : new Row(string.Format(Loc.Instance["pdfa.file.no"], s,
                        string.Join(" · ", report.Problems.Select(p => p.Say()))),
                    SymbolRegular.ErrorCircle24, (Brush)FindResource("AppAccentBrush")));
        }
        Problems.ItemsSource = rows;
        Verdict.Text = Loc.Instance[written.All(w => w.Report.Passes) ? "pdfa.verdict.savedboth" : "pdfa.verdict.savedsome"];
        SaveButton.IsEnabled = false;
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}
