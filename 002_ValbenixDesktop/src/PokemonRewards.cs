namespace Valbenix.Desktop;

/// <summary>The Poké Balls an owner can choose for a new Pokémon (the balls the catch and trade stages can draw).</summary>
internal static class PokemonRewards
{
    /// <summary>
    /// Display names in the order callers see them; the list is read-only to them.
    /// </summary>
    internal static readonly IReadOnlyList<string> Balls =
    [
        "Poké Ball", "Great Ball", "Ultra Ball", "Master Ball", "Heal Ball", "Net Ball", "Dive Ball",
        "Nest Ball", "Dusk Ball", "Luxury Ball", "Premier Ball", "Quick Ball", "Timer Ball", "Repeat Ball"
    ];
}
