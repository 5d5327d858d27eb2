namespace Valbenix;

/// <summary>One group-room message.</summary>
public record RoomMessage(
    Guid Id,
    Guid RoomId,
    Guid SenderId,
    string DisplayName,
    DateTime CreatedAt,
    DateTime? EditedAt,
    int Revision,
    long Sequence,
    long Change,
    bool Deleted,
    string Text,
    string ContentState,
    List<string> Categories,
    bool CanReveal,
    List<RoomAttachment> Attachments,
    Guid? ReplyToId,
    long PolicyRevision,
    string VisibilityRevision = "",
    bool AuthorBanned = false,
    bool SuppressNotification = false);

/// <summary>A page of the room log.</summary>
public record RoomPage(
    List<RoomMessage> Messages,
    long NextBefore,
    bool HasMore,
    long LatestChange,
    long PolicyRevision,
    string VisibilityRevision = "");

/// <summary>One report row.</summary>
public record RoomReport(Guid Id, string Reason);

/// <summary>One membership row.</summary>
public record RoomMember(Guid UserId, string DisplayName, bool IsOwner);
