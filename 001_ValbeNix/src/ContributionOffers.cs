namespace Valbenix;

/// <summary>How a person may contribute, as the host offers it (GET api/contributions/options).
/// Nothing here says a payment was made: each provider confirms payments on its own side.</summary>
public sealed record ContributionOptions(
    bool PayPalAvailable,
    string? VenmoUsername);

/// <summary>The provider page to open for one contribution attempt (GET api/contributions/{provider}?amount=…&amp;eventId=…).</summary>
public sealed record ContributionLink(string Url);
