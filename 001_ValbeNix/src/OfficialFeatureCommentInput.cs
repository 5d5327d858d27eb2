/*
 * Holds a comment's Guid, its text and an optional reply target, which defaults to null.
 */
using System;

namespace Valbenix;

public record OfficialFeatureCommentInput(
    Guid Id,
    string Text,
    Guid? ReplyToId = null);
