namespace Valbenix;

/// <summary>
/// One post on a personal wall, as the server resolved it for the
/// caller: who may see and edit it, and whether it is deleted, held
/// or blocked.
/// </summary>
public record PersonalPost(
    Guid Id,
    long Sequence,
    Guid ProfileOwnerId,
    Guid AuthorId,
    string DisplayName,
    DateTime CreatedAtUtc,
    DateTime? EditedAtUtc,
    int Revision,
    string Text,
    bool Deleted,
    bool Held,
    bool Blocked,
    bool CanEdit,
    bool CanDelete,
    Guid? ReplyToId,
    PersonalPostAudience Audience,
    Guid? PlaceId = null,
    string? PlaceName = null,
    Guid RootPostId = default,
    List<PersonalPostAttachment>? Attachments = null,
    bool ImagesHeld = false,
    bool CanRevealImages = false,
    string ImageVisibility = "",
    bool AuthorBanned = false,
    bool AllowComments = true,
    bool CanComment = false,
    long? ProfilePhotoRevision = null,
    string PhotoPossessive = "their",
    Guid? CommentAttachmentId = null,
    Guid? CommentSourcePostId = null);

/// <summary>One page of a personal wall. Next is the sequence to
/// continue from.</summary>
public record PersonalPostPage(List<PersonalPost> Items, long Next, bool HasMore);

/// <summary>One picture on a personal post, with its optional caption.</summary>
public record PersonalPostAttachment(Guid Id, string? Caption = null);

/// <summary>Activity on a personal post for the caller: a comment on
/// their post, a reply to their comment, or a comment on a post they
/// took part in (Kind). Preview is null when the activity is no longer
/// available.</summary>
public record PersonalPostNotification(
    Guid Id,
    long Sequence,
    string Kind,
    Guid PostId,
    Guid AuthorId,
    string DisplayName,
    string? Preview,
    bool Held,
    bool Blocked,
    bool Read,
    DateTime CreatedAtUtc);

/// <summary>One page of post notifications. Next is the sequence to
/// continue before; UnreadCount is the caller's unread count.</summary>
public record PersonalPostNotificationPage(List<PersonalPostNotification> Items, long Next, bool HasMore, int UnreadCount);
