/*
 * Label turns each offered key into its parenthesized label, in Keys order, and throws for any
 * other string.
 */
namespace Valbenix.Tests.Core;

public class ReactionChoicesTests
{
    [Fact]
    public void Every_offered_key_has_its_label_and_others_are_refused()
    {
        Assert.Equal(["(Agree)", "(Happy)", "(Love)", "(Disagree)", "(Funny)", "(Sad)", "(Support)"], ReactionChoices.Keys.Select(ReactionChoices.Label));
        Assert.Throws<ArgumentException>(() => ReactionChoices.Label("Agree"));
    }
}
