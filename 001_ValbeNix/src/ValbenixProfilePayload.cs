using System.Text.Json.Serialization;

namespace Valbenix;

/// <summary>
/// Wire shape for the valbenix-skin <c>/Me</c> profile payload — what
/// <c>ValbenixController.GetProfile</c> emits and what the browser client
/// renders or walks through the safe-wire CRDT mirror before local edits become
/// optimistic state. Mirrors the DTO conventions in <see cref="ChatDtos"/>:
/// camelCase JSON (set globally in <see cref="Kine.KineControler"/>), PascalCase
/// C# properties, nullable strings where
/// the client treats absence as "no change" or "no value yet".
///
/// Same-origin only — this DTO lives in <c>skins/valbenix/</c> and is built by
/// the valbenix skin's MVC controller. Other skins (mail, red, eleven, …) do
/// not see it; their own controllers emit their own typed payloads.
/// </summary>
public record UserProfile(
    Guid UserId,
    string? DisplayName,
    string? AboutMe,
    List<string> Interests,
    List<string> SharedInterests,
    long Revision,
    bool IsSelf,
    bool CanUploadPhoto,
    bool HasPhoto,
    bool PhotoVisible,
    bool CanRevealPhoto,
    string? Relationship,
    Guid? PendingRequestId,
    long PhotoRevision,
    bool AuthorBanned = false,
    string? Headline = "",
    ProfilePrivacy? Privacy = null,
    ProfileVisibleSections? VisibleSections = null,
    bool NeedsPrivacyReview = false,
    Guid? PhotoPostId = null,
    string? Pronouns = "",
    PokemonCard? PokemonAvatar = null,
    bool CanChoosePokemonAvatar = false);
