namespace Valbenix;

public sealed record PokemonFeatureSettings(
    bool Enabled,
    bool FirstPokemonGranted,
    long Revision,
    PokemonCard? FirstPokemon = null
);

public sealed record PokemonFeatureChoice(
    bool Enabled,
    long ExpectedRevision
);

public sealed record PokemonProgress(
    long SentMessages,
    int MessagesPerUnlock,
    int MessagesUntilNext,
    int UnlockedCount,
    int TotalCount,
    bool StarterClaimed = false
);

/// <summary>
/// Names the Pokémon being given and the friend who receives it.
/// </summary>
public sealed record PokemonTrade(
    Guid PokemonId,
    Guid RecipientId
);

public sealed record StarterChoice(
    Guid PokemonId
);

/// <summary>
/// Offers one Pokémon by id. Unlike TradeRoomOffer, it carries no visitor and no evolution.
/// </summary>
public sealed record TradeOffer(
    Guid PokemonId
);

/// <summary>
/// Revision must be the TradeState.Revision that was seen. Every offer changes it, so a
/// confirmation never applies to offers the confirmer did not see.
/// </summary>
public sealed record TradeConfirmation(
    int Revision
);

/// <summary>The offers in a trade with one friend, as the host projects them for the reader
/// (GET api/pokemon/trades/{friendId}, and <see cref="TradeRoom.Offers"/>). Revision changes with every
/// offer, so a confirmation only applies to the offers that were seen.</summary>
public sealed record TradeState(
    Guid FriendId,
    Guid? YourPokemon,
    Guid? TheirPokemon,
    bool YouConfirmed,
    bool TheyConfirmed,
    int Revision,
    string? YourEvolution = null,
    string? TheirEvolution = null
);

/// <summary>A live trade session with a friend (POST api/trade-rooms/...): who is present, the current
/// offers, and once Status is "Completed" the exchange that happened. Reason explains a room that is no
/// longer "Active".</summary>
public sealed record TradeRoom(
    Guid Id,
    string Status,
    string Reason,
    bool YouPresent,
    bool TheyPresent,
    TradeState Offers,
    TradeExchange? Exchange = null,
    bool ContentHeld = false,
    bool ContentBlocked = false
);
