using Valbenix.Core;

namespace Valbenix.Tests.Core;

public class MessageTextMarkupTests
{
    static MessageTextPart P(string text, MessageTextStyle style = MessageTextStyle.Plain) => new(text, style);

    [Fact]
    public void Markers_style_their_text_and_nest()
    {
        // The nested italic span becomes its own part carrying both flags, and the space between
        // the spans stays plain.
        Assert.Equal(
            [P("say "), P("hi ", MessageTextStyle.Bold), P("there", MessageTextStyle.Bold | MessageTextStyle.Italic), P(" "), P("now", MessageTextStyle.Strike)],
            MessageTextMarkup.Parse("say **hi _there_** ~~now~~"));
        // Three stars open bold and italic at once.
        Assert.Equal([P("both", MessageTextStyle.Bold | MessageTextStyle.Italic)], MessageTextMarkup.Parse("***both***"));
        // A double underscore means underline, not bold.
        Assert.Equal([P("under", MessageTextStyle.Underline)], MessageTextMarkup.Parse("__under__"));
    }

    /// <summary>
    /// Inside backticks, neither markers nor backslash escapes are processed, so the backslash
    /// stays in the text.
    /// </summary>
    [Fact]
    public void Code_keeps_its_contents_unparsed() =>
        Assert.Equal([P("a "), P("**raw** \\_x", MessageTextStyle.Code)], MessageTextMarkup.Parse("a `**raw** \\_x`"));

    [Theory]
    [InlineData(@"\*not italic\*", "*not italic*")] // escaped markers are literal
    [InlineData("snake_case_name", "snake_case_name")] // underscores inside a word are not markup
    [InlineData("**open", "**open")] // an unclosed marker stays text
    [InlineData("****", "****")] // an empty span is not styled
    [InlineData(null, "")]
    public void Text_without_valid_markup_stays_plain(string? source, string expected)
    {
        // Only the joined text is compared, so plain text may be split into several parts as long
        // as each one is plain.
        var parts = MessageTextMarkup.Parse(source);
        Assert.Equal(expected, string.Concat(parts.Select(p => p.Text)));
        Assert.All(parts, p => Assert.Equal(MessageTextStyle.Plain, p.Style));
    }

    [Fact]
    public void Oversized_or_too_costly_text_is_left_unparsed()
    {
        var oversized = "**b**" + new string('a', 20_000);
        // The last stars of the run each open a marker whose closer is searched through the whole
        // 19,000-character tail in vain: six such scans exceed the 100,000-step work budget.
        var costly = "**b** " + new string('*', 10) + new string('a', 19_000);

        // Past the size limit, the whole input comes back as one plain part, even the valid
        // "**b**".
        Assert.Equal([P(oversized)], MessageTextMarkup.Parse(oversized));
        Assert.Equal([P(costly)], MessageTextMarkup.Parse(costly));
    }
}
