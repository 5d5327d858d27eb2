/*
 * Immutable records carry contribution events, the activity entries recorded for a visit, pages of
 * those entries with an optional cursor, and per-provider totals split by currency.
 */
namespace Valbenix;

public sealed record ContributionEvent(
    Guid EventId,
    Guid VisitId,
    string Kind,
    string? Provider = null,
    decimal? Amount = null);

public sealed record ContributionActivity(
    Guid Id,
    long Sequence,
    Guid VisitId,
    Guid? UserId,
    string DisplayName,
    string Kind,
    string? Provider,
    decimal? RequestedAmount,
    string Status,
    decimal? ConfirmedAmount,
    string? Currency,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? ConfirmedAtUtc);

public sealed record ContributionActivityPage(
    IReadOnlyList<ContributionActivity> Items,
    string? NextCursor);

public sealed record ContributionProviderTotal(string Provider, long Clicks, long ConfirmedDonations)
{
    public bool PaymentConfirmationSupported { get; init; }
    /// <summary>
    /// Defaults to an empty list rather than null, so code that never sets it can still enumerate
    /// it safely.
    /// </summary>
    public IReadOnlyList<ContributionCurrencyTotal> Amounts { get; init; } = [];
}

public sealed record ContributionCurrencyTotal(
    string Currency,
    decimal CompletedAmount,
    decimal RefundedOrReversedAmount,
    decimal NetAmount);
