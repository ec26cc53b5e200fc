/*
 * Immutable record of a state an author set at a given time, compared by value.
 */
using System;

namespace TorbeNor.Models
{
    public sealed record ReviewState(
    string Id,
    string Author,
    string State,
    DateTime When,
    string? FileCreated = null,  // optional
    string? FileModified = null // optional
);
}
