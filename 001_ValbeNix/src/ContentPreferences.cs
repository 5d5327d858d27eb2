using System;
using System.Collections.Generic;

namespace Valbenix;

/// <summary>
/// Per-user content filter prefs.
/// </summary>
/// <param name="Categories">
/// Per-category visibility, keyed by category id with the per-category
/// boundary (a level id) as the value.
/// </param>
public record ContentPreferences(
    Dictionary<string, string> Categories,
    bool StrictReveal,
    List<string> BlockedPhrases,
    Dictionary<Guid, FriendContentPreferences> FriendOverrides,
    long Revision = 0,
    /// <summary>
    /// Whether to filter obvious profanity.
    /// </summary>
    bool FilterProfanity = false,
    /// <summary>
    /// Whether the defaults are locked.
    /// </summary>
    bool LockedDefaults = false,
    string BasicMessagesMode = "show"
);
