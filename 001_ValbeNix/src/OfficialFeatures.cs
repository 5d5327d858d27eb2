/*
 * Immutable records for listing official features in cursor-paged pages, submitting a feature's
 * title and description, and reporting a vote.
 */
namespace Valbenix;

public record OfficialFeaturePage(
    IReadOnlyList<OfficialFeature> Items,
    string? NextCursor,
    long Revision,
    bool ResetRequired,
    bool CanManage);

public record OfficialFeatureInput(
    string Title,
    string Description,
    long ExpectedRevision = 0);

/// <summary>
/// The trailing members default to zero or null, so callers may omit the comment count, release
/// data, editorial timestamp and sort sequence.
/// </summary>
public record OfficialFeature(
    Guid Id,
    string Title,
    string Description,
    int VoteCount,
    bool HasVoted,
    long Revision,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset UpdatedAtUtc,
    int CommentCount = 0,
    string? ReleasedVersion = null,
    DateTimeOffset? ReleasedAtUtc = null,
    string? ReleaseLabel = null,
    DateTimeOffset? EditorialUpdatedAtUtc = null,
    long SortSequence = 0);

public record OfficialFeatureVote(bool Voted);
