/*
 * Keeps the printer's output folder, open-after and as-pictures options as JSON in the roaming
 * data folder; Load reads them and Save writes them.
 */
namespace TorbeNor.Services;

public sealed class PrintedChoices
{
    public string LastFolder { get; set; } = "";
    public bool OpenAfter { get; set; } = true;
    public bool AsPictures { get; set; }

    static string PathOf() => System.IO.Path.Combine(DataFolders.Roaming, "printer.json");

    /// <summary>
    /// A missing, unreadable or malformed file, or a JSON null, yields the defaults: an empty
    /// folder, open after, not as pictures.
    /// </summary>
    public static PrintedChoices Load()
    {
        try
        {
            return System.Text.Json.JsonSerializer.Deserialize<PrintedChoices>(
                       System.IO.File.ReadAllText(PathOf())) ?? new PrintedChoices();
        }
        catch
        {
            return new PrintedChoices();
        }
    }

    /// <summary>
    /// Write errors are swallowed, so the caller gets no sign when saving fails.
    /// </summary>
    public void Save()
    {
        try
        {
            System.IO.Directory.CreateDirectory(DataFolders.Roaming);
            System.IO.File.WriteAllText(PathOf(),
                System.Text.Json.JsonSerializer.Serialize(this));
        }
        catch { }
    }
}
