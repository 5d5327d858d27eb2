namespace Valbenix;

// One row of the caller's blocked-people listing: the blocked user plus the
// moment the block was set.
public record BlockedPerson(Guid UserId, string Username, string? DisplayName, DateTime ChangedAtUtc);

// One page of the blocked-people listing. `Next` is the offset to
// request for the following page — only valid while `HasMore` is true.
public record BlockedPeoplePage(List<BlockedPerson> Items, int Next, bool HasMore);
