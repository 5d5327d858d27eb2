
/*
 * Declares immutable positional records for claiming reaction notifications and querying reaction
 * actors or personal-post reactions; instances compare by value.
 */
namespace Valbenix;


public sealed record ReactionNotificationClaim(Guid ClaimId);

public sealed record ReactionNotificationClaimResult(bool Claimed);

public sealed record MessageReactionActorsQuery(ImageDiscussionContext ImageDiscussion, int Offset = 0);

public sealed record PersonalPostReactionQuery(PersonalPostImageContext ImageContext);
