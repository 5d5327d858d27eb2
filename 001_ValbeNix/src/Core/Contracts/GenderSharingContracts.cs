namespace Valbenix;

public record GenderSharingState(
  Guid FriendId,
  string IncomingState,
  string OutgoingState,
  long IncomingRevision,
  long OutgoingRevision,
  string FriendGender
);

public record GenderSharingChange(long ExpectedRevision);
