/*
 * Immutable records that carry room summaries, creation requests, access changes and discovery
 * pages; they define no behavior of their own.
 */
namespace Valbenix;

/// <summary>
/// When callers omit the optional values, the room is closed and not adults-only, with access
/// revision 1 and no preview.
/// </summary>
public record RoomSummary(Guid Id, string Name, string Kind, string TopicKey,
    Guid? LocationId, bool Joined, bool Pinned, int MemberCount,
    DateTime? LastMessageAt, long UnreadCount,
    string AccessMode = "Closed", bool IsOwner = false, bool CanInvite = false,
    long AccessRevision = 1, string? Preview = null,
    bool AdultsOnly = false);

/// <summary>
/// TopicKey, LocationId and MemberIds may be null, and AccessMode defaults to the same "Closed"
/// string that RoomSummary uses.
/// </summary>
public record RoomCreate(
    string Name,
    string Kind,
    string? TopicKey = null,
    Guid? LocationId = null, List<Guid>? MemberIds = null,
    string AccessMode = "Closed",
    bool AdultsOnly = false);
public record RoomAccessChange(string AccessMode, long ExpectedRevision);
public record RoomDiscoveryItem(Guid Id, string Name, string AccessMode, int MemberCount);
public record RoomDiscoveryPage(List<RoomDiscoveryItem> Items, int NextOffset, bool HasMore);
