using System.IO;

namespace TorbeNor.Services;

/// <summary>Where torbeNor keeps its files: the per-machine and the roaming part of the user's profile.</summary>
public static class DataFolders
{
    /// <summary>%LOCALAPPDATA%\torbeNor — settings.json (which the Office add-in also reads) and what stays on this machine.</summary>
    public static string Local => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torbeNor");

    /// <summary>%APPDATA%\torbeNor — the choices that follow the user to another machine.</summary>
    public static string Roaming => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "torbeNor");
}
