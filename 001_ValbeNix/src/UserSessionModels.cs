/*
 * Immutable records that carry user session data: one entry per session with optional closure,
 * network, client and version details, a page of open and closed entries with more-available
 * flags, and small shapes for naming, revoking and blocking.
 */
namespace Valbenix;

public record UserSessionDevice
(
    Guid SessionId,
    string Name,
    DateTime SignedInAtUtc,
    DateTime? LastActiveAtUtc,
    bool IsCurrent,
    int ActiveSessions,
    DateTime? ClosedAtUtc = null,
    string? CloseReason = null,
    string? IpAddress = null,
    string? IpSource = null,
    string? ClientVersion = null,
    string? Platform = null,
    string? UserAgent = null,
    bool AccessBlocked = false,
    bool CanBlock = false,
    List<UserSessionVersionChange>? VersionHistory = null
);

public record UserSessionDevices
(
    List<UserSessionDevice> Items,
    bool HasMore,
    List<UserSessionDevice>? ClosedItems = null,
    bool ClosedHasMore = false
);

public record UserSessionName(string Name);

public record UserSessionRevokeResult(bool CurrentSessionRevoked);

/// <summary>
/// Both flags default to true, so new UserSessionBlock() sets both.
/// </summary>
public record UserSessionBlock(bool BlockDevice = true, bool BlockIp = true);

public record UserSessionVersionChange
(
    string PreviousVersion,
    string Version,
    DateTime ObservedAtUtc
);
