namespace Valbenix;

// A usage dashboard derived from the telemetry log: activity over time plus
// which screens the app reports while in use.
public sealed record UsageReport(
    DateTimeOffset FromUtc,
    DateTimeOffset ToUtc,
    int BucketMinutes,
    long TotalEvents,
    long TotalActiveSeconds,
    int ActiveUsers,
    List<UsageTimeBucket> Timeline,
    List<UsageScreenTotal> Screens)
{
    // Message send events per UTC day across the same window.
    public long TotalMessages { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a report built without setting it carries no days rather than
    /// null.
    /// </summary>
    public List<UsageMessageDay> MessagesByDay { get; init; } = [];
}

public sealed record UsageMessageDay(DateTimeOffset DayUtc, long Messages);
