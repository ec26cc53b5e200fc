namespace TorbeNor.Services;

/// <summary>
/// The time the licence checks count by. Servers' dates (the update feed's Date header) are kept,
/// and the time never counts from before the latest of them, so turning the computer's clock back
/// does not stretch a licence; a clock well behind that date is reported as turned back.
/// </summary>
public static class TrustedTime
{
    /// <summary>How far the clock may lag behind a server's date (time zones, a slow clock) before it counts as turned back.</summary>
    private static readonly TimeSpan Slack = TimeSpan.FromDays(1);

    /// <summary>The computer's clock, or the latest server date when the clock is behind it.</summary>
    public static DateTime UtcNow
    {
        get
        {
            var now = DateTime.UtcNow;
            var network = AppSettings.Current.LastNetworkTimeUtc;
            return network > now ? network : now;
        }
    }

    /// <summary>True when the clock is more than a day behind the latest server date.</summary>
    public static bool RollbackDetected => DateTime.UtcNow + Slack < AppSettings.Current.LastNetworkTimeUtc;

    /// <summary>Keeps a server's date (UTC); an earlier one than the date already kept changes nothing.</summary>
    public static void ReportNetworkTime(DateTime utc)
    {
        var s = AppSettings.Current;
        if (utc <= s.LastNetworkTimeUtc) return;
        s.LastNetworkTimeUtc = utc;
        s.Save();
    }
}
