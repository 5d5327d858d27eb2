/*
 * Per-message reaction result tied to a message id and revision; AttentionIds and Actors default
 * to null.
 */
namespace Valbenix;

public sealed record MessageReactionSummary(
    Guid MessageId,
    int MessageRevision,
    List<MessageReaction> Reactions,
    List<Guid> AttentionIds = null,
    Dictionary<string, MessageReactionActors> Actors = null);
