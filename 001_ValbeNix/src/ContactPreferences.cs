namespace Valbenix;

/// <summary>
/// Per-user knobs that govern how this account accepts inbound contacts.
/// </summary>
public record ContactPreferences(bool AllowFriendRequests = true, bool AllowGroupInvitations = true);
