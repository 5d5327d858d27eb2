/*
 * Request payloads that name a user with an interest key, or an interest key alone.
 */
namespace Valbenix;

public record DiscoveryFriendRequest(Guid UserId, string InterestKey);
public record AddInterestRequest(string Key);
