/*
 * Decides whether a downloaded setup file is the seller's installer through two checks in order:
 * Windows must trust its Authenticode signature, and then the signing certificate's simple name
 * must equal SellerInfo.Name. IsOurInstaller calls VerifyTrust, which copies a file description
 * into unmanaged memory and passes it to WinVerifyTrust with no UI. Only a zero result goes on to
 * the signer check. Each refusal returns false with a reason in why, and success sets why to null.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TorbeNor.Services;

/// <summary>
/// Is a downloaded setup our own installer? Its Authenticode signature must verify through Windows
/// (WinVerifyTrust, revocation checked along the chain) and be signed by the seller. Where Windows
/// cannot verify it, it is refused.
/// </summary>
public static class InstallerTrust
{
    /// <summary>True for the seller's validly signed installer; otherwise false with <paramref name="why"/>.</summary>
    public static bool IsOurInstaller(string path, out string? why)
    {
        if (!OperatingSystem.IsWindows())
        {
            why = "Authenticode signatures can only be verified on Windows";
            return false;
        }
        int rc = VerifyTrust(path);
        // Any nonzero code refuses the file, and the reason shows the code as eight hex digits, so
        // -1 reads 0xFFFFFFFF.
        if (rc != 0)
        {
            why = $"signature not trusted (0x{rc:X8})";
            return false;
        }
        string signer;
        // A file with no readable signer certificate throws here, and the catch turns that into a
        // refusal instead of letting the exception escape.
        try
        {
#pragma warning disable SYSLIB0057 // the one API that reads the signer from a signed file
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(path));
#pragma warning restore SYSLIB0057
            signer = cert.GetNameInfo(X509NameType.SimpleName, false);
        }
        catch (Exception ex)
        {
            why = "no signer certificate: " + ex.Message;
            return false;
        }
        // The comparison is ordinal, so a signer name that differs only in case or spacing is
        // refused.
        if (!string.Equals(signer, SellerInfo.Name, StringComparison.Ordinal))
        {
            why = "signed by " + signer;
            return false;
        }
        why = null;
        return true;
    }

    // ---------- WinVerifyTrust (wintrust.dll) ----------

    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    /// <summary>
    /// Unicode marshals pcwszFilePath as a wide-character string pointer, which is how
    /// WinVerifyTrust reads the path.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WINTRUST_FILE_INFO
    {
        public uint cbStruct;
        public string pcwszFilePath;
        public IntPtr hFile;
        public IntPtr pgKnownSubject;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct WINTRUST_DATA
    {
        public uint cbStruct;
        public IntPtr pPolicyCallbackData;
        public IntPtr pSIPClientData;
        public uint dwUIChoice;
        public uint fdwRevocationChecks;
        public uint dwUnionChoice;
        public IntPtr pFile;
        public uint dwStateAction;
        public IntPtr hWVTStateData;
        public IntPtr pwszURLReference;
        public uint dwProvFlags;
        public uint dwUIContext;
        public IntPtr pSignatureSettings;
    }

    [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
    private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, ref WINTRUST_DATA data);

    /// <summary>0 when the file's signature is valid and trusted, else WinVerifyTrust's error code.</summary>
    private static int VerifyTrust(string path)
    {
        // WINTRUST_DATA reaches the file info only through a pointer, so the struct is copied into
        // unmanaged memory that stays allocated until the call returns.
        var file = new WINTRUST_FILE_INFO { cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(), pcwszFilePath = path };
        var filePtr = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
        try
        {
            Marshal.StructureToPtr(file, filePtr, false);
            var data = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = 2,             // WTD_UI_NONE
                fdwRevocationChecks = 1,    // WTD_REVOKE_WHOLECHAIN
                dwUnionChoice = 1,          // WTD_CHOICE_FILE
                pFile = filePtr,
                dwProvFlags = 0x80,         // WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT
            };
            return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, ref data);
        }
        finally
        {
            // DestroyStructure frees the path string that StructureToPtr allocated, so it has to
            // run before the block itself is released.
            Marshal.DestroyStructure<WINTRUST_FILE_INFO>(filePtr);
            Marshal.FreeHGlobal(filePtr);
        }
    }
}
