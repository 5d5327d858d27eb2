using System.ComponentModel.DataAnnotations;

namespace Valbenix;

/// <summary>
/// Payload for <c>POST /users/moderators</c>. Only
/// <paramref name="IsModerator"/>=true is meaningful on this
/// route; the demotion path rides on its own DELETE verb so the
/// REST shape can't drift into ambiguous overloads.
/// </summary>
/// <param name="Username">Account to promote.</param>
/// <param name="IsModerator">Must be <c>true</c>; other values return 400.</param>
public record ModeratorCapability(
    [Required][StringLength(30, MinimumLength = 4)] string Username,
    [Required] bool IsModerator);

/// <summary>
/// Payload for <c>POST /users/moderators/welcome-change</c>.
/// Status is "approved" (the off-staff user's profile gets the
/// Welcome Moderator badge) or "denied" (the flag on their
/// user_info row clears instead).
/// </summary>
/// <param name="Status">Must be "approved" or "denied"; other values return 400.</param>
public record MemberWelcomeChange(
    [Required][RegularExpression("approved|denied")] string Status);

/// <summary>
/// Payload for <c>POST /moderation/mutes</c>. Open-ended on
/// purpose: a mute is active until a moderator lifts it or the
/// optional <paramref name="DurationMinutes"/> deadline passes.
/// ReportId is optional context — the source a moderator muted
/// off of — and, when it references a PostReport, drives that
/// report's Completed flag.
/// </summary>
/// <param name="DurationMinutes">Optional duration in minutes; null means no expiry.</param>
/// <param name="Reason">Optional moderator note explaining the mute.</param>
/// <param name="ReportId">Optional report UUID that triggered the mute.</param>
public record AccountMuteRequest(
    int? DurationMinutes,
    string? Reason,
    Guid? ReportId = null);
/// <summary>
/// Payload for granting or rescinding the auditor capability.
/// The HTTP verb on the route decides the direction — POST
/// grants, DELETE rescinds — so the payload only needs to name
/// the direction boolean, mirroring ModeratorCapability's
/// shape.
/// </summary>
/// <param name="IsAuditor"><c>true</c> grants, <c>false</c> rescinds.</param>
public record AuditorRoleChange(bool IsAuditor);

/// <summary>
/// Response body after toggling the auditor capability on a target user.
/// </summary>
/// <param name="IsAuditor">Reflects whether the target has the auditor capability after the call.</param>
public record AuditorCapability(bool IsAuditor);
/// <summary>
/// One row of the access audit log: who did what, to whom,
/// when. TargetId is nullable — some actions don't have a
/// meaningful target to point at, so the log still records the
/// attempt without one.
///
/// Carries optional derived context pulled from the payloads
/// at read time, so callers don't have to parse the audit
/// details themselves:
///
/// <para><see cref="ReportId"/> names the report the audit row
/// refers to, when there is one.</para>
///
/// <para><see cref="MessageId"/> names the message the audit
/// row refers to, when there is one.</para>
///
/// <para><see cref="ReportExists"/> tells whether the report
/// the row refers to still exists.</para>
///
/// <para><see cref="MessageRevision"/> is the message's
/// revision counter at the moment the action was recorded;
/// null where the action has none.</para>
///
/// <para><see cref="ResourceType"/> and <see cref="ResourceId"/>
/// optionally name the kind and id of the resource the action
/// touched.</para>
/// </summary>
public record AccessAuditEntry(
    long Id,
    Guid ActorId,
    string ActorUsername,
    Guid? TargetId,
    string Action,
    DateTime AtUtc,
    Guid? ReportId,
    Guid? MessageId,
    bool ReportExists,
    int? MessageRevision = null,
    string? ResourceType = null,
    Guid? ResourceId = null);
/// <summary>
/// Payload for marking a report as under investigation. The
/// report's UUID — not its per-thread sequential Id — is the
/// only identifier the client-side grid knows, since PostReport
/// rows are global across all forums.
/// </summary>
public record InvestigationStart(Guid ReportId);

/// <summary>
/// Payload for closing out an investigation with the two-line
/// "opinion" log a moderator writes: what they did (WhatIDid)
/// and why they did it (Why).
/// </summary>
public record InvestigationFinish(
    Guid ReportId,
    string WhatIDid,
    string Why);
