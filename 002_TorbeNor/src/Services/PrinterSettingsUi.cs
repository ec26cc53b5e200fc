/*
 * Opens the printer driver's document-properties dialog through winspool, seeded from a WPF print
 * ticket, and turns the user's confirmed choices back into a ticket. Show opens a printer handle
 * and asks the driver for its DEVMODE size. It copies the seed into unmanaged memory and lets the
 * dialog write its result to a second buffer. Handles and buffers are released in finally blocks,
 * and any exception gives null.
 */
using System;
using System.Printing;
using System.Printing.Interop;
using System.Runtime.InteropServices;
using System.Windows;

namespace TorbeNor.Services;

/// <summary>
/// Shows the printer driver's own document properties dialog for a queue.
/// </summary>
internal static class PrinterSettingsUi
{
    /// <summary>
    /// These are DocumentProperties mode flags: fill the output buffer, show the dialog, read the
    /// input buffer.
    /// </summary>
    const int DM_OUT_BUFFER = 0x00000002;
    const int DM_IN_PROMPT  = 0x00000004;
    const int DM_IN_BUFFER  = 0x00000008;
    const int IDOK          = 1;

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern int DocumentProperties(IntPtr hwnd, IntPtr hPrinter, string deviceName,
        IntPtr devModeOutput, IntPtr devModeInput, int mode);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    static extern bool OpenPrinter(string printerName, out IntPtr hPrinter, IntPtr defaults);

    [DllImport("winspool.drv", SetLastError = true)]
    static extern bool ClosePrinter(IntPtr hPrinter);

    /// <summary>The print ticket arrived at, or null when the dialog was cancelled or failed. The ticket is converted to the
    /// queue's DEVMODE, the dialog opened from it, and what results converted back.</summary>
    public static PrintTicket? Show(IntPtr ownerHwnd, PrintQueue queue, PrintTicket current)
    {
        try
        {
            var converter = new PrintTicketConverter(queue.FullName, PrintTicketConverter.MaxPrintSchemaVersion);
            byte[] seed = converter.ConvertPrintTicketToDevMode(current, BaseDevModeType.UserDefault);

            if (!OpenPrinter(queue.FullName, out IntPtr handle, IntPtr.Zero))
                return null;

            try
            {
                // Mode 0 with no buffers asks only for the driver's full DEVMODE size, which may
                // exceed the seed's length, so the output buffer is sized from it.
                int size = DocumentProperties(ownerHwnd, handle, queue.FullName, IntPtr.Zero, IntPtr.Zero, 0);
                if (size <= 0) return null;
                IntPtr output = Marshal.AllocHGlobal(size);
                IntPtr input = Marshal.AllocHGlobal(seed.Length);

                try
                {
                    Marshal.Copy(seed, 0, input, seed.Length);
                    // Any result but IDOK, whether a cancel or a negative error, returns null.
                    if (DocumentProperties(ownerHwnd, handle, queue.FullName, output, input,
                            DM_IN_BUFFER | DM_IN_PROMPT | DM_OUT_BUFFER) != IDOK)
                    {
                        return null;
                    }

                    var result = new byte[size];
                    Marshal.Copy(output, result, 0, size);
                    return converter.ConvertDevModeToPrintTicket(result);
                }
                finally
                {
                    Marshal.FreeHGlobal(output);
                    Marshal.FreeHGlobal(input);
                }
            }
            finally { ClosePrinter(handle); }
        }
        catch { return null; }
    }
}
