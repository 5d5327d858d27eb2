namespace Valbenix;

public sealed record RoomConsentMember(Guid UserId, string DisplayName, bool Acknowledged);

public sealed record RoomConsentAcknowledgment(string Version);

/// <summary>
/// Record equality compares Requests by list reference, not by contents, so two states holding
/// equal but separate lists are not equal; the list also stays mutable after construction.
/// </summary>
public record RoomHistoryAccessState(
    Guid RoomId,
    long JoinedAtSequence,
    bool EarlierHistoryAvailable,
    bool CanRequest,
    string? Notice,
    List<RoomHistoryRequestStatus> Requests);

/// <summary>
/// YourDecision is a nullable bool, so it carries three values: true, false or null.
/// </summary>
public record RoomHistoryRequestStatus(
    Guid Id,
    Guid RequesterId,
    string RequesterName,
    string State,
    int RequiredApprovals,
    int AllowedApprovals,
    bool? YourDecision,
    bool CanDecide);

public record RoomHistoryDecision(bool Allow);

public record RoomPresenceHeartbeat(Guid ViewId, long Revision, bool Viewing);

public record RoomPresenceChange(long Revision, bool Changed);
