// Stands in for Microsoft Outlook's automation objects: the application, its explorer with the
// selected mails, an inspector on one opened mail, and the mail, attachment, property-accessor,
// address-entry and Exchange-user objects, with only the members the add-in calls by name.
// A mail is read from an .eml-like text file: header lines (Subject, From, To, Cc, Date and
// "Attachment: <file> [<content-id>]" relative to the mail's folder), a blank line, the body
// (HTML when it starts with '<').
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace Office;

public sealed class OutlookApplication
{
    private readonly Explorer _explorer;

    public OutlookApplication(IEnumerable<MailItem> selected) => _explorer = new Explorer(new Items(selected));

    public string Name => "Outlook";

    public Explorer ActiveExplorer() => _explorer;
}

public sealed class Explorer
{
    public Explorer(Items selection) => Selection = selection;

    public Items Selection { get; }
}

public sealed class Inspector
{
    public Inspector(MailItem item) => CurrentItem = item;

    public MailItem CurrentItem { get; }
}

/// <summary>Outlook's Selection and Attachments collections, counted from 1.</summary>
public sealed class Items
{
    private readonly List<object> _items;

    public Items(IEnumerable<object> items) => _items = items.ToList();

    public int Count => _items.Count;

    public object Item(int index) => _items[index - 1];
}

public sealed class MailItem
{
    /// <summary>Outlook's date for "never".</summary>
    private static readonly DateTime Unset = new(4501, 1, 1);
    private readonly ILookup<string, string> _headers;
    private readonly string _body;
    private readonly string _file;

    public MailItem(string file)
    {
        _file = Path.GetFullPath(file);
        var text = File.ReadAllText(_file).Replace("\r\n", "\n");
        int blank = text.IndexOf("\n\n", StringComparison.Ordinal);
        _body = blank < 0 ? "" : text.Substring(blank + 2);
        _headers = (blank < 0 ? text : text.Substring(0, blank)).Split('\n')
            .Select(line => line.Split(new[] { ':' }, 2)).Where(pair => pair.Length == 2)
            .ToLookup(pair => pair[0].Trim(), pair => pair[1].Trim(), StringComparer.OrdinalIgnoreCase);
        var from = Regex.Match(Header("From"), "^(.*?)\\s*<([^>]*)>$");
        SenderName = from.Success ? from.Groups[1].Value.Trim('"') : Header("From");
        SenderEmailAddress = from.Success ? from.Groups[2].Value : Header("From");
    }

    public int Class => 43; // olMail

    public string Subject => Header("Subject");

    public string To => Header("To");

    public string CC => Header("Cc");

    public string SenderName { get; }

    public string SenderEmailAddress { get; }

    /// <summary>An address without '@' stands for an Exchange (X.500) address.</summary>
    public string SenderEmailType => SenderEmailAddress.Contains("@") ? "SMTP" : "EX";

    public AddressEntry Sender => new(SenderEmailAddress);

    public int BodyFormat => _body.TrimStart().StartsWith("<", StringComparison.Ordinal) ? 2 : 1; // olFormatHTML / olFormatPlain

    public string HTMLBody => _body;

    public string Body => BodyFormat == 2 ? Regex.Replace(_body, "<[^>]*>", "") : _body;

    public DateTime SentOn => DateTime.TryParse(Header("Date"), CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ? date : Unset;

    public DateTime ReceivedTime => SentOn;

    public DateTime CreationTime => File.GetLastWriteTime(_file);

    public Items Attachments => new(_headers["Attachment"].Select(value =>
    {
        var parts = Regex.Match(value, "^(.*?)\\s*(?:<([^>]*)>)?$");
        return new Attachment(Path.Combine(Path.GetDirectoryName(_file)!, parts.Groups[1].Value), parts.Groups[2].Value);
    }));

    private string Header(string name) => _headers[name].FirstOrDefault() ?? "";
}

public sealed class Attachment
{
    private readonly string _file;

    public Attachment(string file, string contentId) { _file = file; PropertyAccessor = new PropertyAccessor(contentId); }

    public int Type => 1; // olByValue

    public string FileName => System.IO.Path.GetFileName(_file);

    public string DisplayName => FileName;

    public PropertyAccessor PropertyAccessor { get; }

    public void SaveAsFile(string Path) => File.Copy(_file, Path, true);
}

public sealed class PropertyAccessor
{
    private const string ContentIdTag = "http://schemas.microsoft.com/mapi/proptag/0x3712001F"; // PR_ATTACH_CONTENT_ID
    private readonly string _contentId;

    public PropertyAccessor(string contentId) => _contentId = contentId;

    public object GetProperty(string SchemaName) => SchemaName == ContentIdTag ? _contentId
        : throw new ArgumentException("Only the content id is stood in for.", nameof(SchemaName));
}

public sealed class AddressEntry
{
    private readonly string _address;

    public AddressEntry(string address) => _address = address;

    /// <summary>The SMTP address is all an Exchange user here has; an X.500 address alone has none.</summary>
    public ExchangeUser GetExchangeUser() => new(_address.Contains("@") ? _address : "");
}

public sealed class ExchangeUser
{
    public ExchangeUser(string primarySmtpAddress) => PrimarySmtpAddress = primarySmtpAddress;

    public string PrimarySmtpAddress { get; }
}
