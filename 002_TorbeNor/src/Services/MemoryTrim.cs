using System;
using System.Runtime.InteropServices;

namespace TorbeNor.Services;

/// <summary>
/// Hands the idle working set of the process back to Windows, so memory freed
/// by the garbage collector does not stay resident.
/// </summary>
public static class MemoryTrim
{
    [DllImport("kernel32.dll", SetLastError = true)]
    private static extern bool SetProcessWorkingSetSize(
        IntPtr process, IntPtr min, IntPtr max);

    public static void ReleaseToSystem()
    {
        try
        {
            using var p = System.Diagnostics.Process.GetCurrentProcess();
            // Passing -1 for both sizes asks Windows to trim the working set as far as it can.
            SetProcessWorkingSetSize(p.Handle, new IntPtr(-1), new IntPtr(-1));
        }
        catch { }
    }
}
