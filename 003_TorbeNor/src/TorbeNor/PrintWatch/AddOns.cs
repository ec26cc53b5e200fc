using System;
using System.IO;
using TorbeNor.Services;
using Microsoft.Win32;

namespace TorbeNor.PrintWatch
{
  /// <summary>
  /// Registers and removes the Office add-in and the Explorer menu entries, under
  /// the machine's registry or, for tests, under a key of the current user.
  /// </summary>
  internal static class AddOns
  {
    /// <summary>Both views of the machine's registry on a 64-bit system, so that 32-bit and 64-bit Office both find the add-in.</summary>
    static readonly RegistryView[] Views = Environment.Is64BitOperatingSystem
      ? new[] { RegistryView.Registry64, RegistryView.Registry32 }
      : new[] { RegistryView.Registry32 };

    /// <summary>The root for that view: HKLM, or the test root named by TORBENOR_ADDONS_TESTROOT under HKCU.</summary>
    static RegistryKey Root(RegistryView view)
    {
      var test = Environment.GetEnvironmentVariable("TORBENOR_ADDONS_TESTROOT");
      return string.IsNullOrEmpty(test)
        ? RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, view)
        : Registry.CurrentUser.CreateSubKey(test + @"\" + (view == RegistryView.Registry64 ? "64" : "32"));
    }

    /// <summary>The application's folder, one above the watcher's.</summary>
    static string App => Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));

    public static int Office(bool on)
    {
      string dll = Path.Combine(App, "office", "torbeNor.OfficeAddin.dll");
      if (on && !File.Exists(dll)) return PrintJobName.ExitNoDriver;
      try
      {
        foreach (var view in Views) using (var root = Root(view))
        {
          string clsid = @"Software\Classes\CLSID\" + AddOnLayout.OfficeClsid;
          string progId = @"Software\Classes\" + AddOnLayout.OfficeProgId;

          if (!on)
          {
            root.DeleteSubKeyTree(clsid, false);
            root.DeleteSubKeyTree(progId, false);
            foreach (string host in AddOnLayout.OfficeHosts) root.DeleteSubKeyTree(AddOnLayout.OfficeAddinKey(host), false);
            continue;
          }

          // The COM class, served by the runtime from the add-in's assembly.

          using (var key = root.CreateSubKey(clsid)) key.SetValue("", AddOnLayout.OfficeClass);
          using (var key = root.CreateSubKey(clsid + @"\InprocServer32"))
          {
            key.SetValue("", "mscoree.dll");
            key.SetValue("ThreadingModel", "Both");
            key.SetValue("Class", AddOnLayout.OfficeClass);
            key.SetValue("Assembly", AddOnLayout.OfficeAssembly);
            key.SetValue("RuntimeVersion", AddOnLayout.OfficeRuntime);
            key.SetValue("CodeBase", "file:///" + dll);
          }
          using (var key = root.CreateSubKey(clsid + @"\ProgId")) key.SetValue("", AddOnLayout.OfficeProgId);

          // The ProgID, pointing back at the CLSID.

          using (var key = root.CreateSubKey(progId))
          {
            key.SetValue("", AddOnLayout.OfficeClass);
            using (var clsidKey = key.CreateSubKey(@"CLSID")) clsidKey.SetValue("", AddOnLayout.OfficeClsid);
          }

          // The host's list of add-ins. LoadBehavior 3 is "on, and load it when the
          // host starts". The name and description are what the host's Add-ins
          // dialog shows.

          foreach (string host in AddOnLayout.OfficeHosts)
          using (var key = root.CreateSubKey(AddOnLayout.OfficeAddinKey(host)))
          {
            key.SetValue("FriendlyName", "torbeNor");
            key.SetValue("Description", "torbeNor");
            key.SetValue("LoadBehavior", 3, RegistryValueKind.DWord);
          }
        }
        return 0;
      }
      catch (Exception ex) { Watcher.Log("office " + (on ? "on" : "off") + ": " + ex.Message); return 1; }
    }

    /// <summary>
    /// The Explorer's menu entries: one for converting and one for combining, each
    /// labelled as the configuration says and shown only for the file types it
    /// applies to.
    /// </summary>
    public static int Menu(bool on, string toPdfLabel, string combineLabel)
    {
      string exe = Path.Combine(App, "torbeNor.exe");
      try
      {
        using (var root = Root(Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
        {
          var verbs = new[]
          {
            (AddOnLayout.VerbToPdf, toPdfLabel, AddOnLayout.ToPdfExtensions,  ""),
            (AddOnLayout.VerbCombine, combineLabel, AddOnLayout.CombineExtensions, "--combine "),
          };
          foreach (var (verb, label, extensions, prefix) in verbs)
          {
            string key = AddOnLayout.VerbKey(verb);
            if (!on) { root.DeleteSubKeyTree(key, false); continue; }
            using (var k = root.CreateSubKey(key))
            {
              k.SetValue("MUIVerb", label);
              k.SetValue("Icon", "\"" + exe + "\",0");
              k.SetValue("AppliesTo", AddOnLayout.AppliesTo(extensions));
            }
            using (var k = root.CreateSubKey(key + @"\command"))
              k.SetValue("", $"\"{exe}\" {prefix}\"%1\"");
          }
        }
        return 0;
      }
      catch (Exception ex) { Watcher.Log("menu " + (on ? "on" : "off") + ": " + ex.Message); return 1; }
    }
  }
}
