/*
 * Immutable positional records carrying data about direct conversation requests, discovery
 * settings, interest tags and the people under them; each compares by value and has no behaviour
 * of its own.
 */
using System;
using System.Collections.Generic;

namespace Valbenix;

public record DirectConversationRequest(Guid RequestId, Guid SenderId, Guid RecipientId, string? SenderName, string? RecipientName, string State, long Revision, DateTimeOffset UpdatedAtUtc);
public record DirectConversationRevision(long Revision);
/// <summary>
/// Discoverable is true unless a caller passes false.
/// </summary>
public record DiscoverySettings(bool Discoverable = true);
public record InterestTag(string Key, string Label, int OtherUsers);
public record InterestTagPage(List<InterestTag> Tags, int? NextOffset);
public record DiscoveredPerson(Guid UserId, string DisplayName, bool IsFriend, bool RequestPending);
public record InterestPeoplePage(string Key, string Label, List<DiscoveredPerson> People, int? NextOffset);
public record InterestTagCountRequest(List<string> Keys);
