namespace Valbenix;

// Operator-only aggregate of contribution activity. Counts and per-currency
// amounts only: no donor handle, name, email, or note reaches this shape.

public sealed record ContributionSummary(DateTimeOffset FromUtc, DateTimeOffset ToUtc,
    long SupportOpens, IReadOnlyList<ContributionProviderTotal> Providers,
    IReadOnlyList<ContributionCurrencyTotal> Amounts);
