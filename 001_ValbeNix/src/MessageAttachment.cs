/*
 * Declares positional records for attachment metadata, open requests, paged history results, and
 * shared profanity-list entries and audit rows; they carry data with value equality and no
 * behavior.
 */
using System.Security.Cryptography;
using System.Text.Json;
namespace Valbenix;
public record AttachmentUpload(Guid Id, int Width, int Height);
public record AttachmentOpen(bool ExplicitConfirm, int MessageRevision, long PolicyRevision);
/// <summary>
/// Held and Blocked default to false, so an attachment built from only Id and dimensions is neither
/// held nor blocked.
/// </summary>
public record MessageAttachment(Guid Id, int Width, int Height, bool Held = false, bool Blocked = false);
public record HistoryPage(List<HistoryRecord> Items, long Cursor, bool HasMore,
    long ContentPolicyRevision = 0, string ProfanityStamp = "");
public record SharedProfanityWord(string Word, DateTime ChangedAtUtc, string ChangedBy);
public record SharedProfanityChange(string Word);
public record SharedProfanityAudit(long Id, string Word, string Action, Guid ActorId,
    string ActorName, DateTime AtUtc, bool OwnerAcknowledged);
