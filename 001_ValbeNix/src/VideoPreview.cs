using System.Text.RegularExpressions;

namespace Valbenix;

// One deliberate link to a YouTube video. Subdomains and embed URLs normalise to one canonical
// watch URL. Inside a private room the room is named by the optional reveal.
public record VideoPreviewRequest(
    Guid MessageId,
    string Url,
    Guid? RoomId = null,
    RoomReveal? Reveal = null);

// `VisibilityRevision` is the message's own visibility revision. Defaults to "" so call sites
// that predate it stay unchanged.
public sealed record VideoPreview(
    string Url,
    string Title,
    string ThumbnailUrl,
    string Warning,
    int MessageRevision,
    long PolicyRevision,
    string VisibilityRevision = "");

public sealed record MessageLink(
    string Url,
    bool IsVideo,
    string Warning,
    int MessageRevision,
    long PolicyRevision,
    string VisibilityRevision = "");

public static class VideoLinks
{
    public const string Warning =
        "Kine has no way to know whether a video is safe or appropriate for your viewing. Use your own discretion.";

    // Bounded and backtracking-safe: the rest of the token is URL-shaped (no spaces/angle/quote),
    // so there is no nested-quantifier blow-up. A scheme-free www. or youtube host still becomes
    // a normal https target.
    private static readonly Regex Links = new(
        @"(?i)(?:https?://|www\.|(?:[a-z0-9-]+\.)?(?:youtube\.com|youtu\.be|youtube-nocookie\.com)(?=[/?#\s]|$))[^\s<>""]*",
        RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));

    public static IReadOnlyList<Uri> Extract(string text)
    {
        var found = new List<Uri>();
        // Null text is treated as empty and yields an empty list.
        foreach (Match match in Links.Matches(text ?? ""))
        {
            var value = match.Value.TrimEnd('.', ',', ';', ':', '!', '?', ')', ']', '}');
            if (!value.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
                && !value.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                value = "https://" + value;
            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri)
                || uri.Scheme is not "http" and not "https") continue;
            // Duplicates are dropped by Uri equality; the first occurrence keeps its place in the
            // returned order.
            if (!found.Contains(uri)) found.Add(uri);
        }
        return found;
    }

    public static bool IsYouTube(Uri uri)
    {
        // IdnHost gives the ASCII form of the host, and the trailing dot is stripped so
        // "youtube.com." still matches.
        var host = uri.IdnHost.TrimEnd('.');
        return host.Equals("youtu.be", StringComparison.OrdinalIgnoreCase)
            || host.Equals("youtube.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".youtube.com", StringComparison.OrdinalIgnoreCase)
            || host.Equals("youtube-nocookie.com", StringComparison.OrdinalIgnoreCase)
            || host.EndsWith(".youtube-nocookie.com", StringComparison.OrdinalIgnoreCase);
    }

    public static string? VideoId(Uri uri)
    {
        if (!IsYouTube(uri)) return null;
        var parts = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries);
        string? id = null;
        if (uri.IdnHost.TrimEnd('.').Equals("youtu.be", StringComparison.OrdinalIgnoreCase))
            id = parts.FirstOrDefault();
        else if (parts.Length >= 2 && parts[0] is "shorts" or "embed" or "live")
            id = parts[1];
        else if (parts.FirstOrDefault() == "watch")
            foreach (var pair in uri.Query.TrimStart('?').Split('&'))
            {
                var kv = pair.Split('=', 2);
                // Only the first "v" parameter counts, and it is unescaped before validation.
                if (kv[0] == "v" && kv.Length == 2) { id = Uri.UnescapeDataString(kv[1]); break; }
            }
        // Anything but exactly 11 characters from [A-Za-z0-9_-] returns null, so Canonical only
        // receives ids that passed this check.
        return id is not null && Id.IsMatch(id) ? id : null;
    }

    public static string Canonical(string id) => "https://www.youtube.com/watch?v=" + id;

    // Controlled classification is the source of truth when available; the regex above is the
    // deterministic fallback only when no classification is present.
    public static bool RequiresVideoConsent(bool? classified, string text) =>
        classified ?? Extract(text).Count > 0;

    // Show and ask both allow receiving; any other mode blocks it.
    public static bool ReceivingEnabled(ContentPreferences preferences, Guid sender)
    {
        var mode = ContentPolicy.EffectiveMode(preferences, sender, "videos");
        return mode is "show" or "ask";
    }

    private static readonly Regex Id = new(
        "^[A-Za-z0-9_-]{11}$", RegexOptions.CultureInvariant, TimeSpan.FromMilliseconds(100));
}
