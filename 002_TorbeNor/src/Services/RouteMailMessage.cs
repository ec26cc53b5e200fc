/*
 * Immutable records carry a mail message's To and Cc people, subject, body and attachment string,
 * plus a name paired with an optional time.
 */
using System;
using System.Collections.Generic;

namespace TorbeNor.Services
{
    public sealed record MailPerson(string Name, string Email)
    {
        public bool HasEmail => Email.Trim().Length > 0;

        /// <summary>
        /// A whitespace-only email gives the bare name; otherwise the trimmed address follows it in
        /// angle brackets.
        /// </summary>
        public override string ToString() =>
            HasEmail ? $"{Name} <{Email.Trim()}>" : Name;
    }

    public sealed record RouteSigned(string Name, DateTime? At);

    public sealed record RouteMailMessage(
        IReadOnlyList<MailPerson> To,
        IReadOnlyList<MailPerson> Cc,
        string Subject,
        string Body,
        string Attachment);
}
