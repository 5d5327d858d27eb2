/*
 * Tests SafetySignalMatching. Find reports each enabled phrase as a whole-word, case-insensitive
 * range, sorted by position, up to a match limit, with Truncated set when the limit is hit. It
 * refuses oversized text, too many signals, or a limit outside its range. ValidatePhrase trims a
 * phrase and refuses ones that are not phrases.
 */
namespace Valbenix.Tests.Core;

public class SafetySignalMatchingTests
{
    /// <summary>
    /// Every signal gets the category "privacy-violations" and the number 4, and each match reports
    /// both back.
    /// </summary>
    static SafetySignal Signal(string phrase, bool enabled = true, Guid? id = null) =>
        new(id ?? Guid.NewGuid(), phrase, "privacy-violations", "why", "benign", enabled, 4, Guid.Empty, "mod", DateTime.UnixEpoch);

    [Fact]
    public void Find_reports_whole_phrase_ranges_in_text_order()
    {
        var address = Signal("your address");
        var photo = Signal("send a photo");

        // Matches come back in text order, so the photo match at 0 comes before the address
        // matches at 17 and 31, even though address was passed first.
        var page = SafetySignalMatching.Find("Send a photo and YOUR ADDRESS. Your address?", [address, photo]);

        Assert.False(page.Truncated);
        Assert.Equal(
            [new SafetySignalMatch(photo.Id, 4, 0, 12, "privacy-violations"),
             new SafetySignalMatch(address.Id, 4, 17, 12, "privacy-violations"),
             new SafetySignalMatch(address.Id, 4, 31, 12, "privacy-violations")],
            page.Matches);
    }

    [Theory]
    [InlineData("meet", "let's meetup")] // the word goes on after the phrase
    [InlineData("meet", "tomeet you")] // the word starts before the phrase
    [InlineData("cafe", "the cafe\u0301 corner")] // a combining accent continues the word
    public void Find_ignores_a_phrase_inside_a_longer_word(string phrase, string text) =>
        Assert.Empty(SafetySignalMatching.Find(text, [Signal(phrase)]).Matches);

    [Fact]
    public void Phrase_edges_that_are_not_letters_need_no_boundary() =>
        Assert.Equal(1, Assert.Single(SafetySignalMatching.Find("x#secret", [Signal("#secret")]).Matches).Start);

    [Fact]
    public void Disabled_signals_are_skipped() =>
        Assert.Empty(SafetySignalMatching.Find("meet me", [Signal("meet", enabled: false)]).Matches);

    [Fact]
    public void Find_stops_at_the_match_limit_and_says_so()
    {
        // With a limit of 2 only the matches at 0 and 5 are kept, and Truncated marks the third as
        // dropped.
        var page = SafetySignalMatching.Find("meet meet meet", [Signal("meet")], maximumMatches: 2);

        Assert.True(page.Truncated);
        Assert.Equal([0, 5], page.Matches.Select(m => m.Start));
    }

    [Fact]
    public void Find_refuses_unbounded_input()
    {
        // Refused: a limit of 0 or 101, 65,537 characters of text, and 2001 signals.
        Assert.Throws<ArgumentException>(() => SafetySignalMatching.Find("meet", [Signal("meet")], maximumMatches: 0));
        Assert.Throws<ArgumentException>(() => SafetySignalMatching.Find("meet", [Signal("meet")], maximumMatches: 101));
        Assert.Throws<ArgumentException>(() => SafetySignalMatching.Find(new string('a', 65_537), [Signal("meet")]));
        Assert.Throws<ArgumentException>(() => SafetySignalMatching.Find("meet", Enumerable.Range(0, 2001).Select(_ => Signal("meet")).ToList()));
    }

    [Theory]
    [InlineData("  meet me  ", "meet me")]
    [InlineData("a", null)]
    [InlineData("!!", null)]
    [InlineData("meet\nme", null)]
    public void ValidatePhrase_trims_and_refuses_non_phrases(string input, string? expected)
    {
        if (expected is null) Assert.Throws<ArgumentException>(() => SafetySignalMatching.ValidatePhrase(input));
        else Assert.Equal(expected, SafetySignalMatching.ValidatePhrase(input));
    }
}
