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

public sealed record PokemonTrade(
    Guid PokemonId,
    Guid RecipientId
);

public sealed record StarterChoice(
    Guid PokemonId
);

public sealed record TradeOffer(
    Guid PokemonId
);

public sealed record TradeConfirmation(
    int Revision
);
