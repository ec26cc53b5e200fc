/*
 * Builds the open-dialog filter for insertable files and turns a list of files into PDF bytes with
 * a page total. Office files are converted first into a case-insensitive map, so repeated paths
 * reuse one result, and other files go through InsertSources.ToPdf. The first failure shows an
 * error and returns null.
 */
using System.IO;
using System.Windows;
using TorbeNor.Mvvm;
using TorbeNor.Services;

namespace TorbeNor.Views;

public static class InsertFiles
{
    static Loc T => Loc.Instance;

    /// <summary>
    /// The first choice joins every PDF, image and office pattern into one entry.
    /// </summary>
    public static string Filter =>
        T["ins.filter"] + "|*.pdf;*.svg;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff" +
        ";" + OfficeConvert.FilterPattern +
        "|PDF (*.pdf)|*.pdf" +
        "|" + T["office.filter"] + "|" + OfficeConvert.FilterPattern +
        "|" + T["ins.images"] + "|*.svg;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff";

    /// <summary>Everything in <paramref name="files"/> as PDF, in the same order,
    /// with the page total — or <c>null</c> when a conversion gave nothing or a
    /// file could not be read. Office files are converted together, each distinct
    /// one once.</summary>
    public static (List<byte[]> Pdfs, int Pages)? ToPdfs(Window owner, IReadOnlyList<string> files)
    {
        var office = files.Where(OfficeConvert.IsOffice).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
        var fromOffice = new Dictionary<string, byte[]>(StringComparer.OrdinalIgnoreCase);
        // A single file goes through Run, while several are passed to ConvertAll with default
        // OfficeOptions.
        if (office.Count == 1)
        {
            var one = OfficeImport.Run(owner, office[0]);
            if (one is null) return null;
            fromOffice[office[0]] = one;
        }
        else if (office.Count > 1)
        {
            var many = OfficeImport.ConvertAll(owner, office.Select(f => (f, new OfficeOptions())).ToList());
            if (many is null) return null;
            // Results are matched to office paths by position.
            for (int i = 0; i < office.Count; i++) fromOffice[office[i]] = many[i];
        }

        var pdfs = new List<byte[]>();
        int total = 0;
        foreach (var f in files)
        {
            byte[] pdf;
            try
            {
                pdf = fromOffice.TryGetValue(f, out var done) ? done : InsertSources.ToPdf(f);
                total += InsertSources.PageCount(pdf);
                pdfs.Add(pdf);
            }
            catch (Exception ex)
            {
                SoldadexDialog.Error(T["ins.title"], Path.GetFileName(f) + "\n\n" + T["ins.unreadable"]
                    + (ex is System.IO.InvalidDataException ? "" : "\n\n" + ex.Message), null);
                return null;
            }
        }
        return (pdfs, total);
    }
}
