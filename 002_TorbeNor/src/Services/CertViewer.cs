using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace TorbeNor.Services;

/// <summary>
/// Shows a certificate in Windows' own certificate window (general details, the path to its root,
/// and each field), owned by the window whose handle is given.
/// </summary>
public static class CertViewer
{
    private const int CERT_STORE_CERTIFICATE_CONTEXT = 1;

    [DllImport("cryptui.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUIDlgViewContext(int dwContextType, nint pvContext, nint hwnd,
        string? pwszTitle, int dwFlags, nint pvReserved);

    /// <summary>Opens the window and returns when it is closed; false when Windows could not show it.</summary>
    public static bool Show(X509Certificate2 cert, nint owner) =>
        CryptUIDlgViewContext(CERT_STORE_CERTIFICATE_CONTEXT, cert.Handle, owner, null, 0, 0);
}
