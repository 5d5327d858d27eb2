/*
 * Works out which species a traded Pokémon becomes and holds both sides of a committed exchange as
 * before and after cards. Result checks the Clamperl choice first, then rejects a choice for any
 * other species, then handles the Karrablast and Shelmet pair, and finally falls back to the fixed
 * table.
 */
namespace Valbenix;

/// <summary>Evolution choices that are exclusively reached through trade.</summary>
public static class TradeEvolutions
{
    /// <summary>
    /// Keys ignore case. Porygon2 is both a value and a key, but Result does a single lookup, so
    /// one trade moves Porygon only to Porygon2.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Automatic = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["Kadabra"] = "Alakazam", ["Machoke"] = "Machamp", ["Graveler"] = "Golem", ["Haunter"] = "Gengar",
        ["Poliwhirl"] = "Politoed", ["Slowpoke"] = "Slowking", ["Onix"] = "Steelix", ["Scyther"] = "Scizor",
        ["Seadra"] = "Kingdra", ["Porygon"] = "Porygon2", ["Rhydon"] = "Rhyperior", ["Electabuzz"] = "Electivire",
        ["Magmar"] = "Magmortar", ["Porygon2"] = "Porygon-Z", ["Dusclops"] = "Dusknoir", ["Feebas"] = "Milotic",
        ["Boldore"] = "Gigalith", ["Gurdurr"] = "Conkeldurr", ["Spritzee"] = "Aromatisse", ["Swirlix"] = "Slurpuff",
        ["Phantump"] = "Trevenant", ["Pumpkaboo"] = "Gourgeist", ["Alolan Graveler"] = "Alolan Golem",
        ["Graveler (Alolan Form)"] = "Golem (Alolan Form)"
    };

    public static bool NeedsChoice(string name) => name.Equals("Clamperl", StringComparison.OrdinalIgnoreCase);

    public static string Result(string name, string partner, string? choice = null)
    {
        if (NeedsChoice(name))
        {
            // These comparisons are case-sensitive, so a null choice or "huntail" throws.
            if (choice != "Huntail" && choice != "Gorebyss")
                throw new ArgumentException("Choose Huntail or Gorebyss for Clamperl before offering it.");
            return choice;
        }

        if (choice is not null) throw new ArgumentException("This Pokémon does not have a trade-evolution choice.");
        // Karrablast evolves only when its partner is Shelmet; with a partner of "Pikachu" it
        // returns "Karrablast" unchanged.
        if (name.Equals("Karrablast", StringComparison.OrdinalIgnoreCase))
            return string.Equals(partner, "Shelmet", StringComparison.OrdinalIgnoreCase) ? "Escavalier" : name;
        if (name.Equals("Shelmet", StringComparison.OrdinalIgnoreCase))
            return string.Equals(partner, "Karrablast", StringComparison.OrdinalIgnoreCase) ? "Accelgor" : name;
        // A name not in the table comes back unchanged, meaning no evolution.
        return Automatic.TryGetValue(name, out var evolved) ? evolved : name;
    }
}

/// <summary>One side of an accepted trade before and after Pokémon evolve during the atomic exchange.</summary>
public sealed record TradeTransfer(Guid From, Guid To, PokemonCard Before, PokemonCard After);

/// <summary>The completed exchange produced by committing an accepted offer.</summary>
public sealed record TradeExchange(TradeTransfer First, TradeTransfer Second);
