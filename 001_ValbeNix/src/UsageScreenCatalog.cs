/*
 * Holds three fixed, case-sensitive name sets for tabs, subtabs and modals, plus one check that a
 * reported screen uses only listed names. A tab must always be present and listed, while a subtab
 * or modal may be left out.
 */
namespace Valbenix;

// The complete set of app screens telemetry may report. Reports arrive from
// the network, so these values are validated before they are stored and may be
// echoed back to admins.
public static class UsageScreenCatalog
{
    /// <summary>
    /// Ordinal comparison makes matching exact, so "Messages" is rejected where "messages" is
    /// accepted.
    /// </summary>
    public static readonly IReadOnlySet<string> Tabs =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "messages", "add-friends", "invite-friend", "browse-interests", "posts", "notifications",
            "setup", "my-reports", "upcoming-features", "feature-requests", "public-moderation",
            "moderation", "support-requests", "add-pokemon", "contribution-activity", "usage", "other",
        };
    /// <summary>
    /// Names may repeat across sets, e.g. "messages" is both a tab and a subtab, since each set is
    /// checked on its own.
    /// </summary>
    public static readonly IReadOnlySet<string> Subtabs =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "nearby", "friends", "family", "profile", "interests", "consents", "notifications-sound",
            "windows-startup", "appearance", "presence", "distance-units", "account", "about",
            "upcoming-features", "users", "messages", "audit", "access-attempts", "app-installations",
            "reports", "other",
        };
    public static readonly IReadOnlySet<string> Modals =
        new HashSet<string>(StringComparer.Ordinal)
        {
            "profile", "friend-interests", "mutual-consent", "consent-editor", "support",
            "contact-support", "image-library", "image-viewer", "trade", "catch", "report",
            "post", "post-thread", "post-audience", "audience-groups", "create-chat",
            "group-members", "group-invitations", "discover-groups", "community-agreement",
            "privacy-terms", "age-setup", "teen-safety", "feature-editor", "feature-comments",
            "other-dialog", "chat", "interests-editor", "pokemon-picker", "interest-details",
            "file-open", "file-save", "image-upload", "profile-photo-upload", "pokemon-image-upload",
            "pokemon-import", "message-edit", "message-reveal", "public-chats", "remove-friend",
            "trade-reveal", "pokemon-preview",
        };

    /// <summary>
    /// Null and empty both count as absent for subtab and modal, so ("posts", "", null) passes,
    /// while ("posts", "unknown", null) or an empty tab fails.
    /// </summary>
    public static bool Allows(string tab, string? subtab, string? modal) =>
        Tabs.Contains(tab)
        && (string.IsNullOrEmpty(subtab) || Subtabs.Contains(subtab))
        && (string.IsNullOrEmpty(modal) || Modals.Contains(modal));
}
