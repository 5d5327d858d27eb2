namespace Valbenix;

/// <summary>A typing signal sent by signed-in conversation members while they are composing a message.</summary>
public sealed record TypingPulse(Guid ViewId, long Revision, bool IsTyping);

/// <summary>One member currently shown as typing in a conversation view.</summary>
public sealed record TypingParticipant(Guid UserId, string DisplayName);

/// <summary>The current typing indicators that should be visible in a chat window.</summary>
public sealed record TypingSnapshot(List<TypingParticipant> Participants, int ExpiresAfterMilliseconds = 6000);
