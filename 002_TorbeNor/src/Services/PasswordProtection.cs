using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// Puts a password on a PDF and takes it off again (Protect tab). One password opens the file and
/// also owns it; the file is encrypted with AES-128 (AESV2), whose metadata
/// <see cref="XmpTextFix.ApplyEncrypted"/> can mend. A failure is thrown with the sentence the
/// user sees (the msg_* strings of <see cref="Loc"/>).
/// </summary>
public static class PasswordProtection
{
    /// <summary>True when the file needs a password to open, or carries an owner password.</summary>
    public static bool IsEncrypted(byte[] pdf)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Import);
            return doc.SecuritySettings.IsEncrypted;
        }
        catch (PdfReaderException) { return true; }
    }

    /// <summary>
    /// The file encrypted with <paramref name="password"/>. Refuses a file that is protected
    /// already, and checks the result: it must not open without the password and must open with it.
    /// </summary>
    public static byte[] Encrypt(byte[] pdf, string password)
    {
        if (IsEncrypted(pdf)) throw new InvalidOperationException(Loc.Instance["msg_protect_conflict"]);
        byte[] result;
        using (var doc = PdfReader.Open(new MemoryStream(pdf, false), PdfDocumentOpenMode.Modify))
        {
            doc.SecurityHandler.SetEncryptionToV4UsingAES();
            doc.SecuritySettings.UserPassword = password;
            doc.SecuritySettings.OwnerPassword = password;
            result = XmpTextFix.ApplyEncrypted(Save(doc), password);
        }
        if (!IsEncrypted(result) || !Opens(result, password))
            throw new InvalidOperationException(Loc.Instance["msg_protect_aborted"]);
        return result;
    }

    /// <summary>
    /// The file without its password. A wrong password, or only the password that opens the file
    /// where another one owns it, is refused with msg_bad_password.
    /// </summary>
    public static byte[] Decrypt(byte[] pdf, string password)
    {
        PdfDocument doc;
        try { doc = PdfReader.Open(new MemoryStream(pdf, false), password, PdfDocumentOpenMode.Modify); }
        catch (PdfReaderException) { throw new InvalidOperationException(Loc.Instance["msg_bad_password"]); }
        using (doc)
        {
            doc.SecurityHandler.SetEncryptionToNoneAndResetPasswords();
            return Save(doc);
        }
    }

    private static bool Opens(byte[] pdf, string password)
    {
        try
        {
            using var doc = PdfReader.Open(new MemoryStream(pdf, false), password, PdfDocumentOpenMode.Import);
            return doc.PageCount > 0;
        }
        catch (PdfReaderException) { return false; }
    }

    private static byte[] Save(PdfDocument doc)
    {
        using var output = new MemoryStream();
        doc.Save(output, false);
        return output.ToArray();
    }
}
