namespace TorbeNor.Services;

/// <summary>The Office program the add-in runs in.</summary>
public enum OfficeHost
{
    /// <summary>
    /// The lower-cased member name is the key suffix Strings.Get looks for, so a rename changes
    /// which texts are found.
    /// </summary>
    Word = 0,
    Excel = 1,
    PowerPoint = 2,
    Outlook = 3,
}

/// <summary>Which part of the document goes into the PDF.</summary>
public enum OfficePdfScope
{
    /// <summary>
    /// Also the default value of the enum.
    /// </summary>
    All = 0,
    Current = 1,
    Selection = 2,
}
