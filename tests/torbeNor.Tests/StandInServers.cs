using System.Diagnostics;

namespace TorbeNor.Tests;

/// <summary>
/// Runs stubs/Servers/servers.py (the licence server and update feed stand-in) on a free 127.0.0.1
/// port for one test, points TORBENOR_API_URL and TORBENOR_UPDATE_URL at it, and stops it afterwards.
/// </summary>
public sealed class StandInServers : IDisposable
{
    private readonly Process _server;

    public StandInServers(params string[] options)
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "Servers", "servers.py"))) dir = dir.Parent!;
        var start = new ProcessStartInfo("python3") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (var a in (string[])[Path.Combine(dir.FullName, "stubs", "Servers", "servers.py"), "--port", "0", .. options])
            start.ArgumentList.Add(a);
        _server = Process.Start(start)!;
        BaseUrl = _server.StandardOutput.ReadLine() ?? throw new InvalidOperationException("the stand-in did not start");
        Environment.SetEnvironmentVariable("TORBENOR_API_URL", BaseUrl);
        Environment.SetEnvironmentVariable("TORBENOR_UPDATE_URL", BaseUrl + "/version.json");
    }

    public string BaseUrl { get; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("TORBENOR_API_URL", null);
        Environment.SetEnvironmentVariable("TORBENOR_UPDATE_URL", null);
        _server.Kill();
        _server.WaitForExit();
        _server.Dispose();
    }
}
