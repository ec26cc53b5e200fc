using TorbeNor.Mvvm;

namespace TorbeNor.Services;

/// <summary>
/// The e-mails of a signing route: to the next signer, to the sender and signers once everyone
/// has signed, back to the sender with a reason, or a plain one with the document and no route;
/// and who has signed so far.
/// </summary>
public static class RouteMail
{
    /// <summary>How many recent recipients are offered as suggestions.</summary>
    private const int RecentKept = 30;

    /// <summary>The route's signers whose turn is done, each with the time of their signature.</summary>
    public static List<RouteSigned> SignedSoFar(SigningRoute route, IReadOnlyList<SignatureInfo> signatures) =>
        route.Signers.Take(route.Next(signatures.Count))
            .Select((s, i) => new RouteSigned(s.Name, route.StartCount + i < signatures.Count ? signatures[route.StartCount + i].SignedAt : null))
            .ToList();

    /// <summary>The message of <paramref name="kind"/> for this route; <paramref name="me"/> signs it.</summary>
    public static RouteMailMessage Build(RouteMailKind kind, SigningRoute route, IReadOnlyList<SignatureInfo> signatures,
        string me, string attachment, string docName, bool notifySender, string reason)
    {
        var l = Loc.Instance;
        var sender = new MailPerson(route.From, route.FromEmail);
        int next = route.Next(signatures.Count);
        // Once everyone has signed there is no next signer: the mail goes to the sender.
        if (kind == RouteMailKind.Next && next >= route.Signers.Count) kind = RouteMailKind.Approved;
        List<MailPerson> to = [sender], cc = [];
        string subject, body;
        switch (kind)
        {
            case RouteMailKind.Next:
                to = [new MailPerson(route.Signers[next].Name, route.Signers[next].Email)];
                if (notifySender && sender.HasEmail) cc.Add(sender);
                subject = string.Format(l["route.mail.next.subject"], docName);
                body = string.Format(l["route.mail.next"], route.Signers[next].Name, docName, next, route.Signers.Count)
                       + (route.Message.Trim().Length > 0 ? "\n\n" + route.Message.Trim() : "");
                break;
            case RouteMailKind.SendBack:
                subject = string.Format(l["route.mail.back.subject"], docName);
                body = string.Format(l["route.mail.back"], route.From, docName, reason.Trim());
                break;
            default:
                // Done: to the sender, with every other signer who has an address in copy.
                cc = route.Signers.Where(s => s.Email.Trim().Length > 0 && !string.Equals(s.Name, me, StringComparison.CurrentCultureIgnoreCase))
                    .Select(s => new MailPerson(s.Name, s.Email)).ToList();
                subject = string.Format(l["route.mail.done.subject"], docName);
                body = string.Format(l["route.mail.done"], route.From, docName, route.Signers.Count);
                break;
        }
        return new RouteMailMessage(to, cc, subject, body + "\n\n" + me, attachment);
    }

    /// <summary>A mail with the document and no route: no recipient yet, the document's name as subject.</summary>
    public static RouteMailMessage Plain(string attachment, string docName, string me, bool justSigned) =>
        new([], [], docName,
            string.Format(Loc.Instance[justSigned ? "route.mail.plain.signed" : "route.mail.plain"], docName) + "\n\n" + me,
            attachment);

    /// <summary>Whether Windows names a default mail program (Software\Clients\Mail) to compose with.</summary>
    public static bool HasMailProgram()
    {
        if (!OperatingSystem.IsWindows()) return false;
        foreach (var hive in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            using var key = hive.OpenSubKey(@"Software\Clients\Mail");
            if (key?.GetValue("") is string name && name.Trim().Length > 0) return true;
        }
        return false;
    }

    /// <summary>Keeps the people mailed, newest first, as the recipient suggestions (<see cref="AppSettings.RecentRecipients"/>).</summary>
    public static void Remember(IEnumerable<MailPerson> people)
    {
        var recent = AppSettings.Current.RecentRecipients ??= new();
        foreach (var person in people.Reverse())
        {
            string text = person.ToString().Trim();
            if (text.Length == 0) continue;
            recent.RemoveAll(r => string.Equals(r, text, StringComparison.OrdinalIgnoreCase));
            recent.Insert(0, text);
        }
        if (recent.Count > RecentKept) recent.RemoveRange(RecentKept, recent.Count - RecentKept);
        AppSettings.Current.Save();
    }
}
