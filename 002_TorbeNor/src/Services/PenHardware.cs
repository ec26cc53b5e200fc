using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Input;

namespace TorbeNor.Services;

/// <summary>Whether the machine has a pressure-sensing pen.</summary>
public static class PenHardware
{
    // GetSystemMetrics(SM_DIGITIZER): NID_INTEGRATED_PEN | NID_EXTERNAL_PEN | NID_MULTI_INPUT | NID_READY
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int nIndex);
    /// <summary>
    /// Index passed to GetSystemMetrics to read the digitizer capability bit flags.
    /// </summary>
    private const int SM_DIGITIZER = 94;
    private const int NID_INTEGRATED_PEN = 0x04;
    private const int NID_EXTERNAL_PEN   = 0x08;

    /// <summary>
    /// A pressure pen exists when some stylus or touch digitiser reports pressure.
    /// Without any enumerated devices the OS flags decide.
    /// </summary>
    public static bool CanSensePressure(IReadOnlyList<DigitizerProbe> devices, bool systemReportsPen)
    {
        // Without enumerated devices the OS pen flag decides; any enumerated list overrides it,
        // even when it finds no pressure.
        if (devices == null || devices.Count == 0)
            return systemReportsPen;   // no enumeration available, fall back to the OS flags

        return devices.Any(d => d.IsPenOrTouch && d.ReportsPressure);
    }

    /// <summary>
    /// Computed once per process; a pen attached later is not noticed.
    /// </summary>
    private static bool? _cached;

    public static bool HasPressureStylus()
    {
        // A machine does not gain or lose a pen between paints
        return _cached ??= CanSensePressure(Probe(), SystemReportsPen());
    }

    /// <summary>Every tablet device, reduced to what the policy needs.</summary>
    public static IReadOnlyList<DigitizerProbe> Probe()
    {
        var found = new List<DigitizerProbe>();
        try
        {
            foreach (TabletDevice d in Tablet.TabletDevices)
            {
                // Touch devices count as well, so a touchscreen reporting pressure makes this
                // true.
                bool isStylus = d.Type is TabletDeviceType.Stylus or TabletDeviceType.Touch;
                bool reports = d.SupportedStylusPointProperties
                                .Any(p => p.Id == StylusPointProperties.NormalPressure.Id);
                found.Add(new DigitizerProbe(isStylus, reports));
            }
        }
        catch
        {
            // Tablet API unavailable: no devices, and the caller falls back to SystemReportsPen
            found.Clear();
        }
        return found;
    }

    public static bool SystemReportsPen()
    {
        // Only the integrated and external pen bits count; multi-input and ready flags are
        // ignored.
        try { return (GetSystemMetrics(SM_DIGITIZER) & (NID_INTEGRATED_PEN | NID_EXTERNAL_PEN)) != 0; }
        catch { return false; }
    }
}
