using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;
using TorbeNor.Services;
using Microsoft.Win32;

namespace TorbeNor.PrintWatch
{
  /// <summary>
  /// The printer's setup: a local port writing into the spool folder, the queue,
  /// and either Windows' PDF driver or the engine's own driver, created and removed
  /// as a whole from one process.
  /// </summary>
  internal static class PrinterSetup
  {
    static readonly string[] UnidrvFiles = { "UNIDRV.DLL", "UNIDRVUI.DLL", "UNIRES.DLL", "STDNAMES.GPD", "UNIDRV.HLP" };
    const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    const string RunValue = "torbeNor Printer";

    const string ChoiceKey = @"SOFTWARE\torbeNor";

    /// <summary>Windows' own PDF driver was chosen.</summary>
    const string ChoiceWindows = "windows";

    /// <summary>The engine's own driver was chosen.</summary>
    const string ChoiceSoldadex = "soldadex";

    /// <summary>
    /// The registry value the chosen driver is kept under, so a later Install does
    /// not undo the choice. A test printer keeps its own.
    /// </summary>
    static string ChoiceValue
    {
      get
      {
        string name = Environment.GetEnvironmentVariable("TORBENOR_PRINTER_NAME");
        return "Printer engine" + (name != null && name.Length > 0 ? " (" + name + ")" : "");
      }
    }

    /// <summary>A test printer: made alongside the real one.</summary>
    static bool TestPrinter =>
      Environment.GetEnvironmentVariable("TORBENOR_PRINTER_NAME") is { Length: > 0 };

    static string EngineChoice()
    {
      try
      {
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
          .OpenSubKey(ChoiceKey))
          return key?.GetValue(ChoiceValue) as string;
      }
      catch { return null; }
    }

    static void SaveChoice(string choice)
    {
      try
      {
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(ChoiceKey))
        {
          if (choice == null) key.DeleteValue(ChoiceValue, false);
          else key.SetValue(ChoiceValue, choice);
        }
      }
      catch (Exception ex) { Log("engine choice: " + ex.Message, 0); }
    }

    public static int Install()
    {
      try
      {
        // The users may write into the spool folder.

        var folder = Directory.CreateDirectory(PrintJobName.SpoolFolder);
        var security = folder.GetAccessControl();
        security.AddAccessRule(new FileSystemAccessRule(
          new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.Modify,
          InheritanceFlags.ContainerInherit | InheritanceFlags.ObjectInherit, PropagationFlags.None, AccessControlType.Allow));
        folder.SetAccessControl(security);

        int code = AddPrinter();

        if (code == 0 && !TestPrinter) StartAtSignIn(true);

        // A queue already on the engine's driver gets that driver refreshed; otherwise
        // the engine takes the queue unless Windows' driver was chosen.

        if (PrintJobName.UsesSoldadexEngine())
          RefreshEngine();
        else if (code == 0 && EngineChoice() != ChoiceWindows)
          Log("install: onto torbeNor's engine", UseEngine(true));
        else
          RemoveSoldadexDriver(3);
        return code;
      }
      catch (Exception ex) { return Log("install: " + ex.Message, 1); }
    }

    static int AddPrinter()
    {
      // A port that is already there (ERROR_ALREADY_EXISTS) is no error.
      int portResult = Spooler.LocalPort("AddPort", PrintJobName.PortName);
      switch (portResult)
      {
        case 0:
        case Spooler.ErrorAlreadyExists:
          break;
        default:
          return Log("AddPort", portResult);
      }
      if (Exists()) return Log("printer already there", 0);

      var info = new Spooler.PrinterInfo2
      {
        pPrinterName = PrintJobName.PrinterName,
        pPortName = PrintJobName.PortName,
        pDriverName = PrintJobName.DriverName,
        pPrintProcessor = "winprint",
        pDatatype = "RAW",
        pComment = "torbeNor",
        Attributes = Spooler.PrinterAttributeLocal,
      };

      var handle = Spooler.AddPrinter(null, 2, ref info);
      int failure = handle == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;

      // ERROR_UNKNOWN_PRINTER_DRIVER: the driver is installed from the system's
      // driver store, and the printer is added again.

      if (failure == Spooler.ErrorUnknownPrinterDriver)
      {
        int code = Spooler.InstallPrinterDriverFromPackage(null, null, PrintJobName.DriverName, null, 0);
        Log("InstallPrinterDriverFromPackage", code);
        if (code != 0)
          return Log("no driver", PrintJobName.ExitNoDriver);

        handle = Spooler.AddPrinter(null, 2, ref info);
        failure = handle == IntPtr.Zero ? Marshal.GetLastWin32Error() : 0;
        if (failure == Spooler.ErrorUnknownPrinterDriver) return Log("no driver", PrintJobName.ExitNoDriver);
      }

      if (handle != IntPtr.Zero) Spooler.ClosePrinter(handle);
      return Log("AddPrinter", failure == Spooler.ErrorPrinterAlreadyExists ? 0 : failure);
    }

    /// <summary>Enables Windows' PDF printing feature, then installs the printer.</summary>
    public static int EnableFeatureAndInstall()
    {
      try
      {
        var info = new ProcessStartInfo(
          Path.Combine(Environment.SystemDirectory, "dism.exe"),
          "/Online /Enable-Feature /FeatureName:" + PrintJobName.WindowsFeature + " /All /NoRestart /Quiet")
        { UseShellExecute = false, CreateNoWindow = true };
        using (var process = Process.Start(info))
        {
          process.WaitForExit();
          Log("dism enable " + PrintJobName.WindowsFeature, process.ExitCode);
          if (process.ExitCode != 0 && process.ExitCode != 3010)  // 3010: done, restart required
            return PrintJobName.ExitFeatureFailed;
        }
      }
      catch (Exception ex) { return Log("dism: " + ex.Message, PrintJobName.ExitFeatureFailed); }

      return Install();
    }

    /// <summary>
    /// Recreates the printer on the engine's own driver, writing to nowhere, or back
    /// on Windows' PDF driver and its port; the choice is remembered for later installs.
    /// </summary>
    public static int UseEngine(bool soldadex)
    {
      try
      {
        if (!Exists()) return Log("engine: no printer", Spooler.ErrorInvalidPrinterName);

        if (soldadex)
        {
          // The driver first: the printer is only replaced where the driver was added.

          int code = AddSoldadexDriver();
          if (code != 0) return code;

          code = DeletePrinter();

          if (code != 0)
            return Log("engine: delete printer", code);

          var info = new Spooler.PrinterInfo2
          {
            pPrinterName = PrintJobName.PrinterName,
            pPortName = PrintJobName.NullPort,
            pDriverName = PrintJobName.SoldadexDriverName,
            pPrintProcessor = "winprint",
            pDatatype = "RAW",
            pComment = "torbeNor",
            Attributes = Spooler.PrinterAttributeLocal | Spooler.PrinterAttributeKeepPrintedJobs
              | Spooler.PrinterAttributeDoCompleteFirst | Spooler.PrinterAttributeQueued,
          };

          var handle = Spooler.AddPrinter(null, 2, ref info);
          if (handle == IntPtr.Zero)
          {
            int last = Marshal.GetLastWin32Error();
            Log("engine: add printer on torbeNor driver", last);

            // The printer is not left missing: it comes back on Windows' driver.

            AddPrinter();
            return last;
          }

          Spooler.ClosePrinter(handle);

          SaveChoice(ChoiceSoldadex);
          return Log("engine: torbeNor's own", code);
        }
        else
        {
          int code = DeletePrinter();
          if (code != 0) return Log("engine: delete printer", code);

          code = AddPrinter();
          SaveChoice(ChoiceWindows);
          RemoveSoldadexDriver(15);
          return code;
        }
      }
      catch (Exception ex) { return Log("engine: " + ex.Message, 1); }
    }

    /// <summary>Where the queue is on the engine's driver, the driver is added again
    /// and the queue made ready.</summary>
    public static int RefreshEngine()
    {
      try
      {
        if (!PrintJobName.UsesSoldadexEngine()) return 0;

        int add = AddSoldadexDriver();

        int code = Spooler.MakeReady(PrintJobName.PrinterName);
        Log("engine: make ready", code);
        return add != 0 ? add : code;
      }
      catch (Exception ex) { return Log("engine refresh: " + ex.Message, 1); }
    }

    /// <summary>Whether the printer is there.</summary>
    public static bool Exists()
    {
      if (!Spooler.OpenPrinterPlain(PrintJobName.PrinterName, out var handle, IntPtr.Zero)) return false;
      Spooler.ClosePrinter(handle);
      return true;
    }

    static int AddSoldadexDriver()
    {
      string dir = Spooler.DriverDirectory();
      string P(string file) => Path.Combine(dir, file);
      if (dir == null) return Log("engine: driver directory", Marshal.GetLastWin32Error());

      // The device description is the one installed beside the watcher.

      string gpd = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, PrintJobName.SoldadexGpd);
      if (!File.Exists(gpd)) return Log("engine: no " + gpd, 2);
      string windowsDriver = Path.Combine(dir, "3");
      var copied = new List<string>();
      try
      {
        // The universal driver's modules are copied from the installed drivers'
        // folder where they are not in the driver directory, and removed again
        // once the driver is added.

        foreach (string file in UnidrvFiles)
        {
          string beside = Path.Combine(dir, file);
          if (File.Exists(beside)) continue;

          string copy = Path.Combine(windowsDriver, file);
          if (!File.Exists(copy)) return Log("engine: Windows' " + file + " is missing", 2);
          File.Copy(copy, beside);
          copied.Add(beside);
        }

        string driverPath = P(PrintJobName.SoldadexGpd);
        File.Copy(gpd, driverPath, true);
        copied.Add(driverPath);

        var info = new Spooler.DriverInfo3
        {
          cVersion = 3,
          pName = PrintJobName.SoldadexDriverName,
          pEnvironment = "Windows x64",
          pDriverPath = P("UNIDRV.DLL"),
          pDataFile = P(PrintJobName.SoldadexGpd),
          pConfigFile = P("UNIDRVUI.DLL"),
          pHelpFile = P("UNIDRV.HLP"),
          pDependentFiles = P("UNIRES.DLL") + "\0" + P("STDNAMES.GPD") + "\0\0",
        };

        bool added = Spooler.AddPrinterDriverEx(null, 3, ref info, Spooler.ApdCopyNewFiles);

        return Log("engine: add driver", added ? 0 : Marshal.GetLastWin32Error());
      }
      finally
      {
        foreach (string file in copied) { try { File.Delete(file); } catch { } }
      }
    }

    static void RemoveSoldadexDriver(int tries = 15)
    {
      bool removed = false;
      int code = 0;
      for (int attempt = 0; attempt < tries; attempt++)
      {
        removed = Spooler.DeletePrinterDriverEx(null, null, PrintJobName.SoldadexDriverName, Spooler.DpdDeleteUnusedFiles, 0);
        code = removed ? 0 : Marshal.GetLastWin32Error();
        if (code != Spooler.ErrorPrinterDriverInUse) break;    // tried again a second later
        Thread.Sleep(1000);
      }
      if (code == Spooler.ErrorUnknownPrinterDriver) return;   // there was none
      Log("engine: remove driver", code);

      if (removed)
      {
        // The driver's .BUD file left in the installed drivers' folder goes too,
        // or at the next restart where it is still held.

        string dir = Spooler.DriverDirectory();
        if (dir != null)
        {
          string bud = Path.Combine(dir, "3", Path.ChangeExtension(PrintJobName.SoldadexGpd, ".BUD"));
          try
          {
            if (File.Exists(bud)) File.Delete(bud);
          }
          catch (Exception ex)
          {
            bool later = Spooler.MoveFileEx(bud, null, Spooler.MoveFileDelayUntilReboot);
            Log("engine: remove " + bud + ": " + ex.Message + (later ? " (deleted at restart)" : ""), later ? 0 : Marshal.GetLastWin32Error());
          }
        }
      }
    }

    static int DeletePrinter()
    {
      var defaults = new Spooler.PrinterDefaults { DesiredAccess = Spooler.PrinterAllAccess };
      if (!Spooler.OpenPrinter(PrintJobName.PrinterName, out var handle, ref defaults)) return Marshal.GetLastWin32Error();

      Spooler.SetPrinter(handle, 0, IntPtr.Zero, Spooler.PrinterControlPurge);   // the queue's pending jobs go first
      try
      {
        return Spooler.DeletePrinter(handle) ? 0 : Marshal.GetLastWin32Error();
      }
      finally { Spooler.ClosePrinter(handle); }
    }

    public static int Uninstall()
    {
      int result = 0;
      try
      {
        if (!TestPrinter)
          StartAtSignIn(false);

        // The next Install starts without a remembered choice.

        SaveChoice(null);

        int mine = Process.GetCurrentProcess().Id;

        // Other running watchers are stopped, so nothing holds the printer.

        if (!TestPrinter)
          foreach (var other in Process.GetProcessesByName("torbeNor.PrintWatch"))
            if (other.Id != mine) { try { other.Kill(); } catch { } }

        var defaults = new Spooler.PrinterDefaults { DesiredAccess = Spooler.PrinterAllAccess };
        if (Spooler.OpenPrinter(PrintJobName.PrinterName, out var handle, ref defaults))
        {
          Spooler.SetPrinter(handle, 0, IntPtr.Zero, Spooler.PrinterControlPurge);
          if (!Spooler.DeletePrinter(handle)) result = Marshal.GetLastWin32Error();
          Spooler.ClosePrinter(handle);
        }

        RemoveSoldadexDriver(15);

        // The port and the spool folder; a test printer leaves them to the real one.
        if (!TestPrinter)
        {
          Spooler.LocalPort("DeletePort", PrintJobName.PortName);
          try
          {
            if (Directory.Exists(PrintJobName.SpoolFolder))
              Directory.Delete(PrintJobName.SpoolFolder, true);
          }
          catch { }
        }
        return result;
      }
      catch { return 1; }
    }

    /// <summary>The watcher's own start at every sign-in, through the machine's Run key.</summary>
    static void StartAtSignIn(bool on)
    {
      try
      {
        using (var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
          .CreateSubKey(RunKey))
        {
          if (on)
            key.SetValue(RunValue, "\"" + Process.GetCurrentProcess().MainModule.FileName + "\"");
          else
            key.DeleteValue(RunValue, false);
        }
      }
      catch (Exception ex) { Log("Run key: " + ex.Message, 1); }
    }

    /// <summary>One line into the setup's own log, and the code given back.</summary>
    static int Log(string what, int code)
    {
      try
      {
        Directory.CreateDirectory(PrintJobName.SpoolFolder);
        File.AppendAllText(Path.Combine(PrintJobName.SpoolFolder, "setup.log"),
          DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + what + " -> " + code + Environment.NewLine);
      }
      catch { }
      return code;
    }
  }
}
