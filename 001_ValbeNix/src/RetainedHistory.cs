/*
 * Holds records for room participants and retained rooms, and a policy that merges a room's stored
 * content snapshot with a user's current preferences, keeping the stricter restriction per
 * category.
 */
namespace Valbenix;

public record RoomParticipant(Guid UserId, string DisplayName);

public record RoomParticipantsPage(
    List<RoomParticipant> Active,
    List<RoomParticipant> Elsewhere,
    int? NextActiveOffset,
    int? NextElsewhereOffset,
    bool RecentParticipantsOnly);

public record RetainedRoomSummary(Guid Id, string Name, DateTime LeftAtUtc);

public record RetainedRoomConsent(Guid RoomId, ContentSummary Shared, string Version, bool YouAcknowledged, bool TeenSafe);

public record RetainedRoomPage(List<RetainedRoomSummary> Items, int NextOffset, bool HasMore);

public static class RetainedHistoryPolicy
{
    public static ContentSummary Narrow(ContentSummary snapshot, ContentPreferences current)
    {
        var categories = new Dictionary<string, string>();
        foreach (var category in ContentPolicy.Categories)
        {
            // Start from the snapshot's restriction, raised to at least 1 when current preferences
            // set StrictReveal.
            var highest = Math.Max(ContentPolicy.Restriction(snapshot.Categories.GetValueOrDefault(category.Id)), current.StrictReveal ? 1 : 0);
            // Also apply the current restriction of each parent and of the category itself,
            // skipping "general".
            foreach (var parent in category.Parents.Append(category.Id))
                if (parent != "general")
                    highest = Math.Max(highest, ContentPolicy.Restriction(current.Categories.GetValueOrDefault(parent)));
            // Keep only levels below 2; for example, snapshot 0 with a parent at 2 gives 2, so the
            // category is left out.
            if (highest < 2) categories[category.Id] = ContentPolicy.Mode(highest);
        }
        return new ContentSummary(categories, snapshot.StrictReveal || current.StrictReveal);
    }
}
