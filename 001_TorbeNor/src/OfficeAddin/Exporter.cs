/*
 * Drives Office through late binding: every property read and method call goes through
 * Type.InvokeMember on the COM object itself. Connect uses it in order. HostOf identifies the
 * application, Active and Describe find the document, and Export writes the PDF through the host's
 * own export call. WindowOf and Status then serve dialogs and feedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using TorbeNor.Services;

namespace TorbeNor.OfficeAddin;

/// <summary>
/// Talks to Office through late binding, so the add-in builds and runs without any Office
/// version referenced.
/// </summary>
public static class Exporter
{
    /// <summary>
    /// Folder is null when the document has no saved path; Name falls back to "document".
    /// </summary>
    public sealed record Doc(string? Folder, string Name);

    public static OfficeHost? HostOf(object app)
    {
        // Matches substrings of the application's Name, ignoring case and in this order. Any other
        // name gives null.
        var name = Get(app, "Name") as string ?? "";
        if (name.IndexOf("Word", StringComparison.OrdinalIgnoreCase) >= 0) return OfficeHost.Word;
        if (name.IndexOf("Excel", StringComparison.OrdinalIgnoreCase) >= 0) return OfficeHost.Excel;
        if (name.IndexOf("PowerPoint", StringComparison.OrdinalIgnoreCase) >= 0) return OfficeHost.PowerPoint;
        if (name.IndexOf("Outlook", StringComparison.OrdinalIgnoreCase) >= 0) return OfficeHost.Outlook;
        return null;
    }

    /// <summary>The open document, workbook or presentation; null when there is none.</summary>
    public static object? Active(object app, OfficeHost host)
    {
        try
        {
            // Every host other than Word or Excel reads ActivePresentation. Errors, such as no
            // open document, return null.
            return host switch
            {
                OfficeHost.Word => Get(app, "ActiveDocument"),
                OfficeHost.Excel => Get(app, "ActiveWorkbook"),
                _ => Get(app, "ActivePresentation"),
            };
        }
        catch { return null; }
    }

    public static Doc Describe(object document)
    {
        var path = Get(document, "Path") as string;
        var name = Get(document, "Name") as string ?? "document";
        return new Doc(string.IsNullOrWhiteSpace(path) ? null : path, name);
    }

    public static void Export(object app, OfficeHost host, object document, OfficePdfScope scope, OfficePdfOptions o, string output)
    {
        switch (host)
        {
            case OfficeHost.Word:
                // Word's arguments, including the scope, come from OfficePdfCall as named
                // arguments.
                Call(document, "ExportAsFixedFormat", OfficePdfCall.Word(o, scope, output));
                break;
            case OfficeHost.Excel:
                // The active sheet or the selection, falling back to the whole workbook.
                var target = scope == OfficePdfScope.Current ? Get(app, "ActiveSheet") ?? document
                    : scope == OfficePdfScope.Selection ? Get(app, "Selection") ?? document
                    : document;
                // Excel's arguments carry no scope; the scope is expressed by which object is
                // exported.
                Call(target, "ExportAsFixedFormat", OfficePdfCall.Excel(o, output));
                break;
            default:
                // When PowerPointExport does not succeed, SaveCopyAs writes the presentation
                // without the scope or the options.
                if (!PowerPointExport.TryExport(document, OfficePdfCall.PowerPoint(o, scope, output)))
                    document.GetType().InvokeMember("SaveCopyAs", BindingFlags.InvokeMethod, null, document, new object[] { output, 32 }); // ppSaveAsPDF
                break;
        }
    }

    /// <summary>The owner window for dialogs; Outlook uses the foreground window.</summary>
    public static IntPtr WindowOf(object app, OfficeHost host)
    {
        // For Outlook, whichever window is in front at that moment becomes the owner.
        if (host is OfficeHost.Outlook) return GetForegroundWindow();
        try
        {
            var raw = host switch
            {
                OfficeHost.Word => Get(Get(app, "ActiveWindow"), "Hwnd"),
                OfficeHost.Excel => Get(app, "Hwnd"),
                _ => Get(app, "HWND"),
            };
            // The handle comes back as a number of whatever width and is widened to 64 bits.
            // Failures yield no owner.
            return raw is null ? IntPtr.Zero : new IntPtr(Convert.ToInt64(raw));
        }
        catch { return IntPtr.Zero; }
    }

    /// <summary>A one-line hint in the status bar; skipped for Excel and PowerPoint.</summary>
    public static void Status(object app, OfficeHost host, string text)
    {
        // Word and Outlook get the text; errors are ignored.
        if (host is OfficeHost.Excel or OfficeHost.PowerPoint) return;
        try { app.GetType().InvokeMember("StatusBar", BindingFlags.SetProperty, null, app, new object[] { text }); }
        catch { } // StatusBar not settable at this moment
    }

    /// <summary>
    /// Reads a property by name at run time; COM errors surface wrapped in
    /// TargetInvocationException.
    /// </summary>
    internal static object? Get(object target, string property) =>
        target.GetType().InvokeMember(property, BindingFlags.GetProperty, null, target, null);

    /// <summary>
    /// Names and values come from the same dictionary, so each named parameter lines up with its
    /// value and Office matches them by name rather than position.
    /// </summary>
    internal static object? Call(object target, string method, IDictionary<string, object> args) =>
        target.GetType().InvokeMember(method, BindingFlags.InvokeMethod, null, target, args.Values.ToArray(), null, null, args.Keys.ToArray());

    [DllImport("user32.dll")]
    private static extern IntPtr GetForegroundWindow();
}
