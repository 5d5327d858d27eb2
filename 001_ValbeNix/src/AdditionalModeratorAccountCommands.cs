/*
 * Immutable records: credentials for a new moderator account in, its user id and username out.
 */
namespace Valbenix;

public sealed record AdditionalModeratorAccountRequest(
    string Username,
    string DisplayName,
    string Email,
    string Password);

public sealed record AdditionalModeratorAccountResult(
    Guid UserId,
    string Username);
