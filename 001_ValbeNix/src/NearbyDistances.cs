namespace Valbenix;
using System;
using System.Collections.Generic;
using System.Linq;

/// <summary>Shared definition of the closed ladder offered for nearby matching and alert radii.</summary>
public static class NearbyDistances
{
    /// <summary>The preselected radius for an unconfigured player.</summary>
    public const int DefaultMiles = 1;

    /// <summary>The preselected nearby control value in kilometers.</summary>
    public const int DefaultKilometers = 1;

    /// <summary>Exact statute-mile-to-kilometer conversion used by nearby presence.</summary>
    public const double KilometersPerMile = 1.609344;

    /// <summary>The closed radius ladder, in ascending kilometer order.</summary>
    public static IReadOnlyList<int> KilometerOptions { get; } =
        Array.AsReadOnly(new[] { 1, 2, 5, 10, 25, 50, 100 });

    /// <summary>The closed radius ladder, in ascending mile order.</summary>
    public static IReadOnlyList<int> Options { get; } = Array.AsReadOnly(new[] { 1, 2, 5, 10, 25, 50, 100 });

    /// <summary>
    /// Matches only an exact ladder value. NaN and infinities fail the finite check, and 2.0
    /// matches 2. A rounded or converted value such as 1.5 or 1.609344 does not match. Kilometer
    /// and mile ladders hold the same numbers but are checked separately.
    /// </summary>
    public static bool IsSupportedKilometers(double kilometers) =>
        double.IsFinite(kilometers) && KilometerOptions.Any(option => option == kilometers);

    /// <summary>Exact equality with a supported tier, without accepting rounded input as a substitute.</summary>
    public static bool IsSupported(double miles) =>
        double.IsFinite(miles) && Options.Any(option => option == miles);
}
