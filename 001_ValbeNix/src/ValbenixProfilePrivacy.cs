using System.Text.Json.Serialization;

namespace Valbenix;

/// <summary>
/// Wire-side JSON converter for <see cref="ProfileAudience"/>. Reads and writes the
/// audience as a string value without a naming policy; integer values are not
/// accepted. Used on the structured <see cref="Valbenix.ProfilePrivacy"/> consent
/// object so the JSON shape of each audience stays consistent.
/// </summary>
public sealed class ProfileAudienceJsonConverter : JsonStringEnumConverter<ProfileAudience>
{
    /// <summary>
    /// Passing null means there is no naming policy, so each audience is written and read exactly
    /// as its member name. Passing false rejects integer values, so a number in the JSON fails to
    /// deserialize instead of mapping to a member. Renaming a ProfileAudience member therefore
    /// changes its JSON text.
    /// </summary>
    public ProfileAudienceJsonConverter() : base(null, false)
    {
    }
}

/// <summary>
/// Per-section privacy settings for a valbenix profile. Each section owns its
/// own audience value and there is no longer any parent / child cascade — an
/// interest called &quot;spoilers&quot; can be public to logged-in users while the
/// rest of Travel stays at the section default. Photo is part of this object
/// too: it can mirror <see cref="About"/> for the usual age-gated behavior or
/// use its own section audience after migration. The interest map lets language /
/// vocabulary packs (or the per-user field editor) attach an explicit audience
/// per named interest.
/// </summary>
public record ProfilePrivacy(
    [property: JsonConverter(typeof(ProfileAudienceJsonConverter))] ProfileAudience About = ProfileAudience.OnlyMe,
    [property: JsonConverter(typeof(ProfileAudienceJsonConverter))] ProfileAudience Photo = ProfileAudience.OnlyMe,
    [property: JsonConverter(typeof(ProfileAudienceJsonConverter))] ProfileAudience Interests = ProfileAudience.OnlyMe,
    Dictionary<string, ProfileAudience>? InterestOverrides = null);

/// <summary>
/// Caller-specific section visibility after privacy gates and adult-review
/// blur rules have been applied. Browser clients use this for profile rail
/// panel visibility; it is not a locked-row announcement by itself.
/// </summary>
public record ProfileVisibleSections(
    bool About,
    bool Photo,
    bool Interests);
