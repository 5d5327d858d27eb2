/*
 * Account, session token and public-key records, plus a record pairing a device with its key.
 */
namespace Valbenix;

/// <summary>
/// Omitted flags default to false, and DeviceId and PreviousUsernames to null.
/// </summary>
public record Account(string SessionToken, Guid UserId, string Username, string DisplayName, byte[] PublicKey, Guid? DeviceId = null, bool AgeSetupRequired = false, bool CanExchangeImages = false, bool IsAdministrator = false, bool IsModerator = false, List<string>? PreviousUsernames = null);

public record DeviceKey(Guid DeviceId, byte[] PublicKey);
