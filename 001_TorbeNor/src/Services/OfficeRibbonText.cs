namespace TorbeNor.Services;

/// <summary>Ribbon label helpers.</summary>
public static class OfficeRibbonText
{
    /// <summary>
    /// Office breaks a large button's label at its spaces; no-break spaces keep it on one line.
    /// Thai labels seldom hold a space and come back unchanged.
    /// </summary>
    public static string OneLine(string label) => label.Replace(' ', '\u00A0');
}
