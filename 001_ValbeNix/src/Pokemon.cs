namespace Valbenix;


/// <summary>A friend, as their identity card presents them — the Pokémon they chose and whether
/// the same person holds a developer identity.</summary>
public record Friend(Guid UserId, string DisplayName, bool Online, byte[] PublicKey,
                     List<DeviceKey>? Devices = null, PokemonCard? Messenger = null,
                     string Presence = "Online", bool IsDeveloper = false,
                     long DefaultPinRevision = 0)
{
    /// <summary>
    /// Offline friends get a hollow circle instead of a filled one.
    /// </summary>
    public override string ToString() => (Online ? "●" : "○") + " " + DisplayName;
}

/// <summary>A Pokémon card.</summary>
public record PokemonCard(Guid Id, string Name, string Region, string ImagePath,
                          string Gender = "", string Ball = "Poké Ball")
{
    /// <summary>
    /// Every ordinal match of "/api/images/" is swapped, so "/api/images/a.png" becomes
    /// "/api/thumbnails/a.png"; a path without that segment comes back unchanged, pointing at the
    /// full image.
    /// </summary>
    public string ThumbnailPath => ImagePath.Replace("/api/images/", "/api/thumbnails/", StringComparison.Ordinal);
    public override string ToString() => Name + " · " + Region;
}

/// <summary>The representative a user chose when identifying to their circle.</summary>
public record MessengerChoice(Guid PokemonId);
