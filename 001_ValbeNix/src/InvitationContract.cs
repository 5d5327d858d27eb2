/*
 * Record for an invitation that has an email and an expiry time.
 */
namespace Valbenix;

public sealed record PendingInvitation(Guid Id, string Email, DateTime ExpiresAt);
