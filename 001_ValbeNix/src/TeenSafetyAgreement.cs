namespace Valbenix;

/// <summary>The current teen guidance state presented for an underage account.</summary>
public record TeenSafetyStatus(bool Required, bool Accepted, string Version, string Text);

/// <summary>The immutable teen guidance version accepted by an underage Trainer.</summary>
public record TeenSafetyAcceptance(string Version);
