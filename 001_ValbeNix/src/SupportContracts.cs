/*
 * Feature-request shapes: submitted text with an id, a receipt with a creation time, stored
 * entries with sender details and a sequence, and an inbox pairing entries with the latest
 * sequence.
 */
namespace Valbenix;

public sealed record FeatureRequestInput(Guid Id, string Text);

public sealed record FeatureRequestReceipt(Guid Id, DateTime CreatedAtUtc);

public sealed record FeatureRequestRecord(
    Guid Id,
    long Sequence,
    Guid SenderId,
    string Username,
    string DisplayName,
    string Text,
    DateTime CreatedAtUtc);

public sealed record FeatureRequestInbox(List<FeatureRequestRecord> Items, long LatestSequence);
