/*
 * Per-friend sharing state, with separate incoming and outgoing revisions, and a change that
 * carries an expected revision.
 */
namespace Valbenix;

public record GenderSharingState(
  Guid FriendId,
  string IncomingState,
  string OutgoingState,
  long IncomingRevision,
  long OutgoingRevision,
  string FriendGender,
  int ExpiresInSeconds = 0
);

public record GenderSharingChange(long ExpectedRevision);
