using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Threading;
using TorbeNor.Services;
using Microsoft.Win32.SafeHandles;

namespace TorbeNor.PrintWatch;

/// <summary>
/// Picks up what the current account prints: with torbeNor's own engine it holds and reads the
/// queue's jobs, otherwise it takes the finished PDF Windows writes into the spool folder.
/// Each capture goes into a session directory the editor is started on.
/// </summary>
internal sealed class Watcher
{
    private const string DoneMarker = "done";

    /// <summary>
    /// Starts signalled so the first pass of the loop looks straight away.
    /// </summary>
    private readonly AutoResetEvent _wake = new AutoResetEvent(true);
    private readonly SecurityIdentifier _me = WindowsIdentity.GetCurrent().User;
    /// <summary>
    /// The creation time, write time and length of a spool file owned by another account; that
    /// exact state is skipped.
    /// </summary>
    private string _leftAlone = "";
    private string _current;
    /// <summary>
    /// Each job of this user still being handled, mapped to the session folder started for it.
    /// </summary>
    private readonly Dictionary<uint, string> _queued = new Dictionary<uint, string>();

    /// <summary>The queue's change notification, the printer handle it was opened on, a wait
    /// handle over it and when it was opened; renewed once it is a minute old.</summary>
    private nint _noticePrinter;
    private nint _notice;
    private WaitHandle _noticeWait;
    private DateTime _noticeSince;

    public void Run()
    {
        Directory.CreateDirectory(PrintJobName.SpoolFolder);

        using FileSystemWatcher watcher = new FileSystemWatcher(PrintJobName.SpoolFolder, PrintJobName.JobFileName)
        {
            NotifyFilter = NotifyFilters.FileName | NotifyFilters.Size | NotifyFilters.LastWrite,
        };
        // Every file event just wakes the loop; the loop itself decides what the file means.
        watcher.Created += (_, _) => _wake.Set();
        watcher.Changed += (_, _) => _wake.Set();
        watcher.Renamed += (_, _) => _wake.Set();
        watcher.EnableRaisingEvents = true;

        while (true)
        {
            // Asked on every pass, so switching the engine takes effect without a restart.
            bool held = PrintJobName.UsesSoldadexEngine();
            if (held)
            {
                WaitForQueue();
            }
            else
            {
                // The queue notification is released while Windows writes the PDF itself.
                CloseQueueNotice();
                _wake.WaitOne(2000);
            }
            try
            {
                if (held)
                {
                    TakeQueuedJobs();
                }
                else
                {
                    TakeFinishedJob();
                }
            }
            catch (Exception broken)
            {
                // A click that fails says why; a watcher that dies says nothing.
                Log(broken.GetType().Name + ": " + broken.Message);
            }
        }
    }

    private void WaitForQueue()
    {
        // Renewed once it is a minute old so a notification that has stopped firing is replaced.
        if (_notice == IntPtr.Zero || DateTime.UtcNow - _noticeSince > TimeSpan.FromMinutes(1))
        {
            OpenQueueNotice();
        }
        if (_noticeWait == null)
        {
            // The queue gave no notification, so look again in half a second.
            _wake.WaitOne(500);
            return;
        }
        // The one-second timeout makes the loop poll the queue even without a signal.
        int which = WaitHandle.WaitAny(new WaitHandle[] { _wake, _noticeWait }, 1000);
        // The notification must be reset after it fires; if that fails it is closed and reopened
        // on the next pass.
        if (which == 1 && !Spooler.FindNextPrinterChangeNotification(_notice, out _, IntPtr.Zero, IntPtr.Zero))
        {
            CloseQueueNotice();
        }
    }

    private void OpenQueueNotice()
    {
        CloseQueueNotice();
        if (!Spooler.OpenPrinterPlain(PrintJobName.PrinterName, out _noticePrinter, IntPtr.Zero))
        {
            _noticePrinter = IntPtr.Zero;
            return;
        }
        _notice = Spooler.FindFirstPrinterChangeNotification(_noticePrinter, Spooler.PrinterChangeJobs, 0, IntPtr.Zero);
        // Both zero and -1 are treated as no notification.
        if (_notice == IntPtr.Zero || _notice == new IntPtr(-1))
        {
            _notice = IntPtr.Zero;
            Spooler.ClosePrinter(_noticePrinter);
            _noticePrinter = IntPtr.Zero;
            return;
        }
        _noticeWait = new NativeWait(_notice);
        _noticeSince = DateTime.UtcNow;
    }

    private void CloseQueueNotice()
    {
        if (_notice != IntPtr.Zero)
        {
            Spooler.FindClosePrinterChangeNotification(_notice);
        }
        if (_noticePrinter != IntPtr.Zero)
        {
            Spooler.ClosePrinter(_noticePrinter);
        }
        _noticeWait?.Dispose();
        // Cleared so the next wait opens a new notification.
        _notice = _noticePrinter = IntPtr.Zero;
        _noticeWait = null;
    }

    private void TakeQueuedJobs()
    {
        string printerName = PrintJobName.PrinterName;
        if (!Spooler.OpenPrinterPlain(printerName, out IntPtr printer, IntPtr.Zero))
        {
            return;
        }
        try
        {
            List<(uint Id, string Owner, string Title, uint Status, uint Pages)> jobs = Spooler.Jobs(printer);
            HashSet<uint> waiting = new HashSet<uint>();
            foreach ((uint id, string owner, string title, uint status, uint pages) in jobs)
            {
                // Only jobs whose owner matches this account's user name are taken.
                if (!string.Equals(owner, Environment.UserName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                waiting.Add(id);
                if (!_queued.TryGetValue(id, out string drop))
                {
                    // One session per job, started as soon as the job shows up.
                    drop = StartWindow();
                    _queued[id] = drop;
                }
                // A job is paused only when it is not already paused, being deleted, printing or
                // printed, so the pause is not sent again.
                if ((status & (Spooler.JobStatusPaused | Spooler.JobStatusDeleting
                    | Spooler.JobStatusPrinting | Spooler.JobStatusPrinted)) == 0
                    && !Spooler.SetJob(printer, id, 0, IntPtr.Zero, Spooler.JobControlPause))
                {
                    Log("job " + id + ": could not hold it, error " + Marshal.GetLastWin32Error());
                }
                // Read once the job is no longer spooling or being deleted, and either not
                // printing or already printed.
                if ((status & (Spooler.JobStatusSpooling | Spooler.JobStatusDeleting)) == 0
                    && ((status & (Spooler.JobStatusPrinting | Spooler.JobStatusPrinted)) == 0
                        || (status & Spooler.JobStatusPrinted) != 0))
                {
                    // The data is saved before the job is deleted, so a failed read leaves the job
                    // queued to try on a later pass.
                    byte[] spl = Spooler.ReadJob(printerName, id);
                    if (spl == null)
                    {
                        Log("job " + id + ": could not read it, error " + Marshal.GetLastWin32Error());
                        continue;
                    }
                    string stem = PrintJobName.FileStem(title, DateTime.Now, "Printed");
                    File.WriteAllBytes(Path.Combine(drop, stem + PrintJobName.SpoolExtension), spl);
                    if (!Spooler.SetJob(printer, id, 0, IntPtr.Zero, Spooler.JobControlDelete))
                    {
                        Log("job " + id + ": could not take it out of the queue, error " + Marshal.GetLastWin32Error());
                    }
                    // The done marker is written only after the file, so the editor never sees a
                    // finished session without its data.
                    File.WriteAllText(Path.Combine(drop, DoneMarker), "");
                    _queued.Remove(id);
                }
            }
            // Whatever is gone from the queue is finished one way or another: its session is done.
            using List<uint>.Enumerator dropped = new List<uint>(_queued.Keys).GetEnumerator();
            while (dropped.MoveNext())
            {
                uint id = dropped.Current;
                if (!waiting.Contains(id))
                {
                    // The session folder may be gone by now; a failed marker still drops the
                    // entry.
                    try { File.WriteAllText(Path.Combine(_queued[id], DoneMarker), ""); } catch { }
                    _queued.Remove(id);
                }
            }
        }
        finally
        {
            Spooler.ClosePrinter(printer);
        }
    }

    private void TakeFinishedJob()
    {
        string file = PrintJobName.PortName;
        if (!File.Exists(file))
        {
            return;
        }

        FileInfo info = new FileInfo(file);
        // The state string combines creation time, write time and length, so any rewrite or new
        // file gives a new key.
        string state = info.CreationTimeUtc.Ticks + ":"
            + info.LastWriteTimeUtc.Ticks + ":" + info.Length;
        if (state == _leftAlone)
        {
            return;
        }

        // A file another account owns is left alone until it changes.
        SecurityIdentifier owner = OwnerOf(file);
        // An owner that cannot be read counts as ours, and the file is taken.
        if (owner != null && _me != null && owner != _me)
        {
            _leftAlone = state;
            return;
        }

        byte[] bytes;
        using (FileStream stream = TryOpenAlone(file))
        {
            if (stream == null)
            {
                // Still being written: start the editor now and look again shortly.
                if (_current == null)
                {
                    _current = StartWindow();
                }
                // The sleep and self-wake make a retry roughly every 150 ms while the writer holds
                // the file.
                Thread.Sleep(150);
                _wake.Set();
                return;
            }
            // An empty file is left where it is and checked again on the next event or timeout.
            if (stream.Length == 0)
            {
                return;
            }
            bytes = new byte[stream.Length];
            int got = 0;
            while (got < bytes.Length)
            {
                int read = stream.Read(bytes, got, bytes.Length - got);
                if (read <= 0)
                {
                    break;
                }
                got += read;
            }
        }

        // Opened whole, so this is the finished PDF: moved into the session under its title.
        string session = _current ?? StartWindow();
        _current = null;

        string document = Path.Combine(session,
            PrintJobName.FileStem(PrintJobName.TitleOf(bytes), DateTime.Now, "Printed") + ".pdf");
        // The move takes the file out of the spool folder so it is not picked up a second time.
        File.Move(file, document);
        File.WriteAllText(Path.Combine(session, DoneMarker), "");
    }

    private static string StartWindow()
    {
        string session = NewSession(Path.Combine(Path.GetTempPath(), "torbeNor-print"), DateTime.Now);

        // The editor sits one folder up from this program unless TORBENOR_EXE names another.
        string exe = Environment.GetEnvironmentVariable("TORBENOR_EXE");
        if (string.IsNullOrEmpty(exe))
        {
            exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "torbeNor.exe"));
        }
        if (File.Exists(exe))
        {
            Process.Start(new ProcessStartInfo(exe, "--print-job \"" + session + "\"") { UseShellExecute = false });
        }
        else
        {
            Log("torbeNor.exe not found at " + exe);
        }
        return session;
    }

    /// <summary>
    /// A session folder of its own under <paramref name="root"/>, named by the time; jobs first
    /// seen in the same millisecond get -2, -3, … after the stamp, so none shares another's data
    /// and done marker.
    /// </summary>
    internal static string NewSession(string root, DateTime now)
    {
        string stamp = Path.Combine(root, now.ToString("yyyyMMdd-HHmmss-fff"));
        string session = stamp;
        for (int n = 2; Directory.Exists(session); n++)
        {
            session = stamp + "-" + n;
        }
        Directory.CreateDirectory(session);
        return session;
    }

    private static SecurityIdentifier OwnerOf(string path)
    {
        try
        {
            return File.GetAccessControl(path).GetOwner(typeof(SecurityIdentifier)) as SecurityIdentifier;
        }
        catch
        {
            return null;
        }
    }

    internal static void Log(string line)
    {
        try
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torbeNor");
            Directory.CreateDirectory(folder);
            string file = Path.Combine(folder, "printer.log");
            // Started over once it passes 64 KB.
            if (File.Exists(file) && new FileInfo(file).Length > 65536)
            {
                File.Delete(file);
            }
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + line + Environment.NewLine);
        }
        catch
        {
            // Logging never stops the watcher.
        }
    }

    private static FileStream TryOpenAlone(string path)
    {
        try
        {
            // Exclusive read-write access fails while any other handle is open, which is the test
            // for a finished write.
            return new FileStream(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            return null; // another handle is open: it is mid-write after all
        }
        catch (UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>A wait handle over the queue's change notification, which stays the spooler's to close.</summary>
    private sealed class NativeWait : WaitHandle
    {
        public NativeWait(nint handle)
        {
            // ownsHandle false: disposing this wait leaves the notification open, and
            // CloseQueueNotice closes it.
            SafeWaitHandle = new SafeWaitHandle(handle, false);
        }
    }
}
