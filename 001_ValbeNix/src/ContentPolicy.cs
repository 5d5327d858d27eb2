/*
 * Classifies message content into categories and decides from a recipient's preferences whether it
 * is shown, held until the recipient reveals it, or blocked. Text is normalized and matched
 * whole-word against per-category term lists. The matches are merged with any sender-chosen labels
 * and widened to their parents through Expand. Evaluate then takes the most restrictive effective
 * mode across those categories, starting from ask when strict reveal applies. A blocked phrase
 * found anywhere in the text blocks outright. Two small status records follow.
 */
namespace Valbenix;
using System.Text.RegularExpressions;

/// <summary>Shared parent/child labels and explainable term-based detection.</summary>
public static class ContentPolicy
{
    /// <summary>
    /// Each entry is an id, a display name and the ids of its parents. Expand adds only direct
    /// parents, and every parent named here has no parents of its own, so one level reaches the
    /// top.
    /// </summary>
    public static readonly IReadOnlyList<ContentCategory> Categories =
    [
        new("general", "General", new List<string>()),
        new("gender-sharing", "Sharing My Gender", []),
        new("images", "Images", []),
        new("videos", "Videos", []),
        new("nsfw", "NSFW", []),
        new("nudity", "Nudity", []),
        new("waist-up-nudity", "Waist-Up Nudity", ["nudity"]),
        new("frontal-nudity", "Frontal Nudity", ["nudity", "nsfw"]),
        new("exposed-genitals", "Exposed Genitals", ["nudity"]),
        new("sexual-discussion", "Sex", []),
        new("explicit-sex", "Explicit Sexual Content", ["sexual-discussion"]),
        new("romance", "Romance", []),
        new("dating", "Dating", ["romance"]),
        new("flirting", "Flirting", ["romance"]),
        new("romantic-propositions", "Romance Proposals", ["romance"]),
        new("sexual-propositions", "Sexual Proposals", ["sexual-discussion"]),
        new("propositions", "Legacy Combined Propositions", ["romance"]),
        new("harm-abuse", "Harm & Abuse", []),
        new("mental-health", "Mental Health Topics", []),
        new("anxiety-depression", "Anxiety & Depression", ["mental-health"]),
        new("trauma", "Trauma", ["mental-health"]),
        new("harassment-bullying", "Harassment & Bullying", ["harm-abuse"]),
        new("violence", "Violence", ["harm-abuse"]),
        new("gore", "Gore", ["harm-abuse"]),
        new("grief", "Grief", ["mental-health"]),
        new("self-harm", "Self-Harm Support", ["mental-health"]),
        new("abuse", "Abuse", ["harm-abuse"]),
        new("discrimination", "Discrimination", ["harm-abuse"]),
        new("religion", "Religion", []),
        new("medical", "Medical Topics", []),
        new("substances", "Substances", []),
        new("body-image", "Body Image", ["mental-health"])
    ];

    public const string Limitations = "Adults agree on their mutual consents before chatting with another adult. Conversations involving a teen skip this setup and always follow the age restrictions. Your default Yes and Ask Me First choices apply to every friend; you can add more choices for a particular friend. To withdraw a default choice, change it in Setup. Closed images require an explicit one-time viewing choice. Recognition checks are imperfect. Shared interests or boundaries never imply personal permission.";

    /// <summary>Term-based explanations.</summary>
    private static readonly Dictionary<string, string[]> Words = new()
    {
        ["nudity"] = ["nude", "nudes", "naked", "nudity"],
        ["waist-up-nudity"] = ["topless", "bare breasts"],
        ["frontal-nudity"] = ["full frontal"],
        ["exposed-genitals"] = ["exposed genitals"],
        ["sexual-discussion"] = [],
        ["explicit-sex"] = ["porn", "pornography", "blowjob"],
        ["romance"] = ["romance", "romantic", "in love with you"],
        ["dating"] = ["dating", "go on a date", "date me"],
        ["flirting"] = ["flirt", "flirting", "you are sexy"],
        ["romantic-propositions"] = ["go on a date", "date me"],
        ["sexual-propositions"] = ["sleep with me", "have sex with"],
        ["violence"] = ["murder", "stabbed", "shooting", "beating"],
        ["gore"] = ["gore", "dismembered", "decapitated"],
        ["grief"] = ["funeral", "bereavement", "died", "grieving"],
        ["self-harm"] = [],
        ["abuse"] = [],
        ["discrimination"] = ["racism", "racist", "transphobia", "homophobia"],
        ["religion"] = ["religion", "church", "mosque", "god", "jesus"],
        ["medical"] = ["diagnosis", "cancer", "surgery", "medical"],
        ["substances"] = ["cocaine", "heroin", "alcohol", "drunk", "weed"],
        ["body-image"] = ["body image", "weight loss", "anorexia", "bulimia"]
    };

    /// <summary>
    /// Null becomes empty; NFKC folds compatibility forms (such as a ligature into separate
    /// letters), upper-casing makes matching case-insensitive, and whitespace runs collapse, so "
    /// date\t me " becomes "DATE ME".
    /// </summary>
    public static string Normalize(string? text)
        => Regex.Replace((text ?? string.Empty).Normalize(System.Text.NormalizationForm.FormKC).ToUpperInvariant(), "\\s+", " ").Trim();

    /// <summary>
    /// Returns each recognized label plus its direct parents, deduplicated and sorted; for example
    /// "frontal-nudity" yields frontal-nudity, nsfw, nudity.
    /// </summary>
    public static List<string> Expand(IEnumerable<string> labels)
    {
        var expanded = new HashSet<string>(StringComparer.Ordinal);
        foreach (var raw in labels)
        {
            // A null entry becomes empty, matches no category and so throws below.
            var label = (raw ?? string.Empty).Trim().ToLowerInvariant();
            if (label is "politics" or "profanity") continue; // Deprecated user/global preferences are ignored.
            var category = Categories.FirstOrDefault(c => c.Id == label);
            // Callers such as Evaluate let this exception propagate.
            if (category is null) throw new ArgumentException("Choose recognized content categories.");
            expanded.Add(label);
            foreach (var parent in category.Parents) expanded.Add(parent);
        }
        // Ordinal sorting keeps the output order independent of input order and culture.
        return expanded.Order(StringComparer.Ordinal).ToList();
    }

    public static List<string> Detect(string? text)
    {
        var normalized = Normalize(text);
        // Terms are normalized like the text, and the lookarounds forbid a letter or digit on
        // either side, so "god" matches in "OH GOD!" but not in "GODDESS". Keys with empty term
        // lists never match. Every key is a Categories id, so Expand cannot throw here.
        return Expand(Words.Where(pair => pair.Value.Any(word => Regex.IsMatch(normalized, "(?<![\\p{L}\\p{N}])" + Regex.Escape(Normalize(word)) + "(?![\\p{L}\\p{N}])", RegexOptions.CultureInvariant))).Select(pair => pair.Key));
    }

    /// <summary>
    /// Levels are 0 show, 1 ask, 2 block; any other mode, including a missing one, counts as block.
    /// Mode maps back the same way.
    /// </summary>
    public static int Restriction(string mode) => mode switch { "show" => 0, "ask" => 1, _ => 2 };
    public static string Mode(int restriction) => restriction switch { 0 => "show", 1 => "ask", _ => "block" };

    public static string EffectiveMode(ContentPreferences preferences, Guid sender, string category)
    {
        // Null when no default is stored for the category, which Restriction treats as block.
        var global = preferences.Categories.GetValueOrDefault(category);
        // The pattern binds to global, so locked defaults pin only Yes and Ask choices. A locked
        // block or a missing default can still be replaced by a friend override.
        if (preferences.LockedDefaults && global is "show" or "ask") return global;
        if (!preferences.FriendOverrides.TryGetValue(sender, out var friend)
            || !friend.Categories.TryGetValue(category, out var friendMode))
            return global;
        return friendMode;
    }

    public static bool EffectiveStrict(ContentPreferences preferences, Guid sender)
    {
        // Global strict reveal wins. Otherwise a non-null friend override is used, then the
        // friend's own flag, and with no friend entry the result is false.
        if (preferences.StrictReveal) return true;
        return preferences.FriendOverrides.TryGetValue(sender, out var friend)
            ? friend.StrictRevealOverride ?? friend.StrictReveal
            : false;
    }

    public static ContentCheckResult Evaluate(ContentPreferences preferences, Guid sender, IEnumerable<string>? labels, string? text)
    {
        var selected = labels?.ToList() ?? new List<string>();
        // "general" stands in for no labels and is skipped in the loop below, so it adds no
        // restriction.
        if (selected.Count == 0) selected.Add("general");
        var detected = Detect(text);
        var categories = Expand(selected.Concat(detected));
        preferences.FriendOverrides.TryGetValue(sender, out var friend);
        var normalized = Normalize(text);
        // Unlike Detect, phrases match as plain substrings, so "CAT" would match inside "CATALOG".
        // Empty phrases are skipped.
        var blocked = preferences.BlockedPhrases.Concat(friend?.BlockedPhrases ?? new List<string>()).Any(phrase =>
        {
            var normalizedPhrase = Normalize(phrase);
            return normalizedPhrase is not null && normalizedPhrase.Length > 0
                && normalized.Contains(normalizedPhrase, StringComparison.Ordinal);
        });
        // Strict reveal raises the floor to ask even when every category is shown.
        var restriction = EffectiveStrict(preferences, sender) ? 1 : 0;
        foreach (var category in categories.Where(c => c != "general"))
        {
            var mode = EffectiveMode(preferences, sender, category);
            // Max keeps the most restrictive level. Example: with no labels, "date me" gives
            // dating, romance and romantic-propositions; modes ask, show and show give 1, so the
            // content is allowed but held for reveal.
            restriction = Math.Max(restriction, Restriction(mode));
        }
        // Either a blocked phrase or any category at level 2 blocks regardless of the others.
        if (blocked || restriction == 2)
            return new(false, false, categories, detected, "This content is blocked by the recipient's current preferences.");
        return new(true, restriction == 1, categories, detected,
            restriction == 1 ? "The recipient will choose whether to reveal this content." : "Allowed by the recipient's current preferences.");
    }
}

/// <summary>
/// IsPrivateTest is null when the caller omits it.
/// </summary>
public record ServerInfo(Guid ServerId, string Status, bool? IsPrivateTest = null);

public record TestEnvironmentStatus(bool IsPrivateTest, List<Guid> AllowedUserIds);
