/*
 * Immutable positional record pairing an OfficialFeature with a long revision number.
 */
namespace Valbenix;

public record OfficialFeatureChange(
    OfficialFeature Feature,
    long Revision);
