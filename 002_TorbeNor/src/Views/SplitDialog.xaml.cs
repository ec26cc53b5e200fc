/*
 * Collects a split plan for a document with a known page count: an output folder, a base file name
 * and groups of zero-based page indices. The constructor prefills the folder and name from the
 * source path. Split_Click then builds the groups either in fixed-size chunks or from a
 * comma-separated list of ranges, and checks the folder and name. Only when every check passes
 * does it publish Groups and close with DialogResult true, so callers read OutFolder, BaseName and
 * Groups after a true result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;
using Wpf.Ui.Controls;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views
{
    public partial class SplitDialog : FluentWindow
    {
        private readonly int _pageCount;

        public string OutFolder => FolderBox.Text.Trim();
        public string BaseName => BaseBox.Text.Trim();
        public List<List<int>> Groups { get; private set; } = new();

        public SplitDialog(int pageCount, string sourcePath)
        {
            InitializeComponent();
            _pageCount = pageCount;
            InfoText.Text = string.Format(Loc.Instance["split.info"], pageCount);
            FolderBox.Text = VolatilePath.SafeFolderFor(sourcePath);
            // A null source path yields the base name "document".
            BaseBox.Text = Path.GetFileNameWithoutExtension(sourcePath ?? "document");
        }

        private void Browse_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            var dlg = new OpenFolderDialog { InitialDirectory = FolderBox.Text };
            if (dlg.ShowDialog(this) == true) FolderBox.Text = dlg.FolderName;
        }

        private void Split_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            List<List<int>> groups = new();
            if (ModeEvery.IsChecked == true)
            {
                if (!int.TryParse(EveryBox.Text.Trim(), out int n) || n < 1)
                { SoldadexDialog.Error(Loc.Instance["rb.split"], Loc.Instance["split.badn"], null); return; }
                // Each chunk starts n pages after the previous one, and Math.Min shortens the last
                // chunk. For example, with 10 pages and n = 4 the groups are [0..3], [4..7] and
                // [8, 9].
                for (int start = 0; start < _pageCount; start += n)
                    groups.Add(Enumerable.Range(start, Math.Min(n, _pageCount - start)).ToList());
            }
            else
            {
                foreach (var part in RangesBox.Text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    // The limit of 2 keeps everything after the first '-' in the second end, so
                    // "3-5-7" fails to parse as a range and is then also rejected as a single
                    // page.
                    var ends = part.Split('-', 2, StringSplitOptions.TrimEntries);
                    var g = new List<int>();
                    // A reversed range such as "5-2" is read as 2..5, and both ends are clamped to
                    // 1.._pageCount. With 10 pages, "8-12" gives indices 7, 8, 9. Entries that
                    // parse to no valid page are dropped without an error.
                    if (ends.Length == 2 && int.TryParse(ends[0], out int a) && int.TryParse(ends[1], out int b))
                        for (int p = Math.Max(Math.Min(a, b), 1); p <= Math.Min(Math.Max(a, b), _pageCount); p++)
                        { if (p >= 1 && p <= _pageCount) g.Add(p - 1); }
                    else if (int.TryParse(part, out int q) && q >= 1 && q <= _pageCount)
                        g.Add(q - 1);
                    // Empty groups are skipped. Overlapping pages across groups are kept as given.
                    if (g.Count > 0) groups.Add(g);
                }
                if (groups.Count == 0)
                { SoldadexDialog.Error(Loc.Instance["rb.split"], Loc.Instance["split.badranges"], null); return; }
            }
            if (string.IsNullOrWhiteSpace(OutFolder) || !Directory.Exists(OutFolder))
            { SoldadexDialog.Error(Loc.Instance["rb.split"], Loc.Instance["split.badfolder"], null); return; }
            if (string.IsNullOrWhiteSpace(BaseName))
            { SoldadexDialog.Error(Loc.Instance["rb.split"], Loc.Instance["split.badname"], null); return; }

            // Groups is assigned only after all validation, so a failed or cancelled dialog leaves
            // it empty.
            Groups = groups;
            DialogResult = true;
            Close();
        }

        private void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) { DialogResult = false; Close(); }
    }
}
