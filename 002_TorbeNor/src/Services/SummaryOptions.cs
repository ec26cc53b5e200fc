/*
 * Immutable value-equality records holding a reply, a page's index and size, and summary settings.
 */
using System;

namespace TorbeNor.Services;

public sealed record SummaryReply(string Author, string Text, DateTime When);

public sealed record SummaryPage(int Index, double Width, double Height);

/// <summary>
/// Bundles layout, grouping, sort order and a replies flag into one comparable value.
/// </summary>
public sealed record SummaryOptions(
    SummaryLayout Layout,
    SummaryGroup Group,
    CommentOrder.Sort Sort,
    bool Replies);
