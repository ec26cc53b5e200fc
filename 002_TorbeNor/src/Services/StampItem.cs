namespace TorbeNor.Services;

/// <summary>Razítko v knihovně.</summary>
/// <param name="Name">Zobrazované jméno.</param>
/// <param name="Path">Cesta k souboru razítka v knihovně.</param>
/// <param name="BuiltIn">Dodáno s aplikací.</param>
/// <param name="Group">Skupina (podadresář).</param>
public sealed record StampItem(
    string Name,
    string Path,
    bool BuiltIn,
    string Group,
    DynamicStamp.Template? Dynamic = null,
    PdfStampDef? Pdf = null);
