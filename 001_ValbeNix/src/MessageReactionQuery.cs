/*
 * Request record listing message ids; the image discussion context is optional and defaults to
 * null.
 */
namespace Valbenix;

public sealed record MessageReactionQuery(List<Guid> MessageIds, ImageDiscussionContext ImageDiscussion = null);
