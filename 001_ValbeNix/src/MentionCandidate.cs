/*
 * Groups a user id with a username and a display name.
 */
namespace Valbenix;

public record MentionCandidate(Guid UserId, string Username, string DisplayName);
