/*
 * Runs the watcher's printer commands against a print spooler whose state is key=value files under
 * Sandbox.Spool. After each command it checks the printer file, Mono's machine registry and the
 * copied driver files. StartingPrinter writes the state a printer on Windows' driver starts from,
 * and the tests then switch drivers with --engine-soldadex, --engine-windows and --engine-refresh,
 * or remove everything with --uninstall. One test calls Watcher.NewSession directly. Dispose
 * deletes the sandbox, and also the folder above the spool folder when that folder did not exist
 * before the test.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using TorbeNor.Services;
using Xunit;

namespace TorbeNor.Tests;

/// <summary>
/// The printer commands against the print spooler stand-in (stubs/winspool). Linux keeps only the
/// low eight bits of an exit code, so ERROR_INVALID_PRINTER_NAME (1801) arrives as 9.
/// </summary>
public sealed class PrinterTests : IDisposable
{
    /// <summary>
    /// The two drivers the test printer can sit on: the engine's and Windows' own.
    /// </summary>
    const string Engine = PrintJobName.SoldadexDriverName, Windows = PrintJobName.DriverName;
    readonly Sandbox _box = new Sandbox();

    /// <summary>Setup logs into the spool folder (/usr/share/torbeNor/Printer under Mono); one the test made goes again.</summary>
    readonly string _torbeNor = Path.GetDirectoryName(PrintJobName.SpoolFolder)!;
    /// <summary>
    /// This is read when the test object is created, before any run, so Dispose deletes the folder
    /// only if this test created it.
    /// </summary>
    readonly bool _hadTorbeNor = Directory.Exists(Path.GetDirectoryName(PrintJobName.SpoolFolder));

    /// <summary>
    /// The spooler keeps one state file per printer, named after TORBENOR_PRINTER_NAME.
    /// </summary>
    string PrinterFile => Path.Combine(_box.Spool, "printers", "Test Printer");

    /// <summary>A value of a "key=value" state file of the stand-in.</summary>
    static string? State(string file, string key) =>
        File.ReadAllLines(file).Where(l => l.StartsWith(key + "=")).Select(l => l.Substring(key.Length + 1)).FirstOrDefault();

    /// <summary>The spooler's "Printer Driver" value in Mono's machine registry, null when the key is gone.</summary>
    string? RegisteredDriver()
    {
        // Mono's registry stores key names lower-cased as folders, hence "test printer".
        string file = Path.Combine(_box.Folder, "machine", "LocalMachine", "system", "currentcontrolset", "control", "print", "printers", "test printer", "values.xml");
        // Single throws unless the key holds exactly one "Printer Driver" value.
        return File.Exists(file) ? XDocument.Load(file).Root!.Elements("value").Single(v => (string)v.Attribute("name")! == "Printer Driver").Value : null;
    }

    /// <summary>The test printer as --install leaves it on Windows' driver, written straight into the stand-in.</summary>
    void StartingPrinter()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PrinterFile));
        // The printer starts on the product's port with attributes 0x40.
        File.WriteAllText(PrinterFile, $"port={PrintJobName.PortName}\ndriver={Windows}\nattributes=0x40\n");
    }

    [Fact]
    public void EngineSoldadexRebuildsThePrinterOnTheEngineDriver()
    {
        Assert.Equal(PrintWatch.Spooler.ErrorInvalidPrinterName & 0xFF, _box.PrintWatch("--engine-soldadex"));
        StartingPrinter();
        string gpd = Path.Combine(_box.Printer, PrintJobName.SoldadexGpd);
        // With the GPD moved away, the command exits 2 and the printer stays on Windows' driver.
        File.Move(gpd, gpd + ".away");
        Assert.Equal(2, _box.PrintWatch("--engine-soldadex"));
        Assert.Equal(Windows, State(PrinterFile, "driver"));

        File.Move(gpd + ".away", gpd);
        Assert.Equal(0, _box.PrintWatch("--engine-soldadex"));
        Assert.Equal(Engine, State(PrinterFile, "driver"));
        // On the engine driver the port is nul: and the attributes are 0x341. The GPD is copied
        // byte for byte into the spool's x64\3 folder, and no UNIDRV.DLL is copied.
        Assert.Equal("nul:", State(PrinterFile, "port"));
        Assert.Equal("0x341", State(PrinterFile, "attributes"));
        Assert.Equal(Engine, RegisteredDriver());
        Assert.Equal(File.ReadAllBytes(gpd), File.ReadAllBytes(Path.Combine(_box.Spool, "x64", "3", PrintJobName.SoldadexGpd)));
        Assert.False(File.Exists(Path.Combine(_box.Spool, "x64", "UNIDRV.DLL")));
    }

    [Fact]
    public void EngineWindowsRebuildsThePrinterOnWindowsDriverAndRemovesTheEngine()
    {
        StartingPrinter();
        // The printer goes onto the engine first, so that --engine-windows has something to undo.
        Assert.Equal(0, _box.PrintWatch("--engine-soldadex"));
        Assert.Equal(0, _box.PrintWatch("--engine-windows"));
        Assert.Equal(Windows, State(PrinterFile, "driver"));
        Assert.Equal(PrintJobName.PortName, State(PrinterFile, "port"));
        Assert.Equal("0x40", State(PrinterFile, "attributes"));
        Assert.Equal(Windows, RegisteredDriver());
        // Both the engine's driver entry and its GPD copy are gone from the spool.
        Assert.False(File.Exists(Path.Combine(_box.Spool, "drivers", Engine)));
        Assert.False(File.Exists(Path.Combine(_box.Spool, "x64", "3", PrintJobName.SoldadexGpd)));
    }

    [Fact]
    public void EngineRefreshMakesOnlyTheEngineQueueReady()
    {
        StartingPrinter();
        // While the printer is on Windows' driver, refresh leaves its attributes alone.
        Assert.Equal(0, _box.PrintWatch("--engine-refresh"));
        Assert.Equal("0x40", State(PrinterFile, "attributes"));

        Assert.Equal(0, _box.PrintWatch("--engine-soldadex"));
        // The file is edited to undo the engine's attributes and set a non-zero status, giving
        // refresh something to restore.
        File.WriteAllText(PrinterFile, File.ReadAllText(PrinterFile).Replace("attributes=0x341", "attributes=0x40").Replace("status=0x0", "status=0x1"));
        Assert.Equal(0, _box.PrintWatch("--engine-refresh"));
        Assert.Equal("0x341", State(PrinterFile, "attributes"));
        Assert.Equal("0x0", State(PrinterFile, "status"));
    }

    [Fact]
    public void UninstallRemovesThePrinterItsJobsAndTheEngineDriver()
    {
        StartingPrinter();
        Assert.Equal(0, _box.PrintWatch("--engine-soldadex"));
        string jobs = Path.Combine(_box.Spool, "jobs", "Test Printer");
        Directory.CreateDirectory(jobs);
        // A job record and its spool data, kept in a folder per printer.
        File.WriteAllText(Path.Combine(jobs, "7"), "user=someone\ndocument=letter.docx\nstatus=0x1\n");
        File.WriteAllText(Path.Combine(jobs, "7.spl"), "%PDF");

        // Uninstall removes the printer file, its jobs folder, the registry key and the engine
        // driver.
        Assert.Equal(0, _box.PrintWatch("--uninstall"));
        Assert.False(File.Exists(PrinterFile));
        Assert.False(Directory.Exists(jobs));
        Assert.Null(RegisteredDriver());
        Assert.False(File.Exists(Path.Combine(_box.Spool, "drivers", Engine)));
    }

    [Fact]
    public void JobsSeenTogetherEachGetASessionFolderOfTheirOwn()
    {
        string root = Path.Combine(_box.Folder, "torbeNor-print");
        // A fixed time, so every call asks for the same millisecond-stamped name.
        var now = new DateTime(2025, 3, 4, 10, 20, 30, 400);
        // Twenty calls at one instant must give twenty distinct, existing folders. The first is
        // named yyyyMMdd-HHmmss-fff and the second adds -2.
        var sessions = Enumerable.Range(0, 20).Select(_ => PrintWatch.Watcher.NewSession(root, now)).ToList();
        Assert.Equal(20, sessions.Distinct().Count());
        Assert.All(sessions, s => Assert.True(Directory.Exists(s)));
        Assert.Equal(new[] { "20250304-102030-400", "20250304-102030-400-2" }, sessions.Take(2).Select(Path.GetFileName));
    }

    public void Dispose()
    {
        _box.Dispose();
        // Only a folder that was absent before the test is deleted.
        if (!_hadTorbeNor && Directory.Exists(_torbeNor))
            Directory.Delete(_torbeNor, true);
    }
}
