/*
 * Checks that StampTokens.Fill replaces each known token with the given time, user or machine
 * name, or the answer to an ask token, leaves an unknown token as written, and calls the ask
 * callback once with its label.
 */
using TorbeNor.Services;

namespace TorbeNor.Tests;

public sealed class DynamicStampTests
{
    [Fact]
    public void ADynamicStampFillsItsTokens()
    {
        var when = new DateTime(2026, 12, 13, 9, 5, 0);
        var asked = new List<string>();
        string filled = StampTokens.Fill("รับแล้ว {date.be} {time} โดย {ask:ผู้รับ} ({user}@{computer}) {date} {nope}", when,
            label => { asked.Add(label); return "สมชาย"; });
        Assert.Equal($"รับแล้ว 13 ธันวาคม 2569 09:05 โดย สมชาย ({Environment.UserName}@{Environment.MachineName}) 13/12/2026 {{nope}}", filled);
        Assert.Equal(["ผู้รับ"], asked);
        // The preview asks no one: the label stands in for the answer.
        Assert.Equal("ถึง ผู้รับ", StampTokens.Fill("ถึง {ask:ผู้รับ}", when, _ => null));
    }
}
