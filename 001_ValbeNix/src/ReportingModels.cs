/*
 * Positional records that carry message reports and moderation replies, both as incoming
 * submissions and as stored entries with a sequence number and a UTC timestamp.
 */
using System;
using System.Collections.Generic;

namespace Valbenix;

public record MessageReportSubmission(
    Guid Id,
    Guid MessageId,
    string Reason);

public record ModerationReplySubmission(
    Guid Id,
    string Message);

public record ModerationReply(
    Guid Id,
    long Sequence,
    Guid AdminId,
    string AdminName,
    string Message,
    DateTime CreatedAtUtc);

/// <summary>
/// Callers may omit the trailing parameters because they have defaults. Record equality compares
/// the Replies, Evidence and AttachmentIds lists by reference, not by their contents.
/// </summary>
public record MessageReport(
    Guid Id,
    long Sequence,
    Guid MessageId,
    Guid ReporterId,
    string ReporterName,
    string Reason,
    DateTime CreatedAtUtc,
    bool Responded,
    bool Unread,
    List<ModerationReply> Replies,
    List<MessageVersion>? Evidence = null,
    Guid? SenderId = null,
    Guid? RecipientId = null,
    bool Deleted = false,
    Guid? AttachmentId = null,
    Guid? RoomId = null,
    List<Guid>? AttachmentIds = null,
    string SourceKind = "message",
    bool Dismissed = false);
