/*
 * Describes message reactions as plain data: a selection change for one reaction key at a given
 * message revision, paged lists of reacting users and of reaction notifications, and the fixed set
 * of reaction keys with their labels.
 */
using System;
using System.Collections.Generic;

namespace Valbenix;

public sealed record MessageReactionChange(
    string Key,
    bool Selected,
    int MessageRevision,
    ImageDiscussionContext? ImageDiscussion = null,
    PersonalPostImageContext? ImageContext = null);
public static class ReactionChoices
{
    /// <summary>
    /// Matches keys exactly and case-sensitively, so "sad" yields "(Sad)", while "Sad", null or any
    /// key not in Keys throws ArgumentException.
    /// </summary>
    public static string Label(string key) => key switch
    {
        "agree" => "(Agree)",
        "happy" => "(Happy)",
        "love" => "(Love)",
        "disagree" => "(Disagree)",
        "funny" => "(Funny)",
        "sad" => "(Sad)",
        "support" => "(Support)",
        _ => throw new ArgumentException("Choose an available reaction."),
    };
    /// <summary>
    /// Holds the same seven keys that Label accepts, in the same order, so every entry can be
    /// passed to Label without throwing.
    /// </summary>
    public static readonly string[] Keys =
    [
        "agree",
        "happy",
        "love",
        "disagree",
        "funny",
        "sad",
        "support"
    ];
}
public sealed record MessageReactionActor(Guid UserId, string DisplayName);
public sealed record MessageReactionActors(List<MessageReactionActor> Items, int NextOffset, bool HasMore);
public sealed record MessageReactionsSeen(int MessageRevision, List<Guid> AttentionIds);
public sealed record MessageReactionNotification(
    Guid Id,
    long Sequence,
    string Scope,
    Guid ContextId,
    Guid MessageId,
    int MessageRevision,
    Guid ActorId,
    string DisplayName,
    string Key,
    DateTime CreatedAtUtc,
    bool Read = false);
public sealed record MessageReactionNotificationPage(
    List<MessageReactionNotification> Items,
    long Next,
    bool HasMore);
