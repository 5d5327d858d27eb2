namespace Valbenix;

/// <summary>Joins, refreshes, leaves or cancels a trade room (POST api/trade-rooms/...). Visitor names this
/// window's visit; Held and ContentRevision say the reader chose to reveal held content under those preferences.</summary>
public sealed record TradeVisit(
    Guid Visitor,
    bool Held,
    long ContentRevision = 0
);

/// <summary>Offers one of the reader's Pokémon in a trade room (POST api/trade-rooms/{id}/offer).</summary>
public sealed record TradeRoomOffer(
    Guid Visitor,
    Guid PokemonId,
    string? Evolution = null
);

/// <summary>Confirms the offers seen at Revision (POST api/trade-rooms/{id}/confirm).</summary>
public sealed record TradeRoomConfirmation(
    Guid Visitor,
    int Revision
);
