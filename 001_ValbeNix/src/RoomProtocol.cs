/*
 * Declares immutable positional records that carry room data: invitations, pin and read markers,
 * member lists, attachment sizes, and the payloads for sending, editing and revealing messages.
 */
namespace Valbenix;

public record RoomInvitation(
    Guid Id,
    Guid RoomId,
    string RoomName,
    string InviterName,
    string AccessMode,
    DateTime CreatedAt);
public record RoomPin(bool Pinned);
public record RoomRead(long Through);
public record RoomMembers(List<Guid> UserIds);
public record RoomAttachment(Guid Id, int Width, int Height, long Bytes);

/// <summary>
/// The attachment, reply and image-discussion fields default to null, so a caller sending plain
/// text can leave them out.
/// </summary>
public record RoomSend(
    Guid Id,
    string Text,
    List<Guid>? AttachmentIds = null,
    Guid? ReplyToId = null,
    ImageDiscussionContext? ImageDiscussion = null);

public record RoomEdit(int Revision, string Text);

public record RoomReveal(
    int Revision,
    long PolicyRevision,
    bool ExplicitConfirm,
    string VisibilityRevision = "");
