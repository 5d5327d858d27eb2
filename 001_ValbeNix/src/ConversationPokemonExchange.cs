/*
 * Holds a friend's id with both sides' optional cards, plus a chosen Pokemon id.
 */
namespace Valbenix;

public record ConversationPokemon(Guid FriendId, PokemonCard? Mine, PokemonCard? Theirs);
public record ConversationPokemonChoice(Guid PokemonId);
