using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using TorbeNor.Mvvm;

namespace TorbeNor.Views;

/// <summary>
/// Was ein gerade gespeicherter Export darf:
/// Datei jetzt öffnen bzw. im Explorer zeigen, Ordner samt Inhalt öffnen.
/// </summary>
internal static class AfterExport
{
    public static void OfferFile(string path, string? detail = null)
    {
        // If the file is already gone, no dialog is shown at all.
        if (!File.Exists(path)) return;
        var t = Loc.Instance;
        var r = SoldadexDialog.AskThree(t["exp.done.title"],
            string.Format(t["exp.done.file"], Path.GetFileName(path), Path.GetDirectoryName(path)),
            t["exp.done.open"], t["exp.done.folder"], t["exp.done.close"],
            Wpf.Ui.Controls.SymbolRegular.CheckmarkCircle24, detail);
        // Yes opens the file and No reveals it. Any other result, such as closing, does nothing.
        if (r == MessageBoxResult.Yes) Open(path);
        else if (r == MessageBoxResult.No) Reveal(path);
    }

    public static void OfferFolder(string folder, int count)
    {
        // A missing folder skips the prompt rather than offering something that cannot open.
        if (!Directory.Exists(folder)) return;
        var t = Loc.Instance;
        if (SoldadexDialog.Confirm(t["exp.done.title"],
            string.Format(t["exp.done.folder.msg"], count, folder)))
            OpenFolder(folder);
    }

    // ShellExecute ist unter .NET standardmäßig aus und muss eigens gesetzt werden.
    private static void Open(string path)
    {
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex)
        {
            // When no program can open the file, the error is shown first. Revealing it afterwards
            // still lets the user reach it.
            SoldadexDialog.Info(Loc.Instance["exp.done.title"], ex.Message, null);
            Reveal(path);
        }
    }

    internal static void Reveal(string path)
    {
        try
        {
            // The quotes keep paths with spaces intact as a single select target.
            Process.Start(new ProcessStartInfo("explorer.exe")
            { Arguments = "/select,\"" + path + "\"", UseShellExecute = true });
        }
        catch { /* Kein Explorer: nichts zu tun. */ }
    }

    internal static void OpenFolder(string folder)
    {
        try { Process.Start(new ProcessStartInfo(folder) { UseShellExecute = true }); }
        catch { /* Ziel nicht betretbar, nichts zu melden */ }
    }
}
