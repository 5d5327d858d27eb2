using System;
using System.Collections.Generic;

namespace Valbenix;

// ── Domain record types ────────────────────────────────────────

/// <summary>Payload for creating a personal post.</summary>
public record PersonalPostCreate(
    Guid Id,
    string Text,
    PersonalPostAudience Audience,
    Guid? ReplyToId = null,
    Guid? PlaceId = null,
    List<Guid>? AttachmentIds = null,
    bool AllowComments = true,
    Dictionary<Guid, string>? ImageCaptions = null,
    Guid? CommentAttachmentId = null,
    Guid? CommentSourcePostId = null,
    PersonalPostImageContext? ImageContext = null);

/// <summary>Payload for editing a personal post.</summary>
public record PersonalPostEdit(
    int ExpectedRevision,
    string Text,
    bool? AllowComments = null,
    Dictionary<Guid, string>? ImageCaptions = null);

/// <summary>Change who can see a post without touching the body.</summary>
public record PersonalPostAudienceChange(int ExpectedRevision, PersonalPostAudience Audience);

/// <summary>Revision-only lock helper.</summary>
public record PersonalPostRevision(int ExpectedRevision);

/// <summary>Open a post, optionally revealing it.</summary>
public record PersonalPostOpen(int ExpectedRevision, bool Reveal = false);

/// <summary>Report a post by the viewer.</summary>
public record PersonalPostReport(Guid Id, string Reason);
