/*
 * Runs torbeNor.PrintWatch.exe in a Sandbox with its add-on switches and checks, through Mono's
 * registry files, the keys each switch writes and then removes. Each test turns a feature on,
 * reads its values with Sandbox.Value, turns it off again and confirms with Sandbox.HasKey that
 * the keys are gone. Both helpers read below the Test root that the sandbox's environment selects.
 */
using System;
using System.IO;
using Xunit;

namespace TorbeNor.Tests;

public sealed class AddOnsTests
{
    /// <summary>
    /// The add-in's class key. The same GUID must also appear as the ProgID's CLSID value checked
    /// below.
    /// </summary>
    const string Clsid = @"Software\Classes\CLSID\{6E8F4B1A-3C2D-4E5F-9A7B-A1B2C3D4E5F6}";

    [Fact]
    public void OfficeOnRegistersTheAddinAndOffRemovesIt()
    {
        // A new sandbox holds only App\printer, with no office folder, so the first call finds no
        // add-in DLL.
        using var box = new Sandbox();
        string dll = Path.Combine(box.App, "office", "torbeNor.OfficeAddin.dll");
        // Before the DLL exists, --office-on exits with PrintJobName.ExitNoDriver.
        Assert.Equal(Services.PrintJobName.ExitNoDriver, box.PrintWatch("--office-on"));
        Directory.CreateDirectory(Path.GetDirectoryName(dll)!);
        // An empty file is enough for this test. The CodeBase checked below is the file URL built
        // from this path.
        File.WriteAllText(dll, "");

        Assert.Equal(0, box.PrintWatch("--office-on"));
        // The 64-bit and 32-bit registry views must both carry the same registration.
        foreach (string view in new[] { "64", "32" })
        {
            // The InprocServer32 default value names mscoree.dll, and Class, Assembly and
            // RuntimeVersion tell it which managed class to load.
            Assert.Equal("mscoree.dll", box.Value(view, Clsid + @"\InprocServer32"));
            Assert.Equal("TorbeNor.OfficeAddin.Connect", box.Value(view, Clsid + @"\InprocServer32", "Class"));
            Assert.Equal("torbeNor.OfficeAddin, Version=1.0.0.0, Culture=neutral, PublicKeyToken=null", box.Value(view, Clsid + @"\InprocServer32", "Assembly"));
            Assert.Equal("v4.0.30319", box.Value(view, Clsid + @"\InprocServer32", "RuntimeVersion"));
            Assert.Equal("file:///" + dll, box.Value(view, Clsid + @"\InprocServer32", "CodeBase"));
            Assert.Equal("{6E8F4B1A-3C2D-4E5F-9A7B-A1B2C3D4E5F6}", box.Value(view, @"Software\Classes\torbeNor.OfficeAddin\CLSID"));
            foreach (string host in new[] { "Word", "Excel", "PowerPoint", "Outlook" })
                Assert.Equal("3", box.Value(view, $@"Software\Microsoft\Office\{host}\Addins\torbeNor.OfficeAddin", "LoadBehavior"));
        }

        // One view is sampled per removed key: the class key in 64-bit, the ProgID in 32-bit and
        // the Outlook add-in key in 64-bit.
        Assert.Equal(0, box.PrintWatch("--office-off"));
        Assert.False(box.HasKey("64", Clsid));
        Assert.False(box.HasKey("32", @"Software\Classes\torbeNor.OfficeAddin"));
        Assert.False(box.HasKey("64", @"Software\Microsoft\Office\Outlook\Addins\torbeNor.OfficeAddin"));
    }

    [Fact]
    public void MenuOnWritesBothVerbsAndOffRemovesThem()
    {
        using var box = new Sandbox();
        // The menu keys are read from the view that matches the machine's bitness.
        string view = Environment.Is64BitOperatingSystem ? "64" : "32";
        string exe = Path.Combine(box.App, "torbeNor.exe");
        string toPdf = @"Software\Classes\*\shell\torbeNor.ToPdf", combine = @"Software\Classes\*\shell\torbeNor.Combine";

        // With only one verb label given, --menu-on exits with 87. The next call supplies both
        // labels.
        Assert.Equal(87, box.PrintWatch("--menu-on", "To PDF"));
        Assert.Equal(0, box.PrintWatch("--menu-on", "To PDF", "Combine"));
        Assert.Equal("To PDF", box.Value(view, toPdf, "MUIVerb"));
        // AppliesTo is a search filter on file extensions. "To PDF" starts with .doc and never
        // lists .pdf, while Combine starts with .pdf.
        Assert.StartsWith("System.FileExtension:=.doc OR ", box.Value(view, toPdf, "AppliesTo"));
        Assert.DoesNotContain(".pdf", box.Value(view, toPdf, "AppliesTo"));
        // Both the exe path and %1 are quoted, so paths with spaces stay whole. Combine adds
        // --combine before the file.
        Assert.Equal($"\"{exe}\" \"%1\"", box.Value(view, toPdf + @"\command"));
        Assert.Equal("Combine", box.Value(view, combine, "MUIVerb"));
        Assert.StartsWith("System.FileExtension:=.pdf OR ", box.Value(view, combine, "AppliesTo"));
        Assert.Equal($"\"{exe}\" --combine \"%1\"", box.Value(view, combine + @"\command"));

        Assert.Equal(0, box.PrintWatch("--menu-off"));
        Assert.False(box.HasKey(view, toPdf));
        Assert.False(box.HasKey(view, combine));
    }
}
