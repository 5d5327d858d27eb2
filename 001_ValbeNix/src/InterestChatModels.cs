namespace Valbenix;

/// <summary>
/// One page of the interest chatrooms a user's registered labels resolve to.
/// Each item is a <see cref="RoomSummary"/>. Pass <see cref="NextCursor"/> back as
/// <c>cursor</c> for the next page; null when this is the last page. <see cref="AsOfUtc"/> is the
/// point in time the page was produced for.
/// </summary>
public record InterestChatPage(List<RoomSummary> Items, string? NextCursor, DateTime AsOfUtc);
