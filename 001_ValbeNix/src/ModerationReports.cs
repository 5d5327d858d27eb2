/*
 * Declares moderation report, inbox and activity records, and a codec that stores a message's edit
 * history as marker-prefixed JSON. Encode validates, then prefixes; Decode wraps unmarked text as
 * a single version, otherwise parses, validates and matches the last revision.
 */
namespace Valbenix;
public record MessageReportInbox(List<MessageReport> Items, long Next, bool HasMore);
public record MessageReportActivity(int Unread, ModerationReply Latest, Guid? ReportId = null, int ContactsUnread = 0);
public record ReportRead(long ThroughSequence);
public record PublicModerationReport(Guid Id, long Sequence, Guid RoomId, Guid MessageId, string ReporterName, string Reason, DateTime CreatedAtUtc, bool Responded, List<ModerationReply> Replies, List<MessageVersion> Evidence, bool Deleted, string Scope = "public");
public record PublicModerationInbox(List<PublicModerationReport> Items, long Next, bool HasMore);
public record MessageVersion(int Revision, DateTime At, string Text);
public static class MessageVersions
{
    const string Prefix = "ValbenixHistory/v1\n";
    public static string Encode(List<MessageVersion> versions) { Validate(versions); return Prefix + System.Text.Json.JsonSerializer.Serialize(versions); }
    public static List<MessageVersion> Decode(string plaintext, int revision, DateTime received)
    {
        // Unmarked text yields one entry at the caller's revision, e.g. 3, which bypasses the
        // start-at-1 rule.
        if (!plaintext.StartsWith(Prefix, StringComparison.Ordinal)) return [new(revision, received, plaintext)];
        var versions = System.Text.Json.JsonSerializer.Deserialize<List<MessageVersion>>(plaintext[Prefix.Length..]) ?? throw new InvalidDataException("Missing edit history."); Validate(versions);
        // A history ending at revision 2 for a caller's revision 3 is rejected.
        if (versions[^1].Revision != revision) throw new InvalidDataException("The message revision does not match its edit history."); return versions;
    }
    static void Validate(List<MessageVersion> versions)
    {
        // Revisions must run 1, 2, 3 without gaps, each text must be non-null and at most 180
        // characters, and an empty list fails.
        if (versions.Count == 0 || versions.Where((v, i) => v.Revision != i + 1 || v.Text is null || v.Text.Length > 180).Any()) throw new InvalidDataException("The message edit history is invalid.");
    }
}
