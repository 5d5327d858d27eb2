/*
 * Holds one comment's id, sequence, author, text, creation time and a deletion flag, with optional
 * reply and reaction details.
 */
using System;
using System.Collections.Generic;

namespace Valbenix;

/// <summary>
/// Trailing parameters default to null or false, so readers must handle null Reactions,
/// AttentionIds and reply fields.
/// </summary>
public record OfficialFeatureComment(
    Guid Id,
    long Sequence,
    Guid AuthorId,
    string DisplayName,
    string Text,
    DateTimeOffset CreatedAtUtc,
    bool CanDelete,
    Guid? ReplyToId = null,
    string ReplyAuthor = null,
    string ReplyText = null,
    List<MessageReaction> Reactions = null,
    List<Guid> AttentionIds = null,
    bool AuthorBanned = false);
