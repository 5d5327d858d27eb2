using System.Collections.Generic;
using System.Linq;

namespace Valbenix;

/// <summary>
/// Per-friend override of <see cref="ContentPreferences"/>.
/// </summary>
/// <param name="Categories">Per-category boundary overrides (category id →
/// level id), same shape as <see cref="ContentPreferences.Categories"/>.</param>
/// <param name="StrictRevealOverride">
/// Per-friend strict-reveal preference. Null = inherit from the user's
/// top-level <see cref="ContentPreferences.StrictReveal"/>; true/false =
/// override for this specific friend.
/// </param>
public record FriendContentPreferences(
    Dictionary<string, string> Categories,
    bool StrictReveal,
    List<string> BlockedPhrases,
    bool? StrictRevealOverride = null
);
