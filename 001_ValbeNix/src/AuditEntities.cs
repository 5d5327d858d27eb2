/*
 * Positional records with value equality that carry audit data: one for an investigation tied to a
 * report, one for an action with its scope and time.
 */
using System;

namespace Valbenix;

/// <summary>
/// FinishedAtUtc is nullable, so an investigation record can exist without any finish time set.
/// </summary>
public record InvestigationAudit(
    long Id,
    Guid ActorId,
    string ActorUsername,
    Guid ReportId,
    DateTime StartedAtUtc,
    DateTime? FinishedAtUtc,
    string WhatIDid,
    string Why);

public record AuditReviewEntry(
    long Id,
    Guid ActorId,
    string ActorUsername,
    string Action,
    string Scope,
    DateTime AtUtc);
