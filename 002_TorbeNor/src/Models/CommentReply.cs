/*
 * Immutable record of one reply's author, text and time, compared by value.
 */
using System;

namespace TorbeNor.Models
{
    public sealed record CommentReply(
    string Id,
    string Author,
    string Text,
    DateTime When,
    string? FileCreated = null,
    string? FileModified = null);
}
