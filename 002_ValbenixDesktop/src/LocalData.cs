/*
 * Defines the client state saved through System.Text.Json: HistoryEntry holds one chat message
 * with its delivery, moderation, edit and attachment flags, and small draft types hold unsent
 * composer content. LocalData is the root object that gathers settings, cursors, rooms, friends,
 * drafts, keys and history. AttachmentDraft ties the saved state to LocalAttachments: its Id names
 * the encrypted draft file that StageBytes and Stage create. Most collections start empty, so a
 * fresh instance needs no null checks for them.
 */
using Valbenix.Core;

namespace Valbenix.Desktop;

public sealed class HistoryEntry
{
    public Guid Id { get; set; }
    public Guid From { get; set; }
    public Guid To { get; set; }
    public string Person { get; set; } = "";
    /// <summary>
    /// Backing field shared by Pokemon and LegacyPokemon. Both setters turn null into a placeholder
    /// card, so it is never null.
    /// </summary>
    PokemonCard pokemon = new(Guid.Empty, "", "", "", "", "Poké Ball");
    public string Text { get; set; } = "";
    public MessageAttachment? Attachment { get; set; }
    public bool ImagesHeld { get; set; }
    public string ProfanityStamp { get; set; } = "";
    public bool AuthorBanned { get; set; }
    public bool SuppressNotification { get; set; }
    public bool NotificationPreferenceSuppressed { get; set; }
    public bool ImagesBlocked { get; set; }
    public string AttachmentName { get; set; } = "";
    public Guid? LocalAttachmentId { get; set; }
    public Guid? TradeId { get; set; }
    public string? TradeStatus { get; set; }
    public Guid? ReplyToId { get; set; }
    public MessageReply? Reply { get; set; }
    public bool ServerHistory { get; set; }
    /// <summary>
    /// Kept out of JSON; the card is serialized instead through LegacyPokemon under the JSON name
    /// "Pokemon".
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public PokemonCard Pokemon { get => pokemon; set => pokemon = value ?? new(Guid.Empty, "", "", "", "", "Poké Ball"); }

    [System.Text.Json.Serialization.JsonPropertyName("Pokemon")]
    [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
    public PokemonCard? LegacyPokemon
    {
        // Returns null for server-history entries, and WhenWritingNull then omits the property, so
        // those entries are saved without a card. On load, a missing property leaves the
        // placeholder and a null value becomes one.
        get => ServerHistory ? null : pokemon;
        set => pokemon = value ?? new(Guid.Empty, "", "", "", "", "Poké Ball");
    }

    /// <summary>
    /// Applies only to trade entries. It relabels Unspecified times as UTC without shifting them:
    /// 14:00 Unspecified becomes 14:00 UTC, while Local and UTC values stay as they are.
    /// </summary>
    public void NormalizeTradeTime()
    {
        if (TradeId is null) return;
        if (At.Kind == DateTimeKind.Unspecified) At = DateTime.SpecifyKind(At, DateTimeKind.Utc);
        Versions = Versions.Select(v => v.At.Kind != DateTimeKind.Unspecified ? v : v with { At = DateTime.SpecifyKind(v.At, DateTimeKind.Utc) }).ToList();
    }
    /// <summary>
    /// New entries start at local time, so At has Local kind unless set or loaded otherwise.
    /// </summary>
    public DateTime At { get; set; } = DateTime.Now;
    public string Receipt { get; set; } = "";
    public List<string> ContentCategories { get; set; } = [];
    public long ContentPolicyRevision { get; set; } = -1;
    public bool PendingAck { get; set; }
    public bool PendingSend { get; set; }
    public bool WaitingToRetry { get; set; }
    public bool CancelSendRequested { get; set; }
    public bool SendCancelled { get; set; }
    /// <summary>
    /// Starts true, so an entry loaded from JSON that lacks this property counts as attempted.
    /// </summary>
    public bool SendAttempted { get; set; } = true;
    public bool SendBlocked { get; set; }
    public bool AgreementRequired { get; set; }
    public bool AttachmentRejected { get; set; }
    public bool ContentHeld { get; set; }
    public bool ContentBlocked { get; set; }
    public bool DeletePending { get; set; }
    public Envelope? Envelope { get; set; }
    public EnvelopeBatch? DeviceEnvelopes { get; set; }
    public bool MultiDevice { get; set; }
    public List<MessageVersion> Versions { get; set; } = [];
    public int Revision { get; set; } = 1;
    public bool Unread { get; set; }
    /// <summary>
    /// The last version is treated as the current text. Older ones are listed only when there are
    /// at least two; with three versions, the first two are printed.
    /// </summary>
    public override string ToString() => $"{At:g} · {Person} · {Pokemon.Name}\n{Text}{(PendingSend ? " (sending…)" : "")}" +
        (Versions.Count > 1 ? "\nEdited · Previous versions:\n" + string.Join("\n", Versions.SkipLast(1).Select(v => $"{v.At.ToLocalTime():g} · {v.Text}")) : "");
}

public sealed record PendingPokemonReveal(PokemonCard Pokemon, bool First);
/// <summary>
/// Id matches the draft file id in LocalAttachments, Name has no folder part, and Length is the
/// plaintext byte count.
/// </summary>
public sealed record AttachmentDraft(Guid Id, string Name, long Length);
/// <summary>
/// Records one submission with its own Id and a copy of the text, attachments and reply target.
/// </summary>
public sealed class RoomSendAttempt
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = "";
    public List<AttachmentDraft> Attachments { get; set; } = [];
    public Guid? ReplyToId { get; set; }
    public bool Submitted { get; set; }
    public bool StopRequested { get; set; }
}
/// <summary>
/// Unsent composer state for one room. SendId is created up front, and PendingSends lists
/// submissions not yet finished.
/// </summary>
public sealed class RoomDraft
{
    public string Text { get; set; } = "";
    public List<AttachmentDraft> Attachments { get; set; } = [];
    public Guid? ReplyToId { get; set; }
    public Guid SendId { get; set; } = Guid.NewGuid();
    public List<RoomSendAttempt> PendingSends { get; set; } = [];
    public int CancelVersion { get; set; }
}
public sealed class ImageDiscussionDraft
{
    public Guid Parent { get; set; }
    public string Text { get; set; } = "";
    public Guid AttemptId { get; set; } = Guid.NewGuid();
    /// <summary>
    /// Holds the text of the current attempt, identified by AttemptId.
    /// </summary>
    public string AttemptContent { get; set; } = "";
}

/// <summary>
/// Root of everything the desktop client persists locally; deserialization replaces each
/// initializer below with the stored value.
/// </summary>
public sealed class LocalData
{
    public string? PreferredDistanceUnit { get; set; }
    public string AppearanceTheme { get; set; } = "Kine";
    public bool MyReportsHaveOlder { get; set; }
    public DateTime? MyReportsCheckedAtUtc { get; set; }
    public Dictionary<string, long> PostFeedSeenSequences { get; set; } = [];
    public bool FriendRosterBaselineEstablished { get; set; }
    public List<MessageReport> MyReports { get; set; } = [];
    public InterestProfile? Interests { get; set; }
    public DateTime? InterestVocabularyCheckedAtUtc { get; set; }
    public ContentPreferences? Preferences { get; set; }
    public long HistoryCursor { get; set; }
    public Dictionary<Guid, RoomDraft> RoomDrafts { get; set; } = [];
    public string? LastImageUploadFolder { get; set; }
    public Dictionary<Guid, List<RoomMessage>> RoomReceiptSnapshots { get; set; } = [];
    /// <summary>
    /// Same shape as the DeleteDrafts input (attachment id → room id), so entries can be handed to
    /// it directly.
    /// </summary>
    public Dictionary<Guid, Guid> RoomAttachmentCleanup { get; set; } = [];
    public List<RoomSummary> Rooms { get; set; } = [];
    public List<Friend> Friends { get; set; } = [];
    public Dictionary<Guid, DateTime> FriendFirstAppearedAtUtc { get; set; } = [];
    public HashSet<Guid> WelcomedFriends { get; set; } = [];
    public HashSet<string> PinnedConversations { get; set; } = [];
    public Dictionary<string, long> ArchivedConversations { get; set; } = [];
    public HashSet<string> ManuallyUnreadConversations { get; set; } = [];
    public HashSet<string> UnpinnedDefaultConversations { get; set; } = [];
    public Dictionary<string, long> AppliedDefaultPinRevisions { get; set; } = [];
    public Dictionary<string, long> AdminBadgeSeen { get; set; } = [];
    public Dictionary<string, string> PendingInterestChanges { get; set; } = [];
    public List<string> InterestVocabulary { get; set; } = [];
    public Dictionary<Guid, MutualInterests> MutualInterests { get; set; } = [];
    public Dictionary<Guid, ConversationPokemon> ConversationPokemon { get; set; } = [];
    public Guid? SelectedPokemonId { get; set; }
    /// <summary>
    /// Unlike the other sets, this has no initializer, so null (never recorded) stays distinct from
    /// an empty set.
    /// </summary>
    public HashSet<Guid>? KnownPokemonIds { get; set; }
    public Dictionary<Guid, AttachmentDraft> AttachmentDrafts { get; set; } = [];
    public Dictionary<Guid, List<AttachmentDraft>> AttachmentBatches { get; set; } = [];
    public Dictionary<Guid, List<string>> ContentLabelDrafts { get; set; } = [];
    public Dictionary<string, ImageDiscussionDraft> ImageDiscussionDrafts { get; set; } = [];
    public string ProfanityStamp { get; set; } = "";
    public HashSet<Guid> SyncedRemovals { get; set; } = [];
    public long? FeatureRequestNotificationCursor { get; set; }
    public long? PostNotificationCursor { get; set; }
    public bool NotificationsEnabled { get; set; } = true;
    public bool TypingSoundEnabled { get; set; } = true;
    public bool NotificationSoundEnabled { get; set; } = true;
    public string NotificationSoundId { get; set; } = "soft-chime";
    public bool CelebrationMusicEnabled { get; set; } = true;
    public double CelebrationMusicVolume { get; set; } = 0.35;
    public bool QuietHoursEnabled { get; set; }
    /// <summary>
    /// Default quiet-hours window runs from minute 1320 (22:00) to minute 480 (08:00).
    /// </summary>
    public int QuietHoursStartMinute { get; set; } = 22 * 60;
    public int QuietHoursEndMinute { get; set; } = 8 * 60;
    public DateTime? NotificationsMutedUntil { get; set; }
    public Dictionary<Guid, DateTime> FriendMutedUntil { get; set; } = [];
    /// <summary>
    /// A new random id is made for each fresh instance; once saved and reloaded, the stored id is
    /// kept.
    /// </summary>
    public Guid DeviceId { get; set; } = Guid.NewGuid();
    public Dictionary<Guid, string> Drafts { get; set; } = [];
    public Dictionary<Guid, MessageReply> ReplyDrafts { get; set; } = [];
    public List<PendingPokemonReveal> PendingPokemonReveals { get; set; } = [];
    /// <summary>
    /// A key is generated whenever an instance is built, and loading from JSON replaces it with the
    /// stored one.
    /// </summary>
    public byte[] PrivateKey { get; set; } = MessageCrypto.NewPrivateKey();
    public List<HistoryEntry> History { get; set; } = [];
    public HashSet<Guid> Removed { get; set; } = [];
}
