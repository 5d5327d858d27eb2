/*
 * Records for a friend request's username input, its outcome, and a request entry.
 */
namespace Valbenix;

public record FriendRequestInput(string Username);

public record FriendRequestOutcome(bool Connected);

/// <summary>
/// Origin is null unless supplied.
/// </summary>
public record FriendRequest(
    Guid Id,
    Guid UserId,
    string Username,
    string DisplayName,
    bool Incoming,
    FriendRequestContext? Origin = null);
