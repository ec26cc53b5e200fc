using System.IO;

namespace TorbeNor.Services;

/// <summary>
/// Détecte les chemins *volatils* : pièces jointes Outlook, cache Internet, Temp.
/// Ces fichiers peuvent disparaître ; on n'écrit pas à côté d'eux.
/// </summary>
public static class VolatilePath
{
    /// <summary>Racines volatiles connues, évaluées à chaque appel (dossiers utilisateur).</summary>
    private static string[] Roots()
    {
        // Roots are rebuilt on every call because they depend on the current user's folders.
        var local = System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData);
        return
        [
            System.IO.Path.Combine(local, "Microsoft", "Windows", "INetCache"),   // cache Internet
            System.IO.Path.Combine(local, "Microsoft", "Olk", "Attachments"),      // pièces jointes Outlook
            System.IO.Path.GetTempPath()                                           // %TEMP% par utilisateur
        ];
    }

    /// <summary>Le chemin est-il (ou sous) une racine volatile ?</summary>
    public static bool IsVolatile(string? path) => IsVolatile(path, Roots());

    /// <summary>Variante avec racines injectées (testable) : match strict du préfixe de dossier.</summary>
    internal static bool IsVolatile(string? path, string[] roots)
    {
        // Empty or blank input is never volatile; the caller decides the fallback.
        if (string.IsNullOrWhiteSpace(path)) return false;
        string full;
        // A path that cannot be made absolute is treated as not volatile rather than throwing to
        // the caller.
        try { full = System.IO.Path.GetFullPath(path); } catch { return false; }
        foreach (var root in roots)
        {
            // Unresolvable or empty roots are skipped so one bad entry cannot hide the others.
            if (string.IsNullOrEmpty(root)) continue;
            string r;
            // The trailing separator makes a match require a whole folder name, so a root like
            // C:\Temp does not claim C:\Temp2\file.pdf.
            try { r = System.IO.Path.GetFullPath(root).TrimEnd(System.IO.Path.DirectorySeparatorChar) + System.IO.Path.DirectorySeparatorChar; }
            catch { continue; }
            if (full.StartsWith(r, System.StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>
    /// Le chemin pointe-t-il vers une pièce jointe Outlook
    /// (<c>Content.Outlook</c> ou <c>Olk\Attachments</c>) ?
    /// </summary>
    public static bool IsMailAttachment(string? path) =>
        !string.IsNullOrEmpty(path) && (
            path.Contains("\\Content.Outlook\\", System.StringComparison.OrdinalIgnoreCase) ||
            path.Contains("\\Olk\\Attachments\\", System.StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Dossier sûr pour écrire un sidecar d'un fichier source :
    /// <list type="bullet">
    /// <item>source vide, volatile ou dossier introuvable → <c>Documents</c> de l'utilisateur ;</item>
    /// <item>sinon → <c>Path.GetDirectoryName(source)</c> (dossier du fichier).</item>
    /// </list>
    /// </summary>
    public static string SafeFolderFor(string? sourcePath)
    {
        var docs = System.Environment.GetFolderPath(System.Environment.SpecialFolder.MyDocuments);
        // Volatile sources fall back to Documents because files written beside them may vanish
        // with the source.
        if (string.IsNullOrWhiteSpace(sourcePath) || IsVolatile(sourcePath)) return docs;
        try
        {
            var dir = System.IO.Path.GetDirectoryName(sourcePath);
            // A directory that no longer exists, or a bare file name with no directory, also falls
            // back to Documents.
            return !string.IsNullOrEmpty(dir) && Directory.Exists(dir) ? dir : docs;
        }
        catch { return docs; }
    }
}
