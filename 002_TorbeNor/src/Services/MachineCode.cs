using System.IO;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace TorbeNor.Services;

/// <summary>
/// This computer's ID: the code a licence is issued for, shown to the buyer and sealed into
/// licence requests. It is a hash of the system's own machine ID, so it stays the same from run
/// to run and reveals nothing about the machine.
/// </summary>
public static class MachineCode
{
    private static readonly Lazy<string> Code = new(Compute);

    /// <summary>XXXX-XXXX-XXXX-XXXX, in the same easy-to-read alphabet as the request references.</summary>
    public static string Get() => Code.Value;

    internal static string Compute()
    {
        const string alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes("torbenor-machine|" + MachineId()));
        // 256 is divisible by 32, so each byte maps evenly onto a symbol.
        var c = hash.Take(16).Select(b => alphabet[b % alphabet.Length]).ToArray();
        return $"{new string(c, 0, 4)}-{new string(c, 4, 4)}-{new string(c, 8, 4)}-{new string(c, 12, 4)}";
    }

    /// <summary>
    /// Windows' MachineGuid (set when Windows is installed), the machine-id elsewhere; the computer
    /// name only when neither can be read.
    /// </summary>
    private static string MachineId()
    {
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // The 64-bit view: a 32-bit process would otherwise read WOW6432Node, which has no MachineGuid.
                using var hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                using var key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                if (key?.GetValue("MachineGuid") is string guid && guid.Length > 0) return guid;
            }
            catch { }
        }
        foreach (var file in new[] { "/etc/machine-id", "/var/lib/dbus/machine-id" })
        {
            try
            {
                if (File.Exists(file) && File.ReadAllText(file).Trim() is { Length: > 0 } id) return id;
            }
            catch { }
        }
        return Environment.MachineName;
    }
}
