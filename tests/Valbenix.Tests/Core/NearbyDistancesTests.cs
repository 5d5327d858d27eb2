namespace Valbenix.Tests.Core;

public class NearbyDistancesTests
{
    [Theory]
    [InlineData(25, true)]
    [InlineData(3, false)] // not a tier
    [InlineData(1.0000001, false)] // near a tier is not the tier
    [InlineData(double.NaN, false)]
    public void Only_an_exact_tier_is_supported(double range, bool supported)
    {
        // Both checks compare exactly, so NaN, which equals nothing, is never a tier.
        Assert.Equal(supported, NearbyDistances.IsSupported(range));
        Assert.Equal(supported, NearbyDistances.IsSupportedKilometers(range));
    }
}
