/*
 * Immutable records carry account deletion data: a user's submission, a review status change, a
 * stored request, and pages of requests or review events, each page with a Next value and a
 * HasMore flag.
 */
using System;
using System.Collections.Generic;

namespace Valbenix;

public sealed record DeletionRequestSubmission(
    string CurrentPassword,
    bool ConfirmDeletionRequest,
    string Reason = ""
);

/// <summary>
/// Names a request by Id alongside an ExpectedRevision that matches the Revision field on
/// AccountDeletionRequest.
/// </summary>
public sealed record DeletionReviewChange(
    Guid RequestId,
    long ExpectedRevision,
    string Status,
    string Reason);

public sealed record AccountDeletionRequest(
    Guid Id,
    Guid UserId,
    string Username,
    string DisplayName,
    string Status,
    long Revision,
    DateTime RequestedAtUtc,
    DateTime UpdatedAtUtc,
    string RequestReason,
    string LatestReviewReason);

public sealed record AccountDeletionRequestPage(
    List<AccountDeletionRequest> Items,
    long Next,
    bool HasMore);

public sealed record AccountDeletionReviewEvent(
    long Id,
    Guid RequestId,
    long Revision,
    string Status,
    Guid ActorId,
    DateTime AtUtc,
    string Reason);

public sealed record AccountDeletionReviewHistory(
    List<AccountDeletionReviewEvent> Items,
    long Next,
    bool HasMore);
