using System.Runtime.InteropServices;
using System.Threading;

namespace TorbeNor.Services;

/// <summary>
/// Windows' scanners through WIA 2.0 (Windows Image Acquisition), reached by late-bound COM
/// (<c>WIA.DeviceManager</c>), so no interop assembly is needed. Every call runs on a thread of its
/// own in a single-threaded apartment, as WIA's automation objects want.
/// </summary>
public sealed class WiaScanService : IScanService
{
    // WIA constants: device type, transfer format and the property ids used here.
    const int ScannerDeviceType = 1;
    const string FormatPng = "{B96B3CAF-0728-11D3-9D7B-0000F81EF32E}";
    const int DocumentHandlingSelect = 3088, Feeder = 1, Flatbed = 2, Duplex = 4;
    const int CurrentIntent = 6146, IntentColour = 1, IntentGrey = 2, IntentText = 4;
    const int HorizontalResolution = 6147, VerticalResolution = 6148;
    const int XPos = 6149, YPos = 6150, XExtent = 6151, YExtent = 6152;
    // HRESULTs: the feeder is empty, the device is busy, the device is off or unplugged.
    const int PaperEmpty = unchecked((int)0x80210003), Busy = unchecked((int)0x80210006), Offline = unchecked((int)0x80210005);

    public Task<IReadOnlyList<ScannerInfo>> ListAsync(CancellationToken ct = default) => StaThread.Run<IReadOnlyList<ScannerInfo>>(() =>
    {
        var found = new List<ScannerInfo>();
        if (Manager() is not { } manager) return found;
        foreach (dynamic info in manager.DeviceInfos)
            if ((int)info.Type == ScannerDeviceType)
                found.Add(new ScannerInfo((string)info.DeviceID, (string)info.Properties["Name"].Value));
        return found;
    });

    public Task<IReadOnlyList<byte[]>> ScanAsync(ScanRequest request, CancellationToken ct = default) => StaThread.Run<IReadOnlyList<byte[]>>(() =>
    {
        dynamic? device = null;
        if (Manager() is { } manager)
            foreach (dynamic info in manager.DeviceInfos)
                if ((string)info.DeviceID == request.DeviceId) device = info.Connect();
        if (device == null) throw new ScannerException("scan.err.nodevice");

        var pages = new List<byte[]>();
        try
        {
            Set(device.Properties, DocumentHandlingSelect, request.Feeder ? Feeder | (request.Duplex ? Duplex : 0) : Flatbed);
            dynamic item = device.Items[1];
            Set(item.Properties, CurrentIntent, request.Colour switch
            {
                ScanColour.Grey => IntentGrey,
                ScanColour.BlackAndWhite => IntentText,
                _ => IntentColour
            });
            Set(item.Properties, HorizontalResolution, request.Dpi);
            Set(item.Properties, VerticalResolution, request.Dpi);
            if (request.AreaMm is var (x, y, w, h))
            {
                // WIA measures the area in pixels at the scan resolution.
                double px = request.Dpi / 25.4;
                Set(item.Properties, XPos, (int)(x * px));
                Set(item.Properties, YPos, (int)(y * px));
                Set(item.Properties, XExtent, (int)(w * px));
                Set(item.Properties, YExtent, (int)(h * px));
            }
            // The glass gives one page; the feeder gives pages until it runs empty.
            do
            {
                ct.ThrowIfCancellationRequested();
                dynamic file = item.Transfer(FormatPng);
                pages.Add((byte[])file.FileData.BinaryData);
            } while (request.Feeder);
        }
        catch (COMException ex) when (ex.HResult == PaperEmpty && pages.Count > 0) { }
        catch (COMException ex)
        {
            throw new ScannerException(ex.HResult switch
            {
                PaperEmpty => "scan.err.nopaper",
                Busy => "scan.err.busy",
                Offline => "scan.err.nodevice",
                _ => "scan.err.failed"
            }, ex);
        }
        return pages;
    });

    /// <summary>WIA's device manager, or null where WIA is not installed (or not Windows).</summary>
    static dynamic? Manager() =>
        OperatingSystem.IsWindows() && Type.GetTypeFromProgID("WIA.DeviceManager") is { } type
            ? Activator.CreateInstance(type)
            : null;

    /// <summary>Sets a WIA property by id; a property the device lacks is left alone.</summary>
    static void Set(dynamic properties, int id, int value)
    {
        foreach (dynamic p in properties)
            if ((int)p.PropertyID == id)
            {
                p.Value = value;
                return;
            }
    }
}
