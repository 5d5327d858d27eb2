/*
 * Holds the profile data shapes: gender and pronoun preferences, a pinned post, the default post
 * audience with a revision number, and a pin toggle. ProfilePreferences.Validate checks the gender
 * text and, when Other is set, requires and validates a custom PronounSet, returning a trimmed
 * copy. Selected then yields the chosen built-in sets followed by the custom one.
 */
namespace Valbenix;

public record ProfilePreferences(
    string Gender = "",
    bool HeHim = false,
    bool SheHer = false,
    bool TheyThem = false,
    bool Other = false,
    PronounSet? Custom = null)
{
    public ProfilePreferences Validate()
    {
        // The length check runs before trimming, so surrounding spaces count toward the 100
        // characters.
        if (Gender == null || Gender.Length > 100 ||
            Gender.Any(char.IsControl))
            throw new ArgumentException("Gender must be at most 100 characters.");
        if (Other && Custom is null)
            throw new ArgumentException("Fill in your custom pronouns.");
        // Custom is validated only when Other is set; otherwise it is kept unvalidated, and
        // Selected ignores it.
        var custom = Other
            ? Custom!.Validate()
            : Custom;
        // `with` builds a new record, so the instance Validate was called on keeps its untrimmed
        // values.
        return this with { Gender = Gender.Trim(), Custom = custom };
    }

    /// <summary>
    /// Yields lazily in a fixed order (he, she, they, custom); with no flags set the sequence is
    /// empty.
    /// </summary>
    public IEnumerable<PronounSet> Selected()
    {
        if (HeHim)
            yield return PronounSet.He;
        if (SheHer)
            yield return PronounSet.She;
        if (TheyThem)
            yield return PronounSet.They;
        if (Other && Custom is not null)
            yield return Custom;
    }
}

public record PronounSet(
    string Subject,
    string Object,
    string PossessiveAdjective,
    string PossessivePronoun,
    string Reflexive,
    bool PluralAgreement)
{
    public static PronounSet He { get; } = new("he", "him",
        "his", "his", "himself", PluralAgreement: false);

    public static PronounSet She { get; } = new("she", "her",
        "her", "hers", "herself", PluralAgreement: false);

    public static PronounSet They { get; } = new("they", "them",
        "their", "theirs", "themself", PluralAgreement: true);

    /// <summary>
    /// Uppercases the first text element rather than the first char, so a multi-char grapheme stays
    /// whole, e.g. "they" becomes "They".
    /// </summary>
    private static string SentenceStart(string value) =>
        string.IsNullOrEmpty(value) ? value
            : System.Globalization.StringInfo
                    .GetNextTextElement(value)
                    .ToUpper(System.Globalization.CultureInfo.CurrentCulture) +
              value[
                  System.Globalization.StringInfo
                      .GetNextTextElement(value)
                      .Length..];

    public string Example =>
        $"{SentenceStart(Subject)} {(PluralAgreement ? "are" : "is")} here. " +
        $"I greeted {Object}. This is {PossessiveAdjective} Pokémon. " +
        $"It is {PossessivePronoun}. {SentenceStart(Subject)} chose it for {Reflexive}.";

    public PronounSet Validate()
    {
        string[] values =
        [
            Subject, Object, PossessiveAdjective,
            PossessivePronoun, Reflexive
        ];
        // The 40-character limit applies after trimming, so "  he  " passes while a
        // whitespace-only form fails.
        if (values.Any(s => string.IsNullOrWhiteSpace(s) ||
                            s.Trim().Length > 40 || s.Any(char.IsControl)))
            throw new ArgumentException(
                "Fill in all five custom pronoun forms (1–40 characters each).");
        return new PronounSet(
            Subject.Trim(), Object.Trim(), PossessiveAdjective.Trim(),
            PossessivePronoun.Trim(), Reflexive.Trim(), PluralAgreement);
    }
}

public record ProfilePinnedPost(PersonalPost Post);

public record ProfilePostDefaults(
    PersonalPostAudience Audience,
    long Revision = 0);

public record ProfilePostDefaultsSave(
    PersonalPostAudience Audience,
    long ExpectedRevision);

public record ProfilePostPinChange(bool Pinned);
