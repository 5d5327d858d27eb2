/*
 * Tests ProfanityFilter. Apply masks whole listed words with stars of the same length, and
 * Contains reports them. SetSharedWords replaces the single process-wide list, updating Stamp and
 * raising Version.Generation, and it refuses oversized lists while keeping the old one.
 * NormalizeWord validates and folds single entries.
 */
using System.Security.Cryptography;
using System.Text;

namespace Valbenix.Tests.Core;

// ProfanityFilter holds one process-wide vocabulary: every test here leaves the default list in place.
public class ProfanityFilterTests : IDisposable
{
    /// <summary>
    /// Restoring the default list after every test keeps the shared vocabulary from leaking between
    /// tests.
    /// </summary>
    public void Dispose() => ProfanityFilter.SetSharedWords(ProfanityFilter.DefaultWords);

    [Fact]
    public void Whole_words_are_masked_and_longer_words_kept()
    {
        // "SHITS" becomes five stars, while "Scunthorpe", "shitake" and "bullshitting" are left
        // alone.
        Assert.Equal("**** this, it's *****!", ProfanityFilter.Apply("Fuck this, it's SHITS!"));
        Assert.Equal("Scunthorpe shitake", ProfanityFilter.Apply("Scunthorpe shitake"));
        Assert.True(ProfanityFilter.Contains("oh shit"));
        Assert.False(ProfanityFilter.Contains("bullshitting"));
    }

    [Fact]
    public void Shared_words_replace_the_vocabulary_with_a_new_stamp_and_generation()
    {
        var before = ProfanityFilter.Version;

        // " Heck " and "heck" normalize to one entry, and multi-word phrases such as "darn it" are
        // allowed.
        ProfanityFilter.SetSharedWords([" Heck ", "darn it", "heck"]);

        Assert.True(ProfanityFilter.Contains("well DARN IT"));
        Assert.Equal("what the ****", ProfanityFilter.Apply("what the heck"));
        Assert.False(ProfanityFilter.Contains("fuck"));
        // Stamp is the uppercase hex SHA-256 of the sorted normalized words joined by newlines.
        var expected = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("darn it\nheck")));
        Assert.Equal(expected, ProfanityFilter.Stamp);
        Assert.True(ProfanityFilter.Version.Generation > before.Generation);
    }

    [Fact]
    public void An_empty_shared_list_filters_nothing()
    {
        ProfanityFilter.SetSharedWords([]);
        Assert.False(ProfanityFilter.Contains("fuck"));
    }

    [Fact]
    public void Oversized_shared_list_is_refused_and_the_old_list_kept()
    {
        var stamp = ProfanityFilter.Stamp;
        // 5001 words are refused, and the unchanged stamp shows the old list is still in place.
        Assert.Throws<ArgumentException>(() => ProfanityFilter.SetSharedWords(Enumerable.Range(0, 5001).Select(i => "w" + i)));
        Assert.Equal(stamp, ProfanityFilter.Stamp);
    }

    [Theory]
    [InlineData("  Don't-Care ", "don't-care")]
    [InlineData("ＨＥＣＫ", "heck")] // full-width letters fold to plain ones
    public void NormalizeWord_trims_folds_and_lowercases(string input, string expected) =>
        Assert.Equal(expected, ProfanityFilter.NormalizeWord(input));

    [Theory]
    [InlineData("")]
    [InlineData("1234")]
    [InlineData("bad!word")]
    [InlineData("aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa")] // 65 characters
    public void NormalizeWord_refuses_what_is_not_a_word(string input) =>
        Assert.Throws<ArgumentException>(() => ProfanityFilter.NormalizeWord(input));
}
