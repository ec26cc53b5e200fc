using System;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace TorbeNor.Services;

/// <summary>
/// How the Office add-in makes PDFs. The add-in's ribbon and the desktop app's
/// <c>--office-options</c> dialog read and write the same file, so a change made in one shows up
/// in the other. It is kept as JSON the way <see cref="OfficeMailJob"/> is, because the add-in
/// runs on .NET Framework.
/// </summary>
[DataContract]
public sealed class OfficePdfOptions
{
    public const string FileName = "office.json";

    /// <summary>Word: bookmarks from the headings.</summary>
    [DataMember]
    public bool Bookmarks { get; set; } = true;

    /// <summary>Word and PowerPoint: PDF/A (ISO 19005-1) for archiving.</summary>
    [DataMember]
    public bool PdfA { get; set; }

    /// <summary>A smaller file made for the screen rather than for print.</summary>
    [DataMember]
    public bool ForScreen { get; set; }

    /// <summary>Outlook: the mail's attachments are embedded in the PDF.</summary>
    [DataMember]
    public bool MailAttach { get; set; } = true;

    /// <summary>Outlook: the mail's attachments are converted into pages.</summary>
    [DataMember]
    public bool MailConvert { get; set; }

    /// <summary>Always ask where to save instead of writing beside the document.</summary>
    [DataMember]
    public bool AskWhere { get; set; }

    /// <summary>An existing PDF of the same name is replaced without asking.</summary>
    [DataMember]
    public bool Overwrite { get; set; } = true;

    /// <summary>The saved PDF is opened in torbeNor.</summary>
    [DataMember]
    public bool OpenAfter { get; set; }

    /// <summary>Outlook: several mails become one PDF rather than one PDF each.</summary>
    [DataMember]
    public bool MailMerge { get; set; } = true;

    /// <summary>Outlook: the folder the last mail PDFs went to; empty until one is chosen.</summary>
    [DataMember]
    public string MailFolder { get; set; } = "";

    /// <summary>
    /// The serializer makes the object without its initialisers: the defaults are set before the
    /// file is read, so a field the file lacks keeps its default.
    /// </summary>
    [OnDeserializing]
    private void SetDefaults(StreamingContext context) => (Bookmarks, MailAttach, Overwrite, MailMerge, MailFolder) = (true, true, true, true, "");

    /// <summary>%LOCALAPPDATA%\torbeNor, beside the desktop app's settings.json.</summary>
    public static string DefaultFolder => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "torbeNor");

    /// <summary>
    /// A missing, unreadable or malformed file gives the defaults, so the ribbon always has
    /// options to show.
    /// </summary>
    public static OfficePdfOptions Load(string folder)
    {
        try
        {
            using FileStream stream = File.OpenRead(Path.Combine(folder, FileName));
            return (OfficePdfOptions?)new DataContractJsonSerializer(typeof(OfficePdfOptions)).ReadObject(stream)
                ?? new OfficePdfOptions();
        }
        catch
        {
            return new OfficePdfOptions();
        }
    }

    /// <summary>Writes the options, creating the folder; a failure reaches the caller.</summary>
    public void Save(string folder)
    {
        Directory.CreateDirectory(folder);
        using FileStream stream = File.Create(Path.Combine(folder, FileName));
        new DataContractJsonSerializer(typeof(OfficePdfOptions)).WriteObject(stream, this);
    }
}
