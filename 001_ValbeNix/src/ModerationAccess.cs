namespace Valbenix;

/// <summary>
/// Payload for <c>PUT api/admin/users/{id}/moderator</c>: <c>true</c> grants the
/// public-moderation capability, <c>false</c> removes it.
/// </summary>
public record ModeratorRoleChange(bool IsModerator);

/// <summary>
/// Response of <c>GET api/admin/status</c>: what the signed-in account may do in
/// the operator surfaces, as the host decides it.
/// </summary>
public record AdminOverview(bool CanModeratePublicReports);
