/*
 * Checks TradeEvolutions against sample name pairs. Result maps a name and its trade partner to
 * the evolved name, or returns the name unchanged. A third argument picks between two outcomes
 * where NeedsChoice reports that one is needed.
 */
namespace Valbenix.Tests.Core;

public class TradeEvolutionsTests
{
    [Theory]
    [InlineData("kadabra", "Pikachu", "Alakazam")] // name matching ignores case
    [InlineData("Pikachu", "Kadabra", "Pikachu")] // no trade evolution
    [InlineData("Karrablast", "shelmet", "Escavalier")]
    [InlineData("Karrablast", "Pikachu", "Karrablast")] // only evolves when traded for Shelmet
    [InlineData("Shelmet", "Karrablast", "Accelgor")]
    public void Result_evolves_only_what_trade_evolves(string name, string partner, string expected) =>
        Assert.Equal(expected, TradeEvolutions.Result(name, partner));

    /// <summary>
    /// A name that needs a choice throws ArgumentException when the choice is missing or is not one
    /// of its own outcomes.
    /// </summary>
    [Fact]
    public void Clamperl_needs_one_of_its_two_choices()
    {
        Assert.True(TradeEvolutions.NeedsChoice("CLAMPERL"));
        Assert.Equal("Gorebyss", TradeEvolutions.Result("Clamperl", "Pikachu", "Gorebyss"));
        Assert.Throws<ArgumentException>(() => TradeEvolutions.Result("Clamperl", "Pikachu"));
        Assert.Throws<ArgumentException>(() => TradeEvolutions.Result("Clamperl", "Pikachu", "Milotic"));
    }

    [Fact]
    public void A_choice_for_any_other_pokemon_is_refused() =>
        Assert.Throws<ArgumentException>(() => TradeEvolutions.Result("Kadabra", "Pikachu", "Huntail"));
}
