/*
 * Declares positional records for a support vault attachment: the encrypted snapshot submitted,
 * metadata views, a read reason and the payload returned.
 */
using System;

namespace Valbenix;

public record SupportVaultAttachmentSubmission(byte[] EncryptedSnapshot, string ClientVersion);

public record SupportVaultAttachmentInfo(Guid VaultId, long Bytes, string? ClientVersion, DateTime CreatedAtUtc, DateTime ExpiresAtUtc);

public record SupportVaultAttachmentRead(string Reason);

/// <summary>
/// Pairs the snapshot bytes with a Sha256 string, which this record neither computes nor checks.
/// </summary>
public record SupportVaultAttachmentPayload(Guid AccountId, Guid VaultId, byte[] EncryptedSnapshot, string Sha256);

public record SupportVaultAttachmentOwnerInfo(Guid TicketId, Guid VaultId, long Bytes, DateTime CreatedAtUtc, DateTime ExpiresAtUtc);
