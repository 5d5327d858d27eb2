using System;
using System.Linq;
using System.Globalization;

namespace Valbenix;

/// <summary>Matches Pokémon cards against a typed search: every word must appear in the card's name,
/// region, gender or ball, ignoring case and accents (so "poke ball" finds "Poké Ball").</summary>
public static class PokemonSearch
{
    public static bool Matches(PokemonCard card, string? query)
    {
        // A null, empty or blank query matches every card.
        if (string.IsNullOrWhiteSpace(query)) return true;
        // Each search word contains no spaces, so it can only match inside one field or across a
        // space.
        var text = Fold(card.Name + " " + card.Region + " " + card.Gender + " " + card.Ball);
        return query.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .All(word => text.Contains(Fold(word), StringComparison.Ordinal));
    }

    private static string Fold(string value)
    {
        var decomposed = value.Normalize(System.Text.NormalizationForm.FormD);
        // FormD splits accented letters into base letter plus mark; dropping the marks turns "é"
        // into "e".
        var kept = decomposed.Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark).ToArray();
        // Invariant lowercasing keeps matching the same in every culture.
        return new string(kept).ToLowerInvariant();
    }
}
