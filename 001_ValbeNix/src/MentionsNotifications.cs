/*
 * Records carrying message-attention entries with mention and reply flags, read state and
 * revision, plus paged lists of them that hold a continuation value and a more-results flag.
 */
namespace Valbenix;

public record MessageAttention(Guid Id, long Sequence, string Scope, Guid ContextId, Guid MessageId, int Revision, Guid SenderId, bool Mentioned, bool Replied, bool Read, DateTime CreatedAtUtc);
public record MessageAttentionPage(List<MessageAttention> Items, long Next, bool HasMore);
public record ConversationAttentionNotification(MessageAttention Attention, string DisplayName, string Preview);
public record ConversationAttentionPage(List<ConversationAttentionNotification> Items, long Next, bool HasMore);
public record ConversationAttentionRead(Guid Id, int Revision);
