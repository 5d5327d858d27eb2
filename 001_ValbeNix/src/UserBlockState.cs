namespace Valbenix;

// Whether the caller has blocked another user, and when that was last
// changed. ChangedAtUtc is null until the first set.
public record UserBlockState(Guid UserId, bool Blocked, DateTime? ChangedAtUtc);
