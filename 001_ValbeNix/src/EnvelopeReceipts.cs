using System;
namespace Valbenix;

/// <summary>Acknowledges one delivered envelope by the receipt the host gave with it.</summary>
public record ReceiptRequest(string Receipt);

/// <summary>Tells the host that the celebration of a newly caught Pokémon was shown to its owner.</summary>
public record PokemonRevealRequest
{
    /// <summary>
    /// Both ids are needed: the owner the celebration was shown to, and the Pokémon it celebrated.
    /// </summary>
    public Guid AccountId { get; init; }
    public Guid PokemonId { get; init; }
}
