namespace Valbenix;

/// <summary>
/// A user's raw-label interest list together with the profile's <see cref="Revision"/>.
/// </summary>
public record InterestProfile(
    List<string> Labels,
    long Revision = 0);
