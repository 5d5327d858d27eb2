/*
 * Records carrying individual usage events, batches of them, and totals per time bucket and per
 * tab, subtab and modal screen: events, active seconds and active users.
 */
namespace Valbenix;

public sealed record UsageEvent(
    Guid EventId,
    Guid SessionId,
    DateTimeOffset OccurredAtUtc,
    string Tab,
    string Subtab,
    string Modal,
    string Kind,
    int ActiveSeconds);

public sealed record UsageEventBatch(List<UsageEvent> Events);

public sealed record UsageTimeBucket(
    DateTimeOffset StartUtc,
    long Events,
    long ActiveSeconds,
    int ActiveUsers);

public sealed record UsageScreenTotal(
    string Tab,
    string Subtab,
    string Modal,
    long Events,
    long ActiveSeconds,
    int ActiveUsers);
