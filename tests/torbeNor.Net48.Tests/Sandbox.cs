using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorbeNor.Tests;

/// <summary>
/// A temporary application folder, home and machine registry for one test. The programs run in
/// their own Mono process with these, so Mono's emulated registry lands in files under
/// <see cref="Folder"/>, which is removed afterwards.
/// </summary>
public sealed class Sandbox : IDisposable
{
    public Sandbox()
    {
        Folder = Path.Combine(Path.GetTempPath(), "torbeNor-test-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Printer);
        string built = AppDomain.CurrentDomain.BaseDirectory;
        foreach (string name in new[] { "torbeNor.PrintWatch.exe", "torbeNor.PrintWatch.exe.config", "torbeNor.Common.dll", "TORBENOR.GPD", "libwinspool.so" })
            File.Copy(Path.Combine(built, name), Path.Combine(Printer, name));
    }

    public string Folder { get; }

    /// <summary>The application's folder: torbeNor.exe, office\ and the watcher's folder below it.</summary>
    public string App => Path.Combine(Folder, "App");

    public string Printer => Path.Combine(App, "printer");

    /// <summary>The print spooler stand-in's state (stubs/winspool).</summary>
    public string Spool => Path.Combine(Folder, "spool");

    /// <summary>Runs torbeNor.PrintWatch.exe with these arguments and returns its exit code.</summary>
    public int PrintWatch(params string[] args)
    {
        var start = new ProcessStartInfo("mono", string.Join(" ",
            new[] { Path.Combine(Printer, "torbeNor.PrintWatch.exe") }.Concat(args).Select(a => "\"" + a + "\"")))
        {
            UseShellExecute = false,
        };
        start.EnvironmentVariables["HOME"] = Path.Combine(Folder, "home");
        start.EnvironmentVariables["MONO_REGISTRY_PATH"] = Path.Combine(Folder, "machine");
        start.EnvironmentVariables["MONO_IOMAP"] = "all";
        start.EnvironmentVariables["TORBENOR_ADDONS_TESTROOT"] = "Test";
        start.EnvironmentVariables["TORBENOR_PRINTER_NAME"] = "Test Printer";
        start.EnvironmentVariables["WINSPOOL_STATE"] = Spool;
        using var process = Process.Start(start)!;
        process.WaitForExit();
        return process.ExitCode;
    }

    /// <summary>
    /// A value the program wrote under HKCU\Test\&lt;view&gt;, read from Mono's registry files
    /// (one folder a key, lower-cased, with its values in values.xml); null when it is absent.
    /// </summary>
    public string? Value(string view, string key, string name = "")
    {
        string file = Path.Combine(new[] { Folder, "home", ".mono", "registry", "CurrentUser", "test", view }
            .Concat(key.ToLowerInvariant().Split('\\')).Append("values.xml").ToArray());
        return File.Exists(file)
            ? XDocument.Load(file).Root!.Elements("value").FirstOrDefault(v => (string)v.Attribute("name")! == name)?.Value
            : null;
    }

    public bool HasKey(string view, string key) => Directory.Exists(Path.Combine(
        new[] { Folder, "home", ".mono", "registry", "CurrentUser", "test", view }.Concat(key.ToLowerInvariant().Split('\\')).ToArray()));

    public void Dispose() => Directory.Delete(Folder, true);
}
