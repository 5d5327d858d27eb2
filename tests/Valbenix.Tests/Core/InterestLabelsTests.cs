/*
 * Tests InterestLabels: Display title-cases labels but keeps known or typed-uppercase spellings.
 * Key folds case, width and spacing for comparison. Normalize dedupes by key, sorts and enforces
 * limits. Shared and Other split a friend's labels by key.
 */
namespace Valbenix.Tests.Core;

public class InterestLabelsTests
{
    [Theory]
    [InlineData("  pokemon   go ", "Pokemon Go")] // spacing collapsed, words title-cased
    [InlineData("d&d and ttrpgs", "D&D And TTRPGs")] // known spellings
    [InlineData("NASA launches", "NASA Launches")] // a typed acronym stays
    [InlineData("old GPUs", "Old GPUs")] // so does its plural
    public void Display_title_cases_but_keeps_known_spellings(string input, string expected) =>
        Assert.Equal(expected, InterestLabels.Display(input));

    [Fact]
    public void Key_ignores_case_width_and_spacing() =>
        Assert.Equal(InterestLabels.Key("pokémon go"), InterestLabels.Key("  POKÉMON\t GＯ "));

    [Fact]
    public void Normalize_dedupes_by_key_sorts_and_drops_blanks() =>
        Assert.Equal(["Anime", "Pokemon Go"], InterestLabels.Normalize(["pokemon go", "  ", "Pokemon  Go", "anime"]));

    [Fact]
    public void Normalize_refuses_long_labels_and_too_many()
    {
        // An 81-character label is refused. 100 labels pass but 101 are refused.
        Assert.Throws<ArgumentException>(() => InterestLabels.Normalize([new string('a', 81)]));
        Assert.Throws<ArgumentException>(() => InterestLabels.Normalize(Enumerable.Range(0, 101).Select(i => "topic " + i)));
        Assert.Equal(100, InterestLabels.Normalize(Enumerable.Range(0, 100).Select(i => "topic " + i)).Count);
    }

    [Fact]
    public void Shared_and_other_split_a_friends_interests()
    {
        // Shared matches by key ("CHESS" with "chess") and returns sorted display forms. Other
        // keeps the first list's labels that are not in shared.
        var shared = InterestLabels.Shared(["chess", "Anime", "baking"], ["CHESS", "anime ", "knitting"]);

        Assert.Equal(["Anime", "Chess"], shared);
        Assert.Equal(["Baking"], InterestLabels.Other(["chess", "Anime", "baking"], shared));
    }
}
