using System;
using System.IO;
using Microsoft.Win32;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// Register the two "torbeNor" commands in the right-click menu.
/// </summary>
public static class ExplorerMenu
{
    static readonly (string verb, string key)[] Verbs =
    {
        ("torbeNor.ToPdf",   "ctx.topdf"),
        ("torbeNor.Combine", "ctx.combine"),
    };

    /// <summary>
    /// The star class applies the entry to every file type; HKCU and HKLM share this path so the
    /// two can shadow each other.
    /// </summary>
    static string KeyOf(string verb)
        => @"Software\Classes\*\shell\" + verb;

    /// <summary>
    /// Write the HKCU registration so a plain (non-elevated) shell entry
    /// picks up the current UI language; remove it when it already matches
    /// HKLM. The entry is identical to the installer's, shadowing it per
    /// user, because the shell reads HKCU layered over HKLM: this is what
    /// lets a language switch take effect without a reinstall (HKLM alone
    /// needs elevation).
    /// </summary>
    public static void Sync()
    {
        var loc = Loc.Instance;
        foreach (var (verb, key) in Verbs)
        {
            try
            {
                using var machine =
                    Registry.LocalMachine.OpenSubKey(KeyOf(verb));
                var text = loc[key];

                // No installer entry, or matching installer text: the HKLM
                // entry governs. Any stale per user override is simply removed.
                if (machine is null
                    || Equals(machine.GetValue("MUIVerb"), text))
                {
                    // The false argument makes this a no-op when no per user key exists, so the
                    // common case throws nothing.
                    Registry.CurrentUser.DeleteSubKeyTree(KeyOf(verb), false);
                    continue;
                }

                // Language changed: write a full per user copy that shadows
                // the HKLM one.
                using var user = Registry.CurrentUser.CreateSubKey(KeyOf(verb));
                user.SetValue("MUIVerb", text);
                // Only string values are copied, so an Icon or AppliesTo stored as another
                // registry type is dropped from the per user copy.
                foreach (var copy in new[] { "Icon", "AppliesTo" })
                    if (machine.GetValue(copy) is string s)
                        user.SetValue(copy, s);
                using var command = machine.OpenSubKey("command");
                // Without a command subkey the per user copy gets text and icon but nothing to
                // run.
                if (command?.GetValue(null) is string exe)
                    using (var cmd = user.CreateSubKey("command"))
                        cmd.SetValue(null, exe);
            }
            catch
            {
                // Registry missing or read denied: nothing to sync.
            }
        }
        // Runs even when every verb failed, since it is guarded by its own catch.
        RenameSendTo(loc["ctx.sendto.combine"]);
    }

    /// <summary>
    /// Carry the per user Send To link across a language switch.
    /// </summary>
    static void RenameSendTo(string name)
    {
        try
        {
            var sendTo = Environment.GetFolderPath(
                Environment.SpecialFolder.SendTo);
            var wanted = Path.Combine(sendTo, name + ".lnk");
            // Returning here also keeps File.Move from failing on an existing target, which the
            // catch would otherwise swallow.
            if (File.Exists(wanted)) return;         // already current

            // Only the en and th names are tried, and the first existing file wins; a link left
            // under any other language's name is not renamed.
            foreach (var culture in new[] { "en", "th" })  // previous names
            {
                var old = Path.Combine(sendTo,
                    Loc.Instance.In(culture, "ctx.sendto.combine") + ".lnk");
                if (File.Exists(old))
                {
                    File.Move(old, wanted);
                    return;
                }
            }
        }
        catch
        {
            // Send To folder missing: nothing to carry.
        }
    }
}
