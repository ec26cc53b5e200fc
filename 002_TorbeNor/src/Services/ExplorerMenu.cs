using System;
using System.Collections.Generic;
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
    /// needs elevation). With the menu turned off in the settings
    /// (<see cref="AppSettings.ExplorerMenuEnabled"/>) the per user entry hides it.
    /// </summary>
    public static void Sync()
    {
        var loc = Loc.Instance;
        var on = AppSettings.Current.ExplorerMenuEnabled;
        foreach (var (verb, key) in Verbs)
        {
            try
            {
                using var machine =
                    Registry.LocalMachine.OpenSubKey(KeyOf(verb));
                var entry = UserEntry(machine is null ? null : Values(machine), loc[key], on);

                // The false argument makes this a no-op when no per user key exists, so the
                // common case throws nothing.
                Registry.CurrentUser.DeleteSubKeyTree(KeyOf(verb), false);
                if (entry is null) continue;
                using var user = Registry.CurrentUser.CreateSubKey(KeyOf(verb));
                foreach (var (name, value) in entry)
                    if (name != Command) user.SetValue(name, value);
                if (entry.TryGetValue(Command, out var exe))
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

    /// <summary>The name <see cref="Values"/> and <see cref="UserEntry"/> give the command line under.</summary>
    const string Command = "command";

    /// <summary>
    /// The installer's entry: its text, icon and file types, and under <see cref="Command"/> what it
    /// runs. Only string values are read, so an Icon or AppliesTo stored as another registry type is
    /// dropped from the per user copy.
    /// </summary>
    static Dictionary<string, string> Values(RegistryKey machine)
    {
        var values = new Dictionary<string, string>();
        foreach (var name in new[] { "MUIVerb", "Icon", "AppliesTo" })
            if (machine.GetValue(name) is string s)
                values[name] = s;
        using var command = machine.OpenSubKey("command");
        if (command?.GetValue(null) is string exe)
            values[Command] = exe;
        return values;
    }

    /// <summary>
    /// What this user's entry for a verb holds, from the installer's entry (null when there is none),
    /// the verb's text in the current language and whether the menu is on; null = no per user entry.
    /// </summary>
    internal static Dictionary<string, string>? UserEntry(IReadOnlyDictionary<string, string>? machine, string text, bool on)
    {
        // No installer entry, or matching installer text with the menu on: the HKLM
        // entry governs. Any stale per user override is simply removed.
        if (machine is null || (on && machine.GetValueOrDefault("MUIVerb") == text))
            return null;

        // Turned off: the shell leaves out a verb whose entry carries LegacyDisable.
        if (!on)
            return new() { ["MUIVerb"] = text, ["LegacyDisable"] = "" };

        // Language changed: a full per user copy that shadows the HKLM one.
        // Without a command the copy gets text and icon but nothing to run.
        return new(machine) { ["MUIVerb"] = text };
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
