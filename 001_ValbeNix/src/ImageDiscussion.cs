/*
 * Records that identify an image attachment in a message by its revision numbers, wrap that
 * context for read and reaction requests, and return a generic page of items.
 */
namespace Valbenix;

public sealed record ImageDiscussionContext(Guid MessageId, Guid AttachmentId, int Revision, long PolicyRevision,
    string VisibilityRevision = "", bool Reveal = false);
public sealed record ImageDiscussionRead(ImageDiscussionContext Image, long Before = 0);
public sealed record ImageDiscussionReaction(ImageDiscussionContext Image, MessageReactionChange? Change = null,
    List<Guid>? Seen = null);
public sealed record ImageDiscussionPage<T>(List<T> Items, long Next, bool HasMore);
