namespace Valbenix;

/// <summary>
/// A requested edit to one message. ExpectedRevision pairs with HistoryRecord.Revision, the counter
/// kept for conflict-checked edits. ContentCategories may be left out, in which case it is null
/// rather than an empty list.
/// </summary>
public record HistoryEdit(int ExpectedRevision, string Text, List<string>? ContentCategories = null);

/// <summary>A single version bundle to bulk-import into a thread, together with the receipt that
/// vouches for it.</summary>
public record HistoryImport(Guid Id, Guid From, Guid To, Guid PokemonId, List<MessageVersion> Versions,
    string Receipt);

/// <summary>One message in a thread, projected for a participant. A mail or trade row with the version bundle
/// and a revision counter for conflict-checked edits. Trade rows carry TradeId and TradeStatus; mail rows leave
/// TradeId/TradeStatus null.</summary>
public record HistoryRecord(Guid Id, Guid From, Guid To, PokemonCard Pokemon, string Person,
    List<MessageVersion> Versions, int Revision, bool Deleted, long Change,
    Guid? TradeId = null, string? TradeStatus = null, MessageReply? Reply = null,
    bool ContentHeld = false, bool ContentBlocked = false, List<string>? ContentCategories = null,
    DateTime? SentAtUtc = null, MessageAttachment? Attachment = null,
    bool ImagesHeld = false, bool ImagesBlocked = false, bool AuthorBanned = false,
    bool SuppressNotification = false, bool NotificationPreferenceSuppressed = false,
    // Which profanity-classifier weights score this entry. "" = no stamp.
    string ProfanityStamp = "");
