using System;
using System.Collections.Generic;

namespace Valbenix;

/// <summary>
/// Record equality compares MemberIds by list reference, not by contents, so two groups with the
/// same members can compare unequal.
/// </summary>
public record PostAudienceGroup(Guid Id, string Name, long Revision, List<Guid> MemberIds);
/// <summary>
/// ExpectedRevision is 0 when a caller omits it.
/// </summary>
public record PostAudienceGroupSave(string Name, List<Guid> MemberIds, long ExpectedRevision = 0);
public record NearbyPersonalPostPage(List<PersonalPost> Items, long Next, bool HasMore, bool CacheReady);

// Per-author personal preferences, held per reader profile.
// MutedUntilUtc / MutedForever silence the author's copies entirely.
public record PostAuthorPreference(Guid AuthorId, bool Family, DateTime? MutedUntilUtc, bool MutedForever);
// null = "leave unchanged". Mute = "forever" or a duration ("1d"/"2w"/"1m") to mute, "clear" to unmute.
public record PostAuthorPreferenceChange(bool? Family = null, string? Mute = null);
