/*
 * Record pairing a friend id and display name with a revision.
 */
namespace Valbenix;

public record GenderSharingRequest(Guid FriendId, string DisplayName, long Revision);
