namespace Valbenix;

/// <summary>
/// Wire payload for reporting an installation failure: the report id, its kind, an outcome code,
/// when it occurred (UTC) and the reporting client's version.
/// </summary>
public record InstallationFailureSubmission(
    Guid Id, string Kind, int OutcomeCode, DateTime OccurredAtUtc, string ClientVersion);

/// <summary>Stored / read-back representation of an installation failure report.</summary>
public record InstallationFailure(string Kind, int OutcomeCode, DateTime OccurredAtUtc, bool ClientReported);
