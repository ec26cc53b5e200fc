/*
 * Declares P/Invoke signatures for winspool.drv and kernel32, the constants and sequential
 * structures they take, and a few helpers built on them. Each helper that opens a handle closes it
 * in a finally block, and each reports failure as a Win32 error code or null instead of throwing.
 * MakeReady sets a queue's attributes and resumes it. Jobs lists a queue's jobs, and ReadJob reads
 * one job's spooled bytes through a handle on that job. LocalPort passes a verb to the local port
 * monitor. Jobs works on a printer handle the caller has opened, and the caller keeps and closes
 * it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace TorbeNor.PrintWatch;

/// <summary>
/// Spooler calls the framework has no wrapper for.
/// </summary>
internal static class Spooler
{
    /// <summary>
    /// Win32 error codes for callers to compare against the values the helpers return.
    /// </summary>
    public const int ErrorAlreadyExists = 183;
    public const int ErrorUnknownPrinterDriver = 1797;
    public const int ErrorPrinterAlreadyExists = 1802;
    public const int ErrorInvalidPrinterName = 1801;
    public const int ErrorPrinterDriverInUse = 3001;

    /// <summary>
    /// Access rights for PrinterDefaults.DesiredAccess and attribute bits for
    /// PrinterInfo2.Attributes.
    /// </summary>
    public const uint PrinterAllAccess = 0x000F000C;
    public const uint ServerAccessAdminister = 0x00000001;
    public const uint PrinterAttributeLocal = 0x00000040;
    public const uint PrinterAttributeQueued = 0x00000001;
    public const uint PrinterAttributeKeepPrintedJobs = 0x00000100;
    public const uint PrinterAttributeDoCompleteFirst = 0x00000200;
    /// <summary>
    /// Commands for SetPrinter and SetJob, passed with level 0 and no info buffer.
    /// </summary>
    public const uint PrinterControlResume = 2;
    public const uint PrinterControlPurge = 3;
    public const uint JobControlPause = 1;
    public const uint JobControlDelete = 5;
    /// <summary>
    /// Bits of JobInfo1.Status. A job can carry several at once, so callers test them with masks
    /// rather than equality.
    /// </summary>
    public const uint JobStatusPaused = 0x1;
    public const uint JobStatusError = 0x2;
    public const uint JobStatusDeleting = 0x4;
    public const uint JobStatusSpooling = 0x8;
    public const uint JobStatusPrinting = 0x10;
    public const uint JobStatusPrinted = 0x80;     // completed, but still listed
    public const uint PrinterStatusPaused = 0x1;
    // What the queue reports when anything changes there: the arrival of a job,
    // and its own handling of it.
    public const uint PrinterChangeJobs = 0x0000FF04;

    /// <summary>
    /// Field order and ushort widths follow the native SYSTEMTIME, because JobInfo1 embeds it by
    /// value and its size feeds the record stride in Jobs.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct SystemTime
    {
        public ushort Year, Month, DayOfWeek, Day, Hour, Minute, Second, Milliseconds;
    }

    /// <summary>EnumJobs level 1.</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct JobInfo1
    {
        public uint JobId;
        /// <summary>
        /// Strings stay raw pointers into the EnumJobs buffer and are valid only until it is freed,
        /// so Jobs copies them out first.
        /// </summary>
        public IntPtr pPrinterName;
        public IntPtr pMachineName;
        public IntPtr pUserName;
        public IntPtr pDocument;
        public IntPtr pDatatype;
        public IntPtr pStatus;
        public uint Status;
        public uint Priority;
        public uint Position;
        public uint TotalPages;
        public uint PagesPrinted;
        public SystemTime Submitted;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct DriverInfo3
    {
        public uint cVersion;
        public string pName;
        public string pEnvironment;
        public string pDriverPath;
        public string pDataFile;
        public string pConfigFile;
        public string pHelpFile;
        public string pDependentFiles;
        public string pMonitorName;
        public string pDefaultDataType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterDefaults
    {
        public string pDatatype;
        public IntPtr pDevMode;
        public uint DesiredAccess;
    }

    /// <summary>
    /// MakeReady uses this layout only for Marshal.OffsetOf positions inside the raw GetPrinter
    /// buffer, so the field order must match the native level-2 record.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct PrinterInfo2
    {
        public string pServerName, pPrinterName, pShareName, pPortName, pDriverName;
        public string pComment, pLocation;
        public IntPtr pDevMode;
        public string pSepFile, pPrintProcessor, pDatatype, pParameters;
        public IntPtr pSecurityDescriptor;
        public uint Attributes, Priority, DefaultPriority, StartTime, UntilTime, Status,
            cJobs, AveragePPM;
    }

    /// <summary>
    /// CharSet.Unicode binds this to OpenPrinterW. SetLastError lets callers read the failure
    /// through Marshal.GetLastWin32Error.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinter(string name, out IntPtr handle, ref PrinterDefaults defaults);

    /// <summary>
    /// The same export with a null defaults pointer, for opens that ask for no particular access or
    /// datatype.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "OpenPrinterW", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool OpenPrinterPlain(string name, out IntPtr handle, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ClosePrinter(IntPtr handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern IntPtr AddPrinter(string server, uint level, ref PrinterInfo2 info);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool DeletePrinter(IntPtr handle);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool XcvData(IntPtr xcv, string dataName, byte[] input, uint inputSize,
        IntPtr output, uint outputSize, out uint needed, out uint status);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern int InstallPrinterDriverFromPackage(
        string server, string infPath, string driverName, string environment, uint flags);

    /// <summary>
    /// Takes a raw buffer so a caller can first pass a zero-length buffer to learn the size needed,
    /// then fill a buffer of that size.
    /// </summary>
    [DllImport("winspool.drv", EntryPoint = "GetPrinterW", SetLastError = true)]
    public static extern bool GetPrinter(IntPtr handle, uint level, IntPtr buffer, int cbBuf, out int needed);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern IntPtr FindFirstPrinterChangeNotification(IntPtr printer, uint filter, uint options, IntPtr notifyOptions);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool FindNextPrinterChangeNotification(IntPtr change, out uint what,
        IntPtr options, IntPtr info);

    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool FindClosePrinterChangeNotification(IntPtr change);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool AddPrinterDriverEx(string server, uint level, ref DriverInfo3 info, uint flags);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool DeletePrinterDriverEx(string server, string environment, string driverName,
        uint deleteFlags, uint versionFlag);

    /// <summary>
    /// cbBuf is counted in bytes, not characters.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool GetPrinterDriverDirectory(string server, string environment, uint level,
        StringBuilder dir, int cbBuf, out int needed);

    [DllImport("winspool.drv", EntryPoint = "SetPrinterW", SetLastError = true)]
    public static extern bool SetPrinter(IntPtr handle, uint level, IntPtr info, uint command);

    /// <summary>
    /// Uses the same two-call pattern as GetPrinter: a first call reports the bytes needed, and a
    /// second call fills the buffer.
    /// </summary>
    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool EnumJobs(IntPtr handle, uint firstJob, uint noJobs, uint level,
        IntPtr jobs, int cbBuf, out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool SetJob(IntPtr handle, uint jobId, uint level, IntPtr job, uint command);

    /// <summary>
    /// Returns true with read set to 0 once the data is exhausted, and ReadJob uses that as its
    /// end.
    /// </summary>
    [DllImport("winspool.drv", SetLastError = true)]
    public static extern bool ReadPrinter(IntPtr handle, byte[] buffer, int cbBuf, out int read);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    public static extern bool MoveFileEx(string existing, string target, uint flags);

    public const uint ApdCopyNewFiles = 0x8;
    public const uint DpdDeleteUnusedFiles = 0x1;
    public const uint MoveFileDelayUntilReboot = 0x4;

    /// <summary>
    /// The queue accepting and holding jobs: queued, printed jobs kept, each job complete
    /// before it is handed on, and not paused. Returns the Win32 error, or 0.
    /// </summary>
    public static int MakeReady(string printerName)
    {
        // Full access is requested because the method may rewrite attributes and resume the queue,
        // not only read it.
        PrinterDefaults defaults = new PrinterDefaults { DesiredAccess = PrinterAllAccess };
        if (!OpenPrinter(printerName, out IntPtr handle, ref defaults))
        {
            return Marshal.GetLastWin32Error();
        }
        try
        {
            // This call passes no buffer and only reports the size level 2 needs, so its return
            // value is ignored. A size of zero or less is treated as failure.
            GetPrinter(handle, 2, IntPtr.Zero, 0, out int need);
            if (need <= 0)
            {
                return Marshal.GetLastWin32Error();
            }
            IntPtr info = Marshal.AllocHGlobal(need);
            try
            {
                if (!GetPrinter(handle, 2, info, need, out _))
                {
                    return Marshal.GetLastWin32Error();
                }
                // Fields are read and written in place at their marshalled offsets. The strings
                // and devmode the record points to stay inside this buffer, where SetPrinter reads
                // them back.
                int attributesOffset = (int)Marshal.OffsetOf<PrinterInfo2>(nameof(PrinterInfo2.Attributes));
                uint wanted = PrinterAttributeQueued | PrinterAttributeKeepPrintedJobs | PrinterAttributeDoCompleteFirst;
                uint current = (uint)Marshal.ReadInt32(info, attributesOffset);
                // Status is taken from the record as fetched, before any SetPrinter call.
                uint status = (uint)Marshal.ReadInt32(info,
                    (int)Marshal.OffsetOf<PrinterInfo2>(nameof(PrinterInfo2.Status)));
                // wanted is 0x1 | 0x100 | 0x200 = 0x301. For example, current 0x40 gives 0x40 &
                // 0x301 = 0, so 0x341 is written back. If all three bits are already set, the
                // attributes are left untouched.
                if ((current & wanted) != wanted)
                {
                    // No security descriptor, so SetPrinter leaves the queue's security as it is.
                    Marshal.WriteInt32(info, attributesOffset, (int)(current | wanted));
                    Marshal.WriteIntPtr(info,
                        (int)Marshal.OffsetOf<PrinterInfo2>(nameof(PrinterInfo2.pSecurityDescriptor)), IntPtr.Zero);
                    if (!SetPrinter(handle, 2, info, 0))
                    {
                        return Marshal.GetLastWin32Error();
                    }
                }
                // A paused queue is resumed even when its attributes were already right.
                if ((status & PrinterStatusPaused) != 0 && !SetPrinter(handle, 0, IntPtr.Zero, PrinterControlResume))
                {
                    return Marshal.GetLastWin32Error();
                }
                return 0;
            }
            finally
            {
                // Freed only after SetPrinter has finished reading the record from it.
                Marshal.FreeHGlobal(info);
            }
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>The directory spoolss keeps the driver's files in, or null where it cannot be read.</summary>
    public static string DriverDirectory()
    {
        // The buffer holds 520 UTF-16 characters, so its byte size is Capacity * 2 = 1040.
        StringBuilder buffer = new StringBuilder(520);
        // A null server and a null environment ask for the local machine and its default
        // environment.
        return GetPrinterDriverDirectory(null, null, 1, buffer, buffer.Capacity * 2, out _) ? buffer.ToString() : null;
    }

    /// <summary>The jobs in the queue: id, owner, title, status and page count.</summary>
    public static List<(uint Id, string Owner, string Title, uint Status, uint Pages)> Jobs(IntPtr printer)
    {
        List<(uint, string, string, uint, uint)> list = new List<(uint, string, string, uint, uint)>();
        // This sizing call asks for up to 255 jobs from position 0 at level 1. A need of zero or
        // less covers both an empty queue and a failure, and both return an empty list.
        EnumJobs(printer, 0, 255, 1, IntPtr.Zero, 0, out int need, out int count);
        if (need <= 0)
        {
            return list;
        }
        // The records lie back to back at the start of the buffer, so record n begins n × size
        // bytes in. For example, record 2 starts at 2 × size.
        int size = Marshal.SizeOf<JobInfo1>();
        IntPtr buffer = Marshal.AllocHGlobal(need);
        try
        {
            // If the queue grows between the two calls, the buffer can be too small, and the
            // caller then gets an empty list.
            if (!EnumJobs(printer, 0, 255, 1, buffer, need, out _, out count))
            {
                return list;
            }
            for (int at = 0; at < count; at++)
            {
                JobInfo1 job = Marshal.PtrToStructure<JobInfo1>(buffer + (at * size));
                // Each string is copied before the buffer is freed, and a null pointer becomes an
                // empty string.
                list.Add((job.JobId, Marshal.PtrToStringUni(job.pUserName) ?? "",
                    Marshal.PtrToStringUni(job.pDocument) ?? "", job.Status, job.TotalPages));
            }
        }
        finally
        {
            Marshal.FreeHGlobal(buffer);
        }
        return list;
    }

    /// <summary>
    /// A job's spooled data, read back through the queue, or null where it cannot be read.
    /// </summary>
    public static byte[] ReadJob(string printerName, uint jobId)
    {
        // Appending ",Job <id>" to the name opens a handle on that one job, whose spooled data
        // ReadPrinter then returns. For example, queue "P" and job 7 give "P,Job 7".
        if (!OpenPrinterPlain(printerName + ",Job " + jobId, out IntPtr handle, IntPtr.Zero))
        {
            return null;
        }
        try
        {
            using MemoryStream buffer = new MemoryStream();
            // The job is read in 64 KB chunks, each appended to the stream, until ReadPrinter
            // reports zero bytes.
            byte[] chunk = new byte[65536];
            while (true)
            {
                // A failed read discards whatever was already read and returns null.
                if (!ReadPrinter(handle, chunk, chunk.Length, out int read))
                {
                    return null;
                }
                if (read == 0)
                {
                    break;
                }
                buffer.Write(chunk, 0, read);
            }
            return buffer.ToArray();
        }
        finally
        {
            ClosePrinter(handle);
        }
    }

    /// <summary>
    /// Sends a verb for the named port to the local port monitor. Returns the Win32 error,
    /// or the monitor's status, 0 when it accepted the request.
    /// </summary>
    public static int LocalPort(string verb, string portName)
    {
        // Administer access on the server is requested for the port monitor's handle.
        PrinterDefaults defaults = new PrinterDefaults { DesiredAccess = ServerAccessAdminister };
        // The ",XcvMonitor Local Port" name opens the local port monitor instead of a printer.
        if (!OpenPrinter(",XcvMonitor Local Port", out IntPtr xcv, ref defaults))
        {
            return Marshal.GetLastWin32Error();
        }
        try
        {
            // The port name is sent as UTF-16 with a terminating null, and the length passed
            // includes it. For example, "P1" becomes 6 bytes.
            byte[] name = Encoding.Unicode.GetBytes(portName + "\0");
            // No output is requested. A failed call returns the Win32 error, while a successful
            // call returns the monitor's own status, which can still be non-zero.
            if (!XcvData(xcv, verb, name, (uint)name.Length, IntPtr.Zero, 0, out _, out uint status))
            {
                return Marshal.GetLastWin32Error();
            }
            return (int)status;
        }
        finally
        {
            ClosePrinter(xcv);
        }
    }
}
