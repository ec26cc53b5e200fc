using System.Collections.Generic;
using System.IO;

namespace TorbeNor.Services;

/// <summary>
/// The file name and the named arguments of Office's own ExportAsFixedFormat, built from the
/// options and the scope. The values are Office's enumeration numbers, boxed as int and bool.
/// </summary>
public static class OfficePdfCall
{
    /// <summary>The document's name with .pdf in place of its extension: "Report.docx" gives "Report.pdf".</summary>
    public static string PdfName(string docName) => Path.GetFileNameWithoutExtension(docName) + ".pdf";

    /// <summary>The PDF beside the original; null when the document has never been saved.</summary>
    public static string? BesideOriginal(string? folder, string name) =>
        folder is null ? null : Path.Combine(folder, PdfName(name));

    /// <summary>Word's Document.ExportAsFixedFormat.</summary>
    public static IDictionary<string, object> Word(OfficePdfOptions o, OfficePdfScope scope, string path) => new Dictionary<string, object>
    {
        ["OutputFileName"] = path,
        ["ExportFormat"] = 17,                                 // wdExportFormatPDF
        ["OpenAfterExport"] = false,
        ["OptimizeFor"] = o.ForScreen ? 1 : 0,                 // wdExportOptimizeForOnScreen / ForPrint
        ["Range"] = scope switch
        {
            OfficePdfScope.Current => 2,                       // wdExportCurrentPage
            OfficePdfScope.Selection => 1,                     // wdExportSelection
            _ => 0,                                            // wdExportAllDocument
        },
        ["Item"] = 0,                                          // wdExportDocumentContent
        ["IncludeDocProps"] = true,
        ["KeepIRM"] = true,
        ["CreateBookmarks"] = o.Bookmarks ? 1 : 0,             // wdExportCreateHeadingBookmarks / NoBookmarks
        ["DocStructureTags"] = true,
        ["BitmapMissingFonts"] = true,
        ["UseISO19005_1"] = o.PdfA,
    };

    /// <summary>
    /// Excel's ExportAsFixedFormat, the same on a workbook, a sheet or a range. Excel has no
    /// PDF/A or bookmark argument, which is why the ribbon hides those switches there.
    /// </summary>
    public static IDictionary<string, object> Excel(OfficePdfOptions o, string path) => new Dictionary<string, object>
    {
        ["Type"] = 0,                                          // xlTypePDF
        ["Filename"] = path,
        ["Quality"] = o.ForScreen ? 1 : 0,                     // xlQualityMinimum / xlQualityStandard
        ["IncludeDocProperties"] = true,
        ["IgnorePrintAreas"] = false,
        ["OpenAfterPublish"] = false,
    };

    /// <summary>
    /// PowerPoint's Presentation.ExportAsFixedFormat. PowerPointExport unboxes these exact keys
    /// as int and bool for the direct vtable call, so no other box type may be used here.
    /// </summary>
    public static IDictionary<string, object> PowerPoint(OfficePdfOptions o, OfficePdfScope scope, string path) => new Dictionary<string, object>
    {
        ["Path"] = path,
        ["FixedFormatType"] = 2,                               // ppFixedFormatTypePDF
        ["Intent"] = o.ForScreen ? 1 : 2,                      // ppFixedFormatIntentScreen / Print
        ["FrameSlides"] = 0,                                   // msoFalse
        ["HandoutOrder"] = 1,                                  // ppPrintHandoutVerticalFirst
        ["OutputType"] = 1,                                    // ppPrintOutputSlides
        ["PrintHiddenSlides"] = 0,                             // msoFalse
        ["RangeType"] = scope switch
        {
            OfficePdfScope.Current => 3,                       // ppPrintCurrent
            OfficePdfScope.Selection => 2,                     // ppPrintSelection
            _ => 1,                                            // ppPrintAll
        },
        ["IncludeDocProperties"] = true,
        ["KeepIRMSettings"] = true,
        ["DocStructureTags"] = true,
        ["BitmapMissingFonts"] = true,
        ["UseISO19005_1"] = o.PdfA,
    };
}
