namespace Valbenix;

/// <summary>How a person may contribute, as the host offers it (GET api/contributions/options).
/// Nothing here says a payment was made: each provider confirms payments on its own side.</summary>
public sealed record ContributionOptions(
    bool PayPalAvailable,
    string? VenmoUsername,
    Guid ServerId = default,
    PaymentProvider? Paypal = null,
    PaymentProvider? Venmo = null,
    PatreonPage? Patreon = null,
    string? Supporter = null);

/// <summary>A payment provider offered for a one-time contribution, with the steps shown before continuing to it.</summary>
public sealed record PaymentProvider(string Provider, string Instructions);

/// <summary>The public Patreon page of the project.</summary>
public sealed record PatreonPage(string Href);

/// <summary>The provider page to open for one contribution attempt (GET api/contributions/{provider}?amount=…&amp;eventId=…).</summary>
public sealed record ContributionLink(string Url);
