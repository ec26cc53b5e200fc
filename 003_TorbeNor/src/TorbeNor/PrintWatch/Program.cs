/*
 * Entry point that lower-cases the first argument and dispatches on it to setup or add-on
 * commands, whose integer result becomes the process exit code. Any other first argument, or none
 * at all, starts the watcher. A named mutex limits the watcher to one instance per mutex name. A
 * second start finds the mutex already owned and exits at once with 0.
 */
using System;
using System.Threading;
using TorbeNor.Services;

namespace TorbeNor.PrintWatch;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // With no arguments the command is empty, which falls to the default case and starts the
        // watcher.
        string command = args.Length == 0 ? "" : args[0].ToLowerInvariant();
        switch (command)
        {
            case "--install":
                return PrinterSetup.Install();
            case "--enable-feature":
                return PrinterSetup.EnableFeatureAndInstall();
            case "--uninstall":
                return PrinterSetup.Uninstall();
            case "--engine-soldadex":
                return PrinterSetup.UseEngine(true);
            case "--engine-windows":
                return PrinterSetup.UseEngine(false);
            case "--engine-refresh":
                return PrinterSetup.RefreshEngine();
            case "--office-on":
                return AddOns.Office(true);
            case "--office-off":
                return AddOns.Office(false);
            case "--menu-on":
                // --menu-on needs two further arguments. With fewer than three in total it returns
                // 87 without calling AddOns.Menu.
                return args.Length < 3 ? 87 : AddOns.Menu(true, args[1], args[2]);
            case "--menu-off":
                return AddOns.Menu(false, "", "");
            default:
            {
                // Only one watcher runs at a time.
                using Mutex watcherMutex = new Mutex(true, PrintJobName.WatcherMutex, out bool firstWatcher);
                if (!firstWatcher)
                {
                    return 0;
                }
                // Run loops without returning, so the using declaration keeps the mutex owned for
                // as long as the watcher lives.
                new Watcher().Run();
                return 0;
            }
        }
    }
}
