namespace TorbeNor.Tests;

/// <summary>
/// Points the user's data folders (XDG_DATA_HOME, XDG_CONFIG_HOME: %LOCALAPPDATA% and %APPDATA% on
/// Linux) at a temporary folder for one test, and removes it afterwards.
/// </summary>
public sealed class TempHome : IDisposable
{
    public TempHome()
    {
        Folder = Directory.CreateTempSubdirectory("torbeNor-test-").FullName;
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
    }

    public string Folder { get; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", null);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", null);
        Directory.Delete(Folder, true);
    }
}

/// <summary>Tests that change the process's environment or global settings run one at a time.</summary>
[CollectionDefinition("Environment", DisableParallelization = true)]
public sealed class EnvironmentCollection;
