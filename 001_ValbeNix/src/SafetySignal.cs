/*
 * Immutable records for phrase-level safety signals: the stored signal with its revision and last
 * editor, a requested change, a removal, an audit entry and a page of results.
 */
namespace Valbenix;

/// <summary>
/// Safety signal about a phrase, with category, rationale, benign context
/// and revision.
/// </summary>
public record SafetySignal(
    Guid Id, string Phrase, string Category, string Rationale, string BenignContext,
    bool Enabled, long Revision, Guid ChangedBy, string ChangedByName, DateTime ChangedAtUtc);

/// <summary>
/// Id is nullable and ExpectedRevision defaults to 0 when omitted.
/// </summary>
public record SafetySignalChange(
    Guid? Id, string Phrase, string Category, string Rationale, string BenignContext,
    bool Enabled, long ExpectedRevision = 0);

public record SafetySignalRemoval(Guid Id, long ExpectedRevision, string? Reason);

public record SafetySignalAudit(
    long Id, Guid SignalId, string Action, Guid ActorId, string ActorName,
    DateTime AtUtc, string? Description);

/// <summary>
/// Items is a mutable List, so copies of a page made with a with-expression share the same list.
/// </summary>
public record SafetySignalPage(
    List<SafetySignal> Items, long Next, bool HasMore);
